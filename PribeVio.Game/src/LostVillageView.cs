/*
 * Ends the game when the village has no mimo left, unless in showcase mode or while a menu is
 * open. It covers the screen with a veil, draws a centred panel with the loss message and a record
 * of days lived and remembered evtador, and offers to found a new village or return to the title
 * screen. It draws at depth -40, above the other panels. The panel height is measured from the
 * wrapped text before anything is drawn, so the buttons land just below it.
 */
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Le village ne compte plus un seul mimo : la partie s'arrête là, avec le bilan du village.</summary>
    public sealed class LostVillageView : MonoBehaviour
    {
        const float Width = 460f;
        const float ButtonHeight = 52f;

        GameBootstrap _game;
        Texture2D _veil;
        GUIStyle _panel, _title, _text, _button, _main;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
        }

        void OnGUI()
        {
            if (_game.IsShowcase || _game.IsMenuOpen || !_game.Village.IsLost)
                return;

            GUI.depth = -40;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            float width = UiBlocker.Width;
            float height = UiBlocker.Height;

            Rect veil = UiBlocker.FullScreen;
            // The whole screen is registered so the world under the overlay is treated as covered.
            UiBlocker.Register(UiBlocker.FullScreen);
            GUI.DrawTexture(UiBlocker.FullScreen, _veil);

            Village village = _game.Village;
            string lost = $"Les derniers evtador de {village.Name} sont partis chercher une vie meilleure ailleurs. " +
                          $"L'Arbre de vie veille seul sur la clairière.";
            // Clock.Day counts from 0, so Day 0 reads as "1 jour".
            int days = village.Clock.Day + 1;
            string record = $"Le village a vécu {days} {(days > 1 ? "jours" : "jour")}" +
                            (village.Memories.Count > 0
                                ? $", et l'Arbre garde le souvenir de {village.Memories.Count} evtador."
                                : ".");

            float contentWidth = Width - 56f;
            float bodyHeight = _text.CalcHeight(new GUIContent(lost), contentWidth) + 10f +
                               _text.CalcHeight(new GUIContent(record), contentWidth);
            // The height sums 24 top padding, a 48 title band, the text, a 24 gap, two 52 buttons
            // each followed by 10, and 18 bottom padding.
            float panelHeight = 24f + 48f + bodyHeight + 24f + (ButtonHeight + 10f) * 2f + 18f;

            Rect panel = new Rect((width - Width) * 0.5f, (height - panelHeight) * 0.5f, Width, panelHeight);
            GUI.Box(panel, GUIContent.none, _panel);
            float x = panel.x + 28f;
            float y = panel.y + 24f;

            GUI.Label(new Rect(panel.x, y, panel.width, 44f), "Le village s'est vidé", _title);
            y += 48f;

            // Measured the same way as in bodyHeight, so the record label gets exactly the rest of
            // the text block.
            float lostHeight = _text.CalcHeight(new GUIContent(lost), contentWidth);
            GUI.Label(new Rect(x, y, contentWidth, lostHeight), lost, _text);
            y += lostHeight + 10f;
            GUI.Label(new Rect(x, y, contentWidth, bodyHeight - lostHeight - 10f), record, _text);

            // Reset to the same sum used for panelHeight, so the buttons start right after the
            // text block and the 24 gap.
            y = panel.y + 24f + 48f + bodyHeight + 24f;
            if (GUI.Button(new Rect(x, y, contentWidth, ButtonHeight), "Fonder un nouveau village", _main))
                _game.ReturnToTitle(MainMenuView.Page.NewVillage);
            y += ButtonHeight + 10f;
            if (GUI.Button(new Rect(x, y, contentWidth, ButtonHeight), "Écran titre", _button))
                _game.ReturnToTitle(MainMenuView.Page.News);

            // Le voile avale les clics : le jeu en dessous ne les reçoit pas.
            GUI.Button(veil, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// The veil texture and all styles are built once, on the first visible frame.
        /// </summary>
        void CreateStyles()
        {
            if (_panel != null)
                return;

            // Gradient veil from a violet tint to a brown tint, both semi-transparent, so the
            // village stays faintly visible.
            _veil = UiTextures.VerticalGradient(new Color(0.12f, 0.09f, 0.22f, 0.6f), new Color(0.16f, 0.1f, 0.06f, 0.45f));
            _panel = MenuStyles.Panel(0.42f);
            _title = MenuStyles.PageTitle();
            _title.fontSize = 34;
            _title.alignment = TextAnchor.MiddleCenter;
            _text = new GUIStyle(GUI.skin.label) { font = MenuStyles.TextFont, fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
            _text.normal.textColor = MenuStyles.Cream;
            _button = MenuStyles.Button();
            _button.alignment = TextAnchor.MiddleCenter;
            _main = MenuStyles.SelectedButton();
            _main.alignment = TextAnchor.MiddleCenter;
        }
    }
}
