using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.World;

/// <summary>
/// The heightmap is shaped into a disc — land, a band of shore water, then the void —
/// and the village clearing is leveled and connected to the rest of the land.
/// </summary>
public static class MapGenerator
{
    /// <summary>Frequency of the elevation and forest noise.</summary>
    private const float NoiseScale = 3f / 36f;

    /// <summary>Frequency of the direction noise that makes the shore's width wander.</summary>
    private const float ShoreNoiseScale = 4f;

    // Zones of the disc: land, the shore band, and the void outside the planet.
    private const byte Land = 0;
    private const byte Shore = 1;
    private const byte Outside = 2;

    /// <summary>
    /// The starting area stakes a claim on its surroundings: at least this many bank
    /// cells within <see cref="BankRadius"/>.
    /// </summary>
    public const int MinBanksNearby = 3;
    public const int BankRadius = 18;

    public const int MinBerryBushesNearby = 15;
    public const int BerryRadius = 15;

    /// <summary>Enough game near the start for hunters to find meat early.</summary>
    public const int MinGameNearby = 10;
    public const int GameRadius = 25;

    public const int StoneSiteCount = 5;
    public const int OreSiteCount = 2;
    public const int StoneSiteSize = 2;
    public const int OreSiteSize = 3;
    public const int BouldersPerSite = 4;
    public const int VeinsPerSite = 3;

    /// <summary>Preferred distance between reserved resource sites.</summary>
    private const int SiteSpacing = 16;
    private const int MinSiteSpacing = 8;
    private const int StoneSiteReach = 36;
    private const int OreSiteReach = 40;
    private const int FirstOreSiteReach = 22;

    /// <summary>Its own RNG stream, so adding sites never moved the existing nodes.</summary>
    private const ulong SiteStream = 9;

    private const float ClayBankChance = 1f / 6f;
    private const float SandBankChance = 0.125f;

    /// <summary>
    /// Builds the map: the planet disc, water, rock and forest weighted by the biome,
    /// a clearing connected to the land, resource nodes and banks.
    /// </summary>
    public static WorldMap Generate(GameDefinitions defs, MapSettings settings)
    {
        var map = new WorldMap(settings.Width, settings.Height);
        int cells = settings.Width * settings.Height;
        // The cast keeps the seed's bits, so negative seeds are valid.
        uint seed = (uint)settings.Seed;

        var zone = ShapePlanet(settings, seed);

        var elevation = new float[cells];
        var forest = new float[cells];
        for (int y = 0; y < settings.Height; y++)
        {
            for (int x = 0; x < settings.Width; x++)
            {
                int i = y * settings.Width + x;
                elevation[i] = Noise.Fractal(x * NoiseScale, y * NoiseScale, seed ^ 0x9E3779B9u, 4);
                forest[i] = Noise.Fractal(
                    x * NoiseScale + 100f, y * NoiseScale + 100f, seed ^ 0x7F4A7C15u, 3);
            }
        }

        // The habitable band is set on the *land's own* heightmap. A quantile over the
        // whole rectangle credits the outland with the low end and the void with the
        // high end, starving the planet of the rock the cycle needs.
        var shares = SharesFor(settings.DominantBiome);
        float[] landOnly = OnLand(elevation, zone);
        float waterBelow = Quantile(landOnly, shares.Water);
        float rockAbove = Quantile(landOnly, 1f - shares.Rock);
        // The thresholds come from the heights before softening, so softening moves valley cells
        // into the band without shifting the band itself.
        SoftenValley(settings, elevation, waterBelow, rockAbove);

        // Forest share is defined over the remaining land, not the whole planet.
        int landCount = 0;
        var landForest = new float[landOnly.Length];
        // This runs after `SoftenValley`, so the forest threshold is taken over the softened land
        // that now falls inside the band.
        for (int i = 0; i < cells; i++)
        {
            if (zone[i] == Land && elevation[i] >= waterBelow && elevation[i] <= rockAbove)
            {
                landForest[landCount++] = forest[i];
            }
        }
        System.Array.Resize(ref landForest, landCount);
        float habitableArea = 1f - shares.Water - shares.Rock;
        // The forest share is rescaled to the habitable land. With the default shares it is 0.25 /
        // 0.89 ≈ 0.28. The forest biome gives 0.60 / 0.90 ≈ 0.67 and the mountain biome 0.18 /
        // 0.46 ≈ 0.39. The result is capped at 1.
        float forestFraction = System.Math.Min(1f, shares.Forest / habitableArea);
        float forestBelow = Quantile(landForest, 1f - forestFraction);

        var center = map.Center;
        for (int y = 0; y < settings.Height; y++)
        {
            for (int x = 0; x < settings.Width; x++)
            {
                int i = y * settings.Width + x;
                var pos = new GridPos(x, y);
                Terrain terrain;
                // The zone decides first. The clearing is forced to grass only inside the land
                // zone, and shore and void override it.
                if (zone[i] == Outside) terrain = Terrain.Void;
                else if (zone[i] == Shore) terrain = Terrain.Water;
                // The leveled clearing is the village itself; no biome argument survives it.
                else if (pos.ChebyshevDistance(center) <= settings.ClearingRadius) terrain = Terrain.Grass;
                else if (elevation[i] < waterBelow) terrain = Terrain.Water;
                else if (elevation[i] > rockAbove) terrain = Terrain.Rock;
                else if (forest[i] > forestBelow) terrain = Terrain.Forest;
                else terrain = Terrain.Grass;
                map.SetTerrain(pos, terrain);
            }
        }

        // Passages are dug before any node exists, so digging never leaves a node standing on rock
        // it has turned to grass.
        ConnectClearing(settings, map, zone);
        PlaceNodes(defs, settings, map);
        // Banks come after the other nodes and skip occupied cells. Clay runs before sand, so sand
        // never lands on a clay bank.
        PlaceClayBanks(defs, map, settings.Seed, settings.ClearingRadius);
        PlaceSandBanks(defs, map, settings.Seed, settings.ClearingRadius);
        return map;
    }

