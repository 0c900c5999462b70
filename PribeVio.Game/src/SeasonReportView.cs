/*
 * A Unity IMGUI popup that shows a village's resource and population report for one of three
 * spans: the last finished season, the season in progress, or the last year. Below the report it
 * shows a winter readiness panel. Update watches the start day of the village's last season and
 * opens the window on its own when a new report appears on day 0 of a season. Open, Close and the
 * Popups.Opened event set IsOpen. While the window is open, OnGUI picks the report for the chosen
 * tab, falling back to Current when that report is null, filters resources into _rows and sizes
 * the panel. It then draws the title, tabs, population and summary lines, the table through
 * DrawRow, and the winter panel through DrawWinter. Initialize must run before the first OnGUI,
 * because OnGUI reads _game without a null check.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Village health at a glance: population, stocks and winter readiness, per resource.
    /// </summary>
    public sealed class SeasonReportView : MonoBehaviour
    {
        /// <summary>
        /// Selects which report OnGUI draws. LastSeason and Year fall back to Current while the
        /// village has no such report.
        /// </summary>
        private enum Tab
        {
            LastSeason,
            Current,
            Year
        }

        private const float Width = 760f;
        private const float RowHeight = 28f;

        private static readonly string[] Headers =
        {
            "Ressource", "Récolté", "Utilisé", "Bilan", "Stock début » fin", "Rés. hiv."
        };

        /// <summary>
        /// Indexed in step with Headers by the header loop, so both arrays must keep the same
        /// length. The widths add up to 726.
        /// </summary>
        private static readonly float[] Columns = { 190f, 100f, 100f, 100f, 150f, 86f };

        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color Line = new Color(0.42f, 0.33f, 0.22f, 0.18f);
        private static readonly Color TabOn = new Color(1f, 0.82f, 0.35f);
        /// <summary>
        /// Translucent fills: Good marks a positive balance and Bad a negative one. Line is used
        /// both for row separators and for a population band with no change.
        /// </summary>
        private static readonly Color Good = new Color(0.30f, 0.62f, 0.32f, 0.25f);
        private static readonly Color Bad = new Color(0.85f, 0.35f, 0.25f, 0.28f);

        /// <summary>
        /// Turns drag gestures over the table into scroll offsets. It is applied to _scroll just
        /// before BeginScrollView.
        /// </summary>
        private readonly DragScroll _drag = new DragScroll();
        /// <summary>
        /// Reused buffer that OnGUI clears and refills on every call.
        /// </summary>
        private readonly List<ResourceDef> _rows = new List<ResourceDef>();
        private GameBootstrap _game;
        private IconFactory _icons;
        private Tab _tab;
        private Vector2 _scroll;
        /// <summary>
        /// Start day of the LastSeason that Update last saw, with -1 meaning there was no last
        /// season. A change in this value is the signal that a season has closed.
        /// </summary>
        private int _knownLastSeasonStart = int.MinValue;
        /// <summary>
        /// Village that _knownLastSeasonStart belongs to. It starts null, so the first frame only
        /// records a baseline.
        /// </summary>
        private Village _watched;

        /// <summary>
        /// Styles stay null until CreateStyles runs inside OnGUI; _title doubles as the "already
        /// built" flag.
        /// </summary>
        private GUIStyle _title;
        private GUIStyle _header;
        private GUIStyle _name;
        private GUIStyle _cell;
        private GUIStyle _text;
        private GUIStyle _small;
        private GUIStyle _tabStyle;

        public bool IsOpen { get; private set; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            // Popups.Opened is a static event, so OnDestroy must unsubscribe or the event keeps
            // reaching a destroyed component. Any other window opening closes this one.
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        private void OnPopupOpened(object window)
        {
            // Popups.Open(this) also raises the event with this window, and that must not close it
            // again.
            if (window != this)
            {
                IsOpen = false;
            }
        }

        public void Open()
        {
            // Every call resets the tab, even when the window is already open, so an automatic
            // open after a season ends shows that season.
            _tab = _game.Village == null || _game.Village.LastSeason == null
                ? Tab.Current
                : Tab.LastSeason;
            // Popups.Open is called only when the window goes from closed to open; a repeated call
            // just resets the tab.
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

        private void Update()
        {
            var village = _game != null ? _game.Village : null;
            // Showcase villages never open the report on their own.
            if (village == null || _game.IsShowcase)
            {
                return;
            }

            // A new game, or a loaded save, starts on its current season: no report, because there
            // is nothing to report on yet.
            var lastStart = village.LastSeason != null ? village.LastSeason.StartDay : -1;
            // A replaced village sets a new baseline and returns, so a LastSeason that already
            // exists in a loaded save does not count as newly closed.
            if (village != _watched)
            {
                _watched = village;
                _knownLastSeasonStart = lastStart;
                return;
            }

            // An unchanged start day means no season has closed since the last frame.
            if (lastStart == _knownLastSeasonStart)
            {
                return;
            }

            // The baseline moves before the open check, so a season that closes while the menu is
            // open is used up and does not open the report once the menu closes.
            _knownLastSeasonStart = lastStart;
            // Example: LastSeason.StartDay moves from -1 to 0 and DayOfSeason is 0, so the report
            // opens on the LastSeason tab.
            if (lastStart >= 0 && village.DayOfSeason == 0 && !_game.IsMenuOpen)
            {
                Open();
            }
        }

        private void OnGUI()
        {
            // IsOpen stays true while a menu or full-screen view hides the window, so it shows
            // again once they close.
            if (!IsOpen || _game.IsMenuOpen || _game.IsFullScreenOpen || _game.Village == null)
            {
                return;
            }

            // A lower GUI.depth draws on top of other OnGUI scripts. The matrix puts every
            // coordinate below into UiBlocker's scaled space, which is where UiBlocker.Width and
            // Height are measured.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            var village = _game.Village;
            // Nothing has completed a season yet (a brand new game): the last season has no report.
            if (_tab == Tab.LastSeason && village.LastSeason == null)
            {
                _tab = Tab.Current;
            }

            if (_tab == Tab.Year && village.LastYear == null)
            {
                _tab = Tab.Current;
            }

            if (_tab == Tab.Current)
            {
                // The live report is refreshed before it is read, on every OnGUI call that draws
                // the Current tab.
                village.RefreshCurrentSeasonReport();
            }

            // The fallbacks above guarantee LastSeason or LastYear is non-null when its tab is
            // chosen. CurrentSeason is read without a check.
            var report = _tab == Tab.LastSeason ? village.LastSeason : _tab == Tab.Year ? village.LastYear : village.CurrentSeason;

            _rows.Clear();
            var definitions = village.Definitions.Resources;
            for (var i = 0; i < definitions.Count; i++)
            {
                // Only what moved or was in stock during the span, one row each.
                if (report.GainedOf(definitions[i]) > 0.05f || report.UsedOf(definitions[i]) > 0.05f
                    || report.StockStartOf(definitions[i]) > 0.5f || report.StockEndOf(definitions[i]) > 0.5f)
                {
                    // A resource is kept when gained or used is above 0.05, or either stock is
                    // above 0.5. The 0.5 matches the whole-number stock format, so a stock going
                    // from 0.4 to 0.3 with no flow is dropped instead of showing "0 » 0".
                    _rows.Add(definitions[i]);
                }
            }

            var screenWidth = UiBlocker.Width;
            var screenHeight = UiBlocker.Height;
            const float Top = 76f;
            // Room above the BuildController strip, less an 8-unit margin.
            var available = screenHeight - BuildController.ReservedHeight - 8f;
            // At least one row of height, so the empty-table message still fits.
            var rowsHeight = Mathf.Max(1, _rows.Count) * RowHeight;
            // Whatever room is left above and below the table goes to the list; too many resources
            // scroll instead of pushing the winter panel off the screen.
            var listHeight = Mathf.Min(rowsHeight, Mathf.Max(84f, available - Top - 196f - 112f));
            // The 196 is the fixed content above the list: 10 + 40 + 40 + 30 + 50 + 26. The 112
            // below it is an 8-unit gap, the 96-unit winter panel and an 8-unit margin. Example:
            // with available 700, room is 700 − 76 − 308 = 316, so 11 rows (308) fit and 12 rows
            // (336) scroll.
            var height = 196f + listHeight + 112f;
            var x = (screenWidth - Width) * 0.5f;
            // The panel is centred in the band between Top and available, but its top never rises
            // above Top.
            var y = Mathf.Max(Top, (Top + available - height) * 0.5f);
            var rect = new Rect(x, y, Width, height);
            UiBlocker.Register(rect);

            // A border 2 units wider on each side is drawn first, and the sand fill covers all of
            // it except the rim.
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), SandEdge);
            Fill(rect, Sand);

            var left = rect.x + 16f;
            var top = rect.y + 10f;
            GUI.Label(new Rect(left, top, 600f, 32f), Title(report), _title);
            if (Popups.CloseButton(new Rect(rect.xMax - 46f, top - 2f, 34f, 34f)))
            {
                IsOpen = false;
            }

            top += 40f;
            var tabX = left;
            // Tabs whose report is missing are drawn disabled; Current is always clickable.
            DrawTab(ref tabX, top, "Saison passée", Tab.LastSeason, village.LastSeason != null);
            DrawTab(ref tabX, top, "Saison en cours", Tab.Current, true);
            DrawTab(ref tabX, top, "Année", Tab.Year, village.LastYear != null);
            top += 40f;

            // Population, births and departures over the span.
            var change = report.PopulationEnd - report.PopulationStart;
            // The band's colour follows the sign of the population change.
            Fill(new Rect(left - 6f, top - 2f, 740f, 30f), change > 0 ? Good : change < 0 ? Bad : Line);
            GUI.Label(new Rect(left, top, 728f, RowHeight), Population(report), _small);
            top += 30f;
            GUI.Label(new Rect(left, top, 728f, 48f), Summary(village, report), _small);
            top += 50f;

            var headerX = left;
            for (var i = 0; i < Headers.Length; i++)
            {
                GUI.Label(new Rect(headerX, top, Columns[i], 22f), Headers[i], _header);
                headerX += Columns[i];
            }

            top += 26f;
            var listRect = new Rect(left - 6f, top, 740f, listHeight);
            // The 0.5 tolerance stops floating-point noise from adding a scrollbar when listHeight
            // equals rowsHeight.
            var scrolls = rowsHeight > listHeight + 0.5f;
            // When the list scrolls, 20 units are kept for the vertical scrollbar, which is forced
            // on.
            var rowsWidth = scrolls ? listRect.width - 20f : listRect.width;
            if (scrolls)
            {
                _scroll = _drag.Apply(listRect, _scroll);
                _scroll = GUI.BeginScrollView(listRect, _scroll, new Rect(0f, 0f, rowsWidth, rowsHeight), false, true);
            }
            else
            {
                // The group clips the rows and makes their coordinates local to listRect, as the
                // scroll view does. DrawRow therefore uses the same y values in both cases.
                GUI.BeginGroup(listRect);
            }

            if (_rows.Count == 0)
            {
                GUI.Label(new Rect(6f, 0f, rowsWidth, RowHeight), "Rien n'a encore bougé.", _small);
            }

            for (var i = 0; i < _rows.Count; i++)
            {
                DrawRow(report, _rows[i], i * RowHeight, rowsWidth);
            }

            if (scrolls)
            {
                GUI.EndScrollView();
            }
            else
            {
                GUI.EndGroup();
            }

            top += listHeight + 8f;
            // Placed 8 units below the list, filling the 104 units reserved for it in height.
            DrawWinter(village, new Rect(left, top, 728f, 96f));
        }

        /// <summary>
        /// Each tab is 170 wide and x moves on by 176, which leaves a 6-unit gap. Colour and
        /// enabled state are restored so later controls are not affected, and picking a tab scrolls
        /// the list back to the top.
        /// </summary>
        private void DrawTab(ref float x, float y, string label, Tab tab, bool enabled)
        {
            var rect = new Rect(x, y, 170f, 32f);
            x += 176f;
            var previous = GUI.backgroundColor;
            var wasEnabled = GUI.enabled;
            GUI.enabled = enabled;
            if (_tab == tab)
            {
                GUI.backgroundColor = TabOn;
            }

            if (GUI.Button(rect, label, _tabStyle))
            {
                _tab = tab;
                _scroll = Vector2.zero;
            }

            GUI.backgroundColor = previous;
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Any value other than the three listed seasons, Winter included, yields "hiver".
        /// </summary>
        private static string SeasonName(Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    return "printemps";
                case Season.Summer:
                    return "été";
                case Season.Autumn:
                    return "automne";
                default:
                    return "hiver";
            }
        }

        private static string Title(SeasonReport report)
        {
            if (report.IsYear)
            {
                // Year is shown one-based: Year 0 prints "année 1".
                return $"Bilan de l'année {report.Year + 1}  ·  {report.Days} jours";
            }

            // "de l'" is used before été, automne and hiver, and "du " before printemps. The day
            // count gets an "s" only above 1.
            var article = report.Season == Season.Summer || report.Season == Season.Autumn || report.Season == Season.Winter
                ? "de l'" : "du ";
            return $"Bilan {article}{SeasonName(report.Season)}, année {report.Year + 1}  ·  {report.Days} jour{(report.Days > 1 ? "s" : "")}";
        }

        /// <summary>
        /// Births plus arrivals and deaths plus departures form the two totals. Example: start 20,
        /// end 23 shows a green "+3", and no change shows "±0".
        /// </summary>
        private static string Population(SeasonReport report)
        {
            var arrived = report.Births + report.Arrivals;
            var left = report.Deaths + report.Departures;
            var change = report.PopulationEnd - report.PopulationStart;
            var balance = change > 0 ? $"<color=#2f7a35><b>+{change}</b></color>"
                : change < 0 ? $"<color=#a8402e><b>{change}</b></color>" : "<b>±0</b>";
            return $"<b>Evtador</b> {report.PopulationStart} » {report.PopulationEnd}   <b>Solde</b> {balance}   ·   "
                + $"<color=#2f7a35>+{arrived}</color> ({Plural(report.Births, "naissance")}, {Plural(report.Arrivals, "arrivée")})   ·   "
                + $"<color=#a8402e>-{left}</color> ({report.Deaths} vers l'Arbre, {Plural(report.Departures, "départ")})";
        }

        /// <summary>
        /// Only counts above 1 take an "s", so 0 and 1 stay singular.
        /// </summary>
        private static string Plural(int count, string word) => $"{count} {word}{(count > 1 ? "s" : "")}";

        /// <summary>
        /// Food gained and used are summed over every food resource, and wood is looked up by the
        /// id "wood". The totals are printed as whole numbers.
        /// </summary>
        private static string Summary(Village village, SeasonReport report)
        {
            var food = 0f;
            var foodUsed = 0f;
            var definitions = village.Definitions.FoodResources;
            for (var i = 0; i < definitions.Count; i++)
            {
                food += report.GainedOf(definitions[i]);
                foodUsed += report.UsedOf(definitions[i]);
            }

            var wood = village.Definitions.Resource("wood");
            var woodGained = report.GainedOf(wood);
            var woodUsed = report.UsedOf(wood);
            return $"<b>Nourriture</b> : {food:0} récoltée, {foodUsed:0} utilisée ({Signed(food - foodUsed)}).   "
                + $"<b>Bois</b> : {woodGained:0} coupé, {woodUsed:0} utilisé ({Signed(woodGained - woodUsed)}). "
                + "Utilisé : ce qui est sorti des stockages (repas, chantiers, ateliers, chauffage, feux).";
        }

        /// <summary>
        /// Values strictly between -0.5 and 0.5 print "±0", which avoids "+0" or "-0" from
        /// whole-number rounding. Example: 0.4 gives ±0, 0.6 gives +1 and -2.3 gives -2.
        /// </summary>
        private static string Signed(float value)
        {
            if (value >= 0.5f)
            {
                return $"<color=#2f7a35>+{value:0}</color>";
            }

            return value <= -0.5f ? $"<color=#a8402e>{value:0}</color>" : "±0";
        }

        /// <summary>
        /// y is local to the list area. The separator sits on the row's last pixel, and the icon at
        /// x 6 leaves the name to start at 40. Cells follow Columns from 6 + Columns[0] onwards.
        /// The reserve column reads the village's current winter reserve rather than the report, so
        /// it is the same on every tab.
        /// </summary>
        private void DrawRow(SeasonReport report, ResourceDef resource, float y, float rowsWidth)
        {
            Fill(new Rect(6f, y + RowHeight - 1f, rowsWidth - 12f, 1f), Line);
            var icon = _icons.Get(resource.Id);
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(6f, y + 3f, 22f, 22f), icon);
            }

            GUI.Label(new Rect(40f, y, Columns[0] - 34f, RowHeight), GameTexts.Name(resource.Id), _name);

            var gained = report.GainedOf(resource);
            var used = report.UsedOf(resource);
            var x = 6f + Columns[0];
            GUI.Label(new Rect(x, y, Columns[1], RowHeight),
                gained > 0.05f ? $"<color=#2f7a35>+{gained:0.#}</color>" : "–", _cell);
            x += Columns[1];
            GUI.Label(new Rect(x, y, Columns[2], RowHeight),
                used > 0.05f ? $"<color=#a8402e>-{used:0.#}</color>" : "–", _cell);
            x += Columns[2];
            GUI.Label(new Rect(x, y, Columns[3], RowHeight), Signed(gained - used), _cell);
            x += Columns[3];
            GUI.Label(new Rect(x, y, Columns[4], RowHeight),
                $"{report.StockStartOf(resource):0} » {report.StockEndOf(resource):0}", _cell);
            x += Columns[4];
            var reserve = _game.Village.WinterReserve(resource);
            GUI.Label(new Rect(x, y, Columns[5], RowHeight),
                reserve >= 0.5f ? $"<color=#3d6f9e>{reserve:0}</color>" : "–", _cell);
        }

        /// <summary>
        /// The panel turns green only when both food days and wood nights reach WinterDaysAhead.
        /// Values at or above half of float.MaxValue print the fixed texts, and other counts are
        /// capped at 999. Example: food 12.7 with 10 days needed prints "de quoi tenir 13 jours —
        /// c'est assez".
        /// </summary>
        private void DrawWinter(Village village, Rect rect)
        {
            var needed = village.WinterDaysAhead;
            var food = village.WinterFoodDays;
            var wood = village.WinterWoodNights;
            var foodOk = food >= needed;
            var woodOk = wood >= needed;
            Fill(rect, foodOk && woodOk ? Good : Bad);
            var when = village.IsWinter
                ? $"<b>L'hiver en cours</b> : encore {needed} jour{(needed > 1 ? "s" : "")}."
                : $"<b>L'hiver à venir</b> : dans {village.DaysUntilWinter} jour{(village.DaysUntilWinter > 1 ? "s" : "")}, pour {needed} jours.";
            var foodText = food >= float.MaxValue * 0.5f ? "la récolte d'hiver suffit"
                : $"de quoi tenir {Mathf.Min(food, 999f):0} jour{(food >= 2f ? "s" : "")} {(foodOk ? "— c'est assez" : "— pas assez")}";
            var woodText = wood >= float.MaxValue * 0.5f ? "personne à chauffer"
                : $"{Mathf.Min(wood, 999f):0} nuit{(wood >= 2f ? "s" : "")} de chauffage {(woodOk ? "— c'est assez" : "— pas assez")}";
            var foodReserved = 0f;
            var definitions = village.Definitions.FoodResources;
            for (var i = 0; i < definitions.Count; i++)
            {
                foodReserved += village.WinterReserve(definitions[i]);
            }

            var woodReserved = village.WinterReserve(village.Definitions.Resource("wood"));
            // Floored, so 0.999 shows as 99 % and never rounds up to a full winter.
            var ready = Mathf.FloorToInt(village.WinterReadiness * 100f);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 6f, rect.width - 20f, rect.height - 12f),
                $"{when}  Réserves : <b>{ready} %</b> de l'hiver couvert.\n"
                + $"<b>Nourriture</b> : {foodText} (récolte d'hiver comprise).   <b>Bois</b> : {woodText}.\n"
                + $"<b>Réserve hivernale</b> (mise de côté) : <color=#3d6f9e>{foodReserved:0}</color> nourriture, <color=#3d6f9e>{woodReserved:0}</color> bois, comptés dans les réserves.", _text);
        }

        /// <summary>
        /// Draws a white texture tinted by GUI.color, then restores the previous colour.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Runs once, inside OnGUI where GUI.skin is available. All text uses Ink except headers,
        /// which use Soft; the tab style keeps the button skin's text colour.
        /// </summary>
        private void CreateStyles()
        {
            if (_title != null)
            {
                return;
            }

            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _header = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _name = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _cell = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, richText = true };
            _text = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = true };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true };
            var inks = new[] { _title, _header, _name, _cell, _text, _small };
            for (var i = 0; i < inks.Length; i++)
            {
                inks[i].normal.textColor = Ink;
            }

            _header.normal.textColor = Soft;
            _tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
        }
    }
}
