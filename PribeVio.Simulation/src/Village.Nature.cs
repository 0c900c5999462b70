using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation;

public sealed partial class Village
{
    /// <summary>Takes a node off the map, freeing the Mimo that held it.</summary>
    internal void RemoveNode(ResourceNode node)
    {
        if (node.ReservedBy != null)
        {
            ReleaseNode(node.ReservedBy);
        }

        Map.RemoveNode(node);
    }

    /// <summary>The "tree" node, or null when the content has none; looked up once.</summary>
    internal NodeDef TreeDef
    {
        get
        {
            if (!_treeDefKnown)
            {
                Definitions.TryGetNode("tree", out _treeDef);
                _treeDefKnown = true;
            }

            return _treeDef;
        }
    }

    /// <summary>A small tree on a tile already found fit for one.</summary>
    internal ResourceNode PlantTree(GridPos tile)
    {
        ResourceNode node = Map.AddNode(TreeDef, tile, 0f);
        if (Settings.Nature.TryGet(NatureTable.RowId(TreeDef.Id, 0), out NatureRow row))
        {
            node.SetCapacity(row.Amount, 0f);
            node.ApplyNature(row.RegrowthPerDay, row.HarvestMinutes);
        }

        return node;
    }

    /// <summary>
    /// Pushes the nature table onto the world: each live node takes its row's capacity, regrowth
    /// and harvest time (a full node stays full), and pen rows set what each herd animal yields.
    /// </summary>
    internal void ApplyNatureTable()
    {
        NatureTable nature = Settings.Nature;
        IReadOnlyList<ResourceNode> nodes = Map.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            ResourceNode node = nodes[i];
            if (node.IsRemoved || !nature.TryGet(NatureTable.RowId(node.Def.Id, node.Variant), out NatureRow row))
            {
                continue;
            }

            float amount = node.Amount >= node.Capacity ? row.Amount : Math.Min(node.Amount, row.Amount);
            node.Restore(amount, row.Amount, node.Size);
            node.ApplyNature(row.RegrowthPerDay, row.HarvestMinutes);
        }