    /// <summary>
    /// Makes sure the starting area has enough clay and sand banks, berry bushes and
    /// game within a short walk, adding whatever is missing.
    /// </summary>
    public static void EnsureMinimums(GameDefinitions defs, WorldMap map, int seed, int clearingRadius)
    {
        // This shares stream 9 with `PlaceReservedSites`. Generation itself uses streams 1, 7 and
        // 8.
        var random = new DeterministicRandom((ulong)seed, SiteStream);
        if (defs.TryGetNode("clay_bank", out var clayBank))
        {
            EnsureBanks(map, clayBank, clearingRadius, random);
        }

        if (defs.TryGetNode("sand_bank", out var sandBank))
        {
            EnsureBanks(map, sandBank, clearingRadius, random);
        }

        if (defs.TryGetNode("berry_bush", out var berryBush))
        {
            EnsureNodes(map, berryBush, BerryRadius, MinBerryBushesNearby, clearingRadius, random);
        }

        if (defs.TryGetNode("game", out var game))
        {
            EnsureNodes(map, game, GameRadius, MinGameNearby, clearingRadius, random);
        }
    }

    /// <summary>Movable resources are counted too: an animal is still game to be hunted.</summary>
    private static int CountNear(WorldMap map, NodeDef def, int radius)
    {
        int count = 0;
        var nodes = map.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            // Removed nodes are skipped. The radius is measured as Chebyshev distance, so the area
            // counted is a square around the centre.
            if (!nodes[i].IsRemoved && nodes[i].Def == def
                && nodes[i].Pos.ChebyshevDistance(map.Center) <= radius)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Requires the cell to be in bounds and to have no node, building, path or site.
    /// </summary>
    private static bool IsFree(WorldMap map, GridPos pos) =>
        map.InBounds(pos) && map.GetNode(pos) == null && map.GetBuildingId(pos) == -1
        && !map.HasPath(pos) && map.GetSite(pos) == null;

    /// <summary>
    /// Clay and sand stand at the water's edge. If too few spots are found, dig a small
    /// pond and look once more.
    /// </summary>
    private static void EnsureBanks(
        WorldMap map, NodeDef bank, int clearingRadius, DeterministicRandom random)
    {
        int missing = MinBanksNearby - CountNear(map, bank, BankRadius);
        // At most two passes. A pond is dug only after the first pass comes up short, and the
        // second pass looks for shore again around it.
        for (int attempt = 0; missing > 0 && attempt < 2; attempt++)
        {
            var spots = new System.Collections.Generic.List<GridPos>();
            var center = map.Center;
            for (int y = center.Y - BankRadius; y <= center.Y + BankRadius; y++)
            {
                for (int x = center.X - BankRadius; x <= center.X + BankRadius; x++)
                {
                    var pos = new GridPos(x, y);
                    if (!map.InBounds(pos) || pos.ChebyshevDistance(center) <= clearingRadius) continue;
                    var terrain = map.GetTerrain(pos);
                    // Banks go only on grass or forest cells with water on one of their four
                    // sides, outside the clearing.
                    if ((terrain != Terrain.Grass && terrain != Terrain.Forest)
                        || !TouchesWater(map, pos) || !IsFree(map, pos)) continue;
                    spots.Add(pos);
                }
            }

            spots.Sort((a, b) => a.ChebyshevDistance(center).CompareTo(b.ChebyshevDistance(center)));
            // The nearest water-side spots are taken first. `missing` counts down with each bank
            // placed.
            for (int i = 0; i < spots.Count && missing > 0; missing--, i++)
            {
                MakeGrass(map, spots[i]);
                map.AddNode(bank, spots[i], bank.Capacity);
            }

            if (missing > 0 && attempt == 0)
            {
                DigPond(map, clearingRadius, random);
            }
        }
    }

    private static void DigPond(WorldMap map, int clearingRadius, DeterministicRandom random)
    {
        var center = map.Center;
        var spots = new System.Collections.Generic.List<GridPos>();
        int minPondDistance = clearingRadius + 4;
        const int searchRadius = 15;
        for (int y = center.Y - searchRadius; y <= center.Y + searchRadius; y++)
        {
            for (int x = center.X - searchRadius; x <= center.X + searchRadius; x++)
            {
                var c = new GridPos(x, y);
                // Pond centres lie in a ±15 square around the map centre, at least `clearingRadius
                // + 4` away. Each one needs its whole 3×3 block free and on grass or forest.
                if (c.ChebyshevDistance(center) < minPondDistance) continue;
                bool ok = true;
                for (int dy = -1; dy <= 1 && ok; dy++)
                {
                    for (int dx = -1; dx <= 1 && ok; dx++)
                    {
                        var cell = c.Offset(dx, dy);
                        ok = IsFree(map, cell)
                            && (map.GetTerrain(cell) == Terrain.Grass || map.GetTerrain(cell) == Terrain.Forest);
                    }
                }

                if (ok) spots.Add(c);
            }
        }

        if (spots.Count == 0) return;
        var pondCenter = spots[random.NextInt(spots.Count)];
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                map.SetTerrain(pondCenter.Offset(dx, dy), Terrain.Water);
            }
        }

