using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Systems;

internal static class AnimalSystem
{
    // Animals age and breed once a day. Every few minutes each free animal may step to
    // a neighbouring free land tile; in winter some head toward forest, in summer
    // toward water.
    public static void Tick(Village village)
    {
        GameClock clock = village.Clock;
        SimulationSettings settings = village.Settings;
        if (clock.IsStartOfDay)
        {
            Grow(village);
            village.RecordPopulation();
        }

        // A step setting of zero or less falls back to every tick.
        int stepMinutes = settings.AnimalStepMinutes > 0 ? settings.AnimalStepMinutes : 1;
        if (clock.Tick % stepMinutes == 0) Walk(village);
    }

    private static void Walk(Village village)
    {
        WorldMap map = village.Map;
        IReadOnlyList<ResourceNode> nodes = map.Nodes;
        SimulationSettings settings = village.Settings;
        long tick = village.Clock.Tick;
        // An animal farther from its season's terrain than the minimum distance may be
        // pulled toward it.
        float chance = settings.AnimalStepChance;
        byte[]? distance = village.Season switch
        {
            Season.Winter => ForestDistance(village),
            Season.Summer => WaterDistance(village),
            _ => null,
        };
        // In summer animals already within water range stay put; in winter any distance above zero
        // counts.
        int minDistance = village.Season == Season.Summer ? settings.AnimalWaterRange : 0;
        for (int n = 0; n < nodes.Count; n++)
        {
            ResourceNode node = nodes[n];
            if (node.IsRemoved || !node.Def.IsMobile || node.ReservedBy != null || node.IsKilled) continue;
            // An animal standing on a building always tries to step off it.
            if (map.GetBuildingId(node.Pos) == WorldMap.None
                && village.HashChance(node.Id, (int)tick, 0x4123D571u) >= chance) continue;

            // The first direction tried rotates by hash; among equally deep targets
            // the first free tile wins.
            int start = (int)(village.HashChance(node.Id, (int)tick, 0x4123D572u) * 8f) & 7;
            // The distance fields cap out at 255, so far tiles all look alike.
            bool seeksSeason = distance != null && distance[map.IndexOf(node.Pos)] > minDistance
                && village.HashChance(node.Id, (int)tick, 0x4123D575u) < settings.AnimalSeasonPull;
            int bestStep = -1;
            int bestDistance = int.MaxValue;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                int step = (start + attempt) & 7;
                GridPos target = node.Pos.Offset(StepX[step], StepY[step]);
                if (!IsFreeLand(map, target)) continue;
                int targetDistance = seeksSeason ? distance![map.IndexOf(target)] : 0;
                if (targetDistance < bestDistance)
                {
                    bestDistance = targetDistance;
                    bestStep = step;
                    // Without a seasonal pull the first free tile in the rotation is taken.
                    if (!seeksSeason) break;
                }
            }
            if (bestStep >= 0) map.MoveNode(node, node.Pos.Offset(StepX[bestStep], StepY[bestStep]), tick);
        }
    }

    // Builds both seasonal distance fields up front.
    internal static void Prepare(Village village)
    {
        WaterDistance(village);
        ForestDistance(village);
    }

    private static byte[] WaterDistance(Village village)
    {
        // Worked out once and cached on the village; the cache is not rebuilt when terrain
        // changes.
        village.AnimalWaterDistance ??= DistanceTo(village.Map, Terrain.Water);
        return village.AnimalWaterDistance;
    }

    private static byte[] ForestDistance(Village village)
    {
        village.AnimalForestDistance ??= DistanceTo(village.Map, Terrain.Forest);
        return village.AnimalForestDistance;
    }

    /// <summary>
    /// Multi-source breadth-first search in eight directions; each step adds one, distances stop at
    /// 254, and 255 means unreached.
    /// </summary>
    private static byte[] DistanceTo(WorldMap map, Terrain terrain)
    {
        int count = map.Width * map.Height;
        var distance = new byte[count];
        var queue = new int[count];
        int head = 0, queued = 0;
        for (int i = 0; i < count; i++)
        {
            if (map.GetTerrain(map.PosOf(i)) == terrain)
            {
                distance[i] = 0;
                queue[queued++] = i;
            }
            else distance[i] = 255;
        }
        while (head < queued)
        {
            int index = queue[head++];
            GridPos p = map.PosOf(index);
            int next = distance[index] + 1;
            // Stops spreading before a distance could reach the 255 sentinel.
            if (next >= 255) continue;
            for (int dir = 0; dir < 8; dir++)
            {
                GridPos q = p.Offset(StepX[dir], StepY[dir]);
                if (!map.InBounds(q)) continue;
                int at = map.IndexOf(q);
                if (distance[at] <= next) continue;
                distance[at] = (byte)next;
                queue[queued++] = at;
            }
        }
        return distance;
    }

    internal static bool IsFreeLand(WorldMap map, GridPos p)
    {
        return map.InBounds(p) && map.GetTerrain(p).IsWalkable() && map.GetNode(p) == null && map.GetBuildingId(p) == WorldMap.None;
    }

    // Daily population dynamics.
    //   - Growth: every live mobile node ages toward adulthood.
    //   - Birth:  each adult rolls a small daily chance, scaled by season; if its herd
    //     is below the limit and the total is below the land cap, a juvenile appears
    //     on an adjacent free tile. Rolls are hashed, not drawn from the village RNG.
    private static void Grow(Village village)
    {
        SimulationSettings settings = village.Settings;
        WorldMap map = village.Map;
        IReadOnlyList<ResourceNode> nodes = map.Nodes;

        int total = 0;
        for (int n = 0; n < nodes.Count; n++)
        {
            ResourceNode node = nodes[n];
            if (node.IsRemoved || !node.Def.IsMobile || node.IsKilled) continue;
            total++;
            if (node.GrowthDaysLeft > 0) node.GrowthDaysLeft--;
        }

        float[]? seasons = settings.AnimalBirthSeasons;
        int season = (int)village.Season;
        float factor = seasons is not null && season < seasons.Length ? seasons[season] : 1f;
        float chance = settings.AnimalBirthChancePerDay * factor;
        // Written as a negation so a NaN chance also ends the births.
        if (!(chance > 0f)) return;

        int cap = AnimalCap(village);
        int day = village.Clock.Day;
        // Captured beforehand so a newborn added during the loop cannot breed on the same day.
        int count = nodes.Count;
        for (int n = 0; n < count && total < cap; n++)
        {
            ResourceNode parent = nodes[n];
            if (parent.IsRemoved || !parent.Def.IsMobile || parent.IsYoung || parent.IsKilled) continue;
            if (village.HashChance(parent.Id, day, 0x4123D573u) >= chance) continue;

            // A birth needs at least two adults nearby and a herd below its limit.
            CountHerd(map, parent, settings.AnimalHerdRadius, out int herd, out int adults);
            // The parent counts itself among the herd and the adults.
            if (adults < 2 || herd >= settings.AnimalHerdMax) continue;

            // A newborn appears on a neighbouring tile. The start rotates per
            // parent and day while still trying every direction.
            int start = (int)(village.HashChance(parent.Id, day, 0x4123D574u) * 8f) & 7;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                int step = (start + attempt) & 7;
                GridPos birthPos = parent.Pos.Offset(StepX[step], StepY[step]);
                if (!IsFreeLand(map, birthPos)) continue;

                // A newborn starts full and copies the parent's size and nature, but not any
                // values the parent had overridden beyond those.
                ResourceNode baby = map.AddNode(parent.Def, birthPos, parent.Capacity);
                baby.Restore(parent.Capacity, parent.Capacity, parent.Size);
                baby.ApplyNature(parent.RegrowthPerDay, parent.HarvestMinutes);
                baby.GrowthDaysLeft = settings.AnimalGrowDays;
                total++;
                break;
            }
        }
    }

    private static void CountHerd(WorldMap map, ResourceNode parent, int radius, out int herd, out int adults)
    {
        herd = adults = 0;
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                GridPos p = parent.Pos.Offset(dx, dy);
                if (!map.InBounds(p)) continue;
                ResourceNode? node = map.GetNode(p);
                // Herd members must share both the definition object and the size variant.
                if (node == null || !ReferenceEquals(node.Def, parent.Def) || node.Variant != parent.Variant || node.IsKilled) continue;
                herd++;
                if (!node.IsYoung) adults++;
            }
        }
    }

    // The total animal cap scales with the walkable land. The land tile count is
    // computed once and cached on the village.
    private static int AnimalCap(Village village)
    {
        if (village.LandTileCount < 0)
        {
            WorldMap map = village.Map;
            int land = 0;
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                {
                    if (map.GetTerrain(new GridPos(x, y)).IsWalkable()) land++;
                }
            }

            village.LandTileCount = land;
        }

        // For example, 1000 land tiles at 0.05 give a cap of 50, with the value truncated.
        return (int)(village.LandTileCount * village.Settings.AnimalMaxPerLandTile);
    }

    /// <summary>
    /// Clockwise from east; the rotation by a hashed start index depends on this order.
    /// </summary>
    private static readonly int[] StepX = [ 1, 1, 0, -1, -1, -1, 0, 1 ];
    private static readonly int[] StepY = [ 0, 1, 1, 1, 0, -1, -1, -1 ];
}
