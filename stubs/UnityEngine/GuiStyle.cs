// Stand-in for the Unity engine (UnityEngine): IMGUI styles, contents and skin; no renderer, only what the game calls.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerCenter = 7 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }

        public GUIContent(string text) { this.text = text; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
    }

    /// <summary>
    /// Sizes are estimated: a character is 0.55 em wide, a line 1.3 em high, the default font size 13.
    /// </summary>
    public sealed class GUIStyle
    {
        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        public static GUIStyle none { get; } = new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = other.padding.Copy(); border = other.border.Copy(); margin = other.margin.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
        }

        private float Em => fontSize > 0 ? fontSize : 13f;
        private float CharWidth => 0.55f * Em;
        /// <summary>
        /// The line height here is a fixed 1.3 em that ignores font and fontStyle, unlike Unity,
        /// which takes the line height from the font.
        /// </summary>
        public float lineHeight => 1.3f * Em;

        /// <summary>The text as shown: rich-text tags removed when the style reads them.</summary>
        internal string Plain(GUIContent content)
        {
            string t = content.text ?? "";
            return richText ? Tags.Replace(t, "") : t;
        }

        /// <summary>
        /// The size is estimated by counting characters rather than measuring glyphs as Unity does.
        /// For example, "Hello" at the default size is 5 × 7.15 = 35.75 wide and one line of 16.9
        /// high, before padding is added.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float w = longest * CharWidth, h = lines.Length * lineHeight;
            if (content.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            w += padding.horizontal; h += padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            float avail = width - padding.horizontal - (content.image != null ? content.image.width : 0);
            // Wrapping is estimated by counting characters at 0.55 em each, unlike Unity, which
            // breaks lines by measured glyph widths, so the line counts can differ from Unity's.
            float h = WrappedLines(Plain(content), avail) * lineHeight;
            if (content.image != null) h = Math.Max(h, content.image.height);
            return h + padding.vertical;
        }

        /// <summary>Width of the longest word: the narrowest a wrapped text can be laid out.</summary>
        internal float MinWrapWidth(GUIContent content)
        {
            int longest = 0;
            foreach (string word in Plain(content).Split(' ', '\n')) longest = Math.Max(longest, word.Length);
            return longest * CharWidth + padding.horizontal + (content.image != null ? content.image.width : 0);
        }

        private int WrappedLines(string text, float avail)
        {
            float cw = CharWidth;
            int perLine = Math.Max(1, (int)(avail / cw));
            int lines = 0;
            foreach (string paragraph in text.Split('\n'))
            {
                int used = -1;
                lines++;
                foreach (string word in paragraph.Split(' '))
                {
                    int len = word.Length;
                    if (used < 0) used = len;
                    else if (used + 1 + len <= perLine) used += 1 + len;
                    else { lines++; used = len; }
                    // A word longer than a line breaks over several lines.
                    while (used > perLine) { lines++; used -= perLine; }
                }
            }
            return lines;
        }

        /// <summary>
        /// This overload has an empty body and draws nothing, unlike Unity, which draws the style's
        /// background for the given hover, active, on and focus state.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

        /// <summary>
        /// This overload only records the call through GUI.Record and renders nothing, unlike
        /// Unity, which draws the background and the content.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.Record("style", position, content, this);
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        internal GUIStyle horizontalScrollbar { get; set; }
        internal GUIStyle horizontalSlider { get; set; }
        internal GUIStyle horizontalSliderThumb { get; set; }

        /// <summary>The built-in skin, with sizes close to Unity's default one.</summary>
        internal static GUISkin CreateDefault()
        {
            GUIStyle Make(RectOffset padding, TextAnchor alignment, bool wrap)
            {
                var s = new GUIStyle { padding = padding, margin = new RectOffset(4, 4, 2, 2), alignment = alignment,
                                       wordWrap = wrap, richText = true };
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                return s;
            }
            var skin = new GUISkin
            {
                label = Make(new RectOffset(2, 2, 1, 2), TextAnchor.UpperLeft, true),
                button = Make(new RectOffset(6, 6, 3, 3), TextAnchor.MiddleCenter, false),
                box = Make(new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter, true),
                textField = Make(new RectOffset(3, 3, 1, 2), TextAnchor.UpperLeft, false),
                verticalScrollbar = new GUIStyle { fixedWidth = 15f, margin = new RectOffset(1, 4, 0, 0) },
                verticalScrollbarThumb = new GUIStyle { fixedWidth = 15f },
                horizontalScrollbar = new GUIStyle { fixedHeight = 15f, margin = new RectOffset(0, 0, 1, 4) },
                horizontalSlider = new GUIStyle { fixedHeight = 12f, margin = new RectOffset(4, 4, 4, 4) },
                horizontalSliderThumb = new GUIStyle { fixedWidth = 12f, fixedHeight = 12f },
            };
            skin.textField.clipping = TextClipping.Clip;
            skin.textField.richText = false;
            return skin;
        }
    }
}
