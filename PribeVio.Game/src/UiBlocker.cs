using System.Collections.Generic;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Zones où l'interface capte les clics et les touchers, pour que le jeu ne les
    /// prenne pas pour un geste sur le décor. Donne aussi l'échelle de l'interface et
    /// la zone sûre de l'écran.
    /// </summary>
    public static class UiBlocker
    {
        // Rectangles en pixels d'écran, vidés à la première inscription de chaque trame.
        private static readonly List<Rect> Rects = new();
        private static readonly List<Rect> WorldLabels = new();
        private static int _frame = -1;
        // Taille minimale d'un point d'interface, en millimètres : elle agrandit
        // l'interface sur les écrans petits et très denses.
        private const float MinUnitMillimeters = 0.12f;
        // Hauteur virtuelle en deçà de laquelle l'agrandissement dû à la densité ne
        // fait plus descendre l'interface.
        private const float MinVirtualHeight = 500f;
        // 720 px de haut donnent l'échelle 1 ; la densité peut agrandir davantage,
        // dans la limite de la hauteur virtuelle minimale.
        public static float Scale => Mathf.Max(1f, Screen.height / 720f, Screen.dpi > 0
            ? Mathf.Min(MinUnitMillimeters * Screen.dpi / 25.4f, Screen.height / MinVirtualHeight) : 0f);
        public static Rect SafeArea
        {
            get
            {
                var safe = Screen.safeArea;
                // The wider of the left and right insets is used on both sides so the interface
                // stays centred, e.g. a 44 px notch on one side gives 44 px margins on both.
                float left = Mathf.Max(0, Mathf.Max(safe.x, Screen.width - safe.xMax));
                // Screen.safeArea counts y from the bottom while IMGUI counts from the top, so the
                // top inset comes from the gap above safe.yMax.
                float top = Mathf.Max(0, Screen.height - safe.yMax);
                float bottom = Mathf.Max(0, safe.y);
                // Width and height never fall below 1, so Width and Height never divide down to
                // zero.
                return new Rect(left, top, Mathf.Max(1, Screen.width - 2 * left),
                    Mathf.Max(1, Screen.height - top - bottom));
            }
        }
        public static Matrix4x4 Matrix
        {
            get
            {
                var safe = SafeArea;
                float s = Scale;
                // Interface points are scaled by Scale and then shifted to the safe area's corner,
                // so GUI point (0,0) lands on the top-left of the safe area.
                return Matrix4x4.TRS(new Vector3(safe.x, safe.y, 0), Quaternion.identity, new Vector3(s, s, 1));
            }
        }
        public static bool IsLow => Height < 640f;
        public static float Width => SafeArea.width / Scale;
        public static float Height => SafeArea.height / Scale;
        public static Rect FullScreen
        {
            // The whole screen in interface points; its origin is negative because the interface
            // origin sits at the safe-area corner.
            get { var safe = SafeArea; float s = Scale; return new Rect(-safe.x / s, -safe.y / s, Screen.width / s, Screen.height / s); }
        }
        public static Vector2 ScreenToGui(Vector2 screenPosition)
        {
            var safe = SafeArea; float s = Scale;
            // Input positions count y from the bottom, so y is flipped before the safe-area offset
            // is removed and the result divided by the scale.
            return new Vector2((screenPosition.x - safe.x) / s, (Screen.height - screenPosition.y - safe.y) / s);
        }
        public static Vector2 GuiToScreen(Vector2 guiPosition)
        {
            var safe = SafeArea; float s = Scale;
            return new Vector2(guiPosition.x * s + safe.x, Screen.height - (guiPosition.y * s + safe.y));
        }
        public static void Register(Rect guiRect) { Add(Rects, guiRect); }
        public static void RegisterWorldLabel(Rect guiRect) { Add(WorldLabels, guiRect); }
        private static void Add(List<Rect> list, Rect guiRect)
        {
            // The first registration of a new frame empties both lists, so only rectangles drawn
            // during the current frame block input.
            if (_frame != Time.frameCount) { Rects.Clear(); WorldLabels.Clear(); _frame = Time.frameCount; }
            var safe = SafeArea; float s = Scale;
            // Stored in screen pixels with y counted from the top, the same way In converts the
            // point it tests.
            list.Add(new Rect(guiRect.x * s + safe.x, guiRect.y * s + safe.y, guiRect.width * s, guiRect.height * s));
        }
        /// <summary>
        /// World labels block clicks like panels do, but OverlapsPanel ignores them and only checks
        /// panels.
        /// </summary>
        public static bool Contains(Vector2 screenPosition) => ContainsPanel(screenPosition) || In(WorldLabels, screenPosition);
        public static bool ContainsPanel(Vector2 screenPosition) => In(Rects, screenPosition);
        public static bool OverlapsPanel(Rect guiRect)
        {
            var safe = SafeArea; float s = Scale;
            var screenRect = new Rect(guiRect.x * s + safe.x, guiRect.y * s + safe.y, guiRect.width * s, guiRect.height * s);
            if (!Fresh) return false;
            for (int i = 0; i < Rects.Count; i++) if (Rects[i].Overlaps(screenRect)) return true;
            return false;
        }
        // Rectangles count only while drawn in the current or the previous frame.
        private static bool Fresh => _frame >= Time.frameCount - 1;
        private static bool In(List<Rect> list, Vector2 screenPosition)
        {
            // Flips y to count from the top, matching the stored rectangles.
            if (!Fresh) return false;
            var p = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            for (int i = 0; i < list.Count; i++) if (list[i].Contains(p)) return true;
            return false;
        }
    }
}
