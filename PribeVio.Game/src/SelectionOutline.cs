/*
 * Outlines tile sets on the map by stacking thin cube instances along each outer tile edge. Render
 * picks the shape to show, using a field's farm when that farm still stands. It rebuilds the
 * cached edge lists only when the building or its signature changes, then draws them instanced
 * every frame. The zone preview keeps its own cache keyed on centre and radius. Both rebuild paths
 * share the _tiles scratch set and clear it before use.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace PribeVio.Game
{
    /// <summary>
    /// Outlines the selected building over the map. A building with the fields and pens it works
    /// is one outlined shape, and its zone is outlined apart; selecting a field shows its farm's.
    /// </summary>
    internal sealed class SelectionOutline
    {
        private readonly WorldMap _map;
        private readonly Mesh _mesh;
        private readonly RenderParams _strong;
        private readonly RenderParams _zone;
        private readonly List<Matrix4x4> _edges = new List<Matrix4x4>(256);
        private readonly List<Matrix4x4> _zoneEdges = new List<Matrix4x4>(512);
        /// <summary>
        /// Scratch set reused by Rebuild and RenderZonePreview; its contents are only meaningful
        /// during a rebuild.
        /// </summary>
        private readonly HashSet<GridPos> _tiles = new HashSet<GridPos>();
        private readonly List<Matrix4x4> _previewEdges = new List<Matrix4x4>(128);
        private Building _shown;
        private int _signature;
        private GridPos _previewCenter;
        /// <summary>
        /// Starts at -1 so the first preview call always rebuilds, even at the default centre.
        /// </summary>
        private int _previewRadius = -1;

        public SelectionOutline(WorldMap map, Material strong, Material zone)
        {
            _map = map;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            Bounds bounds = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            _strong = new RenderParams(strong) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
            _zone = new RenderParams(zone) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
        }

        /// <summary>Draws the given building's shape and its zone.</summary>
        public void Render(Building building)
        {
            if (building == null || building.IsDemolished)
            {
                // Clearing _shown forces a rebuild the next time any building is selected.
                _shown = null;
                return;
            }
            // A field or pen with a standing farm shows the farm's whole shape.
            Building root = building.Farm != null && !building.Farm.IsDemolished ? building.Farm : building;
            // Catches changes that keep the same object, such as a moved footprint, a new plot or
            // a grown zone.
            int signature = Signature(root);
            if (!ReferenceEquals(root, _shown) || signature != _signature)
            {
                _shown = root;
                _signature = signature;
                Rebuild(root);
            }
            // Zone edges are drawn first, then the building's shape.
            Draw(_zone, _zoneEdges);
            Draw(_strong, _edges);
        }

        /// <summary>Outlines the square of land of the given radius around a footprint's center.</summary>
        public void RenderZonePreview(GridPos origin, int width, int height, int radius)
        {
            // Integer division picks the centre tile. For example, origin (10,4) with width 3 and
            // height 2 gives (11,5), and radius 2 covers 5 × 5 = 25 tiles.
            GridPos center = new GridPos(origin.X + width / 2, origin.Y + height / 2);
            if (center != _previewCenter || radius != _previewRadius)
            {
                _previewCenter = center;
                _previewRadius = radius;
                _tiles.Clear();
                for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++)
                        _tiles.Add(center.Offset(dx, dy));
                _previewEdges.Clear();
                Outline(_tiles, _previewEdges, 0.07f, 0.06f);
            }
            Draw(_zone, _previewEdges);
        }

        /// <summary>
        /// Mixes origin, size, plot count and zone tile count into one int; a change in any of them
        /// gives a different value.
        /// </summary>
        private static int Signature(Building building) =>
            ((((building.Origin.X * 73856093) ^ (building.Origin.Y * 19349663)) * 31 + building.Width * 7 + building.Height) * 31 +
             building.PlotCount) * 31 + building.ZoneTiles.Count;

        private void Rebuild(Building building)
        {
            _tiles.Clear();
            // The building, its fields and its pens go into one set, so shared borders produce no
            // edge and the group outlines as one shape.
            AddFootprint(building.Origin, building.Width, building.Height);
            foreach (Building field in building.Fields)
                AddFootprint(field.Origin, field.Width, field.Height);
            foreach (Building pen in building.Pens)
                AddFootprint(pen.Origin, pen.Width, pen.Height);
            _edges.Clear();
            Outline(_tiles, _edges, 0.12f, 0.10f);

            _tiles.Clear();
            foreach (GridPos tile in building.ZoneTiles)
                _tiles.Add(tile);
            _zoneEdges.Clear();
            Outline(_tiles, _zoneEdges, 0.07f, 0.06f);
        }

        private void AddFootprint(GridPos origin, int width, int height)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    _tiles.Add(origin.Offset(x, y));
        }

        /// <summary>The outward-facing edges of a set of tiles.</summary>
        private void Outline(HashSet<GridPos> tiles, List<Matrix4x4> into, float thickness, float lift)
        {
            foreach (GridPos tile in tiles)
            {
                // Tiles outside the map get no edges at all.
                if (!_map.InBounds(tile))
                    continue;
                for (int d = 0; d < 4; d++)
                {
                    // A side is only outlined where the neighbouring tile in that direction is not
                    // in the set.
                    if (tiles.Contains(tile.Offset(DirX[d], DirY[d])))
                        continue;
                    // Each edge is bent and tilted like the ground under it (see WorldSpace).
                    Vector3 edgeCenter = WorldSpace.FlatTileCenter(tile, 0f) + new Vector3(DirX[d] * 0.5f, 0f, DirY[d] * 0.5f);
                    Quaternion turn = DirX[d] != 0 ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
                    Vector3 at = WorldSpace.Bend(edgeCenter + new Vector3(0f, lift, 0f));
                    // The cube is stretched 1 + thickness along the edge so neighbouring edges
                    // overlap at corners. It is 0.05 high, and turned 90° for east and west edges.
                    into.Add(Matrix4x4.TRS(at, WorldSpace.Tilt(edgeCenter) * turn,
                        new Vector3(1f + thickness, 0.05f, thickness)));
                }
            }
        }

        private void Draw(RenderParams renderParams, List<Matrix4x4> matrices)
        {
            // Issues one instanced call per batch of at most WorldShapes.MaxBatch matrices,
            // starting at each batch's offset; the last batch takes the remainder.
            for (int start = 0; start < matrices.Count; start += WorldShapes.MaxBatch)
                Graphics.RenderMeshInstanced(renderParams, _mesh, 0, matrices,
                    Mathf.Min(WorldShapes.MaxBatch, matrices.Count - start), start);
        }

        /// <summary>
        /// Paired by index: +X, -X, +Y, -Y.
        /// </summary>
        private static readonly int[] DirX = { 1, -1, 0, 0 };
        private static readonly int[] DirY = { 0, 0, 1, -1 };
    }
}
