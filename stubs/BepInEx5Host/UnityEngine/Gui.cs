// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, GUISkin).
// Nothing is rendered: each frame the laid-out controls are kept as text lines (Shown), and a
// stand-in host clicks a control or types into a named field before a frame, as the player
// would. Not Unity.
namespace UnityEngine
{
    public static class GUI
    {
        private static readonly List<string> Line = [];
        private static readonly HashSet<string> Clicks = [];
        private static readonly Dictionary<string, string> Typed = [];
        private static string _nextName;
        private static bool _inRow;

        public static GUISkin skin { get; } = new();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }

        /// <summary>The controls laid out in the last frame, one row a line.</summary>
        public static List<string> Shown { get; } = [];

        /// <summary>The next frame clicks the enabled button or toggle showing <paramref name="text"/>.</summary>
        public static void Click(string text) => Clicks.Add(text);

        /// <summary>The next frame types <paramref name="text"/> into the enabled field of that name.</summary>
        public static void Type(string controlName, string text) => Typed[controlName] = text;

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which draws the texture into the given
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        public static void SetNextControlName(string name) => _nextName = name;

        /// <summary>
        /// Does nothing in this stub; in Unity it gives the keyboard focus to the control of that
        /// name.
        /// </summary>
        public static void FocusControl(string name) { }

        internal static void BeginFrame() => Shown.Clear();

        internal static void EndFrame() { Clicks.Clear(); Typed.Clear(); }

        internal static bool Clicked(string text) => enabled && Clicks.Remove(text);

        internal static string TypedInto(string text)
        {
            var name = _nextName; _nextName = null;
            return enabled && name != null && Typed.Remove(name, out var typed) ? typed : text;
        }

        internal static void Add(string cell)
        {
            Line.Add(cell);
            if (!_inRow) Row(false);
        }

        internal static void Row(bool begin)
        {
            if (Line.Count > 0) Shown.Add(string.Join("  ", Line));
            Line.Clear();
            _inRow = begin;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Row(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GUI.Row(true);
        public static void EndHorizontal() => GUI.Row(false);
        /// <summary>
        /// Returns the given position unchanged in this stub; in Unity the returned position
        /// follows the player's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        /// <summary>
        /// The width is ignored in this stub, as are the arguments of Height and ExpandHeight; in
        /// Unity these options size the control.
        /// </summary>
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption Height(float height) => new();
        public static GUILayoutOption ExpandHeight(bool expand) => new();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Add(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Add("<" + text + ">");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Clicked(text)) value = !value;
            GUI.Add((value ? "[x]" : "[ ]") + text);
            return value;
        }

        /// <summary>The text, or what was typed into it, cut to <paramref name="maxLength"/>.</summary>
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var typed = GUI.TypedInto(text);
            if (typed.Length > maxLength) typed = typed[..maxLength];
            GUI.Add("[" + typed + "]");
            return typed;
        }
    }

    public sealed class GUILayoutOption { }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle textField { get; } = new();
        public GUIStyle box { get; } = new();
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new();
    }
}
