using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    // Tints the map while a build is being placed: grey where the ground
    // refuses the build, a dark veil beyond the builders' range, a gold line
    // along the edge of that range, and green for the tiles a previewed
    // footprint would bring into range. Void tiles are left untouched.
    internal sealed class BlockedTiles
    {
        private static readonly Color Grey = new Color(0.92f, 0.92f, 0.9f, 0.6f);
        // Deep blue, clear of the grey, and dark enough for the range's extent
        // to stand out at a glance.
        private static readonly Color Veil = new Color(0.08f, 0.1f, 0.22f, 0.5f);
        // Line along the edge of the builders' range.
        private static readonly Color Gold = new Color(0.98f, 0.74f, 0.2f, 0.95f);
        // Tiles a previewed footprint would bring into range.
        private static readonly Color Green = new Color(0.62f, 1f, 0.35f, 0.7f);

        /// <summary>
        /// The map is repainted at least this often, even when nothing is seen to change.
        /// </summary>
        private const float RefreshSeconds = 2f;
        // Graphics.RenderMeshInstanced takes at most this many instances per call.
        private const int BatchSize = 1023;

        private readonly Village _village;
        private readonly Mesh _mesh;
        private readonly RenderParams _greyParams, _veilParams, _goldParams, _greenParams;
        private readonly bool[] _inRange;
        private bool _forPath;
        // Land tiles (not water or rock) the previewed footprint would bring into range.
        public int PreviewGain { get; private set; }
        private readonly System.Collections.Generic.List<Matrix4x4> _grey = new System.Collections.Generic.List<Matrix4x4>(2048);
        private readonly System.Collections.Generic.List<Matrix4x4> _veil = new System.Collections.Generic.List<Matrix4x4>(8192);
        private readonly System.Collections.Generic.List<Matrix4x4> _gold = new System.Collections.Generic.List<Matrix4x4>(1024);
        private readonly System.Collections.Generic.List<Matrix4x4> _green = new System.Collections.Generic.List<Matrix4x4>(2048);
        private int _version = -1;
        private float _nextRefresh;
        // The footprint being previewed, while the spot is still being chosen.
        private GridPos _previewOrigin;
        private int _previewWidth, _previewHeight;

        public BlockedTiles(Village village, Material template)
        {
            _village = village;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            // Indexed y × width + x, the same order used by MarkSquare and Refresh.
            _inRange = new bool[village.Map.Width * village.Map.Height];
            // The bounds cover the whole map, so instanced tiles are not culled as one batch.
            Bounds bounds = new Bounds(WorldSpace.MapCenter(village.Map), new Vector3(village.Map.Width, 10f, village.Map.Height));
            _greyParams = Params(template, "Cases non constructibles", Grey, bounds);
            _veilParams = Params(template, "Hors de portée des bâtisseurs", Veil, bounds);
            _goldParams = Params(template, "Frontière des bâtisseurs", Gold, bounds);
            _greenParams = Params(template, "Cases ajoutées par la cabane", Green, bounds);
        }

        private static RenderParams Params(Material template, string name, Color color, Bounds bounds)
        {
            // An own instance, so the shared material does not turn translucent,
            // and never saved with the scene.
            var material = new Material(template)
            {
                name = name,
                hideFlags = HideFlags.DontSave
            };
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);
            else
                material.color = color;
            return new RenderParams(material)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                worldBounds = bounds
            };
        }

        public void Render(bool forPath, GridPos previewOrigin = default, int previewWidth = 0, int previewHeight = 0)
        {
            // A preview that moves must repaint its green square, which the
            // two-second refresh would leave behind.
            bool moved = previewWidth != _previewWidth || previewHeight != _previewHeight ||
                         (previewWidth > 0 && (previewOrigin.X != _previewOrigin.X || previewOrigin.Y != _previewOrigin.Y));
            // Refresh again on a map edit, on a switch between building and path rules, on a moved
            // preview, or when the timer runs out.
            if (_version != _village.MapVersion || _forPath != forPath || moved || Time.unscaledTime >= _nextRefresh)
            {
                _previewOrigin = previewOrigin;
                _previewWidth = previewWidth;
                _previewHeight = previewHeight;
                Refresh(forPath);
            }
            // Draw order: veil, then green, then grey, then gold, so the border is drawn last.
            Draw(_veilParams, _veil);
            Draw(_greenParams, _green);
            Draw(_greyParams, _grey);
            Draw(_goldParams, _gold);
        }

        private void Draw(RenderParams renderParams, System.Collections.Generic.List<Matrix4x4> matrices)
        {
            for (int start = 0; start < matrices.Count; start += BatchSize)
                Graphics.RenderMeshInstanced(renderParams, _mesh, 0, matrices, Mathf.Min(BatchSize, matrices.Count - start), start);
        }

        // Marks every tile within BuilderRange of a builder anchor's footprint.
        // Public so the play surface can ask whether a tile is in range without
        // repainting. The buffer is the caller's, cleared and filled in place.
        public static void FillInRange(Village village, bool[] inRange)
        {
            System.Array.Clear(inRange, 0, inRange.Length);
            var buildings = village.Buildings;
            int range = village.Settings.BuilderRange;
            for (int i = 0; i < buildings.Count; i++)
                if (village.IsBuilderAnchor(buildings[i]))
                    MarkSquare(village.Map, inRange, buildings[i].Origin, buildings[i].Width, buildings[i].Height, range, true);
        }

        private static void MarkSquare(WorldMap map, bool[] cells, GridPos origin, int width, int height, int range, bool value)
        {
            // Clamped to the map. A 2×2 footprint at (0,0) with range 3 marks x and y from 0 to 4.
            int minX = Mathf.Max(0, origin.X - range);
            int minY = Mathf.Max(0, origin.Y - range);
            int maxX = Mathf.Min(map.Width - 1, origin.X + width - 1 + range);
            int maxY = Mathf.Min(map.Height - 1, origin.Y + height - 1 + range);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                    cells[y * map.Width + x] = value;
        }

        // Whether a tile lies within the builder range around the footprint
        // being previewed.
        private bool InPreview(int x, int y)
        {
            // A width of 0 means no preview.
            if (_previewWidth <= 0) return false;
            int range = _village.Settings.BuilderRange;
            // Not clamped, since callers only pass coordinates that are on the map.
            return x >= _previewOrigin.X - range && x <= _previewOrigin.X + _previewWidth - 1 + range &&
                   y >= _previewOrigin.Y - range && y <= _previewOrigin.Y + _previewHeight - 1 + range;
        }

        private void Refresh(bool forPath)
        {
            _version = _village.MapVersion;
            _forPath = forPath;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            _grey.Clear();
            _veil.Clear();
            _gold.Clear();
            _green.Clear();
            PreviewGain = 0;
            WorldMap map = _village.Map;
            // In-range tiles are recomputed on each refresh because anchors come and go.
            FillInRange(_village, _inRange);
            Vector3 scale = new Vector3(0.96f, 0.05f, 0.96f);
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                {
                    var pos = new GridPos(x, y);
                    Terrain terrain = map.GetTerrain(pos);
                    if (terrain == Terrain.Void) continue; // no region over it at all

                    // Out-of-range tiles get either green or veil and never grey or gold.
                    if (!_inRange[y * map.Width + x])
                    {
                        if (InPreview(x, y))
                        {
                            // Tiles the previewed footprint would newly bring
                            // into range.
                            _green.Add(TileMatrix(pos, scale));
                            // Water and rock are painted green but are not counted in PreviewGain.
                            if (terrain != Terrain.Water && terrain != Terrain.Rock) PreviewGain++;
                        }
                        else
                        {
                            _veil.Add(TileMatrix(pos, scale));
                        }
                        continue;
                    }
                    // Ground is tested only inside the range, with path rules when forPath is set.
                    if (_village.TileBlock(pos, forPath) != PlacementResult.Ok)
                        _grey.Add(TileMatrix(pos, scale));

                    // A gold line on every edge that faces out of range.
                    AddEdge(map, x, y, 1, 0);
                    AddEdge(map, x, y, -1, 0);
                    AddEdge(map, x, y, 0, 1);
                    AddEdge(map, x, y, 0, -1);
                }
        }

        private static Matrix4x4 TileMatrix(GridPos p, Vector3 scale)
        {
            return Matrix4x4.TRS(WorldSpace.TileCenter(p, 0.05f), WorldSpace.Tilt(WorldSpace.FlatTileCenter(p, 0f)), scale);
        }

        private void AddEdge(WorldMap map, int x, int y, int dx, int dy)
        {
            int nx = x + dx, ny = y + dy;
            // The map edge draws no border. Void neighbours are skipped because void tiles
            // have no tint.
            if (nx < 0 || ny < 0 || nx >= map.Width || ny >= map.Height) return;
            if (_inRange[ny * map.Width + nx] || map.GetTerrain(new GridPos(nx, ny)) == Terrain.Void) return;
            // Offset 0.41 of a tile towards the neighbour, so the line sits on the shared edge.
            Vector3 centre = WorldSpace.FlatTileCenter(new GridPos(x, y), 0.08f) + new Vector3(dx * 0.41f, 0f, dy * 0.41f);
            Vector3 size = dx != 0 ? new Vector3(0.2f, 0.08f, 1.02f) : new Vector3(1.02f, 0.08f, 0.2f);
            _gold.Add(Matrix4x4.TRS(WorldSpace.Bend(centre), WorldSpace.Tilt(centre), size));
        }
    }
}
