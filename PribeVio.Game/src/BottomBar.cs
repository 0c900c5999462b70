using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// The geometry for the bottom build bar, in one place - because the panel
    /// and everything that makes room for it must all agree on it.
    ///
    /// Hiding it gives most of the screen back; reopening the bar is one press away.
    /// </summary>
    public static class BottomBar
    {
        public const float Height = 140f;

        /// <summary>
        /// What the bar keeps when it is hidden or compact - wide enough for its button.
        /// </summary>
        public const float CollapsedHeight = 48f;
        public const float Gap = 6f;

        // Remembered between runs: of all the things to keep, this is the one that
        // annoys when it resets.
        private const string HiddenKey = "ui.bottomBarHidden";

        private static bool _loaded;
        private static bool _hidden;
        private static GUIStyle _panel;

        /// <summary>
        /// The height of the week strip.
        /// </summary>
        public const float WeekRowHeight = 32f;
        public const float ColumnWidth = 132f;
        public const float LeftWidth = 180f;

        public static bool IsHidden
        {
            get
            {
                // Read from PlayerPrefs once, on first access; later reads use the cached value.
                if (!_loaded)
                {
                    _loaded = true;
                    _hidden = PlayerPrefs.GetInt(HiddenKey, 0) == 1;
                }

                return _hidden;
            }
        }

        public static void SetHidden(bool hidden)
        {
            // Marking it loaded keeps a later first read from overwriting this value with the
            // stored one.
            _loaded = true;
            _hidden = hidden;
            PlayerPrefs.SetInt(HiddenKey, hidden ? 1 : 0);
        }

        /// <summary>
        /// Paints the bar as a rounded slab of wood. Drawn before the bar's own
        /// contents, so they read clearly against it.
        /// </summary>
        public static void DrawPanel(Rect zone)
        {
            if (_panel == null)
            {
                const int tile = 20;
                // Nine-slice border: the 20 px corners keep their size however large the zone is.
                _panel = new GUIStyle { border = new RectOffset(tile, tile, tile, tile) };
                _panel.normal.background = UiTextures.RoundedRect(
                    new Color(0.20f, 0.14f, 0.09f, 0.84f),
                    new Color(0.93f, 0.80f, 0.55f, 0.95f));
            }

            GUI.Box(zone, GUIContent.none, _panel);
        }

        public static bool IsColumn
        {
            get { return GameSettings.BuildBar == BuildBarStyle.Column; }
        }

        /// <summary>
        /// True when the bar only keeps its collapsed height - either it is hidden or
        /// it is the column.
        /// </summary>
        public static bool IsCompactCorner
        {
            get { return IsHidden || IsColumn; }
        }

        /// <summary>
        /// How much vertical space the bar takes from the bottom of the screen.
        /// </summary>
        public static float ReservedHeight
        {
            // 48 when hidden or in column style, 140 otherwise.
            get { return IsCompactCorner ? CollapsedHeight : Height; }
        }

        /// <summary>
        /// True when the column layout is chosen and not hidden.
        /// </summary>
        public static bool IsColumnOpen
        {
            get { return IsColumn && !IsHidden; }
        }

        /// <summary>
        /// The left-hand column.
        /// </summary>
        public static Rect Column(float width, float height) =>
            new Rect(6f, 94f, ColumnWidth, Mathf.Max(120f, height - 6f - 94f));

        /// <summary>
        /// What replaces the column once the player hides it: one button, just above
        /// the left panel and as wide as it.
        /// </summary>
        public static Rect ColumnButton(float width, float height)
        {
            var left = Left(width, height);
            // Sits 6 above the left panel, sharing its x and width.
            return new Rect(left.x, left.y - 6f - CollapsedHeight, left.width, CollapsedHeight);
        }

        private static float Top(float height) => height - ReservedHeight;

        public static Rect Left(float width, float height) =>
            new Rect(6f, height - Height - WeekRowHeight, LeftWidth, 166f);

        public static Rect Middle(float width, float height)
        {
            if (IsColumn)
            {
                return IsHidden ? ColumnButton(width, height) : Column(width, height);
            }

            const float leftEdge = 6f + LeftWidth + Gap;
            // Fills from just right of the left panel to 85% of the width, leaving half a gap
            // before the right rect. At width 1000: x = 192, width = 655.
            return new Rect(leftEdge, Top(height), width * 0.85f - Gap / 2f - leftEdge,
                ReservedHeight - Gap);
        }

        public static Rect Right(float width, float height) =>
            new Rect(width * 0.85f + Gap / 2f, Top(height),
                width * 0.15f - 1.5f * Gap, ReservedHeight - Gap);
    }
}
