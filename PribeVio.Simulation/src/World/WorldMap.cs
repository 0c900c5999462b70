/*
 * Stores the tile grid as parallel arrays in row-major order, index y × Width + x, for terrain,
 * resource node id, building id, ground-building flag, path kind and cleared flag, alongside the
 * resource node list and the reserved sites. A node's Id is its index in the node list, and
 * _nodeAt maps a tile to that Id. Removed nodes stay in the list and are recycled by AddNode
 * before it takes a pre-allocated spare from ReserveNodeSlots or creates a new node. NodeVersion
 * and TerrainVersion let derived views notice changes.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.World;

public sealed class WorldMap
{
    public const int None = -1;

    /// <summary>
    /// Every tile starts as Grass, the zero value of Terrain.
    /// </summary>
    private readonly Terrain[] _terrain;
    private readonly int[] _nodeAt;
    private readonly int[] _buildingAt;
    private readonly bool[] _groundAt;
    private readonly byte[] _pathAt;
    private readonly bool[] _clearedAt;
    private readonly List<ResourceNode> _nodes = [];
    private readonly List<ReservedSite> _sites = [];
    private int _removedCount;
    private ResourceNode[]? _spare;
    private int _spareBase;

    public WorldMap(int width, int height)
    {
        Width = width;
        Height = height;
        _terrain = new Terrain[width * height];
        _nodeAt = new int[width * height];
        _buildingAt = new int[width * height];
        _groundAt = new bool[width * height];
        _pathAt = new byte[width * height];
        _clearedAt = new bool[width * height];
        // Filled with None because the default 0 would read as node id 0 or building id 0.
        Array.Fill(_nodeAt, None);
        Array.Fill(_buildingAt, None);
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Integer halves, so a 51 by 40 map has its center at (25, 20).
    /// </summary>
    public GridPos Center => new (Width / 2, Height / 2);

    public IReadOnlyList<ResourceNode> Nodes => _nodes;

    public bool InBounds(GridPos p)
    {
        return p.X >= 0 && p.Y >= 0 && p.X < Width && p.Y < Height;
    }

    public bool IsOnPlanet(GridPos p)
    {
        return InBounds(p) && GetTerrain(p) != Terrain.Void;
    }

    public Terrain GetTerrain(GridPos p) => _terrain[IndexOf(p)];

    public void SetTerrain(GridPos p, Terrain terrain) => _terrain[IndexOf(p)] = terrain;

    // Bumps whenever any tile changes terrain, so pathing caches built over the walkable
    // ground know to refresh.
    public int TerrainVersion { get; internal set; }

    public ResourceNode? GetNode(GridPos p)
    {
        int id = _nodeAt[IndexOf(p)];
        // Ids are list indices, so the lookup is direct; RemoveNode clears the tile, so a removed
        // node's tile returns null.
        return id == None ? null : _nodes[id];
    }

    public ResourceNode AddNode(NodeDef def, GridPos p, float amount)
    {
        ResourceNode node = null!;
        if (_removedCount > 0)
        {
            // Recycles the first removed node in list order; it keeps its Id and list slot, so Id
            // and index still agree.
            for (int i = 0; i < _nodes.Count; i++)
            {
                if (_nodes[i].IsRemoved)
                {
                    node = _nodes[i];
                    node.Reset(def, p, amount, Math.Max(def.Capacity, amount), 1f);
                    _removedCount--;
                    break;
                }
            }
        }

        if (node == null)
        {
            // Reuse the pre-allocated buffer node before allocating a new one.
            int spareUsed = _nodes.Count - _spareBase;
            // Spare i was created with Id _spareBase + i, so taking slot _nodes.Count - _spareBase
            // hands out a node whose Id equals the index it gets from the Add below.
            if (_spare != null && spareUsed >= 0 && spareUsed < _spare.Length && _spare[spareUsed] != null)
            {
                node = _spare[spareUsed]!;
                _spare[spareUsed] = null;
                node.Reset(def, p, amount, Math.Max(def.Capacity, amount), 1f);
            }
            else
            {
                // A new node takes the list count as its Id, the index it will occupy after the
                // Add below.
                node = new ResourceNode(_nodes.Count, def, p, amount);
            }

            _nodes.Add(node);
        }

        _nodeAt[IndexOf(p)] = node.Id;
        NodeVersion++;
        return node;
    }

    public void RemoveNode(ResourceNode node)
    {
        if (node == null || node.IsRemoved) return;
        int index = IndexOf(node.Pos);
        // The tile is cleared only if it still points at this node, so a node that has since taken
        // the tile stays linked. The removed node stays in the list and is counted for recycling.
        if (_nodeAt[index] == node.Id) _nodeAt[index] = None;
        node.MarkRemoved();
        _removedCount++;
        NodeVersion++;
    }

    internal void MoveNode(ResourceNode node, GridPos to, long tick)
    {
        int from = IndexOf(node.Pos);
        int target = IndexOf(to);
        // An occupied target makes the move do nothing; terrain and buildings are not checked
        // here, which is why AnimalSystem tests IsFreeLand first. NodeVersion is not bumped, since
        // no node appears or goes away.
        if (_nodeAt[target] != None) return;
        if (_nodeAt[from] == node.Id) _nodeAt[from] = None;
        _nodeAt[target] = node.Id;
        node.MoveTo(to, tick);
    }

    // Bumps whenever a resource node appears or goes away, so derived views know
    // to re-read.
    public int NodeVersion { get; private set; }

    public int RemovedNodeCount => _removedCount;

    // Pre-allocates spare nodes, up to one per land tile, so later additions reuse
    // them instead of allocating.
    internal void ReserveNodeSlots()
    {
        int tiles = 0;
        for (int i = 0; i < _terrain.Length; i++)
        {
            // Counts tiles that are neither Water nor Void, so Rock counts too; with 1000 such
            // tiles and 300 nodes, 700 spares get Ids 300 through 999.
            if (_terrain[i] != Terrain.Water && _terrain[i] != Terrain.Void) tiles++;
        }

        // When the list already holds one node per counted tile, no spare pool is made.
        if (tiles <= _nodes.Count) return;
        // Raising the list capacity up front means adding the spares later does not grow the list.
        if (_nodes.Capacity < tiles) _nodes.Capacity = tiles;
        int extra = tiles - _nodes.Count;
        _spareBase = _nodes.Count;
        _spare = new ResourceNode[extra];
        for (int i = 0; i < extra; i++)
        {
            _spare[i] = new ResourceNode(_spareBase + i);
        }
    }

    internal ResourceNode AppendNode(NodeDef def, GridPos p, float amount)
    {
        // Always allocates a new node and, unlike AddNode, leaves NodeVersion, removed-node
        // recycling and the spare pool untouched.
        var node = new ResourceNode(_nodes.Count, def, p, amount);
        _nodes.Add(node);
        _nodeAt[IndexOf(p)] = node.Id;
        return node;
    }

    internal ResourceNode AppendRemovedNode(NodeDef def, GridPos p)
    {
        // The node takes a list slot but no tile points at it; it is counted as removed so AddNode
        // can recycle it.
        var node = new ResourceNode(_nodes.Count, def, p, 0f);
        node.MarkRemoved();
        _nodes.Add(node);
        _removedCount++;
        return node;
    }

    public int GetBuildingId(GridPos p) => _buildingAt[IndexOf(p)];

    internal void SetBuildingId(GridPos p, int buildingId, bool ground = false)
    {
        int index = IndexOf(p);
        _buildingAt[index] = buildingId;
        // The ground flag is kept only while a building is set, so clearing to None clears it too;
        // Pathfinder lets walkers cross only ground buildings.
        _groundAt[index] = ground && buildingId != None;
    }

    public bool IsGroundBuilding(GridPos p) => _groundAt[IndexOf(p)];

    public bool IsCleared(GridPos p) => _clearedAt[IndexOf(p)];

    internal void SetCleared(GridPos p, bool cleared) => _clearedAt[IndexOf(p)] = cleared;

    public bool HasPath(GridPos p) => _pathAt[IndexOf(p)] != 0;

    public PathKind GetPathKind(GridPos p) => (PathKind)_pathAt[IndexOf(p)];

    /// <summary>
    /// True lays a Dirt path; false removes any path kind.
    /// </summary>
    internal void SetPath(GridPos p, bool hasPath) => SetPath(p, hasPath ? PathKind.Dirt : PathKind.None);

    internal void SetPath(GridPos p, PathKind kind)
    {
        int index = IndexOf(p);
        PathKind previous = (PathKind)_pathAt[index];
        // Setting the kind a tile already has changes nothing, which keeps PathCount from double
        // counting.
        if (previous == kind) return;
        _pathAt[index] = (byte)kind;
        // PathCount counts tiles with any path kind: None to Dirt adds 1, Dirt to Stone leaves it,
        // Stone to None takes 1 away.
        PathCount += (kind != PathKind.None ? 1 : 0) - (previous != PathKind.None ? 1 : 0);
    }

    public int PathCount { get; private set; }

    public IReadOnlyList<ReservedSite> Sites => _sites;

    public void AddSite(ReservedSite site) => _sites.Add(site);

    internal void ClearSites() => _sites.Clear();

    public ReservedSite? GetSite(GridPos p)
    {
        // Sites are checked in the order they were added, so where zones overlap the earliest one
        // wins.
        for (int i = 0; i < _sites.Count; i++)
        {
            if (_sites[i].Contains(p)) return _sites[i];
        }

        return null;
    }

    // The reserved block that p lies inside, or within `margin` tiles of any of
    // its four edges.
    public ReservedSite? GetSiteAround(GridPos p, int margin)
    {
        for (int i = 0; i < _sites.Count; i++)
        {
            ReservedSite site = _sites[i];
            // With origin (10, 10), size 4 and margin 2, x from 8 through 15 matches, and y
            // likewise.
            if (p.X >= site.Origin.X - margin && p.Y >= site.Origin.Y - margin &&
                p.X < site.Origin.X + site.Size + margin && p.Y < site.Origin.Y + site.Size + margin)
            {
                return site;
            }
        }

        return null;
    }

    public int CountSites(SiteKind kind)
    {
        int count = 0;
        for (int i = 0; i < _sites.Count; i++)
        {
            if (_sites[i].Kind == kind) count++;
        }

        return count;
    }

    /// <summary>
    /// Does no bounds check, so callers pass in-bounds positions; PosOf reverses it, so with Width
    /// 50 index 123 is (23, 2).
    /// </summary>
    internal int IndexOf(GridPos p) => p.Y * Width + p.X;

    // Fast single-load accessors for hot loops that already walk tiles by index.
    internal GridPos PosOf(int index) => new (index % Width, index / Width);

    internal Terrain TerrainAt(int index) => _terrain[index];

    internal int BuildingAt(int index) => _buildingAt[index];

    internal bool GroundAt(int index) => _groundAt[index];

    /// <summary>
    /// True for any path kind, matching HasPath.
    /// </summary>
    internal bool PathAt(int index) => _pathAt[index] != 0;

    internal bool ClearedAt(int index) => _clearedAt[index];

    internal PathKind PathKindAt(int index) => (PathKind)_pathAt[index];

    public int CountTerrain(Terrain terrain)
    {
        // Scans every tile on each call; nothing is cached.
        int count = 0;
        for (int i = 0; i < _terrain.Length; i++)
        {
            if (_terrain[i] == terrain) count++;
        }

        return count;
    }
}
