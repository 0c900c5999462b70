// Stand-in for the Unity engine (UnityEngine): IMGUI automatic layout; no renderer, only what the game calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only fixed width, fixed height and width expansion are understood in this stub. Unity's
    /// layout options also cover minimum and maximum sizes and height expansion.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal const int Width = 0, Height = 1, ExpandWidth = 2;
        internal readonly int kind;
        internal readonly float value;

        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>
    /// One laid-out element. Sizes are kept per axis (0 = x, 1 = y): smallest, largest, and the share
    /// of spare room it takes (stretch).
    /// </summary>
    internal class LayoutEntry
    {
        public readonly float[] min = new float[2], max = new float[2], stretch = new float[2];
        public readonly bool[] user = new bool[2];
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public readonly GUIStyle style;
        public GUIContent wrap;   // word-wrapped content: its height follows the width it gets

        public LayoutEntry(float width, float height, GUIStyle style)
        {
            this.style = style;
            min[0] = max[0] = style.fixedWidth > 0f ? style.fixedWidth : width;
            min[1] = max[1] = style.fixedHeight > 0f ? style.fixedHeight : height;
            // Width stretch here depends only on fixedWidth, and height never stretches. Unity
            // also reads the style's stretchWidth and stretchHeight when it sets up a layout
            // entry.
            stretch[0] = style.fixedWidth > 0f ? 0f : 1f;
        }

        public void Apply(GUILayoutOption[] options)
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == GUILayoutOption.ExpandWidth) { stretch[0] = o.value; continue; }
                min[o.kind] = max[o.kind] = o.value;
                stretch[o.kind] = 0f;
                user[o.kind] = true;
            }
        }

        public virtual void Calc(int axis)
        {
            if (axis == 1 && wrap != null && !user[1]) min[1] = max[1] = style.CalcHeight(wrap, rect.width);
        }

        public virtual void Set(int axis, float pos, float size)
        {
            if (axis == 0) { rect.x = pos; rect.width = size; }
            else { rect.y = pos; rect.height = size; }
        }
    }

    /// <summary>
    /// A horizontal or vertical group. Along its axis the children grow from their smallest towards their
    /// largest size, then share what is left by stretch; across it they take the whole room when they
    /// stretch. Neighbouring margins collapse to the larger one. A scroll group lays out its content
    /// from (0,0) and keeps the content size.
    /// </summary>
    internal sealed class LayoutGroup : LayoutEntry
    {
        public readonly bool vertical;
        public readonly List<LayoutEntry> items = new List<LayoutEntry>();
        public int cursor;
        public bool scroll, alwaysH, needH, needV;
        public GUIStyle hbar, vbar;
        public float clientW, clientH;
        private readonly float[] contentMin = new float[2];

        public LayoutGroup(bool vertical, GUIStyle style) : base(0f, 0f, style) { this.vertical = vertical; }

        private float VBar => vbar.fixedWidth + vbar.margin.left;
        private float HBar => hbar.fixedHeight + hbar.margin.top;

        private static int Start(RectOffset r, int axis) => axis == 0 ? r.left : r.top;
        private static int End(RectOffset r, int axis) => axis == 0 ? r.right : r.bottom;

        /// <summary>Space before item i along the axis (i == Count: after the last one).</summary>
        private float Gap(int i, int axis)
        {
            RectOffset pad = style.padding;
            if (items.Count == 0) return i == 0 ? Start(pad, axis) + End(pad, axis) : 0f;
            if (i == 0) return Math.Max(Start(pad, axis), Start(items[0].style.margin, axis));
            if (i == items.Count) return Math.Max(End(pad, axis), End(items[i - 1].style.margin, axis));
            return Math.Max(End(items[i - 1].style.margin, axis), Start(items[i].style.margin, axis));
        }

        private void Measure(int axis, out float lo, out float hi)
        {
            lo = hi = 0f;
            bool along = (axis == 1) == vertical;
            for (int i = 0; i <= items.Count; i++)
            {
                if (along) { lo += Gap(i, axis); hi += Gap(i, axis); }
                if (i == items.Count) break;
                LayoutEntry c = items[i];
                if (along) { lo += c.min[axis]; hi += c.max[axis]; continue; }
                float off = Math.Max(Start(style.padding, axis), Start(c.style.margin, axis))
                            + Math.Max(End(style.padding, axis), End(c.style.margin, axis));
                lo = Math.Max(lo, c.min[axis] + off);
                hi = Math.Max(hi, c.max[axis] + off);
            }
        }

        public override void Calc(int axis)
        {
            foreach (LayoutEntry c in items) c.Calc(axis);
            Measure(axis, out float lo, out float hi);
            if (scroll)
            {
                contentMin[axis] = lo;
                float bar = axis == 0 ? (needV ? VBar : 0f) : (needH ? HBar : 0f);
                lo = Math.Min(lo, 32f) + bar;
                hi += bar;
            }
            if (!user[axis]) { min[axis] = lo; max[axis] = hi; }
        }

        public override void Set(int axis, float pos, float size)
        {
            base.Set(axis, pos, size);
            if (!scroll) { Place(axis, pos, size); return; }
            if (axis == 0)
            {
                float inner = size - (needV ? VBar : 0f);
                needH = alwaysH || inner < contentMin[0];
                clientW = Math.Max(inner, contentMin[0]);
                Place(0, 0f, clientW);
                return;
            }
            float visible = size - (needH ? HBar : 0f);
            if (!needV && contentMin[1] > visible)
            {
                // The vertical scrollbar narrows the content, which may now wrap taller.
                needV = true;
                Set(0, rect.x, rect.width);
                foreach (LayoutEntry c in items) c.Calc(1);
                Measure(1, out contentMin[1], out _);
            }
            clientH = Math.Max(visible, contentMin[1]);
            Place(1, 0f, clientH);
        }

        private void Place(int axis, float pos, float size)
        {
            if ((axis == 1) != vertical)
            {
                foreach (LayoutEntry c in items)
                {
                    float off = Math.Max(Start(style.padding, axis), Start(c.style.margin, axis));
                    float room = size - off - Math.Max(End(style.padding, axis), End(c.style.margin, axis));
                    c.Set(axis, pos + off, c.stretch[axis] > 0f ? room : Math.Max(c.min[axis], Math.Min(c.max[axis], room)));
                }
                return;
            }
            float inner = size, lo = 0f, hi = 0f, stretchSum = 0f;
            for (int i = 0; i <= items.Count; i++) inner -= Gap(i, axis);
            foreach (LayoutEntry c in items) { lo += c.min[axis]; hi += c.max[axis]; stretchSum += c.stretch[axis]; }
            float t = hi > lo ? Math.Max(0f, Math.Min(1f, (inner - lo) / (hi - lo))) : 1f;
            float extra = inner > hi && stretchSum > 0f ? (inner - hi) / stretchSum : 0f;
            float p = pos;
            for (int i = 0; i < items.Count; i++)
            {
                LayoutEntry c = items[i];
                p += Gap(i, axis);
                float s = c.min[axis] + (c.max[axis] - c.min[axis]) * t + extra * c.stretch[axis];
                c.Set(axis, p, s);
                p += s;
            }
        }
    }

    /// <summary>
    /// Like Unity, the Layout event of an OnGUI call records what is asked (returning a dummy rect) and
    /// is solved at its end; the next event of the same owner gets the rects back in the same order.
    /// </summary>
    public class GUILayoutUtility
    {
        private static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        private static LayoutGroup _top = new LayoutGroup(true, GUIStyle.none);
        private static List<LayoutGroup> _areas = new List<LayoutGroup>();
        private static int _areaCursor;
        private static readonly List<LayoutGroup> Stack = new List<LayoutGroup>();
        internal static bool IsLayout;

        private static LayoutGroup Current => Stack[Stack.Count - 1];

        internal static void BeginCall(bool layout)
        {
            IsLayout = layout;
            if (layout) { _top = new LayoutGroup(true, GUIStyle.none); _areas = new List<LayoutGroup>(); }
            _top.cursor = _areaCursor = 0;
            Stack.Clear();
            Stack.Add(_top);
        }

        internal static void EndLayout()
        {
            Solve(_top, Screen.width, Screen.height);
            foreach (LayoutGroup area in _areas) Solve(area, area.min[0], area.min[1]);
        }

        /// <summary>Lays a root group out from (0,0), no larger than it asks nor than the room given.</summary>
        private static void Solve(LayoutGroup g, float width, float height)
        {
            g.Calc(0);
            g.Set(0, 0f, Math.Min(width, g.max[0]));
            g.Calc(1);
            g.Set(1, 0f, Math.Min(height, g.max[1]));
        }

        private static Rect Add(LayoutEntry entry, GUILayoutOption[] options)
        {
            entry.Apply(options);
            Current.items.Add(entry);
            return Dummy;
        }

        private static Rect Next()
        {
            LayoutGroup g = Current;
            return g.cursor < g.items.Count ? g.items[g.cursor++].rect : Dummy;
        }

        internal static Rect ForContent(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (!IsLayout) return Next();
            Vector2 size = style.CalcSize(content);
            var entry = new LayoutEntry(size.x, size.y, style);
            if (style.wordWrap && style.fixedWidth <= 0f)
            {
                entry.min[0] = Math.Min(style.MinWrapWidth(content), size.x);
                entry.wrap = content;
            }
            return Add(entry, options);
        }

        /// <summary>FlexibleSpace (stretch 10000 along the group) and Space (a fixed length along it).</summary>
        internal static void Spacer(float length, float stretch)
        {
            if (!IsLayout) { Next(); return; }
            int axis = Current.vertical ? 1 : 0;
            var entry = new LayoutEntry(0f, 0f, GUIStyle.none);
            entry.min[axis] = entry.max[axis] = length;
            entry.stretch[0] = 0f;
            entry.stretch[axis] = stretch;
            Add(entry, null);
        }

        internal static LayoutGroup BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            LayoutGroup g;
            if (IsLayout)
            {
                g = new LayoutGroup(vertical, style);
                g.Apply(options);
                Current.items.Add(g);
            }
            else
            {
                LayoutGroup parent = Current;
                g = (parent.cursor < parent.items.Count ? parent.items[parent.cursor++] as LayoutGroup : null)
                    ?? new LayoutGroup(vertical, style);
            }
            g.cursor = 0;
            Stack.Add(g);
            return g;
        }

        internal static void BeginArea(Rect screenRect)
        {
            LayoutGroup g;
            if (IsLayout)
            {
                g = new LayoutGroup(true, GUIStyle.none);
                g.min[0] = g.max[0] = screenRect.width;
                g.min[1] = g.max[1] = screenRect.height;
                g.user[0] = g.user[1] = true;
                _areas.Add(g);
            }
            else g = _areaCursor < _areas.Count ? _areas[_areaCursor++] : new LayoutGroup(true, GUIStyle.none);
            g.cursor = 0;
            Stack.Add(g);
        }

        internal static void EndGroup() => Stack.RemoveAt(Stack.Count - 1);

        public static Rect GetRect(float width, float height) => GetRect(width, height, null);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => IsLayout ? Add(new LayoutEntry(width, height, GUIStyle.none), options) : Next();

        public static Rect GetLastRect()
        {
            LayoutGroup g = Current;
            return IsLayout || g.cursor == 0 ? Dummy : g.items[g.cursor - 1].rect;
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            GUI.Label(GUILayoutUtility.ForContent(content, style, options), content, style);
        }

        public static void Label(Texture image, params GUILayoutOption[] options)
        {
            var content = new GUIContent(image);
            GUI.Label(GUILayoutUtility.ForContent(content, GUI.skin.label, options), content, GUI.skin.label);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
            => Button(new GUIContent(text), style, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Button(GUILayoutUtility.ForContent(content, style, options), content, style);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => GUI.TextField(GUILayoutUtility.ForContent(new GUIContent(text), style, options), text, maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUIStyle slider = GUI.skin.horizontalSlider;
            Rect rect = GUILayoutUtility.ForContent(new GUIContent("mmmm"), slider, options);
            return GUI.HorizontalSlider(rect, value, leftValue, rightValue, slider, GUI.skin.horizontalSliderThumb);
        }

        public static void FlexibleSpace() => GUILayoutUtility.Spacer(0f, 10000f);
        public static void Space(float pixels) => GUILayoutUtility.Spacer(pixels, 0f);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, GUIStyle.none, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        public static void BeginArea(Rect screenRect)
        {
            GUILayoutUtility.BeginArea(screenRect);
            GUI.BeginGroup(screenRect);
        }

        public static void EndArea()
        {
            GUILayoutUtility.EndGroup();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            LayoutGroup g = GUILayoutUtility.BeginGroup(true, GUIStyle.none, null);
            if (GUILayoutUtility.IsLayout)
            {
                g.scroll = true;
                g.alwaysH = alwaysShowHorizontal;
                g.needV = alwaysShowVertical;
                g.hbar = horizontalScrollbar;
                g.vbar = verticalScrollbar;
                g.stretch[0] = g.stretch[1] = 1f;
                g.Apply(options);
            }
            return GUI.BeginScrollView(g.rect, scrollPosition, new Rect(0f, 0f, g.clientW, g.clientH),
                                       alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }

        public static void EndScrollView()
        {
            GUILayoutUtility.EndGroup();
            GUI.EndScrollView();
        }
    }
}
