/*
 * Draws a small blinking icon above each tired Evtador using immediate-mode GUI on repaint events.
 * Each tired Evtador gets one icon when the Mimo view shows it and can give its world position.
 * That position is projected to screen space and converted into the scaled GUI space. `Initialize`
 * must run before the first `OnGUI`.
 */
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Montre au-dessus de la tête des Evtador éreintés un petit pictogramme clignotant.</summary>
    public sealed class FatigueView : MonoBehaviour
    {
        private const float HeadHeight = 1.25f;
        private const float IconSize = 22f;
        private const float BlinkPerSecond = 4f;
        private const float BlinkOnShare = 0.6f;

        private GameBootstrap _game;
        private MimoView _evtador;
        private Camera _camera;

        public void Initialize(GameBootstrap game, MimoView evtador)
        {
            _game = game;
            _evtador = evtador;
            _camera = Camera.main;
        }

        private void OnGUI()
        {
            // `OnGUI` also runs for layout and input events, so drawing only on Repaint avoids
            // drawing the icons more than once per frame.
            if (Event.current.type != EventType.Repaint || _camera == null || _game.Village == null) return;
            // With 4 blinks per second, each 0.25 s cycle shows the icon for the first 60% (0.15
            // s) and hides it for the remaining 0.1 s.
            if (Mathf.Repeat(Time.time * BlinkPerSecond, 1f) >= BlinkOnShare) return;

            var uiScale = UiBlocker.Scale;
            // Drawing is scaled by `uiScale`, so screen positions are divided by it below to land
            // at the right pixel.
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));

            var texture = UiTextures.Tired;
            var evtador = _game.Village.Evtador;
            for (var i = 0; i < evtador.Count; i++)
            {
                var mimo = evtador[i];
                if (!mimo.IsTired || !_evtador.IsShown(mimo.Id)) continue;
                if (!_evtador.TryGetPosition(mimo.Id, out var position)) continue;

                var screen = _camera.WorldToScreenPoint(position + new Vector3(0f, HeadHeight, 0f));
                // A non-positive z means the head is behind the camera, so no icon is drawn.
                if (screen.z <= 0f) continue;
                // Screen y grows upward but GUI y grows downward, hence the flip against
                // `Screen.height`.
                var point = new Vector2(screen.x / uiScale, (Screen.height - screen.y) / uiScale);
                // When the hunger icon is shown, this icon moves 26 GUI units to the right.
                if (mimo.ShowsHungerIcon) point.x += 26f;

                GUI.DrawTexture(new Rect(point.x - IconSize * 0.5f, point.y - IconSize * 0.5f, IconSize, IconSize), texture);
            }
        }
    }
}
