/*
 * Builds the GUIStyles of the menus (buttons, a chosen-button variant, panels and page titles)
 * from fonts loaded lazily from Resources and backgrounds from UiTextures.RoundedRect. Each style
 * method returns a fresh GUIStyle, and every translucent fill goes through Opacity. SelectedButton
 * starts from Button and overwrites its backgrounds and text colors, keeping its font, size and
 * padding. Button and PageTitle copy GUI.skin, which Unity allows only inside OnGUI.
 */
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Shared fonts, colors and GUI styles of the menus: rounded translucent buttons and panels.</summary>
    public static class MenuStyles
    {
        private static UnityEngine.Font _titleFont, _textFont, _boldFont;
        /// <summary>
        /// Loaded on first read and cached. Unity's null check also treats a destroyed font as
        /// null, and a failed load stays null, so the next read tries again.
        /// </summary>
        public static UnityEngine.Font TitleFont => _titleFont != null ? _titleFont : (_titleFont = Resources.Load<UnityEngine.Font>("Fonts/TitanOne-Regular"));
        public static UnityEngine.Font TextFont => _textFont != null ? _textFont : (_textFont = Resources.Load<UnityEngine.Font>("Fonts/Sniglet-Regular"));
        public static UnityEngine.Font BoldFont => _boldFont != null ? _boldFont : (_boldFont = Resources.Load<UnityEngine.Font>("Fonts/Sniglet-ExtraBold"));

        public static readonly Color Cream = new Color(1f, 0.97f, 0.9f);
        public static readonly Color Sun = new Color(1f, 0.85f, 0.45f);
        public static readonly Color Soft = new Color(1f, 0.97f, 0.9f, 0.7f);
        public static readonly Color Outline = new Color(0.27f, 0.16f, 0.1f);

        /// <summary>The caller's alpha, bent to 1 - (1 - alpha)^2.2 on Android and left as it is elsewhere.</summary>
        public static float Opacity(float alpha)
        {
            if (Application.platform != RuntimePlatform.Android) return alpha;
            // Pushes alpha up while keeping 0 and 1 fixed: 0.4 becomes 1 - 0.6^2.2, about 0.68.
            return 1f - Mathf.Pow(1f - alpha, 2.2f);
        }

        /// <summary>A translucent UI color, see Opacity.</summary>
        private static Color Fill(float r, float g, float b, float alpha) => new Color(r, g, b, Opacity(alpha));

        /// <summary>The border of the rounded textures.</summary>
        private static RectOffset Border => new RectOffset(20, 20, 20, 20);

        public static GUIStyle Button()
        {
            var style = new GUIStyle(GUI.skin.button) { font = BoldFont, fontSize = 24, alignment = TextAnchor.MiddleLeft,
                                                        border = Border, padding = new RectOffset(22, 16, 4, 4) };
            // Translucent; without hover, the hover state looks like the normal one.
            var normal = Fill(0.08f, 0.06f, 0.12f, 0.4f);
            // The normal, hover and pressed fills grow lighter and more opaque in steps, and all
            // of them share a 45 % white edge.
            SetBackgrounds(style, normal, NoHover ? normal : Fill(0.14f, 0.11f, 0.20f, 0.5f), Fill(0.20f, 0.16f, 0.27f, 0.6f), new Color(1f, 1f, 1f, 0.45f));
            SetTextColors(style, Cream, NoHover ? Cream : Sun);
            return style;
        }

        /// <summary>Touch screens have no hover.</summary>
        private static bool NoHover => Application.isMobilePlatform;

        /// <summary>A button drawn as the chosen one.</summary>
        public static GUIStyle SelectedButton()
        {
            var style = Button();
            var normal = Fill(0.32f, 0.22f, 0.08f, 0.55f);
            SetBackgrounds(style, normal, NoHover ? normal : Fill(0.40f, 0.28f, 0.10f, 0.62f), Fill(0.48f, 0.34f, 0.12f, 0.70f), new Color(1f, 0.86f, 0.50f, 0.9f));
            // Text stays Sun in every state set here, so a chosen button keeps its color under
            // hover.
            SetTextColors(style, Sun, Sun);
            return style;
        }

        /// <summary>A translucent rounded panel.</summary>
        public static GUIStyle Panel(float fillAlpha = 0.42f)
        {
            return new GUIStyle
            {
                border = Border,
                normal = { background = UiTextures.RoundedRect(Fill(0.08f, 0.06f, 0.12f, fillAlpha), new Color(1f, 1f, 1f, 0.28f)) },
            };
        }

        public static GUIStyle PageTitle()
        {
            return new GUIStyle(GUI.skin.label) { font = TitleFont, fontSize = 30, normal = { textColor = Sun } };
        }

        /// <summary>
        /// Makes three textures per call. Focused and the on-states reuse them, so a style copied
        /// from the skin shows none of the skin's own images in those states.
        /// </summary>
        private static void SetBackgrounds(GUIStyle style, Color normal, Color hover, Color active, Color edge)
        {
            style.normal.background = UiTextures.RoundedRect(normal, edge);
            style.hover.background = UiTextures.RoundedRect(hover, edge);
            style.active.background = UiTextures.RoundedRect(active, edge);
            style.focused.background = style.normal.background;
            style.onNormal.background = style.normal.background;
            style.onHover.background = style.hover.background;
            style.onActive.background = style.active.background;
        }

        private static void SetTextColors(GUIStyle style, Color normal, Color hover)
        {
            style.normal.textColor = normal;
            // Focused follows normal and active follows hover; the on-states keep the colors
            // copied from the skin.
            style.focused.textColor = normal;
            style.hover.textColor = hover;
            style.active.textColor = hover;
        }
    }
}
