// Stand-in for Unity's UnityEngine.MonoBehaviour and Time, with the engine's frame loop
// reduced to one call that a stand-in host makes. Not Unity.
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour
{
    private static readonly List<MonoBehaviour> Live = [];

    internal static T Add<T>(T component) where T : MonoBehaviour
    {
        lock (Live) Live.Add(component);
        return component;
    }

    /// <summary>One engine frame: the clock moves on by <paramref name="seconds"/>, then every
    /// live component's Update runs, as the engine calls it, by name.</summary>
    public static void RunFrame(float seconds)
    {
        Time.time += seconds;
        MonoBehaviour[] live;
        lock (Live) live = [.. Live];
        foreach (var component in live)
            component.GetType()
                .GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, null);
    }
}

public static class Time
{
    /// <summary>Seconds since the game started.</summary>
    public static float time { get; internal set; }
}
