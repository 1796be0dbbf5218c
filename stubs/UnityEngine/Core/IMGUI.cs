// Stand-in for the Unity engine (immediate-mode GUI: Event, GUIUtility, GUI, GUILayout, GUIStyle): events as data and
// an in-process clipboard; nothing is drawn and OnGUI is not called (there is no screen).
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public sealed class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public char character { get; set; }
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public string commandName { get; set; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only font size, font style and the normal text colour are copied; Unity's copy
        /// constructor copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; normal.textColor = other.normal.textColor; fontStyle = other.fontStyle; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Space(float pixels) { }
    }
}