        IReadOnlyList<BuildingDef> buildings = Definitions.Buildings;
        for (int i = 0; i < buildings.Count; i++)
        {
            HerdProduct[] products = buildings[i].Herd?.Products ?? Array.Empty<HerdProduct>();
            foreach (HerdProduct product in products)
            {
                if (nature.TryGet("pen." + product.ResourceId, out NatureRow row))
                {
                    product.PerAnimalPerDay = row.Amount;
                    product.MinutesPerOutput = row.HarvestMinutes;
                }
            }
        }
    }

    /// <summary>Gives each new tree, stone, rock and animal a drawn size (variant) and its row's capacity.</summary>
    internal static void SizeNewNodes(WorldMap map, SimulationSettings settings, int seed)
    {
        var random = new DeterministicRandom(unchecked((ulong)seed), NodeSizeStream);
        IReadOnlyList<ResourceNode> nodes = map.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            ResourceNode node = nodes[i];
            if (node.IsRemoved || !NatureTable.HasVariants(node.Def.Id))
            {
                continue;
            }

            int variant = random.NextInt(3);
            if (settings.Nature.TryGet(NatureTable.RowId(node.Def.Id, variant), out NatureRow row))
            {
                node.SetCapacity(row.Amount, variant * 0.5f);
            }
        }
    }

    /// <summary>Saves before format 19 had one size of tree: each gets a drawn size, keeping at most its new capacity.</summary>
    internal void SizeOldTrees()
    {
        var random = new DeterministicRandom(unchecked((ulong)Seed), NodeSizeStream);
        IReadOnlyList<ResourceNode> nodes = Map.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            ResourceNode node = nodes[i];
            if (node.IsRemoved || node.Def != TreeDef)
            {
                continue;
            }

            int variant = random.NextInt(3);
            if (Settings.Nature.TryGet(NatureTable.RowId(node.Def.Id, variant), out NatureRow row))
            {
                node.Restore(Math.Min(node.Amount, row.Amount), row.Amount, variant * 0.5f);
            }
        }
    }

    /// <summary>Used-up nodes that never regrow leave the map, as the daily pass does.</summary>
    internal void RemoveExhaustedNodes()
    {
        IReadOnlyList<ResourceNode> nodes = Map.Nodes;
        for (int i = 0; i < nodes.Count; i++)
        {
            if (!nodes[i].IsRemoved && nodes[i].Def.IsExhaustible && nodes[i].IsDepleted)
            {
                RemoveNode(nodes[i]);
            }
        }
    }

    /// <summary>A bedrock node on every rock tile that has none, when the content knows bedrock.</summary>
    internal static void PlaceBedrock(GameDefinitions definitions, WorldMap map, SimulationSettings settings)
    {
        if (!definitions.TryGetNode("bedrock", out NodeDef bedrock))
        {
            return;
        }

        float amount = settings.Nature.TryGet("bedrock", out NatureRow row) ? row.Amount : bedrock.Capacity;
        for (int y = 0; y < map.Height; y++)
        {
            for (int x = 0; x < map.Width; x++)
            {
                var p = new GridPos(x, y);
                if (map.GetTerrain(p) == Terrain.Rock && map.GetNode(p) == null)
                {
                    map.AddNode(bedrock, p, amount).SetCapacity(amount, 1f);
                }
            }
        }
    }

    /// <summary>
    /// For a Mimo gone to the Tree of Life: new trees in the woodcutters' zones (near the Tree
    /// when there is no woodcutter) and the least grown trees there grow one size, full.
    /// </summary>
    private void PlantMemorialTrees(string mimoName)
    {
        NodeDef tree = TreeDef;
        if (tree == null || Center == null)
        {
            return;
        }

        _memorialTiles.Clear();
        _memorialTrees.Clear();
        bool woodcutters = false;
        for (int i = 0; i < _buildings.Count; i++)
        {
            Building b = _buildings[i];
            if (!b.IsUnderConstruction && b.HasZone && Array.IndexOf(b.Def.HarvestNodeIds, tree.Id) >= 0)
            {
                woodcutters = true;
                for (int t = 0; t < b.ZoneTiles.Count; t++)
                {
                    CollectMemorialTile(b.ZoneTiles[t], tree);
                }
            }
        }

        if (!woodcutters)
        {
            int r = Settings.MemorialTreesRadius;
            GridPos middle = Center.Origin.Offset(Center.Width / 2, Center.Height / 2);
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    CollectMemorialTile(middle.Offset(dx, dy), tree);
                }
            }
        }

        int count = 0;
        for (int planted = 0; planted < Settings.MemorialTreesPlanted && _memorialTiles.Count > 0;)
        {
            int pick = Random.NextInt(_memorialTiles.Count);
            GridPos tile = _memorialTiles[pick];
            _memorialTiles.RemoveAt(pick);
            // A tree planted just before may have crowded this spot.
            if (DailySystem.CanTreeGrowAt(this, tile))
            {
                PlantTree(tile);
                planted++;
                count++;
            }
        }

        _memorialTrees.Sort(ByFill);
        for (int i = 0, grown = 0; i < _memorialTrees.Count && grown < Settings.MemorialTreesGrown; i++)
        {
            ResourceNode node = _memorialTrees[i];
            int variant = Math.Min(2, node.Variant + 1);
            if (Settings.Nature.TryGet(NatureTable.RowId(tree.Id, variant), out NatureRow row))
            {
                node.SetCapacity(row.Amount, variant * 0.5f);
                node.ApplyNature(row.RegrowthPerDay, row.HarvestMinutes);
                grown++;
                count++;
            }
        }

        if (count > 0)
        {
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.MemorialTrees, -1, mimoName, count));
        }
    }

    /// <summary>A tree with room to grow joins the trees to regrow; free ground a tree could take joins the spots.</summary>
    private void CollectMemorialTile(GridPos p, NodeDef tree)
    {
        if (!Map.InBounds(p))
        {
            return;
        }

        ResourceNode node = Map.GetNode(p);
        if (node != null)
        {
            if (node.Def == tree && (node.Amount < node.Capacity || node.Variant < 2) && !_memorialTrees.Contains(node))
            {
                _memorialTrees.Add(node);
            }
        }
        else if (DailySystem.CanTreeGrowAt(this, p) && !_memorialTiles.Contains(p))
        {
            _memorialTiles.Add(p);
        }
    }

    /// <summary>Emptiest first (Amount over Capacity), then by id, so the order never depends on the sort.</summary>
    private static int CompareFill(ResourceNode a, ResourceNode b)
    {
        float fillA = a.Capacity > 0f ? a.Amount / a.Capacity : 0f;
        float fillB = b.Capacity > 0f ? b.Amount / b.Capacity : 0f;
        int byFill = fillA.CompareTo(fillB);
        return byFill != 0 ? byFill : a.Id.CompareTo(b.Id);
    }

    /// <summary>Nights before a killed animal nobody hunts is gone (removed at the night its idle days pass AnimalCarcassDays); at least 1.</summary>
    public int CarcassNightsLeft(ResourceNode node) =>
        Math.Max(1, Settings.AnimalCarcassDays + 1 - node.IdleDays);

    /// <summary>0 to 1 through a carcass's last day, as its ghost rises; 0 before that or for any other node.</summary>
    public float CarcassFade(ResourceNode node) =>
        node.IsKilled && CarcassNightsLeft(node) <= 1 ? Clock.TickOfDay / (float)GameClock.TicksPerDay : 0f;
}
