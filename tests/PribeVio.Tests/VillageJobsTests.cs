using System;
using System.IO;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Villagers, work, knowledge and the report panels (§7–9), played on a village past its tutorial.</summary>
    public class VillageJobsTests
    {
        // "Charger" lists the one village of the data folder; the icons are ready and the top bar in after ~300 frames.
        private const string Load = "frames 10\nclick Charger\nframes 3\nclick Jouer\nframes 300\n";

        // A founded village (5 evtador, seed 7) whose tutorial is over, saved as the game's only slot.
        private static string SaveVillage(Action<Village> setup)
        {
            var village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 7 });
            village.Name = "Essai";
            village.Tutorial.IsActive = false;
            setup(village);
            return PlayerTests.SaveAsOnlyVillage(village);
        }

        private static Building Build(Village village, string id)
        {
            Assert.True(village.TryFindPlacement(id, village.Map.Center, 60, out GridPos spot));
            Assert.Equal(PlacementResult.Ok, village.TryPlace(id, spot, out Building building));
            village.CompleteConstruction(building);
            return building;
        }

        private static string Play(string data, string script) => PlayerTests.RunPlayer(data, Load + script + "screen\nquit\n").Screen;

        private static string Tile(Building building) => $"tile {building.Origin.X} {building.Origin.Y}\nframes 5\n";

        // G1: "+" of the sheet hires the nearest unemployed, "×" of the worker sends them home.
        [Fact]
        public void BuildingSheetHiresAndRemovesAWorker()
        {
            Building woodcutter = null;
            string data = SaveVillage(v => woodcutter = Build(v, "woodcutter"));

            string screen = Play(data, Tile(woodcutter) + "click 990 210\nframes 3\nscreen\nclick 1007 191\nframes 3\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("Travailleurs 1/2", pages[1]);
            Assert.Contains("Sans emploi : 2", pages[1]);
            Assert.Contains("Travailleurs 0/2", pages[2]);
            Assert.Contains("Sans emploi : 3", pages[2]);
        }

        // G1 check: with nobody unemployed the free slot's "+" is disabled and says why.
        [Fact]
        public void BuildingSheetRefusesToHireWhenNobodyIsUnemployed()
        {
            Building woodcutter = null;
            string data = SaveVillage(v =>
            {
                woodcutter = Build(v, "woodcutter");
                Building gatherer = Build(v, "gatherer_hut");
                v.AssignWorker(gatherer);
                v.AssignWorker(gatherer);
                v.AssignWorker(woodcutter);
            });

            string screen = Play(data, Tile(woodcutter));

            Assert.Contains("Travailleurs 1/2", screen);
            Assert.Matches(@"button .*\(off\) \+", screen);
            Assert.Contains("Personne n'est sans emploi : retire d'abord un travailleur ailleurs.", screen);
        }

        // G2: the jobs chip opens "Les emplois"; "+", "-", the priority arrows and the new-evtador box act on the village.
        [Fact]
        public void JobsPanelHiresDismissesAndOrdersJobs()
        {
            string data = SaveVillage(v => { Build(v, "gatherer_hut"); Build(v, "woodcutter"); });

            // Row 1 (gatherer): "+" twice, "-" once; row 2 (woodcutter): "+", then its up arrow; then the box.
            string screen = Play(data, "click 740 40\nframes 5\nclick 567 368\nframes 2\nclick 567 368\nframes 2\n"
                + "click 465 368\nframes 2\nclick 567 414\nframes 2\nclick 207 403\nframes 2\nclick 210 323\nframes 2\n");

            Assert.Contains("Les emplois", screen);
            Assert.Contains("1 mimo sans emploi", screen);
            Assert.Matches(@"\[270,348 180x22\] Bûcheron\n.*1 / 2 postes", screen);
            Assert.Matches(@"\[270,394 180x22\] Cabane de cueillette\n.*1 / 2 postes", screen);
            Village saved = PlayerTests.Saved(data);
            Assert.True(saved.AutoAssignNewEvtador);
            Assert.True(saved.JobPriority(saved.Definitions.Building("woodcutter")) < saved.JobPriority(saved.Definitions.Building("gatherer_hut")));
        }

        // G2 checks: "-" is disabled without workers, "+" once the line is full, the arrows at the top and bottom.
        [Fact]
        public void JobsPanelDisablesWhatCannotAct()
        {
            string data = SaveVillage(v => { Build(v, "gatherer_hut"); Build(v, "woodcutter"); });

            string screen = Play(data, "click 740 40\nframes 5\nclick 567 368\nframes 2\nclick 567 368\nframes 2\n");

            Assert.Contains("button    [450,399 30x30] (off) -", screen);
            Assert.Contains("button    [552,353 30x30] (off) +", screen);
            Assert.Contains("button    [192,347 28x20] (off) ", screen);
            Assert.Contains("button    [192,415 28x20] (off) ", screen);
        }

        // G3: a tap near a villager opens their sheet: doing, mood, work, home; "Voir" centres on them.
        [Fact]
        public void TapNearAVillagerOpensTheirSheet()
        {
            Mimo mimo = null;
            string data = SaveVillage(v => mimo = v.Evtador[0]);

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\nclick Charger\nframes 3\nclick Jouer\nframes 3\n"
                + $"tile {mimo.Tile.X} {mimo.Tile.Y}\nframes 5\nscreen\nclick Voir\nframes 5\nquit\n");

            Assert.Matches(@"label .*\] " + mimo.Name + "\n", screen);
            Assert.Contains("Adulte, ", screen);
            Assert.Contains("Travail : ", screen);
            Assert.Contains("Maison : aucune", screen);
            Assert.Matches(@"button .*\] Voir\n", screen);
        }

        // G4: the day chip opens the workday; the slider at its right end gives 4 h more work, saved in the village.
        [Fact]
        public void WorkdaySliderLengthensTheWorkDay()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 1050 40\nframes 5\ndrag 983 280 1170 280\nframes 3\n");

            Assert.Contains("La journée des evtador", screen);
            Assert.Contains("Travail 6 h – 20 h (14 h)", screen);
            Assert.Contains("Repos 23 h – 4 h (5 h)", screen);
            Assert.Equal(4f, PlayerTests.Saved(data).NightShortening);
        }

        // G5: the journal's alert boxes count who is unemployed or homeless; a box opens the villagers panel.
        [Fact]
        public void AlertsOpenTheVillagersOverview()
        {
            string data = SaveVillage(v => Build(v, "woodcutter"));

            string screen = Play(data, "click 1142 638\nframes 5\nscreen\nclick 1003 264\nframes 5\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("Attention : pas de puits !", pages[1]);
            Assert.Matches(@"Sans emploi\n.*\] 3\n", pages[1]);
            Assert.Contains("Les evtador", pages[2]);
            Assert.Matches(@"Sans logement\n.*\] 5\n", pages[2]);
            Assert.Contains("La courbe commence demain", pages[2]);
        }

        // H1: the knowledge chip opens the tree on the suggested research; "Rechercher" spends its materials and runs it.
        [Fact]
        public void ResearchStartsFromTheTree()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 264 40\nframes 5\nclick Rechercher\nframes 5\n");

            Assert.Contains("L'arbre du savoir", screen);
            Assert.Contains("En cours : 0 %, encore 3 h", screen);
            Village saved = PlayerTests.Saved(data);
            Assert.Equal("preservation", saved.CurrentResearch.Id);
            Assert.Contains("Les evtador se mettent à chercher : Stockage & Conservation.", File.ReadAllText(Path.Combine(data, "villages", "essai", "journal.txt")));
        }

        // H1 check: a research whose knowledge is missing keeps its button disabled and says what is missing.
        [Fact]
        public void ResearchWithoutEnoughKnowledgeIsRefused()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 264 40\nframes 5\nclick 40 326\nframes 5\n");

            Assert.Contains("Outils taillés", screen);
            Assert.Contains("Il faut encore 15 points de savoir", screen);
            Assert.Contains("(off) Rechercher", screen);
            Assert.Null(PlayerTests.Saved(data).CurrentResearch);
        }

        // 30 evtador and the age research done (bronze: the mine, the smelter and the stone circle are its key buildings).
        private static void ReadyForAge(Village village, params string[] keyBuildings)
        {
            village.GrantResearch(village.Definitions.Research("bronze"));
            while (village.Population < 30) village.AddMimo(30);
            village.Definitions.Building("smelter").FirstIsFree = true;
            foreach (string id in keyBuildings) Build(village, id);
        }

        // H2: when all is ready the age card comes by itself; a tap on it enters the modern age and saves.
        [Fact]
        public void AgeCardAdvancesTheVillage()
        {
            string data = SaveVillage(v => ReadyForAge(v, "mine", "smelter", "stone_circle"));

            string screen = Play(data, "frames 100\nclick 640 400\nframes 30\n");

            Assert.Contains("L'âge moderne !", screen);
            Assert.Equal(2, PlayerTests.Saved(data).Age);
        }

        // H2 check: a key building missing, the card lists it and the tap does not advance; "Plus tard" folds it to a banner.
        [Fact]
        public void AgeCardListsWhatIsMissing()
        {
            string data = SaveVillage(v => ReadyForAge(v, "mine"));

            string screen = Play(data, "frames 100\nscreen\nclick Plus tard\nframes 10\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("· Four de fonte terminé | · Cercle de pierres terminé", pages[0] + pages[1]);
            Assert.Contains("est terminée. Touche ici pour voir ce qui manque.", pages[2]);
            Assert.Equal(1, PlayerTests.Saved(data).Age);
        }

        // H3: hovering the knowledge chip shows the points and today's gain; a point comes every 1 min 30 of play.
        [Fact]
        public void KnowledgeGrowsWhilePlaying()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "wait 95\ndrag 500 40 264 40\nframes 5\n");

            Assert.Contains("Savoir : 1 points", screen);
            Assert.Contains("+0 hier · +1 aujourd'hui", screen);
            Assert.Contains("Conseil : Stockage & Conservation", screen);
        }

        // I1: the materials chip opens production; the balance box switches the top bar to ±/day and is kept in the prefs.
        [Fact]
        public void ProductionPanelSwitchesTheTopBarToBalances()
        {
            string data = SaveVillage(v => Build(v, "woodcutter"));

            string screen = Play(data, "click 86 42\nframes 5\nscreen\nclick 700 157\nframes 3\nclick 1051 155\nframes 3\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("Production", pages[1]);
            Assert.Matches(@"\] Bois\n.*\+0   -0\n.*\] 72\n", pages[1]);
            Assert.Contains("label     [22,48 64x24] ±0/j", pages[2]);
            Assert.Contains("\"hud.balance\": 1", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
        }

        // I2: production's warehouse button opens the storage; "+"/"–" step a season's winter share by 5, never below 0.
        [Fact]
        public void StoragePanelSetsWinterShares()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 86 42\nframes 5\nclick 967 155\nframes 5\n"
                + "click 680 248\nframes 2\nclick 680 248\nframes 2\nclick 606 248\nframes 2\nclick 718 248\nframes 2\n");

            Assert.Contains("Stockage", screen);
            Assert.Contains("label     [622,232 42x32] 5 %", screen);
            Assert.Contains("label     [734,232 42x32] 0 %", screen);
            Village saved = PlayerTests.Saved(data);
            Assert.Equal(5, saved.WinterShare(saved.Definitions.Resource("wood"), Season.Spring));
            Assert.Equal(0, saved.WinterShare(saved.Definitions.Resource("wood"), Season.Summer));
        }

        // I3: the snowflake chip opens the seasons panel: the year ring and how long the reserves hold.
        [Fact]
        public void SeasonsPanelTellsTheWinterReadiness()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 332 42\nframes 5\n");

            Assert.Contains("Les saisons et l'hiver", screen);
            Assert.Contains("Nous sommes au printemps, jour 1 sur 17 : l'hiver arrive dans 51 jours.", screen);
            Assert.Contains("Aujourd'hui : 36 %, la nourriture couvre 6 jours sur 17", screen);
        }

        // The last minutes of spring: the first day of summer comes a few seconds after the load.
        private static void EndOfSpring(Village village)
        {
            long end = GameClock.TicksAt(16, 23.8f);
            while (village.Clock.Tick < end) village.Clock.Advance();
        }

        // I4: the season report opens by itself on the first day of a new season; "Année" is disabled in the first year.
        [Fact]
        public void SeasonReportOpensOnANewSeason()
        {
            string data = SaveVillage(EndOfSpring);

            string screen = Play(data, "wait 20\n");

            Assert.Contains("Été · jour 1 / 17", screen);
            Assert.Contains("Bilan du printemps, année 1  ·  17 jours", screen);
            Assert.Contains("(off) Année", screen);
            Assert.Contains("L'hiver à venir : dans 34 jours", screen);
        }

        // I5: the simulation's events go to the journal panel and to journal.txt.
        [Fact]
        public void JournalKeepsTheVillageEvents()
        {
            string data = SaveVillage(EndOfSpring);

            string screen = Play(data, "wait 20\nclick X\nframes 2\nclick 1142 638\nframes 5\n");

            Assert.Contains("les 10 derniers jours", screen);
            Assert.Contains("L'été commence : les baies abondent.", screen);
            Assert.Contains("L'été commence", File.ReadAllText(Path.Combine(data, "villages", "essai", "journal.txt")));
        }

        // I6: Nopa's round reads the advice; "Les emplois" opens the jobs panel; the round is marked read.
        [Fact]
        public void NopaAdviceLeadsToTheJobs()
        {
            string data = SaveVillage(v => { Build(v, "woodcutter"); Build(v, "gatherer_hut"); Build(v, "hut_double"); });

            string screen = Play(data, "click 1232 536\nframes 5\nscreen\nclick Les emplois\nframes 5\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("Bilan du début du printemps", pages[1]);
            Assert.Contains("Il manque 4 travailleurs", pages[1]);
            Assert.Contains("3 mimos sans emploi", pages[2]);
            Assert.Contains("\"conseils.vu.essai\": 0", File.ReadAllText(Path.Combine(data, "playerprefs.json")));
        }

        // I8: the "img/s" label opens the probe; its switches flip and "Fermer" closes it.
        [Fact]
        public void PerformanceProbeSwitchesAndCloses()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click img/s\nframes 70\nclick Ombres\nframes 2\nclick Evtador :\nframes 2\nclick Cible\nframes 2\n"
                + "screen\nclick Fermer\nframes 3\n");

            string[] pages = screen.Split("label     [0,659");
            Assert.Contains("60.0 img/s", pages[1]);
            Assert.Contains("Ombres : non", pages[1]);
            Assert.Contains("Evtador : non", pages[1]);
            Assert.Contains("Cible : 60 img/s", pages[1]);
            Assert.DoesNotContain("Fermer", pages[2]);
        }
    }
}
