/*
 * Turns deaths into a mourning. Once a day, at the death hour, Tick sends evtador past their
 * lifespan to the tree; unless a festival is on, Start fills the shared Mourning state, picks
 * gathering rings through GatheringPlaces and gives each living mimo a slot, angle and tile. While
 * the mourning is active, Tick only watches its end tick, and then ReturnHome releases mourners as
 * they get home. Layout rebuilds the rings from saved slots after a load.
 */
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.Systems
{
    internal static class MourningSystem
    {
        public static void Tick(Village village)
        {
            Mourning mourning = village.Mourning;
            GameClock clock = village.Clock;

            if (mourning.IsActive)
            {
                // The equality check raises MourningEnded exactly once; the >= check below keeps
                // releasing mourners on each later tick.
                if (clock.Tick == mourning.EndTick)
                    village.Events.Add(new SimulationEvent(
                        clock.Tick, SimulationEventType.MourningEnded, -1,
                        mourning.Name, mourning.Count));
                if (clock.Tick >= mourning.EndTick) ReturnHome(village);
                // While a mourning is active no deaths are checked, so anyone past their lifespan
                // waits for the first death hour after it ends.
                return;
            }

            // Deaths are checked once a day, at tick-of-day DeathHour × 60 (hour 18.5 gives 1110),
            // and never during the tutorial.
            if (clock.TickOfDay != (int)(village.Settings.DeathHour * 60f)
                || village.Tutorial.IsActive)
                return;

            // Walk the roster back to front: joining the tree removes a mimo from it.
            var evtador = village.Evtador;
            int deaths = 0;
            // The walk runs back to front, so name ends up as the dead mimo with the lowest roster
            // index.
            string name = null;
            for (int i = evtador.Count - 1; i >= 0; i--)
            {
                Mimo mimo = evtador[i];
                if (mimo.AgeDays < village.LifespanOf(mimo)) continue;

                name = mimo.Name;
                village.JoinTree(mimo);
                deaths++;
            }

            // During a festival the dead still join the tree, but no mourning starts.
            if (deaths > 0 && !village.Festival.IsActive) Start(village, name, deaths);
        }

        private static void Start(Village village, string name, int count)
        {
            Mourning mourning = village.Mourning;
            var evtador = village.Evtador;

            mourning.IsActive = true;
            mourning.StartTick = village.Clock.Tick;
            mourning.EndTick = village.Clock.Tick + village.Settings.MourningMinutes;
            mourning.Name = name;
            mourning.Count = count;

            // Choose fills the rings and returns how many gather at the heart; the heart's ring
            // radius is sized from that count.
            int mournerCount = GatheringPlaces.Choose(village, mourning.Branches);
            mourning.MournerCount = mournerCount;
            mourning.RingRadius = village.Settings.RondeRadiusFor(mournerCount);
            // LayoutTree reads MournerCount, so that count must be set first.
            LayoutTree(village);

            // Heart slots come from this shared counter, while ring slots come from each ring's
            // own NextSlot. Households go first and household-less evtador after.
            int treeSlot = 0;
            var households = village.Households;
            for (int h = 0; h < households.Count; h++)
            {
                var members = households[h].Members;
                for (int m = 0; m < members.Count; m++)
                    TakePlace(village, members[m],
                        GatheringPlaces.NextSlot(members[m], mourning.Branches, ref treeSlot));
            }
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].Household == null)
                    TakePlace(village, evtador[i],
                        GatheringPlaces.NextSlot(evtador[i], mourning.Branches, ref treeSlot));
            village.Events.Add(new SimulationEvent(
                village.Clock.Tick, SimulationEventType.MourningStarted, -1,
                name, count));
        }

        /// <summary>
        /// Rebuilds the places of a mourning already under way (after loading a save).
        /// </summary>
        internal static void Layout(Village village)
        {
            Mourning mourning = village.Mourning;
            // An inactive mourning drops any leftover rings.
            if (!mourning.IsActive) { mourning.Branches.Clear(); return; }

            int widest = GatheringPlaces.Rebuild(village, mourning.Branches);
            // A saved heart count is kept; only a missing one is rebuilt from the highest slot
            // taken.
            if (mourning.MournerCount <= 0) mourning.MournerCount = widest;
            LayoutTree(village);
        }

        private static void LayoutTree(Village village)
        {
            Mourning mourning = village.Mourning;
            Building center = village.Center;
            // Example: with RondeCircleMax 12, 5 mourners all stand on the outer circle, while 30
            // put 12 on it and 18 inside.
            mourning.CircleCount = System.Math.Min(mourning.MournerCount,
                System.Math.Max(1, village.Settings.RondeCircleMax));
            mourning.InnerMinRadius = center != null
                ? Festival.InnerMinRadiusFor(center.Def.Width, center.Def.Height)
                : 1f;
        }

        private static void TakePlace(Village village, Mimo mimo, int slot)
        {
            Mourning mourning = village.Mourning;
            GatheringRing branch = mourning.BranchOf(mimo);
            // A mimo in a ring uses that ring's figures; one gathering at the heart uses the
            // mourning's own.
            int circleCount = branch?.CircleCount ?? mourning.CircleCount;
            int count = branch?.Count ?? mourning.MournerCount;
            float radius = branch?.Radius ?? mourning.RingRadius;

            mimo.DanceSlot = slot;
            float placeRadius = radius;
            // Outer slots are spread evenly: slot 2 of 4 sits at 180°. Later slots are placed
            // inside, numbered from zero among the inner places.
            if (slot < circleCount)
                mimo.DanceAngle = 360f * slot / circleCount;
            else
            {
                Festival.InnerPlace(slot - circleCount, count - circleCount,
                    branch?.InnerMinRadius ?? mourning.InnerMinRadius, radius,
                    0, out float angle, out placeRadius);
                mimo.DanceAngle = angle;
            }
            mimo.DanceTile = FestivalSystem.RondeTile(village,
                branch?.Place ?? village.Center, mimo.DanceAngle, placeRadius);
            mimo.IsDancing = false;
        }

        private static void ReturnHome(Village village)
        {
            Mourning mourning = village.Mourning;
            var evtador = village.Evtador;
            // After MourningReturnMaxMinutes past the end, everyone still holding a slot is
            // released wherever they stand.
            bool timedOut = village.Clock.Tick >= mourning.EndTick
                + village.Settings.MourningReturnMaxMinutes;
            int remaining = 0;

            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                if (mimo.DanceSlot < 0) continue;

                // Home reached, no home to go to, or time's up: the mourner is released.
                if (mimo.Home == null || (mimo.HasArrived && mimo.Tile == mimo.Home.EntryTile)
                    || timedOut)
                {
                    mimo.DanceSlot = -1;
                    mimo.GatherPlace = null;
                }
                else remaining++;
            }

            // The mourning ends only once no mimo holds a slot.
            if (remaining == 0)
            {
                mourning.IsActive = false;
                mourning.Branches.Clear();
            }
        }
    }
}
