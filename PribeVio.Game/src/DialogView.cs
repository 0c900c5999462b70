/*
 * Draws one modal dialog over the whole screen: a title, a text that scrolls when it is too tall,
 * and one button per choice. Show stores the content and opens it, IsOpen only reports whether
 * choices are stored, and OnGUI lays out and draws everything on each GUI event. Picking a choice
 * closes the dialog before running its action, so the action can call Show again to chain a new
 * dialog. The scrolling text can also be dragged through DragScroll.
 */
using System;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Les conversations entre le village et son chef : elles s'ouvrent par-dessus tout, on
    /// choisit, et le village reprend sa course.
    /// </summary>
    public sealed class DialogView : MonoBehaviour
    {
        private const float Width = 540f;

        // Un long texte a droit à un panneau plus large.
        private const float WideWidth = 780f;
        /// <summary>
        /// Each choice takes 62 units of layout in OnGUI, which is this height plus the gap.
        /// </summary>
        private const float ButtonHeight = 52f;
        private const float ButtonGap = 10f;

        /// <summary>
        /// Main selects the highlighted button style. A null Action just closes the dialog.
        /// </summary>
        public struct Choice
        {
            public string Label;
            public Action Action;
            public bool Main;
        }

        /// <summary>Un choix d'une conversation, formaté comme toutes celles du jeu.</summary>
        public static Choice Option(string label, Action action, bool main = false)
        {
            return new Choice { Label = label, Action = action, Main = main };
        }

        private string _title;
        private string _text;
        private Choice[] _choices;
        private Texture2D _veil;
        private Vector2 _scroll;
        private readonly DragScroll _drag = new DragScroll();
        private GUIStyle _panel;
        private GUIStyle _titleStyle;
        private GUIStyle _textStyle;
        private GUIStyle _button;
        private GUIStyle _main;

        /// <summary>
        /// Close only clears the choices; the title and text stay but are not drawn until the next
        /// Show.
        /// </summary>
        public bool IsOpen
        {
            get { return _choices != null; }
        }

        /// <summary>
        /// Replaces any dialog already open. With no choices, a single main "D'accord" button with
        /// no action is used, so there is always a way to close.
        /// </summary>
        public void Show(string title, string text, params Choice[] choices)
        {
            _title = title;
            _text = text;
            _scroll = Vector2.zero; // un long texte commence toujours en haut
            _choices = choices.Length > 0 ? choices : new[] { Option("D'accord", null, true) };
        }

        public void Close()
        {
            _choices = null;
        }

        private void OnGUI()
        {
            if (!IsOpen) return;

            GUI.depth = -200; // au-dessus de tout, puzzle et cérémonies compris
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            float width = UiBlocker.Width;
            float height = UiBlocker.Height;
            Rect full = UiBlocker.FullScreen;
            // Registering the whole screen, together with the invisible button drawn last, keeps
            // clicks from reaching anything underneath.
            UiBlocker.Register(UiBlocker.FullScreen);
            GUI.DrawTexture(UiBlocker.FullScreen, _veil);

            // Texts over 600 characters get the 780-wide panel, but the panel always keeps a
            // 16-unit margin on each side.
            float panelWidth = Mathf.Min(_text.Length > 600 ? WideWidth : Width, width - 32f);
            float textWidth = panelWidth - 56f;
            float textHeight = _textStyle.CalcHeight(new GUIContent(_text), textWidth);

            // Un long récit a son ascenseur : le panneau, les choix et le titre
            // restent à leur place.
            float chromeHeight = 96f + _choices.Length * 62f + 14f;
            // Chrome is 96 for title and margins, 62 per choice and 14 at the bottom; two choices
            // give 234. The text view is capped so the panel fits in the screen height minus 32.
            float viewHeight = Mathf.Min(textHeight, height - 32f - chromeHeight);
            bool scrolls = viewHeight < textHeight;
            float panelHeight = chromeHeight + viewHeight;

            // Centred, but its top never goes above 16.
            Rect panel = new Rect((width - panelWidth) * 0.5f, Mathf.Max(16f, (height - panelHeight) * 0.5f),
                panelWidth, panelHeight);
            GUI.Box(panel, GUIContent.none, _panel);

            float x = panel.x + 28f;
            float y = panel.y + 24f;

            GUI.Label(new Rect(panel.x, y, panel.width, 44f), _title, _titleStyle);
            y += 48f;

            if (scrolls)
            {
                Rect viewport = new Rect(x, y, textWidth + 20f, viewHeight);
                // The drag is applied before BeginScrollView so this frame already shows the new
                // offset. The viewport is 20 units wider to hold the vertical bar.
                _scroll = _drag.Apply(viewport, _scroll);
                _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0f, 0f, textWidth, textHeight), false, true);
                GUI.Label(new Rect(0f, 0f, textWidth, textHeight), _text, _textStyle);
                GUI.EndScrollView();
            }
            else
            {
                GUI.Label(new Rect(x, y, textWidth, textHeight), _text, _textStyle);
            }
            y += viewHeight + 24f;

            // Le clic est noté sans le traiter tout de suite : entrer dans un mode plein écran
            // pendant un OnGUI corrompt la pile géométrique d'Unity.
            Choice? chosen = null;
            // The choice buttons are drawn before the full-screen catcher, so they take the click
            // first.
            for (int i = 0; i < _choices.Length; i++)
            {
                if (GUI.Button(new Rect(x, y, textWidth, ButtonHeight), _choices[i].Label,
                    _choices[i].Main ? _main : _button)) chosen = _choices[i];
                y += 62f;
            }

            // Invisible button over the whole screen that swallows any click the choices did not
            // take.
            GUI.Button(full, GUIContent.none, GUIStyle.none);

            if (chosen.HasValue)
            {
                // Closing first means an action that calls Show keeps its new dialog open.
                Close();
                chosen.Value.Action?.Invoke();
            }
        }

        private void CreateStyles()
        {
            // Built once, on the first draw.
            if (_panel != null) return;

            _veil = UiTextures.VerticalGradient(new Color(0.12f, 0.09f, 0.22f, 0.6f),
                new Color(0.16f, 0.1f, 0.06f, 0.45f));
            _panel = MenuStyles.Panel(0.92f);
            _titleStyle = MenuStyles.PageTitle();
            _titleStyle.fontSize = 30;
            _titleStyle.alignment = TextAnchor.MiddleCenter;
            _textStyle = new GUIStyle(GUI.skin.label)
                { font = MenuStyles.TextFont, fontSize = 19, wordWrap = true, richText = true };
            _textStyle.normal.textColor = MenuStyles.Cream;
            _button = MenuStyles.Button();
            _button.alignment = TextAnchor.MiddleCenter;
            _main = MenuStyles.SelectedButton();
            _main.alignment = TextAnchor.MiddleCenter;
        }
    }
}
