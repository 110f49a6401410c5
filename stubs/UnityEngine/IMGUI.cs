// Stand-in for Unity's immediate-mode GUI: events, control ids, GUI (labels, buttons, windows with
// dragging, clips and the matrix), GUIStyle measured by TextMetric, and GUILayout, which records its
// groups in the Layout event and hands out the same rects in the events after it. The labels drawn
// in a Repaint are kept for Host.Dump.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Ignore, Used }

    public enum FocusType { Native, Keyboard, Passive }

    public sealed class Event
    {
        public static Event current { get; set; }

        internal Vector2 ScreenMouse;
        public EventType type;
        public EventType rawType { get; }
        public KeyCode keyCode;
        public int button;
        public Vector2 delta;

        public Event(EventType type, Vector2 screenMouse)
        {
            this.type = type;
            rawType = type;
            ScreenMouse = screenMouse;
        }

        /// <summary>The pointer in the current GUI space: the matrix undone and the clip's offset taken off.</summary>
        public Vector2 mousePosition => GUI.ToLocal(ScreenMouse);

        public void Use() => type = EventType.Used;

        /// <summary>
        /// controlId is ignored and the raw type comes back, whereas Unity filters mouse and key
        /// events for a control that isn't the hot or focused one.
        /// </summary>
        public EventType GetTypeForControl(int controlId) => type;
    }

    public static class GUIUtility
    {
        internal static int NextId;
        public static int hotControl;
        /// <summary>
        /// hint and focus are ignored; an id is only the count of calls since GUI.Begin reset it,
        /// so a control keeps its id across events only while the same controls are asked for
        /// before it.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++NextId;
        public static int GetControlID(int hint, FocusType focus) => ++NextId;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = string.Empty; }
        public GUIContent(string text) { this.text = text ?? string.Empty; }
        public static GUIContent none => new GUIContent();
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public Font font;
        public bool stretchWidth = true;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            onNormal = new GUIStyleState(), focused = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            font = other.font;
            stretchWidth = other.stretchWidth;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            onNormal = other.onNormal.Copy(); focused = other.focused.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
        }

        public static GUIStyle none => new GUIStyle { stretchWidth = false };

        /// <summary>
        /// Text is measured through TextMetric at this size alone; font and fontStyle play no part,
        /// unlike Unity, which measures with the style's font.
        /// </summary>
        private float Size => fontSize > 0 ? fontSize : 13f;
        private string Shown(GUIContent c) => richText ? TextMetric.Plain(c?.text) : c?.text ?? string.Empty;

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content).Split('\n');
            float w = 0f;
            foreach (string l in lines) w = Math.Max(w, TextMetric.Width(l, Size));
            return new Vector2(w + padding.horizontal, lines.Length * TextMetric.LineHeight(Size) + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int lines = 0;
            float room = width - padding.horizontal;
            foreach (string para in Shown(content).Split('\n'))
                lines += wordWrap ? Wrapped(para, room) : 1;
            return lines * TextMetric.LineHeight(Size) + padding.vertical;
        }

        private int Wrapped(string para, float room)
        {
            int lines = 1;
            float at = 0f;
            foreach (string word in para.Split(' '))
            {
                float w = TextMetric.Width(word, Size), space = at > 0f ? TextMetric.Width(" ", Size) : 0f;
                if (at > 0f && at + space + w > room) { lines++; at = w; }
                else at += space + w;
            }
            return lines;
        }

        /// <summary>Draws the background and the content; only the content's text is kept.</summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            GUI.Record(position, content?.text);
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle window = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private struct Clip
        {
            public Vector2 Offset;
            public Rect Area;
        }

        private static readonly Stack<Clip> Clips = new Stack<Clip>();
        internal static readonly List<(Rect, string)> Drawn = new List<(Rect, string)>();
        private static Rect _window;
        private static int _dragId;
        private static Vector2 _dragFrom, _dragStart;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static void Begin(object owner)
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            Clips.Clear();
            Clips.Push(new Clip { Offset = Vector2.zero, Area = new Rect(0f, 0f, 1e6f, 1e6f) });
            GUIUtility.NextId = 0;
            GUILayout.Begin(owner);
        }

        internal static void End() => GUILayout.End();

        // The current space's origin and visible rect, before the matrix.
        private static Clip Top => Clips.Peek();

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.InverseMultiplyPoint(screen) - (Clips.Count > 0 ? Top.Offset : Vector2.zero);

        internal static void PushClip(Rect local, Vector2 scroll)
        {
            Rect abs = new Rect(local.position + Top.Offset, local.size);
            Rect area = Rect.MinMaxRect(Math.Max(abs.xMin, Top.Area.xMin), Math.Max(abs.yMin, Top.Area.yMin),
                Math.Min(abs.xMax, Top.Area.xMax), Math.Min(abs.yMax, Top.Area.yMax));
            Clips.Push(new Clip { Offset = abs.position - scroll, Area = area });
        }

        internal static void PopClip() => Clips.Pop();

        internal static void Record(Rect local, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Rect abs = new Rect(local.position + Top.Offset, local.size);
            if (!abs.Overlaps(Top.Area)) return;
            Vector3 a = matrix.MultiplyPoint(abs.position), b = matrix.MultiplyPoint(abs.max);
            Drawn.Add((Rect.MinMaxRect(a.x, a.y, b.x, b.y), text));
        }

        private static bool Visible(Vector2 local) => Top.Area.Contains(local + Top.Offset);

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        /// <summary>
        /// style is ignored; the text is only recorded at the given rect, whatever its alignment,
        /// color or GUI.enabled.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);

        /// <summary>True on the release of a press that began on it, with the pointer still on it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition) && Visible(e.mousePosition))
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
                        return enabled && position.Contains(e.mousePosition);
                    }
                    break;
                case EventType.Repaint:
                    Record(position, content?.text);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Draws and records nothing, so a texture never shows in Host.Dump.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) =>
            Window(id, clientRect, func, new GUIContent(text), skin.window);

        /// <summary>
        /// id is only handed on to func, and the title and style are neither drawn nor recorded,
        /// whereas Unity draws the window and its title bar with them.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Rect outer = _window;
            _window = clientRect;
            PushClip(clientRect, Vector2.zero);
            GUILayout.BeginWindow(clientRect);
            try
            {
                func(id);
            }
            finally
            {
                GUILayout.EndWindow();
                PopClip();
            }
            Rect result = _window;
            _window = outer;
            return result;
        }

        /// <summary>A press inside <paramref name="position"/> drags the window being drawn.</summary>
        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            Vector2 outside = matrix.InverseMultiplyPoint(e.ScreenMouse);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = _dragId = id;
                        _dragFrom = outside;
                        _dragStart = _window.position;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && _dragId == id)
                    {
                        _window.position = _dragStart + (outside - _dragFrom);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }
    }

    public sealed class GUILayoutOption
    {
        /// <summary>
        /// Only these three options exist here; Unity also has MinWidth, MaxWidth, MinHeight,
        /// MaxHeight and ExpandHeight.
        /// </summary>
        internal enum Kind { Width, Height, ExpandWidth }
        internal readonly Kind What;
        internal readonly float Value;
        internal GUILayoutOption(Kind what, float value) { What = what; Value = value; }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            GUILayout.Next(GUILayout.Leaf(width, height, false, options));
    }

    public static class GUILayout
    {
        // One recorded entry: a leaf (a rect asked for) or a group of entries.
        internal class Entry
        {
            public float MinW, MinH;
            public float? FixedW, FixedH;
            public bool ExpandW, ExpandH, Flexible;
            public GUIStyle Style;
            public GUIContent Content;
            public RectOffset Margin = new RectOffset();
            public Rect Rect = new Rect(0f, 0f, 1f, 1f);
        }

        internal sealed class Group : Entry
        {
            public bool Horizontal, Clips, Implicit;
            public RectOffset Padding = new RectOffset();
            public readonly List<Entry> Items = new List<Entry>();
            public int Cursor;
        }

        private static readonly Dictionary<object, List<Group>> Recorded = new Dictionary<object, List<Group>>();
        private static readonly Stack<Group> Open = new Stack<Group>();
        private static List<Group> _roots = new List<Group>();
        private static int _rootAt;
        private static object _owner;
        private static Rect _space;

        private static bool Laying => Event.current != null && Event.current.type == EventType.Layout;

        internal static void Begin(object owner)
        {
            _owner = owner;
            Open.Clear();
            _rootAt = 0;
            _space = new Rect(0f, 0f, Screen.width, Screen.height);
            if (Laying) _roots = new List<Group>();
            else if (!Recorded.TryGetValue(owner, out _roots)) _roots = new List<Group>();
        }

        internal static void End()
        {
            while (Open.Count > 0) CloseRoot();
            if (Laying && _owner != null) Recorded[_owner] = _roots;
        }

        internal static void BeginWindow(Rect window) => _space = new Rect(0f, 0f, window.width, window.height);

        internal static void EndWindow()
        {
            while (Open.Count > 0 && Open.Peek().Implicit) CloseRoot();
            _space = new Rect(0f, 0f, Screen.width, Screen.height);
        }

        // ---- recording and replay ----

        internal static Entry Leaf(float w, float h, bool expand, GUILayoutOption[] options, GUIStyle style = null, GUIContent content = null)
        {
            var e = new Entry { MinW = w, MinH = h, ExpandW = expand, Style = style, Content = content };
            if (style != null) e.Margin = style.margin;
            Apply(e, options);
            return e;
        }

        private static void Apply(Entry e, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options ?? Array.Empty<GUILayoutOption>())
            {
                if (o.What == GUILayoutOption.Kind.Width) { e.FixedW = o.Value; e.ExpandW = false; }
                else if (o.What == GUILayoutOption.Kind.Height) e.FixedH = o.Value;
                else e.ExpandW = o.Value != 0f;
            }
        }

        // Adds the entry while laying out; afterwards hands out the rect recorded for the same place.
        internal static Rect Next(Entry e)
        {
            if (Open.Count == 0) OpenRoot(new Group { Implicit = true }, _space);
            Group g = Open.Peek();
            if (Laying)
            {
                g.Items.Add(e);
                return e.Rect;
            }
            // A control the Layout pass didn't record gets a 1×1 rect at the origin; Unity reports
            // an error for such a mismatch between Layout and the events after it.
            return g.Cursor < g.Items.Count ? g.Items[g.Cursor++].Rect : new Rect(0f, 0f, 1f, 1f);
        }

        private static Group NextGroup(Group fresh)
        {
            if (Open.Count == 0) OpenRoot(new Group { Implicit = true }, _space);
            Group g = Open.Peek();
            if (Laying)
            {
                g.Items.Add(fresh);
                return fresh;
            }
            // On a mismatch the unrecorded fresh group is used, so its contents all fall back to
            // 1×1 rects.
            return g.Cursor < g.Items.Count && g.Items[g.Cursor] is Group old ? (Group)g.Items[g.Cursor++] : fresh;
        }

        private static void OpenRoot(Group root, Rect area)
        {
            if (Laying)
            {
                root.Rect = area;
                root.Clips = true;
                _roots.Add(root);
            }
            else root = _rootAt < _roots.Count ? _roots[_rootAt] : root;
            _rootAt++;
            root.Cursor = 0;
            Open.Push(root);
            GUI.PushClip(root.Rect, Vector2.zero);
        }

        private static void CloseRoot()
        {
            Group root = Open.Pop();
            GUI.PopClip();
            if (Laying) Place(root, new Rect(0f, 0f, root.Rect.width, root.Rect.height));
        }

        // ---- the layout: widths down the tree, heights up it, then places ----

        private static void Place(Group g, Rect inner)
        {
            Widths(g, inner.width);
            Heights(g, inner.height);
            Positions(g, inner.x, inner.y);
        }

        private static void Widths(Group g, float width)
        {
            float room = width - g.Padding.horizontal;
            if (g.Horizontal)
            {
                float taken = 0f;
                int stretch = 0;
                foreach (Entry e in g.Items)
                {
                    taken += e.Margin.horizontal;
                    if (e.FixedW.HasValue) taken += e.FixedW.Value;
                    else if (e.ExpandW || e.Flexible) stretch++;
                    else taken += Natural(e);
                }
                // Stretching entries split what is left equally, even below what their text needs,
                // whereas Unity first gives each its minimum width: with room 300, two fixed
                // entries of 100 and two expanding ones, each expanding one gets (300 − 200) / 2 =
                // 50.
                float share = stretch > 0 ? Math.Max(0f, room - taken) / stretch : 0f;
                foreach (Entry e in g.Items)
                    SetWidth(e, e.FixedW ?? (e.ExpandW || e.Flexible ? share : Natural(e)));
            }
            else
            {
                foreach (Entry e in g.Items)
                    SetWidth(e, e.FixedW ?? (e.ExpandW ? room - e.Margin.horizontal : Math.Min(Natural(e), room - e.Margin.horizontal)));
            }
        }

        private static float Natural(Entry e) =>
            e.Content != null && e.Style != null ? Math.Max(e.MinW, e.Style.CalcSize(e.Content).x) : e.MinW;

        private static void SetWidth(Entry e, float w)
        {
            e.Rect.width = Math.Max(0f, w);
            if (e is Group g) Widths(g, e.Rect.width);
        }

        private static void Heights(Group g, float room)
        {
            float inner = room - g.Padding.vertical;
            float used = 0f;
            Entry fill = null;
            foreach (Entry e in g.Items)
            {
                if (e is Group child) Heights(child, inner);
                else e.Rect.height = e.FixedH ?? (e.Content != null && e.Style != null ? Math.Max(e.MinH, e.Style.CalcHeight(e.Content, e.Rect.width)) : e.MinH);
                // Only the first entry with ExpandH takes the spare height, and only in a vertical
                // group; Unity shares spare space among all entries that stretch.
                if (e.ExpandH && fill == null && !g.Horizontal) fill = e;
                used = g.Horizontal ? Math.Max(used, e.Rect.height + e.Margin.vertical) : used + e.Rect.height + e.Margin.vertical;
            }
            if (fill != null)
            {
                // A scroll view takes what its parent leaves, however tall its content is.
                float others = used - fill.Rect.height - fill.Margin.vertical;
                float left = Math.Max(0f, inner - others - fill.Margin.vertical);
                fill.Rect.height = fill is Group view && view.Clips ? left : Math.Max(fill.Rect.height, left);
                used = others + fill.Rect.height + fill.Margin.vertical;
            }
            g.Rect.height = g.FixedH ?? used + g.Padding.vertical;
        }

        private static void Positions(Group g, float x, float y)
        {
            float at = g.Horizontal ? x + g.Padding.left : y + g.Padding.top;
            foreach (Entry e in g.Items)
            {
                if (g.Horizontal)
                {
                    e.Rect.x = at + e.Margin.left;
                    e.Rect.y = y + g.Padding.top + e.Margin.top;
                    at = e.Rect.xMax + e.Margin.right;
                }
                else
                {
                    e.Rect.x = x + g.Padding.left + e.Margin.left;
                    e.Rect.y = at + e.Margin.top;
                    at = e.Rect.yMax + e.Margin.bottom;
                }
                if (e is Group child) Positions(child, child.Clips ? 0f : e.Rect.x, child.Clips ? 0f : e.Rect.y);
            }
        }

        // ---- the public calls ----

        public static GUILayoutOption Width(float w) => new GUILayoutOption(GUILayoutOption.Kind.Width, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(GUILayoutOption.Kind.Height, h);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void BeginArea(Rect area)
        {
            var root = new Group { FixedH = area.height };
            OpenRoot(root, area);
        }

        public static void EndArea() => CloseRoot();

        private const float ScrollLine = 20f;

        /// <summary>
        /// The options are dropped, so a Width or Height asked for has no effect here, unlike
        /// Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) =>
            BeginScrollView(scroll, GUIStyle.none, GUIStyle.none);

        /// <summary>
        /// The two styles are ignored and no scrollbars are drawn or can be dragged, so only the
        /// wheel moves the view, whereas Unity shows scrollbars when the content is larger.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle horizontal, GUIStyle vertical)
        {
            Group g = NextGroup(new Group { Clips = true, ExpandW = true, ExpandH = true });
            g.Cursor = 0;
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && g.Rect.Contains(e.mousePosition))
            {
                // The wheel moves the view a fixed line height per step, within its content.
                float content = g.Items.Count > 0 ? g.Items[g.Items.Count - 1].Rect.yMax + g.Items[g.Items.Count - 1].Margin.bottom : 0f;
                scroll.y = Math.Max(0f, Math.Min(scroll.y + e.delta.y * ScrollLine, content - g.Rect.height));
                e.Use();
            }
            Open.Push(g);
            GUI.PushClip(g.Rect, scroll);
            return scroll;
        }

        public static void EndScrollView()
        {
            Open.Pop();
            GUI.PopClip();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);
        public static void EndHorizontal() => EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        public static void EndVertical() => EndGroup();

        private static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var fresh = new Group { Horizontal = horizontal, ExpandW = true };
            // Only the style's padding and margin are used; Unity also draws the style's
            // background behind the group.
            if (style != null) { fresh.Padding = style.padding; fresh.Margin = style.margin; }
            Apply(fresh, options);
            Group g = NextGroup(fresh);
            g.Cursor = 0;
            Open.Push(g);
        }

        private static void EndGroup() => Open.Pop();

        public static void Space(float pixels)
        {
            bool across = Open.Count > 0 && Open.Peek().Horizontal;
            Next(Leaf(across ? pixels : 0f, across ? 0f : pixels, false, null));
        }

        /// <summary>
        /// A flexible space takes spare width only in a horizontal group; in a vertical one it gets
        /// no height, whereas Unity's pushes what follows to the bottom.
        /// </summary>
        public static void FlexibleSpace() => Next(new Entry { Flexible = true });

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(Next(Leaf(0f, 0f, style.stretchWidth, options, style, content)), content, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUIStyle style = GUI.skin.button;
            return GUI.Button(Next(Leaf(0f, 0f, style.stretchWidth, options, style, content)), content, style);
        }
    }
}
