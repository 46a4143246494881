// Stand-in for Unity's scene objects (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour) and Time, with the engine's frame loop reduced to one call that a
// stand-in host makes. Not Unity.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = "";

        /// <summary>Removes a game object and its components from the scene; as in Unity, each
        /// component's OnDestroy runs first.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not GameObject go || go._destroyed) return;
            go._destroyed = true;
            foreach (var component in go.Components)
            {
                component.Call("OnDestroy");
                component._destroyed = true;
            }
            lock (GameObject.Scene) GameObject.Scene.Remove(go);
        }

        /// <summary>Every live component of type <typeparamref name="T"/> in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (GameObject.Scene) return GameObject.Scene.SelectMany(g => g.Components).OfType<T>().ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = [];
        internal readonly List<Component> Components = [];

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            lock (Scene) Scene.Add(this);
        }

        public Transform transform { get; }

        /// <summary>Adds the component; as in Unity, its Awake runs at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>Runs the component's own parameterless <paramref name="method"/>, if it has
        /// one, as the engine calls its messages by name.</summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>One engine frame: the clock moves on by <paramref name="seconds"/>, every
        /// enabled component's Update runs, then its OnGUI, as the engine calls them, by name.
        /// Keys pressed and GUI input given before the frame count for this frame only.</summary>
        public static void RunFrame(float seconds)
        {
            Time.unscaledTime += seconds;
            CallAll("Update");
            GUI.BeginFrame();
            CallAll("OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }

        private static void CallAll(string method)
        {
            foreach (var component in FindObjectsOfType<MonoBehaviour>())
                if (component != null && component.enabled) component.Call(method);
        }
    }

    public static class Time
    {
        /// <summary>Seconds since the game started, whatever the game's time scale.</summary>
        public static float unscaledTime { get; internal set; }
    }
}
