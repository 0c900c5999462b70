/*
 * Checks that player actions taken through `village.Actions` on a seed-7 village are captured by a
 * `ReplayRecorder` and replayed by a `ReplayPlayer` to the same state, with `IsInSync` still true
 * at the end. The replayed village must refuse new actions and a second recording. Other tests
 * open hidden gifts with a `GiftWheel` parsed from text, then check the stock or knowledge granted
 * and the claim's pending/sent life cycle.
 */
using System;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Replays;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    public class ReplayTests
    {
        /// <summary>
        /// The fixed seed gives every test the same map, so a spot found by `TryFindPlacement` is
        /// the same one each run.
        /// </summary>
        private static Village Found() =>
            Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 7 });

        /// <summary>
        /// Advances the simulation one tick per loop pass, so `ticks` is an exact tick count.
        /// </summary>
        private static void Run(VillageSimulation simulation, int ticks)
        {
            for (int i = 0; i < ticks; i++) simulation.Tick();
        }

        /// <summary>
        /// Parses wheel text such as "wood:25 | wood:50" against the village's definitions; a parse
        /// failure fails the test with the parser's own error.
        /// </summary>
        private static GiftWheel Wheel(Village village, string text)
        {
            Assert.True(GiftWheel.TryParse(text, village.Definitions, out GiftWheel wheel, out string error), error);
            return wheel;
        }

        [Fact]
        public void ActionThroughActionsIsRecordedAndReplaysInSync()
        {
            Village village = Found();
            // Started before the simulation and any action, so the gift given after 60 ticks falls
            // inside the recording.
            ReplayRecorder recorder = ReplayRecorder.Start(village, null, 0);
            var simulation = new VillageSimulation(village);
            Run(simulation, 60);
            ResourceDef wood = village.Definitions.Resource("wood");
            // Goes through `village.Actions`, the path whose calls end up in the replay.
            Assert.Equal(TradeResult.Ok, village.Actions.ReceiveTeamGift(5, wood, 10));
            Run(simulation, 1500);
            // The byte round trip tests `ReplaySerializer` as well as the recorder.
            Replay replay = ReplaySerializer.FromBytes(ReplaySerializer.ToBytes(recorder.Finish()));

            PlayerAction recorded = Assert.Single(replay.Actions);
            Assert.Equal(PlayerActionKind.ReceiveTeamGift, recorded.Kind);
            // The recorded Id joins resource and gift number: wood with gift 5 gives "wood:5", and
            // the amount 10 goes in Value.
            Assert.Equal("wood:5", recorded.Id);
            Assert.Equal(10, recorded.Value);

            var player = new ReplayPlayer(replay, StoneAgeContent.Create());
            player.RunToEnd();
            Assert.True(player.IsInSync);
            Assert.Equal(1, player.ActionsApplied);
            Assert.True(player.Village.HasTeamGift(5));
        }

        [Fact]
        public void ReplayedPlaceAndResearchStayInSync()
        {
            Village village = Found();
            ReplayRecorder recorder = ReplayRecorder.Start(village, null, 0);
            // The tutorial is switched off after the recorder starts, so the player below switches
            // it off too before running.
            village.Tutorial.IsActive = false;
            var simulation = new VillageSimulation(village);
            Run(simulation, 30);

            Assert.True(village.TryFindPlacement("woodcutter", village.Map.Center, 20, out GridPos spot));
            Assert.Equal(PlacementResult.Ok, village.Actions.Place("woodcutter", spot, Facing.South, out _));
            ResearchDef carpentry = village.Definitions.Research("carpentry");
            // Grants exactly the knowledge carpentry costs, as time: cost in points times seconds
            // per point, so `StartResearch` can succeed.
            village.Actions.GainKnowledgeFromTime(village.ResearchKnowledgeCost(carpentry) * village.KnowledgeSecondsPerPoint, false);
            Assert.Equal(ResearchResult.Ok, village.Actions.StartResearch(carpentry));

            Run(simulation, 1500);
            Replay replay = recorder.Finish();

            var player = new ReplayPlayer(replay, StoneAgeContent.Create());
            player.Village.Tutorial.IsActive = false;
            player.RunToEnd();
            Assert.True(player.IsInSync);
            // Three actions: the placement, the knowledge gain and the research start.
            Assert.Equal(3, player.ActionsApplied);
            Assert.Contains(player.Village.Buildings, b => b.Def.Id == "woodcutter" && b.Origin == spot);
            Assert.Equal("carpentry", player.Village.CurrentResearch?.Id);
        }

        [Fact]
        public void OpenGiftGrantsTheResourceAndRemovesTheGift()
        {
            Village village = Found();
            // Asks for one gift and expects `HideGifts` to report one hidden.
            Assert.Equal(1, village.HideGifts("essai", 1, 5));
            HiddenGift gift = village.HiddenGifts[0];
            ResourceDef wood = village.Definitions.Resource("wood");
            float before = village.StockedInStorages(wood);

            GiftClaim claim = village.OpenGift(gift, Wheel(village, "wood:25 | wood:50"));

            Assert.NotNull(claim);
            Assert.Equal("wood", claim.ResourceId);
            // Compared to three decimal places, since stocks are floats.
            Assert.Equal(before + claim.Amount, village.StockedInStorages(wood), 3);
            Assert.Empty(village.HiddenGifts);
            Assert.Equal(1, village.GiftsOpened);
            // The claim stays pending until `MarkGiftClaimSent` is called with its Id.
            Assert.Same(claim, Assert.Single(village.PendingGiftClaims));
            village.MarkGiftClaimSent(claim.Id);
            Assert.Empty(village.PendingGiftClaims);
        }

        [Fact]
        public void OpenGiftOfKnowledgeAddsKnowledge()
        {
            Village village = Found();
            village.HideGifts("essai", 1, 5);
            float before = village.Knowledge;

            GiftClaim claim = village.OpenGift(village.HiddenGifts[0], Wheel(village, "savoir:10 | savoir:5"));

            Assert.Equal(GiftPrizeKind.Knowledge, claim.Kind);
            Assert.Equal(before + claim.Amount, village.Knowledge, 3);
            // Opening a knowledge gift also records the current clock tick.
            Assert.Equal(village.Clock.Tick, village.LastKnowledgeGiftTick);
        }

        [Fact]
        public void OpenedGiftDoesNotOpenTwice()
        {
            Village village = Found();
            village.HideGifts("essai", 1, 5);
            HiddenGift gift = village.HiddenGifts[0];
            GiftWheel wheel = Wheel(village, "wood:25 | wood:50");
            Assert.NotNull(village.OpenGift(gift, wheel));

            // A second open of the same gift returns null and leaves the opened count at one.
            Assert.Null(village.OpenGift(gift, wheel));
            Assert.Equal(1, village.GiftsOpened);
        }

        [Fact]
        public void ReplayedVillageRefusesActionsAndRecording()
        {
            Village recorded = Found();
            // A recorder finished at once yields a replay with no actions; its player's village is
            // the one under test.
            Replay replay = ReplayRecorder.Start(recorded, null, 0).Finish();
            Village village = new ReplayPlayer(replay, StoneAgeContent.Create()).Village;
            Assert.True(village.TryFindPlacement("woodcutter", village.Map.Center, 20, out GridPos spot));

            // Each refusal has its own result: `Place` gives Replaying, `ReceiveTeamGift` gives
            // ReadOnly, and `ReplayRecorder.Start` throws.
            Assert.Equal(PlacementResult.Replaying, village.Actions.Place("woodcutter", spot, Facing.South, out _));
            Assert.DoesNotContain(village.Buildings, b => b.Def.Id == "woodcutter");
            Assert.Equal(TradeResult.ReadOnly, village.Actions.ReceiveTeamGift(5, village.Definitions.Resource("wood"), 10));
            Assert.False(village.HasTeamGift(5));
            Assert.Throws<InvalidOperationException>(() => ReplayRecorder.Start(village, null, 0));
        }
    }
}
