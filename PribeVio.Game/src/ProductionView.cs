using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Panel of production: for each resource of the village, how much is harvested and used per
    /// day (on average over the last 7 days), what is in stock, how much is being carried toward
    /// a storage, how many buildings and workers harvest it — and a graph over two weeks.
    /// </summary>
    public sealed class ProductionView : MonoBehaviour
    {
        private const float Width = 880f;
        private const float RowHeight = 30f;       // default height of a table line.
        private const float MinRowHeight = 24f;    // the lines get compressed when there are a lot.
        private const float MaxChartHeight = 150f; // graph height, 150 px at most.
        private const float MinChartHeight = 70f;
        private const int AverageDays = 7;         // average over the last 7 days.

        private GameBootstrap _game;
        private IconFactory _icons;
        private ResourceDef _resource;
        private Vector2 _rowsScroll;
        private readonly DragScroll _rowsDrag = new DragScroll();

        // The lines of the table, rebuilt every frame.
        private readonly List<ResourceDef> _shown = new List<ResourceDef>();

        private GUIStyle _title;
        private GUIStyle _header;
        private GUIStyle _cell;
        private GUIStyle _name;
        private GUIStyle _small;
        private GUIStyle _axis;
        private GUIStyle _button;
        private GUIStyle _toggleText;

        // Whether the resources bar at the top of the screen shows the NET balance (produced per
        // day - used per day) of its three materials instead of their numbers in stock.
        // 0/1 in PlayerPrefs; -1 while it has not been read yet.
        private const string BalancePref = "hud.balance";
        private static int _showBalance = -1;

        // Per line: the daily production (left) and the daily use (right).
        private static readonly string[] Headers =
        {
            "Ressource", "Par jour", "En stock", "Réserve hiv.", "En route", "Bâtiments", "Travailleurs", ""
        };

        // The last column holds the pause button of each line, which therefore stays in place
        // whatever the numbers around it are.
        private static readonly float[] Columns = { 166f, 172f, 84f, 96f, 80f, 90f, 106f, 46f };

        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color Selected = new Color(1f, 0.82f, 0.35f, 0.45f);
        private static readonly Color ChartBack = new Color(1f, 1f, 1f, 0.35f);
        private static readonly Color Grid = new Color(0.42f, 0.33f, 0.22f, 0.25f);
        private static readonly Color Curve = new Color(0.25f, 0.50f, 0.27f);       // what is harvested
        private static readonly Color UsedCurve = new Color(0.72f, 0.27f, 0.20f);   // what is used/consumed
        private static readonly Color Bar = new Color(0.78f, 0.52f, 0.20f);
        // The seasons button of the title row, the pause/play buttons of the lines and the
        // background of a paused line.
        private static readonly Color SnowButton = new Color(0.55f, 0.72f, 0.90f);
        private static readonly Color PauseButton = new Color(0.78f, 0.52f, 0.20f);
        private static readonly Color PlayButton = new Color(0.30f, 0.62f, 0.32f);
        private static readonly Color PausedRow = new Color(0.42f, 0.33f, 0.22f, 0.16f);

        public bool IsOpen { get; private set; }

        // The balance display of the resource bar: off by default, kept in PlayerPrefs.
        public static bool ShowBalance
        {
            get
            {
                // Read from PlayerPrefs once, on first use; later reads use the cached value.
                if (_showBalance < 0)
                {
                    _showBalance = PlayerPrefs.GetInt(BalancePref, 0);
                }

                return _showBalance == 1;
            }
            set
            {
                _showBalance = value ? 1 : 0;
                // Saved at once, so the choice survives a crash or a forced quit.
                PlayerPrefs.SetInt(BalancePref, _showBalance);
                PlayerPrefs.Save();
            }
        }

        // The resource whose graphs are shown.
        public ResourceDef Resource { get { return _resource; } }

        // The last resource chosen on each side (food or materials), so that the view opens
        // on it again the next time.
        private ResourceDef _food;
        private ResourceDef _material;

        public bool IsFood { get; private set; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        // Only the frontmost popup keeps the clicks: opening another one dismisses this view.
        private void OnPopupOpened(object window)
        {
            // The view's own opening must not close it.
            if (window != this)
            {
                IsOpen = false;
            }
        }

        public void Toggle(ResourceDef resource)
        {
            // Asking again for the resource already shown closes the panel, as a toggle.
            if (IsOpen && _resource == resource)
            {
                IsOpen = false;
                return;
            }

            _resource = resource;
            IsFood = resource.Category == ResourceCategory.Food;
            if (IsFood)
            {
                _food = resource;
            }
            else
            {
                _material = resource;
            }

            // Popups.Open is only announced when the panel was closed, so switching resource while
            // open does not notify other popups again.
            if (!IsOpen)
            {
                Popups.Open(this);
            }

            IsOpen = true;
        }

        // Shows the list of the chosen side, on the resource last chosen on that side.
        public void Open(bool food)
        {
            IsFood = food;
            _resource = food ? _food : _material;
            if (!IsOpen)
            {
                Popups.Open(this);
            }

            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        // The panel's rectangle on the screen (game coordinates) while it is open, so that the
        // bar button can show it held down for as long as it stays open.
        public Rect PanelRect { get; private set; }

        // How deep the panel must sit from the bottom of the screen: the bar button raises it
        // above the button itself, which is taller than the bottom margin.
        public float ReserveBottom { get; set; }

        private void OnGUI()
        {
            if (!IsOpen || _game.IsMenuOpen)
            {
                return;
            }

            // Drawn above the other windows, in the scaled UI coordinates.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;

            CreateStyles();

            // The free space below the top bar and above the build buttons.
            float width = UiBlocker.Width, height = UiBlocker.Height;
            float top = 82f, bottom = height - Mathf.Max(BuildController.ReservedHeight, ReserveBottom) - 8f;
            Village village = _game.Village;

            // The lines of the chosen side: the producible resources, and the chosen one even
            // when it is not.
            _shown.Clear();
            IReadOnlyList<ResourceDef> all = village.Definitions.Resources;
            for (int r = 0; r < all.Count; r++)
            {
                // Compares the two booleans: keeps the lines whose category matches the chosen
                // side.
                if (all[r].Category == ResourceCategory.Food == IsFood
                    && (all[r] == _resource || HudView.IsProducible(village, all[r])))
                {
                    _shown.Add(all[r]);
                }
            }

            // Nothing to list on this side: the panel is not drawn at all this frame, though it
            // stays open.
            if (_shown.Count == 0)
            {
                return;
            }

            // Switching side (or first opening) shows its first line.
            if (_resource == null || _resource.Category == ResourceCategory.Food != IsFood)
            {
                _resource = _shown[0];
            }

            if (IsFood)
            {
                _food = _resource;
            }
            else
            {
                _material = _resource;
            }

            // The panel takes the height the table needs; the graphs go below it when there
            // is room for them.
            float freeHeight = bottom - top;
            // Without a bottom reserve the graphs are always shown; otherwise only when, after the
            // title, the text, every line at full height and the graph title, at least 70 px
            // remain for the graph.
            bool wantChart = ReserveBottom <= 0f || freeHeight - 74f - 76f - _shown.Count * RowHeight - 34f >= MinChartHeight;
            float extra = wantChart ? 104f : 0f; // the graph: legend + day graph + hours graph.

            // Lines are 30 high, compressed down to 24 when there are many; beyond that the
            // rows scroll.
            float available = freeHeight - 74f - 76f - extra; // free height below the title row and above the rest.
            // Shares the free height between the lines, kept between 24 and 30 px; Max(1, …) keeps
            // the division defined.
            float panelRowHeight = Mathf.Clamp(available / Mathf.Max(1, _shown.Count), MinRowHeight, RowHeight);
            // The rows area shows at least three lines.
            float rowsHeight = Mathf.Min(_shown.Count * panelRowHeight, Mathf.Max(available, 3f * panelRowHeight));
            // The half-pixel margin keeps rounding from showing a scroll bar when the lines fit
            // exactly.
            bool scrollable = _shown.Count * panelRowHeight > rowsHeight + 0.5f;

            float contentHeight = 74f + rowsHeight + 76f;               // title, header, panel and text.
            float chartHeight = Mathf.Clamp(freeHeight - contentHeight - 34f, MinChartHeight, MaxChartHeight); // it takes the height left.
            float panelHeight = wantChart ? contentHeight + 34f + chartHeight : contentHeight;

            // Centered in the free space, but never above the top bar.
            Rect card = new Rect((width - Width) * 0.5f, Mathf.Max(top, (top + bottom - panelHeight) * 0.5f),
                Width, panelHeight);

            // Registered every frame the panel is drawn, so clicks on it are not taken by the
            // world below.
            UiBlocker.Register(card);
            PanelRect = card;
            Fill(new Rect(card.x - 2f, card.y - 2f, card.width + 4f, card.height + 4f), SandEdge);
            Fill(card, Sand);

            float x = card.x + 16f, y = card.y + 10f;

            GUI.Label(new Rect(x, y, 400f, RowHeight), IsFood ? "Production alimentaire" : "Production", _title);

            // The toggle of the bar of the top of the screen: the net balance per day (produced
            // per day minus used per day) of its three materials instead of their numbers in stock.
            bool balance = Checkbox.Draw(new Rect(x + 300f, y + 2f, 420f, RowHeight), ShowBalance,
                "Barre du haut : bilan par jour (produit − utilisé)", _toggleText);
            if (balance != ShowBalance)
            {
                ShowBalance = balance;
            }

            // The close button, in the title row.
            if (Popups.CloseButton(new Rect(card.xMax - 46f, y - 2f, 34f, 34f)))
            {
                IsOpen = false;
            }

            // The snowflake button: the seasons panel.
            Color previousBackground = GUI.backgroundColor;
            GUI.backgroundColor = SnowButton;
            Rect snow = new Rect(card.xMax - 88f, y - 2f, 34f, 34f);
            // The seasons panel replaces this one; with no seasons panel the click does nothing.
            if (GUI.Button(snow, GUIContent.none, _button) && _game.Seasons != null)
            {
                IsOpen = false;
                _game.Seasons.Open();
            }

            GUI.backgroundColor = previousBackground;
            GUI.DrawTexture(new Rect(snow.x + 5f, snow.y + 5f, 24f, 24f), UiTextures.Snowflake);

            // The page button of the warehouse icon: the stack of all the storages, by material.
            Rect storageButton = new Rect(card.xMax - 130f, y - 2f, 34f, 34f);
            if (GUI.Button(storageButton, GUIContent.none, _button) && _game.StoragePanel != null)
            {
                IsOpen = false;
                _game.StoragePanel.Open();
            }

            Texture2D warehouse = _icons.Get("warehouse");
            if (warehouse != null)
            {
                GUI.DrawTexture(new Rect(storageButton.x + 3f, storageButton.y + 3f, 28f, 28f), warehouse);
            }
            else
            {
                GUI.Label(storageButton, "E", _title);
            }

            y += 40f;

            // Column headers.
            float cx = x;
            for (int c = 0; c < Headers.Length; c++)
            {
                GUI.Label(new Rect(cx, y, Columns[c], 22f), Headers[c], _header);
                cx += Columns[c];
            }

            y += MinRowHeight;

            // Lines of the table — in a slim scroll bar when there are too many to show.
            Rect rowsArea = new Rect(x - 6f, y, 860f, rowsHeight);
            // Leaves 20 px for the vertical scroll bar so that the pause buttons are not hidden
            // under it.
            float rowsWidth = scrollable ? rowsArea.width - 20f : rowsArea.width;
            if (scrollable)
            {
                // Lets the rows be scrolled by dragging as well as with the bar.
                _rowsScroll = _rowsDrag.Apply(rowsArea, _rowsScroll);
                _rowsScroll = GUI.BeginScrollView(rowsArea, _rowsScroll,
                    new Rect(0f, 0f, rowsWidth, _shown.Count * panelRowHeight), false, true);
            }
            else
            {
                GUI.BeginGroup(rowsArea);
            }

            for (int r = 0; r < _shown.Count; r++)
            {
                ResourceDef resource = _shown[r];
                Rect row = new Rect(0f, r * panelRowHeight, rowsWidth, panelRowHeight);
                bool paused = village.IsProductionPaused(resource);
                if (resource == _resource)
                {
                    Fill(row, Selected);
                }
                else if (paused)
                {
                    Fill(row, PausedRow);
                }

                // The pause button at the end of the line: pauses or resumes the buildings that
                // harvest the resource.
                Rect pause = new Rect(rowsWidth - Columns[7] + 4f, r * panelRowHeight + 2f,
                    Columns[7] - 10f, panelRowHeight - 4f);
                Color backgroundBeforePause = GUI.backgroundColor;
                GUI.backgroundColor = paused ? PlayButton : PauseButton;
                if (GUI.Button(pause, GUIContent.none, _button))
                {
                    village.SetProductionPaused(resource, !paused);
                }

                GUI.backgroundColor = backgroundBeforePause;
                float glyph = Mathf.Min(pause.width, pause.height) - 6f;
                GUI.DrawTexture(new Rect(pause.center.x - glyph * 0.5f, pause.center.y - glyph * 0.5f,
                    glyph, glyph), UiTextures.Speed(paused ? 1 : 0));

                // An invisible button over the whole line selects it. It comes after the pause
                // button, so a click on the pause button is taken by that button first.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    _resource = resource;
                }

                // Drawn after the invisible button, so the icon and the labels stay visible on top
                // of it.
                DrawRow(village.ProductionOf(resource, AverageDays), 6f, r * panelRowHeight, panelRowHeight);
            }

            if (scrollable)
            {
                GUI.EndScrollView();
            }
            else
            {
                GUI.EndGroup();
            }

            y += rowsHeight;

            GUI.Label(new Rect(x, y + 2f, 848f, 72f),
                "Par jour : <color=#2f7a35>+ récolté</color>, <color=#a8402e>- utilisé</color> (sorti des stockages : repas, chantiers), moyenne des 7 derniers jours "
                + "(le premier jour, depuis ce matin). La case « bilan par jour » montre, sous le bois, la pierre et la nourriture de la barre du haut, "
                + "le récolté moins l'utilisé de toute leur famille (le bois et les planches, la pierre et les pavés, tous les aliments). "
                + "Réserve hiv. : mis de côté pour l'hiver (réglé dans « Stockage »). En route : récolté, porté vers un stockage. "
                + "En bout de ligne : pause ou relance de ses bâtiments. Le flocon : les saisons et l'hiver ; l'entrepôt : le stockage et la réserve hivernale.",
                _small);
            y += 76f;

            if (!wantChart)
            {
                return;
            }

            // Graphs of the chosen resource: day by day, and hour by hour.
            string name = GameTexts.Name(_resource.Id);
            float graphWidth = 416f;
            GUI.Label(new Rect(x, y, graphWidth, 20f), name + " : jour par jour", _header);
            DrawLegend(x + graphWidth, y);
            GUI.Label(new Rect(x + graphWidth + 16f, y, graphWidth, 20f), name + " : récolte heure par heure (24 h)", _header);
            y += 22f;
            DrawDays(village.Production, new Rect(x, y, graphWidth, chartHeight));
            DrawHours(village.Production, new Rect(x + graphWidth + 16f, y, graphWidth, chartHeight));
        }

        private void DrawRow(ResourceProduction line, float x, float y, float rowHeight)
        {
            Texture2D icon = _icons.Get(line.Resource.Id);
            float size = rowHeight - 4f;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(x, y + 2f, size, size), icon);
            }

            GUI.Label(new Rect(x + 32f, y, Columns[0] - 32f, rowHeight), GameTexts.Name(line.Resource.Id), _name);

            float cx = x + Columns[0];
            Cell(ref cx, 1, "<color=#2f7a35>+" + PerDay(line.PerDay, line.DaysAveraged) + "</color>   <color=#a8402e>-" + PerDay(line.UsedPerDay, line.DaysAveraged) + "</color>", y, rowHeight);
            Cell(ref cx, 2, string.Format("{0:0}", line.InStock), y, rowHeight);
            float reserve = _game.Village.WinterReserve(line.Resource);
            // Under half a unit would round to 0, so a dash is shown instead.
            Cell(ref cx, 3, reserve >= 0.5f ? string.Format("<color=#3d6f9e>{0:0}</color>", reserve) : "–", y, rowHeight);
            Cell(ref cx, 4, line.Carried > 0f ? string.Format("{0:0.#}", line.Carried) : "–", y, rowHeight);
            Cell(ref cx, 5, line.Buildings.ToString(), y, rowHeight);
            Cell(ref cx, 6, line.Workers.ToString(), y, rowHeight);
            if (_game.Village.IsProductionPaused(line.Resource))
            {
                GUI.Label(new Rect(x + 32f, y + rowHeight * 0.55f, Columns[0] - 32f, rowHeight * 0.5f),
                    "en pause", _small);
            }
        }

        // A value with no full day to average over yet carries an asterisk.
        private static string PerDay(float value, int daysAveraged)
        {
            // Only a value above zero is marked; a zero reads the same whatever the number of
            // days.
            return daysAveraged == 0 && value > 0f
                ? string.Format("{0:0.#} *", value)
                : string.Format("{0:0.#}", value);
        }

        // Legend of the day graph (top right, beside its title).
        private void DrawLegend(float right, float y)
        {
            // The legend ends at the right edge of the day graph; MaxChartHeight is only used as a
            // width here.
            float x = right - MaxChartHeight;
            Fill(new Rect(x, y + 9f, 14f, 3f), Curve);
            GUI.Label(new Rect(x + 18f, y, 60f, 20f), "récolté", _small);
            Fill(new Rect(x + 76f, y + 9f, 14f, 3f), UsedCurve);
            GUI.Label(new Rect(x + 94f, y, 60f, 20f), "utilisé", _small);
        }

        private void Cell(ref float cx, int column, string text, float y, float rowHeight)
        {
            GUI.Label(new Rect(cx, y, Columns[column], rowHeight), text, _cell);
            cx += Columns[column];
        }

        // ---------------------------------------------------------------- graphs ----------

        // Production per day over the last two weeks (only the days that were lived).
        private void DrawDays(ProductionLog log, Rect area)
        {
            int today = _game.Village.Clock.Day;
            // Up to 14 days ending today, never before day 0: on day 3 first is 0 and count is 4;
            // on day 20 first is 7 and count is 14.
            int first = Mathf.Max(0, today - 14 + 1);
            int count = today - first + 1;

            // Starts at 1 so that a resource with nothing harvested or used still gets a non-zero
            // scale and no division by zero.
            float max = 1f;
            for (int d = first; d <= today; d++)
            {
                max = Mathf.Max(max, Mathf.Max(log.OnDay(_resource, d), log.UsedOnDay(_resource, d)));
            }

            max = NiceMax(max);
            Rect plot = DrawFrame(area, max);

            // The used curve is drawn first so that the harvested curve stays on top where both
            // meet.
            DrawCurve(log, plot, max, first, count, today, true, UsedCurve);
            DrawCurve(log, plot, max, first, count, today, false, Curve);

            // With a single day there is no spacing; that day sits in the middle of the plot.
            float step = count > 1 ? plot.width / (count - 1) : 0f;
            for (int d = 0; d < count; d++)
            {
                // Labels the first and last day, and every fourth day between them when there are
                // more than six, skipping the two just before the last so their labels do not
                // overlap it.
                if (d == 0 || d == count - 1 || (count > 6 && d % 4 == 0 && d < count - 2))
                {
                    GUI.Label(new Rect((count > 1 ? plot.x + d * step : plot.center.x) - 20f, plot.yMax + 2f, 40f, 16f),
                        string.Format("J{0}", first + d + 1), _axis);
                }
            }
        }

        // One curve: with a point on each day, dots and lines between them.
        private void DrawCurve(ProductionLog log, Rect plot, float max, int first, int count, int today, bool used, Color curve)
        {
            float step = count > 1 ? plot.width / (count - 1) : 0f;
            Vector2 previous = default;
            for (int d = 0; d < count; d++)
            {
                int day = first + d;
                float value = used ? log.UsedOnDay(_resource, day) : log.OnDay(_resource, day);
                Vector2 point = new Vector2(count > 1 ? plot.x + d * step : plot.center.x,
                    plot.yMax - plot.height * value / max);
                // Today is still running, so its point and the segment leading to it are drawn
                // faded.
                Color colour = day == today ? new Color(curve.r, curve.g, curve.b, 0.45f) : curve;
                if (d > 0)
                {
                    DrawLine(previous, point, 3f, colour);
                }

                Fill(new Rect(point.x - 3.5f, point.y - 3.5f, 7f, 7f), colour);
                previous = point;
            }
        }

        // Harvest per hour over the last 24 (a bar for each hour, down to zero when nothing comes).
        private void DrawHours(ProductionLog log, Rect area)
        {
            long now = log.CurrentHour;
            float max = 1f;
            for (int h = 0; h < 24; h++)
            {
                max = Mathf.Max(max, log.InHour(_resource, now - h));
            }

            max = NiceMax(max);
            Rect plot = DrawFrame(area, max);

            float bar = plot.width / 24f;
            for (int h = 0; h < 24; h++)
            {
                long hour = now - 23 + h;
                // Hours before the start of the log count as zero instead of being read.
                float value = hour < 0 ? 0f : log.InHour(_resource, hour);
                float height = plot.height * value / max;
                // The current hour is not over yet, so its bar is faded like today's point.
                Color colour = hour == now ? new Color(Bar.r, Bar.g, Bar.b, 0.45f) : Bar;
                if (height > 0f)
                {
                    Fill(new Rect(plot.x + h * bar + 1f, plot.yMax - height, bar - 2f, height), colour);
                }

                // Double modulo keeps the hour of the day in 0..23 even for a negative hour: -5
                // gives 19.
                int time = (int)(((hour % 24) + 24) % 24);
                if (time % 6 == 0)
                {
                    GUI.Label(new Rect(plot.x + h * bar - 14f, plot.yMax + 2f, 28f, 16f),
                        string.Format("{0}h", time), _axis);
                }
            }
        }

        // Plot background and the three horizontal grid lines with their values (0, half, max).
        private Rect DrawFrame(Rect area, float max)
        {
            Fill(area, ChartBack);
            Rect plot = new Rect(area.x + 34f, area.y + 8f, area.width - 44f, area.height - 28f);
            for (int g = 0; g <= 2; g++)
            {
                float y = plot.yMax - plot.height * g / 2f;
                Fill(new Rect(plot.x, y, plot.width, 1f), Grid);
                GUI.Label(new Rect(area.x, y - 8f, 30f, 16f), string.Format("{0:0.#}", max * g / 2f), _axis);
            }

            return plot;
        }

        // 1, 2 or 5 times a power of ten at least as big as the value.
        private static float NiceMax(float value)
        {
            // Rounds the scale up: 37 gives power 10 and fraction 3.7, so 50; 120 gives 200; 1
            // stays 1. Only called with values of at least 1, so the logarithm is defined.
            float power = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(value)));
            float fraction = value / power;
            return (fraction <= 1f ? 1f : fraction <= 2f ? 2f : fraction <= 5f ? 5f : 10f) * power;
        }

        // Segment of a straight line thick of a few pixels, turned with the GUI matrix.
        private static void DrawLine(Vector2 from, Vector2 to, float thickness, Color color)
        {
            Vector2 v = to - from;
            float angle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            Matrix4x4 was = GUI.matrix;
            // The segment is drawn as a horizontal rectangle from the origin, rotated and moved
            // onto the first point by the matrix; the previous matrix is kept so the UI scale
            // still applies and is put back afterwards.
            GUI.matrix = was * Matrix4x4.TRS(from, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            Fill(new Rect(0f, -thickness * 0.5f, v.magnitude, thickness), color);
            GUI.matrix = was;
        }

        private static void Fill(Rect rect, Color color)
        {
            Color was = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = was;
        }

        private void CreateStyles()
        {
            // The styles need GUI.skin, which is only available inside OnGUI, so they are built on
            // the first drawn frame and then kept.
            if (_title != null)
            {
                return;
            }

            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Ink;
            _header = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
            _header.normal.textColor = Soft;
            _name = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _name.normal.textColor = Ink;
            _cell = new GUIStyle(_name) { fontStyle = FontStyle.Bold, richText = true };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = true };
            _small.normal.textColor = Soft;
            _axis = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            _axis.normal.textColor = Soft;
            foreach (GUIStyle style in new[] { _title, _header, _name, _cell, _small, _axis })
            {
                // The labels keep their color on hover, press and focus instead of taking the
                // skin's.
                style.hover.textColor = style.active.textColor = style.focused.textColor = style.normal.textColor;
            }

            _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };

            _toggleText = new GUIStyle(_name) { fontSize = 14 };
            _toggleText.hover.textColor = _toggleText.active.textColor = _toggleText.focused.textColor = Ink;
        }
    }
}
