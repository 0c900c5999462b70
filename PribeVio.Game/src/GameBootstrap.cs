using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PribeVio.Game
{
    /// <summary>
    /// Démarre le jeu : reprend ou fonde le village (ou celui de la démonstration),
    /// puis fait avancer la simulation au rythme du jeu.
    /// </summary>
    public sealed class GameBootstrap : MonoBehaviour
    {
        // Le titre tourne déjà en direct derrière le menu : destiner le village de démonstration
        // prend plus de dix secondes sur mobile — l'ouverture a déjà l'air gelée, il faut peu.
        private const int ShowcaseEvtador = 15;
        private const float ShowcaseCameraDistance = 14f;

        /// <summary>
        /// At the default 6 ticks per second, 600 ticks per frame is far above what speed 1 needs;
        /// the cap only stops runaway frames.
        /// </summary>
        private const int MaxTicksPerFrame = 600; // une seconde de jeu par trame, jamais plus : le jeu ralentit plutôt que de mourir.
        private const int MinWindowWidth = 1280;
        private const int MinWindowHeight = 720;
        private const float AutosaveSeconds = 60f;
        // La nuit pressée : ferme les yeux et repars au matin. Les evtador veillent une dernière fois jusqu'au soleil qui se lève.
        private const float NightSkipSeconds = 2f;
        private const string CameraKey = "camera.";
        private const string LegacyCameraKey = "camera";
        private const string SpeedKey = "speed";

        private float _pendingTicks;
        // Le savoir s'amasse aussi joueur : les lucioles ne se lassent pas sous la lampe.
        private double _knowledgeSeconds;
        // Quand l'application passe en fond, pour créditer le savoir de tout ce temps-là.
        private DateTime? _backgroundSince;
        private AbsenceReport _absenceReport;
        private bool _absenceEventsPending;
        private double _absenceSeconds;
        private float _nightSkipTicksPerSecond;
        private float _nextAutosave;

        private SaveSlot _slot;
        private CameraController _camera;
        private MainMenuView _menu;
        private PauseMenuView _pause;
        private bool _readyToQuit;
        private bool _quitting;
        private string _pendingNotice;
        private string _awayNotice;

        internal static string CameraKeyFor(string slotId)
        {
            return CameraKey + slotId;
        }

        [SerializeField]
        private VillageTheme _theme;

        // Le biome du village de la démonstration (titre).
        [SerializeField]
        private BiomeType _biome;

        [Tooltip("Poser automatiquement quelques bâtiments au départ, au lieu de laisser le joueur tout construire.")]
        [SerializeField]
        private bool _placeStarterBuildings;

        /// <summary>Le fichier de sauvegarde tenu pour le village qui tourne, pour les écrans qui sauvent hors du cerveau.</summary>
        public SaveSlot Slot => _slot;

        /// <summary>Le village de la démonstration (titre) ne veut ni ouverture, ni fête pour rire, ni sauvegarde.</summary>
        public bool IsShowcase => _slot == null;

        /// <summary>Le jeu dort : les caméras sont coupées, rien d'autre ne doit les réveiller.</summary>
        public bool IsAsleep { get; private set; }

        /// <summary>Dors quand la salle est vide : le titre n'écorche plus le téléphone qui chauffe sur son socle.</summary>
        public void FallAsleep()
        {
            if (IsAsleep)
            {
                return;
            }

            IsAsleep = true;
            foreach (var c in Camera.allCameras)
            {
                c.enabled = false;
            }

            // Asleep, the frame rate drops to ShowcaseEvtador, that is 15 frames per second, since
            // all cameras are off anyway.
            Application.targetFrameRate = ShowcaseEvtador;
        }

        /// <summary>Le menu est ouvert : cerveau et caméra dorment, l'écran reste là en attendant la suite.</summary>
        public bool IsMenuOpen { get; private set; }

        /// <summary>Le jeu est en pause : le cerveau dort, le village reste posé là.</summary>
        public bool IsPaused { get; private set; }

        /// <summary>La caméra du jeu, pour les écrans qui posent la vue ailleurs (cartes à parcourir, rencontres à cadrer).</summary>
        public CameraController CameraRig => _camera;

        /// <summary>La charte du jeu, pour les écrans qui prennent la bonne couleur (cadre du titre, rendu de la tablette).</summary>
        public VillageTheme Theme => _theme;
        public Village Village { get; private set; }
        public VillageSimulation Simulation { get; private set; }

        /// <summary>L'écran de recherche : une page entière du classeur, qui dort elle aussi quand elle est fermée.</summary>
        public ResearchView Research { get; private set; }

        /// <summary>Le classeur du Maître est grand ouvert : la vue du village se range derrière.</summary>
        public bool IsFullScreenOpen => (Research != null && Research.IsOpen) || (GiftWheel != null && GiftWheel.IsOpen);

        /// <summary>Le carnet des offrandes du village.</summary>
        public GiftView Gifts { get; private set; }

        /// <summary>Le tourniquet des offrandes : aussi plein écran qu'une page du classeur.</summary>
        public GiftWheelView GiftWheel { get; private set; }

        /// <summary>L'écran des saisons : la conteuse raconte, le calendrier s'ouvre.</summary>
        public SeasonsView Seasons { get; private set; }


        /// <summary>Le lac des provisions : plein écran, du blé aux perles, dernier sac compris.</summary>
        public StorageView StoragePanel { get; private set; }

        /// <summary>La synchronisation des échanges avec les evtador marchands.</summary>
        public TradeSync Trade { get; private set; }

        /// <summary>Les échanges de matières avec les evtador marchands.</summary>
        public MarketView MarketPanel { get; private set; }

        /// <summary>Le grand moment de chaque saison, déroulé à la conteuse des saisons.</summary>
        public SeasonReportView SeasonReport { get; private set; }

        /// <summary>Le carnet des métiers du village, plein écran : qui sait quoi, qui apprend.</summary>
        public JobsView Jobs { get; private set; }

        /// <summary>L'heure du jeu au fil fin, lissée trame à trame pour les aiguilles de l'horloge.</summary>
        public float SmoothHour => Village.Clock.HourOfDay + TickFraction / 60f;

        /// <summary>Le tic de jeu qui se termine, de 0 (tout juste commencé) à 1 (le suivant) : les evtador glissent entre deux arrivées.</summary>
        public float TickFraction => Mathf.Clamp01(_pendingTicks);

        /// <summary>L'heure précise du jeu : le tic en cours, au dixième près.</summary>
        public double SmoothHours => Sky.HoursAt(Village.Clock.Tick) + TickFraction / 60d;

        /// <summary>Vrai pendant le rattrapage d'une longue absence.</summary>
        public bool IsCatchingUp { get; private set; }

        /// <summary>La nuit est pressée : le village dort jusqu'au soleil qui se lève.</summary>
        public bool IsSkippingNight => _nightSkipEnd >= 0L;

        /// <summary>On ne ferme les yeux que de la vraie nuit, hors fête et veillée.</summary>
        public bool CanSkipNight => !IsShowcase && !IsMenuOpen && !IsPaused && !IsCatchingUp && !IsSkippingNight
            && Village.Settings.IsNight(Village.Clock.HourOfDay) && !Village.Festival.IsActive && !Village.Mourning.IsActive;

        /// <summary>Le deuil du doyen est là, et rien ne s'est passé avant : ouvrir le classeur, c'est recevoir le village des saisons.</summary>
        public bool IsFirstMourning
            => Village != null && Village.Mourning.IsActive && Village.Memories.Count <= Village.Mourning.Count;

        /// <summary>Le détourneur d'un événement (bannière + HUD) : reçoit chaque lot juste avant son vidage.</summary>
        public event Action<SimulationEvent> EventRaised;

        /// <summary>Une annonce posée par le jeu lui-même, hors du rapport de la sim : rejoint la bannière et le journal du technicien.</summary>
        public event Action<string> Notice;

        /// <summary>Pour les écrans qui annoncent un fait posé par le plaisir (palette des couleurs, reliques des cartes) : un chiffre dans la bannière, une ligne au journal.</summary>
        public void Announce(string message)
        {
            Notice?.Invoke(message);
        }

        /// <summary>Le classeur des conseils : ouvert, il annonce chaque conseil qui s'allume et le moyen de le retrouver.</summary>
        public AdviceView Advice { get; private set; }

        /// <summary>
        /// 1440 ticks make one game day, so the day lasts _realMinutesPerGameDay real minutes at
        /// speed 1. With the default of 4 minutes that gives 1440 / 240 = 6 ticks per real second.
        /// </summary>
        private float TicksPerSecond => 1440f / (_realMinutesPerGameDay * 60f);

        public void PrepareVillage(SaveSlot slot)
        {
            VillageWaking.Prepare(slot, TicksPerSecond);
        }

        private void Awake()
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Application.targetFrameRate = Application.isMobilePlatform ? 30 : 60;
            EnsureMinimumWindow();

            var definitions = StoneAgeContent.Create();
            var balance = new SimulationSettings();
            GameSession.NewVillage newVillage = GameSession.PendingNewVillage;
            // The title screen shows only when nothing is waiting to be loaded or founded and the
            // title has not yet been passed this session.
            bool onTitle = newVillage == null && GameSession.PendingSlot == null && !GameSession.TitleScreenDone;
            // A new village or the title screen leaves slot null. Otherwise an explicitly
            // requested slot wins over the last one played.
            SaveSlot slot = newVillage != null || onTitle ? null
                : GameSession.PendingSlot != null ? SaveFiles.Find(GameSession.PendingSlot) : SaveFiles.Last();
            // These requests are used up here, so a later scene reload without a new request falls
            // back to the last slot.
            GameSession.PendingNewVillage = null;
            GameSession.PendingSlot = null;
            SaveSummary restored = null;
            bool loaded = false;
            AbsenceReport report = null;

            if (slot != null)
            {
                // Revenir depuis la correction tout juste envoyée : pas de rechargement, pas de rattrapage à refaire.
                bool skipAbsence = GameSession.SkipAbsence;
                GameSession.SkipAbsence = false;
                if (skipAbsence)
                {
                    VillageWaking.Discard();
                }

                // Le village s'est re-simulé pendant le chargement : c'est lui qu'on reprend.
                VillageWaking.Woken woken = skipAbsence ? null : VillageWaking.Take(slot, TicksPerSecond);
                if (woken != null)
                {
                    loaded = woken.Loaded;
                    restored = woken.Summary;
                    _pendingNotice = woken.Problem;
                    if (loaded)
                    {
                        Village = woken.Village;
                    }
                    report = woken.Report;
                    _absenceSeconds = woken.CatchUpSeconds;
                }
                else
                {
                    loaded = slot.TryLoad(definitions, balance, out var loadedVillage, out restored, out string notice);
                    _pendingNotice = notice;
                    if (loaded)
                    {
                        Village = loadedVillage;
                    }
                }
            }

            if (loaded)
            {
                _slot = slot;
                SaveFiles.MarkLast(slot);
                CloudSync.Instance.Opened(slot);
                Simulation = new VillageSimulation(Village);
                Journal.Load(slot.JournalPath);
                // The real time elapsed since the save feeds knowledge, whether or not a catch-up
                // report exists.
                double absence = restored.RealTimeSince(DateTime.UtcNow).TotalSeconds;
                if (report != null && report.Ticks > 0)
                {
                    _absenceEventsPending = true;
                    // Un trou de quelques secondes — un simple changement de version — ne mérite aucun récit.
                    if (report.IsWorthShowing)
                    {
                        _absenceReport = report;
                    }
                }

                float away = Village.GainKnowledgeFromTime(absence, true);
                // Fractions of a point are not announced; the notice shows the whole number of
                // points.
                if (away >= 1f)
                {
                    _awayNotice = $"Pendant ton absence, les lucioles ont rassemblé {Mathf.FloorToInt(away)} points de savoir.";
                }

                // Le village reprend comme tu l'as laissé : en pause, au pas, ou au rythme que tu lui donnais.
                float savedSpeed = Mathf.Min(PlayerPrefs.GetFloat(SpeedKey, 1f), HudView.MaxSpeed);
                if (restored.IsPaused)
                {
                    Speed = 0f;
                }
                else
                {
                    Speed = savedSpeed > 0f ? savedSpeed : 1f;
                }
            }
            else if (newVillage != null)
            {
                var freshBalance = GameRules.ForNewVillage(balance, definitions);
                Village = Village.CreateNew(definitions, balance, new MapSettings
                {
                    Seed = newVillage.Seed, DominantBiome = newVillage.Biome,
                }, freshBalance);
                Village.Name = newVillage.Name;
                _slot = SaveFiles.Create();
                SaveFiles.MarkLast(_slot);
                CloudSync.Instance.Opened(_slot);
                _pendingNotice = $"Bienvenue à {newVillage.Name} ! Les premiers evtador s'installent autour de l'Arbre de vie.";
                Simulation = new VillageSimulation(Village);
                if (_placeStarterBuildings)
                {
                    var spot = default(GridPos);
                    foreach (string buildingId in StarterBuildings)
                    {
                        if (Village.TryFindPlacement(buildingId, Village.Map.Center, 20, out spot))
                        {
                            Village.TryPlace(buildingId, spot, out _);
                        }
                    }
                }
            }
            else
            {
                // This converts a 215° direction into the yaw passed to the showcase, so the demo
                // village faces the camera.
                float towardCamera = 215f * Mathf.Deg2Rad;
                float yaw = Mathf.Atan2(-Mathf.Cos(towardCamera), -Mathf.Sin(towardCamera)) * Mathf.Rad2Deg;
                Village = Village.CreateShowcase(definitions, balance, new MapSettings
                {
                    Seed = _seed, DominantBiome = _biome,
                }, ShowcaseEvtador, ShowcaseBuildings, yaw);
                // Le village de la démonstration s'appelle comme une fête qu'il passe à attendre.
                Village.Name = "La fête des evtador";
                Simulation = new VillageSimulation(Village);
            }

            // Only a real village, never the showcase, attaches the game log.
            if (_slot != null)
            {
                GameLog.Attach(_slot.Id, () => Village.Clock.Tick);
                GameLog.Info($"Village {(loaded ? "repris" : "fondé")} : « {Village.Name} », jour {Village.Clock.Day + 1}, "
                    + $"{Village.Population} evtador, âge {Village.Age}, {Village.ResearchedCount} recherches, {Village.Knowledge:0} savoir, règles v{Village.Rules.Version}"
                    + (loaded && Village.IsPaused ? ", laissé en pause : rien à rattraper."
                        : loaded && report != null && report.Ticks > 0
                            ? $", {report.DurationText} vécus pendant l'absence (calculés en {_absenceSeconds:0.0} s)."
                            : "."));
            }

            // The map must be configured before any view is initialised, since the views read
            // world coordinates from it.
            WorldSpace.Configure(Village.Map);
            var seasonLook = gameObject.AddComponent<SeasonLook>();
            seasonLook.Initialize(this);
            gameObject.AddComponent<SnowfallView>().Initialize(this, seasonLook);
            gameObject.AddComponent<MapView>().Initialize(this);
            var buildingView = gameObject.AddComponent<BuildingView>();
            buildingView.Initialize(this);
            var mimoView = gameObject.AddComponent<MimoView>();
            mimoView.Initialize(this);
            var festival = gameObject.AddComponent<FestivalView>();
            festival.Initialize(this, mimoView, buildingView);
            gameObject.AddComponent<CeremonyView>().Initialize(this, mimoView, festival);
            gameObject.AddComponent<DepartureView>().Initialize(this, mimoView);
            gameObject.AddComponent<PetalsView>().Initialize(this);
            gameObject.AddComponent<ReservedSitesView>().Initialize(this);
            gameObject.AddComponent<SkyView>().Initialize(this);
            var iconFactory = gameObject.AddComponent<IconFactory>();
            iconFactory.Initialize(_theme);
            gameObject.AddComponent<PerfProbe>().Initialize(this);
            var hud = gameObject.AddComponent<HudView>();
            hud.Initialize(this, iconFactory);
            var speedMenu = gameObject.AddComponent<SpeedMenuLayer>();
            speedMenu.Initialize(this, hud);
            var build = gameObject.AddComponent<BuildController>();
            build.Initialize(this, iconFactory);
            var miniMap = gameObject.AddComponent<MiniMapView>();
            miniMap.Initialize(this);
            var storageLabels = gameObject.AddComponent<StorageLabels>();
            storageLabels.Initialize(this);
            gameObject.AddComponent<SleepView>().Initialize(this);
            gameObject.AddComponent<BoredView>().Initialize(this, mimoView);
            gameObject.AddComponent<HungerView>().Initialize(this, mimoView, iconFactory);
            gameObject.AddComponent<FatigueView>().Initialize(this, mimoView);
            // Le fil technique s'écrit discrètement, village ouvert ou non.
            gameObject.AddComponent<TechnicalLogWriter>().Initialize(this);
            gameObject.AddComponent<ArtView>().Initialize(this);
            gameObject.AddComponent<WorkSmokeView>().Initialize(this);
            gameObject.AddComponent<BalloonView>().Initialize(this);
            gameObject.AddComponent<TextHoverFix>();
            var tutorial = gameObject.AddComponent<TutorialView>();
            tutorial.Initialize(this);
            var mimoSheet = gameObject.AddComponent<MimoSheetView>();
            mimoSheet.Initialize(this, mimoView);
            // These later Set* calls link screens created after build and hud. The order of
            // creation therefore matters.
            build.SetMimoSheet(mimoSheet);
            var production = gameObject.AddComponent<ProductionView>();
            production.Initialize(this, iconFactory);
            StoragePanel = gameObject.AddComponent<StorageView>();
            StoragePanel.Initialize(this, iconFactory);
            Trade = gameObject.AddComponent<TradeSync>();
            Trade.Initialize(this);
            MarketPanel = gameObject.AddComponent<MarketView>();
            MarketPanel.Initialize(this, iconFactory, Trade);
            hud.SetProduction(production);
            Research = gameObject.AddComponent<ResearchView>();
            Research.Initialize(this, iconFactory);
            Advice = gameObject.AddComponent<AdviceView>();
            Advice.Initialize(this, iconFactory);
            hud.SetResearch(Research);
            Jobs = gameObject.AddComponent<JobsView>();
            Jobs.Initialize(this, iconFactory);
            hud.SetJobs(Jobs);
            SeasonReport = gameObject.AddComponent<SeasonReportView>();
            SeasonReport.Initialize(this, iconFactory);
            var workday = gameObject.AddComponent<WorkdayView>();
            workday.Initialize(this);
            hud.SetWorkday(workday);
            Seasons = gameObject.AddComponent<SeasonsView>();
            Seasons.Initialize(this, iconFactory);
            gameObject.AddComponent<ResearchGlowView>().Initialize(this, festival);
            GiftWheel = gameObject.AddComponent<GiftWheelView>();
            GiftWheel.Initialize(this, iconFactory);
            Gifts = gameObject.AddComponent<GiftView>();
            Gifts.Initialize(this, GiftWheel);
            build.SetGifts(Gifts);
            var sites = gameObject.AddComponent<SitesView>();
            sites.Initialize(this);
            gameObject.AddComponent<AgeReadyView>().Initialize(this);
            var banner = gameObject.AddComponent<BannerView>();
            banner.Initialize(this);
            var zoneTool = gameObject.AddComponent<ZoneTool>();
            zoneTool.Initialize(this);
            build.SetZoneTool(zoneTool);
            // Only these behaviours are switched off and on with the menu; screens not in this
            // list stay untouched.
            _interface.AddRange(new Behaviour[] { hud, speedMenu, build, miniMap, storageLabels, tutorial, mimoSheet, production, Research, zoneTool, sites, banner });

            var updater = gameObject.AddComponent<GameUpdater>();
            updater.Initialize(this);

            var dialog = gameObject.AddComponent<DialogView>();
            Dialog = dialog;
            if (loaded && Village.LegacyFarmPlotsRemoved > 0)
            {
                dialog.Show("Les fermes ont changé",
                    "Les champs et les enclos se posent maintenant depuis la fiche de leur ferme, case par case : choisis d'abord le type de la ferme (cultures ou élevage), puis touche « Ajouter des champs » ou « Ajouter des enclos » (jusqu'à 12 cases contre la ferme ou contre une de ses cases).\n\n"
                    + $"Tes anciens champs et enclos ({Village.LegacyFarmPlotsRemoved}) ont été retirés : ce qu'ils avaient coûté, et ce "
                    + "qu'ils contenaient, t'attend dans une caisse devant l'Arbre de vie.\n\n"
                    + "Nouveau aussi : touche un bâtiment pour le voir détouré en jaune avec sa zone de travail, tourne tout bâtiment avant de le poser, et coche dans « Les evtador » l'option qui donne un travail aux nouveaux venus.");
            }
            _menu = gameObject.AddComponent<MainMenuView>();
            _menu.Initialize(this);
            _pause = gameObject.AddComponent<PauseMenuView>();
            _pause.Initialize(this);
            var music = gameObject.AddComponent<MusicPlayer>();
            music.Initialize(this);
            var sfx = gameObject.AddComponent<SfxPlayer>();
            sfx.Initialize(this, seasonLook);

            gameObject.AddComponent<LostVillageView>().Initialize(this);
            var welcome = gameObject.AddComponent<WelcomeView>();
            welcome.Initialize(this);

            var camera = Camera.main;
            if (camera != null)
            {
                if (!camera.TryGetComponent(out _camera))
                {
                    _camera = camera.gameObject.AddComponent<CameraController>();
                }

                _camera.Initialize(this);
                if (loaded)
                {
                    RestoreCamera();
                }
                else if (_slot == null)
                {
                    // The showcase keeps the camera's own target and yaw and only pulls back to a
                    // fixed distance.
                    _camera.Restore(_camera.Target, _camera.Yaw, ShowcaseCameraDistance);
                }
            }

            _nextAutosave = Time.unscaledTime + AutosaveSeconds;
            CloudSync.Instance.LockLost += OnLockLost;
            CloudSync.Instance.Notice += OnCloudNotice;
            Application.wantsToQuit += OnWantsToQuit;
            if (_slot == null)
            {
                // The title page is consumed and reset to News, so the next return to the title
                // opens News unless it asks for another page.
                OpenMenu(GameSession.PendingTitlePage);
                GameSession.PendingTitlePage = MainMenuView.Page.News;
            }
            else if (newVillage != null)
            {
                // A new village is saved right away, so a crash before the first autosave still
                // leaves a slot on disk.
                SaveNow();
                welcome.Open();
            }
        }

        private static void EnsureMinimumWindow()
        {
            // Only a windowed desktop build is enlarged; mobile, the editor and fullscreen keep
            // their size.
            if (Application.isMobilePlatform || Application.isEditor || Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                return;
            }

            if (Screen.width >= MinWindowWidth && Screen.height >= MinWindowHeight)
            {
                return;
            }

            Screen.SetResolution(Mathf.Max(Screen.width, MinWindowWidth), Mathf.Max(Screen.height, MinWindowHeight), FullScreenMode.Windowed);
        }

        private void OnDestroy()
        {
            Application.wantsToQuit -= OnWantsToQuit;
            if (_slot != null)
            {
                GameLog.Detach(_slot.Id);
            }
            // CloudSync.Existing is used here, not Instance, so tearing down never creates a new
            // sync object just to unsubscribe from it.
            var cloud = CloudSync.Existing;
            if (cloud == null)
            {
                return;
            }
            cloud.LockLost -= OnLockLost;
            cloud.Notice -= OnCloudNotice;
        }

        private void Start()
        {
            if (_pendingNotice != null)
            {
                Notice?.Invoke(_pendingNotice);
            }
            _pendingNotice = null;

            if (_awayNotice != null)
            {
                Notice?.Invoke(_awayNotice);
            }
            _awayNotice = null;
        }

        private void Update()
        {
            if (IsAsleep)
            {
                return;
            }
            // Escape is ignored while the title menu is open and toggles the pause menu otherwise.
            if (!IsMenuOpen && Keyboard.current is { escapeKey: { wasPressedThisFrame: true } })
            {
                if (IsPaused)
                {
                    ClosePauseMenu();
                }
                else
                {
                    OpenPauseMenu();
                }
            }

            // Events from the catch-up are delivered once, flagged IsCatchingUp, before normal
            // ticks add their own.
            if (_absenceEventsPending)
            {
                DispatchAbsenceEvents();
            }
            ShowAbsenceReport();
            GainPlayingKnowledge();

            if (IsSkippingNight)
            {
                SkipNightSlice();
            }
            else
            {
                Advance();
            }

            // Une trame lente peut produire plusieurs tics : on livre les événements de chaque tic, sans rien jeter.
            var events = Village.Events.Pending;
            if (events.Count > 0)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    EventRaised?.Invoke(events[i]);
                }

                Village.Events.Clear();
            }

            if (Time.unscaledTime >= _nextAutosave)
            {
                SaveNow();
            }
        }

        /// <summary>Le savoir s'amasse aussi quand on joue : sinon un village vieux de deux cents heures gardait des lucioles insatiables.</summary>
        private void GainPlayingKnowledge()
        {
            if (IsShowcase)
            {
                return;
            }
            // A single frame counts for at most one second, so a hitch never grants a large burst.
            // Real background time is credited separately in OnApplicationPause.
            _knowledgeSeconds += Mathf.Min(Time.unscaledDeltaTime, 1f);
            // Knowledge is credited in chunks of at least one second, not once per frame.
            if (_knowledgeSeconds < 1d)
            {
                return;
            }
            Village.GainKnowledgeFromTime(_knowledgeSeconds, false);
            _knowledgeSeconds = 0d;
        }

        private void Advance()
        {
            // Le premier deuil au classeur, c'est le village des saisons tout juste né : à 1×, le temps des explications.
            if (IsFirstMourning && Speed > 1f)
            {
                Speed = 1f;
            }
            // While the title menu is open, the village behind it never runs faster than 1×, even
            // if the saved speed is higher.
            float pace = IsMenuOpen ? Mathf.Min(Speed, 1f) : Speed;
            _pendingTicks += Time.deltaTime * TicksPerSecond * pace;
            // At most MaxTicksPerFrame ticks run per frame. With 6 ticks per second at speed 1, a
            // 600-tick cap only comes into play after a very long frame or at a very high speed.
            int ticks = Mathf.Min((int)_pendingTicks, MaxTicksPerFrame);
            // Any leftover above one tick is dropped rather than carried over, so a frame that hit
            // the cap never piles up debt that later frames would have to run. The remainder stays
            // between 0 and 1, which is what TickFraction reads.
            _pendingTicks = Mathf.Min(_pendingTicks - ticks, 1f);

            for (int i = 0; i < ticks; i++)
            {
                Simulation.Tick();
            }
        }

        /// <summary>La boîte de dialogue partagée par les écrans.</summary>
        public DialogView Dialog { get; private set; }
        /// <summary>
        /// A value of -1 means no skip is running, which IsSkippingNight tests for.
        /// </summary>
        private long _nightSkipEnd = -1L;
        /// <summary>
        /// A value of -1 means no speed is remembered from before a pause.
        /// </summary>
        private float _speedBeforePause = -1f;
        private const float ResearchSkipSeconds = 4f;

        /// <summary>Saute jusqu'à la fin de la recherche en cours, en quelques secondes.</summary>
        public void SkipToResearchEnd()
        {
            if (IsShowcase || IsCatchingUp || Village.CurrentResearch == null)
            {
                return;
            }
            long ticksLeft = Village.ResearchTicksLeft;
            if (ticksLeft <= 0L)
            {
                return;
            }
            // The extra tick carries the clock one step past the last research tick, so the
            // research really completes inside the skip.
            _nightSkipEnd = Village.Clock.Tick + ticksLeft + 1L;
            _nightSkipTicksPerSecond = (_nightSkipEnd - Village.Clock.Tick) / ResearchSkipSeconds;
        }

        /// <summary>Ferme les yeux jusqu'au matin.</summary>
        public void SkipNight()
        {
            if (!CanSkipNight)
            {
                return;
            }
            var clock = Village.Clock;
            var settings = Village.Settings;
            // After dusk, dawn belongs to the next day; before dawn on the same day it belongs to
            // the current day.
            int day = clock.HourOfDay >= settings.DuskHour ? clock.Day + 1 : clock.Day;
            _nightSkipEnd = GameClock.TicksAt(day, settings.DawnHour);
            // The rate is set so the whole night passes in NightSkipSeconds. For example, 600
            // ticks left over 2 s gives 300 ticks per second.
            _nightSkipTicksPerSecond = (_nightSkipEnd - clock.Tick) / NightSkipSeconds;
        }

        private void SkipNightSlice()
        {
            // Opening the menu or starting a mourning cancels the skip outright, while a pause
            // only suspends it.
            if (IsMenuOpen || Village.Mourning.IsActive)
            {
                _nightSkipEnd = -1L;
                return;
            }
            if (IsPaused)
            {
                return;
            }
            _pendingTicks += Time.deltaTime * _nightSkipTicksPerSecond;
            long remaining = _nightSkipEnd - Village.Clock.Tick;
            // This never runs past _nightSkipEnd, so the skip stops exactly at dawn or at the end
            // of the research. It also never runs more than MaxTicksPerFrame ticks in one frame.
            int ticks = (int)Math.Min(Math.Min((long)_pendingTicks, remaining), MaxTicksPerFrame);
            _pendingTicks = Mathf.Min(_pendingTicks - ticks, 1f);
            for (int i = 0; i < ticks; i++)
            {
                Simulation.Tick();
            }
            if (Village.Clock.Tick >= _nightSkipEnd)
            {
                _nightSkipEnd = -1L;
                _pendingTicks = 0f;
            }
        }

        private void DispatchAbsenceEvents()
        {
            _absenceEventsPending = false;
            IsCatchingUp = true;
            // IsCatchingUp is cleared even if a listener throws, so CanSkipNight and
            // SkipToResearchEnd are not left blocked.
            try
            {
                var events = Village.Events.Pending;
                for (int i = 0; i < events.Count; i++)
                {
                    EventRaised?.Invoke(events[i]);
                }
                Village.Events.Clear();
                if (_absenceReport != null)
                {
                    Notice?.Invoke("Pendant ton absence : " + _absenceReport.DurationText + " de vie au village.");
                }
            }
            finally
            {
                IsCatchingUp = false;
            }
            // Saving right after the catch-up keeps the already-played absence from being replayed
            // on the next launch.
            SaveNow();
        }

        private void ShowAbsenceReport()
        {
            // The report waits until no dialog or menu is open, then shows only once.
            if (_absenceReport == null || Dialog == null || Dialog.IsOpen || IsMenuOpen)
            {
                return;
            }
            var report = _absenceReport;
            _absenceReport = null;
            Dialog.Show("Pendant ton absence",
                GameTexts.Typo(report.DurationText + " de vie au village.\n\n" + string.Join("\n", report.Lines())),
                DialogView.Option("Au village !", null, true));
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                // Going to the background saves at once, because a mobile app may be killed
                // without ever coming back.
                _backgroundSince = DateTime.UtcNow;
                SaveNow();
                return;
            }
            if (_slot == null)
            {
                return;
            }
            if (_backgroundSince.HasValue && Village != null)
            {
                // Time spent in the background earns knowledge just like time away between
                // launches.
                Village.GainKnowledgeFromTime((DateTime.UtcNow - _backgroundSince.Value).TotalSeconds, true);
            }
            _backgroundSince = null;
            CloudSync.Instance.Heartbeat(_slot);
        }

        private void OnApplicationQuit()
        {
            // The account's quit path has already saved and uploaded; a new save would no longer
            // match the upload.
            if (!_readyToQuit) SaveNow();
        }

        private void ResumeSpeed()
        {
            // A negative value means there is no remembered speed, so a second call does nothing.
            if (_speedBeforePause < 0f)
            {
                return;
            }
            Speed = _speedBeforePause;
            _speedBeforePause = -1f;
        }

        public void OpenMenu(MainMenuView.Page page = MainMenuView.Page.News)
        {
            IsMenuOpen = true;
            // Opening the title menu clears the pause flag without restoring speed; CloseMenu
            // calls ResumeSpeed for that.
            IsPaused = false;
            SaveNow();
            for (int i = 0; i < _interface.Count; i++)
            {
                _interface[i].enabled = false;
            }
            _menu.Open(page);
        }

        public void OpenPauseMenu()
        {
            if (IsMenuOpen || IsPaused)
            {
                return;
            }
            IsPaused = true;
            _speedBeforePause = Speed;
            Speed = 0f;
            _pause.Open();
        }

        public void ClosePauseMenu()
        {
            IsPaused = false;
            ResumeSpeed();
        }

        public void ReturnToTitle(MainMenuView.Page page = MainMenuView.Page.News)
        {
            GameSession.PendingTitlePage = page;
            // The pause menu's pause is lifted before saving, as in OpenMenu, so the save keeps
            // the player's own speed.
            ClosePauseMenu();
            SaveNow();
            CloudSync.Instance.Leave(_slot);
            GameSession.TitleScreenDone = false;
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        public void CloseMenu()
        {
            // The showcase has no village to return to, so the menu cannot be closed there.
            if (_slot == null)
            {
                return;
            }
            IsMenuOpen = false;
            GameSession.TitleScreenDone = true;
            ResumeSpeed();
            for (int i = 0; i < _interface.Count; i++)
            {
                _interface[i].enabled = true;
            }
        }

        public void StartNewVillage(string name, BiomeType biome, int seed)
        {
            SaveNow();
            CloudSync.Instance.Leave(_slot);
            GameSession.PendingNewVillage = new GameSession.NewVillage
            { Name = name, Biome = biome, Seed = seed };
            GameSession.TitleScreenDone = true;
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        public void LoadVillage(SaveSlot slot)
        {
            // Choosing the village already running just closes the menu, with no reload.
            if (_slot != null && slot.Id == _slot.Id)
            {
                CloseMenu();
                return;
            }
            SaveNow();
            CloudSync.Instance.Leave(_slot);
            GameSession.PendingSlot = slot.Id;
            GameSession.TitleScreenDone = true;
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
        }

        public void SaveNow()
        {
            _nextAutosave = Time.unscaledTime + AutosaveSeconds;
            if (_slot == null || Village == null)
            {
                return;
            }

            try
            {
                // The paused state goes into the save, so loading it resumes paused and skips the
                // catch-up.
                Village.IsPaused = IsPaused || Speed <= 0f;
                _slot.Save(Village, DateTime.UtcNow);
                Journal.Save(_slot.JournalPath);
                SavePreferences();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Sauvegarde impossible : {ex}");
                // If the local save fails, nothing is sent to the cloud for this round, though the
                // next autosave is still scheduled.
                return;
            }

            CloudSync.Instance.Heartbeat(_slot);
            CloudSync.Instance.SendOfferings(_slot, Village);
            CloudSync.Instance.SendGifts(_slot, Village);
        }

        private bool OnWantsToQuit()
        {
            // Quitting is delayed only for a real village with an account, so the cloud lock can
            // be released first.
            if (_readyToQuit || _slot == null || !PlayerProfile.HasAccount)
            {
                return true;
            }

            // Repeated quit requests while waiting start only one coroutine.
            if (!_quitting)
            {
                _quitting = true;
                SaveNow();
                StartCoroutine(QuitAfterLeaving());
            }
            return false;
        }

        private System.Collections.IEnumerator QuitAfterLeaving()
        {
            bool left = false;
            CloudSync.Instance.Leave(_slot, () => left = true);
            // The wait lasts at most 6 real seconds, after which the game quits even if the cloud
            // never answers.
            float limit = Time.unscaledTime + 6f;
            while (!left && Time.unscaledTime < limit)
            {
                yield return null;
            }
            // _readyToQuit lets the second Application.Quit pass through OnWantsToQuit.
            _readyToQuit = true;
            Application.Quit();
        }

        private void OnLockLost(string message)
        {
            if (_slot == null)
            {
                return;
            }

            GameSession.PendingMessageTitle = "Village ouvert ailleurs";
            GameSession.PendingMessage = message;
            ReturnToTitle();
        }

        private void OnCloudNotice(string message)
        {
            Notice?.Invoke(message);
        }

        private void SavePreferences()
        {
            // While paused, the speed from before the pause is kept, so a pause is not stored as
            // speed 0.
            PlayerPrefs.SetFloat(SpeedKey, _speedBeforePause >= 0f ? _speedBeforePause : Speed);
            if (_camera != null)
            {
                var target = _camera.Target;
                PlayerPrefs.SetString(CameraKey + _slot.Id,
                    FormattableString.Invariant($"{target.x};{target.z};{_camera.Yaw};{_camera.Distance};{_camera.Pitch}"));
            }

            PlayerPrefs.Save();
        }

        private void RestoreCamera()
        {
            string saved = PlayerPrefs.GetString(CameraKey + _slot.Id,
                PlayerPrefs.GetString(LegacyCameraKey, string.Empty));
            string[] parts = saved.Split(';');
            // Four fields is the older format without pitch, five includes pitch; anything else is
            // ignored.
            if (parts.Length != 4 && parts.Length != 5)
            {
                return;
            }

            var values = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                {
                    return;
                }
            }

            _camera.Restore(new Vector3(values[0], 0f, values[1]), values[2], values[3]);
            if (parts.Length == 5)
            {
                // A saved pitch is clamped to 20–85°.
                _camera.Pitch = Mathf.Clamp(values[4], 20f, 85f);
            }
        }

        [SerializeField]
        private int _seed = 42;

        /// <summary>Durée d'un jour de jeu en minutes réelles, à la vitesse x1.</summary>
        [SerializeField]
        [Tooltip("Durée d'un jour de jeu en minutes réelles, à la vitesse x1.")]
        private float _realMinutesPerGameDay = 4f;

        private readonly List<Behaviour> _interface = new List<Behaviour>();

        public Journal Journal { get; } = new Journal();

        public float Speed { get; set; } = 1f;

        private static readonly string[] StarterBuildings =
            { "hut_double", "hut_double", "hut_single", "gatherer_hut", "hunting_lodge", "woodcutter" };

        private static readonly string[] ShowcaseBuildings =
            { "hut_double", "longhouse", "hut_double", "gatherer_hut", "hut_single", "woodcutter", "hut_double", "hunting_lodge" };
    }

}
