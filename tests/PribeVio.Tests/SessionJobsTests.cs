using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PribeVio.Game;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Jobs inside a village: pause, speed, night, research skip, absence, loss, camera, onboarding.</summary>
    public class SessionJobsTests
    {
        private const string Offline = "-essai --pref server.url=http://127.0.0.1:9";

        // The "Continuer" card of the title screen (its caption is a label over a blank button).
        private const string Continue = "frames 10\nclick 198 234\nframes 120\n";
        // The top bar shows once the icons are made (about 200 frames); its speed buttons have no text.
        private const string TopBar = "frames 200\n";
        private const string Pause = "click 1150 42\n", Normal = "click 1194 42\n", Fast = "click 1238 42\n";

        // A save time a little ahead: the game counts no absence, however long a loaded machine takes to start it.
        private static DateTime JustNow => DateTime.UtcNow.AddMinutes(5);

        /// <summary>A village saved into the data folder as the game left it at <paramref name="savedAt"/>.</summary>
        private static void SaveVillage(string data, DateTime savedAt, Action<Village> prepare = null)
        {
            Village village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 7 });
            village.Name = "Lac Bleu";
            prepare?.Invoke(village);
            new SaveSlot("essai", Path.Combine(data, "villages", "essai")).Save(village, savedAt);
        }

        /// <summary>The village of the data folder's only slot, as last saved.</summary>
        private static Village LoadVillage(string data)
        {
            var slot = new SaveSlot("", Directory.GetDirectories(Path.Combine(data, "villages")).Single());
            Assert.True(slot.TryLoad(StoneAgeContent.Create(), new SimulationSettings(), out Village village, out _, out _));
            return village;
        }

        private static void TickUntil(Village village, Func<bool> done)
        {
            var simulation = new VillageSimulation(village);
            while (!done()) simulation.Tick();
        }

        /// <summary>The saved view of the village: x, z, yaw, distance, pitch.</summary>
        private static float[] Camera(string data)
        {
            string prefs = File.ReadAllText(Path.Combine(data, "playerprefs.json"));
            string saved = System.Text.Json.JsonDocument.Parse(prefs).RootElement.GetProperty("strings").GetProperty("camera.essai").GetString();
            return saved.Split(';').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void ThePauseMenuStopsTheClockSavesAndLeadsBackToTheTitle()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow);

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "key escape\nwait 10\nclick Sauvegarder\nframes 2\nscreen\n"
                + "click Reprendre\nwait 10\nkey escape\nclick Quitter\nframes 10\nscreen\nquit\n");

            Assert.Matches(@"(?m)^label .*\] Pause$", screen);
            Assert.Contains("Lac Bleu est sauvegardé.", screen);
            Assert.Matches(@"(?m)^button .*\] Nouveau village$", screen);
            // 7 h, then 2 s and 10 s at speed 1 (an hour); the 10 s under the menu count for nothing.
            Village saved = LoadVillage(data);
            Assert.InRange(saved.Clock.HourOfDay, 8f, 8.5f);
            // The menu's own pause is not saved: the village comes back running.
            Assert.False(saved.IsPaused);
        }

        [Fact]
        public void TheSpeedButtonsRunTheClockThreeTimesFasterOrStopIt()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow);

            PlayerTests.RunPlayer(data, Continue + TopBar + Fast + "wait 10\n" + Pause + "wait 10\nquit\n");

            // About 5 s at x1 (half an hour), then 10 s at x3 (3 hours); the pause keeps the rest.
            Village saved = LoadVillage(data);
            Assert.True(saved.IsPaused);
            Assert.InRange(saved.Clock.HourOfDay, 10.4f, 10.8f);
        }

        [Fact]
        public void DuringTheFirstMourningTheFastSpeedIsRefused()
        {
            string data = PlayerTests.NewDataFolder();
            // Out of the tutorial, the eldest reaches its lifespan: at the death hour it joins the tree.
            SaveVillage(data, JustNow, village =>
            {
                village.Tutorial.IsActive = false;
                village.Evtador[0].AgeDays = village.LifespanOf(village.Evtador[0]);
                TickUntil(village, () => village.Mourning.IsActive);
            });

            PlayerTests.RunPlayer(data, Continue + TopBar + Fast + "wait 10\nquit\n");

            // At x3 the 2 hours of mourning would be over; at x1 about 1 h 30 has gone by.
            Village saved = LoadVillage(data);
            Assert.True(saved.Mourning.IsActive);
            Assert.InRange(saved.Clock.HourOfDay, 10.4f, 10.8f);
        }

        [Fact]
        public void SkippingTheNightRunsTheVillageToDawnInTwoSeconds()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow, village => TickUntil(village, () => village.Clock.HourOfDay >= 22f));

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + TopBar + "click Passer la nuit\nframes 10\nscreen\nwait 2\nscreen\nquit\n");

            Assert.Contains("Le jour se lève…", screen);
            // By day the button is gone.
            Assert.DoesNotMatch(@"(?s)Le jour se lève.*Passer la nuit", screen);
            Village saved = LoadVillage(data);
            Assert.Equal(1, saved.Clock.Day);
            Assert.InRange(saved.Clock.HourOfDay, 6f, 6.2f);
        }

        [Fact]
        public void TheFirstResearchOfTheTutorialIsFastForwardedToItsEnd()
        {
            string data = PlayerTests.NewDataFolder();
            // Every step but the campfire and the warehouse is done: a finished campfire ends its step at
            // the first tick, and the warehouse step tells of knowledge, then opens the tree on "preservation".
            SaveVillage(data, JustNow, village =>
            {
                village.Tutorial.DoneMask = (1 << Tutorial.StepCount) - 1 & ~(1 << (int)TutorialStep.Campfire) & ~(1 << (int)TutorialStep.Warehouse);
                Assert.True(village.TryFindPlacement("campfire", village.Center.Origin, 20, out GridPos spot));
                village.TryPlace("campfire", spot, out Building campfire);
                village.CompleteConstruction(campfire);
                village.AddKnowledge(50f);
                village.IsPaused = true;
            });
            // Paused as saved: the x1 button starts the clock.
            string script = Continue + TopBar + Normal + "frames 30\nclick Suivant\nclick Suivant\nclick Compris\nframes 5\n"
                + "click Rechercher\nframes 3\nscreen\nclick Accélérer le temps\nwait 5\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, script);

            Assert.Contains("Ta première recherche", screen);
            Village saved = LoadVillage(data);
            Assert.True(saved.IsResearched("preservation"));
            // Its 3 game hours went by in the 4 s of the skip; 5 s at x1 would be half an hour.
            Assert.InRange(saved.Clock.HourOfDay, 10f, 10.5f);
        }

        [Fact]
        public void ComingBackAfterAnAbsenceCatchesUpAndTellsWhatHappened()
        {
            string data = PlayerTests.NewDataFolder();
            // One real minute away is 6 game hours at 6 ticks a second: short enough to wake at once.
            SaveVillage(data, DateTime.UtcNow.AddMinutes(-1));

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "screen\nclick Au village\nquit\n");

            Assert.Contains("Pendant ton absence", screen);
            Assert.Contains("6 heures de vie au village.", screen);
            Assert.InRange(LoadVillage(data).Clock.HourOfDay, 13f, 13.5f);
        }

        [Fact]
        public void AVillageWhoseLastMimoDiesShowsTheLostCardThatLeadsToANewVillage()
        {
            string data = PlayerTests.NewDataFolder();
            // Out of the tutorial, the last mimo has had no water for days: it dies at the first midnight away.
            SaveVillage(data, DateTime.UtcNow.AddMinutes(-3), village =>
            {
                village.Tutorial.IsActive = false;
                while (village.Population > 1) village.RemoveMimo(village.Evtador[1]);
                village.Evtador[0].ThirstyDays = village.Settings.ThirstDaysBeforeDeath;
            });

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "screen\nclick Au village\nframes 2\nclick Fonder un nouveau village\nframes 10\nscreen\nquit\n");

            Assert.Contains("Le village s'est vidé", screen);
            Assert.Contains("Le village a vécu 2 jours", screen);
            Assert.Contains("Fonder le village", screen);
        }

        [Fact]
        public void KeysAndADragOnTheMapMoveTurnAndTiltTheView()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow);
            // Each tap holds a key for one frame (1/60 s): E turns 90°/s, T tilts 40°/s, D moves right.
            string keys = string.Concat(Enumerable.Repeat("key e\nkey t\nkey d\n", 10));

            // A wheel notch away from the player brings the view 10 % closer.
            PlayerTests.RunPlayer(data, Continue + keys + "drag 640 300 540 300\nwheel 640 400 -1\nquit\n");

            float[] view = Camera(data);
            Assert.Equal(60f, view[2], 2);
            Assert.Equal(50f + 400f / 60f, view[4], 2);
            Assert.Equal(23.4f, view[3], 2);
            Assert.NotEqual(64.5f, view[0]);
            Assert.NotEqual(64.5f, view[1]);
        }

        [Fact]
        public void ASavedViewOffLimitsIsBroughtBackAndADragFromAPanelMovesNothing()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow);

            // The drag starts on the "Premiers pas" panel.
            PlayerTests.RunPlayer(data, Continue + "drag 150 200 450 250\nquit\n", Offline + " --pref camera.essai=-50;-50;30;500;95");

            // The round map keeps the target on its disc; distance and pitch go back to their limits.
            float[] view = Camera(data);
            Assert.Equal(new[] { 21.57f, 21.57f, 30f, 60f, 85f }, view.Select(v => MathF.Round(v, 2)));
        }

        [Fact]
        public void TheMinimapPointsTheViewOpensTheSeasonsAndBringsItHome()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow);

            // The map of the minimap spans about 64-128 x 572-636; the ring around it opens the seasons.
            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "click 80 575\nclick 140 604\nframes 3\nscreen\nquit\n");

            Assert.Contains("Les saisons et l'hiver", screen);
            float[] view = Camera(data);
            Assert.True(view[0] < 40f && view[1] > 110f, string.Join(";", view));

            // The home button, top left of the box, goes back to the village centre.
            PlayerTests.RunPlayer(data, Continue + "click 29 571\nquit\n");

            Assert.Equal(new[] { 64.5f, 64.5f }, Camera(data).Take(2));
        }

        [Fact]
        public void ARowOfTheSitesListShowsTheSiteAndOpensItsSheet()
        {
            string data = PlayerTests.NewDataFolder();
            GridPos spot = default;
            SaveVillage(data, JustNow, village =>
            {
                Assert.True(village.TryFindPlacement("hut_single", village.Center.Origin.Offset(15, 15), 20, out spot));
                village.TryPlace("hut_single", spot, out _);
            });

            // The list of sites sits above the minimap, one 24-high row a site.
            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "click 100 524\nframes 3\nscreen\nquit\n");

            Assert.Contains("En chantier : 0 %", screen);
            Assert.Equal(new[] { spot.X + 0.5f, spot.Y + 0.5f }, Camera(data).Take(2));
        }

        // Founds "Lac Bleu" from the title; the welcome opens on its first page, the name field.
        private const string Found = "frames 10\nclick Nouveau village\nframes 5\nclick 880 320\n";

        private static string FoundAndName(string name)
            => Found + string.Concat(Enumerable.Repeat("key backspace\n", 30)) + "type Lac Bleu\nclick Fonder le village\nframes 30\n"
               + "click 1000 404\n" + string.Concat(Enumerable.Repeat("key backspace\n", 20)) + "type " + name + "\nclick Suivant\nframes 3\nscreen\n";

        [Fact]
        public void TheWelcomeTakesThePlayersNameAndHandsOverToTheTutorial()
        {
            string data = PlayerTests.NewDataFolder();

            var (_, screen) = PlayerTests.RunPlayer(data, FoundAndName("Anna") + "wait 10\nclick Passer\nframes 3\nscreen\nwait 10\nquit\n");

            Assert.Contains("Bonjour Anna\u00a0! Je m'appelle", screen);
            Assert.Contains("\"player.name\": \"Anna\"", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
            Assert.Contains("Premiers pas", screen);
            // The welcome holds the clock at 7 h; once it is closed, 10 s at speed 1 are an hour.
            Assert.InRange(LoadVillage(data).Clock.HourOfDay, 8f, 8.2f);
        }

        [Fact]
        public void AnInvalidNameInTheWelcomeIsIgnored()
        {
            string data = PlayerTests.NewDataFolder();

            var (_, screen) = PlayerTests.RunPlayer(data, FoundAndName("Anna!") + "quit\n");

            Assert.Matches("Bonjour Mimo-[0-9]+\u00a0!", screen);
            Assert.Matches("\"player.name\": \"Mimo-[0-9]+\"", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
        }

        [Fact]
        public void TheFirstStepsPanelFollowsThePathAroundTheFestivalPlace()
        {
            string data = PlayerTests.NewDataFolder();
            GridPos a = default, b = default;
            SaveVillage(data, JustNow, village => Assert.True(village.FestivalRing(out a, out b)));
            // The path tool, then each golden corner in turn and back to the first.
            string corners = string.Concat(new[] { 0, 1, 2, 3, 0 }.Select(i =>
            {
                GridPos corner = Village.FestivalRingCorner(a, b, i);
                return $"tile {corner.X} {corner.Y}\nframes 3\n" + (i == 1 ? "screen\n" : "");
            }));

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "click 1047 615\nframes 3\n" + corners
                + "frames 5\nscreen\nclick Replier\nframes 3\nscreen\nquit\n");

            Assert.Contains("Le tour de la place  ·  1/4 côtés", screen);
            // The step is done; the next one offers only the gatherer's hut, under "Alimentation".
            Assert.Contains("Cueillette  ·  0/2 travailleurs", screen);
            Assert.Matches(@"(?m)^label .*\] Alimentation$", screen);
            Assert.Matches(@"(?m)^button .*\] Ouvrir$", screen);
        }

        /// <summary>A village paused three ticks before its first festival (no tip opens in the catch-up of an absence).</summary>
        private static string VillageBeforeTheFestival()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data, JustNow, village =>
            {
                long start = village.Settings.NextFestivalStartTick(village.Clock.Tick);
                TickUntil(village, () => village.Clock.Tick >= start - 3);
                village.IsPaused = true;
            });
            return data;
        }

        [Fact]
        public void TheFirstFestivalOfAVillageExplainsTheGiftOfTheTree()
        {
            string data = VillageBeforeTheFestival();

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + TopBar + Normal + "frames 60\nscreen\nclick Compris\nquit\n");

            Assert.Contains("Le cadeau de l'Arbre", screen);
            Assert.Contains("\"tip.fete.essai\": 1", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
        }

        [Fact]
        public void TheGiftOfTheTreeIsExplainedOnlyOnce()
        {
            string data = VillageBeforeTheFestival();

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + TopBar + Normal + "frames 60\nscreen\nquit\n", Offline + " --pref tip.fete.essai=1");

            Assert.Contains("Fête de l'Arbre de vie !", screen);
            Assert.DoesNotContain("Le cadeau de l'Arbre", screen);
        }
    }
}
