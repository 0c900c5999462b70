/*
 * The player picks two tiles as opposite corners of a rectangle, sees which tiles will be cleared
 * and what would go, then clears everything inside on Apply. The first tap sets the anchor, and
 * every tap, including the first, moves the corner, clamped so the rectangle is at most 30 tiles
 * per side. Refresh stores the preview in Summary and rebuilds one marker per tile that lies on
 * the planet. Render redraws these markers each frame and refreshes them when the map or node
 * version changes.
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
    /// Effacer une parcelle entière. Le joueur pose un premier point, puis
    /// un second : tout ce qui s'y trouve disparaît.
    ///
    /// La parcelle se dessine : un pavé mince sur chaque case qui sera effacée,
    /// et un repère plus haut sous le premier point. Un carré de trente cases de
    /// côté au plus : un outil de ménage, pas de terraformage.
    /// </summary>
    public sealed class AreaClearer
    {
        /// <summary>
        /// The corner is clamped to within 29 tiles of the anchor on each axis, so each side spans
        /// at most 30 tiles.
        /// </summary>
        public const int MaxSide = 30;

        private readonly Village _village;
        private readonly Mesh _mesh;
        private readonly RenderParams _areaParams;
        private readonly RenderParams _anchorParams;
        /// <summary>
        /// The capacity of 900 fits the largest allowed rectangle.
        /// </summary>
        private readonly List<Matrix4x4> _matrices = new List<Matrix4x4>(MaxSide * MaxSide);
        /// <summary>
        /// These hold the versions recorded at the last Refresh, so Render can notice edits made
        /// since then.
        /// </summary>
        private int _mapVersion = -1;
        private int _nodeVersion = -1;

        public AreaClearer(Village village, VillageTheme theme)
        {
            _village = village;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            WorldMap map = village.Map;
            // These shared bounds over the whole map, 10 units tall, are used as the culling
            // bounds for both instanced draws.
            Bounds bounds = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            _areaParams = new RenderParams(theme.GhostInvalid)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                worldBounds = bounds,
            };
            _anchorParams = new RenderParams(theme.PathAnchor)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                worldBounds = bounds,
            };
        }

        public ClearSummary Summary { get; } = new ClearSummary();

        public bool HasAnchor { get; private set; }

        public GridPos Anchor { get; private set; }

        public GridPos Corner { get; private set; }

        /// <summary>
        /// Only the anchor is dropped here; Corner and Summary keep their old values until the next
        /// tap.
        /// </summary>
        public void Begin()
        {
            HasAnchor = false;
        }

        public void OnTileTapped(GridPos tile)
        {
            if (!HasAnchor)
            {
                HasAnchor = true;
                Anchor = tile;
            }

            // The first tap gives a 1 × 1 rectangle. With the anchor at (10, 10), a tap at (50, 0)
            // puts the corner at (39, 0).
            Corner = new GridPos(
                Mathf.Clamp(tile.X, Anchor.X - MaxSide + 1, Anchor.X + MaxSide - 1),
                Mathf.Clamp(tile.Y, Anchor.Y - MaxSide + 1, Anchor.Y + MaxSide - 1));
            Refresh();
        }

        public ClearSummary Apply()
        {
            // Apply fills a fresh summary rather than Summary, which still holds the preview. With
            // no anchor, the returned summary stays empty.
            ClearSummary summary = new ClearSummary();
            if (HasAnchor)
            {
                _village.ClearArea(Anchor, Corner, summary);
            }

            Begin();
            return summary;
        }

        public void Render()
        {
            if (!HasAnchor)
            {
                return;
            }

            // The preview is refreshed here so it follows map changes made while the tool is open.
            if (_mapVersion != _village.MapVersion || _nodeVersion != _village.Map.NodeVersion)
            {
                Refresh();
            }

            if (_matrices.Count > 0)
            {
                Graphics.RenderMeshInstanced(in _areaParams, _mesh, 0, _matrices);
            }

            // The anchor marker is taller (0.08 against 0.05) so the first point stays visible
            // above the area.
            Graphics.RenderMesh(in _anchorParams, _mesh, 0, Marker(Anchor, 0.08f));
        }

        private void Refresh()
        {
            _mapVersion = _village.MapVersion;
            _nodeVersion = _village.Map.NodeVersion;
            _village.PreviewClear(Anchor, Corner, Summary);
            _matrices.Clear();
            WorldMap map = _village.Map;
            int minX = Mathf.Min(Anchor.X, Corner.X);
            int maxX = Mathf.Max(Anchor.X, Corner.X);
            int minY = Mathf.Min(Anchor.Y, Corner.Y);
            int maxY = Mathf.Max(Anchor.Y, Corner.Y);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    GridPos tile = new GridPos(x, y);
                    // Tiles off the planet get no marker, so the draw can be smaller than the
                    // rectangle.
                    if (map.IsOnPlanet(tile))
                    {
                        _matrices.Add(Marker(tile, 0.05f));
                    }
                }
            }
        }

        private static Matrix4x4 Marker(GridPos p, float height)
        {
            // Each block sits on its tile, lifted by half its height plus 0.03, and is tilted to
            // the surface there. Scaling it to 0.95 leaves a visible gap between neighbouring
            // tiles.
            return Matrix4x4.TRS(
                WorldSpace.TileCenter(p, height * 0.5f + 0.03f),
                WorldSpace.Tilt(WorldSpace.FlatTileCenter(p, 0f)),
                new Vector3(0.95f, height, 0.95f));
        }
    }
}
