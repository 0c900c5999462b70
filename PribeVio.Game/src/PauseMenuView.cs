/*
 * Draws the pause menu with IMGUI over the village while the game reports itself paused: a
 * full-screen tinted veil, a centered panel with a title, an optional player line, five stacked
 * buttons and a note after saving. The veil texture and the styles are built on the first call.
 * The button height is recomputed every frame so the panel fits the screen. Open clears the note,
 * so a save message from an earlier pause is not shown again, and the buttons call back into
 * GameBootstrap to resume, save or return to a title-screen page.
 */
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Le menu de pause, par-dessus le village : reprendre, sauvegarder,
    /// charger, ouvrir les options ou quitter vers l'écran de titre.
    /// </summary>
    public sealed class PauseMenuView : MonoBehaviour
    {
        private const float Width = 340f;
        private const float ButtonHeight = 52f;
        private const float ButtonGap = 10f;

        private GameBootstrap _game;
        private string _status;
        private Texture2D _veil;
        private GUIStyle _button;
        private GUIStyle _resume;
        private GUIStyle _panel;
        private GUIStyle _title;
        private GUIStyle _statusText;
        private GUIStyle _player;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
        }

        public void Open()
        {
            _status = null;
        }

        private void OnGUI()
        {
            // Whether the menu is open lives in GameBootstrap.IsPaused; this view only reads it
            // each frame.
            if (!_game.IsPaused)
            {
                return;
            }

            GUI.depth = -50;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            var width = UiBlocker.Width;
            var height = UiBlocker.Height;

            // Le blocage doit aussi tenir sur mobile : sans lui, un toucher
            // passant entre les boutons viserait le village.
            var full = UiBlocker.FullScreen;
            UiBlocker.Register(full);
            GUI.DrawTexture(full, _veil);

            var player = PlayerLine();
            // The header grows by 30 units when a player line is shown under the title at y + 62.
            var header = player != null ? 106f : 76f;
            var note = _status != null ? 34f : 0f;
            // Les cinq boutons ne se superposent jamais, même sur un écran bas.
            _buttonHeight = Mathf.Clamp((height - 16f - header - note - 14f) / 5f - ButtonGap, 36f, ButtonHeight);
            // Example with a screen 400 units tall, no player line and no note: the button height
            // is (400−16−76−0−14)/5−10 = 48.8, so the panel is 76 + 5×58.8 + 14 = 384 tall,
            // leaving 8 units above and below it.
            var panelHeight = header + 5f * (_buttonHeight + ButtonGap) + note + 14f;
            var area = new Rect((width - Width) * 0.5f, (height - panelHeight) * 0.5f, Width, panelHeight);
            GUI.Box(area, GUIContent.none, _panel);

            GUI.Label(new Rect(area.x, area.y + 14f, area.width, 44f), "Pause", _title);
            if (player != null)
            {
                GUI.Label(new Rect(area.x, area.y + 62f, area.width, 28f), player, _player);
            }

            var x = area.x + 24f;
            var buttonWidth = area.width - 48f;
            var y = area.y + header;

            if (Button(ref y, x, buttonWidth, "Reprendre", _resume))
            {
                _game.ClosePauseMenu();
            }
            if (Button(ref y, x, buttonWidth, "Sauvegarder", _button))
            {
                _game.SaveNow();
                // The note is set only after SaveNow returns, and it grows the panel by 34 units
                // from the next frame on.
                _status = _game.Village.Name + " est sauvegardé.";
            }
            if (Button(ref y, x, buttonWidth, "Charger", _button))
            {
                // Charger, Options and Quitter all leave through ReturnToTitle and differ only in
                // the title-screen page they open.
                _game.ReturnToTitle(MainMenuView.Page.Load);
            }
            if (Button(ref y, x, buttonWidth, "Options", _button))
            {
                _game.ReturnToTitle(MainMenuView.Page.Options);
            }
            if (Button(ref y, x, buttonWidth, "Quitter", _button))
            {
                _game.ReturnToTitle(MainMenuView.Page.News);
            }

            if (_status != null)
            {
                // y is already below the last button here, because each Button call has moved it
                // down.
                GUI.Label(new Rect(x, y, buttonWidth, 30f), _status, _statusText);
            }

            // Le fond ne laisse rien traverser vers le village.
            GUI.Button(full, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Le nom et le code, rappelés pour l'enfant et pour ses parents.</summary>
        private static string PlayerLine()
        {
            if (!PlayerProfile.HasName)
            {
                return null;
            }
            // Without a code only the name is shown; without a name the whole line and its 30
            // extra header units are dropped.
            return PlayerProfile.Code.Length > 0
                ? PlayerProfile.Name + " · code " + PlayerProfile.Code
                : PlayerProfile.Name;
        }

        /// <summary>
        /// Starts at the full ButtonHeight and is overwritten by OnGUI before any button is drawn.
        /// </summary>
        private float _buttonHeight = ButtonHeight;

        private bool Button(ref float y, float x, float width, string label, GUIStyle style)
        {
            var clicked = GUI.Button(new Rect(x, y, width, _buttonHeight), label, style);
            // Moving y by reference lets the five calls in OnGUI stack their buttons without
            // tracking positions themselves.
            y += _buttonHeight + ButtonGap;
            return clicked;
        }

        private void CreateStyles()
        {
            // _button doubles as the built-once flag, so the veil and the styles are made on the
            // first OnGUI call and then reused.
            if (_button != null)
            {
                return;
            }

            _veil = UiTextures.VerticalGradient(
                new Color(0.12f, 0.09f, 0.22f, 0.55f),
                new Color(0.16f, 0.1f, 0.06f, 0.35f));
            _button = MenuStyles.Button();
            _button.alignment = TextAnchor.MiddleCenter;
            _resume = MenuStyles.SelectedButton();
            _resume.alignment = TextAnchor.MiddleCenter;
            _panel = MenuStyles.Panel(0.42f);
            _title = MenuStyles.PageTitle();
            _title.fontSize = 38;
            _title.alignment = TextAnchor.MiddleCenter;
            _statusText = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.BoldFont, fontSize = 17, alignment = TextAnchor.MiddleCenter,
            };
            _statusText.normal.textColor = MenuStyles.Sun;
            _player = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TextFont, fontSize = 18, alignment = TextAnchor.MiddleCenter,
            };
            _player.normal.textColor = MenuStyles.Cream;
        }
    }
}
