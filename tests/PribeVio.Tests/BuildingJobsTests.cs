using System;
using System.IO;
using System.Linq;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Building and land (§6): the build bar, the tools and the building sheet, on a village past its tutorial.</summary>
    public class BuildingJobsTests
    {
        // "Continuer" on the title opens the only village; the top bar is in after ~200 frames.
        private const string Load = "frames 10\nclick 198 234\nframes 240\n";
        // Scrolls a tall building sheet to its end.
        private const string ScrollSheet = "drag 1100 480 1100 130\nframes 5\n";

        // A village of seed 1 (so the tiles below are known), its tutorial done, saved paused so the
        // game loads it without a catch-up, as the game's only slot.
        private static string SaveVillage(Action<Village> setup)
        {
            var village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 1 }, null);
            village.Name = "Essai";
            village.Tutorial.IsActive = false;
            village.Tutorial.DoneMask = 1023;
            village.IsPaused = true;
            setup(village);
            return PlayerTests.SaveAsOnlyVillage(village);
        }

        private static Building Build(Village village, string id, int x, int y)
        {
            Assert.Equal(PlacementResult.Ok, village.TryPlace(id, new GridPos(x, y), Facing.South, out Building building));
            village.CompleteConstruction(building);
            return building;
        }

        private static void Research(Village village, string id) => village.GrantResearch(village.Definitions.Research(id));

        private static string Play(string data, string script) => PlayerTests.RunPlayer(data, Load + script + "screen\nquit\n").Screen;

        private static Building SavedBuilding(string data, string id) => PlayerTests.Saved(data).Buildings.Single(b => b.Def.Id == id);

        // Each "screen" prints one page; the day line opens each of them.
        private static string[] Pages(string screen) => screen.Split("label     [0,659");

        // F1: a tap on an unlocked item shows its card; a locked one shows none.
        [Fact]
        public void BarItemShowsItsCardUnlessLocked()
        {
            string data = SaveVillage(v => { });

            string[] pages = Pages(Play(data, "click 440 599\nframes 3\nclick 245 650\nframes 3\nscreen\nclick 437 650\nframes 3\n"));

            Assert.Contains("] Coût  Bois 6", pages[^2]);
            Assert.Matches(@"(?m)^button .*\] Construire$", pages[^2]);
            Assert.DoesNotMatch(@"(?m)^button .*\] Construire$", pages[^1]);
        }

        // F1/F2 rule in a new village: the tutorial offers only its step's building, "all buildings unlocked" or not;
        // the next step opens once the current one is done (here the path round the festival ground).
        [Fact]
        public void TutorialOffersOnlyTheBuildingOfItsStep()
        {
            var village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings { UnlockAllBuildings = true }, new MapSettings { Seed = 1 }, null);
            BuildingDef gatherer = village.Definitions.Building("gatherer_hut");
            Assert.False(village.IsUnlocked(gatherer));

            Assert.True(village.FestivalRing(out GridPos min, out GridPos max));
            for (int i = 0; i <= max.X - min.X; i++)
                foreach (var tile in new[] { min.Offset(i, 0), min.Offset(0, i), max.Offset(-i, 0), max.Offset(0, -i) })
                    village.TryPlacePath(tile);
            village.Tutorial.Update();

            Assert.Equal(TutorialStep.Gatherer, village.Tutorial.CurrentStep);
            Assert.True(village.IsUnlocked(gatherer));
            Assert.False(village.IsUnlocked(village.Definitions.Building("woodcutter")));
        }

        // F2: "Construire" on the card, a tap on the map moves the ghost, the green check lays the site.
        [Fact]
        public void ConfirmedGhostBecomesAConstructionSite()
        {
            string data = SaveVillage(v => { });

            Play(data, "click 440 599\nframes 3\nclick 245 650\nframes 3\nclick Construire\nframes 30\ntile 74 72\nframes 30\nclick 703 156\nframes 5\n");

            Building site = SavedBuilding(data, "gatherer_hut");
            Assert.Equal(new GridPos(73, 71), site.Origin);
            Assert.True(site.IsUnderConstruction);
        }

        // F2 checks: a refused spot names its reason (festival ground, water) and the check lays nothing.
        [Fact]
        public void RefusedGhostTellsWhy()
        {
            string data = SaveVillage(v => { });

            string[] pages = Pages(Play(data, "click 440 599\nframes 3\nclick 245 650\nframes 3\nclick Construire\nframes 30\ntile 61 62\nframes 5\nscreen\ntile 52 66\nframes 5\n"));

            Assert.Contains("Trop près de l'Arbre de vie", pages[^2]);
            Assert.Contains("Impossible sur l'eau ou la roche", pages[^1]);
            Assert.DoesNotContain(PlayerTests.Saved(data).Buildings, b => b.Def.Id == "gatherer_hut");
        }

        // F3: the path tool, a start tile, then a tile in line: the segment becomes path sites.
        [Fact]
        public void PathToolLaysASegment()
        {
            string data = SaveVillage(v => { });

            Play(data, "click 1047 615\nframes 3\ntile 59 59\nframes 3\ntile 69 59\nframes 3\nclick Terminer\nframes 3\n");

            Village village = PlayerTests.Saved(data);
            for (int x = 59; x <= 69; x++)
                Assert.Equal("path", village.Buildings.Single(b => b.Origin == new GridPos(x, 59)).Def.Id);
        }

        // F3 checks: a refused start says why (water, festival ground).
        [Fact]
        public void PathToolRefusesWaterAndTheFestivalGround()
        {
            string data = SaveVillage(v => { });

            string[] pages = Pages(Play(data, "click 1047 615\nframes 3\ntile 52 66\nframes 3\nscreen\ntile 64 61\nframes 3\n"));

            Assert.Contains("Impossible sur l'eau ou la roche. Les cases grises ne se construisent pas.", pages[^2]);
            Assert.Contains("Touche une case en dehors de la place.", pages[^1]);
        }

        // F4: two corners, a preview of what goes, "Raser" clears the trees.
        [Fact]
        public void RazeToolClearsTheTreesOfAnArea()
        {
            string data = SaveVillage(v => { });

            string[] pages = Pages(Play(data, "click 1047 679\nframes 3\ntile 71 61\nframes 3\ntile 73 63\nframes 3\nscreen\nclick Raser\nframes 3\n"));

            Assert.Contains("Partira : 6 arbres.", pages[^2]);
            Assert.Contains("Rasé : 6 arbres.", pages[^1]);
            WorldMap map = PlayerTests.Saved(data).Map;
            for (int y = 61; y <= 63; y++)
                for (int x = 71; x <= 73; x++)
                    Assert.Null(map.GetNode(new GridPos(x, y)));
        }

        // F4 checks: nothing in the rectangle leaves "Raser" disabled.
        [Fact]
        public void RazeToolHasNothingToClearOnBareGround()
        {
            string data = SaveVillage(v => { });

            string screen = Play(data, "click 1047 679\nframes 3\ntile 61 61\nframes 3\ntile 62 62\nframes 3\n");

            Assert.Matches(@"(?m)^button .*\] \(off\) Raser$", Pages(screen)[^1]);
        }

        // F6: a tap on a building opens its sheet, the cross closes it.
        [Fact]
        public void TappedBuildingOpensItsSheet()
        {
            string data = SaveVillage(v => Build(v, "gatherer_hut", 62, 53));

            string[] pages = Pages(Play(data, "tile 63 54\nframes 5\nscreen\nclick X\nframes 5\n"));

            Assert.Contains("] Cabane de cueillette  niv. 1", pages[^2]);
            Assert.Contains("] Travailleurs 0/2", pages[^2]);
            Assert.DoesNotContain("Travailleurs", pages[^1]);
        }

        // F5: "Raser" on the sheet asks again; "Raser pour de bon" removes the building.
        [Fact]
        public void SheetRazesItsBuildingAfterAConfirmation()
        {
            string data = SaveVillage(v => Build(v, "gatherer_hut", 62, 53));

            string[] pages = Pages(Play(data, "tile 63 54\nframes 5\nclick Raser\nframes 3\nscreen\nclick Raser pour de bon\nframes 5\n"));

            Assert.Matches(@"(?m)^button .*\] Annuler$", pages[^2]);
            Assert.Contains("Rasé : Cabane de cueillette.", pages[^1]);
            Assert.DoesNotContain(PlayerTests.Saved(data).Buildings, b => b.Def.Id == "gatherer_hut");
        }

        // F7: "Zone", "Effacer" and a drag over the map take tiles off; "Zone par défaut" gives them back.
        [Fact]
        public void ZoneToolErasesAndResetsTiles()
        {
            string data = SaveVillage(v => Build(v, "gatherer_hut", 62, 53));

            string[] pages = Pages(Play(data, "tile 63 54\nframes 5\nclick Zone\nframes 5\nclick Effacer\nframes 3\n"
                + "drag 300 300 900 500\nframes 5\nscreen\nclick Zone par défaut\nframes 5\n"));

            Assert.Contains("] 33 cases sur 162 au plus", pages[^2]);
            Assert.Contains("] 81 cases sur 162 au plus", pages[^1]);
        }

        // F8: a farm set to crops takes fields on tapped tiles next to it; its kind is then locked.
        [Fact]
        public void FarmSetToCropsTakesFields()
        {
            string data = SaveVillage(v => { Research(v, "agriculture"); Build(v, "farm", 75, 66); });

            string screen = Play(data, "tile 76 67\nframes 5\nclick Cultures\nframes 5\n" + ScrollSheet
                + "click Ajouter des champs\nframes 5\ntile 76 65\nframes 3\ntile 77 65\nframes 3\nclick Terminé\nframes 5\n");

            Assert.Contains("] Champs 2/12 cases", screen);
            Assert.Matches(@"(?m)^button .*\] \(off\) Élevage$", screen);
            Building farm = SavedBuilding(data, "farm");
            Assert.Equal(FarmKind.Crops, farm.FarmKind);
            Assert.Equal(2, farm.PlotCount);
        }

        // F8 checks: a tile away from the farm is refused with its reason.
        [Fact]
        public void FieldAwayFromTheFarmIsRefused()
        {
            string data = SaveVillage(v => { Research(v, "agriculture"); Build(v, "farm", 75, 66); });

            string screen = Play(data, "tile 76 67\nframes 5\nclick Cultures\nframes 5\n" + ScrollSheet
                + "click Ajouter des champs\nframes 5\ntile 72 66\nframes 3\n");

            Assert.Contains("À poser contre la ferme ou contre une de ses cases", screen);
            Assert.Equal(0, SavedBuilding(data, "farm").PlotCount);
        }

        // F9: "Améliorer" with the materials in store starts the works toward level 2.
        [Fact]
        public void WarehouseUpgradeStarts()
        {
            string data = SaveVillage(v =>
            {
                Research(v, "preservation");
                Build(v, "builder_hut", 57, 61);
                Build(v, "warehouse", 71, 70);
                v.PlaceStarterCrate(new[] { new ResourceAmount("stone", 100), new ResourceAmount("planks", 60) }, 200f);
            });

            string screen = Play(data, "tile 72 71\nframes 5\n" + ScrollSheet + "click Améliorer\nframes 5\n");

            Assert.Contains("] Amélioration vers le niveau 2 : 0 %", screen);
            Assert.True(SavedBuilding(data, "warehouse").IsUpgrading);
        }

        // F9 checks: without the materials the button stays disabled and says why.
        [Fact]
        public void WarehouseUpgradeWaitsForMaterials()
        {
            string data = SaveVillage(v => { Research(v, "preservation"); Build(v, "warehouse", 71, 70); });

            string screen = Play(data, "tile 72 71\nframes 5\n" + ScrollSheet);

            Assert.Matches(@"(?m)^button .*\] \(off\) Améliorer$", screen);
            Assert.Contains("] Pas assez de matériaux dans les stockages.", screen);
        }

        // F10: a slot's "+" offers the resources; the one chosen is greyed for the other slots.
        [Fact]
        public void WarehouseSlotTakesAResourceOnce()
        {
            string data = SaveVillage(v => { Research(v, "preservation"); Build(v, "warehouse", 71, 70); });

            string screen = Play(data, "tile 72 71\nframes 5\nclick 986 340\nframes 5\nclick Bois\nframes 5\nclick 1031 340\nframes 5\n");

            Assert.Matches(@"(?m)^button .*\] \(off\) Bois$", screen);
            Assert.Contains("Les choix grisés sont déjà rangés ailleurs dans cet entrepôt", screen);
            Assert.Equal("wood", SavedBuilding(data, "warehouse").Storage.TypeAt(0).Id);
        }

        // F11: the specialty row limits the harvest to one resource.
        [Fact]
        public void SpecialtyLimitsTheHarvest()
        {
            string data = SaveVillage(v => Build(v, "gatherer_hut", 62, 53));

            string screen = Play(data, "tile 63 54\nframes 5\n" + ScrollSheet + "click Baies\nframes 5\n");

            Assert.Contains("] Ses travailleurs ne récoltent que : baies.", screen);
            Assert.Equal("berries", SavedBuilding(data, "gatherer_hut").Specialty.Id);
        }

        // F12: the sheet's pause stops the building's products; a row of the production panel resumes one.
        [Fact]
        public void PauseFromTheSheetAndResumeFromTheProductionPanel()
        {
            string data = SaveVillage(v => Build(v, "gatherer_hut", 62, 53));

            string screen = Play(data, "tile 63 54\nframes 5\nclick 1186 110\nframes 5\nscreen\nclick X\nframes 3\n"
                + "click 189 42\nframes 5\nclick 1037 189\nframes 5\n");

            Assert.Contains("] En pause : ses travailleurs sont prêtés", screen);
            Village village = PlayerTests.Saved(data);
            Assert.False(village.IsProductionPaused(village.Definitions.Resource("berries")));
            Assert.True(village.IsProductionPaused(village.Definitions.Resource("mushrooms")));
        }
    }
}
