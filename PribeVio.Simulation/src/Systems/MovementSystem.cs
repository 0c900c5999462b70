using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Moves evtador one walk at a time. People gather for festivals and mourning, go to
    /// meals, sleep at home (or a spot outdoors if they have none), perform, work, sit
    /// by a campfire, or otherwise wander around the village centre.
    /// </summary>
    internal static class MovementSystem
    {
        private const float Epsilon = 0.0001f;

        public static void Tick(Village village)
        {
            float hour = village.Clock.HourOfDay;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                GridPos destination = ChooseDestination(village, mimo, hour);

                // A new route is planned only when the target changes or the map has changed since
                // the last plan.
                if (destination != mimo.Destination || mimo.PathMapVersion != village.MapVersion)
                    Plan(village, mimo, destination);   // one route, not one per step

                Walk(village, mimo);
            }
        }

        private static GridPos ChooseDestination(Village village, Mimo mimo, float hour)
        {
            if (mimo.Activity != MimoActivity.Performing) mimo.HasArtSpot = false;

            // A gathering outranks everything, bedtime included; only a meal interrupts it.
            // Once the mourning is over, mourners head home.
            Mourning mourning = village.Mourning;
            // A mimo mid-meal finishes eating before joining or rejoining the gathering.
            if (mourning.IsActive && mimo.DanceSlot >= 0 && mimo.MealTicksLeft == 0)
            {
                mimo.IsWandering = false;
                if (mourning.IsReturningHome(village.Clock.Tick) && mimo.Home != null)
                    return mimo.Home.EntryTile;
                return mimo.DanceTile;
            }
            if (village.Festival.IsActive && mimo.DanceSlot >= 0 && mimo.MealTicksLeft == 0)
            {
                mimo.IsWandering = false;
                return mimo.DanceTile;
            }

            // At mealtime folk head for the table they eat at.
            if (mimo.MealPlace != null)
            {
                mimo.IsWandering = false;
                return mimo.MealPlace.EntryTile;
            }

            if (village.IsNightFor(mimo, hour))
            {
                mimo.IsWandering = false;
                return mimo.Home != null ? mimo.Home.EntryTile : village.OutdoorSleepSpot(mimo);
            }

            if (mimo.WaitsAtHome)
            {
                mimo.IsWandering = false;
                // With no home, stand by the spot where the mimo sleeps.
                return mimo.Home != null ? mimo.Home.EntryTile : village.OutdoorSleepSpot(mimo);
            }

            if (mimo.Activity == MimoActivity.Performing)
            {
                mimo.IsWandering = false;
                return ArtSpot(village, mimo);
            }

            if (mimo.HasWorkTask)
            {
                mimo.IsWandering = false;
                return mimo.WorkTarget;
            }

            // Adults head for their workplace in commute and work time.
            if (mimo.IsAdult && mimo.Workplace != null && village.IsCommuteOrWorkTimeFor(mimo, hour))
            {
                mimo.IsWandering = false;
                return mimo.Workplace.EntryTile;
            }

            // A campfire draws them to their spot by it.
            if (mimo.Campfire != null)
            {
                mimo.IsWandering = false;
                return mimo.CampfireSpot;
            }

            return Wander(village, mimo);
        }

        /// <summary>
        /// Where a performer stands: a spot within reach of the centre, picked once and
        /// kept while it stays walkable.
        /// </summary>
        private static GridPos ArtSpot(Village village, Mimo mimo)
        {
            // A kept spot is dropped once it becomes unwalkable, so the performer picks a new one.
            if (mimo.HasArtSpot && village.Pathfinder.IsWalkable(mimo.ArtSpot))
                return mimo.ArtSpot;

            int radius = village.Settings.ArtStageRadius;
            DeterministicRandom random = village.MovementRandom;
            // Fallback if all 8 random tries land on solid tiles.
            GridPos spot = village.SpotNearCenter(mimo.Id);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Rejection sampling — a random tile can land on a solid one.
                GridPos candidate = village.Center.EntryTile.Offset(
                    random.NextInt(-radius, radius + 1),
                    random.NextInt(-radius, radius + 1));
                if (village.Pathfinder.IsWalkable(candidate)) { spot = candidate; break; }
            }
            mimo.ArtSpot = spot;
            mimo.HasArtSpot = true;
            return spot;
        }

        private static GridPos Wander(Village village, Mimo mimo)
        {
            // Already milling about? Keep heading where they were going, and linger
            // there until the pause runs out.
            if (mimo.IsWandering && mimo.IsMoving) return mimo.Destination;
            // The pause counts down one per tick only when the mimo has stopped.
            if (mimo.IsWandering && --mimo.WanderPauseTicks > 0) return mimo.Destination;

            SimulationSettings settings = village.Settings;
            DeterministicRandom random = village.MovementRandom;
            mimo.IsWandering = true;
            mimo.WanderPauseTicks = random.NextInt(
                settings.WanderPauseMinTicks, settings.WanderPauseMaxTicks + 1);
            // Out of work in work hours, a mimo pauses by the idle factor and keeps to
            // the idle radius.
            bool unemployed = Village.IsUnemployed(mimo)
                && settings.IsWorkTime(village.Clock.HourOfDay);
            // The pause is drawn first and then scaled, so idle evtador linger proportionally
            // longer.
            if (unemployed) mimo.WanderPauseTicks *= settings.IdleWanderPauseFactor;
            int radius = unemployed ? settings.IdleWanderRadius : settings.WanderRadius;
            GridPos candidate = village.Center.EntryTile.Offset(
                random.NextInt(-radius, radius + 1),
                random.NextInt(-radius, radius + 1));
            // An unreachable wander target just means they stand where they are.
            return village.Pathfinder.IsWalkable(candidate) ? candidate : mimo.Tile;
        }

        private static void Plan(Village village, Mimo mimo, GridPos destination)
        {
            mimo.Destination = destination;
            mimo.PathMapVersion = village.MapVersion;
            mimo.PathIndex = 0;
            mimo.IsDestinationUnreachable = !village.Pathfinder
                .TryFindPath(mimo.NextTile, destination, mimo.Path, !IsFieldWork(mimo));
        }

        /// <summary>
        /// Whether a mimo's task puts them out on the land &mdash; a zone, a farm, a crop
        /// or a herd.
        /// </summary>
        internal static bool IsFieldWork(Mimo mimo)
        {
            if (!mimo.HasWorkTask || mimo.Workplace == null) return false;

            BuildingDef def = mimo.Workplace.Def;
            return mimo.Workplace.HasZone || def.Farm != null || def.Crop != null
                || def.Herd != null;
        }

        internal static void Walk(Village village, Mimo mimo)
        {
            // Pausing on the way is skipped for wanderers, diners and during gatherings, so those
            // always keep walking.
            if (mimo.IsMoving && !mimo.IsWandering && mimo.MealPlace == null
                && !village.Festival.IsActive && !village.Mourning.IsActive
                && village.IsPausingOnTheWay(mimo))
                return;

            Pathfinder pathfinder = village.Pathfinder;

            float budget = village.Settings.WalkTilesPerTick * village.WalkFactor(mimo);
            if (mimo.IsHauler && village.HasSkill(ResearchSkill.Wheel))
                budget *= village.Settings.WheelWalkFactor;
            // Wandering around with nothing to do walks slower.
            if (mimo.IsWandering && Village.IsUnemployed(mimo))
                budget *= village.Settings.IdleWalkSpeedFactor;
            // Campfire volunteers walk at their own pace.
            else if (CampfireSystem.IsVolunteering(mimo))
                budget *= village.Settings.CampfireVolunteerSpeedFactor;
            if (mimo.IsTired)
                budget *= village.Settings.TiredWalkSpeedFactor;
            // Leftover budget carries into the next step, so a fast mimo can cross several tiles
            // per tick.
            while (budget > 0f)
            {
                if (mimo.NextTile == mimo.Tile)
                {
                    // Take the next tile of the planned route; at its end, stop.
                    if (mimo.PathIndex >= mimo.Path.Count) return;
                    mimo.NextTile = mimo.Path[mimo.PathIndex++];
                    mimo.StepProgress = 0f;
                }

                float stepCost = pathfinder.TileCost(mimo.NextTile);
                if (float.IsPositiveInfinity(stepCost))
                {
                    // The tile ahead became a wall: if the step hasn't begun, stay put
                    // and force a new route; partway in, finish the step at grass cost.
                    if (mimo.StepProgress != 0f)
                        stepCost = village.Settings.GrassCost;
                    else
                    {
                        mimo.NextTile = mimo.Tile;
                        // An impossible map version forces Tick to plan a new route next tick.
                        mimo.PathMapVersion = -1;
                        return;
                    }
                }

                float stepLength = mimo.NextTile.X != mimo.Tile.X
                    && mimo.NextTile.Y != mimo.Tile.Y ? stepCost * 1.4142135f : stepCost;
                float remaining = (1f - mimo.StepProgress) * stepLength;
                // Not enough budget to finish: progress is kept as a fraction and the step resumes
                // next tick.
                if (budget < remaining - Epsilon)
                {
                    mimo.StepProgress += budget / stepLength;
                    return;
                }

                budget = System.Math.Max(0f, budget - remaining);
                mimo.Tile = mimo.NextTile;
                mimo.StepProgress = 0f;
            }
        }
    }
}
