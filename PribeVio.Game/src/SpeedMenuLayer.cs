using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Le menu déplié des vitesses de jeu, dessiné par-dessus les autres interfaces. Le
    /// dessin lui-même appartient à <see cref="HudView"/>, qui possède le bouton.
    /// </summary>
    public sealed class SpeedMenuLayer : MonoBehaviour
    {
        private GameBootstrap _game;
        private HudView _hud;

        public void Initialize(GameBootstrap game, HudView hud)
        {
            _game = game;
            _hud = hud;
        }

        /// <summary>
        /// Dessine le menu quand il est ouvert et qu'aucun écran plein n'est affiché.
        /// </summary>
        private void OnGUI()
        {
            // If the menu is drawn only from here, it stays hidden while a full-screen view is
            // open, even if the HUD still reports it as open.
            if (_game == null || _hud == null || _game.IsFullScreenOpen || !_hud.IsSpeedMenuOpen)
            {
                return;
            }
            // In IMGUI, a lower depth draws on top. At -25, this menu sits above the sites list at
            // -5.
            GUI.depth = -25;
            GUI.matrix = UiBlocker.Matrix;
            _hud.DrawSpeedMenuLayer();
        }
    }
}