        // One version bump covers the whole 3×3 block of water.
        map.TerrainVersion++;
    }

    private static void EnsureNodes(
        WorldMap map, NodeDef def, int radius, int minimum, int clearingRadius, DeterministicRandom random)
    {
        int missing = minimum - CountNear(map, def, radius);
        if (missing <= 0) return;

        var center = map.Center;
        var spots = new System.Collections.Generic.List<GridPos>();
        for (int y = center.Y - radius; y <= center.Y + radius; y++)
        {
            for (int x = center.X - radius; x <= center.X + radius; x++)
            {
                var pos = new GridPos(x, y);
                if (!map.InBounds(pos)) continue;
                if (pos.ChebyshevDistance(center) <= clearingRadius) continue;
                if (!IsFree(map, pos)) continue;
                var terrain = map.GetTerrain(pos);
                if (terrain is Terrain.Grass or Terrain.Forest) spots.Add(pos);
            }
        }

        for (int i = 0; i < missing && spots.Count > 0; i++)
        {
            int pick = random.NextInt(spots.Count);
            map.AddNode(def, spots[pick], def.Capacity);
            // Swap-remove takes the pick out of the list in constant time, so no spot is used
            // twice.
            spots[pick] = spots[^1];
            spots.RemoveAt(spots.Count - 1);
        }
    }

    /// <summary>
    /// Divides the rectangle into land, a shore band of noised width, and the void
    /// beyond the planet's radius.
    /// </summary>
    private static byte[] ShapePlanet(MapSettings settings, uint seed)
    {
        var zone = new byte[settings.Width * settings.Height];
        float radius = settings.Radius;
        // Integer division happens before the conversion to float. A width of 101 puts the centre
        // at 50, and the +0.5 below measures from the middle of each cell.
        float centerX = settings.Width / 2;
        float centerY = settings.Height / 2;
        // Negative widths become 0, and the maximum is never below the minimum, so `shoreWidth`
        // cannot shrink below `shoreMin`.
        int shoreMin = System.Math.Max(0, settings.ShoreMinWidth);
        int shoreMax = System.Math.Max(shoreMin, settings.ShoreMaxWidth);
        for (int y = 0; y < settings.Height; y++)
        {
            for (int x = 0; x < settings.Width; x++)
            {
                int i = y * settings.Width + x;
                float dx = x + 0.5f - centerX;
                float dy = y + 0.5f - centerY;
                float distance = System.MathF.Sqrt(dx * dx + dy * dy);
                if (distance > radius)
                {
                    zone[i] = Outside;
                    continue;
                }

                // Noised by direction, not by position, so the shore wanders instead
                // of repeating as rings.
                float dirX = distance > 0 ? dx / distance : 0f;
                float dirY = distance > 0 ? dy / distance : 0f;
                float shoreNoise = Noise.Fractal(
                    dirX * ShoreNoiseScale + 50f,
                    dirY * ShoreNoiseScale + 50f,
                    seed ^ 0x2545F491u,
                    octaves: 3);
                // Maps noise between 0.3 and 0.7 onto 0..1 and clamps the rest. A noise value of
                // 0.5 gives 0.5, so with widths of 2 to 6 the shore is 4 cells wide in that
                // direction.
                float shoreLevel = System.Math.Clamp((shoreNoise - 0.3f) / 0.4f, 0f, 1f);
                float shoreWidth = shoreMin + (shoreMax - shoreMin) * shoreLevel;
                // A cell is shore when it lies within `shoreWidth` of the rim. Everything farther
                // than `radius` was already marked as outside.
                zone[i] = (byte)(radius - distance < shoreWidth ? Shore : Land);
            }
        }

        return zone;
    }

    /// <summary>
    /// Pulls the heights around the clearing toward the middle of the habitable band, so
    /// the valley is mostly open land; beyond the valley the terrain is unchanged.
    /// </summary>
    private static void SoftenValley(
        MapSettings settings, float[] elevation, float waterBelow, float rockAbove)
    {
        int radius = settings.ValleyRadius;
        // This also guards the division below: the valley must be strictly wider than the
        // clearing.
        if (radius <= settings.ClearingRadius) return;
        float target = (waterBelow + rockAbove) / 2f;
        int centerX = settings.Width / 2;
        int centerY = settings.Height / 2;
        int minX = System.Math.Max(0, centerX - radius);
        int maxX = System.Math.Min(settings.Width - 1, centerX + radius);
        int minY = System.Math.Max(0, centerY - radius);
        int maxY = System.Math.Min(settings.Height - 1, centerY + radius);
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float dx = x - centerX;
                float dy = y - centerY;
                float distance = System.MathF.Sqrt(dx * dx + dy * dy);
                // Heights are pulled 70% of the way toward the band's middle at the clearing's
                // edge and inside it, falling linearly to nothing at the valley radius. With a
                // valley radius of 20 and a clearing radius of 5, a cell at distance 12.5 gets
                // 0.70 × 7.5 / 15 = 0.35.
                float strength = 0.70f * System.Math.Clamp(
                    (radius - distance) / (radius - settings.ClearingRadius), 0f, 1f);
                int index = y * settings.Width + x;
                elevation[index] += (target - elevation[index]) * strength;
            }
        }
    }

    /// <summary>Every land cell's height, the shore and the void excluded.</summary>
    private static float[] OnLand(float[] values, byte[] zone)
    {
        int count = 0;
        for (int i = 0; i < zone.Length; i++)
        {
            if (zone[i] == Land) count++;
        }

        var result = new float[count];
        count = 0;
        for (int i = 0; i < zone.Length; i++)
        {
            if (zone[i] == Land) result[count++] = values[i];
        }

        return result;
    }

    /// <summary>
    /// The noise plants what it pleases, including walls across any way out. Walk the
    /// clearing's walkable area and, while something is left behind, cut a way — through
    /// rock and forest alike — to the largest cut-off region.
    /// </summary>
    private static void ConnectClearing(MapSettings settings, WorldMap map, byte[] zone)
    {
        int n = map.Width * map.Height;
        var region = new int[n];
        var sizes = new System.Collections.Generic.List<int>();
        var queue = new System.Collections.Generic.List<int>(n);
        int center = map.IndexOf(map.Center);

        // Each pass joins at most one region, so `n` passes bound the loop. It also ends early
        // once no region large enough is left.
        for (int guard = 0; guard < n; guard++)
        {
            LabelRegions(map, region, sizes, queue);
            int mainRegion = region[center];
            // The centre can be unwalkable, for example when the clearing radius is negative. In
            // that case there is nothing to connect from.
            if (mainRegion < 0) return;
            // A pocket too small to matter is dead land, not a front: noise routinely
            // carves off a cell or two in a corner.
            FillSmallPockets(map, region, sizes, mainRegion, settings.MinConnectedPocket);

            int next = -1;
            for (int i = 0; i < sizes.Count; i++)
            {
                if (i != mainRegion && sizes[i] >= settings.MinConnectedPocket
                    && (next < 0 || sizes[i] > sizes[next]))
                {
                    next = i;
                }
            }

            if (next < 0) return;
            DigPassage(map, zone, region, mainRegion, next, queue);
        }
    }

    /// <summary>Turn walkable pockets too small to matter into rock.</summary>
    private static void FillSmallPockets(
        WorldMap map, int[] region, System.Collections.Generic.List<int> sizes,
        int centerRegion, int minSize)
    {
        for (int i = 0; i < region.Length; i++)
        {
            int r = region[i];
            if (r < 0 || r == centerRegion || sizes[r] >= minSize) continue;
            map.SetTerrain(map.PosOf(i), Terrain.Rock);
            region[i] = -1;
        }
    }

    /// <summary>Flood walkable terrain into regions; unwalkable cells are -1.</summary>
    private static int LabelRegions(
        WorldMap map, int[] region, System.Collections.Generic.List<int> sizes,
        System.Collections.Generic.List<int> queue)
    {
        int n = region.Length;
        for (int i = 0; i < n; i++) region[i] = -1;
        sizes.Clear();
        int walkable = 0;
        for (int start = 0; start < n; start++)
        {
            // Regions are 4-connected and labelled in scan order, so `sizes[label]` is the cell
            // count of each region.
            if (region[start] >= 0 || !map.TerrainAt(start).IsWalkable()) continue;
            int label = sizes.Count;
            region[start] = label;
            queue.Clear();
            queue.Add(start);
            for (int i = 0; i < queue.Count; i++)
            {
                int cell = queue[i];
                int x = cell % map.Width;
                int y = cell / map.Width;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + DirX[dir], ny = y + DirY[dir];
                    if (nx < 0 || ny < 0 || nx >= map.Width || ny >= map.Height) continue;
                    int next = ny * map.Width + nx;
                    if (region[next] >= 0 || !map.TerrainAt(next).IsWalkable()) continue;
                    region[next] = label;
                    queue.Add(next);
                }
            }

            sizes.Add(queue.Count);
            walkable += queue.Count;
        }

        return walkable;
    }

    /// <summary>Dig the cheapest way from one region to the other.</summary>
    private static void DigPassage(
        WorldMap map, byte[] zone, int[] region, int from, int to, System.Collections.Generic.List<int> queue)
    {
        int n = region.Length;
        var cost = new int[n];
        var parent = new int[n];
        for (int i = 0; i < n; i++)
        {
            cost[i] = int.MaxValue;
            parent[i] = -1;
        }

        var nextLevel = new System.Collections.Generic.List<int>();
        queue.Clear();
        for (int i = 0; i < n; i++)
        {
            if (region[i] != from) continue;
            cost[i] = 0;
            queue.Add(i);
        }

        int found = -1;
        int level = 0;
        // A 0-1 breadth-first search. The cost is the number of unwalkable cells that must be dug.
        // `queue` holds the cells at the current level, and walkable neighbours join it at the
        // same cost. `nextLevel` collects cells one dig more expensive for the next level.
        while (found < 0 && queue.Count > 0)
        {
            // Settle the whole level before trying the next one: a region may straddle
            // the passage, and the first walkable cell to reach is not the cheapest one.
            for (int i = 0; found < 0 && i < queue.Count; i++)
            {
                int cell = queue[i];
                if (cost[cell] != level) continue;
                int x = cell % map.Width;
                int y = cell / map.Width;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = x + DirX[dir], ny = y + DirY[dir];
                    if (nx < 0 || ny < 0 || nx >= map.Width || ny >= map.Height) continue;
                    int next = ny * map.Width + nx;
                    // The cells of the starting region are never rechecked here because their cost
                    // is already 0. The passage therefore stays inside land cells and never opens
                    // a way through the shore band.
                    if (zone[next] != Land) continue; // never past the shore into the void
                    bool blocked = !map.TerrainAt(next).IsWalkable();
                    int nextCost = level + (blocked ? 1 : 0);
                    if (nextCost >= cost[next]) continue;
                    cost[next] = nextCost;
                    parent[next] = cell;
                    if (region[next] == to)
                    {
                        found = next;
                        break;
                    }

                    // Cells reached by digging cost one more, so they wait for the next level.
                    // Cells reached over open ground are appended to the list being iterated and
                    // are handled in this same pass.
                    if (blocked) nextLevel.Add(next);
                    else queue.Add(next);
                }
            }

            (queue, nextLevel) = (nextLevel, queue);
            nextLevel.Clear();
            level++;
        }

        // Walks back from the first cell of the target region. Only the cells that were unwalkable
        // are turned to grass; the cells of the starting region end the walk. If no path was
        // found, `found` stays -1 and nothing is dug.
        for (int cell = found; cell >= 0 && region[cell] != from; cell = parent[cell])
        {
            if (!map.TerrainAt(cell).IsWalkable()) map.SetTerrain(map.PosOf(cell), Terrain.Grass);
        }
    }

    private static void PlaceNodes(GameDefinitions defs, MapSettings settings, WorldMap map)
    {
        var random = new DeterministicRandom((ulong)settings.Seed, 1);
        var center = map.Center;

        for (int y = 0; y < settings.Height; y++)
        {
            for (int x = 0; x < settings.Width; x++)
            {
                var pos = new GridPos(x, y);
                var terrain = map.GetTerrain(pos);
                if (terrain == Terrain.Void || pos.ChebyshevDistance(center) <= settings.ClearingRadius)
                {
                    continue;
                }

                // One roll per non-void cell, drawn even when no node can grow there. This keeps
                // the random stream in step across terrains. At most one node is placed per cell,
                // and the order of `defs.Nodes` decides who wins when the summed chances overlap.
                float roll = random.NextFloat();
                float cumulative = 0;
                foreach (var node in defs.Nodes)
                {
                    float chance = SpawnChance(node, terrain);
                    if (chance <= 0) continue;
                    cumulative += chance;
                    if (roll < cumulative)
                    {
                        map.AddNode(node, pos, node.Capacity);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reserves stone and ore sites on land reachable from the clearing, away from the
    /// village, and writes boulders or ore veins into a ring around each. Sites write
    /// over whatever the noise put there. Returns the number of sites placed.
    /// </summary>
    public static int PlaceReservedSites(
        GameDefinitions defs, WorldMap map, int seed, int minCenterDistance,
        System.Action<ResourceNode>? removeNode = null,
        System.Func<GridPos, bool>? keepFree = null)
    {
        // Placement runs once per map; a map that already has sites is left alone.
        if (map.Sites.Count > 0) return 0;
        if (!defs.TryGetNode("boulder", out var rockDef) || !defs.TryGetNode("ore_vein", out var oreDef))
        {
            // Both definitions are needed. Without either one, no site of any kind is placed.
            return 0; // no rock content: a content slice, not a broken world
        }

        var random = new DeterministicRandom((ulong)seed, SiteStream);
        var reachable = ReachableFromCenter(map);
        int placed = 0;

        // The first stone site is the nearest one that fits; the others spread out and
        // reach further when nothing closer is left.
        if (TryPlaceSite(
                map, reachable, random, SiteKind.Stone, StoneSiteSize, rockDef, BouldersPerSite,
                minCenterDistance, StoneSiteReach, nearest: true, removeNode, keepFree))
        {
            placed++;
        }

        // Later stone sites stay four cells farther out than the first. When the usual reach has
        // no room, they retry with no reach limit of their own, so only the half-disc cap applies.
        for (int i = 1; i < StoneSiteCount; i++)
        {
            if (TryPlaceSite(map, reachable, random, SiteKind.Stone, StoneSiteSize, rockDef, BouldersPerSite,
                    minCenterDistance + 4, StoneSiteReach, nearest: false, removeNode, keepFree)
                || TryPlaceSite(map, reachable, random, SiteKind.Stone, StoneSiteSize, rockDef, BouldersPerSite,
                    minCenterDistance + 4, int.MaxValue, nearest: false, removeNode, keepFree))
            {
                placed++;
            }
        }

        // The first ore site tries close by first; every ore site falls back to a wider reach.
        for (int i = 0; i < OreSiteCount; i++)
        {
            if ((i == 0
                    && TryPlaceSite(
                        map, reachable, random, SiteKind.Ore, OreSiteSize, oreDef, VeinsPerSite,
                        minCenterDistance + 8, FirstOreSiteReach, nearest: false, removeNode, keepFree))
                || TryPlaceSite(map, reachable, random, SiteKind.Ore, OreSiteSize, oreDef, VeinsPerSite,
                    minCenterDistance + 8, OreSiteReach, nearest: false, removeNode, keepFree)
                || TryPlaceSite(map, reachable, random, SiteKind.Ore, OreSiteSize, oreDef, VeinsPerSite,
                    minCenterDistance + 8, int.MaxValue, nearest: false, removeNode, keepFree))
            {
                placed++;
            }
        }

        return placed;
    }

    /// <summary>
    /// One free area of the site's footprint, on land a walk from the clearing, somewhere
    /// that does not put it inside the village. With <paramref name="nearest"/> it takes
    /// the closest such spot; otherwise sites spread and one is picked by the seed.
    /// </summary>
    private static bool TryPlaceSite(
        WorldMap map, bool[] reachable, DeterministicRandom random, SiteKind kind, int size,
        NodeDef rockDef, int rocks, int minCenterDistance, int reach, bool nearest,
        System.Action<ResourceNode>? removeNode, System.Func<GridPos, bool>? keepFree)
    {
        var center = map.Center;
        // The continent is a disc this wide; a site past half of it is past the ground.
        int reachLimit = System.Math.Min(
            reach, System.Math.Max(minCenterDistance, System.Math.Min(map.Width, map.Height) / 2 - MinGameNearby));
        var candidates = new System.Collections.Generic.List<GridPos>();
        for (int y = 0; y + size <= map.Height; y++)
        {
            for (int x = 0; x + size <= map.Width; x++)
            {
                var origin = new GridPos(x, y);
                var middle = new GridPos(x + size / 2, y + size / 2);
                int distance = middle.ChebyshevDistance(center);
                // Distances are Chebyshev distances from the footprint's middle cell. For a size
                // of 2 that is the cell at origin + 1.
                if (distance < minCenterDistance || distance > reachLimit) continue;
                if (!IsFreeForSite(map, reachable, origin, size, keepFree)) continue;
                // A site left with fewer rock cells than it needs is no site at all.
                if (CountRockCells(map, origin, size, keepFree) < rocks) continue;
                candidates.Add(origin);
            }
        }

        if (candidates.Count == 0) return false;

        int pick = -1;
        if (nearest)
        {
            int best = int.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                var middle = new GridPos(candidates[i].X + size / 2, candidates[i].Y + size / 2);
                int distance = middle.ChebyshevDistance(center);
                if (distance < best)
                {
                    best = distance;
                    pick = i;
                }
            }
        }
        else
        {
            // Prefer spread-out sites; relax the spacing until one fits, then pick by the seed.
            var spread = new System.Collections.Generic.List<int>();
            // Spacing is tried at 16, then 12, then 8, and the first spacing with any candidate is
            // used.
            for (int spacing = SiteSpacing; spacing >= MinSiteSpacing && spread.Count == 0; spacing -= 4)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (FarFromSites(map, candidates[i], size, spacing)) spread.Add(i);
                }
            }

            if (spread.Count == 0) return false;
            pick = spread[random.NextInt(0, spread.Count)];
        }

        var site = new ReservedSite(kind, candidates[pick], size);
        ClearSite(map, site, removeNode);
        PlaceSiteRocks(map, site, rockDef, rocks, random, removeNode, keepFree);
        map.AddSite(site);
        return true;
    }

    private static bool[] ReachableFromCenter(WorldMap map)
    {
        var reachable = new bool[map.Width * map.Height];
        int startIndex = map.IndexOf(map.Center);
        // If the centre is unwalkable, nothing counts as reachable and no site can be placed.
        if (!map.TerrainAt(startIndex).IsWalkable()) return reachable;
        var cells = new System.Collections.Generic.List<int>();
        cells.Add(startIndex);
        reachable[startIndex] = true;
        for (int i = 0; i < cells.Count; i++)
        {
            int cell = cells[i];
            int x = cell % map.Width;
            int y = cell / map.Width;
            for (int dir = 0; dir < 4; dir++)
            {
                int nx = x + DirX[dir], ny = y + DirY[dir];
                if (nx < 0 || ny < 0 || nx >= map.Width || ny >= map.Height) continue;
                int next = ny * map.Width + nx;
                if (reachable[next] || !map.TerrainAt(next).IsWalkable()) continue;
                reachable[next] = true;
                cells.Add(next);
            }
        }

        return reachable;
    }

    private static bool IsFreeForSite(
        WorldMap map, bool[] reachable, GridPos origin, int size,
        System.Func<GridPos, bool>? keepFree)
    {
        // The footprint plus a one-cell margin must all be in bounds, reachable from the clearing,
        // and free.
        for (int y = origin.Y - 1; y <= origin.Y + size; y++)
        {
            for (int x = origin.X - 1; x <= origin.X + size; x++)
            {
                var pos = new GridPos(x, y);
                if (!map.InBounds(pos) || !reachable[map.IndexOf(pos)]
                    || !IsFreeLand(map, pos, keepFree)) return false;
            }
        }

        return true;
    }

    private static bool IsFreeLand(WorldMap map, GridPos p, System.Func<GridPos, bool>? keepFree)
    {
        // A node blocks only when it is both fixed and not clearable. Animals and clearable nodes
        // do not block, because `ClearSite` removes them.
        return !(keepFree?.Invoke(p) == true)
            && map.InBounds(p) && map.GetTerrain(p).IsWalkable() && map.GetBuildingId(p) == -1
            && !map.HasPath(p) && map.GetSite(p) == null
            && (map.GetNode(p) is not { Def.IsMobile: false, Def.CanBeCleared: false });
    }

    private static int CountRockCells(
        WorldMap map, GridPos origin, int size, System.Func<GridPos, bool>? keepFree)
    {
        int count = 0;
        for (int y = origin.Y - 2; y <= origin.Y + size + 1; y++)
        {
            for (int x = origin.X - 2; x <= origin.X + size + 1; x++)
            {
                if (IsRockRing(origin, size, x, y) && IsRockCell(map, new GridPos(x, y), keepFree)) count++;
            }
        }

        return count;
    }

    private static bool IsRockRing(GridPos origin, int size, int x, int y) =>
        x == origin.X - 2 || y == origin.Y - 2
        || x == origin.X + size + 1 || y == origin.Y + size + 1;

    private static bool IsRockCell(WorldMap map, GridPos p, System.Func<GridPos, bool>? keepFree)
    {
        // An animal standing on a ring cell does not count as room for rock, since the rock would
        // land on it.
        return IsFreeLand(map, p, keepFree)
            && map.GetNode(p) is not { Def.IsMobile: true };
    }

    private static bool FarFromSites(WorldMap map, GridPos origin, int size, int spacing)
    {
        var middle = new GridPos(origin.X + size / 2, origin.Y + size / 2);
        var sites = map.Sites;
        for (int i = 0; i < sites.Count; i++)
        {
            if (sites[i].Center.ChebyshevDistance(middle) < spacing) return false;
        }

        return true;
    }

    private static void ClearSite(WorldMap map, ReservedSite site, System.Action<ResourceNode>? removeNode)
    {
        // The footprint plus a ring: fixed nodes are removed and the ground turns to
        // grass; animals are left to walk away.
        for (int y = site.Origin.Y - 1; y <= site.Origin.Y + site.Size; y++)
        {
            for (int x = site.Origin.X - 1; x <= site.Origin.X + site.Size; x++)
            {
                var p = new GridPos(x, y);
                // Only fixed nodes are removed, and they go through `removeNode` when one is
                // given. Animals stay in place, even though the ground beneath them turns to
                // grass.
                if (map.GetNode(p) is { Def.IsMobile: false } blocking)
                {
                    Remove(map, blocking, removeNode);
                }

                MakeGrass(map, p); // fresh ground for the site, whatever was there
            }
        }
    }

    private static void PlaceSiteRocks(
        WorldMap map, ReservedSite site, NodeDef def, int rocks, DeterministicRandom random,
        System.Action<ResourceNode>? removeNode, System.Func<GridPos, bool>? keepFree)
    {
        var candidates = new System.Collections.Generic.List<GridPos>();
        for (int y = site.Origin.Y - 2; y <= site.Origin.Y + site.Size + 1; y++)
        {
            for (int x = site.Origin.X - 2; x <= site.Origin.X + site.Size + 1; x++)
            {
                if (IsRockRing(site.Origin, site.Size, x, y) && IsRockCell(map, new GridPos(x, y), keepFree))
                {
                    candidates.Add(new GridPos(x, y));
                }
            }
        }

        for (int i = 0; i < rocks && candidates.Count > 0; i++)
        {
            int pick = random.NextInt(0, candidates.Count);
            var p = candidates[pick];
            candidates.RemoveAt(pick);
            // A clearable fixed node can still stand in the ring, because only the footprint and
            // its first margin were cleared.
            if (map.GetNode(p) is { } blocking)
            {
                Remove(map, blocking, removeNode); // a clearable node may stand here
            }

            MakeGrass(map, p);
            map.AddNode(def, p, def.Capacity).SetCapacity(def.Capacity, random.NextInt(0, 3) * 0.5f);
        }
    }

    private static void Remove(WorldMap map, ResourceNode node, System.Action<ResourceNode>? removeNode)
    {
        if (removeNode is not null) removeNode(node);
        else map.RemoveNode(node);
    }

    private static void MakeGrass(WorldMap map, GridPos p)
    {
        // The version changes only on a real change, so repeated calls on grass leave it alone.
        if (map.GetTerrain(p) == Terrain.Grass) return;
        map.SetTerrain(p, Terrain.Grass);
        map.TerrainVersion++;
    }


    public static int PlaceClayBanks(GameDefinitions defs, WorldMap map, int seed, int clearingRadius)
    {
        if (!defs.TryGetNode("clay_bank", out var bank)) return 0;
        var random = new DeterministicRandom((ulong)seed, 7);
        var center = map.Center;
        int placed = 0;
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                var pos = new GridPos(x, y);
                if (map.GetTerrain(pos) != Terrain.Grass) continue;
                if (pos.ChebyshevDistance(center) <= clearingRadius) continue;
                if (!TouchesWater(map, pos)) continue;
                // The roll is drawn before the occupancy check, so an occupied cell still uses up
                // a number and the cells after it keep their rolls.
                if (random.NextFloat() >= ClayBankChance) continue;
                if (map.GetNode(pos) != null || map.GetBuildingId(pos) != -1 || map.HasPath(pos) || map.GetSite(pos) != null) continue;
                map.AddNode(bank, pos, bank.Capacity);
                placed++;
            }
        }

        return placed;
    }

    public static int PlaceSandBanks(GameDefinitions defs, WorldMap map, int seed, int clearingRadius)
    {
        if (!defs.TryGetNode("sand_bank", out var bank)) return 0;
        var random = new DeterministicRandom((ulong)seed, 8);
        var center = map.Center;
        int placed = 0;
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                var pos = new GridPos(x, y);
                if (map.GetTerrain(pos) != Terrain.Grass) continue;
                if (pos.ChebyshevDistance(center) <= clearingRadius) continue;
                if (!TouchesWater(map, pos)) continue;
                if (random.NextFloat() >= SandBankChance) continue;
                if (map.GetNode(pos) != null || map.GetBuildingId(pos) != -1 || map.HasPath(pos) || map.GetSite(pos) != null) continue;
                map.AddNode(bank, pos, bank.Capacity);
                placed++;
            }
        }

        return placed;
    }

    private static bool TouchesWater(WorldMap map, GridPos pos)
    {
        return IsWater(map, pos.Offset(1, 0)) || IsWater(map, pos.Offset(-1, 0))
            || IsWater(map, pos.Offset(0, 1)) || IsWater(map, pos.Offset(0, -1));
    }

    private static bool IsWater(WorldMap map, GridPos pos) =>
        map.InBounds(pos) && map.GetTerrain(pos) == Terrain.Water;

    private static float SpawnChance(NodeDef node, Terrain terrain)
    {
        foreach (var rule in node.Spawns)
        {
            if (rule.Terrain == terrain) return rule.Chance;
        }

        return 0;
    }

    private static TerrainShares SharesFor(BiomeType biome) => biome switch
    {
        BiomeType.Forest => new TerrainShares(0.05f, 0.05f, 0.60f),
        BiomeType.Mountain => new TerrainShares(0.04f, 0.50f, 0.18f),
        _ => new TerrainShares(0.05f, 0.06f, 0.25f),
    };

    private static float Quantile(float[] values, float q)
    {
        if (values.Length == 0) return 0f;

        // Sort a writable copy: the caller still needs `values` in its natural order to
        // read each cell's own height back out.
        var sorted = (float[])values.Clone();
        System.Array.Sort(sorted);
        int index = (int)System.Math.Round(System.Math.Clamp(q, 0f, 1f) * (sorted.Length - 1));
        return sorted[index];
    }

    private static readonly int[] DirX = new[] { 1, 0, -1, 0 };
    private static readonly int[] DirY = new[] { 0, 1, 0, -1 };

    private readonly struct TerrainShares
    {
        public readonly float Water, Rock, Forest;

        public TerrainShares(float water, float rock, float forest)
        {
            Water = water;
            Rock = rock;
            Forest = forest;
        }
    }
}
