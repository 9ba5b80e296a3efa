// Part of the stand-in for Unity's engine: the immediate-mode GUI (OnGUI, Event, GUI, GUILayout, GUIStyle).
// Nothing is drawn. Controls answer the mouse as Unity's do, and the texts of the labels and buttons drawn in
// a frame's Repaint are kept, so the player can print the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12
    }

    public enum FocusType { Passive = 2 }

    public enum FontStyle { Normal, Bold, Italic }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerRight = 8 }

    public enum ScaleMode { StretchToFill }

    public sealed class Event
    {
        private EventType kind;
        private readonly Vector2 screenMouse;   // pixels, origin top left

        internal Event(EventType kind, Vector2 screenMouse)
        {
            this.kind = kind;
            this.screenMouse = screenMouse;
        }

        public static Event current { get; internal set; }

        public EventType type { get { return kind; } }

        // The mouse in the coordinates of the current GUI.matrix.
        public Vector2 mousePosition { get { return GUI.FromScreen(screenMouse); } }

        public void Use()
        {
            kind = EventType.Used;
        }

        // While a control holds the mouse (hotControl), mouse events are Ignore for every other control.
        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = kind == EventType.MouseDown || kind == EventType.MouseUp || kind == EventType.MouseDrag;
            if (mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID) return EventType.Ignore;
            return kind;
        }
    }

    public static class GUIUtility
    {
        public static int hotControl;
        internal static int lastId;

        // Ids count up from the behaviour's own base in call order, so a control gets the same id on every event.
        public static int GetControlID(FocusType focus)
        {
            return ++lastId;
        }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        // A fixed font: every glyph is 0.55 of the size wide and a line is 1.2 of it high; size 0 means 13.
        private const float GlyphWidth = 0.55f, LineSpacing = 1.2f, DefaultSize = 13f;

        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();

        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
            hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor;
            focused.textColor = other.focused.textColor;
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        private float Size { get { return fontSize > 0 ? fontSize : DefaultSize; } }

        public float lineHeight { get { return Size * LineSpacing; } }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            int longest = lines.Max(l => l.Length);
            return new Vector2(longest * Size * GlyphWidth, lines.Length * lineHeight);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)(width / (Size * GlyphWidth)));
            int lines = 0;
            foreach (string paragraph in content.text.Split('\n'))
            {
                // Words fill a line while they fit; a word longer than a line is broken over several.
                lines++;
                int used = -1;
                foreach (string word in paragraph.Split(' '))
                {
                    if (used + 1 + word.Length <= perLine)
                    {
                        used += 1 + word.Length;
                        continue;
                    }
                    if (used >= 0) lines++;
                    for (used = word.Length; used > perLine; used -= perLine) lines++;
                }
            }
            return lines * lineHeight;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public static class GUI
    {
        private static readonly GUISkin defaultSkin = new GUISkin();

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static bool changed;

        public static GUISkin skin { get { return defaultSkin; } }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GUIDriver.Keep(text, position);
        }

        // True on the mouse-up over the button when the mouse went down on it.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            GUIDriver.Keep(content.text, position);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (position.Contains(e.mousePosition))
                        {
                            changed = true;
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        internal static Vector2 FromScreen(Vector2 p)
        {
            Vector3 v = matrix.inverse.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y);
        }

        internal static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }
    }

    public sealed class GUILayoutOption
    {
        internal float width;
    }

    // A plain layout: lines of a fixed height go down the area, and a horizontal row puts its items side by
    // side. Outside a row an item spans the area; in a row it takes its Width, a label or button its text's
    // width, and the sliders share what is left (measured on the Layout event that precedes each event).
    public static class GUILayout
    {
        private const float LineHeight = 22f;
        private static Rect area;
        private static float x, y;
        private static bool inRow;
        private static float rowFixed;
        private static int rowStretch;
        private static List<float> rows;   // the slider width of each row, from the last Layout event
        private static int row;

        internal static void Reset(List<float> rowWidths)
        {
            rows = rowWidths;
            row = 0;
            inRow = false;
            area = new Rect(0f, 0f, Screen.width, Screen.height);
            y = 0f;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption { width = width };
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            area = screenRect;
            y = screenRect.y;
        }

        public static void EndArea()
        {
            area = new Rect(0f, 0f, Screen.width, Screen.height);
            y = 0f;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            inRow = true;
            x = area.x;
            rowFixed = 0f;
            rowStretch = 0;
        }

        public static void EndHorizontal()
        {
            inRow = false;
            y += LineHeight;
            if (Event.current.type == EventType.Layout)
            {
                float share = rowStretch > 0 ? Math.Max(0f, area.width - rowFixed) / rowStretch : 0f;
                if (row < rows.Count) rows[row] = share;
                else rows.Add(share);
            }
            row++;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Label(Next(text, options), text, GUI.skin.label);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Button(Next(text, options), new GUIContent(text), GUI.skin.box);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            Rect r = Next(null, options);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            EventType t = e.GetTypeForControl(id);
            if (t == EventType.MouseDown && r.Contains(e.mousePosition)) GUIUtility.hotControl = id;
            if ((t == EventType.MouseDown || t == EventType.MouseDrag) && GUIUtility.hotControl == id)
            {
                value = Mathf.Lerp(leftValue, rightValue, (e.mousePosition.x - r.x) / r.width);
                GUI.changed = true;
                e.Use();
            }
            else if (t == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            return value;
        }

        // text is null for a slider, which stretches in a row.
        private static Rect Next(string text, GUILayoutOption[] options)
        {
            if (!inRow)
            {
                y += LineHeight;
                return new Rect(area.x, y - LineHeight, area.width, LineHeight);
            }
            float w;
            if (options.Length > 0) w = options[0].width;
            else if (text != null) w = GUI.skin.label.CalcSize(new GUIContent(text)).x;
            else
            {
                rowStretch++;
                w = row < rows.Count ? rows[row] : 0f;
            }
            if (text != null || options.Length > 0) rowFixed += w;
            x += w;
            return new Rect(x - w, y, w, LineHeight);
        }
    }

    // Runs the OnGUI of the behaviours once per event of the frame, as Unity's player does.
    internal static class GUIDriver
    {
        internal static List<string> ScreenText = new List<string>();

        private sealed class Slot
        {
            public int Depth;
            public int IdBase;
            public List<float> Rows = new List<float>();
        }

        private static Dictionary<MonoBehaviour, Slot> slots = new Dictionary<MonoBehaviour, Slot>();
        private static int nextSlot;
        private static Vector2 lastMouse;

        internal static void Frame(List<MonoBehaviour> withOnGUI)
        {
            // Each behaviour keeps its depth (from its last OnGUI), control ids and row widths.
            var now = new Dictionary<MonoBehaviour, Slot>();
            foreach (MonoBehaviour b in withOnGUI)
            {
                Slot s;
                if (!slots.TryGetValue(b, out s)) s = new Slot { IdBase = ++nextSlot * 100000 };
                now[b] = s;
            }
            slots = now;
            // A higher depth draws first, so the lowest ends on top; the mouse goes to the top first.
            List<MonoBehaviour> drawOrder = withOnGUI.OrderByDescending(b => slots[b].Depth).ToList();
            List<MonoBehaviour> inputOrder = Enumerable.Reverse(drawOrder).ToList();

            Vector2 mouse = Input.GuiMousePosition;
            if (Input.GetMouseButtonDown(0)) Send(EventType.MouseDown, mouse, inputOrder);
            else if (Input.GetMouseButton(0) && (mouse - lastMouse).sqrMagnitude > 0f) Send(EventType.MouseDrag, mouse, inputOrder);
            if (Input.GetMouseButtonUp(0))
            {
                Send(EventType.MouseUp, mouse, inputOrder);
                GUIUtility.hotControl = 0;
            }
            lastMouse = mouse;
            ScreenText.Clear();
            Send(EventType.Repaint, mouse, drawOrder);
        }

        // Layout comes before every event.
        private static void Send(EventType type, Vector2 mouse, List<MonoBehaviour> order)
        {
            Call(new Event(EventType.Layout, mouse), order);
            Call(new Event(type, mouse), order);
        }

        private static void Call(Event e, List<MonoBehaviour> order)
        {
            Event.current = e;
            foreach (MonoBehaviour b in order)
            {
                Slot s = slots[b];
                GUI.color = Color.white;
                GUI.matrix = Matrix4x4.identity;
                GUI.changed = false;
                GUI.depth = s.Depth;
                GUIUtility.lastId = s.IdBase;
                GUILayout.Reset(s.Rows);
                Host.Invoke(b, "OnGUI");
                s.Depth = GUI.depth;
            }
        }

        // The text of a label or button drawn on Repaint, with its rect in screen pixels.
        internal static void Keep(string text, Rect r)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect s = GUI.ToScreen(r);
            ScreenText.Add(string.Format(CultureInfo.InvariantCulture, "{0}  [{1},{2},{3},{4}]", text.Replace("\n", "\\n"),
                Math.Round(s.x), Math.Round(s.y), Math.Round(s.width), Math.Round(s.height)));
        }
    }
}
