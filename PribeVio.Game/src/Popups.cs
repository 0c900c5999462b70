using System;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Shared pieces every window in the game draws the same way: the close button,
    /// the pause/play button, and the event raised when a window opens.</summary>
    public static class Popups
    {
        private static readonly Color CloseTint = new Color(0.55f, 0.36f, 0.18f);
        /// <summary>
        /// The hints keep control ids tied to each button rather than to their call order, so ids
        /// stay stable if other controls come or go.
        /// </summary>
        private static readonly int CloseHint = "EvtadorClose".GetHashCode();
        private static readonly GUIContent CloseLabel = new GUIContent("X");
        private static readonly Color PauseTint = new Color(0.78f, 0.52f, 0.2f);
        private static readonly Color PlayTint = new Color(0.3f, 0.62f, 0.32f);
        private static readonly int PauseHint = "EvtadorPause".GetHashCode();
        private static GUIStyle _close;
        /// <summary>
        /// The ids are set during input handling and read at repaint, which links each First call
        /// to its DrawOnTop.
        /// </summary>
        private static int _closeId;
        private static int _pauseId;

        /// <summary>Raised when a window is opened.</summary>
        public static event Action<object> Opened;

        public static void Open(object window) => Opened?.Invoke(window);

        /// <summary>
        /// Draws and handles input together; the First/OnTop pair splits the two so the button can
        /// take input before content underneath and still be painted over it.
        /// </summary>
        public static bool CloseButton(Rect rect)
        {
            CreateStyle();
            Color previous = GUI.backgroundColor;
            GUI.backgroundColor = CloseTint;
            bool pressed = GUI.Button(rect, "X", _close);
            GUI.backgroundColor = previous;
            if (pressed) SfxPlayer.Play("Fermeture");
            return pressed;
        }

        /// <summary>Handles the close button's input only; it is drawn later by
        /// <see cref="DrawCloseOnTop"/>.</summary>
        public static bool CloseButtonFirst(Rect rect)
        {
            bool pressed = ButtonFirst(rect, CloseHint, out _closeId);
            if (pressed) SfxPlayer.Play("Fermeture");
            return pressed;
        }

        /// <summary>Button input from hot-control tracking: a press inside the rect takes the
        /// control, and the click counts only when it is released while still over the rect.
        /// Draws nothing.</summary>
        private static bool ButtonFirst(Rect rect, int hint, out int controlId)
        {
            int id = GUIUtility.GetControlID(hint, FocusType.Passive, rect);
            controlId = id;
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // Taking the hot control on press makes later drag and release events go to
                    // this button even outside the rect.
                    if (rect.Contains(e.mousePosition)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        // The release always frees the control, but it counts as a click only over
                        // the rect, so dragging off cancels.
                        return rect.Contains(e.mousePosition);
                    }
                    break;
            }
            return false;
        }

        /// <summary>Handles the pause button's input only; it is drawn later by
        /// <see cref="DrawPauseOnTop"/>.</summary>
        public static bool PauseButtonFirst(Rect rect)
        {
            return ButtonFirst(rect, PauseHint, out _pauseId);
        }

        /// <summary>Draws the pause/play button on repaint: the button tinted by state, then the
        /// speed glyph over it (1 while paused, 0 while running).</summary>
        public static void DrawPauseOnTop(Rect rect, bool paused)
        {
            // Only drawn on repaint; input is handled by PauseButtonFirst.
            if (Event.current.type != EventType.Repaint) return;
            CreateStyle();
            Color previous = GUI.backgroundColor;
            GUI.backgroundColor = paused ? PlayTint : PauseTint;
            // Shown pressed while this button holds the hot control.
            bool pressed = GUIUtility.hotControl == _pauseId && _pauseId != 0;
            _close.Draw(rect, GUIContent.none, rect.Contains(Event.current.mousePosition), pressed, false, false);
            GUI.backgroundColor = previous;
            // Leaves a 4-pixel margin on each side: a 40 by 40 button gets a 32 by 32 glyph.
            float size = Mathf.Min(rect.width, rect.height) - 8f;
            GUI.DrawTexture(new Rect(rect.center.x - size * 0.5f, rect.center.y - size * 0.5f, size, size),
                UiTextures.Speed(paused ? 1 : 0));
        }

        public static void DrawCloseOnTop(Rect rect)
        {
            if (Event.current.type != EventType.Repaint) return;
            CreateStyle();
            Color previous = GUI.backgroundColor;
            GUI.backgroundColor = CloseTint;
            // Shown pressed while this button holds the hot control.
            bool pressed = GUIUtility.hotControl == _closeId && _closeId != 0;
            _close.Draw(rect, CloseLabel, rect.Contains(Event.current.mousePosition), pressed, false, false);
            GUI.backgroundColor = previous;
        }

        private static void CreateStyle()
        {
            // Built lazily because GUI.skin can only be read during OnGUI.
            if (_close != null) return;
            _close = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _close.normal.textColor = _close.hover.textColor = _close.active.textColor = Color.white;
        }
    }
}
