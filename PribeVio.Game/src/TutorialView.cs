/*
 * Draws the tutorial's first-steps panel with IMGUI every frame, listing the visible steps and the
 * current step's hint. The panel is hidden in full-screen views, during the welcome screen and
 * while placing a building in low UI; in each of those cases PanelRect is cleared. Each frame,
 * rows are measured before anything is drawn: when everything does not fit above the bottom bar,
 * done rows are dropped. In low UI, a hint longer than three lines is clipped with a button to
 * expand it. The panel's rect is published in PanelRect and registered with UiBlocker.
 */
using UnityEngine;
using PribeVio.Simulation;

namespace PribeVio.Game
{
    /// <summary>A small on-screen panel showing the current step (“First steps”).</summary>
    public sealed class TutorialView : MonoBehaviour
    {
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color PanelFill = new Color(0.98f, 0.95f, 0.88f, 0.6f);
        private static readonly Color PanelEdge = new Color(0.66f, 0.55f, 0.38f, 0.6f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        /// <summary>
        /// Green marks done steps; Current is used for the current step's mark and text and for the
        /// hint.
        /// </summary>
        private static readonly Color Done = new Color(0.25f, 0.55f, 0.25f);
        private static readonly Color Current = new Color(0.60f, 0.36f, 0.08f);
        private const float Width = 330f;
        private const float RowHeight = 24f;
        private const float HeaderHeight = 52f;

        private GameBootstrap _game;
        /// <summary>
        /// Toggled by the header button; when folded, only the header is drawn and no hint space is
        /// reserved.
        /// </summary>
        private bool _folded;
        private GUIStyle _title;
        private GUIStyle _row;
        private GUIStyle _hint;
        private GUIStyle _small;
        private GUIStyle _button;
        /// <summary>
        /// Whether a clipped hint is shown in full; reset to false whenever the current step
        /// changes.
        /// </summary>
        private bool _hintExpanded;
        private TutorialStep _hintStep;
        /// <summary>Space reserved for the "read more" / "roll up" button below a clipped hint (Low UI).</summary>
        private const float MoreButtonHeight = 24f;

        public void Initialize(GameBootstrap game) { _game = game; }

        /// <summary>Zone écran du panneau du guide ; nulle s'il n'est pas affiché (écran plein, accueil, placement
        /// d'un bâtiment en interface basse).</summary>
        public static Rect PanelRect { get; private set; }
        /// <summary>
        /// Clears the rect, so other code never sees a panel that is no longer drawn.
        /// </summary>
        private void OnDisable() { PanelRect = Rect.zero; }

        private void OnGUI()
        {
            if (_game.IsFullScreenOpen) { PanelRect = Rect.zero; return; }
            Tutorial tutorial = _game.Village.Tutorial;
            if (!tutorial.IsActive || WelcomeView.IsShowing) { PanelRect = Rect.zero; return; }
            if (BuildController.IsPlacing && UiBlocker.IsLow) { PanelRect = Rect.zero; return; }
            // A depth below 0 draws this panel above GUI at the default depth.
            GUI.depth = -10;
            GUI.matrix = UiBlocker.Matrix;
            // Styles are built from GUI.skin, which is only usable inside OnGUI.
            CreateStyles();
            // The panel moves right when the bottom bar's column is open, so the two do not
            // overlap.
            float barLeft = BottomBar.IsColumnOpen ? 144f : 10f;
            DrawFirstSteps(barLeft, 82f, "Apprenons les bases", tutorial);
        }

        private void DrawFirstSteps(float x, float y, string header, Tutorial tutorial)
        {
            TutorialStep current = tutorial.CurrentStep;
            string hint = GameTexts.TutorialHint(current, tutorial.IsPlaced(current), tutorial.TargetOf(current),
                _game.Village.UnemployedCount);
            SimulationSettings settings = _game.Village.Settings;
            float hour = _game.Village.Clock.HourOfDay;
            // Placed steps other than Housing get a night note outside working hours. For example,
            // with work from 7 to 18, the hours 20 and 6 add the note, while 7 does not.
            if (current != TutorialStep.Housing && tutorial.IsPlaced(current))
            {
                if (hour < settings.WorkStartHour || hour >= settings.WorkEndHour)
                {
                    hint += string.Format(" La nuit, les bâtisseurs dorment : ils se remettent au travail vers {0} h, et il leur ",
                        Mathf.RoundToInt(settings.WorkStartHour)) + "faut un peu de temps pour arriver au chantier.";
                }
            }
            hint = GameTexts.Typo(hint);
            if (_hintStep != current) { _hintStep = current; _hintExpanded = false; }
            const float innerWidth = 306f;
            // The full hint height plus 8 pixels of padding.
            float hintHeight = _hint.CalcHeight(new GUIContent(hint), innerWidth) + 8f;
            // The height of three lines of hint text, used as the collapsed height.
            float shortHeight = _hint.CalcHeight(new GUIContent("a\nb\nc"), innerWidth);
            // The hint is clipped only in low UI, and only when it is more than 4 pixels taller
            // than three lines.
            bool clipped = UiBlocker.IsLow && hintHeight > shortHeight + 4f;
            bool collapsed = clipped && !_hintExpanded;
            float hintSpace = _folded ? 0f : collapsed ? shortHeight + MoreButtonHeight : hintHeight + (clipped ? MoreButtonHeight : 0f);
            TutorialStep[] order = Tutorial.Order;

            // The measuring pass uses the same visibility checks and RowHeightFor as the drawing
            // pass, so the reserved height matches what is drawn.
            float fullHeight = 0f;
            float missingHeight = 0f;
            for (int i = 0; i < order.Length; i++)
            {
                if (!tutorial.IsVisible(order[i])) { continue; }
                bool done = tutorial.IsDone(order[i]);
                float rowHeight = RowHeightFor(StepText(tutorial, order[i]), done, order[i] == current);
                fullHeight += rowHeight;
                if (!done) { missingHeight += rowHeight; }
            }

            // In compact mode only unfinished rows are drawn and counted.
            bool compact = fullHeight + hintSpace > Room(y);
            float contentHeight = compact ? missingHeight : fullHeight;
            Rect panel = DrawPanel(x, y, contentHeight + hintSpace, header, "Premiers pas");
            if (_folded) { return; }

            float row = panel.y + HeaderHeight;
            for (int i = 0; i < order.Length; i++)
            {
                TutorialStep step = order[i];
                if (!tutorial.IsVisible(step)) { continue; }
                bool done = tutorial.IsDone(step);
                if (done && compact) { continue; }
                row += DrawRow(panel, row, StepText(tutorial, step), done, step == current);
            }
            if (!clipped)
            {
                GUI.Label(new Rect(panel.x + 12f, row + 4f, innerWidth, hintSpace), hint, _hint);
                return;
            }
            // The group cuts the label to the visible height; the label is laid out at full
            // height, so the text beyond three lines is hidden rather than squeezed.
            float height = collapsed ? shortHeight : hintHeight;
            GUI.BeginGroup(new Rect(panel.x + 12f, row + 4f, innerWidth, height));
            GUI.Label(new Rect(0f, 0f, innerWidth, hintHeight), hint, _hint);
            GUI.EndGroup();
            // Clicking while collapsed sets expanded to true, and clicking while expanded sets it
            // back to false.
            if (GUI.Button(new Rect(panel.xMax - 132f, row + 4f + height, 120f, 22f),
                collapsed ? "Lire la suite" : "Réduire", _button)) { _hintExpanded = collapsed; }
        }

        /// <summary>An open step shows its progress after its title.</summary>
        private static string StepText(Tutorial tutorial, TutorialStep step)
        {
            return GameTexts.TutorialStepTitle(step)
                + (tutorial.IsDone(step) ? "" : "  ·  " + GameTexts.TutorialProgress(step, tutorial.Progress(step), tutorial.TargetOf(step)));
        }

        /// <summary>
        /// The font style is set before measuring because a bold current row can wrap differently.
        /// The wrap width of 286 matches the label width in DrawRow, and a row is never shorter
        /// than 24 pixels.
        /// </summary>
        private float RowHeightFor(string text, bool done, bool current)
        {
            _row.fontStyle = current && !done ? FontStyle.Bold : FontStyle.Normal;
            return Mathf.Max(RowHeight, _row.CalcHeight(new GUIContent(text), Width - 44f) + 4f);
        }
        /// <summary>
        /// Vertical space left for rows and hint. For example, with the bar top at 700,
        /// SitesView.Top at 800 and y at 82, the result is 700 - 8 - 82 - 52 - 4 = 554.
        /// </summary>
        private static float Room(float y)
        {
            float bottom = BottomBar.IsColumn && BottomBar.IsHidden
                ? BottomBar.ColumnButton(UiBlocker.Width, UiBlocker.Height).y
                : BottomBar.Left(UiBlocker.Width, UiBlocker.Height).y;
            return Mathf.Min(bottom, SitesView.Top) - 8f - y - HeaderHeight - 4f;
        }

        private Rect DrawPanel(float x, float y, float contentHeight, string header, string title)
        {
            // The folded height is the header alone; the open height is 56 pixels of header area
            // plus the content.
            float height = _folded ? HeaderHeight : 56f + contentHeight;
            Rect rect = new Rect(x, y, Width, height);
            PanelRect = rect;
            UiBlocker.Register(rect);
            // The edge is a rectangle 2 pixels larger on every side, drawn first so the fill
            // covers all but a border.
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), PanelEdge);
            Fill(rect, PanelFill);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 4f, 220f, 18f), header, _small);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 20f, 220f, 28f), title, _title);
            if (GUI.Button(new Rect(rect.xMax - 92f, rect.y + 12f, 84f, 28f), _folded ? "Ouvrir" : "Replier", _button)) { _folded = !_folded; }
            return rect;
        }

        private float DrawRow(Rect panel, float row, string text, bool done, bool current)
        {
            float rowHeight = RowHeightFor(text, done, current);
            // Done rows get a green square and the current row a brown one; other rows get an
            // outline with a sand-coloured inner square.
            Color mark = done ? Done : current ? Current : SandEdge;
            Fill(new Rect(panel.x + 12f, row + 6f, 12f, 12f), mark);
            if (!done && !current) { Fill(new Rect(panel.x + 14f, row + 8f, 8f, 8f), Sand); }
            _row.normal.textColor = _row.hover.textColor = done ? Done : current ? Current : Ink;
            _row.fontStyle = current && !done ? FontStyle.Bold : FontStyle.Normal;
            GUI.Label(new Rect(panel.x + 32f, row, 286f, rowHeight), text, _row);
            return rowHeight;
        }

        private static void Fill(Rect rect, Color color)
        {
            // GUI.color is restored so later GUI calls are not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void CreateStyles()
        {
            // Styles are built once, with _title as the marker that they exist.
            if (_title != null) { return; }
            _title = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold };
            _title.normal.textColor = _title.hover.textColor = Ink;
            _row = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, wordWrap = true };
            _hint = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, fontStyle = FontStyle.Italic };
            _hint.normal.textColor = _hint.hover.textColor = Current;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            _small.normal.textColor = _small.hover.textColor = Ink;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 13 };
        }
    }
}
