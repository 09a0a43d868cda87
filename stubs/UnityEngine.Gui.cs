// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUIUtility, Event). Nothing is
// painted: in a Repaint pass every label, button and texture is recorded in GUI.Drawn (kind, text,
// screen rect), and buttons answer from Event.current. Text is measured as fontSize / 2 per character.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>The host makes one per input (or Layout / Repaint pass) and sets Event.current before
    /// calling OnGUI. mousePosition is set in screen pixels (y from the top) and read back relative to
    /// the current GUI group; inside a group, mouse events outside it read as Ignore (rawType keeps them).</summary>
    public class Event
    {
        private EventType _type;
        private Vector2 _mouse;

        private static Event _current;

        /// <summary>Setting it starts a GUI pass: groups, matrix, color and enabled start afresh.</summary>
        public static Event current
        {
            get => _current;
            set
            {
                _current = value;
                GUI.NewPass();
            }
        }

        public EventType rawType { get => _type; set => _type = value; }

        public EventType type
        {
            get => _type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or EventType.ScrollWheel
                   && !GUI.Clip.Contains(_mouse) ? EventType.Ignore : _type;
            set => _type = value;
        }

        public Vector2 mousePosition
        {
            get => _mouse - GUI.Origin;
            set => _mouse = value;
        }

        internal Vector2 ScreenMouse => _mouse;
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public void Use() => _type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        private static readonly Regex Tags = new("<[^>]*>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText; wordWrap = other.wordWrap; fontStyle = other.fontStyle; fontSize = other.fontSize;
            border = other.border; alignment = other.alignment; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }

        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : 13;
        public float lineHeight => Mathf.Round(Size * 1.2f);

        private string[] Lines(GUIContent c)
        {
            string t = c?.text ?? "";
            return (richText ? Tags.Replace(t, "") : t).Split('\n');
        }

        private float Width(string line) => line.Length * Size * 0.5f;

        public Vector2 CalcSize(GUIContent c)
        {
            var lines = Lines(c);
            return new Vector2(lines.Max(Width), lines.Length * lineHeight);
        }

        public float CalcHeight(GUIContent c, float width)
        {
            var lines = Lines(c);
            if (!wordWrap || width <= 0f) return lines.Length * lineHeight;
            return lines.Sum(l => Math.Max(1f, (float)Math.Ceiling(Width(l) / width))) * lineHeight;
        }

        /// <summary>
        /// Paints nothing here, unlike Unity, where this draws the style's background and content
        /// in the given rect.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public static class GUI
    {
        /// <summary>What the Repaint passes drew, in order; the host reads and clears it.</summary>
        public static readonly List<(string Kind, string Text, Rect Rect)> Drawn = new();

        private static readonly Stack<Rect> _groups = new();
        private static Rect? _pressed;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The current group's screen rect (the whole plane outside any group).</summary>
        internal static Rect Clip => _groups.Count > 0 ? _groups.Peek() : new Rect(-1e9f, -1e9f, 2e9f, 2e9f);
        internal static Vector2 Origin => _groups.Count > 0 ? new Vector2(_groups.Peek().x, _groups.Peek().y) : Vector2.zero;

        private static Rect ToScreen(Rect r)
        {
            if (_groups.Count == 0) return r;
            var o = _groups.Peek();
            return new Rect(r.x + o.x, r.y + o.y, r.width, r.height);
        }

        /// <summary>
        /// Rects are recorded and hit-tested without GUI.matrix, so a rotation set through
        /// GUIUtility.RotateAroundPivot moves neither the recorded rect nor a button's click area,
        /// unlike Unity, where the matrix transforms both drawing and mouse positions.
        /// </summary>
        private static void Record(string kind, string text, Rect r)
        {
            if (Event.current != null && Event.current.rawType == EventType.Repaint) Drawn.Add((kind, text, ToScreen(r)));
        }

        internal static void NewPass()
        {
            _groups.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
        }

        public static void BeginGroup(Rect r) => _groups.Push(ToScreen(r));
        public static void EndGroup() => _groups.Pop();

        public static void Label(Rect r, string text, GUIStyle s) => Record("label", text, r);
        public static void Label(Rect r, GUIContent content, GUIStyle s) => Record("label", content?.text, r);
        public static void DrawTexture(Rect r, Texture t) => Record("texture", t?.name, r);

        /// <summary>A press inside the rect arms the button; the release inside it is the click (true).</summary>
        public static bool Button(Rect r, GUIContent c, GUIStyle s)
        {
            Record("button", c?.text, r);
            var e = Event.current;
            if (e == null || !enabled) return false;
            var at = ToScreen(r);
            bool inside = at.Contains(e.ScreenMouse);
            if (e.type == EventType.MouseDown && inside)
            {
                _pressed = at;
                e.Use();
            }
            else if (e.rawType == EventType.MouseUp && _pressed == at)
            {
                _pressed = null;
                e.Use();
                return inside;
            }
            return false;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle / Mathf.Rad2Deg, c = Mathf.Cos(a), s = Mathf.Sin(a);
            var p = pivot + GUI.Origin;
            var m = Matrix4x4.identity;
            m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c;
            m.m03 = p.x - c * p.x + s * p.y;
            m.m13 = p.y - s * p.x - c * p.y;
            GUI.matrix = m * GUI.matrix;
        }
    }
}
