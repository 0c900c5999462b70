/*
 * Draws the village's storage panel with Unity's immediate-mode GUI. Resources are split into
 * materials and food, and each row shows warehouse stock, how many warehouses accept the resource,
 * a winter-share percentage for spring, summer and autumn with –/+ buttons, and a gauge of the
 * winter reserve against stock. Initialize must run before the first OnGUI, because it supplies
 * the game and subscribes to Popups.Opened so that any other popup closes this one. Each OnGUI
 * pass rebuilds both lists, sizes the panel from their row count, and draws the title, note,
 * headers, rows and footnote. Button clicks write straight back to the village.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Vue « Stockage » : ce que le village a en entrepôt, ressource par ressource,
    /// avec la part mise de côté pour l'hiver. Une ligne par ressource ;
    /// glisser fait défiler la liste.
    /// </summary>
    public sealed class StorageView : MonoBehaviour
    {
        private const float Width = 852f;
        private const float RowHeight = 32f;
        private const float GroupHeight = 28f;
        /// <summary>
        /// Percentage change per click. The buttons only check percent &gt; 0 or percent &lt; 100
        /// before subtracting or adding this step.
        /// </summary>
        private const int Step = 5;

        /// <summary>
        /// Left null until Initialize runs. OnGUI dereferences it without a check, so Initialize
        /// has to come first.
        /// </summary>
        private GameBootstrap _game = null!;
        private IconFactory? _icons;
        private readonly DragScroll _drag = new DragScroll();
        private Vector2 _scroll;
        private GUIStyle? _title;
        private GUIStyle? _header;
        private GUIStyle? _headerCentered;
        private GUIStyle? _faint;
        private GUIStyle? _name;
        private GUIStyle? _cell;
        private GUIStyle? _small;
        private GUIStyle? _group;
        private GUIStyle? _button;

        private readonly List<ResourceDef> _materials = new List<ResourceDef>();
        private readonly List<ResourceDef> _foods = new List<ResourceDef>();

        private static readonly string[] Headers =
            { "Ressource", "En entrepôt", "Entrepôts", "Printemps", "Été", "Automne", "Rés. hiv. *" };

        /// <summary>
        /// Widths line up index for index with Headers and add up to 820, the width of the note and
        /// footnote labels. The row area of 832 is that plus the 6 px margin on each side.
        /// </summary>
        private static readonly float[] Columns =
            { 178f, 98f, 84f, 112f, 112f, 112f, 124f };

        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color Line = new Color(0.42f, 0.33f, 0.22f, 0.18f);
        private static readonly Color ReserveFill = new Color(0.55f, 0.72f, 0.90f, 0.55f);
        private static readonly Color SeasonNow = new Color(1f, 0.82f, 0.35f, 0.30f);

        public bool IsOpen { get; private set; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            // Removed again in OnDestroy, so a destroyed view is not left in the event's
            // invocation list.
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy() => Popups.Opened -= OnPopupOpened;

        private void OnPopupOpened(object window)
        {
            // Any other window opening closes this view. Its own announcement carries this, so it
            // stays open.
            if (window != (object)this) { IsOpen = false; }
        }

        public void Open()
        {
            // The open is announced only on the closed-to-open transition, so repeated Open calls
            // do not re-announce.
            if (!IsOpen) { Popups.Open(this); }
            IsOpen = true;
        }

        public void Close() => IsOpen = false;

        /// <summary>Une ressource n'apparaît que quand il y a quoi dire d'elle.</summary>
        private static bool IsShown(Village village, ResourceDef resource)
        {
            // A resource is listed if any one of these holds, checked in this order and stopping
            // at the first true.
            return village.WarehouseTotal(resource) > 0f
                || village.WinterReserve(resource) > 0f
                || village.HasWinterShare(resource)
                || WarehousesRanging(village, resource) > 0
                || HudView.IsProducible(village, resource);
        }

        /// <summary>Le grenier et son petit stock ne comptent pas comme entrepôts.</summary>
        private static int WarehousesRanging(Village village, ResourceDef resource)
        {
            // Counts storages that Village.IsWarehouseStorage accepts and that take this resource.
            // It runs from IsShown and again from DrawRow, so every OnGUI pass scans the storages
            // twice per shown resource.
            int count = 0;
            IReadOnlyList<Storage> storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                if (Village.IsWarehouseStorage(storages[i]) && storages[i].Accepts(resource))
                {
                    count += 1;
                }
            }

            return count;
        }

        private void OnGUI()
        {
            // The view is also hidden, without changing IsOpen, while the game menu is open.
            if (!IsOpen || _game.IsMenuOpen) { return; }

            // Lower GUI.depth draws on top of OnGUI scripts with higher values. The matrix applies
            // UiBlocker's scaling to every rect below.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            Village village = _game.Village;
            // OnGUI runs several times per frame (layout and repaint events). The lists are
            // cleared and reused so each pass sees the current village without allocating new
            // lists.
            _materials.Clear();
            _foods.Clear();
            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                if (!IsShown(village, resources[i])) { continue; }
                (resources[i].Category == ResourceCategory.Food ? _foods : _materials).Add(resources[i]);
            }

            float screenW = UiBlocker.Width;
            float screenH = UiBlocker.Height;
            const float top = 82f;
            float bottomLimit = screenH - BuildController.ReservedHeight - 8f;
            // Only non-empty groups get a title. For example, 3 materials and 2 foods give 2
            // groups and a content height of 2·28 + 5·32 = 216.
            int groups = (_materials.Count > 0 ? 1 : 0) + (_foods.Count > 0 ? 1 : 0);
            float contentHeight = groups * GroupHeight + (_materials.Count + _foods.Count) * RowHeight;
            // Above the list sit 100 px (10 + 40 + 26 + 24 for title, note and headers) and below
            // it 98 px (6 + 92 footnote). The list takes the space left down to bottomLimit but
            // never less than 96, three rows. On a short screen the panel can therefore run past
            // bottomLimit.
            float listHeight = Mathf.Min(contentHeight, Mathf.Max(96f, bottomLimit - top - 100f - 98f));
            float height = 100f + listHeight + 98f;
            // The panel is centred horizontally and centred vertically between top and
            // bottomLimit, but never placed above top. For example, with bottomLimit 900 and
            // height 414, y = max(82, (82 + 900 − 414)/2) = 284.
            var panel = new Rect((screenW - Width) * 0.5f, Mathf.Max(top, (top + bottomLimit - height) * 0.5f),
                Width, height);
            UiBlocker.Register(panel);
            Fill(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            Fill(panel, Sand);

            float x = panel.x + 16f;
            float y = panel.y + 10f;
            GUI.Label(new Rect(x, y, 400f, 30f), "Stockage", _title);
            // Closing here only clears IsOpen. Nothing is announced to Popups.
            if (Popups.CloseButton(new Rect(panel.xMax - 46f, y - 2f, 34f, 34f))) { IsOpen = false; }

            y += 40f;
            string note = village.IsWinter
                ? "<b>C'est l'hiver</b> : la réserve hivernale est ouverte, tout le stock des entrepôts sert. Elle repart de zéro au printemps."
                : "<b>" + SeasonName(village.Season) + "</b> : chaque nuit, le pourcentage de la saison de ce que le village a gagné va à la réserve "
                    + $"(hiver dans {village.DaysUntilWinter} j).";
            GUI.Label(new Rect(x, y, 820f, 24f), note, _small);

            y += 26f;
            float cx = x;
            for (int i = 0; i < Headers.Length; i++)
            {
                // La saison en cours prend une teinte jaune dans l'en-tête des trois colonnes des saisons.
                if (i >= 3 && i < 6 && !village.IsWinter && (int)village.Season == i - 3)
                {
                    Fill(new Rect(cx, y, Columns[i] - 6f, 22f), SeasonNow);
                }

                GUI.Label(new Rect(cx, y, Columns[i], 22f), Headers[i], i >= 3 ? _headerCentered : _header);
                cx += Columns[i];
            }

            y += 24f;
            var rows = new Rect(x - 6f, y, 832f, listHeight);
            // The half-pixel tolerance keeps float rounding from adding a scrollbar when the list
            // was sized to exactly fit its content.
            bool needScroll = contentHeight > listHeight + 0.5f;
            // 20 px is left free for the vertical scrollbar so that row contents do not sit under
            // it.
            float rowsWidth = needScroll ? rows.width - 20f : rows.width;
            if (needScroll)
            {
                // Drag scrolling is applied before BeginScrollView, so a drag moves the view in
                // the same pass.
                _scroll = _drag.Apply(rows, _scroll);
                _scroll = GUI.BeginScrollView(rows, _scroll, new Rect(0f, 0f, rowsWidth, contentHeight), false, true);
            }
            else
            {
                // The group gives the rows the same local origin (0, 0) as the scroll view's
                // content rect, so DrawGroup uses one coordinate system either way.
                GUI.BeginGroup(rows);
            }

            float ry = 0f;
            // DrawGroup returns the y below its last row, so food always follows materials.
            ry = DrawGroup(village, "Matériaux et objets", _materials, ry, rowsWidth);
            DrawGroup(village, "Nourriture", _foods, ry, rowsWidth);

            if (needScroll) { GUI.EndScrollView(); }
            else { GUI.EndGroup(); }

            y += listHeight + 6f;
            GUI.Label(new Rect(x, y, 820f, 92f),
                "<b>* Rés. hiv.</b> : réserve hivernale, ce qui est déjà mis de côté pour l'hiver.\n"
                + "Chaque nuit hors hiver, le pourcentage de la saison de ce que le village a gagné la veille "
                + "(récolté ou fabriqué, moins ce qui est sorti des stockages) va à la réserve ; "
                + "un jour où il a plus dépensé que gagné n'ajoute rien. La réserve se compte sur tous les entrepôts ensemble "
                + "et ne dépasse jamais le stock. Hors hiver, repas, artisans, chantiers, chauffage, marché et recherches n'y touchent pas ; "
                + "en hiver, elle est libre ; au printemps, elle repart de zéro.",
                _small);
        }

        private float DrawGroup(Village village, string title, List<ResourceDef> resources, float y, float rowsWidth)
        {
            // An empty list draws nothing, not even its title, which matches the group count used
            // for the height.
            if (resources.Count == 0) { return y; }

            GUI.Label(new Rect(6f, y + 4f, rowsWidth, 24f), title, _group);
            y += GroupHeight;
            for (int i = 0; i < resources.Count; i++)
            {
                DrawRow(village, resources[i], y, rowsWidth);
                y += RowHeight;
            }

            return y;
        }

        private void DrawRow(Village village, ResourceDef resource, float y, float rowsWidth)
        {
            float total = village.WarehouseTotal(resource);
            // A faint separator is drawn along the bottom pixel of each row.
            Fill(new Rect(6f, y + RowHeight - 1f, rowsWidth - 12f, 1f), Line);

            // _icons is nullable, and a missing icon simply leaves the icon slot blank before the
            // name.
            Texture2D? icon = _icons?.Get(resource.Id);
            if (icon != null) { GUI.DrawTexture(new Rect(6f, y + 3f, 26f, 26f), icon); }
            GUI.Label(new Rect(40f, y, Columns[0] - 34f, RowHeight), GameTexts.Name(resource.Id), _name);

            // The 6 px offset matches the left padding used by the icon and group title.
            float cx = 6f + Columns[0];
            GUI.Label(new Rect(cx, y, Columns[1], RowHeight), $"{total:0}", _cell);
            cx += Columns[1];

            int ranging = WarehousesRanging(village, resource);
            GUI.Label(new Rect(cx, y, Columns[2], RowHeight), ranging > 0 ? ranging.ToString() : "–", _cell);
            cx += Columns[2];

            // La saison en cours prend une teinte jaune dans sa colonne.
            for (int season = 0; season < 3; season++)
            {
                int percent = village.WinterShare(resource, (Season)season);
                if (!village.IsWinter && (int)village.Season == season)
                {
                    Fill(new Rect(cx, y + 1f, Columns[3 + season] - 6f, 30f), SeasonNow);
                }

                // Inside a 112 px column: minus at +2 (28 wide), label at +32 to +74, and plus at
                // +76 to +104.
                var minus = new Rect(cx + 2f, y + 4f, GroupHeight, 24f);
                var label = new Rect(cx + RowHeight, y, 42f, RowHeight);
                var plus = new Rect(cx + 76f, y + 4f, GroupHeight, 24f);
                // GUI.Button is called first, so the button is always drawn. The percent check
                // only blocks the change at 0.
                if (GUI.Button(minus, "–", _button) && percent > 0)
                {
                    village.SetWinterShare(resource, (Season)season, percent - Step);
                }

                GUI.Label(label, $"{percent} %", percent > 0 ? _cell : _faint);
                if (GUI.Button(plus, "+", _button) && percent < 100)
                {
                    village.SetWinterShare(resource, (Season)season, percent + Step);
                }

                cx += Columns[3 + season];
            }

            float reserve = village.WinterReserve(resource);
            var gauge = new Rect(cx, y + 4f, Columns[6] - 12f, 24f);
            Fill(gauge, new Color(1f, 1f, 1f, 0.45f));
            // The fill is the clamped share of stock held in reserve, so 30 of 120 fills a quarter
            // of the gauge. The total > 0 test also avoids dividing by zero.
            if (reserve > 0f && total > 0f)
            {
                Fill(new Rect(gauge.x, gauge.y, gauge.width * Mathf.Clamp01(reserve / total), gauge.height), ReserveFill);
            }

            // Below 0.5 the "0" format would print 0, so a dash in the faint style is shown
            // instead.
            GUI.Label(gauge, reserve >= 0.5f
                ? (village.IsWinter ? $"{reserve:0} (libre)" : $"{reserve:0}")
                : "–", reserve >= 0.5f ? _cell : _faint);
        }

        /// <summary>
        /// Winter and any other value fall to the default branch.
        /// </summary>
        private static string SeasonName(Season season)
        {
            switch (season)
            {
                case Season.Spring: return "Printemps";
                case Season.Summer: return "Été";
                case Season.Autumn: return "Automne";
                default: return "Hiver";
            }
        }

        /// <summary>
        /// Tints the white texture, then restores GUI.color so that later drawing keeps its own
        /// colour.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void CreateStyles()
        {
            // Styles are built lazily inside OnGUI because they copy GUI.skin. They are all
            // created together, so _title serves as the "already built" flag.
            if (_title != null) { return; }

            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _header = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _headerCentered = new GUIStyle(_header) { alignment = TextAnchor.MiddleCenter };
            _group = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            _name = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _cell = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true };
            // _faint is copied from _cell before the colour loop, then given the softer colour
            // below.
            _faint = new GUIStyle(_cell);
            foreach (GUIStyle style in new[] { _title, _header, _headerCentered, _group, _name, _cell, _small, _faint })
            {
                style.normal.textColor = Ink;
            }

            _header.normal.textColor = Soft;
            _headerCentered.normal.textColor = Soft;
            _faint.normal.textColor = Soft;
            _group.normal.textColor = Soft;

            // The button style is left out of the loop and keeps the skin's text colours.
            _button = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold };
        }
    }
}
