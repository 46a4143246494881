// Stand-in for the toolkit plug-in's ExiledToolkit.Game: finding the game's singletons,
// the game's language, and applying Harmony patches with a report of each. Not the
// real toolkit.
using System.Globalization;
using HarmonyLib;

namespace ExiledToolkit.Game;

/// <summary>The game's live singletons, by type; a game object registers itself here when it starts.</summary>
public static class GameSingleton
{
    private static readonly Dictionary<Type, object> Live = [];

    /// <summary>The live instance of T, or null when the game has none yet.</summary>
    public static T? Existing<T>() where T : class
    {
        lock (Live) return Live.TryGetValue(typeof(T), out var found) ? (T)found : null;
    }

    internal static void Register<T>(T instance) where T : class
    {
        lock (Live) Live[typeof(T)] = instance;
    }
}

/// <summary>The game's language setting, read off the culture the game runs in.</summary>
public static class GameLanguage
{
    public static bool IsChinese() =>
        CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The wording of a hook that could not be applied, so a log can tell it apart.</summary>
public static class HookFailure
{
    private const string Marker = "hook failed: ";

    internal static string Text(string what, string cost, string why) =>
        Marker + what + " did not work (" + why + "), so " + cost;

    public static bool Is(string message) =>
        message != null && message.StartsWith(Marker, StringComparison.Ordinal);
}

/// <summary>Applies the plug-in's patches through its Harmony instance and reports each one.</summary>
public sealed class PatchKit(Harmony harmony, Action<string> log)
{
    /// <summary>
    /// Patches <paramref name="method"/> of <paramref name="target"/> (the overload with
    /// <paramref name="args"/>, or the only one when null) with the named methods of
    /// <paramref name="hooks"/>; logs <paramref name="what"/>, or a failure that says the cost.
    /// </summary>
    public bool Patch(Type hooks, Type target, string method, Type[]? args,
        string? prefix, string? postfix, string? finalizer, string what, string cost)
    {
        try
        {
            var original = AccessTools.Method(target, method, args)
                ?? throw new MissingMethodException(target.FullName, method);
            harmony.Patch(original, Hook(hooks, prefix), Hook(hooks, postfix), null, Hook(hooks, finalizer));
            log(what);
            return true;
        }
        catch (Exception e)
        {
            log(HookFailure.Text(what, cost, e.Message));
            return false;
        }
    }

    private static HarmonyMethod? Hook(Type hooks, string? name)
    {
        if (name == null) return null;
        var found = AccessTools.Method(hooks, name)
            ?? throw new MissingMethodException(hooks.FullName, name);
        return new HarmonyMethod(found);
    }
}
