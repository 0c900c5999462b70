using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Gathering places — every mimo goes to the gathering stage nearest its home (or,
    /// with none nearer, the village heart). A gathering keeps one `GatheringRing` per
    /// stage.
    /// </summary>
    internal static class GatheringPlaces
    {
        /// <summary>
        /// Settle every mimo on its stage (a new gathering): a household's members go to
        /// the stage nearest their home; a mimo without a household goes to the stage
        /// nearest its home (or to where it stands). Fills the rings and returns how many
        /// evtador gather at the village heart.
        /// </summary>
        public static int Choose(Village village, List<GatheringRing> branches)
        {
            // The list is reused between gatherings, so stale rings from the last one would
            // otherwise keep their counts.
            branches.Clear();

            var evtador = village.Evtador;
            // Cleared first so a mimo neither in a household nor reached below never keeps last
            // gathering's stage.
            for (int i = 0; i < evtador.Count; i++) evtador[i].GatherPlace = null;

            var households = village.Households;
            for (int h = 0; h < households.Count; h++)
            {
                var members = households[h].Members;
                if (members.Count == 0) continue;
                // A household without a home is placed by its first member's tile, so all members
                // share one stage.
                GridPos from = households[h].Home?.EntryTile ?? members[0].Tile;
                Building place = Nearest(village, from);
                for (int m = 0; m < members.Count; m++) members[m].GatherPlace = place;
            }
            // Only household-less evtador are placed here; household members were settled above and
            // are not overwritten.
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].Household == null)
                    evtador[i].GatherPlace = Nearest(village, evtador[i].Home?.EntryTile ?? evtador[i].Tile);

            int overflow = 0;
            for (int i = 0; i < evtador.Count; i++)
            {
                Building place = evtador[i].GatherPlace;
                // A null place means the village heart was nearest (or nothing hosts gatherings);
                // these evtador are counted, not given a ring.
                if (place == null) { overflow++; continue; }
                GatheringRing branch = GatheringRing.Find(branches, place);
                if (branch == null)
                {
                    branch = new GatheringRing(place);
                    branches.Add(branch);
                }
                branch.Count++;
            }
            // Rings are sized only after every member is counted, since the radius depends on the
            // final count.
            for (int b = 0; b < branches.Count; b++) branches[b].Measure(village.Settings);
            return overflow;
        }

        /// <summary>
        /// Recover the places of a gathering already under way (after loading a save): each
        /// ring's count is the highest slot taken at its stage. Returns the count at the
        /// village heart.
        /// </summary>
        public static int Rebuild(Village village, List<GatheringRing> branches)
        {
            branches.Clear();

            int max = 0;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                // A negative slot marks a mimo not taking part, so it shapes no ring.
                if (mimo.DanceSlot < 0) continue;
                // Slots are zero-based, so the highest taken slot plus one is the count; slot 4
                // means at least 5 places.
                if (mimo.GatherPlace == null) { max = Math.Max(max, mimo.DanceSlot + 1); continue; }

                GatheringRing branch = GatheringRing.Find(branches, mimo.GatherPlace);
                if (branch == null)
                {
                    branch = new GatheringRing(mimo.GatherPlace);
                    branches.Add(branch);
                }
                // Counts take the maximum, not a tally, so the ring keeps room for the highest
                // slot even if lower slots have left.
                branch.Count = Math.Max(branch.Count, mimo.DanceSlot + 1);
            }
            for (int b = 0; b < branches.Count; b++) branches[b].Measure(village.Settings);
            return max;
        }

        /// <summary>
        /// The slot a mimo takes: its stage's next one, or &mdash; at the village heart
        /// &mdash; the next of the tree's slots.
        /// </summary>
        public static int NextSlot(Mimo mimo, List<GatheringRing> branches, ref int treeSlot)
        {
            GatheringRing branch = GatheringRing.Find(branches, mimo.GatherPlace);
            // Post-increment hands out slots 0, 1, 2 in call order; a mimo at the heart draws from
            // the shared tree counter instead.
            return branch != null ? branch.NextSlot++ : treeSlot++;
        }

        private static Building Nearest(Village village, GridPos from)
        {
            Building center = village.Center;

            // The heart's distance is the bar to beat; with no centre every open stage wins over
            // it.
            int best = center != null ? from.ChebyshevDistance(center.EntryTile) : int.MaxValue;
            Building place = null;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building stage = buildings[i];
                // Half-built and demolished stages cannot host, so their evtador fall back to
                // another stage or the heart.
                if (!stage.Def.HostsGatherings || stage.IsUnderConstruction
                    || stage.IsDemolished) continue;
                int distance = from.ChebyshevDistance(stage.EntryTile);
                // Strictly less: a stage tied with the heart loses to it, and between tied stages
                // the first listed wins.
                if (distance < best) { best = distance; place = stage; }
            }
            return place;
        }
    }
}
