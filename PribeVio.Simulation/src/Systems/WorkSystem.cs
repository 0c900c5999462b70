using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Gathers resources for Evtador who are at work. A workplace is assigned the
    /// tiles of the resources it gathers; Evtador walk to those tiles, claim the
    /// nodes, and harvest them over time. A load is carried to storage and then
    /// the next one is fetched.
    /// </summary>
    internal static class WorkSystem
    {
        private const float Epsilon = 0.0001f;

        public static void Tick(Village village)
        {
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building workplace = mimo.Workplace;
                // Only workplaces with both a harvest zone and storage are gathered for here.
                if (workplace == null || !workplace.HasZone || workplace.Storage == null)
                {
                    continue;
                }

                if (mimo.Activity != MimoActivity.Working)
                {
                    if (mimo.WorkStep != WorkStep.None)
                    {
                        StopTask(mimo);
                    }

                    continue;
                }

                if (mimo.MealPlace != null)
                {
                    continue; // a meal on the way comes first
                }

                Step(village, mimo, workplace);
            }
        }

        private static void Step(Village village, Mimo mimo, Building workplace)
        {
            switch (mimo.WorkStep)
            {
                case WorkStep.None:
                    Building deposit = DepositPlace(village, mimo, workplace, mimo.CarriedResource);
                    // These status flags are refreshed on each idle tick, from the first check
                    // this Mimo makes.
                    workplace.IsOutOfRoom = deposit == null; // storage full and nowhere near has room
                    workplace.IsWaitingForCarriers = deposit == null && (mimo.CarriedResource != null
                        ? village.NearestDepot(mimo.CarriedResource, mimo.Tile, null)
                        : village.NearestDepotFor(workplace.Def, mimo.Tile)) != null;
                    // A Mimo still carrying a load must set it down before choosing a new node.
                    if (mimo.CarriedAmount > Epsilon)
                    {
                        if (deposit != null)
                        {
                            GoDeposit(mimo, deposit);
                        }

                        return; // nowhere to keep it for now; try again next tick
                    }

                    if (deposit == null)
                    {
                        return; // nowhere to keep anything, even empty-handed
                    }

                    // A workplace paused by the player clears its shortage flags so no false
                    // warning shows.
                    if (village.IsPausedByPlayer(workplace))
                    {
                        workplace.IsLackingResources = false;
                        workplace.IsWaitingForRegrowth = false;
                        return;
                    }

                    ResourceNode node = FindNode(village, mimo, workplace);
                    bool regrowing = node == null && ZoneRegrows(village, workplace);
                    workplace.IsLackingResources = node == null && !regrowing;
                    workplace.IsWaitingForRegrowth = regrowing;
                    if (node == null)
                    {
                        return;
                    }

                    // The node is claimed before the walk, so FindNode skips it for other Evtador.
                    node.ReservedBy = mimo;
                    mimo.TargetNode = node;
                    mimo.WorkTarget = StandTile(village, node, mimo.Tile);
                    mimo.WorkStep = WorkStep.GoingToNode;
                    return;

                case WorkStep.GoingToNode:
                    if (mimo.Destination == mimo.WorkTarget && mimo.IsDestinationUnreachable)
                    {
                        // The node is marked unreachable for this map version only, so any map
                        // change makes it a candidate again.
                        mimo.TargetNode.UnreachableMapVersion = village.MapVersion;
                        StopTask(mimo);
                        return;
                    }

                    if (mimo.HasArrived && mimo.Tile == mimo.WorkTarget)
                    {
                        mimo.WorkStep = WorkStep.Harvesting;
                        mimo.HarvestProgress = 0;
                    }

                    return;

                case WorkStep.Harvesting:
                    if (!mimo.HasArrived || mimo.Tile != mimo.WorkTarget)
                    {
                        return; // still pushed or otherwise off the node
                    }

                    Harvest(village, mimo, workplace);
                    return;

                case WorkStep.GoingToStorage:
                    if (mimo.IsAt(mimo.DepositPlace))
                    {
                        mimo.WorkStep = WorkStep.Depositing;
                        mimo.StepTicks = village.Settings.DepositTicks;
                    }

                    return;

                case WorkStep.Depositing:
                    if (--mimo.StepTicks > 0)
                    {
                        return;
                    }

                    if (mimo.CarriedResource != null)
                    {
                        // Storage.Add returns what it accepted; if the store filled on the way,
                        // the rest stays carried for the next idle tick.
                        mimo.CarriedAmount -= mimo.DepositPlace.Storage.Add(mimo.CarriedResource, mimo.CarriedAmount);
                    }

                    mimo.DepositPlace = null;
                    if (mimo.CarriedAmount <= Epsilon)
                    {
                        mimo.CarriedAmount = 0;
                        mimo.CarriedResource = null;
                    }

                    mimo.WorkStep = WorkStep.None;
                    return;
            }
        }

        private static void Harvest(Village village, Mimo mimo, Building workplace)
        {
            ResourceNode node = mimo.TargetNode;
            // A mobile node is marked killed on the first harvest tick, and a killed node is
            // removed once depleted.
            if (node.Def.IsMobile && !node.IsKilled)
            {
                node.IsKilled = true;
                node.IdleDays = 0;
            }

            mimo.HarvestProgress += village.HarvestMultiplier(node.Def.Resource) * village.WorkPace(workplace);

            // Progress grows each tick by the harvest multiplier times the work pace; a node of 30
            // minutes at a pace of 1.5 yields after 20 ticks.
            if (mimo.HarvestProgress < node.HarvestMinutes - Epsilon)
            {
                return;
            }

            // The excess carries over to the next yield instead of being lost.
            mimo.HarvestProgress -= node.HarvestMinutes;
            ResourceDef resource = node.Def.Resource;
            Building deposit = DepositPlace(village, mimo, workplace, resource);
            // Take only what there is room to keep; the rest stays on the node.
            float loadLimit = deposit != null
                ? Math.Min(village.Settings.CarryCapacity, deposit.Storage.FreeFor(resource))
                : mimo.CarriedAmount;
            float levelFactor = village.LevelHarvestFactor(workplace);
            // Node.Harvest works in fractions of one unit scaled by the level factor: with a
            // factor of 2 and 3 units of room, at most 1 is asked, giving 2 units.
            float fraction = node.Harvest(Math.Min(1f, (loadLimit - mimo.CarriedAmount) / levelFactor));
            if (fraction > 0)
            {
                float amount = fraction * levelFactor;
                mimo.CarriedResource = resource;
                mimo.CarriedAmount += amount;
                village.RecordOutput(workplace, resource, amount);
            }

            // Harvesting stops once the load reaches the limit or the node runs dry.
            bool loadFull = mimo.CarriedAmount >= loadLimit - Epsilon;
            if (!loadFull && !node.IsDepleted)
            {
                return; // keep harvesting the same node
            }

            Village.ReleaseNode(mimo);
            mimo.WorkStep = WorkStep.None;
            Building depositPlace = DepositPlace(village, mimo, workplace, resource);
            if (mimo.CarriedAmount > Epsilon && depositPlace != null)
            {
                // Carry the load home before fetching the next one.
                GoDeposit(mimo, depositPlace);
            }

            // Renewable nodes that were not killed stay on the map to regrow.
            if (node.IsDepleted && (node.Def.IsExhaustible || node.IsKilled))
            {
                village.RemoveNode(node);
            }
        }

        /// <summary>
        /// Where a Mimo harvesting here should keep what it carries: the
        /// workplace itself while it has room, otherwise the nearest place of
        /// the same type with room. Null when there is none.
        /// </summary>
        private static Building DepositPlace(Village village, Mimo mimo, Building workplace, ResourceDef resource)
        {
            // The workplace is used while its storage has room for this resource, or any room
            // when no resource is known yet.
            if (resource != null ? workplace.Storage.FreeFor(resource) > Epsilon : !workplace.Storage.IsFull)
            {
                return workplace;
            }

            return village.NearestSameTypeStorage(workplace, mimo.Tile);
        }

        private static void GoDeposit(Mimo mimo, Building place)
        {
            mimo.WorkStep = WorkStep.GoingToStorage;
            mimo.DepositPlace = place;
            mimo.WorkTarget = place.EntryTile;
        }

        private static void StopTask(Mimo mimo)
        {
            Village.ReleaseNode(mimo);
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
            mimo.StepTicks = 0;
            mimo.HarvestProgress = 0;
        }

        /// <summary>
        /// Finds the nearest unclaimed, grown node in the workplace's zone that
        /// the workplace harvests, that has not proved unreachable since the
        /// map last changed, and whose resource the player has not paused.
        /// Nodes already killed come first.
        /// </summary>
        private static ResourceNode FindNode(Village village, Mimo mimo, Building workplace)
        {
            WorldMap map = village.Map;
            IReadOnlyList<GridPos> tiles = workplace.ZoneTiles;
            ResourceNode best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < tiles.Count; i++)
            {
                ResourceNode node = map.GetNode(tiles[i]);
                if (node == null || node.IsDepleted || node.ReservedBy != null
                    || node.IsYoung || node.UnreachableMapVersion == village.MapVersion
                    || !workplace.Harvests(node.Def) || village.IsProductionPaused(node.Def.Resource))
                {
                    continue;
                }

                int distance = node.Pos.ChebyshevDistance(mimo.Tile);
                if (node.IsKilled)
                {
                    // The 1000 offset puts a killed node ahead of any live one in a zone less than
                    // 1000 tiles across.
                    distance -= 1000; // killed nodes come first
                }

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = node;
                }
            }

            return best;
        }

        /// <summary>
        /// True when nothing in the zone can be harvested now but something in
        /// it will be again: a node claimed by another Mimo, a young node, or a
        /// renewable node that is not dormant this season.
        /// </summary>
        private static bool ZoneRegrows(Village village, Building workplace)
        {
            WorldMap map = village.Map;
            IReadOnlyList<GridPos> tiles = workplace.ZoneTiles;
            Season season = village.Season;
            for (int i = 0; i < tiles.Count; i++)
            {
                ResourceNode node = map.GetNode(tiles[i]);
                if (node == null || node.IsRemoved || !workplace.Harvests(node.Def))
                {
                    continue;
                }

                // A reserved or young node means harvesting will be possible again later.
                if (node.ReservedBy != null || node.IsYoung)
                {
                    return true;
                }

                if (!node.Def.IsExhaustible && !node.IsKilled && !node.Def.IsDormantIn(season))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The nearest walkable tile a Mimo can stand on to harvest a node.</summary>
        private static GridPos StandTile(Village village, ResourceNode node, GridPos from)
        {
            // A node on a walkable tile is harvested from its own tile; otherwise the nearest
            // walkable neighbour to the Mimo is used.
            Pathfinder pathfinder = village.Pathfinder;
            if (pathfinder.IsWalkable(node.Pos))
            {
                return node.Pos;
            }

            GridPos best = node.Pos;
            int bestDistance = int.MaxValue;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    GridPos candidate = node.Pos.Offset(dx, dy);
                    if (!pathfinder.IsWalkable(candidate))
                    {
                        continue;
                    }

                    int distance = candidate.ChebyshevDistance(from);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }
            }

            // With no walkable neighbour, the node's own tile is returned.
            return best;
        }
    }
}
