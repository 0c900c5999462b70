// Stand-in for the Unity engine (UnityEngine): IMGUI immediate controls, groups and scroll views; no renderer, only what the game calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Controls answer the events GuiHost sends by hit-testing their rect in GUI space (through
    /// GUI.matrix and group offsets, inside the visible clip). Nothing is painted: during Repaint,
    /// every text-bearing control is recorded with its screen rect (GuiHost.LastRepaint).
    /// </summary>
    public class GUI
    {
        private const int ButtonHint = 0x42754e, TextFieldHint = 0x546558, SliderHint = 0x536c64,
                          ScrollHint = 0x53636c, ScrollbarHint = 0x536272;

        private static GUISkin _defaultSkin, _skin;
        public static GUISkin skin
        {
            get => _skin is null ? (_defaultSkin ??= GUISkin.CreateDefault()) : _skin;
            set => _skin = value;
        }

        /// <summary>
        /// color, backgroundColor and contentColor are stored but never tint anything in this stub,
        /// whereas Unity applies them to the controls it draws.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        // GUI.matrix as a 2D affine map: screen = o + ax * x + ay * y.
        private static Matrix4x4 _matrix = Matrix4x4.identity;
        private static float _ox, _oy, _axx = 1f, _axy, _ayx, _ayy = 1f;

        public static Matrix4x4 matrix
        {
            get => _matrix;
            set
            {
                _matrix = value;
                Vector3 o = value.MultiplyPoint3x4(new Vector3(0f, 0f, 0f));
                Vector3 x = value.MultiplyPoint3x4(new Vector3(1f, 0f, 0f));
                Vector3 y = value.MultiplyPoint3x4(new Vector3(0f, 1f, 0f));
                _ox = o.x; _oy = o.y;
                _axx = x.x - o.x; _axy = x.y - o.y;
                _ayx = y.x - o.x; _ayy = y.y - o.y;
            }
        }

        // Groups and scroll views: the offset of their content (GUI units, before the matrix) and
        // their visible area in screen pixels.
        private struct Clip { public Vector2 Offset; public Rect Screen; }
        private static readonly List<Clip> Clips = new List<Clip>();

        private static Vector2 Offset => Clips.Count > 0 ? Clips[Clips.Count - 1].Offset : Vector2.zero;
        private static Rect ScreenClip => Clips.Count > 0 ? Clips[Clips.Count - 1].Screen : new Rect(0f, 0f, Screen.width, Screen.height);

        /// <summary>Fresh GUI state for one OnGUI call, as Unity gives each call.</summary>
        internal static void BeginCall(int ownerDepth)
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            _skin = null;
            depth = ownerDepth;
            matrix = Matrix4x4.identity;
            Clips.Clear();
            OpenScrolls.Clear();
        }

        internal static Vector2 ToScreen(Vector2 p)
        {
            Vector2 q = p + Offset;
            return new Vector2(_ox + _axx * q.x + _ayx * q.y, _oy + _axy * q.x + _ayy * q.y);
        }

        internal static Vector2 ToGui(Vector2 s) => ToGuiVector(new Vector2(s.x - _ox, s.y - _oy)) - Offset;

        internal static Vector2 ToScreenVector(Vector2 v) => new Vector2(_axx * v.x + _ayx * v.y, _axy * v.x + _ayy * v.y);

        internal static Vector2 ToGuiVector(Vector2 d)
        {
            float det = _axx * _ayy - _ayx * _axy;
            return new Vector2((d.x * _ayy - _ayx * d.y) / det, (_axx * d.y - _axy * d.x) / det);
        }

        private static Rect ScreenRect(Rect r)
        {
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.xMax, r.y)),
                    c = ToScreen(new Vector2(r.x, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                                   Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, Math.Min(a.xMax, b.xMax)), Math.Max(y0, Math.Min(a.yMax, b.yMax)));
        }

        /// <summary>The mouse is over the rect and inside the visible area of the enclosing groups.</summary>
        private static bool Hit(Rect position)
        {
            Event e = Event.current;
            return position.Contains(e.mousePosition) && ScreenClip.Contains(e.screenMouse);
        }

        /// <summary>The event type a control reacts to: a disabled control only repaints.</summary>
        private static EventType TypeFor(int id)
        {
            Event e = Event.current;
            return enabled || e.type == EventType.Repaint ? e.GetTypeForControl(id) : EventType.Ignore;
        }

        private static string Text(GUIContent content, GUIStyle style)
        {
            string text = style.Plain(content);
            return text.Length > 0 ? text : content.tooltip ?? "";
        }

        /// <summary>Records a control drawn in Repaint; plain labels and boxes without text are left out.</summary>
        internal static void Record(string kind, Rect position, GUIContent content, GUIStyle style)
        {
            if (Event.current.type != EventType.Repaint) return;
            string text = kind == "textfield" ? content.text : Text(content, style);
            if (text.Length == 0 && (kind == "label" || kind == "box" || kind == "style")) return;
            Rect shown = Intersect(ScreenRect(position), ScreenClip);
            if (shown.width <= 0f || shown.height <= 0f) return;
            GuiHost.Add(new GuiRecord(kind, text, shown, enabled));
        }

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// Labels and boxes paint nothing in this stub. During Repaint they are only recorded,
        /// while Unity draws them with their style.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content, style);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("box", position, content, style);

        // Textures are not painted here.
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// This overload and the other DrawTexture and DrawTextureWithTexCoords overloads here have
        /// empty bodies, so nothing is drawn or recorded in this stub; Unity paints the texture
        /// during Repaint.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                       Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // Names only serve GUI.FocusControl, which the game never calls.
        public static void SetNextControlName(string name) { }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>A press inside takes the hot control; the release inside clicks.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(ButtonHint, FocusType.Passive, position);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", position, content, style);
                    break;
            }
            return false;
        }

        /// <summary>Takes the keyboard focus on a press; typed text is appended, backspace removes the
        /// last character, escape leaves the field.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(TextFieldHint, FocusType.Keyboard, position);
            Event e = Event.current;
            switch (TypeFor(id))
            {
                case EventType.MouseDown:
                    if (Hit(position)) { GUIUtility.keyboardControl = GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (e.chars != null)
                        foreach (char c in e.chars)
                            if (!char.IsControl(c)) text += c;
                    // In this stub there is no cursor or selection, and delete removes the last
                    // character just as backspace does. In Unity, delete removes the character
                    // after the cursor.
                    if (e.key == "backspace" || e.key == "delete")
                        text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                    else if (e.key == "escape")
                        GUIUtility.keyboardControl = 0;
                    e.Use();
                    break;
                case EventType.Repaint:
                    Record("textfield", position, new GUIContent(text), style);
                    break;
            }
            return maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);

        /// <summary>A press or a drag on the track moves the thumb under the mouse.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(SliderHint, FocusType.Passive, position);
            Event e = Event.current;
            EventType type = TypeFor(id);
            if (type == EventType.MouseDown && Hit(position)) GUIUtility.hotControl = id;
            if ((type == EventType.MouseDown || type == EventType.MouseDrag) && GUIUtility.hotControl == id)
            {
                float thumbWidth = thumb.fixedWidth > 0f ? thumb.fixedWidth : position.height;
                float t = (e.mousePosition.x - position.x - thumbWidth * 0.5f) / Math.Max(1f, position.width - thumbWidth);
                value = leftValue + (rightValue - leftValue) * Math.Max(0f, Math.Min(1f, t));
                e.Use();
            }
            else if (type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            value = Math.Max(Math.Min(leftValue, rightValue), Math.Min(Math.Max(leftValue, rightValue), value));
            if (type == EventType.Repaint)
                Record("slider", position, new GUIContent(value.ToString("0.##", CultureInfo.InvariantCulture)), slider);
            return value;
        }

        public static void BeginGroup(Rect position) => PushClip(position, position.position);

        public static void EndGroup() => Clips.RemoveAt(Clips.Count - 1);

        private static void PushClip(Rect visible, Vector2 contentOrigin)
        {
            Clips.Add(new Clip { Offset = Offset + contentOrigin, Screen = Intersect(ScreenRect(visible), ScreenClip) });
        }

        // Scroll view state kept by control id: a wheel turn handled in EndScrollView is handed back by
        // the next BeginScrollView, like Unity.
        private sealed class ScrollState { public Rect position, clip, view; public Vector2 scroll; public bool apply; }
        private static readonly Dictionary<int, ScrollState> ScrollStates = new Dictionary<int, ScrollState>();
        private static readonly List<ScrollState> OpenScrolls = new List<ScrollState>();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal,
                                              bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            int id = GUIUtility.GetControlID(ScrollHint, FocusType.Passive, position);
            if (!ScrollStates.TryGetValue(id, out ScrollState state)) ScrollStates[id] = state = new ScrollState();
            if (state.apply) { scrollPosition = state.scroll; state.apply = false; }
            int hId = GUIUtility.GetControlID(ScrollbarHint, FocusType.Passive, position);
            int vId = GUIUtility.GetControlID(ScrollbarHint, FocusType.Passive, position);
            Rect clip = position;
            // Like Unity, Layout and used events leave the position unclamped.
            if (Event.current.type != EventType.Layout && Event.current.type != EventType.Used)
            {
                float barWidth = verticalScrollbar.fixedWidth + verticalScrollbar.margin.left;
                float barHeight = horizontalScrollbar.fixedHeight + horizontalScrollbar.margin.top;
                bool needV = alwaysShowVertical || viewRect.height > position.height;
                bool needH = alwaysShowHorizontal || viewRect.width > position.width - (needV ? barWidth : 0f);
                if (needH && !needV) needV = viewRect.height > position.height - barHeight;
                clip = new Rect(position.x, position.y, position.width - (needV ? barWidth : 0f), position.height - (needH ? barHeight : 0f));
                if (needH)
                    scrollPosition.x = Scrollbar(hId, new Rect(position.x, position.yMax - horizontalScrollbar.fixedHeight, clip.width,
                                                 horizontalScrollbar.fixedHeight), scrollPosition.x, viewRect.width, false);
                if (needV)
                    scrollPosition.y = Scrollbar(vId, new Rect(position.xMax - verticalScrollbar.fixedWidth, position.y,
                                                 verticalScrollbar.fixedWidth, clip.height), scrollPosition.y, viewRect.height, true);
                scrollPosition = new Vector2(Math.Max(0f, Math.Min(scrollPosition.x, viewRect.width - clip.width)),
                                             Math.Max(0f, Math.Min(scrollPosition.y, viewRect.height - clip.height)));
            }
            state.position = position; state.clip = clip; state.view = viewRect; state.scroll = scrollPosition;
            OpenScrolls.Add(state);
            PushClip(clip, new Vector2(clip.x + MathF.Round(-scrollPosition.x - viewRect.x), clip.y + MathF.Round(-scrollPosition.y - viewRect.y)));
            return scrollPosition;
        }

        /// <summary>A scrollbar dragged anywhere on its track: the content follows the thumb.</summary>
        private static float Scrollbar(int id, Rect bar, float value, float total, bool vertical)
        {
            Event e = Event.current;
            EventType type = TypeFor(id);
            if (type == EventType.MouseDown && Hit(bar)) { GUIUtility.hotControl = id; e.Use(); }
            else if (type == EventType.MouseDrag && GUIUtility.hotControl == id)
            {
                value += (vertical ? e.delta.y : e.delta.x) * total / Math.Max(1f, vertical ? bar.height : bar.width);
                e.Use();
            }
            else if (type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        /// <summary>Closes the scroll view; a wheel turn over it scrolls it by 20 units a step.</summary>
        public static void EndScrollView()
        {
            ScrollState state = OpenScrolls[OpenScrolls.Count - 1];
            OpenScrolls.RemoveAt(OpenScrolls.Count - 1);
            EndGroup();
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(state.position))
            {
                Vector2 d = e.delta;
                state.scroll = new Vector2(Math.Max(0f, Math.Min(state.scroll.x + d.x * 20f, state.view.width - state.clip.width)),
                                           Math.Max(0f, Math.Min(state.scroll.y + d.y * 20f, state.view.height - state.clip.height)));
                state.apply = true;
                e.Use();
            }
        }
    }
}
