/*
 * Finds least-cost routes over the map grid with A* search in eight directions, and floods
 * reachable regions, reusing per-tile arrays allocated once at the map's size. Instead of clearing
 * those arrays, each search takes a new id in _search, and a tile's _g, _f, _parent and _closed
 * values count only while its _stamp equals that id. The open set is a binary heap of tile
 * indices, with _heapPos giving each tile's slot so Open can lower a queued tile's score in place.
 * One instance holds one search at a time: WasReached reads the stamps of the latest search, so
 * any later TryFindPath or MarkReachable replaces them.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.World;

public sealed class Pathfinder
{
    /// <summary>
    /// Square root of two, the multiplier applied to a tile's cost when it is entered diagonally.
    /// </summary>
    public const float DiagonalLength = 1.4142135f;

    /// <summary>
    /// Indices 0 to 3 are straight moves and 4 to 7 are diagonals; the search loops test dir &gt;=
    /// 4 to apply the corner and length rules.
    /// </summary>
    private static readonly int[] DirX = [1, 0, -1, 0, 1, -1, -1, 1];
    private static readonly int[] DirY = [0, 1, 0, -1, 1, 1, -1, -1];

    private readonly WorldMap _map;
    private readonly SimulationSettings _settings;
    /// <summary>
    /// Cheapest of the four per-tile costs; scaling the heuristic by it keeps the estimate no
    /// larger than the real remaining cost, since RouteCost only ever multiplies by factors above
    /// 1.
    /// </summary>
    private readonly float _minCost;
    private readonly float[] _g;
    private readonly float[] _f;
    private readonly int[] _parent;
    /// <summary>
    /// Search id that last touched each tile; the default 0 never matches, because _search is at
    /// least 1 once BeginSearch has run.
    /// </summary>
    private readonly int[] _stamp;
    private readonly bool[] _closed;
    /// <summary>
    /// Serves as the binary heap for TryFindPath and as a first-in first-out queue for
    /// MarkReachable.
    /// </summary>
    private readonly int[] _heap;
    private readonly int[] _heapPos;
    private int _heapCount;
    private int _search;

    public Pathfinder(WorldMap map, SimulationSettings settings)
    {
        _map = map;
        _settings = settings;
        _minCost = Math.Min(
            Math.Min(settings.GrassCost, settings.ForestCost),
            Math.Min(settings.PathCost, settings.StonePathCost));
        int n = map.Width * map.Height;
        _g = new float[n];
        _f = new float[n];
        _parent = new int[n];
        _stamp = new int[n];
        _closed = new bool[n];
        _heap = new int[n];
        _heapPos = new int[n];
    }

    public bool IsWalkable(GridPos p)
    {
        // A tile is blocked when its cost is infinite, either from non-walkable terrain or from a
        // building that is not a ground building.
        return _map.InBounds(p) && !float.IsPositiveInfinity(TileCost(_map.IndexOf(p)));
    }

    public float TileCost(GridPos p)
    {
        return TileCost(_map.IndexOf(p));
    }

    // When paths are preferred, tiles without a path cost extra so the route keeps
    // to marked paths. Walkability is unaffected; only the score changes.
    private float RouteCost(int index, bool preferPaths)
    {
        float cost = TileCost(index);
        // With GrassCost 1 and OffPathRouteFactor 3, a plain grass tile scores 3 while a path tile
        // keeps its path cost; a factor of 1 or less is ignored.
        if (preferPaths
            && _map.PathKindAt(index) == PathKind.None
            && _settings.OffPathRouteFactor > 1f)
        {
            cost *= _settings.OffPathRouteFactor;
        }

        return cost;
    }

    // A tile claimed by a building blocks movement unless that building stands on
    // the ground and can be walked over.
    internal float TileCost(int index)
    {
        if (_map.BuildingAt(index) != -1 && !_map.GroundAt(index)) return float.PositiveInfinity;
        Terrain terrain = _map.TerrainAt(index);
        if (!terrain.IsWalkable()) return float.PositiveInfinity;
        // Stone paths and the other path kinds each have their own cost; without a path, forest
        // and grass are priced separately.
        return _map.PathKindAt(index) switch
        {
            PathKind.Stone => _settings.StonePathCost,
            PathKind.None => terrain == Terrain.Forest ? _settings.ForestCost : _settings.GrassCost,
            _ => _settings.PathCost,
        };
    }

    public bool TryFindPath(GridPos from, GridPos to, List<GridPos> path, bool preferPaths = false)
    {
        path.Clear();
        // Only the goal must be walkable; the start is only bounds-checked, so a search can begin
        // on a blocked tile. Equal endpoints succeed with an empty path.
        if (!_map.InBounds(from) || !IsWalkable(to)) return false;
        if (from == to) return true;

        BeginSearch();
        int start = _map.IndexOf(from);
        int goal = _map.IndexOf(to);
        // The start gets zero cost and parent -1; BuildPath stops at the start tile before it
        // would follow that -1.
        Open(start, 0, -1, to);

        while (_heapCount > 0)
        {
            int current = Pop();
            // The goal is accepted when it is popped, not when it is first queued, so its cost is
            // the lowest found at that point.
            if (current == goal)
            {
                BuildPath(goal, start, path);
                return true;
            }

            _closed[current] = true;
            int cx = current % _map.Width;
            int cy = current / _map.Width;
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = cx + DirX[dir];
                int ny = cy + DirY[dir];
                if (nx < 0 || ny < 0 || nx >= _map.Width || ny >= _map.Height) continue;
                int next = ny * _map.Width + nx;
                // The stamp check is needed because _closed keeps values from earlier searches;
                // Open resets _closed only when it first stamps a tile.
                if (_stamp[next] == _search && _closed[next]) continue;
                // RouteCost may include the off-path factor, while the corner checks below use
                // plain TileCost, so preferring paths changes scores but never which moves are
                // allowed.
                float step = RouteCost(next, preferPaths);
                if (float.IsPositiveInfinity(step)) continue;
                if (dir >= 4)
                {
                    // A diagonal is refused if either straight tile it passes between is blocked;
                    // moving from (3,3) to (4,4) needs (4,3) and (3,4) open.
                    int adjacentX = cy * _map.Width + nx;
                    int adjacentY = ny * _map.Width + cx;
                    if (float.IsPositiveInfinity(TileCost(adjacentX)) || float.IsPositiveInfinity(TileCost(adjacentY))) continue;
                    step *= DiagonalLength;
                }

                Open(next, _g[current] + step, current, to);
            }
        }

        // The heap ran empty without popping the goal, so no route exists and the path list stays
        // empty.
        return false;
    }

    // Floods the full walkable region reachable from one tile (diagonal moves, blocked
    // diagonal corners) and leaves the visited tiles stamped with the current search id.
    public void MarkReachable(GridPos from)
    {
        // BeginSearch runs before the bounds check, so an out-of-bounds start leaves no tile
        // stamped with the new id and WasReached returns false everywhere.
        BeginSearch();
        if (!_map.InBounds(from)) return;
        int start = _map.IndexOf(from);
        // The start tile is stamped even when it is blocked itself; only neighbours are
        // cost-checked.
        _stamp[start] = _search;
        int head = 0;
        // Breadth-first flood: _heap is read from head onward as a queue, and stamping a tile when
        // it is queued keeps it from being queued twice.
        _heap[_heapCount++] = start;
        while (head < _heapCount)
        {
            int current = _heap[head++];
            int cx = current % _map.Width;
            int cy = current / _map.Width;
            for (int dir = 0; dir < 8; dir++)
            {
                int nx = cx + DirX[dir];
                int ny = cy + DirY[dir];
                if (nx < 0 || ny < 0 || nx >= _map.Width || ny >= _map.Height) continue;
                int next = ny * _map.Width + nx;
                if (_stamp[next] == _search || float.IsPositiveInfinity(TileCost(next))) continue;
                if (dir >= 4)
                {
                    if (float.IsPositiveInfinity(TileCost(cy * _map.Width + nx)) ||
                        float.IsPositiveInfinity(TileCost(ny * _map.Width + cx)))
                    {
                        continue;
                    }
                }

                _stamp[next] = _search;
                _heap[_heapCount++] = next;
            }
        }

        // Empties the queue so the next search starts with no heap entries; the stamps remain as
        // the result.
        _heapCount = 0;
    }

    public bool WasReached(GridPos p)
    {
        // Reflects only the latest search; a TryFindPath call also stamps the tiles it touched, so
        // read this right after MarkReachable.
        return _map.InBounds(p) && _stamp[_map.IndexOf(p)] == _search;
    }

    private void BeginSearch()
    {
        _heapCount = 0;
        // When the counter reaches int.MaxValue all stamps are cleared and counting restarts at 1,
        // so a stale stamp cannot match a reused id.
        if (++_search == int.MaxValue)
        {
            Array.Clear(_stamp, 0, _stamp.Length);
            _search = 1;
        }
    }

    private void Open(int index, float g, int parent, GridPos goal)
    {
        // A tile already stamped this search is only updated when the new cost is strictly lower;
        // closed tiles never reach here because TryFindPath skips them.
        bool known = _stamp[index] == _search;
        if (known && g >= _g[index]) return;

        _g[index] = g;
        _f[index] = g + Heuristic(index, goal);
        _parent[index] = parent;
        if (!known)
        {
            _stamp[index] = _search;
            _closed[index] = false;
            _heapPos[index] = _heapCount;
            _heap[_heapCount++] = index;
        }

        // For a new tile this bubbles it up from the last slot; for a known tile the score only
        // dropped, so moving toward the root is enough.
        SiftUp(_heapPos[index]);
    }

    private float Heuristic(int index, GridPos goal)
    {
        int dx = Math.Abs(index % _map.Width - goal.X);
        int dy = Math.Abs(index / _map.Width - goal.Y);
        int diagonal = Math.Min(dx, dy);
        int straight = Math.Abs(dx - dy);
        // Octile distance times the cheapest cost: for dx 5 and dy 2 there are 2 diagonal and 3
        // straight steps, giving (3 + 2 × 1.414) × _minCost, about 5.83 × _minCost.
        return (straight + diagonal * DiagonalLength) * _minCost;
    }

    private void BuildPath(int goal, int start, List<GridPos> path)
    {
        // Collects the goal back to the first step after the start, leaving out the start itself,
        // then reverses the list into walking order.
        int current = goal;
        while (current != start)
        {
            path.Add(_map.PosOf(current));
            current = _parent[current];
        }

        path.Reverse();
    }

    private bool Before(int a, int b)
    {
        // Lower f comes first; on a tie the larger g, which is nearer the goal, wins, then the
        // lower tile index, so equal scores always resolve the same way.
        if (_f[a] != _f[b]) return _f[a] < _f[b];
        if (_g[a] != _g[b]) return _g[a] > _g[b];
        return a < b;
    }

    private int Pop()
    {
        int first = _heap[0];
        _heapCount--;
        if (_heapCount > 0)
        {
            // The last item fills the root and sinks, with its _heapPos updated so later Open
            // calls can find it.
            _heap[0] = _heap[_heapCount];
            _heapPos[_heap[0]] = 0;
            SiftDown(0);
        }

        return first;
    }

    private void SiftUp(int i)
    {
        int item = _heap[i];
        while (i > 0)
        {
            int parent = (i - 1) / 2;
            // Each moved item's _heapPos is rewritten so the position index stays in step with the
            // heap.
            if (!Before(item, _heap[parent])) break;
            _heap[i] = _heap[parent];
            _heapPos[_heap[i]] = i;
            i = parent;
        }

        _heap[i] = item;
        _heapPos[item] = i;
    }

    private void SiftDown(int i)
    {
        int item = _heap[i];
        while (true)
        {
            int child = i * 2 + 1;
            if (child >= _heapCount) break;
            // Picks whichever child should come first before comparing it with the sinking item.
            if (child + 1 < _heapCount && Before(_heap[child + 1], _heap[child])) child++;
            if (!Before(_heap[child], item)) break;
            _heap[i] = _heap[child];
            _heapPos[_heap[i]] = i;
            i = child;
        }

        _heap[i] = item;
        _heapPos[item] = i;
    }
}
