/*
 * Draws a centred IMGUI panel of jobs with one row per job summary from the village. Each row has
 * priority arrows, an icon, the name with worker counts, "-" and "+" buttons around a grid of
 * worker slots, and a production readout. On every OnGUI pass, _lines is refilled from
 * Village.JobSummaries and the panel width sets how many slots fit per grid line. The summed row
 * heights then choose between a scroll view and a plain group. Every button writes straight back
 * to Village, so the view keeps only its scroll position and cached styles. Initialize must run
 * first, since it subscribes to Popups.Opened, which closes this view when another window opens.
 */
using System.Collections.Generic;
using System.Globalization;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Emplois des evtador : une ligne par type de bâtiment qui emploie des travailleurs et priorité globale des métiers.</summary>
    public sealed class JobsView : MonoBehaviour
    {
        /// <summary>
        /// Maximum panel width; a narrow screen shrinks it to screenWidth minus 20.
        /// </summary>
        const float Width = 920f;
        const float IconSize = 36f;
        const float ArrowsWidth = 34f;
        const float NameWidth = 180f;
        const float ButtonSize = 30f;
        const float SlotSize = 26f;
        const float SlotGap = 4f;
        const float ProductionWidth = 230f;
        /// <summary>
        /// Space reserved above the list for the title, the two help labels and the auto-assign
        /// checkbox, which DrawHeader places at offsets up to 134.
        /// </summary>
        const float HeaderHeight = 140f;
        const float MinRowHeight = 46f;
        /// <summary>
        /// Day window passed to Production.AveragePerDay for the measured "village" figures.
        /// </summary>
        const int AverageDays = 3;

        static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
        static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        static readonly Color SlotEmpty = new Color(1f, 1f, 1f, 0.45f);
        static readonly Color SlotFilled = new Color(0.98f, 0.86f, 0.55f, 1f);
        /// <summary>
        /// Yellow marks filled slots counted as lent, which DrawLine places at the end of the
        /// filled run.
        /// </summary>
        static readonly Color SlotLent = new Color(1f, 0.82f, 0.18f, 0.97f);
        static readonly Color RowLine = new Color(0.42f, 0.33f, 0.22f, 0.25f);

        GameBootstrap _game;
        IconFactory _icons;
        Vector2 _scroll;
        /// <summary>
        /// Refilled every frame, and its order is the row order: the first row cannot go up and the
        /// last cannot go down.
        /// </summary>
        readonly List<JobSummary> _lines = new List<JobSummary>();
        /// <summary>
        /// Scratch list that JobProducts refills for each row inside DrawProduction.
        /// </summary>
        readonly List<ResourceDef> _products = new List<ResourceDef>();
        readonly DragScroll _drag = new DragScroll();
        /// <summary>
        /// Built lazily in CreateStyles, because GUI.skin can only be read during OnGUI.
        /// </summary>
        GUIStyle _title, _name, _small, _button, _sign;

        public bool IsOpen { get; private set; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            Popups.Opened += OnPopupOpened;
        }

        void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        void OnPopupOpened(object window)
        {
            // Any other window announced through Popups hides this one; the cast makes this a
            // reference comparison.
            if (window != (object)this)
                IsOpen = false;
        }

        public void Open()
        {
            // Popups is told only on the closed-to-open transition. IsOpen is set after the call,
            // so the view ends up open even if the Opened handler runs during it.
            if (!IsOpen)
                Popups.Open(this);
            IsOpen = true;
        }

        /// <summary>Ferme la fenêtre.</summary>
        public void Close()
        {
            // Only hides the panel; Popups is not notified.
            IsOpen = false;
        }

        void OnGUI()
        {
            // IsOpen is kept while a menu or full-screen view covers the game, so the panel
            // reappears when they close.
            if (!IsOpen || _game.IsMenuOpen || _game.IsFullScreenOpen)
                return;

            // Lower depth draws above other OnGUI scripts; LostVillageView uses -40 and therefore
            // covers this panel.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            Village village = _game.Village;
            // Summaries are rebuilt every frame, so a button press shows up on the next repaint.
            village.JobSummaries(_lines);

            float screenWidth = UiBlocker.Width;
            float screenHeight = UiBlocker.Height;
            float top = 82f;
            float bottom = screenHeight - BuildController.ReservedHeight - 8f;
            float panelWidth = Mathf.Min(Width, screenWidth - 20f);
            // Width left for the slot grid after padding, arrows, icon, name column, about 76 for
            // the two buttons and gaps, the production column and 20 for a scrollbar. At 920 that
            // gives 920-24-34-36-8-180-76-230-20 = 312.
            float bodyWidth = panelWidth - 24f - ArrowsWidth - IconSize - 8f - NameWidth - 76f - ProductionWidth - 20f;
            // With 312 available, (312+4)/(26+4) = 10.5, so 10 slots per line; at least 1 even on
            // a very narrow screen.
            int perLine = Mathf.Max(1, Mathf.FloorToInt((bodyWidth + SlotGap) / (SlotSize + SlotGap)));

            float bodyHeight = 0f;
            for (int i = 0; i < _lines.Count; i++)
                bodyHeight += RowHeight(_lines[i], perLine);
            // An empty list gets a fixed 60 so the explanatory message fits.
            if (_lines.Count == 0)
                bodyHeight = 60f;
            // Capped at the band between top and bottom; anything taller scrolls.
            float panelHeight = Mathf.Min(HeaderHeight + bodyHeight + 12f, bottom - top);

            // Centred vertically within that band, but never above top.
            Rect panel = new Rect((screenWidth - panelWidth) * 0.5f, Mathf.Max(top, (top + bottom - panelHeight) * 0.5f),
                panelWidth, panelHeight);
            UiBlocker.Register(panel);
            // Filling a rect 2 units larger first leaves a 2-unit border around the panel.
            Fill(new Rect(panel.x - 2, panel.y - 2, panel.width + 4, panel.height + 4), SandEdge);
            Fill(panel, Sand);
            DrawHeader(panel, village);

            Rect list = new Rect(panel.x + 12f, panel.y + HeaderHeight, panel.width - 24f,
                panel.height - HeaderHeight - 8f);
            // The half-unit tolerance keeps rounding from showing a scrollbar on content that
            // fits.
            bool scrolls = bodyHeight > list.height + 0.5f;
            if (scrolls)
            {
                // The drag offset is applied before BeginScrollView so this frame uses the dragged
                // position.
                _scroll = _drag.Apply(list, _scroll);
                // The vertical scrollbar is forced on, and the content is 20 narrower to leave
                // room for it.
                _scroll = GUI.BeginScrollView(list, _scroll, new Rect(0f, 0f, list.width - 20f, bodyHeight), false, true);
            }
            else
            {
                GUI.BeginGroup(list);
            }

            if (_lines.Count == 0)
                GUI.Label(new Rect(0f, 8f, list.width, 40f),
                    "Aucun bâtiment n'emploie encore de evtador : bâtis une cabane de récolte, un atelier ou une ferme.", _small);

            float y = 0f;
            // Rows shrink by the same 20 when the scrollbar is present.
            float width = list.width - (scrolls ? 20f : 0f);
            for (int i = 0; i < _lines.Count; i++)
            {
                float height = RowHeight(_lines[i], perLine);
                DrawLine(new Rect(0f, y, width, height), _lines[i], perLine, village, i == 0, i == _lines.Count - 1);
                y += height;
            }

            if (scrolls)
                GUI.EndScrollView();
            else
                GUI.EndGroup();
        }

        static float RowHeight(JobSummary line, int perLine)
        {
            // Grid lines = ceil(Slots/perLine), at least 1. With 12 slots and 10 per line that is
            // 2 lines, so 2*30+14 = 74; 0 slots gives 44, raised to 46. This must match the rows
            // computed in DrawLine.
            int lines = Mathf.Max(1, Mathf.CeilToInt(line.Slots / (float)perLine));
            return Mathf.Max(MinRowHeight, lines * (SlotSize + SlotGap) + 14f);
        }

        void DrawHeader(Rect panel, Village village)
        {
            float x = panel.x + 16f;
            GUI.Label(new Rect(x, panel.y + 8f, 300f, 32f), "Les emplois", _title);
            int idle = village.UnemployedCount;
            GUI.Label(new Rect(x + 190f, panel.y + 12f, 360f, 26f),
                idle > 0 ? $"<b>{idle}</b> mimo{(idle > 1 ? "s" : "")} sans emploi" : "Tout le monde a un travail", _name);

            GUI.Label(new Rect(x, panel.y + 40f, panel.width - 40f, 42f),
                "« + » donne un poste à un mimo sans emploi dans le bâtiment de ce type le moins pourvu ; " +
                "« - » rend sans emploi un travailleur du plus pourvu. Les flèches règlent les priorités : " +
                "la ligne du haut est servie d'abord (les nouveaux evtador y prennent un poste).", _small);
            GUI.Label(new Rect(x, panel.y + 80f, panel.width - 40f, 22f),
                "<b>Case jaune</b> : un mimo prêté ailleurs, sa place lui est gardée ici. " +
                "Là où il aide, il laisse sa place si tu y embauches quelqu'un.", _small);

            DrawAutoJob(new Rect(x, panel.y + 102f, panel.width - 32f, 32f), village);

            // Close button in the top-right corner, offset 46 from the right edge.
            if (Popups.CloseButton(new Rect(panel.xMax - MinRowHeight, panel.y + 8f, ArrowsWidth, ArrowsWidth)))
                IsOpen = false;
        }

        /// <summary>Case à cocher globale : les nouveaux evtador prennent-ils tout de suite un poste libre ?</summary>
        void DrawAutoJob(Rect rect, Village village)
        {
            bool value = village.AutoAssignNewEvtador;
            bool newValue = Checkbox.Draw(new Rect(rect.x, rect.y, Mathf.Min(rect.width, 560f), rect.height),
                value, "Donner un travail aux nouveaux evtador (s'il y a un poste libre)", _name);
            // Writes only on a change, so the setter is not called every frame.
            if (newValue != value)
                village.AutoAssignNewEvtador = newValue;
        }

        void DrawLine(Rect row, JobSummary line, int perLine, Village village, bool first, bool last)
        {
            // One-pixel separator along the bottom of the row.
            Fill(new Rect(row.x, row.yMax - 1f, row.width, 1f), RowLine);

            float x = row.x;
            // Every element in the row is centred on this mid-height line.
            float y = row.y + row.height * 0.5f;

            DrawPriorityArrows(new Rect(x, y - 21f, ArrowsWidth - 6f, 42f), line, first, last, village);
            x += ArrowsWidth;

            Texture2D icon = _icons.Get(line.Def.Id);
            // A missing icon leaves an empty gap, but x still advances so the columns stay
            // aligned.
            if (icon != null)
                GUI.DrawTexture(new Rect(x, y - IconSize * 0.5f, IconSize, IconSize), icon);
            x += IconSize + 8f;

            GUI.Label(new Rect(x, y - 20f, NameWidth, 22f), "<b>" + GameTexts.Name(line.Def.Id) + "</b>", _name);
            // The building count is shown only when the type has more than one building.
            string sites = line.Buildings > 1 ? $"{line.Buildings} bâtiments · " : string.Empty;
            GUI.Label(new Rect(x, y + 1f, NameWidth, 20f), $"{sites}{line.Workers} / {line.Slots} postes", _small);
            x += NameWidth;

            // "-" is disabled with no workers; GUI.enabled is restored right after so later
            // controls stay active.
            GUI.enabled = line.Workers > 0;
            if (GUI.Button(new Rect(x, y - ButtonSize * 0.5f, ButtonSize, ButtonSize), "-", _sign))
                village.UnassignWorkerFrom(line.Def);
            GUI.enabled = true;
            x += ButtonSize + 8f;

            Texture2D face = _icons.Get("mimo");
            int rows = Mathf.Max(1, Mathf.CeilToInt(line.Slots / (float)perLine));
            // Centres the grid vertically: its height is rows*30 minus the trailing 4-unit gap.
            float slotTop = y - (rows * (SlotSize + SlotGap) - SlotGap) * 0.5f;
            for (int i = 0; i < line.Slots; i++)
            {
                // Slot i sits at column i % perLine and line i / perLine; with 10 per line, slot
                // 13 goes to column 3 of the second line.
                Rect slot = new Rect(x + (i % perLine) * (SlotSize + SlotGap),
                    slotTop + (i / perLine) * (SlotSize + SlotGap), SlotSize, SlotSize);
                bool filled = i < line.Workers;
                // The last Lent filled slots are the lent ones: with 5 workers and 2 lent, slots 3
                // and 4 turn yellow.
                bool lent = filled && i >= line.Workers - line.Lent;
                Fill(new Rect(slot.x - 1, slot.y - 1, slot.width + 2, slot.height + 2), SandEdge);
                Fill(slot, lent ? SlotLent : (filled ? SlotFilled : SlotEmpty));
                if (filled && face != null)
                    GUI.DrawTexture(new Rect(slot.x + 1, slot.y + 1, slot.width - 2, slot.height - 2), face);
            }
            // Advances past at most one line's width of slots plus 4 before the "+" button.
            x += Mathf.Min(line.Slots, perLine) * (SlotSize + SlotGap) + 4f;

            // "+" needs both a free slot in this type and at least one unemployed.
            GUI.enabled = line.Workers < line.Slots && village.UnemployedCount > 0;
            if (GUI.Button(new Rect(x, y - ButtonSize * 0.5f, ButtonSize, ButtonSize), "+", _sign))
                village.AssignWorkerTo(line.Def);
            GUI.enabled = true;

            // The production column is pinned to the right edge of the row.
            DrawProduction(new Rect(row.xMax - ProductionWidth, y - 21f, ProductionWidth, 42f), line, village);
        }

        /// <summary>Deux petites flèches : règlent l'ordre de priorité des emplois.</summary>
        void DrawPriorityArrows(Rect rect, JobSummary line, bool first, bool last, Village village)
        {
            // The height minus a 2-unit gap is split into equal up and down halves.
            float half = (rect.height - 2f) * 0.5f;
            Rect up = new Rect(rect.x, rect.y, rect.width, half);
            Rect down = new Rect(rect.x, rect.y + half + 2f, rect.width, half);

            GUI.enabled = !first;
            if (GUI.Button(up, GUIContent.none, _button))
                village.RaiseJobPriority(line.Def);
            GUI.enabled = !last;
            if (GUI.Button(down, GUIContent.none, _button))
                village.LowerJobPriority(line.Def);
            GUI.enabled = true;

            Color tint = GUI.color;
            // The arrow glyphs are drawn over the buttons, dimmed to 30% alpha on the end that
            // cannot move further.
            GUI.color = first ? new Color(Soft.r, Soft.g, Soft.b, 0.3f) : Ink;
            GUI.DrawTexture(new Rect(up.center.x - 8f, up.center.y - 8f, 16f, 16f), UiTextures.Arrow(true));
            GUI.color = last ? new Color(Soft.r, Soft.g, Soft.b, 0.3f) : Ink;
            GUI.DrawTexture(new Rect(down.center.x - 8f, down.center.y - 8f, 16f, 16f), UiTextures.Arrow(false));
            // Restores the caller's tint so later drawing is not coloured.
            GUI.color = tint;
        }

        void DrawProduction(Rect rect, JobSummary line, Village village)
        {
            village.JobProducts(line.Def, _products);
            if (_products.Count == 0)
            {
                // With no products, the text depends on the building kind: builder base, hauler
                // base, or farm; any other kind gets an empty label.
                GUI.Label(rect, line.Def.IsBuilderBase ? "Construit les chantiers" :
                    (line.Def.IsHaulerBase ? "Range : vide les cabanes vers les entrepôts" :
                    (line.Def.Farm != null ? "Choisis cultures ou élevage dans la fiche de la ferme" : "")), _small);
                return;
            }

            // The first product is the main one, shown with its icon and its measured rate.
            ResourceDef product = _products[0];
            Texture2D icon = _icons.Get(product.Id);
            float x = rect.x;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(x, rect.y + 5f, ButtonSize, ButtonSize), icon);
                // The text starts 34 past the 30-wide icon, and right at rect.x when there is no
                // icon.
                x += ArrowsWidth;
            }

            int samples;
            // A samples value of 0 means nothing has been recorded yet, so no figure is shown.
            float actual = village.Production.AveragePerDay(product, AverageDays, out samples);
            // The best-case rate is estimated from the current worker count; 0 falls back to the
            // farm hint or to nothing.
            float bestPerDay = village.EstimatedDailyOutput(line.Def, line.Workers);
            string mine = samples > 0 ? "village : " + Number(actual) + " /jour" : "village : pas encore de mesure";
            string potential = bestPerDay > 0f ? "au mieux : " + Number(bestPerDay) + " /jour" :
                (line.Def.Farm != null ? "selon ses cases et la saison" : "");
            if (_products.Count > 1)
            {
                // With several products, the second line lists the measured rates of the extra
                // products instead of the estimate.
                potential = string.Empty;
                for (int i = 1; i < _products.Count; i++)
                {
                    float value = village.Production.AveragePerDay(_products[i], AverageDays, out int got);
                    potential += (i > 1 ? " · " : "") + "<b>" + GameTexts.Name(_products[i].Id) + "</b> " +
                        (got > 0 ? Number(value) + " /j" : "-");
                }
            }

            GUI.Label(new Rect(x, rect.y, rect.xMax - x, 20f), "<b>" + GameTexts.Name(product.Id) + "</b>  <size=12>" + mine + "</size>", _small);
            GUI.Label(new Rect(x, rect.y + 20f, rect.xMax - x, 20f), potential, _small);
        }

        static string Number(float value)
        {
            // At most one decimal, with a comma separator: 2.46 becomes "2,5" and 3.0 becomes "3".
            return value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            // The white texture tinted by GUI.color paints a solid rectangle; the previous colour
            // is put back afterwards.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        void CreateStyles()
        {
            // Styles are built once; this non-null field marks that they are ready.
            if (_title != null)
                return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _title.normal.textColor = _title.hover.textColor = Ink;
            _name = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            _name.normal.textColor = _name.hover.textColor = Ink;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
            _small.normal.textColor = _small.hover.textColor = Soft;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            _sign = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        }
    }
}
