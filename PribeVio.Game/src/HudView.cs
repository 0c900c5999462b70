/*
 * Draws the game's heads-up display over the 3D scene on each OnGUI pass: a top bar of chips for
 * materials, food, knowledge, winter readiness, villagers, jobs, moods, day and speed, plus the
 * panels these chips open, the journal with its warnings and alerts, and the corner buttons.
 * Initialize must run first; it stores the game and the icon factory and subscribes to simulation
 * events, notices and popup openings, and OnDestroy removes those handlers again. Update slides
 * the bar in, smooths the frame rate, and every half second recounts alerts, birth days and
 * shortages into reused buffers that the draw code then reads. Other views are linked through the
 * Set methods and are toggled from chip clicks. The public zone rectangles and FestivalHearts
 * report where things were drawn on the last frame.
 */
using System.Collections.Generic;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// The UI, in immediate mode (OnGUI), drawn over the 3D scene: the bar at the top with the stocks, the villagers
    /// and the time, the panels it opens, and the journal and menu buttons in the corner.
    /// </summary>
    public sealed class HudView : MonoBehaviour
    {
        /// <summary>
        /// Height of the top bar. Every chip inside it is sized from this value, usually as
        /// BarHeight minus a margin of 4 to 10 units, so changing it resizes every cell of the bar.
        /// </summary>
        public const float BarHeight = 64f;
        private const float JournalWidth = 360f;
        private const float PanelWidth = 330f;
        private const float MaterialsWidth = 128f;
        private const float FoodWidth = 70f;
        private const float TreeButtonWidth = 64f;
        private const float WinterButtonWidth = 64f;
        private const float KnowledgePanelWidth = 300f;
        /// <summary>
        /// Height of each alert box in the journal. It is also used as the left inset for the alert
        /// text and as extra width in the mourning banner.
        /// </summary>
        private const float AlertHeight = 32f;

        /// <summary>How often the alerts are counted: often enough, cheap enough.</summary>
        private const float AlertRefresh = 0.5f;
        private const float JournalIconSize = 58f;
        private const float SpeedButtonWidth = 40f;
        private const float SpeedButtonGap = 4f;

        /// <summary>
        /// One letter per square of DrawWeek, indexed by the day within the game's week (Day % 7).
        /// </summary>
        private static readonly string[] WeekLetters = { "L", "M", "M", "J", "V", "S", "D" };

        /// <summary>The unemployed, bored, homeless, hungry and unhappy villagers, then the buildings with nothing left to harvest.</summary>
        private static readonly string[] AlertNames = { "Sans emploi", "S'ennuient", "Sans logement", "Affamés", "Malheureux", "Plus rien à récolter" };
        /// <summary>
        /// Parallel to AlertNames: entry i is the icon key for alert i, looked up in the icon
        /// factory when the alerts are drawn.
        /// </summary>
        private static readonly string[] AlertIcons = { "mimo", "mimo", "hut_single", "berries", "mimo", "woodcutter" };
        /// <summary>
        /// The values must stay in the same order as AlertNames and AlertIcons. _alerts, the names
        /// and the icons are all indexed by (int)Alert, and DrawAlerts casts the index back to
        /// Alert when a box is tapped.
        /// </summary>
        private enum Alert { Unemployed, Bored, Homeless, Hungry, Unhappy, NothingToHarvest }

        /// <summary>The speeds of the game: pause, normal, fast.</summary>
        private static readonly float[] Speeds = { 0f, 1f, 3f };
        private static readonly Color SpeedChosen = new Color(1f, 0.82f, 0.4f);
        private static readonly Color SpeedChosenIcon = new Color(0.25f, 0.16f, 0.08f);
        private static readonly Color BirthHeart = new Color(1f, 0.55f, 0.75f);
        private static readonly Color HeartGold = new Color(1f, 0.82f, 0.35f);
        private static readonly Color NightButtonColor = new Color(0.45f, 0.55f, 1f);
        private static readonly Color GoodColor = new Color(0.45f, 0.85f, 0.5f);
        private static readonly Color BadColor = new Color(0.95f, 0.45f, 0.4f);

        /// <summary>The cream paint of the popups.</summary>
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color Warning = new Color(0.99f, 0.82f, 0.7f, 0.97f);
        private static readonly Color WarningEdge = new Color(0.78f, 0.38f, 0.28f, 1f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color AlertFill = new Color(1f, 0.97f, 0.9f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
        private static readonly Color KnowledgeSoft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color DayInk = new Color(0.5f, 0.32f, 0.12f);
        private static readonly Color WarningColor = new Color(1f, 0.65f, 0.25f);

        /// <summary>The festival hearts of the week, as drawn on the last frame.</summary>
        public List<Rect> FestivalHearts { get; } = new List<Rect>(2);

        /// <summary>The ring drawn in the knowledge detail.</summary>
        private readonly KnowledgeRing _knowledgeRing = new KnowledgeRing();

        /// <summary>The day and clock chip of the bar, with the speed buttons.</summary>
        public Rect TimeZone { get; private set; }

        /// <summary>The materials chip of the bar.</summary>
        public Rect ResourcesZone { get; private set; }
        /// <summary>
        /// Written each OnGUI by DrawFood. It stays Rect.zero until the bar has been drawn once.
        /// </summary>
        public Rect FoodZone => _foodRect;
        private Rect _foodRect;
        /// <summary>
        /// Set each frame by DrawKnowledge. It anchors the knowledge detail panel and serves as the
        /// mouse-hover test area for it.
        /// </summary>
        private Rect _knowledgeRect;
        private bool _knowledgeOpen;

        public Rect KnowledgeZone => _knowledgeRect;

        /// <summary>The villagers piece of the bar: counts, jobs and moods.</summary>
        public Rect MimoZone { get; private set; }

        /// <summary>The rectangle of the panel open under the bar, refreshed on each draw.</summary>
        public Rect OpenPanel { get; private set; }
        private GameBootstrap _game;
        private IconFactory _icons;
        private ProductionView _production;
        private ResearchView _research;
        private JobsView _jobsView;
        private WorkdayView _workday;
        private bool _mimoPanelOpen;
        private bool _journalOpen;
        /// <summary>
        /// Journal lines added while the journal was closed. Opening the journal resets it to 0.
        /// The badge shows at most "99".
        /// </summary>
        private int _unread;
        private Vector2 _journalScroll;
        /// <summary>
        /// Exponentially smoothed frames per second, updated in Update and printed under the bar.
        /// </summary>
        private float _fps;
        /// <summary>
        /// Unscaled time at which CountAlerts next runs, so alerts keep refreshing while the game
        /// is paused.
        /// </summary>
        private float _nextAlerts;
        /// <summary>
        /// Index in the building list where the next "nothing to harvest" search starts, so
        /// repeated taps visit each such building in turn.
        /// </summary>
        private int _alertCycle;
        /// <summary>
        /// Identity tokens handed to Popups. OnPopupOpened compares them by reference to decide
        /// which of this view's panels stay open.
        /// </summary>
        private static readonly object MimoWindow = new object();
        private static readonly object JournalWindow = new object();
        private static readonly object KnowledgeWindow = new object();
        private readonly DragScroll _journalDrag = new DragScroll();
        /// <summary>
        /// One count per Alert value, filled by CountAlerts and read by DrawAlerts. A zero count
        /// hides that alert's box.
        /// </summary>
        private readonly int[] _alerts = new int[AlertNames.Length];
        /// <summary>
        /// One flag per weekday, set when a child was born on that day of the current week.
        /// DrawWeek reads it to tint that day's festival heart pink.
        /// </summary>
        private readonly bool[] _birthDays = new bool[7];
        /// <summary>
        /// Filled by the village in CountAlerts. Each entry becomes a tappable warning in the
        /// journal, and any entry makes HasUrgent true.
        /// </summary>
        private readonly List<ResourceShortage> _shortages = new List<ResourceShortage>();
        /// <summary>
        /// Reused buffer for the village's job summaries. It is refilled on every bar draw to total
        /// the workers and slots.
        /// </summary>
        private readonly List<JobSummary> _jobLines = new List<JobSummary>();
        private readonly Rect[] _speedChoices = new Rect[Speeds.Length];
        private GUIStyle _title;
        private GUIStyle _small;
        private GUIStyle _fpsText;
        private GUIStyle _count;
        private GUIStyle _button;
        private GUIStyle _selectedButton;
        private GUIStyle _label;
        private GUIStyle _value;
        private GUIStyle _journalDay;
        private GUIStyle _journalText;
        private GUIStyle _journalTitle;
        private GUIStyle _journalButton;
        private GUIStyle _scrollbar;
        private GUIStyle _tiny;
        private GUIStyle _tinyLeft;
        private GUIStyle _alertText;
        private GUIStyle _alertCount;
        private GUIStyle _badge;
        private GUIStyle _mourningText;
        private GUIStyle _warningText;
        private GUIStyle _resourceCount;
        private GUIStyle _resourceCountSmall;
        private GUIStyle _knowledgeBubble;
        private Texture2D _bubbleTexture;
        private GUIStyle _bar;
        private GUIStyle _chipSelected;
        private GUIStyle _foodHeader;
        private GUIStyle _foodName;
        private GUIStyle _foodValue;
        private GUIStyle _knowledgeText;
        private GUIStyle _knowledgeSmall;
        /// <summary>
        /// Slide-in progress of the bar, from 0 to 1. Update advances it once the icons are ready,
        /// and OnGUI draws nothing while it is 0.
        /// </summary>
        private float _barShown;
        private const float BarSlideSeconds = 0.45f;
        /// <summary>
        /// Open state of the compact speed menu. _speedButton keeps the last drawn speed button
        /// rect, which positions the menu's choices.
        /// </summary>
        private bool _speedMenuOpen;
        private Rect _speedButton;

        /// <summary>The maximum speed the menu allows.</summary>
        public static float MaxSpeed => Speeds[Speeds.Length - 1];
        /// <summary>
        /// Cached winter readiness. DrawWinterReadiness resamples it at most once per second, and
        /// it colours the snowflake and gives the percentage.
        /// </summary>
        private float _readiness = 1f;
        private float _nextReadiness;

        /// <summary>The height of the chart under the villagers' counts.</summary>
        private const float PopulationChartHeight = 166f;
        /// <summary>
        /// Right-aligned copy of _small, created on first use in DrawPopulationChart.
        /// </summary>
        private GUIStyle _smallRight;

        /// <summary>Shown when every adult has a job: how to move a mimo to another job.</summary>
        private const string ChangeJobHint = "Pour changer un mimo de métier : touche son bâtiment, retire-le avec la croix, puis ajoute-le ailleurs avec « + ».";
        /// <summary>
        /// Reused text of the jobs held per building type, such as "Name 2 · Name 1". DrawMimoPanel
        /// rebuilds it on each draw.
        /// </summary>
        private readonly StringBuilder _jobs = new StringBuilder();
        private Vector2 _mimoScroll;
        private readonly DragScroll _mimoDrag = new DragScroll();

        /// <summary>The width of the villagers' moods strip in the bar.</summary>
        private const float MoodWidth = 176f;

        /// <summary>A narrower moods strip, without the percentages, when the bar lacks room.</summary>
        private const float CompactMoodWidth = 136f;
        /// <summary>
        /// Created lazily by DrawLowBattery, the first time a low battery must be shown.
        /// </summary>
        private GUIStyle _batteryText;
        /// <summary>
        /// Fractions of full charge, compared with SystemInfo.batteryLevel, which Unity reports
        /// from 0 to 1, or negative when the charge is unknown.
        /// </summary>
        private const float LowBattery = 0.2f;
        private const float VeryLowBattery = 0.1f;

        /// <summary>The slimmest form of the moods strip, when the top bar must give room: bars only.</summary>
        private const float BarsOnlyMoodWidth = 84f;

        /// <summary>
        /// Must be called before the first Update: CountAlerts runs on that first frame and reads
        /// _game. The three handlers added here are removed in OnDestroy.
        /// </summary>
        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            _game.EventRaised += OnEvent;
            _game.Notice += OnNotice;
            Popups.Opened += OnPopupOpened;
        }

        /// <summary>Another popup opens: the panels of this view that are not it close.</summary>
        private void OnPopupOpened(object window)
        {
            if (window != MimoWindow) _mimoPanelOpen = false;
            if (window != JournalWindow) _journalOpen = false;
            if (window != KnowledgeWindow) _knowledgeOpen = false;
            _speedMenuOpen = false;
        }

        /// <summary>
        /// Popups.Open is called so that other popups learn of the opening through Popups.Opened.
        /// The panel's own flag is then set.
        /// </summary>
        private void OpenMimoPanel()
        {
            Popups.Open(MimoWindow);
            _mimoPanelOpen = true;
        }

        /// <summary>
        /// Opening goes through Popups so that other panels close. Closing only clears the flag,
        /// without notifying Popups.
        /// </summary>
        public void ShowMimoPanel(bool open)
        {
            if (open)
            {
                OpenMimoPanel();
                return;
            }

            _mimoPanelOpen = false;
        }

        /// <summary>
        /// Does nothing if no production view is linked. Closing only affects the production view
        /// when it shows food, so an open materials view stays open.
        /// </summary>
        public void ShowFoodDetail(bool open)
        {
            if (_production == null) return;
            if (open)
            {
                _production.Open(true);
                return;
            }

            if (_production.IsOpen && _production.IsFood) _production.Close();
        }

        /// <summary>Whether the village has this resource now: a main resource, in stock, carried, or made by one of its buildings.</summary>
        public static bool IsAvailable(Village village, ResourceDef resource)
        {
            if (ReferenceEquals(resource, village.PrimaryResource) || ReferenceEquals(resource, village.SecondaryResource)
                || village.Stockpile.Get(resource) > 0f) return true;
            var evtador = village.Evtador;
            for (var i = 0; i < evtador.Count; i++)
                if (ReferenceEquals(evtador[i].CarriedResource, resource) && evtador[i].CarriedAmount > 0f) return true;
            var buildings = village.Buildings;
            for (var i = 0; i < buildings.Count; i++)
                if (village.Produces(buildings[i], resource)) return true;
            return false;
        }

        /// <summary>Whether the village has this resource, or could build something unlocked that makes it.</summary>
        public static bool IsProducible(Village village, ResourceDef resource)
        {
            if (IsAvailable(village, resource)) return true;
            var defs = village.Definitions.Buildings;
            for (var i = 0; i < defs.Count; i++)
                if (defs[i].IsPlayerBuildable && village.IsUnlockedByResearch(defs[i]) && village.Produces(defs[i], resource)) return true;
            return false;
        }

        /// <summary>
        /// Each linked view is optional. Every use checks it for null, so with a view missing its
        /// chip is neither highlighted nor clickable.
        /// </summary>
        public void SetProduction(ProductionView production) => _production = production;
        public void SetResearch(ResearchView research) => _research = research;
        public void SetJobs(JobsView jobs) => _jobsView = jobs;
        public void SetWorkday(WorkdayView workday) => _workday = workday;

        /// <summary>
        /// Handlers are removed only if Initialize ran, which is when _game is set. This includes
        /// the static Popups.Opened, which would otherwise keep calling this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (_game != null)
            {
                _game.EventRaised -= OnEvent;
                _game.Notice -= OnNotice;
                Popups.Opened -= OnPopupOpened;
            }
        }

        private void Update()
        {
            // The frame time is capped at 0.05 s, so a long frame cannot jump the slide. At steady
            // frames the bar goes from 0 to 1 in BarSlideSeconds (0.45 s).
            if (_icons != null && _icons.IsReady) _barShown = Mathf.Min(1f, _barShown + Mathf.Min(Time.unscaledDeltaTime, 0.05f) / BarSlideSeconds);
            // Blends 5% of the instantaneous rate into the average. For example, an average of 60
            // followed by a frame at 30 fps gives 58.5. A zero frame time is skipped to avoid
            // dividing by zero.
            if (Time.unscaledDeltaTime > 0f) _fps = Mathf.Lerp(_fps, 1f / Time.unscaledDeltaTime, 0.05f);
            // Recounts on unscaled time, so alerts stay current during a pause. The counts are at
            // most half a second old when drawn.
            if (Time.unscaledTime >= _nextAlerts)
            {
                _nextAlerts = Time.unscaledTime + AlertRefresh;
                CountAlerts();
            }
        }

        /// <summary>
        /// Counts, right from the simulation, who is unemployed, bored, homeless, hungry or unhappy,
        /// and which resources are missing: allocation-free, refreshed twice per second.
        /// </summary>
        private void CountAlerts()
        {
            // The loops below only increment the counts, so they are cleared first. One villager
            // may count in several alerts at once, for example both hungry and homeless.
            System.Array.Clear(_alerts, 0, _alerts.Length);
            var village = _game.Village;
            var evtador = village.Evtador;
            for (var i = 0; i < evtador.Count; i++)
            {
                var mimo = evtador[i];
                // Unemployed counts adults with no workplace. Bored instead relies on
                // Village.IsUnemployed together with a boredom of at least 0.3, so the two counts
                // can differ.
                if (mimo.IsAdult && mimo.Workplace == null) _alerts[(int)Alert.Unemployed]++;
                if (Village.IsUnemployed(mimo) && mimo.Boredom >= 0.3f)
                    _alerts[(int)Alert.Bored]++;
                if (mimo.Home == null) _alerts[(int)Alert.Homeless]++;
                // These thresholds (satiety under 0.3, happiness under 0.35) are the same ones
                // DrawMimoPanel uses for its hungry and unhappy rows.
                if (mimo.Satiety < 0.3f) _alerts[(int)Alert.Hungry]++;
                if (mimo.Happiness < 0.35f) _alerts[(int)Alert.Unhappy]++;
            }

            var buildings = village.Buildings;
            for (var i = 0; i < buildings.Count; i++)
                if (IsAlertBuilding(buildings[i], Alert.NothingToHarvest)) _alerts[(int)Alert.NothingToHarvest]++;

            System.Array.Clear(_birthDays, 0, _birthDays.Length);
            // Index of today within the week, from 0 to 6, the same indexing that DrawWeek and
            // WeekLetters use.
            var today = village.Clock.Day % 7;
            for (var i = 0; i < evtador.Count; i++)
            {
                var mimo = evtador[i];
                // Example: on weekday 5, a child aged 2 days was born on weekday 3. A child older
                // than today's index gives a negative value and is ignored, so only this week's
                // births mark a day.
                var birthWeekday = today - mimo.AgeDays;
                if (mimo.Stage == LifeStage.Child && birthWeekday >= 0 && birthWeekday < 7) _birthDays[birthWeekday] = true;
            }

            // The village fills the reused list. DrawAlerts turns each entry into a warning, and
            // HasUrgent only checks whether the list is empty.
            village.ResourceShortages(_shortages);
        }

        /// <summary>Does this building call for attention: built, and lacking resources to harvest.</summary>
        private static bool IsAlertBuilding(Building building, Alert alert)
        {
            // True only when the alert asked for is NothingToHarvest and the building is finished
            // and lacks resources. Any other alert always gives false.
            return !building.IsUnderConstruction && alert == Alert.NothingToHarvest && building.IsLackingResources;
        }

        private void OnEvent(SimulationEvent e)
        {
            // Births and knowledge changes never reach the journal. Every other event is described
            // in text and stamped with its own tick.
            if (e.Type == SimulationEventType.MimoBorn || e.Type == SimulationEventType.KnowledgeChanged) return;
            AddToJournal(e.Tick, GameTexts.Describe(e, _game.Village.Definitions, _game.Village.Settings));
            // Only the TutorialCompleted event goes on to add the life rules to the journal and show
            // them in a dialog with no choices. The dialog appears only if a DialogView sits on
            // the same GameObject.
            if (e.Type != SimulationEventType.TutorialCompleted) return;

            // The life rules are written to the journal as well as shown, so they can be read
            // again after the dialog closes.
            var rules = GameTexts.LifeRules(_game.Village);
            AddToJournal(e.Tick, rules);
            var dialog = GetComponent<DialogView>();
            if (dialog != null) dialog.Show("À toi de jouer !", rules, System.Array.Empty<DialogView.Choice>());
        }

        /// <summary>
        /// Notices have no tick of their own, so they are stamped with the clock's current tick.
        /// </summary>
        private void OnNotice(string text) => AddToJournal(_game.Village.Clock.Tick, text);

        /// <summary>
        /// Stores the line in the game's journal and writes it to GameLog. The unread count rises
        /// only while the journal is closed, so lines read as they arrive do not add to the badge.
        /// </summary>
        private void AddToJournal(long tick, string text)
        {
            _game.Journal.Add(tick, text);
            GameLog.Journal(tick, text);
            if (!_journalOpen) _unread++;
        }

        private void OnGUI()
        {
            // Nothing is drawn while a full-screen view is open. A lower GUI.depth draws on top of
            // OnGUI code with a higher depth.
            if (_game.IsFullScreenOpen) return;
            GUI.depth = -10;

            // Until the icons are ready, _barShown stays 0 and the whole HUD is hidden.
            if (_barShown <= 0f) return;
            var baseMatrix = UiBlocker.Matrix;
            // Cubic ease-out of the slide. For example, _barShown 0.5 gives eased 0.875, and the
            // bar is then shifted up by 0.125 × 84 = 10.5 units. At 1 the shift is zero.
            var eased = 1f - (1f - _barShown) * (1f - _barShown) * (1f - _barShown);
            // The slide is applied on top of UiBlocker's base matrix, so every bar element moves
            // together. The matrix is restored before the panels are drawn.
            GUI.matrix = baseMatrix * Matrix4x4.Translate(new Vector3(0f, -(1f - eased) * BarsOnlyMoodWidth, 0f));
            // Called on every frame, but the styles are built only once, and only here inside
            // OnGUI, where GUI.skin can be read.
            CreateStyles();
            var width = UiBlocker.Width;
            var height = UiBlocker.Height;

            var bar = new Rect(10f, 10f, width - 20f, BarHeight);
            UiBlocker.Register(bar);
            GUI.Box(bar, GUIContent.none, _bar);
            var village = _game.Village;
            var x = bar.x + 12f;
            var mourning = village.Mourning.IsActive;

            var compactBar = GameSettings.CompactTopBar;
            // The day chip sits left of the speed controls. With the bar's right edge at 1270,
            // full mode puts them at 1270 − 8 − 3 × 44 = 1130, and compact mode (one button) at
            // 1270 − 8 − 40 − 4 = 1218.
            var speedStart = compactBar ? bar.xMax - 8f - SpeedButtonWidth - SpeedButtonGap : bar.xMax - 8f - Speeds.Length * 44f;
            var hour = _game.SmoothHour;
            // The smooth hour is split into hours and minutes. For example, 13.75 gives "13h45".
            var clockText = $"{(int)hour:00}h{(int)(hour % 1f * 60f):00}";
            // The clock's day counts from zero, so it is shown plus one. In compact mode the time
            // is folded into the same label.
            var dayText = compactBar ? $"J {village.Clock.Day + 1} · {clockText}" : $"Jour {village.Clock.Day + 1}";
            var dayWidth = _title.CalcSize(new GUIContent(dayText)).x;
            // Full mode leaves 60 extra units for the separate clock label. Compact mode only adds
            // a small margin.
            var timeZoneWidth = compactBar ? dayWidth + 8f : dayWidth + 60f;
            var dayRight = speedStart - 16f;
            var dayLeft = dayRight - timeZoneWidth;
            var adults = village.AdultPopulation;
            var houses = village.HousingCapacity;
            var children = village.ChildPopulation;
            // Adults over housing capacity, with children appended only when there are some. For
            // example, 8 adults, 10 places and 3 children read "8/10 +3".
            var populationText = children > 0 ? $"{adults}/{houses} +{children}" : $"{adults}/{houses}";
            var populationWidth = _count.CalcSize(new GUIContent(populationText)).x;
            // Compact mode reserves the width of a sample count, so the chips to the right do not
            // shift as the digits change.
            if (compactBar) populationWidth = Mathf.Max(populationWidth, _count.CalcSize(new GUIContent("99/99 +9")).x);
            // 64 units go to the villager icon and the gap before the count, and the chip is never
            // narrower than 120.
            var mimoWidth = Mathf.Max(120f, 64f + populationWidth);
            village.JobSummaries(_jobLines);
            var working = 0;
            var jobSlots = 0;
            for (var i = 0; i < _jobLines.Count; i++)
            {
                working += _jobLines[i].Workers;
                jobSlots += _jobLines[i].Slots;
            }

            var jobsText = $"{working}/{jobSlots}";
            // 40 units go to the tools icon. Compact mode again reserves room for a sample
            // "99/99", so the jobs chip keeps a steady width.
            var jobsWidth = SpeedButtonWidth + Mathf.Max(_count.CalcSize(new GUIContent(jobsText)).x, compactBar ? _count.CalcSize(new GUIContent("99/99")).x : 0f);
            var productionOpen = _production != null && _production.IsOpen;
            // The combined width of the four left chips and their gaps: 128 + 4 + 70 + 8 + 64 + 4
            // + 64 + 12 = 354.
            const float firstPieceWidth = MaterialsWidth + 4f + FoodWidth + 8f + TreeButtonWidth + 4f + WinterButtonWidth + 12f;

            // Room left over if the mood strip were drawn at full width. The villagers group must
            // fit between the left chips and a 28-unit gap before the day chip.
            var remainingMood = dayLeft - 28f - (mimoWidth + 8f + jobsWidth + 8f + MoodWidth) - x - firstPieceWidth;
            // Example: with remainingMood at −30, −30 + 40 is still at least 0, so the compact
            // width of 136 is used. At −50 the strip drops to the bars-only width of 84.
            var moodWidth = remainingMood >= 0f ? MoodWidth : remainingMood + SpeedButtonWidth >= 0f ? CompactMoodWidth : BarsOnlyMoodWidth;

            // The left chips are laid out in order: materials, food, knowledge, winter. x advances
            // past each chip and its gap, and x is then where the villagers group may start at the
            // earliest.
            var materialsCell = new Rect(x, bar.y + 2f, MaterialsWidth, BarHeight - 4f);
            DrawMaterials(materialsCell, productionOpen && !_production.IsFood);
            ResourcesZone = materialsCell;
            x += MaterialsWidth + 4f;
            _foodRect = DrawFood(new Rect(x, bar.y + 2f, FoodWidth, BarHeight - 4f), productionOpen && _production.IsFood);
            x += FoodWidth + 8f;
            _knowledgeRect = DrawKnowledge(new Rect(x, bar.y + 2f, TreeButtonWidth, BarHeight - 4f));
            x += TreeButtonWidth + 4f;
            DrawWinterReadiness(new Rect(x, bar.y + 2f, WinterButtonWidth, BarHeight - 4f));
            x += WinterButtonWidth + 12f;

            // The villagers group is pushed right against the day chip. It never moves left of the
            // end of the left chips, even if it then overlaps the day chip.
            var villagersX = Mathf.Max(x, dayLeft - 28f - (mimoWidth + 8f + jobsWidth + 8f + moodWidth));
            var mimoCell = new Rect(villagersX, bar.y + 4f, mimoWidth, BarHeight - 8f);
            // An invisible button covers the chip. It shows the selected frame while the panel is
            // open and toggles the villagers panel on click.
            if (GUI.Button(mimoCell, GUIContent.none, _mimoPanelOpen ? _chipSelected : GUIStyle.none))
            {
                if (_mimoPanelOpen) _mimoPanelOpen = false;
                else OpenMimoPanel();
            }

            var mimoIcon = _icons.Get("evtador") ?? _icons.Get("mimo");
            if (mimoIcon != null)
                GUI.DrawTexture(new Rect(mimoCell.x + 4f, mimoCell.y + 1f, 54f, BarHeight - 10f), mimoIcon);
            var countColor = _count.normal.textColor;
            // _count is shared by several labels, so its colour is saved, turned red when adults
            // outnumber housing places, and restored straight after drawing.
            if (adults > houses) SetTextColor(_count, BadColor);
            GUI.Label(new Rect(mimoCell.x + 60f, mimoCell.y + 10f, populationWidth + 4f, BarHeight - 28f), populationText, _count);
            SetTextColor(_count, countColor);
            var jobsCell = new Rect(mimoCell.xMax + 8f, bar.y + 4f, jobsWidth, BarHeight - 8f);
            var jobsOpen = _jobsView != null && _jobsView.IsOpen;
            // The click only acts if a jobs view is linked. It closes the villagers panel before
            // toggling the jobs view.
            if (GUI.Button(jobsCell, GUIContent.none, jobsOpen ? _chipSelected : GUIStyle.none) && _jobsView != null)
            {
                _mimoPanelOpen = false;
                if (jobsOpen) _jobsView.Close();
                else _jobsView.Open();
            }

            var jobsIcon = _icons.Get("savoir-faire-outils") ?? _icons.Get("mimo");
            if (jobsIcon != null)
                GUI.DrawTexture(new Rect(jobsCell.x + 2f, jobsCell.y + 10f, 34f, 34f), jobsIcon);
            var jobsCountColor = _count.normal.textColor;
            // The jobs count is orange only when there are both free places and unemployed evtador,
            // so that someone could fill them.
            if (working < jobSlots && village.UnemployedCount > 0) SetTextColor(_count, WarningColor);
            GUI.Label(new Rect(jobsCell.x + 38f, jobsCell.y + 10f, jobsWidth - 36f, BarHeight - 28f), jobsText, _count);
            SetTextColor(_count, jobsCountColor);

            // A width below MoodWidth hides the percentages. A width at the bars-only size also
            // hides the names.
            DrawMoodGauges(new Rect(jobsCell.xMax + 8f, bar.y + 5f, moodWidth, BarHeight - 10f), moodWidth < MoodWidth, moodWidth <= BarsOnlyMoodWidth);
            // Covers the villagers, jobs and moods chips together, so other code can test a point
            // against the whole group.
            MimoZone = new Rect(mimoCell.x, bar.y + 2f, mimoWidth + 8f + jobsWidth + 8f + moodWidth, BarHeight - 4f);

            // The frame rate label is hidden while the speed menu is open. Clicking it toggles
            // PerfProbe.
            if (!_speedMenuOpen && GUI.Button(new Rect(bar.xMax - 120f, bar.yMax + 1f, 116f, 16f), $"{_fps:0} img/s", _fpsText))
                PerfProbe.Toggle();
            DrawLowBattery(bar);

            // The selected frame is drawn when the workday view is open. The whole chip, not only
            // its text, toggles that view.
            var timeZone = new Rect(dayLeft - 4f, bar.y + 2f, timeZoneWidth + 8f, BarHeight - 4f);
            if (_workday != null && _workday.IsOpen) GUI.Box(timeZone, GUIContent.none, _chipSelected);
            GUI.Label(new Rect(dayLeft, bar.y + 19f, dayWidth + 4f, 26f), dayText, _title);
            if (!compactBar) GUI.Label(new Rect(dayLeft + dayWidth + 6f, bar.y + 23f, 50f, 22f), clockText, _small);
            if (_workday != null && GUI.Button(timeZone, GUIContent.none, GUIStyle.none))
            {
                _mimoPanelOpen = false;
                _workday.Toggle();
            }

            // Spans from just left of the day text to the bar's right end, so it includes the
            // speed buttons.
            TimeZone = new Rect(dayLeft - 6f, bar.y + 2f, bar.xMax - dayLeft, BarHeight - 4f);
            // Compact mode draws a single speed button that opens a menu. In full mode the menu
            // cannot exist, so its flag is cleared.
            if (compactBar) DrawSpeedButton(new Rect(speedStart, bar.y + 14f, SpeedButtonWidth, BarHeight - 28f));
            else _speedMenuOpen = false;
            for (var i = 0; i < Speeds.Length && !compactBar; i++)
            {
                var chosen = Mathf.Approximately(_game.Speed, Speeds[i]);
                // During the first mourning, any speed above normal is greyed out and cannot be
                // clicked. Pause and normal speed stay allowed.
                var allowed = !_game.IsFirstMourning || !(Speeds[i] > 1f);
                // Disabling the GUI blocks the click, and the GUI is enabled again before the icon
                // is drawn, so the greyed look comes only from the tint below.
                GUI.enabled = allowed;
                var buttonRect = new Rect(speedStart + i * 44f, bar.y + 14f, SpeedButtonWidth, BarHeight - 28f);
                if (GUI.Button(buttonRect, GUIContent.none, GUIStyle.none)) _game.Speed = Speeds[i];
                GUI.enabled = true;
                var previous = GUI.color;
                if (chosen)
                {
                    // The chosen speed gets a filled background and a 3-unit underline beneath the
                    // button.
                    FillRect(new Rect(buttonRect.x + 1f, buttonRect.y, buttonRect.width - 2f, buttonRect.height), SpeedChosen);
                    FillRect(new Rect(buttonRect.x + 6f, buttonRect.yMax + 2f, buttonRect.width - 12f, 3f), SpeedChosen);
                }
                // Disallowed speeds are faint white, the chosen one uses the dark icon colour, and
                // the others are pale cream.
                GUI.color = !allowed ? new Color(1f, 1f, 1f, 0.25f) : chosen ? SpeedChosenIcon : new Color(1f, 0.95f, 0.85f, 0.55f);
                GUI.DrawTexture(new Rect(buttonRect.center.x - 14f, buttonRect.center.y - 14f, 28f, 28f), UiTextures.Speed(i));
                GUI.color = previous;
            }

            // The slide translation is removed here, so the panels, banners and corner below stay
            // in place while the bar moves.
            GUI.matrix = baseMatrix;
            OpenPanel = Rect.zero;
            // The panel starts under the villagers chip but is clamped to the screen.
            // DrawMimoPanel clamps again for its double width.
            if (_mimoPanelOpen) DrawMimoPanel(Mathf.Min(mimoCell.x, width - PanelWidth - 10f), bar.yMax + 6f, height);
            if (mourning) DrawMourning(width, bar.yMax + 8f, village.Mourning);
            // The skip-night button is shown only when no mourning, production view, villagers
            // panel or building placement is in the way, and on low layouts only if the build tool
            // is closed.
            if (!mourning && !productionOpen && !_mimoPanelOpen && !BuildController.IsPlacing
                && (!UiBlocker.IsLow || !BuildController.IsToolOpen) && (_game.CanSkipNight || _game.IsSkippingNight))
                DrawSkipNight(width, height - BuildController.ReservedHeight - 54f);
            DrawCorner(BottomBar.Right(width, height));
            if (_journalOpen) DrawJournal(width, bar.yMax + 20f, height - BuildController.ReservedHeight - 8f);
            // Hovering the knowledge chip shows the detail panel on desktop only, and only when no
            // other panel of this view is open.
            var hover = !Application.isMobilePlatform && _knowledgeRect.Contains(Event.current.mousePosition);
            if (_knowledgeOpen || (hover && !_mimoPanelOpen && !_journalOpen && !productionOpen))
                DrawKnowledgeDetail(_knowledgeRect, width);
        }

        /// <summary>One choice of the menu, under the button.</summary>
        private Rect SpeedChoice(int i) => new Rect(_speedButton.x - 4f, _speedButton.yMax + 12f + i * 46f, _speedButton.width + 8f, SpeedButtonWidth);
        /// <summary>
        /// A rectangle around all the speed choices with 6 units of padding. Example: with the
        /// button's foot at y 60, choices sit at y 72, 118 and 164, each 40 tall, so the panel runs
        /// from 66 to 210.
        /// </summary>
        private Rect SpeedMenuPanel()
        {
            var first = SpeedChoice(0);
            var last = SpeedChoice(Speeds.Length - 1);
            return new Rect(first.x - 6f, first.y - 6f, first.width + 12f, last.yMax - first.y + 12f);
        }

        /// <summary>Whether the speed menu is open; its choices are drawn last, over the panels of the open views.</summary>
        public bool IsSpeedMenuOpen => _speedMenuOpen && GameSettings.CompactTopBar && _barShown >= 1f;
        /// <summary>
        /// Meant to be called after the other views have drawn, so the menu appears over them.
        /// Input is read before drawing, so a choice made this frame closes the menu before it
        /// would be drawn again.
        /// </summary>
        public void DrawSpeedMenuLayer()
        {
            CreateStyles();
            HandleSpeedMenuInput();
            if (_speedMenuOpen) DrawSpeedMenu();
        }

        /// <summary>
        /// A click on the menu is read before the buttons below it: an allowed choice applies and closes the menu, a click elsewhere closes it.
        /// </summary>
        private void HandleSpeedMenuInput()
        {
            var current = Event.current;
            // Only mouse-down events are handled. Everything else passes through untouched.
            if (!_speedMenuOpen || current.type != EventType.MouseDown) return;

            for (var i = 0; i < Speeds.Length; i++)
            {
                if (SpeedChoice(i).Contains(current.mousePosition))
                {
                    // A disallowed speed still consumes the click but leaves the menu open, so
                    // nothing beneath it reacts.
                    if (!_game.IsFirstMourning || !(Speeds[i] > 1f))
                    {
                        _game.Speed = Speeds[i];
                        _speedMenuOpen = false;
                    }
                    current.Use();
                    return;
                }
            }

            // Clicks in the gaps between choices are consumed too, so they cannot reach the panels
            // beneath.
            if (SpeedMenuPanel().Contains(current.mousePosition))
            {
                current.Use();
                return;
            }

            // A click on the speed button itself is left to the button, whose toggle closes the
            // menu. Closing it here as well would let the toggle reopen it.
            if (!_speedButton.Contains(current.mousePosition)) _speedMenuOpen = false;
        }

        /// <summary>
        /// Index of the current speed in Speeds. A speed not in the list falls back to 1, so the
        /// normal-speed icon is shown.
        /// </summary>
        private int ActiveSpeed()
        {
            for (var i = 0; i < Speeds.Length; i++)
                if (Mathf.Approximately(_game.Speed, Speeds[i])) return i;
            return 1;
        }

        private void DrawSpeedButton(Rect button)
        {
            // Stored so that SpeedChoice and SpeedMenuPanel can place the menu under the button
            // drawn this frame.
            _speedButton = button;
            if (GUI.Button(button, GUIContent.none, GUIStyle.none)) _speedMenuOpen = !_speedMenuOpen;
            FillRect(new Rect(button.x + 1f, button.y, button.width - 2f, button.height), SpeedChosen);
            var previous = GUI.color;
            GUI.color = SpeedChosen;
            // The arrow's direction follows the menu state, and its tint matches the button.
            GUI.DrawTexture(new Rect(button.center.x - 6f, button.yMax + 1f, 12f, 8f), UiTextures.Arrow(_speedMenuOpen));
            GUI.color = SpeedChosenIcon;
            GUI.DrawTexture(new Rect(button.center.x - 14f, button.center.y - 14f, 28f, 28f), UiTextures.Speed(ActiveSpeed()));
            GUI.color = previous;
        }

        private void DrawSpeedMenu()
        {
            var panel = SpeedMenuPanel();
            UiBlocker.Register(panel);
            GUI.Box(panel, GUIContent.none, _bar);
            var chosen = ActiveSpeed();
            var previous = GUI.color;
            for (var i = 0; i < Speeds.Length; i++)
            {
                var rect = SpeedChoice(i);
                var allowed = !_game.IsFirstMourning || !(Speeds[i] > 1f);
                if (i == chosen) FillRect(rect, SpeedChosen);
                GUI.color = !allowed ? new Color(1f, 1f, 1f, 0.25f) : i == chosen ? SpeedChosenIcon : new Color(1f, 0.95f, 0.85f, 0.85f);
                GUI.DrawTexture(new Rect(rect.center.x - 14f, rect.center.y - 14f, 28f, 28f), UiTextures.Speed(i));
            }

            GUI.color = previous;
        }

        /// <summary>The week is drawn under the season chip, by its own caller: it no longer has room on its line.</summary>
        public void DrawWeekBelowSeason(Rect zone)
        {
            // _tiny is created in the first OnGUI. Before that, or before Initialize, nothing is
            // drawn.
            if (_tiny == null || _game == null) return;
            // Seven 15-unit squares, 18 units apart, with no gap after the last: 7 × 18 − 3 = 123
            // units, centred in the zone.
            var weekWidth = 7 * 18f - 3f;
            var weekX = zone.center.x - weekWidth * 0.5f;
            DrawWeek(weekX, zone.y + 2f, _game.Village.Clock.Day % 7, _game.SmoothHour);
            if (_workday != null && GUI.Button(zone, GUIContent.none, GUIStyle.none))
            {
                _mimoPanelOpen = false;
                _workday.Toggle();
            }
        }

        /// <summary>The wood and stone chip: opens the production of materials.</summary>
        private void DrawMaterials(Rect cell, bool selected)
        {
            var village = _game.Village;
            // The selected frame is inset 4 units at top and bottom. The click toggles the
            // materials production, which opens with the food flag false.
            if (selected) GUI.Box(new Rect(cell.x, cell.y + 4f, cell.width, cell.height - 8f), GUIContent.none, _chipSelected);
            if (_production != null && GUI.Button(cell, GUIContent.none, GUIStyle.none))
            {
                if (selected) _production.Close();
                else _production.Open(false);
            }

            // The chip is split in two halves, wood on the left and stone on the right.
            var cellWidth = cell.width * 0.5f;
            DrawCount(new Rect(cell.x, cell.y, cellWidth, cell.height), village.Definitions.Resource("wood"), village);
            DrawCount(new Rect(cell.x + cellWidth, cell.y, cellWidth, cell.height), village.Definitions.Resource("stone"), village);
        }

        private void DrawCount(Rect cell, ResourceDef resource, Village village)
        {
            var icon = _icons.Get(resource.Id);
            if (icon != null) GUI.DrawTexture(new Rect(cell.x + (cell.width - 36f) * 0.5f, cell.y + 1f, 36f, 36f), icon);
            var label = new Rect(cell.x, cell.y + 36f, cell.width, BarHeight - 40f);
            // When the production view's balance mode is on, a per-day balance replaces the stock
            // count for every resource chip.
            if (ProductionView.ShowBalance)
            {
                DrawBalance(label, village.FamilyBalancePerDay(resource, 7));
                return;
            }

            GUI.Label(label, $"{village.Stockpile.Get(resource):0}", _resourceCount);
        }

        /// <summary>A gain in green, a loss in red, for a balance of resource per day rather than a stock.</summary>
        private void DrawBalance(Rect label, float balance)
        {
            var color = _resourceCount.normal.textColor;
            // The text is rounded to whole numbers, so values between −0.5 and 0.5 read "±0/j".
            // For example, 2.6 gives "+3/j" in green and −1.2 gives "-1/j" in red.
            var text = balance >= 0.5f ? $"+{balance:0}/j" : balance <= -0.5f ? $"{balance:0}/j" : "±0/j";
            if (balance >= 0.5f) SetTextColor(_resourceCount, GoodColor);
            else if (balance <= -0.5f) SetTextColor(_resourceCount, BadColor);
            GUI.Label(label, text, _resourceCount);
            SetTextColor(_resourceCount, color);
        }

        private void DrawWinterReadiness(Rect zone)
        {
            var village = _game.Village;
            // Asks the village at most once per second and draws the cached value in between.
            if (Time.unscaledTime >= _nextReadiness)
            {
                _nextReadiness = Time.unscaledTime + 1f;
                _readiness = village.WinterReadiness;
            }

            var seasons = _game.Seasons;
            var cell = new Rect(zone.x, zone.y + 2f, zone.width, zone.height - 4f);
            if (seasons != null && seasons.IsOpen) GUI.Box(cell, GUIContent.none, _chipSelected);
            if (seasons != null && GUI.Button(cell, GUIContent.none, GUIStyle.none))
            {
                _mimoPanelOpen = false;
                if (seasons.IsOpen) seasons.Close();
                else seasons.Open();
            }

            // Readiness blends the colour from the loss red toward the gain green, for both the
            // icon and its label.
            var color = Color.Lerp(BadColor, GoodColor, _readiness);
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(cell.center.x - 18f, cell.y - 1f, 36f, 36f), UiTextures.Snowflake);
            GUI.color = previous;
            var labelColor = _resourceCount.normal.textColor;
            SetTextColor(_resourceCount, color);
            // The percentage is floored, so 0.999 shows "99 %".
            GUI.Label(new Rect(zone.x, zone.y + 36f, zone.width, BarHeight - 40f), $"{Mathf.FloorToInt(_readiness * 100f)} %", _resourceCount);
            SetTextColor(_resourceCount, labelColor);
        }

        /// <summary>
        /// The berry chip: the total of all food, or its balance per day, and it opens the food production.
        /// </summary>
        private Rect DrawFood(Rect cell, bool selected)
        {
            // Returns the cell, which OnGUI stores as FoodZone.
            var village = _game.Village;
            var foodResources = village.Definitions.FoodResources;
            if (selected) GUI.Box(new Rect(cell.x, cell.y + 4f, cell.width, cell.height - 8f), GUIContent.none, _chipSelected);
            if (_production != null && GUI.Button(cell, GUIContent.none, GUIStyle.none))
            {
                if (selected) _production.Close();
                else _production.Open(true);
            }

            var total = 0f;
            // The food total sums every food resource in stock. It does not count what evtador
            // carry.
            for (var i = 0; i < foodResources.Count; i++) total += village.Stockpile.Get(foodResources[i]);
            var icon = _icons.Get("berries");
            if (icon != null) GUI.DrawTexture(new Rect(cell.x + (cell.width - 36f) * 0.5f, cell.y + 1f, 36f, 36f), icon);
            // The label is 6 units wider on each side than the chip, so a longer balance such as
            // "+12/j" still fits.
            var label = new Rect(cell.x - 6f, cell.y + 36f, cell.width + 12f, BarHeight - 40f);
            if (ProductionView.ShowBalance) DrawBalance(label, village.FoodBalancePerDay(7));
            else GUI.Label(label, $"{total:0}", _resourceCount);
            return cell;
        }

        /// <summary>
        /// The knowledge chip: the points gathered and the progress of the current research; it opens the research tree.
        /// </summary>
        private Rect DrawKnowledge(Rect zone)
        {
            var village = _game.Village;
            var cell = new Rect(zone.x, zone.y + 2f, zone.width, zone.height - 4f);
            // The selected frame follows whether the research tree is open. A click toggles it and
            // also closes the knowledge detail.
            if (_research != null && _research.IsOpen) GUI.Box(cell, GUIContent.none, _chipSelected);
            if (_research != null && GUI.Button(cell, GUIContent.none, GUIStyle.none))
            {
                _knowledgeOpen = false;
                _research.Toggle();
            }

            var icon = _icons.Get("arbre-savoir");
            if (icon != null) GUI.DrawTexture(new Rect(cell.center.x - 24f, cell.y + 4f, 48f, 48f), icon);
            if (village.CurrentResearch != null)
            {
                // The bar of the current research, along the foot of the chip.
                var track = new Rect(cell.x + 8f, cell.yMax - 7f, cell.width - 16f, 5f);
                FillRect(track, new Color(1f, 1f, 1f, 0.25f));
                // The gold fill is the track width times the research progress.
                FillRect(new Rect(track.x, track.y, track.width * village.ResearchProgress, track.height), HeartGold);
            }

            var label = $"{Mathf.FloorToInt(village.Knowledge)}";
            // The points bubble is at least 24 wide, otherwise the text width plus 10. It sits
            // over the chip's top-right corner, overhanging it by 6 units.
            var size = Mathf.Max(24f, _knowledgeBubble.CalcSize(new GUIContent(label)).x + 10f);
            var bubble = new Rect(cell.xMax - size + 6f, cell.y - 2f, size, 22f);
            GUI.DrawTexture(bubble, _bubbleTexture);
            GUI.Label(bubble, label, _knowledgeBubble);
            return cell;
        }

        /// <summary>
        /// The detail of the knowledge: the points, the ring, the gains, and the current research with its remaining time.
        /// </summary>
        private void DrawKnowledgeDetail(Rect anchor, float screenWidth)
        {
            var village = _game.Village;
            var current = village.CurrentResearch;
            var suggested = village.SuggestedResearch;
            // Three cases: a research under way with its time left, a suggested research with its
            // cost, or neither.
            var status = current != null
                ? $"<b>En cours</b> : {GameTexts.ResearchName(current)}, encore {GameTexts.Duration(village.ResearchTicksLeft)}."
                : suggested != null
                    ? $"Aucune recherche en cours. Conseil : <b>{GameTexts.ResearchName(suggested)}</b> ({village.ResearchKnowledgeCost(suggested):0} points de savoir)."
                    : "Aucune recherche en cours.";
            const string explanation = "Les lucioles du savoir, autour de l'Arbre de vie, le rassemblent au fil du temps, que tu joues ou non. Utilise-les pour lancer des recherches : elles font avancer les connaissances des evtador et passer le village d'un âge à l'autre.";
            const float textWidth = KnowledgePanelWidth - 24f;
            var textHeight = _knowledgeText.CalcHeight(new GUIContent(status), textWidth);
            var explanationHeight = _knowledgeSmall.CalcHeight(new GUIContent(explanation), textWidth);
            // The height is summed before drawing from the same steps the rows below take, so the
            // background fits them. A change to a row height must be made in both places.
            var panelHeight = 30f + 80f + 24f + explanationHeight + 6f + textHeight + (current != null ? 12f : 0f) + 8f + (_research != null ? 42f : 0f) + 6f;
            // Aligned with the chip, but pushed left so the 300-wide panel stays 10 units inside
            // the screen.
            var left = Mathf.Min(anchor.x, screenWidth - KnowledgePanelWidth - 10f);
            var panel = new Rect(left, anchor.yMax + 12f, KnowledgePanelWidth, panelHeight);
            UiBlocker.Register(panel);
            // Reported as the open panel for this frame, even when the detail shows only because
            // of a hover.
            OpenPanel = panel;
            FillRect(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            FillRect(panel, Sand);
            var row = panel.y + 4f;
            GUI.Label(new Rect(panel.x + 12f, row, textWidth, 26f), $"Savoir : {Mathf.FloorToInt(village.Knowledge)} points", _journalTitle);
            row += 30f;
            _knowledgeRing.Draw(new Rect(panel.x + 12f, row, textWidth, 76f), village, _icons.Get("savoir"), Ink, KnowledgeSoft);
            row += 80f;
            GUI.Label(new Rect(panel.x + 12f, row, textWidth, 22f), $"<b>+{Mathf.RoundToInt(village.KnowledgeYesterday)}</b> hier · +{Mathf.RoundToInt(village.KnowledgeToday)} aujourd'hui", _knowledgeText);
            row += 24f;
            GUI.Label(new Rect(panel.x + 12f, row, textWidth, explanationHeight), explanation, _knowledgeSmall);
            row += explanationHeight + 6f;
            GUI.Label(new Rect(panel.x + 12f, row, textWidth, textHeight), status, _knowledgeText);
            row += textHeight;
            if (current != null)
            {
                var track = new Rect(panel.x + 12f, row + 4f, textWidth, 6f);
                FillRect(track, new Color(0.42f, 0.33f, 0.22f, 0.25f));
                FillRect(new Rect(track.x, track.y, track.width * village.ResearchProgress, track.height), new Color(0.9f, 0.62f, 0.15f));
                row += 12f;
            }

            row += 8f;
            if (_research != null && GUI.Button(new Rect(panel.x + 12f, row, textWidth, 34f), "L'arbre du savoir", _journalButton))
            {
                _knowledgeOpen = false;
                _research.Open(null);
            }
        }

        /// <summary>
        /// The button that skips the night, offered when the game allows it, and greyed while the night is being skipped.
        /// </summary>
        private void DrawSkipNight(float width, float y)
        {
            // A 230-wide button centred horizontally. The caller places it above the space
            // reserved for the build tools.
            var rect = new Rect((width - 230f) * 0.5f, y, 230f, 44f);
            UiBlocker.Register(rect);
            var previous = GUI.backgroundColor;
            GUI.backgroundColor = NightButtonColor;
            // While the night is being skipped the button stays on screen, disabled, with the
            // waiting text.
            GUI.enabled = !_game.IsSkippingNight;
            if (GUI.Button(rect, _game.IsSkippingNight ? "Le jour se lève…" : ">>  Passer la nuit", _button)) _game.SkipNight();
            GUI.enabled = true;
            GUI.backgroundColor = previous;
        }

        private void DrawMourning(float width, float y, Mourning mourning)
        {
            // The text depends on the phase: villagers returning home, more than one deceased, or
            // a single name.
            var text = mourning.IsReturningHome(_game.Village.Clock.Tick) ? "Chacun rentre chez soi ôter son chapeau noir"
                : mourning.Count > 1 ? $"Cérémonie en cours pour {mourning.Name} et {mourning.Count - 1} autre(s), qui ont rejoint l'Arbre de vie"
                : "Cérémonie en cours pour " + mourning.Name + ", qui a rejoint l'Arbre de vie";
            // The "Aller voir" button is offered only outside the first mourning and when a camera
            // rig exists. It widens the banner by 104 units.
            var onTree = !_game.IsFirstMourning && _game.CameraRig != null;
            var textWidth = _mourningText.CalcSize(new GUIContent(text)).x;
            var panelWidth = textWidth + AlertHeight + (onTree ? 104f : 0f);
            var panel = new Rect((width - panelWidth) * 0.5f, y, panelWidth, 34f);
            UiBlocker.Register(panel);
            FillRect(panel, new Color(0.1f, 0.1f, 0.12f, 0.88f));
            GUI.Label(new Rect(panel.x, panel.y, textWidth + AlertHeight, panel.height), text, _mourningText);
            if (onTree && GUI.Button(new Rect(panel.xMax - 96f - 6f, panel.y + 4f, 96f, panel.height - 8f), "Aller voir", _button))
            {
                var rig = _game.CameraRig;
                // Moves the camera to the centre of the village footprint and keeps the current
                // yaw.
                rig.Restore(WorldSpace.FlatFootprintCenter(_game.Village.Center, 0f), rig.Yaw, 14f);
            }
        }

        /// <summary>
        /// The seven days of the week: a square per day, gold when past, green today, faint ahead. A festival day is a heart
        /// that fills up over the day, pink when a child was born on it.
        /// </summary>
        private void DrawWeek(float x, float y, int today, float hour)
        {
            var previous = GUI.color;
            // Cleared here, so only the hearts drawn by this call are reported.
            FestivalHearts.Clear();
            for (var i = 0; i < 7; i++)
            {
                var square = new Rect(x + i * 18f, y, 15f, 15f);
                if (_game.Village.Settings.IsFestivalDay(i))
                {
                    FestivalHearts.Add(new Rect(square.x - 2f, square.y - 2f, 19f, 19f));
                    // A pink heart needs a birth flag on a day that has already come this week. A
                    // future day's flag is ignored.
                    var birth = i <= today && _birthDays[i];
                    var heart = new Rect(square.x - 2f, square.y - 2f, 19f, 19f);
                    // Today's heart fills with the hour over 19 hours. For example, 9.5 h gives
                    // half a heart. Past festival days are full and coming ones empty.
                    var fill = today == i ? Mathf.Clamp01(hour / 19f) : today > i ? 1f : 0f;
                    if (fill > 0f)
                    {
                        GUI.color = birth ? BirthHeart : HeartGold;
                        // Only the lower fraction of the heart texture is drawn, so the heart
                        // fills from the bottom.
                        GUI.DrawTextureWithTexCoords(new Rect(heart.x, heart.yMax - heart.height * fill, heart.width, heart.height * fill), UiTextures.Heart(true), new Rect(0f, 0f, 1f, fill));
                    }

                    GUI.color = HeartGold;
                    // The gold outline is drawn over the fill on every festival day.
                    GUI.DrawTexture(heart, UiTextures.Heart(false));
                }
                else
                {
                    // Past days are gold, today is green and coming days are faint white.
                    GUI.color = i < today ? new Color(0.9f, 0.74f, 0.38f) : i == today ? new Color(0.55f, 1f, 0.6f) : new Color(1f, 1f, 1f, 0.22f);
                    GUI.DrawTexture(square, Texture2D.whiteTexture);
                }

                // Today's letter is full white and the others are dimmed to 60%.
                GUI.color = i == today ? Color.white : new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(square.x - 2f, y + 15f, 19f, 16f), WeekLetters[i], _tiny);
            }

            GUI.color = previous;
        }

        /// <summary>The warnings first, then the alert counts in two columns; returns where they end.</summary>
        private float DrawAlerts(float x, float y, float width)
        {
            // A negative level means the charge is unknown and is skipped. The warning appears
            // only while discharging at 20% or less, with a stronger text at 10% or less.
            var battery = SystemInfo.batteryLevel;
            if (battery >= 0f && battery <= LowBattery && SystemInfo.batteryStatus == BatteryStatus.Discharging)
            {
                y = DrawWarning(x, width, y, battery <= VeryLowBattery
                    ? "Batterie presque vide (" + Percent(battery) + ") : branche l'appareil, le village est sauvegardé en quittant."
                    : "Batterie faible : " + Percent(battery) + ".");
            }

            // The first villager's days before leaving come back through the out parameter, and
            // the text names that countdown.
            var hungry = _game.Village.LeavingOutOfHunger(out var hungryDays);
            if (hungry > 0)
            {
                y = DrawWarning(x, width, y, hungry == 1
                    ? "Attention : 1 mimo a faim et partira avec son foyer dans " + Days(hungryDays)
                    : $"Attention : {hungry} evtador ont faim, le premier partira avec son foyer dans {Days(hungryDays)}");
            }

            var bored = _game.Village.LeavingOutOfBoredom(out var boredDays);
            if (bored > 0)
            {
                y = DrawWarning(x, width, y, bored == 1
                    ? "Attention : 1 mimo s'ennuie et partira dans " + Days(boredDays)
                    : $"Attention : {bored} evtador s'ennuient, le premier partira dans {Days(boredDays)}");
            }

            // NeedsWell already excludes the tutorial and an empty village.
            if (NeedsWell())
            {
                var thirsty = _game.Village.DyingOfThirst(out var thirstDays);
                // With no one dying of thirst yet, the countdown shown is the full delay plus one
                // day.
                var thirstDaysLeft = thirsty > 0 ? thirstDays : _game.Village.Settings.ThirstDaysBeforeDeath + 1;
                y = DrawWarning(x, width, y, "Attention : pas de puits ! Sans eau, les evtador rejoindront l'Arbre dans " + Days(thirstDaysLeft) +
                                             ". Pose un puits (« Village », 5 bois et 10 pierres).");
            }

            // Each plain warning, when touched, opens the villagers panel through the DrawWarning
            // overload without the out parameter.
            var waiting = _game.Village.SitesWithoutBuilders;
            if (waiting > 0)
                y = DrawWarning(x, width, y, (waiting == 1 ? "1 chantier attend" : $"{waiting} chantiers attendent")
                    + " : bâtisseurs requis ! Touche la cabane des bâtisseurs, puis « + » pour y envoyer des evtador.");

            var outOfRange = _game.Village.SitesOutOfBuilderRange;
            if (outOfRange > 0)
                y = DrawWarning(x, width, y, (outOfRange == 1 ? "1 chantier est" : $"{outOfRange} chantiers sont")
                    + $" hors de portée des bâtisseurs : bâtis une cabane des bâtisseurs à {_game.Village.Settings.BuilderRange} cases au plus.");

            // A touched shortage opens the production view on its resource instead of the
            // villagers panel.
            for (var i = 0; i < _shortages.Count; i++)
            {
                var shortage = _shortages[i];
                y = DrawWarning(x, width, y, GameTexts.Shortage(shortage), out var touched);
                if (touched) ShowShortage(shortage);
            }

            // Two columns with a 6-unit gap between them.
            var cell = (width - 6f) * 0.5f;
            var shown = 0;
            for (var i = 0; i < _alerts.Length; i++)
            {
                var count = _alerts[i];
                if (count == 0) continue;
                // The column is chosen by the number of boxes shown so far, so hidden zero counts
                // leave no holes.
                var box = new Rect(x + (shown % 2) * (cell + 6f), y, cell, AlertHeight);
                FillRect(new Rect(box.x - 1f, box.y - 1f, box.width + 2f, box.height + 2f), SandEdge);
                FillRect(box, AlertFill);
                var icon = _icons.Get(AlertIcons[i]);
                if (icon != null) GUI.DrawTexture(new Rect(box.x + 3f, box.y + 3f, 26f, 26f), icon);
                GUI.Label(new Rect(box.x + AlertHeight, box.y, box.width - 64f, box.height), AlertNames[i], _alertText);
                GUI.Label(new Rect(box.xMax - 34f, box.y, 30f, box.height), $"{count}", _alertCount);
                // An invisible button over the box sends it to ShowAlert with the alert at this
                // index.
                if (GUI.Button(box, GUIContent.none, GUIStyle.none)) ShowAlert((Alert)i);
                // The row advances after every second box.
                if (++shown % 2 == 0) y += AlertHeight + 6f;
            }

            // An odd number of boxes leaves a half-filled row, so one more row height is added
            // before returning.
            if (shown % 2 == 1) y += AlertHeight + 6f;
            return y;
        }

        /// <summary>Anything urgent: the journal button of the corner then wears a "!" mark.</summary>
        private bool HasUrgent()
        {
            // The same low-battery test as in DrawAlerts. The urgent mark appears for a low
            // battery, any shortage, villagers about to leave, a missing well or waiting building
            // sites.
            var battery = SystemInfo.batteryLevel;
            if (battery >= 0f && battery <= LowBattery && SystemInfo.batteryStatus == BatteryStatus.Discharging) return true;
            return _shortages.Count > 0 || _game.Village.LeavingOutOfHunger(out _) > 0 || _game.Village.LeavingOutOfBoredom(out _) > 0
                || NeedsWell() || _game.Village.SitesWithoutBuilders > 0;
        }

        /// <summary>The well is needed as soon as there are evtador to drink: not in the tutorial, whose village has water to spare.</summary>
        private bool NeedsWell() => !_game.Village.Tutorial.IsActive && !_game.Village.HasWater && _game.Village.Population > 0;
        /// <summary>
        /// Any count of 1 or less, including zero, reads "1 jour".
        /// </summary>
        private static string Days(int days) => days > 1 ? $"{days} jours" : "1 jour";
        /// <summary>
        /// Used for warnings that are answered from the villagers panel. A touch opens that panel.
        /// </summary>
        private float DrawWarning(float x, float width, float y, string text)
        {
            y = DrawWarning(x, width, y, text, out var touched);
            if (touched) OpenMimoPanel();
            return y;
        }

        /// <summary>
        /// Says loudly what will happen if nobody acts, and lets you tap it to act.
        /// </summary>
        private float DrawWarning(float x, float width, float y, string text, out bool touched)
        {
            // The height comes from the wrapped text plus 10 units of padding. The next warning
            // starts 8 units below this one.
            var height = _warningText.CalcHeight(new GUIContent(text), width - 16f) + 10f;
            var box = new Rect(x, y, width, height);
            FillRect(new Rect(box.x - 2f, box.y - 2f, box.width + 4f, box.height + 4f), WarningEdge);
            FillRect(box, Warning);
            GUI.Label(new Rect(box.x + 8f, box.y + 5f, box.width - 16f, box.height - 10f), text, _warningText);
            // The whole box is an invisible button. The caller decides what a touch does.
            touched = GUI.Button(box, GUIContent.none, GUIStyle.none);
            return y + height + 8f;
        }

        /// <summary>Opens the production of a shortage's resource, to see which buildings can fix it.</summary>
        private void ShowShortage(ResourceShortage shortage)
        {
            // Toggles only when the view is closed or shows another resource, so tapping the
            // shortage already on display does not close it.
            if (_production == null) return;
            if (!_production.IsOpen || _production.Resource != shortage.Resource) _production.Toggle(shortage.Resource);
        }

        /// <summary>
        /// Shows what the alert refers to: a location to where it points, cycling when several apply, and a panel otherwise.
        /// </summary>
        private void ShowAlert(Alert alert)
        {
            // Every villager alert opens the villagers panel. Only the harvest alert points the
            // camera at a building.
            if (alert != Alert.NothingToHarvest)
            {
                OpenMimoPanel();
                return;
            }

            var buildings = _game.Village.Buildings;
            // Without a main camera carrying a CameraController, the tap does nothing.
            var camera = Camera.main != null ? Camera.main.GetComponent<CameraController>() : null;
            if (camera == null) return;
            for (var i = 0; i < buildings.Count; i++)
            {
                // The search starts at _alertCycle and wraps. Example with 5 buildings, alerts on
                // 1 and 3, cycle 0: the first tap looks at 1 and sets cycle 2, the next looks at 3
                // and sets 4, the next wraps to 1 and sets 2 again.
                var building = buildings[(_alertCycle + i) % buildings.Count];
                if (!IsAlertBuilding(building, alert)) continue;
                camera.LookAt(WorldSpace.FlatFootprintCenter(building, 0f));
                _alertCycle = (_alertCycle + i + 1) % buildings.Count;
                return;
            }
        }
        private void DrawCorner(Rect zone)
        {
            UiBlocker.Register(zone);
            var compact = BottomBar.IsCompactCorner;
            BottomBar.DrawPanel(zone);
            // Compact mode fills the corner's height. Otherwise each button gets half the width
            // less margins, at most 76, centred vertically with 18 units left for the captions.
            var buttonSize = compact ? zone.height - 6f : Mathf.Min(76f, (zone.width - 18f) * 0.5f);
            var buttonY = compact ? zone.y + 3f : zone.y + (zone.height - buttonSize - 18f) * 0.5f;
            var journalButton = new Rect(zone.center.x - buttonSize - 3f, buttonY, buttonSize, buttonSize);
            var menuButton = new Rect(zone.center.x + 3f, buttonY, buttonSize, buttonSize);

            // Opening goes through Popups, clears the unread count and scrolls back to the newest
            // entries at the top.
            if (GUI.Button(journalButton, GUIContent.none, GUIStyle.none))
            {
                if (_journalOpen) _journalOpen = false;
                else
                {
                    Popups.Open(JournalWindow);
                    _journalOpen = true;
                    _unread = 0;
                    _journalScroll = Vector2.zero;
                }
            }

            GUI.DrawTexture(new Rect(journalButton.x + buttonSize * 0.12f, journalButton.y + buttonSize * 0.12f, buttonSize * 0.76f, buttonSize * 0.76f), UiTextures.OpenBook);
            // A red disc with the unread count in its top-right corner, capped at "99".
            if (_unread > 0)
            {
                var badge = new Rect(journalButton.xMax - 16f, journalButton.y - 6f, 24f, 24f);
                var previous = GUI.color;
                GUI.color = new Color(0.88f, 0.25f, 0.22f);
                GUI.DrawTexture(badge, UiTextures.Disc);
                GUI.color = previous;
                GUI.Label(badge, _unread > 99 ? "99" : $"{_unread}", _badge);
            }

            // The orange "!" shows only while the journal is closed. Once it is open, the warnings
            // themselves are visible inside.
            if (!_journalOpen && HasUrgent())
            {
                var dot = new Rect(journalButton.x - 8f, journalButton.y - 6f, 24f, 24f);
                var previous = GUI.color;
                GUI.color = new Color(0.95f, 0.55f, 0.15f);
                GUI.DrawTexture(dot, UiTextures.Disc);
                GUI.color = previous;
                GUI.Label(dot, "!", _badge);
            }

            if (GUI.Button(menuButton, GUIContent.none, GUIStyle.none)) _game.OpenPauseMenu();
            GUI.DrawTexture(new Rect(menuButton.x + buttonSize * 0.18f, menuButton.y + buttonSize * 0.18f, buttonSize * 0.64f, buttonSize * 0.64f), UiTextures.Gear);
            if (!compact)
            {
                GUI.Label(new Rect(journalButton.x - 6f, journalButton.yMax, journalButton.width + 12f, 18f), "Journal", _tiny);
                GUI.Label(new Rect(menuButton.x - 6f, menuButton.yMax, menuButton.width + 12f, 18f), "Menu", _tiny);
            }

            var advice = _game.Advice;
            // The advice button floats just above the corner's right edge and is hidden while the
            // journal is open.
            if (advice != null && advice.IsShown && !_journalOpen)
            {
                var speech = new Rect(zone.xMax - 76f, zone.y - 78f, 68f, 68f);
                UiBlocker.Register(speech);
                advice.DrawButton(speech);
            }
        }

        private void DrawJournal(float width, float top, float bottom)
        {
            // The panel sits at the right edge, from the top given down to above the build tool
            // area, and is never shorter than 160.
            var panel = new Rect(width - JournalWidth - 10f, top, JournalWidth, Mathf.Max(160f, bottom - top));
            UiBlocker.Register(panel);
            FillRect(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            FillRect(panel, Sand);
            GUI.DrawTexture(new Rect(panel.x + 8f, panel.y + 8f, 44f, 44f), UiTextures.OpenBook);
            GUI.Label(new Rect(panel.x + JournalIconSize, panel.y + 8f, 180f, 28f), "Journal", _journalTitle);
            GUI.Label(new Rect(panel.x + JournalIconSize, panel.y + 34f, 200f, 20f), "les 10 derniers jours", _journalText);
            // Either the X button or a click on the header left of it closes the journal.
            if (GUI.Button(new Rect(panel.xMax - 48f, panel.y + 8f, 38f, 38f), "X", _journalButton)
                || GUI.Button(new Rect(panel.x, panel.y, panel.width - 56f, JournalIconSize), GUIContent.none, GUIStyle.none)) _journalOpen = false;
            // Warnings and alerts sit at the top, and the scrolling entries take whatever height
            // remains below them, at least 40 units.
            var alertsBottom = DrawAlerts(panel.x + 10f, panel.y + 60f, panel.width - 20f);
            var region = new Rect(panel.x + 8f, alertsBottom, panel.width - 12f, Mathf.Max(40f, panel.yMax - 8f - alertsBottom));
            // Drag scrolling is applied before the scroll view, so a touch drag can move the list.
            _journalScroll = _journalDrag.Apply(region, _journalScroll);
            GUILayout.BeginArea(region);
            _journalScroll = GUILayout.BeginScrollView(_journalScroll, false, true, GUIStyle.none, _scrollbar);
            var day = -1;
            var journal = _game.Journal;
            var entries = journal.Entries;
            // Entries are read newest first. A day header is written each time the day changes, so
            // the days appear in descending order.
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                var entry = entries[i];
                if (entry.Day != day)
                {
                    day = entry.Day;
                    GUILayout.Label($"Jour {entry.Day}", _journalDay);
                }

                GUILayout.Label(entry.Text, _journalText);
            }

            // With no entries at all, a placeholder line is shown instead of an empty list.
            if (entries.Count == 0) GUILayout.Label("Rien encore… le village s'éveille.", _journalText);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Tints the shared white texture and restores GUI.color, so callers never need to reset
        /// the colour.
        /// </summary>
        private static void FillRect(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Gathers every statistic in one pass over the villagers, then lays out a two-column panel
        /// with a population chart below. It scrolls when the content is taller than the room on
        /// screen.
        /// </summary>
        private void DrawMimoPanel(float x, float y, float screenHeight)
        {
            var village = _game.Village;
            var evtador = village.Evtador;
            var adults = 0;
            var children = 0;
            var unemployed = 0;
            var homeless = 0;
            var unhappy = 0;
            var hungry = 0;
            var elders = 0;
            var painters = 0;
            var minstrels = 0;
            var totalHappiness = 0f;
            var totalSatiety = 0f;
            var totalEnergy = 0f;
            var totalAge = 0f;
            var totalFriends = 0f;
            // Elders are evtador within 15 days of the shortest lifespan. For example, a minimum of
            // 60 days counts ages of 45 and more.
            var olderThan = village.Settings.LifespanMinDays - 15;
            for (var i = 0; i < evtador.Count; i++)
            {
                var mimo = evtador[i];
                if (mimo.IsAdult) adults++;
                else children++;
                if (mimo.IsAdult && mimo.Workplace == null) unemployed++;
                if (mimo.Home == null) homeless++;
                if (mimo.Happiness < 0.35f) unhappy++;
                if (mimo.Satiety < 0.3f) hungry++;
                if (mimo.AgeDays >= olderThan) elders++;
                if (mimo.Art == ArtKind.Flute) minstrels++;
                if (mimo.Art == ArtKind.Painting) painters++;
                totalAge += mimo.AgeDays;
                totalHappiness += mimo.Happiness;
                totalSatiety += mimo.Satiety;
                totalEnergy += mimo.Energy;
                totalFriends += mimo.FriendCount;
            }

            // The averages divide by at least 1, so an empty village shows zeros rather than
            // dividing by zero.
            var count = Mathf.Max(1, evtador.Count);
            var households = 0;
            for (var i = 0; i < village.Households.Count; i++)
                if (village.Households[i].IsActive) households++;
            var gatherers = 0;
            var villageBuilders = 0;
            var treeBuilders = 0;
            _jobs.Length = 0;
            var buildings = village.Buildings;
            var buildingDefs = village.Definitions.Buildings;
            // For each building type with job slots, sums the workers over every building of that
            // type. Builder jobs and gathering jobs are counted separately.
            for (var i = 0; i < buildingDefs.Count; i++)
            {
                var def = buildingDefs[i];
                if (def.JobSlots == 0) continue;
                var jobHolders = 0;
                for (var j = 0; j < buildings.Count; j++)
                    if (ReferenceEquals(buildings[j].Def, def)) jobHolders += buildings[j].Workers.Count;
                if (def.JobCategory == JobCategory.Builders)
                {
                    villageBuilders += jobHolders;
                    // The builders of a unique builder building are counted apart and shown as
                    // working for the Tree of life.
                    if (def.IsUnique) treeBuilders += jobHolders;
                }
                else
                {
                    gatherers += jobHolders;
                    if (jobHolders > 0)
                        _jobs.Append(_jobs.Length > 0 ? " · " : string.Empty).Append(GameTexts.Name(def.Id)).Append(' ').Append(jobHolders);
                }
            }

            // The panel holds two PanelWidth columns, 660 units in all.
            const float fullWidth = PanelWidth * 2f;
            var compact = GameSettings.CompactTopBar;
            // The left column's height, with 78 more units when the compact bar adds the three
            // gauges.
            var statsHeight = 260f + (compact ? 78f : 0f);
            // The right column's height adds the job list, the builders note and the job-change
            // hint only when they are drawn. The draw code below uses the same conditions and
            // height functions.
            var workplacesHeight = 104f + (_jobs.Length > 0 ? JobsHeight(PanelWidth) : 0f) + (villageBuilders > 0 ? 18f : 0f) + (unemployed == 0 && adults > 0 ? ChangeJobHeight(PanelWidth) : 0f);
            // Title, the taller column, a gap and the chart. If this exceeds the room, the panel
            // scrolls.
            var needed = 44f + Mathf.Max(statsHeight, workplacesHeight) + 12f + PopulationChartHeight;
            // Space down to the bottom reserve: whichever is larger of the build tool area plus
            // the corner margin, or the welcome view's reserve.
            var room = screenHeight - y - Mathf.Max(BuildController.ReservedHeight + (BottomBar.IsCompactCorner ? 16f : 36f), WelcomeView.BottomReserve + 8f);
            var screenWidth = UiBlocker.Width;
            var panel = new Rect(Mathf.Min(x, screenWidth - fullWidth - 10f), y, fullWidth, Mathf.Min(needed, room));
            UiBlocker.Register(panel);
            OpenPanel = panel;
            var previous = GUI.color;
            GUI.color = new Color(0.12f, 0.13f, 0.16f, 0.96f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Box(panel, GUIContent.none);
            // When scrolling, the content is drawn in a scroll view whose origin is (0, 0), so
            // panel is replaced by local coordinates 20 units narrower to leave room for the
            // scrollbar.
            var scrolling = needed > panel.height;
            if (scrolling)
            {
                _mimoScroll = _mimoDrag.Apply(panel, _mimoScroll);
                _mimoScroll = GUI.BeginScrollView(panel, _mimoScroll, new Rect(0f, 0f, panel.width - 20f, needed));
                panel = new Rect(0f, 0f, panel.width - 20f, needed);
            }

            var top = panel.y + 10f;
            GUI.Label(new Rect(panel.x + 12f, top, PanelWidth - 30f, 28f), "Les evtador", _title);
            top += 34f;
            var blockTop = top;
            // Only x and width of these column rects are used. Row and Gauge take the vertical
            // position through the ref argument.
            var left = new Rect(panel.x, 0f, PanelWidth, 0f);
            if (compact)
            {
                // With the compact bar, the averaged gauges are repeated at the top of the left
                // column.
                Gauge(left, ref top, "Humeur", totalHappiness / count, null);
                Gauge(left, ref top, "Satiété", totalSatiety / count, null);
                Gauge(left, ref top, "Énergie", totalEnergy / count, null);
                top += 6f;
            }

            Row(left, ref top, "Population", $"{village.Population} evtador");
            Row(left, ref top, "Adultes / places", $"{adults} / {village.HousingCapacity}");
            Row(left, ref top, "Foyers amoureux", $"{households}");
            Row(left, ref top, "Enfants (sans place)", $"{children}");
            Row(left, ref top, "Âge moyen", $"{totalAge / count:0} jours");
            Row(left, ref top, "Anciens (> " + olderThan + " j)", $"{elders}");
            Row(left, ref top, "Bardes / peintres", $"{minstrels} / {painters}");
            Row(left, ref top, "Amis en moyenne", $"{totalFriends / count:0.0}");
            Row(left, ref top, "Souvenirs de l'Arbre", $"{village.Memories.Count}");
            Row(left, ref top, "Prochaine fête", NextFestival(village.Clock));

            // The right column loses 20 units when scrolling, so its values stay clear of the
            // scrollbar.
            var right = new Rect(panel.x + PanelWidth, 0f, PanelWidth - (scrolling ? 20f : 0f), 0f);
            var tallest = Mathf.Max(statsHeight, workplacesHeight);
            var side = new Color(1f, 1f, 1f, 0.15f);
            // A thin divider between the columns, as tall as the taller column.
            FillRect(new Rect(right.x - 1f, blockTop, 1f, tallest), side);
            top = blockTop;
            Row(right, ref top, "Récolteurs", $"{gatherers}");
            if (_jobs.Length > 0)
            {
                var jobsHeight = JobsHeight(right.width);
                GUI.Label(new Rect(right.x + 24f, top - 2f, right.width - 36f, jobsHeight), _jobs.ToString(), _small);
                top += jobsHeight;
            }

            Row(right, ref top, "Bât. du village", $"{villageBuilders}");
            if (villageBuilders > 0)
            {
                GUI.Label(new Rect(right.x + 24f, top - 2f, right.width - 36f, 20f), treeBuilders > 0 ? $"bâtisseurs, dont {treeBuilders} pour l'Arbre de vie" : "bâtisseurs", _small);
                top += 18f;
            }

            // The counts turn red only when non-zero.
            Row(right, ref top, "Sans emploi", $"{unemployed}", unemployed > 0);
            if (unemployed == 0 && adults > 0)
            {
                var columnWidth = right.width;
                var height = ChangeJobHeight(columnWidth);
                GUI.Label(new Rect(right.x + 12f, top - 2f, columnWidth - 24f, height), ChangeJobHint, _small);
                top += height;
            }

            Row(right, ref top, "Sans logement", $"{homeless}", homeless > 0);
            // The chart starts below the taller column, so it never overlaps either list.
            DrawPopulationChart(new Rect(panel.x + 12f, blockTop + tallest + 4f, fullWidth - 24f - (scrolling ? 20f : 0f), PopulationChartHeight - 8f), village);

            if (scrolling) GUI.EndScrollView();
        }

        /// <summary>The chart of the population over the days, from zero to a round top.</summary>
        private void DrawPopulationChart(Rect rect, Village village)
        {
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 20f), "<b>Les evtador au fil des jours</b>", _small);
            var plot = new Rect(rect.x + 30f, rect.y + 24f, rect.width - 34f, rect.height - 50f);
            FillRect(plot, ChartGrid);
            var history = village.PopulationHistory;
            // With fewer than two samples no line can be drawn, so a message explains that the
            // curve starts the next day.
            if (history.Count < 2)
            {
                GUI.Label(plot, "La courbe commence demain : le village compte ses evtador chaque nuit.", _small);
                return;
            }

            var highest = 1;
            for (var i = 0; i < history.Count; i++) highest = Mathf.Max(highest, history[i]);
            // The scale top is 10 for small villages and otherwise the peak rounded up to a
            // multiple of ten. For example, a peak of 23 gives 30.
            var top = highest <= 10 ? 10 : Mathf.CeilToInt(highest / 10f) * 10;
            GUI.Label(new Rect(rect.x, plot.y - 8f, 28f, 16f), top.ToString(), _small);
            GUI.Label(new Rect(rect.x, plot.yMax - 10f, 28f, 16f), "0", _small);
            // A faint line marks half of the scale top.
            FillRect(new Rect(plot.x, plot.y + plot.height * 0.5f, plot.width, 1f), ChartGrid);
            var firstDay = village.PopulationHistoryStartDay;
            GUI.Label(new Rect(plot.x, plot.yMax + 2f, 100f, 16f), $"jour {firstDay + 1}", _small);
            GUI.Label(new Rect(plot.xMax - 100f, plot.yMax + 2f, 100f, 16f), $"jour {firstDay + history.Count} : {history[history.Count - 1]}", _smallRight ?? (_smallRight = new GUIStyle(_small) { alignment = TextAnchor.UpperRight }));
            // Samples are thinned to at most one per 2 units of plot width. For example, 600 days
            // on a 400-unit plot gives a step of 3.
            var step = Mathf.Max(1, Mathf.CeilToInt(history.Count / (plot.width / 2f)));
            var previous = Vector2.zero;
            for (var i = 0; i < history.Count; i += step)
            {
                // x spreads the indexes across the width, and y places 0 at the bottom and the
                // scale top at the top.
                var point = new Vector2(plot.x + plot.width * i / (history.Count - 1f), plot.yMax - plot.height * history[i] / top);
                if (i > 0) DrawChartLine(previous, point);
                previous = point;
            }

            // The last sample is always joined to the right edge, even when the step skipped it.
            var last = new Vector2(plot.xMax, plot.yMax - plot.height * history[history.Count - 1] / top);
            DrawChartLine(previous, last);
        }

        private static readonly Color ChartLine = new Color(1f, 0.82f, 0.35f);
        private static readonly Color ChartGrid = new Color(1f, 1f, 1f, 0.12f);

        /// <summary>A line between two points, turned and stretched as if drawn: the simplest there is without a texture.</summary>
        private static void DrawChartLine(Vector2 from, Vector2 to)
        {
            // Segments shorter than 0.1 units are skipped, since their angle would be meaningless.
            var delta = to - from;
            if (delta.sqrMagnitude < 0.01f) return;
            var angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            var matrix = GUI.matrix;
            // Rotates the GUI around the start point, so a 2-unit-thick rectangle along the x axis
            // becomes the segment. The matrix is restored afterwards.
            GUI.matrix = matrix * Matrix4x4.TRS(from, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            FillRect(new Rect(0f, -1f, delta.magnitude, 2f), ChartLine);
            GUI.matrix = matrix;
        }
        /// <summary>
        /// These two heights are used both for the panel's size and for drawing, so the estimate
        /// and the layout agree. Their minimums are 50 and 18 units.
        /// </summary>
        private float ChangeJobHeight(float columnWidth) => Mathf.Max(50f, _small.CalcHeight(new GUIContent(ChangeJobHint), columnWidth - 44f) + 4f);
        private float JobsHeight(float columnWidth) => Mathf.Max(18f, _small.CalcHeight(new GUIContent(_jobs.ToString()), columnWidth - 36f) + 2f);
        /// <summary>
        /// Name at 12 units in and value at 180, in red when warning is set. Each row takes 26
        /// units.
        /// </summary>
        private void Row(Rect panel, ref float row, string name, string value, bool warning = false)
        {
            GUI.Label(new Rect(panel.x + 12f, row, 180f, 24f), name, _label);
            var color = GUI.contentColor;
            if (warning) GUI.contentColor = BadColor;
            GUI.Label(new Rect(panel.x + 180f, row, 140f, 24f), value, _value);
            GUI.contentColor = color;
            row += 26f;
        }

        /// <summary>
        /// The charge of the battery under the bar, as soon as it runs low while discharging; it pulses when almost empty.
        /// </summary>
        private void DrawLowBattery(Rect bar)
        {
            // The same conditions as the journal warning. The banner is centred under the bar and
            // is registered only while it is shown.
            var level = SystemInfo.batteryLevel;
            if (level < 0f || level > LowBattery || SystemInfo.batteryStatus != BatteryStatus.Discharging) return;
            if (_batteryText == null)
            {
                _batteryText = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _batteryText.normal.textColor = _batteryText.hover.textColor = Color.white;
            }

            var verylow = level <= VeryLowBattery;
            var text = verylow ? "Batterie presque vide : " + Percent(level) + ", branche l'appareil" : "Batterie faible : " + Percent(level);
            var textWidth = _batteryText.CalcSize(new GUIContent(text)).x;
            var width = 60f + textWidth + 14f;
            var rect = new Rect(bar.center.x - width * 0.5f, bar.yMax + 6f, width, 34f);
            UiBlocker.Register(rect);
            var previous = GUI.color;
            // Below 10%, the alpha swings between 0.4 and 1 about once per second. Above that, it
            // stays steady.
            var pulse = verylow ? 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 6f) : 1f;
            var fill = verylow ? new Color(0.78f, 0.16f, 0.12f, 0.95f * pulse) : new Color(0.92f, 0.50f, 0.10f, 0.95f);
            FillRect(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), new Color(0.30f, 0.12f, 0.05f, 0.9f));
            FillRect(rect, fill);
            var body = new Rect(rect.x + 14f, rect.y + 9f, 30f, 16f);
            FillRect(body, Color.white);
            FillRect(new Rect(body.x + 2f, body.y + 2f, body.width - 4f, body.height - 4f), fill);
            FillRect(new Rect(body.xMax, body.y + 5f, 3f, 6f), Color.white);
            // The inner charge bar is half full at the 20% threshold. For example, 0.1 gives 24 ×
            // 0.5 × 0.5 = 6 units, never less than 2.
            FillRect(new Rect(body.x + 3f, body.y + 3f, Mathf.Max(2f, (body.width - 6f) * level / LowBattery * 0.5f), body.height - 6f), Color.white);
            GUI.color = previous;
            GUI.Label(new Rect(body.xMax + 10f, rect.y, textWidth + 4f, rect.height), text, _batteryText);
            // A touch on the warning opens the journal, where the warnings are explained.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) OpenJournalWindow();
        }

        /// <summary>Opens the journal window on its own, from the battery warning.</summary>
        private void OpenJournalWindow()
        {
            // Does nothing if the journal is already open, so its scroll position is kept.
            if (_journalOpen) return;
            Popups.Open(JournalWindow);
            _journalOpen = true;
            _unread = 0;
            _journalScroll = Vector2.zero;
        }

        /// <summary>
        /// The villagers' average mood, satiety and energy in the bar; a touch opens the villagers panel.
        /// </summary>
        private void DrawMoodGauges(Rect chip, bool compact, bool barsOnly = false)
        {
            // The averages are recomputed from every villager on each draw, over at least 1 so an
            // empty village reads 0.
            var evtador = _game.Village.Evtador;
            var happiness = 0f;
            var satiety = 0f;
            var energy = 0f;
            for (var i = 0; i < evtador.Count; i++)
            {
                happiness += evtador[i].Happiness;
                satiety += evtador[i].Satiety;
                energy += evtador[i].Energy;
            }

            var count = Mathf.Max(1, evtador.Count);

            // The strip is an invisible button that toggles the villagers panel, like the
            // villagers chip.
            if (GUI.Button(chip, GUIContent.none, GUIStyle.none))
            {
                if (_mimoPanelOpen) _mimoPanelOpen = false;
                else OpenMimoPanel();
            }
            var y = chip.y + 3f;
            MiniGauge(chip.x + 8f, ref y, "Humeur", happiness / count, compact, barsOnly);
            MiniGauge(chip.x + 8f, ref y, "Satiété", satiety / count, compact, barsOnly);
            MiniGauge(chip.x + 8f, ref y, "Énergie", energy / count, compact, barsOnly);
        }

        /// <summary>
        /// Draws one gauge row and moves y down 17 units. The name is hidden when barsOnly is set,
        /// and the percentage when compact is set.
        /// </summary>
        private void MiniGauge(float x, ref float y, string name, float value, bool compact, bool barsOnly = false)
        {
            if (!barsOnly) GUI.Label(new Rect(x, y - 3f, 62f, 18f), name, _tinyLeft);
            var bar = barsOnly ? new Rect(x, y + 3f, 66f, 8f) : new Rect(x + 60f, y + 3f, 66f, 8f);
            var previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.4f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            // The colour goes from red at 0 to green at 1, and the filled width is clamped to the
            // bar.
            GUI.color = Color.Lerp(BadColor, GoodColor, value);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(value), bar.height), Texture2D.whiteTexture);
            GUI.color = previous;
            if (!compact) GUI.Label(new Rect(bar.xMax + 4f, y - 3f, SpeedButtonWidth, 18f), Percent(value), _tinyLeft);
            y += 17f;
        }

        /// <summary>
        /// The larger gauge of the villagers panel. An optional red note under it takes 18 more
        /// units.
        /// </summary>
        private void Gauge(Rect panel, ref float row, string name, float value, string note)
        {
            GUI.Label(new Rect(panel.x + 12f, row, 120f, 24f), name, _label);
            var bar = new Rect(panel.x + 110f, row + 6f, 150f, 12f);
            var previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.4f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = Color.Lerp(BadColor, GoodColor, value);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(value), bar.height), Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(new Rect(bar.xMax + 8f, row, 60f, 24f), Percent(value), _value);
            row += 24f;
            if (note != null)
            {
                var color = GUI.contentColor;
                GUI.contentColor = BadColor;
                GUI.Label(new Rect(panel.x + 110f, row - 4f, 200f, 22f), note, _small);
                GUI.contentColor = color;
                row += 18f;
            }
        }

        /// <summary>
        /// "en cours !" during a festival, "ce soir" on a festival day before it starts, else the
        /// first festival among the next six days. If none is found it reads "dans 7 jours".
        /// </summary>
        private string NextFestival(GameClock clock)
        {
            var village = _game.Village;
            if (village.Festival.IsActive) return "en cours !";
            var settings = village.Settings;
            if (settings.IsFestivalDay(clock.Day) && clock.HourOfDay < settings.FestivalStartHour) return "ce soir";
            var days = 1;
            while (days < 7 && !settings.IsFestivalDay(clock.Day + days)) days++;
            if (days == 1) return "demain soir";
            return $"dans {days} jours";
        }

        /// <summary>
        /// Rounds to a whole percent. For example, 0.456 gives "46 %".
        /// </summary>
        private static string Percent(float value) => $"{Mathf.RoundToInt(value * 100f)} %";

        /// <summary>
        /// Builds every style on the first call only, with _title as the marker. It must run inside
        /// OnGUI, because GUI.skin is read here.
        /// </summary>
        private void CreateStyles()
        {
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _fpsText = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                alignment = TextAnchor.UpperRight,
                padding = new RectOffset(0, 0, 0, 0),
            };
            _fpsText.normal.textColor = _fpsText.hover.textColor = Color.black;
            _count = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _resourceCount = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _resourceCountSmall = new GUIStyle(_resourceCount) { fontSize = 13 };
            // The normal colour is copied to every state, so the later save-tint-restore of
            // normal.textColor also covers hover, active and focused.
            SetTextColor(_count, _count.normal.textColor);
            SetTextColor(_resourceCount, _resourceCount.normal.textColor);
            _knowledgeBubble = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(0, 0, 0, 0),
            };
            _knowledgeBubble.normal.textColor = _knowledgeBubble.hover.textColor = new Color(0.3f, 0.18f, 0.04f);
            // The gold bubble texture is built once and reused behind the knowledge points.
            _bubbleTexture = UiTextures.RoundedRect(HeartGold, new Color(0.55f, 0.36f, 0.12f));
            _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            _selectedButton = new GUIStyle(_button) { fontStyle = FontStyle.Bold };
            _selectedButton.normal.textColor = new Color(0.55f, 1f, 0.6f);
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            _value = new GUIStyle(_label) { fontStyle = FontStyle.Bold };
            _tiny = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperCenter, padding = new RectOffset(0, 0, 0, 0) };
            _tinyLeft = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0) };
            _alertText = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, padding = new RectOffset(0, 0, 0, 0) };
            _alertText.normal.textColor = _alertText.hover.textColor = Ink;
            _alertCount = new GUIStyle(_alertText) { fontSize = 17, alignment = TextAnchor.MiddleRight };
            _alertCount.normal.textColor = _alertCount.hover.textColor = new Color(0.78f, 0.18f, 0.14f);
            _badge = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            _badge.normal.textColor = _badge.hover.textColor = Color.white;
            _mourningText = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleCenter };
            _mourningText.normal.textColor = _mourningText.hover.textColor = new Color(0.92f, 0.92f, 0.95f);
            _warningText = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true };
            _warningText.normal.textColor = _warningText.hover.textColor = new Color(0.45f, 0.12f, 0.08f);
            // The dark rounded bar and the highlighted frame of selected chips share the same
            // rounded shape.
            _bar = Rounded(new Color(0.2f, 0.14f, 0.09f, 0.84f), new Color(0.93f, 0.8f, 0.55f, 0.95f));
            _chipSelected = Rounded(new Color(0.42f, 0.27f, 0.07f, 0.92f), new Color(1f, 0.85f, 0.45f, 0.95f));
            _foodHeader = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
            _foodHeader.normal.textColor = _foodHeader.hover.textColor = new Color(0.42f, 0.33f, 0.22f);
            _foodName = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _foodName.normal.textColor = _foodName.hover.textColor = Ink;
            _foodValue = new GUIStyle(_foodName) { fontStyle = FontStyle.Bold, richText = true };

            _knowledgeText = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
            _knowledgeText.normal.textColor = _knowledgeText.hover.textColor = Ink;
            _knowledgeSmall = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            _knowledgeSmall.normal.textColor = _knowledgeSmall.hover.textColor = new Color(0.42f, 0.33f, 0.22f);
            _journalTitle = new GUIStyle(_title);
            _journalTitle.normal.textColor = _journalTitle.hover.textColor = Ink;
            _journalText = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, margin = new RectOffset(4, 4, 1, 1) };
            _journalText.normal.textColor = _journalText.hover.textColor = Ink;
            _journalDay = new GUIStyle(_journalText) { fontStyle = FontStyle.Bold, fontSize = 16, margin = new RectOffset(4, 4, 8, 2) };
            _journalDay.normal.textColor = _journalDay.hover.textColor = DayInk;
            _journalButton = new GUIStyle(GUI.skin.button) { fontSize = 15, fontStyle = FontStyle.Bold };
            // Flat backgrounds replace the skin's button look, with a darker one for the pressed
            // state.
            var regular = Solid(new Color(0.85f, 0.75f, 0.55f));
            var pressed = Solid(new Color(0.76f, 0.64f, 0.44f));
            _journalButton.normal.background = regular;
            _journalButton.hover.background = regular;
            _journalButton.active.background = pressed;
            _journalButton.normal.textColor = Ink;
            _journalButton.hover.textColor = Ink;
            _journalButton.active.textColor = Ink;
            _scrollbar = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = 18f, margin = new RectOffset(4, 0, 0, 0) };
            _scrollbar.normal.background = Solid(new Color(0.84f, 0.76f, 0.6f));
            // Sets the width and colour of the skin's own vertical scrollbar thumb.
            var thumb = GUI.skin.verticalScrollbarThumb;
            thumb.fixedWidth = 18f;
            thumb.normal.background = Solid(new Color(0.6f, 0.46f, 0.28f));
        }

        /// <summary>
        /// Sets all four text states at once, so a tint holds however the control is being hovered
        /// or pressed.
        /// </summary>
        private static void SetTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = color;
        }

        /// <summary>
        /// A 20-unit border on every side keeps the rounded corners unstretched when the style is
        /// drawn at any size.
        /// </summary>
        private static GUIStyle Rounded(Color fill, Color edge)
        {
            const int r = 20;
            var style = new GUIStyle();
            style.border = new RectOffset(r, r, r, r);
            style.normal.background = UiTextures.RoundedRect(fill, edge);
            return style;
        }

        /// <summary>
        /// A 1×1 texture of one colour, marked DontSave so that it is not saved with the scene.
        /// Apply uploads the pixel before use.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(1, 1) { hideFlags = HideFlags.DontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
