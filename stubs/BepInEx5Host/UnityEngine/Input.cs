// Stand-in for Unity's input and window state (UnityEngine.KeyCode, Input, Cursor,
// CursorLockMode, Application, Screen): the keys are pressed and released by a stand-in host.
// Not Unity.
namespace UnityEngine
{
    public enum KeyCode { None, Escape, K, RightShift, LeftShift }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = [];
        private static readonly HashSet<KeyCode> Down = [];

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>True only in the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The key goes down in the next frame and stays held until released.</summary>
        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        public static void Release(KeyCode key) => Held.Remove(key);

        internal static void EndFrame() => Down.Clear();
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>Whether the game's window has the focus.</summary>
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
