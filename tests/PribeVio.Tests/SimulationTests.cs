/*
 * Tests that drive the village simulation directly, with no user interface. Each test founds a
 * stone-age village through the helpers, sometimes with settings overrides. It then either calls
 * village methods (placement, research, construction) or advances a VillageSimulation one tick at
 * a time. It then checks the clock, population, buildings, research, save bytes or sync decisions.
 * Tests that run time rely on TicksPerDay to turn days into ticks, so a change to the day length
 * must be made here too.
 */
using System.IO;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    public class SimulationTests
    {
        /// <summary>
        /// Used both to run whole days and to check durations: three days are 4320 ticks, and a
        /// two-day research is 2880 ticks.
        /// </summary>
        private const int TicksPerDay = 1440;

        // Founded the way GameBootstrap founds a new village.
        private static Village Found(SettingsOverrides rules = null)
        {
            // The map seed is fixed, so every test founds from the same map settings; passing null
            // rules leaves the default settings in force.
            return Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 7 }, rules);
        }

        private static void Run(VillageSimulation simulation, long ticks)
        {
            // Each Tick call moves the village clock by exactly one tick, which
            // FoundedVillageLivesThroughDays asserts.
            for (long i = 0; i < ticks; i++) simulation.Tick();
        }

        private static byte[] SaveBytes(Village village)
        {
            using (var stream = new MemoryStream())
            {
                VillageSerializer.Save(village, stream);
                // ToArray copies the written bytes out before the using block disposes the stream.
                return stream.ToArray();
            }
        }

        // The nearest tile to the centre where a dirt path could be laid.
        private static GridPos FreePathTile(Village village)
        {
            GridPos center = village.Center.EntryTile;
            // Each pass scans the whole square of side 2r+1 around the entry tile, so inner tiles
            // are checked again; r = 1 looks at the 3×3 square including the entry tile itself.
            // The first tile found in dx-then-dy order within the smallest square wins, and the
            // search gives up beyond radius 19.
            for (int r = 1; r < 20; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        GridPos p = center.Offset(dx, dy);
                        // A tile qualifies only if a dirt path may be placed there, it has no path
                        // yet, and no building covers it (GetBuildingId returns -1 for none).
                        if (village.CanPlacePath(p, PathKind.Dirt, out _) == PlacementResult.Ok && !village.Map.HasPath(p)
                            && village.Map.GetBuildingId(p) == -1) return p;
                    }
            throw new System.InvalidOperationException("no free tile");
        }

        [Fact]
        public void FoundedVillageLivesThroughDays()
        {
            Village village = Found();
            // A founded village starts with its centre already built and the tutorial running.
            Assert.False(village.Center.IsUnderConstruction);
            Assert.True(village.Tutorial.IsActive);
            int population = village.Population;
            Assert.True(population > 0);

            long start = village.Clock.Tick;

            Run(new VillageSimulation(village), 3 * TicksPerDay);

            // The clock must have moved exactly by the number of ticks run, 3 × 1440 = 4320, with
            // no skipped or extra ticks.
            Assert.Equal(start + 3 * TicksPerDay, village.Clock.Tick);
            Assert.True(village.Population > 0);
            Assert.Equal(1, village.Age);
        }

        // The school has more seats than there are children: each child still goes once a day.
        [Fact]
        public void SchoolTakesEachChildOnceADay()
        {
            var rules = new SettingsOverrides();
            // Unlocking every building lets the school be placed without the research that would
            // otherwise gate it.
            rules.Set("UnlockAllBuildings", "true");
            Village village = Found(rules);
            Assert.True(village.TryFindPlacement("school", village.Map.Center, 20, out GridPos spot));
            Assert.Equal(PlacementResult.Ok, village.TryPlace("school", spot, out Building school));
            // Construction is completed at once, so the school works from the first tick of the
            // day that is run.
            village.CompleteConstruction(school);
            // The first founder becomes the school's worker; the two children are taken from the
            // other founders.
            village.ChangeWorkplace(village.Evtador[0], school);
            // Two founders taken back to childhood fill two of the teacher's eight seats.
            Mimo[] children = { village.Evtador[1], village.Evtador[2] };
            foreach (Mimo child in children) child.Stage = LifeStage.Child;

            Run(new VillageSimulation(village), TicksPerDay);

            // Exactly one school day each: free seats must not let a child attend twice in the
            // same day.
            Assert.All(children, child => Assert.Equal(1, child.SchoolDays));
        }

        [Fact]
        public void PlacedBuildingIsFinishedByBuilders()
        {
            Village village = Found();
            var simulation = new VillageSimulation(village);
            Assert.True(village.TryFindPlacement("woodcutter", village.Map.Center, 20, out GridPos spot));

            Assert.Equal(PlacementResult.Ok, village.TryPlace("woodcutter", spot, out Building site));
            Assert.True(site.IsUnderConstruction);

            // Runs whole days until the site is finished, at most ten, so a stalled site fails the
            // assertions below instead of looping.
            for (int day = 0; day < 10 && site.IsUnderConstruction; day++) Run(simulation, TicksPerDay);

            Assert.False(site.IsUnderConstruction);
            Assert.True(village.HasCompleted(site.Def));
        }

        [Fact]
        public void StartedResearchIsDoneAfterItsDuration()
        {
            Village village = Found();
            // The tutorial only allows its own research; the player has finished it here.
            village.Tutorial.IsActive = false;
            ResearchDef carpentry = village.Definitions.Research("carpentry");
            ResourceDef wood = village.Definitions.Resource("wood");
            // Grants exactly enough knowledge for carpentry by converting its point cost into
            // seconds of time.
            village.GainKnowledgeFromTime(village.ResearchKnowledgeCost(carpentry) * village.KnowledgeSecondsPerPoint, false);
            float woodBefore = village.AvailableInStorages(wood);

            Assert.Equal(ResearchResult.Ok, village.TryStartResearch(carpentry));
            Assert.Same(carpentry, village.CurrentResearch);
            // Starting the research spends the knowledge down to near zero.
            Assert.True(village.Knowledge < 0.01f);
            // The wood taken from storage must equal the first cost entry, compared to three
            // decimal places to allow float rounding.
            Assert.Equal(woodBefore - carpentry.Cost[0].Amount, village.AvailableInStorages(wood), 3);
            long duration = village.ResearchDurationTicks(carpentry);
            // The countdown starts at the full duration, so running exactly that many ticks must
            // finish it.
            Assert.Equal(village.ResearchTicksLeft, duration);

            Run(new VillageSimulation(village), duration);

            Assert.True(village.IsResearched(carpentry));
            Assert.True(village.IsResearched("carpentry"));
            Assert.Null(village.CurrentResearch);
            Assert.Equal(1, village.ResearchedCount);
            // Finishing carpentry is what makes the longhouse count as unlocked by research.
            Assert.True(village.IsUnlockedByResearch(village.Definitions.Building("longhouse")));
        }

        [Fact]
        public void SavedVillageLoadsWithTheSameStateHash()
        {
            Village village = Found();
            // 1440 + 300 = 1740 ticks leaves the village in the middle of its second day, not on a
            // day boundary.
            Run(new VillageSimulation(village), TicksPerDay + 300);

            byte[] bytes = SaveBytes(village);
            // Loads with freshly created content and default settings, as a separate game session
            // would.
            Village loaded = VillageSerializer.Load(new MemoryStream(bytes), StoneAgeContent.Create(), new SimulationSettings());

            Assert.Equal(village.ComputeStateHash(), loaded.ComputeStateHash());
            Assert.Equal(village.Clock.Tick, loaded.Clock.Tick);
            Assert.Equal(village.Population, loaded.Population);
            // Saving the loaded village again must give bytes with the same ETag, so a save-load
            // round trip does not change the file.
            Assert.Equal(SaveSync.ComputeETag(bytes), SaveSync.ComputeETag(SaveBytes(loaded)));
        }

        [Fact]
        public void SaveSyncDecidesFromTheThreeTags()
        {
            // The three arguments are quoted tags like HTTP entity tags; these cases cover the
            // absent and present combinations of the three.
            Assert.Equal(SyncAction.None, SaveSync.Decide(null, null, null));
            Assert.Equal(SyncAction.Download, SaveSync.Decide(null, null, "\"s\""));
            Assert.Equal(SyncAction.Upload, SaveSync.Decide("\"l\"", null, null));
            // With the first two tags equal and no third, the local copy is deleted; with all
            // three different, it is a conflict.
            Assert.Equal(SyncAction.DeleteLocal, SaveSync.Decide("\"c\"", "\"c\"", null));
            Assert.Equal(SyncAction.None, SaveSync.Decide("\"x\"", "\"c\"", "\"x\""));
            Assert.Equal(SyncAction.RenameLocal, SaveSync.Decide("\"l\"", null, "\"s\""));
            Assert.Equal(SyncAction.Upload, SaveSync.Decide("\"l\"", "\"c\"", "\"c\""));
            Assert.Equal(SyncAction.Download, SaveSync.Decide("\"c\"", "\"c\"", "\"s\""));
            Assert.Equal(SyncAction.Conflict, SaveSync.Decide("\"l\"", "\"c\"", "\"s\""));
        }

        [Fact]
        public void SettingsOverrideReachesTheVillageOnly()
        {
            var rules = new SettingsOverrides();
            // Overrides are given as strings and parsed into the village's own settings.
            rules.Set("ResearchDaysFirstStage", "2");
            var baseSettings = new SimulationSettings();

            Village village = Found(rules);

            Assert.Equal(2f, village.Settings.ResearchDaysFirstStage);
            Assert.Equal("2", SettingsCatalog.Find("ResearchDaysFirstStage").Format(village.Settings));
            // A freshly built SimulationSettings keeps its default of 3, so the override did not
            // change shared defaults.
            Assert.Equal(3f, baseSettings.ResearchDaysFirstStage);
            // Hunting's duration follows ResearchDaysFirstStage: 2 days × 1440 = 2880 ticks.
            Assert.Equal(2L * TicksPerDay, village.ResearchDurationTicks(village.Definitions.Research("hunting")));
        }

        [Fact]
        public void PlacementOffTheMapIsOutOfBounds()
        {
            Village village = Found();
            // Negative coordinates lie outside the map, so both building and path placement must
            // stop at the bounds check.
            var outside = new GridPos(-3, -3);

            Assert.Equal(PlacementResult.OutOfBounds, village.TryPlace("woodcutter", outside, out Building building));
            Assert.Null(building);
            Assert.Equal(PlacementResult.OutOfBounds, village.TryPlacePath(outside));
        }

        [Fact]
        public void StonePathWithoutCutStoneIsNotEnoughResources()
        {
            var rules = new SettingsOverrides();
            rules.Set("UnlockAllBuildings", "true");
            // Half a cut stone in a crate: a source nearby, but not enough for one tile.
            rules.Set("StarterCrates", "wood=72 | cut_stone=0.5");
            Village village = Found(rules);
            // Half a cut stone is not enough to pave a single tile, so no tile counts as pavable.
            Assert.Equal(0, village.PavableTiles);
            int buildings = village.Buildings.Count;
            GridPos tile = FreePathTile(village);

            Assert.Equal(PlacementResult.NotEnoughResources, village.TryPlacePath(tile, PathKind.Stone));
            // A refused path placement must not add anything to the building list.
            Assert.Equal(buildings, village.Buildings.Count);
        }

        [Fact]
        public void SaveWithBrokenChecksumIsRefused()
        {
            byte[] bytes = SaveBytes(Found());
            // XOR flips bits in the last byte, so the stored checksum no longer matches and
            // loading must throw SaveFormatException.
            bytes[bytes.Length - 1] ^= 0x5A;

            Assert.Throws<SaveFormatException>(() =>
                VillageSerializer.Load(new MemoryStream(bytes), StoneAgeContent.Create(), new SimulationSettings()));
        }
    }
}
