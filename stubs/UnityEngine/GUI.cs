// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUILayout, styles, events), Input and Screen.
// Nothing is drawn: each frame runs every OnGUI in passes as the engine does (a layout before each event, the
// queued presses and typed text as one key event), records what every window drew in the repaint, and refuses a
// repaint that draws more controls than its layout pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Records immediate-mode GUI calls instead of drawing them. Each control adds an entry to the
    /// current window in GUIFrame, and presses and typed text queued in GUIRecord are consumed
    /// during the key-event pass. The windows of the repaint pass become GUIRecord.Windows.
    /// Rectangles, styles, layout options and layout groups are accepted and ignored.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { H = 104, J = 106, RightAlt = 307, LeftAlt = 308 }
    public enum TextAnchor { MiddleLeft = 3 }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, while Unity reports the real screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        // No mouse is simulated (the example picks statics through KK's click events): it rests at the origin, no button down.
        public static Vector3 mousePosition { get; }
        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        // Stand-in hook: keys held for the next frame.
        public static void HoldForOneFrame(params KeyCode[] held) { keys.UnionWith(held); }
        internal static void EndFrame() => keys.Clear();
    }

    public class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public Vector2 mousePosition, delta;
        public int button;
        public void Use() { type = EventType.Used; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState { public Color textColor = Color.white; }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset margin = new RectOffset(4, 4, 4, 4);
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            alignment = other.alignment; wordWrap = other.wordWrap; fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), label = new GUIStyle();
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            GUI.matrix = Matrix4x4.TRS(new Vector3(pivot.x, pivot.y, 0), Quaternion.Euler(0, 0, angle), new Vector3(1, 1, 1))
                * Matrix4x4.TRS(new Vector3(-pivot.x, -pivot.y, 0), Quaternion.Euler(0, 0, 0), new Vector3(1, 1, 1)) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin skinValue, defaultSkin;
        static string focused;
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin
        {
            get { return skinValue ?? (skinValue = Default); }
            set { skinValue = value ?? Default; }
        }
        static GUISkin Default => defaultSkin ?? (defaultSkin = ScriptableObject.CreateInstance<GUISkin>());
        public static bool Button(Rect position, string text) => GUIFrame.Button(text);
        public static void Box(Rect position, GUIContent content) { if (!string.IsNullOrEmpty(content?.text)) GUIFrame.Add("box", content.text, ""); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        /// <summary>
        /// Only the name is stored. SetNextControlName ignores its argument, so the focused name
        /// belongs to no control, unlike Unity.
        /// </summary>
        public static void FocusControl(string name) { focused = name; }
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static void SetNextControlName(string name) { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The window function is called at once and screenRect comes back unchanged. DragWindow
        /// does nothing, so a window never moves or resizes as it can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUIFrame.Window(id, text, func);
            return screenRect;
        }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MaxWidth(float width) => new GUILayoutOption("MaxWidth", width);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption("MinHeight", height);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);
        public static void Label(string text, params GUILayoutOption[] options) { GUIFrame.Add("label", text, ""); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIFrame.Add("label", text, ""); }
        public static bool Button(string text, params GUILayoutOption[] options) => GUIFrame.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIFrame.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUIFrame.Toggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUIFrame.Toggle(value, text);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUIFrame.Grid(selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => GUIFrame.Grid(selected, texts);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUIFrame.Grid(selected, texts);
        public static string TextField(string text, params GUILayoutOption[] options) => GUIFrame.Field(text, 0);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUIFrame.Field(text, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUIFrame.Field(text, 0);
        public static void Space(float pixels) { GUIFrame.y += pixels; }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position comes back as it was given, so a view never scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) { var r = new Rect(4, GUIFrame.y, width, height); GUIFrame.y += height + 4; return r; }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height);
    }

    // Public recorder read by the example's show/click/type commands and by tests.
    public static class GUIRecord
    {
        public sealed class Control { public string Kind, Text, State; }
        public sealed class Window { public string Title; public readonly List<Control> Controls = new List<Control>(); }
        // What every window drew in the last completed GUI frame, in draw order.
        public static List<Window> Windows { get; internal set; } = new List<Window>();
        internal static readonly List<string> presses = new List<string>();
        internal static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        public static void Press(string text) { presses.Add(text); }
        public static void Type(int index, string text) { typed[index] = text; }
        public static string Describe()
        {
            var s = new StringBuilder();
            foreach (var w in Windows)
            {
                s.Append("== ").Append(w.Title).Append(" ==\n");
                foreach (var c in w.Controls)
                    s.Append("  ").Append(c.Kind == "label" ? "" : "[" + c.Kind + (c.State == "" ? "" : " " + c.State) + "] ")
                     .Append(c.Text.Replace("\n", "\n    ")).Append('\n');
            }
            return s.ToString();
        }
    }

    // Called by the engine loop around OnGUI; also does the recording for the controls above.
    internal static class GUIFrame
    {
        static List<GUIRecord.Window> windows = new List<GUIRecord.Window>();
        static GUIRecord.Window current;
        static readonly List<string> presses = new List<string>();
        static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        static int fields;
        // The control count of each window in the layout pass before a repaint.
        static List<int> laidOut = new List<int>();
        internal static float y;
        internal static bool InputQueued => GUIRecord.presses.Count > 0 || GUIRecord.typed.Count > 0;

        // One pass over every OnGUI: a layout, the queued input as one key event, or the repaint that is recorded.
        internal static void Begin(EventType type)
        {
            laidOut = type == EventType.Repaint ? windows.Select(w => w.Controls.Count).ToList() : new List<int>();
            windows = new List<GUIRecord.Window>(); current = null; fields = 0; y = 0;
            presses.Clear(); typed.Clear();
            if (type == EventType.KeyDown)
            {
                presses.AddRange(GUIRecord.presses); GUIRecord.presses.Clear();
                foreach (var t in GUIRecord.typed) typed[t.Key] = t.Value; GUIRecord.typed.Clear();
            }
            var m = Input.mousePosition;
            Event.current = new Event { type = type, mousePosition = new Vector2(m.x, Screen.height - m.y) };
        }

        internal static void End() { GUIRecord.Windows = windows; presses.Clear(); typed.Clear(); }

        internal static void Window(int id, string title, GUI.WindowFunction func)
        {
            var outer = current; float outerY = y;
            current = new GUIRecord.Window { Title = title ?? "" }; windows.Add(current); y = 20;
            try { func(id); } finally { current = outer; y = outerY; }
        }

        internal static void Add(string kind, string text, string state)
        {
            if (current == null && (current = windows.FirstOrDefault(w => w.Title == "(no window)")) == null)
                windows.Add(current = new GUIRecord.Window { Title = "(no window)" });
            // As in the engine, a repaint may not draw more controls than its layout pass made room for.
            int window = windows.IndexOf(current);
            if (Event.current.type == EventType.Repaint && window < laidOut.Count && current.Controls.Count >= laidOut[window])
                throw new ArgumentException("Control " + (current.Controls.Count + 1) + " of window '" + current.Title + "' was drawn in the repaint but not in its layout pass, which had " + laidOut[window] + ".");
            current.Controls.Add(new GUIRecord.Control { Kind = kind, Text = text ?? "", State = state });
            if (current.Title == "(no window)") current = null;
            y += 24;
        }

        static string Disabled => GUI.enabled ? "" : "disabled";
        static bool Take(string text) => GUI.enabled && text != null && presses.Remove(text);

        internal static bool Button(string text) { Add("button", text, Disabled); return Take(text); }

        internal static bool Toggle(bool value, string text)
        {
            if (Take(text)) value = !value;
            Add("toggle", text, (value ? "on" : "off") + (GUI.enabled ? "" : " disabled"));
            return value;
        }

        internal static int Grid(int selected, string[] texts)
        {
            int hit = GUI.enabled ? Array.FindIndex(texts, t => t != null && presses.Contains(t)) : -1;
            if (hit >= 0) { presses.Remove(texts[hit]); selected = hit; }
            Add("grid", string.Join(" | ", texts.Select((t, i) => i == selected ? "*" + t + "*" : t)), Disabled);
            return selected;
        }

        internal static string Field(string text, int maxLength)
        {
            int index = ++fields;
            if (GUI.enabled && typed.TryGetValue(index, out var input))
            {
                typed.Remove(index);
                text = maxLength > 0 && input.Length > maxLength ? input.Substring(0, maxLength) : input;
            }
            Add("field", text, index + (GUI.enabled ? "" : " disabled"));
            return text;
        }
    }
}
