/*
 * Draws the village map with GPU instancing instead of one object per tile. The ground is a single
 * merged mesh with one submesh per terrain type; every other element is a Drawable that holds a
 * mesh, its render parameters and instance matrices sorted by 16×16 map chunk. Initialize builds
 * the chunk bounds before anything that sizes lists from them. Each frame, Update compares the
 * village's version counters with cached copies to decide which lists to rebuild, repositions
 * animals, then submits the lists. Per-chunk lists are submitted only for chunks inside the camera
 * frustum, with near or far variants chosen by distance.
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
    /// Dessine la carte sans aucun GameObject par case : le sol en un seul maillage à hauteurs
    /// fusionné à la construction, les autres éléments en instanciation sommaire (GPU instancing).
    /// Les vies de ressources ne changent guère que par paquets : les matrices ne sont recalculées
    /// qu'après un changement de carte (version) puis environ une fois par seconde.
    /// </summary>
    public sealed class MapView : MonoBehaviour
    {
        /// <summary>
        /// Maximum number of matrices passed to one RenderMeshInstanced call; longer lists are
        /// split into slices of this size.
        /// </summary>
        private const int BatchSize = 1023;
        /// <summary>
        /// Side of a square culling chunk, in tiles. A 50×40 map gives ceil(50/16)=4 by
        /// ceil(40/16)=3, so 12 chunks.
        /// </summary>
        private const int ChunkSize = 16;
        /// <summary>
        /// Seconds between timed rebuilds of the node and rock matrices when no node change forces
        /// one sooner.
        /// </summary>
        private const float RefreshInterval = 1f;
        /// <summary>
        /// Cap on an imported model's horizontal size after scaling in FromModel, so wide models
        /// cannot overflow their tile.
        /// </summary>
        private const float MaxModelWidth = 1.2f;
        /// <summary>Part des zones d'herbe où poussent des fleurs ; elle ne couvre jamais l'herbe entière.</summary>
        private const float PlainsFlowerShare = 0.12f;
        /// <summary>Au-delà : variantes éloignées.</summary>
        private static readonly float[] DetailDistances = { 26f, 40f, 58f };
        /// <summary>Au-delà de cette distance, les touffes d'herbe décoratives ne sont plus dessinées.</summary>
        private static readonly float[] DecorDistances = { 22f, 30f, 40f };
        /// <summary>Afficher l'herbe, les fleurs et les cailloux décoratifs (réglage « détail des abords »).</summary>
        public static bool DrawDecor = true;

        /// <summary>Tailles des modèles de gibier, par variante.</summary>
        private static readonly float[] GameSizes = { 1.4f, 1.65f, 1.5f };
        /// <summary>Couleur du sang répandu sur l'herbe.</summary>
        private static readonly Color BloodColor = new Color(0.30f, 0.02f, 0.04f);
        /// <summary>Couleur des fantômes du gibier à prélever (légèrement lumineuse, carcasses comprises).</summary>
        private static readonly Color GhostColor = new Color(0.86f, 0.93f, 1f);
        /// <summary>Centres des coloris sur la palette de texture des fleurs.</summary>
        private static readonly Vector2[] FlowerCenters =
        {
            new Vector2(0.235f, 0.78f), new Vector2(0.77f, 0.775f), new Vector2(0.515f, 0.48f),
            new Vector2(0.215f, 0.22f), new Vector2(0.815f, 0.205f)
        };
        /// <summary>Déclinaisons de fleurs : coloris de la palette et teinte appliquée.</summary>
        private static readonly (int coloris, Color tint)[] FlowerColors =
        {
            (0, Color.white), (1, Color.white), (2, Color.white), (3, Color.white), (4, Color.white),
            (0, new Color(1.08f, 1.18f, 1.32f)), (1, new Color(0.62f, 0.8f, 1.25f))
        };

        /// <summary>
        /// Visual sets keyed by the resource definition's Id string; RefreshNodes silently skips
        /// any node whose Id has no entry.
        /// </summary>
        private readonly Dictionary<string, NodeVisual> _nodeVisuals = new Dictionary<string, NodeVisual>();
        /// <summary>
        /// Drawables sent only for chunks closer than the current near distance; model variants,
        /// Reuse copies, blood and near ghosts land here.
        /// </summary>
        private readonly List<Drawable> _nearDrawables = new List<Drawable>();
        /// <summary>
        /// Drawables sent for chunks at or beyond the near distance: the primitive fallbacks, far
        /// tree models and far ghosts.
        /// </summary>
        private readonly List<Drawable> _farDrawables = new List<Drawable>();
        /// <summary>
        /// Every decor drawable, grass, flowers, pebbles and plains flowers alike, so ClearChunks
        /// and Draw reach all of them.
        /// </summary>
        private readonly List<Drawable> _decorDrawables = new List<Drawable>();
        /// <summary>
        /// Random-pick pool for ordinary decor tufts; plains flowers are kept in a separate pool.
        /// </summary>
        private readonly List<Drawable[]> _decorVariants = new List<Drawable[]>();
        /// <summary>Fleurs posées seulement dans les plaines.</summary>
        private readonly List<Drawable[]> _plainsFlowerVariants = new List<Drawable[]>();
        /// <summary>
        /// Drawables with a single matrix list that Draw submits every frame without culling:
        /// paths, paving, curbs and rock piles.
        /// </summary>
        private readonly List<Drawable> _globalDrawables = new List<Drawable>();
        /// <summary>
        /// Reused buffer for the six camera frustum planes, so Draw avoids allocating a new array
        /// each frame.
        /// </summary>
        private readonly Plane[] _frustum = new Plane[6];

        private GameBootstrap _game;
        private SeasonLook _season;
        private Camera _camera;
        private Bounds _bounds;
        private Bounds[] _chunkBounds;
        private int _chunksX;
        /// <summary>
        /// Starting at -1, this and the two following fields differ from any real counter, so the
        /// first Update rebuilds paths, decor and nodes.
        /// </summary>
        private int _mapVersion = -1;
        private int _buildingCount = -1;
        private int _nodeVersion = -1;
        /// <summary>
        /// Time.time at which the next timed node and rock rebuild is due.
        /// </summary>
        private float _nextRefresh;
        private Drawable _paths;
        private Drawable _pavingBed;
        private Drawable[] _pavers;
        private Drawable _curbs;
        private GameObject _terrainObject;
        /// <summary>
        /// Map TerrainVersion the current terrain mesh was built from; Update rebuilds the mesh
        /// when the map's value moves on.
        /// </summary>
        private int _terrainVersion;
        private Drawable _rocks;
        private const int PaversPerRow = 4;
        private const float PaverStep = 0.25f;
        private NodeVisual _paleClay;
        /// <summary>
        /// Number of simulation ticks an animal takes to slide from its previous tile to its
        /// current one.
        /// </summary>
        private const float AnimalStepTicks = 12f;
        private const float AnimalModelYaw = 0f;
        /// <summary>
        /// Mobile nodes collected by RefreshNodes; PlaceAnimals places them each frame from this
        /// list, not from the map's node list.
        /// </summary>
        private readonly List<ResourceNode> _animals = new List<ResourceNode>();
        private Drawable[] _blood;
        /// <summary>
        /// Number of transparency steps for carcass ghosts; each step has its own material and
        /// drawables.
        /// </summary>
        private const int GhostLevels = 5;
        private const float GhostRise = 1.2f;
        /// <summary>
        /// Indexed as [ghost level][variant][shape], mirroring the game animal's near variants.
        /// Null when the theme has no ghost material.
        /// </summary>
        private Drawable[][][] _ghostNear;
        private Drawable[][][] _ghostFar;
        /// <summary>
        /// Size factor applied to young animals on top of their variant size.
        /// </summary>
        private const float YoungScale = 0.55f;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _season = GetComponent<SeasonLook>();
            // May be null; Draw then submits only the global drawables and skips all chunk-based
            // work.
            _camera = Camera.main;
            var map = game.Village.Map;
            // Bounds of the whole bent map, used as worldBounds for every RenderParams so
            // instanced batches are not culled by Unity as a whole.
            _bounds = BentBounds(0f, 0f, map.Width, map.Height);
            // Ceiling division, so a partial chunk at the map edge still gets its own bounds.
            _chunksX = (map.Width + ChunkSize - 1) / ChunkSize;
            int chunksY = (map.Height + ChunkSize - 1) / ChunkSize;
            _chunkBounds = new Bounds[_chunksX * chunksY];
            for (int cy = 0; cy < chunksY; cy++)
            {
                for (int cx = 0; cx < _chunksX; cx++)
                {
                    // Chunks are stored row by row, matching ChunkOf's index y/16*chunksX + x/16.
                    _chunkBounds[cy * _chunksX + cx] = BentBounds(cx * ChunkSize, cy * ChunkSize,
                        (cx + 1) * ChunkSize, (cy + 1) * ChunkSize);
                }
            }
            // Must follow the chunk bounds: every Drawable built from here on sizes its PerChunk
            // array from _chunkBounds.Length.
            BuildTerrain();
            BuildRocks();
            DefineNodeVisuals();
            DefineDecor();
            // Paths are not filled here; they are filled on the first Update, because _mapVersion
            // starts at -1.
            RefreshNodes();

            _paths = Global(PrimitiveType.Cube, Seasonal(game.Theme.Path, SeasonalKind.Path));
            var stone = game.Theme.Stone;
            // The mortar bed is a darker copy of the stone material (factor 0.55). Paver shades
            // come from factors 0.88, 1 and 0.74; curbs use 1.12, clamped per channel.
            _pavingBed = Global(PrimitiveType.Cube, Seasonal(Tinted(stone, 0.55f, "Mortier"), SeasonalKind.Path));
            _pavers = new[] {
                Global(PrimitiveType.Cube, Seasonal(Tinted(stone, 0.88f, "Pavé"), SeasonalKind.Path)),
                Global(PrimitiveType.Cube, Seasonal(Tinted(stone, 1f, "Pavé clair"), SeasonalKind.Path)),
                Global(PrimitiveType.Cube, Seasonal(Tinted(stone, 0.74f, "Pavé foncé"), SeasonalKind.Path))
            };
            _curbs = Global(PrimitiveType.Cube, Seasonal(Tinted(stone, 1.12f, "Bordure"), SeasonalKind.Path));
        }

        private void Update()
        {
            var village = _game.Village;
            // A new building also triggers a rebuild, because decor and paths skip tiles that
            // buildings occupy.
            if (village.MapVersion != _mapVersion || village.Buildings.Count != _buildingCount)
            {
                _mapVersion = village.MapVersion;
                _buildingCount = village.Buildings.Count;
                RefreshPaths();
                // Decor is rebuilt along with paths, since it is placed only on tiles without a
                // path or building.
                RefreshDecor();
            }
            bool nodesChanged = village.Map.NodeVersion != _nodeVersion;
            if (nodesChanged)
            {
                _nodeVersion = village.Map.NodeVersion;
                // Decor also avoids tiles holding a node, so node changes rebuild it as well.
                RefreshDecor();
            }
            if (village.Map.TerrainVersion != _terrainVersion) BuildTerrain();
            // A node change rebuilds at once; otherwise node sizes, which follow remaining
            // amounts, and rock piles refresh about once per RefreshInterval.
            if (nodesChanged || Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + RefreshInterval;
                RefreshNodes();
                RefreshRocks();
            }
            // Runs every frame after RefreshNodes, since RefreshNodes clears the animal lists that
            // PlaceAnimals refills.
            PlaceAnimals();
            Draw();
        }

        private void Draw()
        {
            // Global drawables keep all matrices in list 0 and are drawn before the camera check,
            // even when there is no camera.
            for (int d = 0; d < _globalDrawables.Count; d++) DrawList(_globalDrawables[d], 0);
            if (_camera == null) return;
            GeometryUtility.CalculateFrustumPlanes(_camera, _frustum);
            var camPos = _camera.transform.position;
            // Grass, flowers and pebbles are hidden when the setting is off or snow covers at
            // least half the ground.
            bool withGround = DrawDecor && (_season == null || _season.SnowCover < 0.5f);
            int level = GameSettings.DetailLevel;
            // DetailLevel indexes both three-entry tables, so it must lie in 0..2.
            float nearLimit = DetailDistances[level], decorLimit = DecorDistances[level];
            for (int i = 0; i < _chunkBounds.Length; i++)
            {
                if (!GeometryUtility.TestPlanesAABB(_frustum, _chunkBounds[i])) continue;
                // Distance is measured to the chunk centre, so a whole chunk switches between near
                // and far at once.
                float d = Vector3.Distance(camPos, _chunkBounds[i].center);
                var visuals = d < nearLimit ? _nearDrawables : _farDrawables;
                for (int v = 0; v < visuals.Count; v++) DrawList(visuals[v], i);
                if (withGround && d < decorLimit)
                    for (int v = 0; v < _decorDrawables.Count; v++) DrawList(_decorDrawables[v], i);
            }
        }

        private static void DrawList(Drawable drawable, int chunk)
        {
            // A shape with no instances in this chunk is skipped, which also skips its leaf
            // submesh.
            if (drawable.PerChunk[chunk].Count == 0) return;
            // Un tirage par sous-maillage ; celui des feuilles (index LeafSub) ne reçoit que les
            // sujets encore feuillus.
            for (int m = 0; m < drawable.Params.Length; m++)
            {
                // For a tree's leaf submesh only the leafy instances are drawn, so bare trees show
                // trunks alone. LeafChunks exists whenever LeafSub is set.
                var matrices = m == drawable.LeafSub ? drawable.LeafChunks![chunk] : drawable.PerChunk[chunk];
                // Draws the list in slices: 2500 matrices become calls at offsets 0, 1023 and
                // 2046, drawing 1023, 1023 and 454 instances.
                for (int i = 0; i < matrices.Count; i += BatchSize)
                    Graphics.RenderMeshInstanced(in drawable.Params[m], drawable.Mesh, m, matrices, Mathf.Min(BatchSize, matrices.Count - i), i);
            }
        }

        /// <summary>Déclinaison saisonnière d'un matériau partagé (ou le même s'il n'y a pas de contrôleur).</summary>
        private Material Seasonal(Material material, SeasonalKind kind)
            => _season != null ? _season.Seasonal(material, kind) : material;

        private static Bounds BentBounds(float x0, float z0, float x1, float z1)
        {
            // Starts as a point at the bent centre, then grows over a 5×5 grid of samples. Each
            // sample is taken 0.5 below and 5 above the flat ground, after WorldSpace.Bend, so the
            // box covers the curved surface and objects standing on it.
            var bounds = new Bounds(WorldSpace.Bend(new Vector3((x0 + x1) * 0.5f, 0f, (z0 + z1) * 0.5f)), Vector3.zero);
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                {
                    var p = new Vector3(Mathf.Lerp(x0, x1, i / 4f), 0f, Mathf.Lerp(z0, z1, j / 4f));
                    bounds.Encapsulate(WorldSpace.Bend(p + new Vector3(0f, -0.5f, 0f)));
                    bounds.Encapsulate(WorldSpace.Bend(p + new Vector3(0f, 5f, 0f)));
                }
            return bounds;
        }

        private void BuildTerrain()
        {
            var map = _game.Village.Map;
            // Tiles share no vertices: each gets its own four corners, so each tile's submesh and
            // height offset stay independent.
            var vertices = new List<Vector3>(map.Width * map.Height * 4);
            var normals = new List<Vector3>(vertices.Capacity);
            // One triangle list per terrain submesh. A tile's terrain value picks both its list
            // and the matching entry in the material array assigned below.
            var submeshes = new List<int>[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                {
                    var terrain = map.GetTerrain(new GridPos(x, y));
                    // Terrain values with no submesh leave the tile out of the ground mesh
                    // entirely.
                    if ((int)terrain >= submeshes.Length) continue;
                    // Water corners sit 0.08 below the ground level.
                    float drop = terrain == Terrain.Water ? -0.08f : 0f;
                    int start = vertices.Count;
                    AddGroundVertex(vertices, normals, new Vector3(x, drop, y));
                    AddGroundVertex(vertices, normals, new Vector3(x, drop, y + 1));
                    AddGroundVertex(vertices, normals, new Vector3(x + 1, drop, y + 1));
                    AddGroundVertex(vertices, normals, new Vector3(x + 1, drop, y));
                    var triangles = submeshes[(int)terrain];
                    // The corners run (x,y), (x,y+1), (x+1,y+1), (x+1,y): clockwise seen from
                    // above, which Unity treats as front-facing, so both triangles face up.
                    triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                    triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
                }
            // 32-bit indices are needed once the vertex count passes 65535; a 128×128 map already
            // has 65536 vertices.
            var mesh = new Mesh { name = "Terrain", indexFormat = IndexFormat.UInt32, subMeshCount = submeshes.Length };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            for (int m = 0; m < submeshes.Length; m++) mesh.SetTriangles(submeshes[m], m);
            mesh.RecalculateBounds();
            if (_terrainObject != null)
            {
                // The mesh is created in code, so it is destroyed explicitly before its
                // GameObject; destroying the object alone would leave the mesh alive.
                Destroy(_terrainObject.GetComponent<MeshFilter>().sharedMesh);
                Destroy(_terrainObject);
            }
            var terrainObject = new GameObject("Terrain");
            _terrainObject = terrainObject;
            _terrainVersion = map.TerrainVersion;
            terrainObject.transform.SetParent(transform, false);
            terrainObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var theme = _game.Theme;
            terrainObject.AddComponent<MeshRenderer>().sharedMaterials = new[] {
                Seasonal(theme.Grass, SeasonalKind.Ground), Seasonal(theme.Forest, SeasonalKind.Ground),
                Seasonal(theme.Rock, SeasonalKind.Path), theme.Water };
        }

        private static void AddGroundVertex(List<Vector3> vertices, List<Vector3> normals, Vector3 flat)
        {
            // The position is bent while the normal is taken from the flat point, so lighting
            // follows the curved ground.
            vertices.Add(WorldSpace.Bend(flat));
            normals.Add(WorldSpace.Normal(flat));
        }

        /// <summary>Matrice d'un objet posé au centre d'une case, basculé avec la terre.</summary>
        private static Matrix4x4 OnTile(GridPos p, float y, Quaternion rotation, Vector3 scale)
            => Matrix4x4.TRS(WorldSpace.TileCenter(p, y), WorldSpace.Tilt(WorldSpace.FlatTileCenter(p, 0f)) * rotation, scale);

        private void BuildRocks()
        {
            // Rock piles are one of the few drawables that cast shadows, and they are global, so
            // they are never culled.
            _rocks = Global(PrimitiveType.Cube, Seasonal(_game.Theme.Rock, SeasonalKind.Path), castShadows: true);
            RefreshRocks();
        }

        private void RefreshRocks()
        {
            var map = _game.Village.Map;
            var list = _rocks.PerChunk[0];
            list.Clear();
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                {
                    var p = new GridPos(x, y);
                    if (map.GetTerrain(p) != Terrain.Rock) continue;
                    // Base height runs 0.3 to 0.9 from a fixed per-tile hash, so piles keep their
                    // shape across rebuilds.
                    float s = 0.3f + 0.6f * Noise.Hash01(x, y, 77);
                    // Gisement épuisable : le tas de pierres se réduit avec le stock restant.
                    var node = map.GetNode(p);
                    if (node != null && node.Def.IsTerrainBlock && node.Capacity > 0f)
                        s *= 0.3f + 0.7f * Mathf.Clamp01(node.Amount / node.Capacity);
                    // The unit cube is centred at half its height, so its base rests on the
                    // ground: s = 0.39 is placed at y = 0.195.
                    list.Add(OnTile(p, s * 0.5f, Quaternion.identity, new Vector3(1f, s, 1f)));
                }
        }

        private void RefreshPaths()
        {
            var map = _game.Village.Map;
            var list = _paths.PerChunk[0];
            // Every paving list is cleared first, because AddPaving appends and paths are rebuilt
            // from scratch on each map or building change.
            list.Clear();
            _pavingBed.PerChunk[0].Clear();
            _curbs.PerChunk[0].Clear();
            for (int i = 0; i < _pavers.Length; i++) _pavers[i].PerChunk[0].Clear();
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                {
                    var p = new GridPos(x, y);
                    var kind = map.GetPathKind(p);
                    if (kind == PathKind.Stone)
                    {
                        AddPaving(map, p);
                        continue;
                    }
                    if (kind != PathKind.Dirt) continue;
                    // A dirt strip is a 0.03-thick slab centred at 0.015, so it lies on the ground
                    // surface.
                    list.Add(OnTile(p, 0.015f, Quaternion.identity, new Vector3(1f, 0.03f, 1f)));
                }
        }

        /// <summary>Dallage d'une case aménagée : mortier, pavés de trois teintes en rangs de quatre
        /// décalés d'un demi-pavé, bordure en pierre là où la rue s'arrête.</summary>
        private void AddPaving(WorldMap map, GridPos p)
        {
            // Each flag is true where the neighbour is not stone paving, map edges included; those
            // sides get a curb and lose their edge pavers.
            bool north = !IsPaved(map, p.Offset(0, -1)), south = !IsPaved(map, p.Offset(0, 1));
            bool west = !IsPaved(map, p.Offset(-1, 0)), east = !IsPaved(map, p.Offset(1, 0));
            // The mortar bed's top is at 0.024, which is where the pavers start.
            _pavingBed.PerChunk[0].Add(OnTile(p, 0.012f, Quaternion.identity, new Vector3(1f, 0.024f, 1f)));
            for (int r = 0; r < PaversPerRow; r++)
            {
                // With a curb along the north or south side, the outer paver row on that side is
                // left out. Row centres are -0.375, -0.125, 0.125 and 0.375.
                if (r == 0 && north || r == PaversPerRow - 1 && south) continue;
                float z = -0.5f + (r + 0.5f) * PaverStep;
                // Parsed as (p.Y*4 + r) & 1. p.Y*4 is even, so odd rows shift by half a paver
                // (0.125), giving a running bond.
                float halfOffset = (p.Y * PaversPerRow + r & 1) == 0 ? 0f : PaverStep / 2f;
                for (int c = 0; c < PaversPerRow; c++)
                {
                    float x = -0.5f + (c + 0.5f) * PaverStep + halfOffset;
                    if (x > 0.5f) x -= 1f;
                    // Next to a west or east curb, pavers whose centre lies beyond ±0.3125 are
                    // dropped. In an unshifted row, c = 0 at -0.375 goes when west is set.
                    if (x < -0.3125f && west || x > 0.3125f && east) continue;
                    uint id = (uint)(r * PaversPerRow + c);
                    // Hash inputs p*8 + c or r give each paver slot its own values: position
                    // jitter of ±0.01, thickness 0.03 to 0.048, and yaw of ±5 degrees.
                    float jx = (Noise.Hash01(p.X * 8 + c, p.Y * 8 + r, 401) - 0.5f) * 0.02f;
                    float jz = (Noise.Hash01(p.X * 8 + c, p.Y * 8 + r, 402) - 0.5f) * 0.02f;
                    float thick = 0.03f + 0.018f * Noise.Hash01(p.X * 8 + c, p.Y * 8 + r, 403);
                    float yaw = (Noise.Hash01(p.X * 8 + c, p.Y * 8 + r, 404) - 0.5f) * 10f;
                    // The seed also varies with the slot id. Min keeps the index in range if the
                    // hash returns exactly 1.
                    int tint = Mathf.Min(_pavers.Length - 1, (int)(Noise.Hash01(p.X * 8 + c, p.Y * 8 + r, 405 + id) * _pavers.Length));
                    // Each paver stands on the bed: its centre is at 0.024 plus half its
                    // thickness. Its 0.215 width leaves a 0.035 joint.
                    _pavers[tint].PerChunk[0].Add(OnTileAt(p, x + jx, 0.024f + thick * 0.5f, z + jz,
                        Quaternion.Euler(0f, yaw, 0f), new Vector3(PaverStep - 0.035f, thick, PaverStep - 0.035f)));
                }
            }
            // Curbs are 0.07-wide strips, 0.075 tall, centred 0.465 from the tile centre, so they
            // sit flush with the tile's edge.
            if (north) _curbs.PerChunk[0].Add(OnTileAt(p, 0f, 0.0375f, -0.465f, Quaternion.identity, new Vector3(1f, 0.075f, 0.070f)));
            if (south) _curbs.PerChunk[0].Add(OnTileAt(p, 0f, 0.0375f, 0.465f, Quaternion.identity, new Vector3(1f, 0.075f, 0.070f)));
            if (west) _curbs.PerChunk[0].Add(OnTileAt(p, -0.465f, 0.0375f, 0f, Quaternion.identity, new Vector3(0.070f, 0.075f, 1f)));
            if (east) _curbs.PerChunk[0].Add(OnTileAt(p, 0.465f, 0.0375f, 0f, Quaternion.identity, new Vector3(0.070f, 0.075f, 1f)));
        }

        private static bool IsPaved(WorldMap map, GridPos p) => map.InBounds(p) && map.GetPathKind(p) == PathKind.Stone;

        /// <summary>Matrice posée sur la face de la parcelle, avec un décalage local par rapport à son centre.</summary>
        private static Matrix4x4 OnTileAt(GridPos p, float dx, float y, float dz, Quaternion rotation, Vector3 scale)
        {
            // Offsets are applied before bending, so an off-centre item follows the ground's curve
            // at its own point, not at the tile centre.
            var flat = new Vector3(p.X + 0.5f + dx, y, p.Y + 0.5f + dz);
            return Matrix4x4.TRS(WorldSpace.Bend(flat), WorldSpace.Tilt(flat) * rotation, scale);
        }

        /// <summary>Variante teintée d'un matériau commun, pour l'ombrage du dallage.</summary>
        private static Material Tinted(Material source, float factor, string name)
        {
            var tinted = new Material(source) { name = name };
            // Materials with a _BaseColor property take their colour from it; others fall back to
            // Material.color.
            var baseColor = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : source.color;
            // Each channel is scaled and clamped to 0..1 with alpha kept, so factors above 1
            // brighten only up to white.
            var color = new Color(Mathf.Clamp01(baseColor.r * factor), Mathf.Clamp01(baseColor.g * factor),
                Mathf.Clamp01(baseColor.b * factor), baseColor.a);
            tinted.color = color;
            if (tinted.HasProperty("_BaseColor")) tinted.SetColor("_BaseColor", color);
            return tinted;
        }

        private void DefineNodeVisuals()
        {
            var theme = _game.Theme;
            var nature = theme.Nature;
            // The primitive fallbacks are registered as far drawables; Visual and Reuse below make
            // near copies when no models exist.
            var tree = Shapes(_farDrawables,
                (PrimitiveType.Cylinder, Seasonal(theme.TreeTrunk, SeasonalKind.Bark), new Vector3(0f, 0.35f, 0f), new Vector3(0.18f, 0.35f, 0.18f), default),
                (PrimitiveType.Sphere, Seasonal(theme.TreeLeaves, SeasonalKind.Leaves), new Vector3(0f, 1f, 0f), new Vector3(0.8f, 0.95f, 0.8f), default));
            // A sphere has a single submesh 0. Marking it as the leaf submesh means the canopy is
            // drawn only from LeafChunks, that is, for trees still in leaf.
            tree[1].LeafSub = 0;
            tree[1].LeafChunks = NewChunkLists();
            var brush = Shapes(_farDrawables,
                (PrimitiveType.Sphere, theme.Brushwood, new Vector3(0f, 0.15f, 0f), new Vector3(0.5f, 0.3f, 0.5f), default));
            var bush = Shapes(_farDrawables,
                (PrimitiveType.Sphere, theme.Brushwood, new Vector3(0f, 0.22f, 0f), new Vector3(0.55f, 0.45f, 0.55f), default),
                (PrimitiveType.Sphere, theme.Berries, new Vector3(0.15f, 0.38f, 0.1f), new Vector3(0.18f, 0.18f, 0.18f), default));
            var mushroom = Shapes(_farDrawables,
                (PrimitiveType.Cylinder, theme.MushroomStem, new Vector3(0f, 0.1f, 0f), new Vector3(0.1f, 0.1f, 0.1f), default),
                (PrimitiveType.Sphere, theme.MushroomCap, new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.14f, 0.32f), default));
            var root = Shapes(_farDrawables,
                (PrimitiveType.Sphere, theme.Roots, new Vector3(0f, 0.06f, 0f), new Vector3(0.30f, 0.18f, 0.30f), default),
                (PrimitiveType.Sphere, theme.Brushwood, new Vector3(0f, 0.25f, 0f), new Vector3(0.22f, 0.25f, 0.22f), default));
            var rock = Shapes(_farDrawables,
                (PrimitiveType.Cube, theme.Stone, new Vector3(0f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 0.55f), new Vector3(8f, 0f, 6f)));
            var game = Shapes(_farDrawables,
                (PrimitiveType.Capsule, theme.Game, new Vector3(0f, 0.3f, 0f), new Vector3(0.28f, 0.32f, 0.28f), new Vector3(0f, 0f, 90f)),
                (PrimitiveType.Sphere, theme.Game, new Vector3(0.36f, 0.42f, 0f), new Vector3(0.20f, 0.20f, 0.20f), default));
            // Trees can use model variants for both near and far. The other visuals use models
            // only for near and primitives for far.
            _nodeVisuals["tree"] = new NodeVisual
            {
                Near = Models(nature != null ? nature.Trees : null, 1.9f, castShadows: true, tree: true) ?? Reuse(tree),
                Far = Models(nature != null ? nature.FarTrees : null, 1.9f, register: _farDrawables, tree: true) ?? new[] { tree }
            };
            _nodeVisuals["brushwood"] = Visual(nature != null ? nature.Brushwood : null, 0.5f, brush);
            _nodeVisuals["berry_bush"] = Visual(nature != null ? nature.BerryBushes : null, 0.65f, bush);
            _nodeVisuals["mushroom_patch"] = Visual(nature != null ? nature.Mushrooms : null, 0.3f, mushroom);
            _nodeVisuals["root_patch"] = Visual(nature != null ? nature.Roots : null, 0.42f, root);
            _nodeVisuals["rock"] = Visual(nature != null ? nature.Rocks : null, 0.5f, rock);
            var stone = Shapes(_farDrawables,
                (PrimitiveType.Cube, theme.Stone, new Vector3(0f, 0.08f, 0f), new Vector3(0.30f, 0.16f, 0.26f), new Vector3(8f, 0f, 6f)));
            // Stones reuse the rock models, with the target height lowered to 0.2.
            _nodeVisuals["stone"] = Visual(nature != null ? nature.Rocks : null, 0.2f, stone);
            _nodeVisuals["game"] = Visual(nature != null ? nature.Game : null, 0.45f, game);
            var boulder = Shapes(_farDrawables,
                (PrimitiveType.Cube, theme.Stone, new Vector3(0f, 0.35f, 0f), new Vector3(0.85f, 0.7f, 0.8f), new Vector3(8f, 20f, 6f)));
            _nodeVisuals["boulder"] = Visual(nature != null ? nature.Boulders : null, 0.85f, boulder);
            var ore = Shapes(_farDrawables,
                (PrimitiveType.Cube, theme.Stone, new Vector3(0f, 0.25f, 0f), new Vector3(0.7f, 0.5f, 0.65f), new Vector3(8f, 30f, 6f)),
                (PrimitiveType.Sphere, theme.GoldHeart != null ? theme.GoldHeart : theme.Stone,
                    new Vector3(0.12f, 0.45f, 0.10f), new Vector3(0.20f, 0.16f, 0.20f), default));
            _nodeVisuals["ore_vein"] = Visual(nature != null ? nature.OreVeins : null, 0.7f, ore);
            // Blood uses its own copy of the game material with a dark red colour, so tinting it
            // does not change the animals.
            var bloodMaterial = new Material(theme.Game) { name = "Sang", color = BloodColor };
            if (bloodMaterial.HasProperty("_BaseColor")) bloodMaterial.SetColor("_BaseColor", BloodColor);
            if (bloodMaterial.HasProperty("_Smoothness")) bloodMaterial.SetFloat("_Smoothness", 0.7f);
            // Blood discs are near drawables, so they disappear beyond the near distance.
            _blood = Shapes(_nearDrawables, (PrimitiveType.Cylinder, bloodMaterial, new Vector3(0f, 0.012f, 0f), new Vector3(0.30f, 0.006f, 0.22f), default));

            if (theme.GhostValid != null)
            {
                var animal = _nodeVisuals["game"];
                _ghostNear = new Drawable[GhostLevels][][];
                _ghostFar = new Drawable[GhostLevels][][];
                for (int lvl = 0; lvl < GhostLevels; lvl++)
                {
                    var material = new Material(theme.GhostValid) { name = "Fantôme de bête " + lvl };
                    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
                    // Alpha falls from 0.7 at level 0 to 0.12 at level 4; level 2 gets 0.41.
                    var color = new Color(GhostColor.r, GhostColor.g, GhostColor.b, Mathf.Lerp(0.7f, 0.12f, lvl / 4f));
                    material.color = color;
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                    // Ghosts must be built after the game visual, because they copy its near and
                    // far shapes.
                    _ghostNear[lvl] = Ghosts(animal.Near, material, _nearDrawables);
                    _ghostFar[lvl] = Ghosts(animal.Far, material, _farDrawables);
                }
            }

            // Berges d'argile et de sable : flaques et pierres boueuses ; une berge épuisée pâlit.
            _nodeVisuals["clay_bank"] = ClayVisual(SimpleBuildingModels.Clay, SimpleBuildingModels.WetClay);
            // Pale clay is kept outside the dictionary. RefreshNodes swaps it in for clay banks
            // with less than 40% of their stock.
            _paleClay = ClayVisual(new Color(0.86f, 0.74f, 0.58f), new Color(0.8f, 0.66f, 0.5f));
            _nodeVisuals["sand_bank"] = ClayVisual(SimpleBuildingModels.Sand, SimpleBuildingModels.WetSand);
        }

        /// <summary>Berge de terre ou de sable : matériau d'argile, flaques plates et pierres boueuses.</summary>
        private NodeVisual ClayVisual(Color clay, Color wet)
        {
            var material = ClayMaterial(clay);
            var wetMaterial = ClayMaterial(wet);
            var shapes = Shapes(_farDrawables,
                (PrimitiveType.Cylinder, wetMaterial, new Vector3(0f, 0.02f, 0f), new Vector3(0.95f, 0.02f, 0.80f), default),
                (PrimitiveType.Sphere, material, new Vector3(-0.18f, 0.06f, 0.1f), new Vector3(0.32f, 0.14f, 0.26f), default),
                (PrimitiveType.Sphere, material, new Vector3(0.2f, 0.05f, -0.12f), new Vector3(0.24f, 0.10f, 0.20f), default));
            // Near gets fresh lists over the same meshes and materials; far uses the original
            // shapes as its single variant.
            return new NodeVisual { Near = Reuse(shapes), Far = new[] { shapes } };
        }

        /// <summary>Matériau d'ouvrage de terre toute uni, à la couleur voulue.</summary>
        private Material ClayMaterial(Color color)
        {
            // The name includes the colour's hex code, so each copy can be told apart. The texture
            // is cleared so only the colour shows.
            var material = new Material(_game.Theme.Workplace) { name = "Argile " + ColorUtility.ToHtmlStringRGB(color) };
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
            material.SetColor("_BaseColor", color);
            return material;
        }

        private NodeVisual Visual(GameObject[] models, float height, Drawable[] farShapes)
            => new NodeVisual
            {
                Near = Models(models, height) ?? Reuse(farShapes),
                Far = new[] { farShapes }
            };

        /// <summary>Fantômes translucides d'un modèle : même géométrie et mêmes tailles-objet que le vivant.</summary>
        private Drawable[][] Ghosts(Drawable[][] variants, Material material, List<Drawable> register)
        {
            var ghosts = new Drawable[variants.Length][];
            for (int v = 0; v < variants.Length; v++)
            {
                ghosts[v] = new Drawable[variants[v].Length];
                for (int s = 0; s < variants[v].Length; s++)
                {
                    var original = variants[v][s];
                    // Every submesh of the copy is drawn with the same ghost material, without
                    // shadows.
                    var prms = new RenderParams[original.Params.Length];
                    for (int m = 0; m < prms.Length; m++)
                        prms[m] = new RenderParams(material) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false, worldBounds = _bounds };
                    // LeafSub stays -1, so each submesh of a ghost draws from PerChunk and shows
                    // whole whatever the season.
                    ghosts[v][s] = new Drawable { Mesh = original.Mesh, Params = prms, Local = original.Local, PerChunk = NewChunkLists() };
                    register.Add(ghosts[v][s]);
                }
            }
            return ghosts;
        }

        /// <summary>Copie proche d'un jeu de formes : mêmes maillages et matériaux, listes d'instances propres.</summary>
        private Drawable[][] Reuse(Drawable[] shapes)
        {
            var list = new Drawable[shapes.Length];
            for (int i = 0; i < shapes.Length; i++)
            {
                // Params is the same array as the source, shared and not copied; only the instance
                // lists are new. Leaf lists exist only when the source has a leaf submesh.
                list[i] = new Drawable { Mesh = shapes[i].Mesh, Params = shapes[i].Params, Local = shapes[i].Local, PerChunk = NewChunkLists(),
                    LeafSub = shapes[i].LeafSub, LeafChunks = shapes[i].LeafSub >= 0 ? NewChunkLists() : null };
                _nearDrawables.Add(list[i]);
            }
            return new[] { list };
        }

        private void RefreshNodes()
        {
            // Clearing these lists also empties the animal, ghost and blood lists, which
            // PlaceAnimals refills in the same frame.
            ClearChunks(_nearDrawables);
            ClearChunks(_farDrawables);
            var nodes = _game.Village.Map.Nodes;
            // Le gibier vivant — vif, à l'arrêt ou tué et pas encore prélevé — est placé à chaque
            // image (interpolation des pas) par PlaceAnimals.
            _animals.Clear();
            for (int n = 0; n < nodes.Count; n++)
            {
                var node = nodes[n];
                if (node.IsRemoved) continue;
                // Mobile nodes are only collected here; PlaceAnimals draws them.
                if (node.Def.IsMobile) { _animals.Add(node); continue; }
                // Vidé : seule la berge d'argile reste dessinée.
                if (node.IsDepleted && node.Def.Id != "clay_bank") continue;
                if (!_nodeVisuals.TryGetValue(node.Def.Id, out var visual)) continue;
                int x = node.Pos.X, y = node.Pos.Y;
                // Fixed per-tile size jitter of 0.85 to 1.15.
                float jitter = 0.85f + 0.3f * Noise.Hash01(x, y, 11);
                // Nodes with no capacity count as full.
                float richness = node.Capacity > 0 ? node.Amount / node.Capacity : 1f;
                // Berge épuisée : la couche d'argile tombe, il ne reste que le sol pâle dépouillé.
                if (node.Def.Id == "clay_bank" && richness < 0.4f) visual = _paleClay;
                // Growth by kind. Example: a tree of Size 0.5 gets 0.85, a rock 1.0, a boulder
                // 1.0. Game uses its variant's fixed size, so Variant must be 0..2.
                float growth = node.Def.Id == "tree" ? 0.55f + 0.6f * node.Size
                    : node.Def.Id == "rock" || node.Def.Id == "stone" ? 0.75f + 0.5f * node.Size
                    : node.Def.Id == "boulder" || node.Def.Id == "ore_vein" ? 0.9f + 0.2f * node.Size
                    : node.Def.Id == "game" ? GameSizes[node.Variant] : 1f;
                // With jitter 1, a tree of Size 0.5 that is half depleted gets 0.85 × 0.775 ≈
                // 0.66.
                float scale = jitter * growth * (0.55f + 0.45f * richness);
                var rotation = Quaternion.Euler(0f, 360f * Noise.Hash01(x, y, 23), 0f);
                var root = OnTile(node.Pos, 0f, rotation, Vector3.one * scale);
                int chunk = ChunkOf(x, y);
                // Le gibier, les blocs et les filons suivent leur variante ; le reste est tiré au hasard.
                float pick = node.Def.Id == "game" || node.Def.Id == "boulder" || node.Def.Id == "ore_vein"
                    ? (node.Variant + 0.5f) / 3f : Noise.Hash01(x, y, 31);
                // A tree keeps its leaves while its fixed tile hash is at least LeafDrop. As
                // LeafDrop rises from 0 to 1, trees go bare in the same order every time.
                bool inLeaf = _season == null || Noise.Hash01(x, y, 71) >= _season.LeafDrop;
                Add(visual.Near, pick, root, chunk, inLeaf);
                // Both near and far get the instance; Draw chooses between them per chunk.
                Add(visual.Far, pick, root, chunk, inLeaf);
            }
        }

        /// <summary>Repositionne chaque image les animaux vifs (pas interpolés) et leurs dépouilles.</summary>
        private void PlaceAnimals()
        {
            if (!_nodeVisuals.TryGetValue("game", out var visual)) return;
            // All animal, ghost and blood lists are rebuilt from scratch every frame.
            ClearVariants(visual.Near);
            ClearVariants(visual.Far);
            if (_ghostNear != null)
                for (int lvl = 0; lvl < GhostLevels; lvl++) { ClearVariants(_ghostNear[lvl]); ClearVariants(_ghostFar[lvl]); }
            if (_blood != null)
                for (int b = 0; b < _blood.Length; b++)
                    foreach (var chunk in _blood[b].PerChunk) chunk.Clear();
            var village = _game.Village;
            // Fractional tick, so motion between simulation ticks stays smooth.
            float tick = village.Clock.Tick + _game.TickFraction;
            for (int n = 0; n < _animals.Count; n++)
            {
                var node = _animals[n];
                if (node.IsRemoved || !node.Def.IsMobile) continue;
                var from = WorldSpace.FlatTileCenter(node.PreviousPos, 0f);
                var to = WorldSpace.FlatTileCenter(node.Pos, 0f);
                // Mouvement indépendant des images : depuis le tick de pas, en douceur et en sautillant.
                float alpha = node.MovedTick == long.MinValue ? 1f : Mathf.Clamp01((tick - node.MovedTick) / AnimalStepTicks);
                var place = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, alpha));
                // Three hops per step, each up to 0.06 high. At alpha 0.5, |sin(1.5π)| = 1, a full
                // hop.
                if (alpha < 1f) place.y = Mathf.Abs(Mathf.Sin(alpha * Mathf.PI * 3f)) * 0.06f;
                var step = to - from;
                var face = step.sqrMagnitude > 0.01f ? Quaternion.LookRotation(step) * Quaternion.Euler(0f, AnimalModelYaw, 0f)
                    : Quaternion.Euler(0f, 360f * Noise.Hash01(node.Id, 0, 23), 0f);
                float scale = (0.85f + 0.3f * Noise.Hash01(node.Id, 1, 11)) * GameSizes[node.Variant] * (node.IsYoung ? YoungScale : 1f);
                // The interpolated position is clamped into the map before its chunk is computed.
                int chunk = ChunkOf(Mathf.Clamp((int)place.x, 0, village.Map.Width - 1), Mathf.Clamp((int)place.z, 0, village.Map.Height - 1));
                // Tué : gisant sur le flanc, place marquée de sang.
                var pose = face;
                float ghost = 0f;
                if (node.IsKilled)
                {
                    // A 90-degree roll about the forward axis lays the body on its side; the lift
                    // keeps it above the ground.
                    pose = face * Quaternion.Euler(0f, 0f, 90f);
                    place.y = 0.08f * scale;
                    // A fade is computed only when ghost materials exist; otherwise carcasses stay
                    // drawn as normal animals.
                    ghost = _ghostNear != null ? village.CarcassFade(node) : 0f;
                    if (ghost > 0f)
                    {
                        // Le fantôme s'élève en tournant et flotte.
                        float eased = Mathf.SmoothStep(0f, 1f, ghost);
                        // Rise up to 1.2 × scale, plus a bob of up to 0.05 × scale whose phase
                        // differs per animal Id.
                        place.y += eased * GhostRise * scale + Mathf.Sin(Time.time * 1.6f + node.Id) * 0.05f * scale * eased;
                        pose = Quaternion.Euler(0f, eased * 40f, 0f) * pose;
                    }
                    if (_blood != null && ghost < 1f)
                    {
                        // Blood sits on the node's current tile, not at the interpolated position.
                        // It shrinks with 1 − ghost and is left out once the fade reaches 1.
                        var at = WorldSpace.FlatTileCenter(node.Pos, 0f);
                        var blood = Matrix4x4.TRS(WorldSpace.Bend(at), WorldSpace.Tilt(at) * face,
                            new Vector3(1.5f, 1f, 2f) * (scale * (1f - ghost)));
                        for (int b = 0; b < _blood.Length; b++) _blood[b].PerChunk[chunk].Add(blood * _blood[b].Local);
                    }
                }
                var animalMatrix = Matrix4x4.TRS(WorldSpace.Bend(place), WorldSpace.Tilt(place) * pose, Vector3.one * scale);
                float pick = (node.Variant + 0.5f) / 3f;
                if (ghost > 0f)
                {
                    // Fade 0.5 gives level 2; a fade of 1 would give 5 and is clamped to 4.
                    var ghostLevel = Mathf.Min(GhostLevels - 1, (int)(ghost * GhostLevels));
                    // Ghost and living drawings are exclusive: a fading carcass is drawn only as a
                    // ghost.
                    Add(_ghostNear![ghostLevel], pick, animalMatrix, chunk, false);
                    Add(_ghostFar![ghostLevel], pick, animalMatrix, chunk, false);
                }
                else
                {
                    Add(visual.Near, pick, animalMatrix, chunk, false);
                    Add(visual.Far, pick, animalMatrix, chunk, false);
                }
            }
        }

        private static void ClearVariants(Drawable[][] variants)
        {
            // Clears only the per-chunk lists. That is enough here, because animals and ghosts are
            // always added with leaves set to false.
            for (int v = 0; v < variants.Length; v++)
                for (int s = 0; s < variants[v].Length; s++)
                    foreach (var chunk in variants[v][s].PerChunk) chunk.Clear();
        }

        private static void Add(Drawable[][] variants, float pick, Matrix4x4 root, int chunk, bool leaves)
        {
            // Maps pick in 0..1 onto the variant array. Min covers pick = 1, which would otherwise
            // index one past the end.
            var variant = variants[Mathf.Min(variants.Length - 1, (int)(pick * variants.Length))];
            for (int s = 0; s < variant.Length; s++)
            {
                // The instance root comes first, so each shape's local offset and normalisation
                // apply in the instance's own space.
                var matrix = root * variant[s].Local;
                variant[s].PerChunk[chunk].Add(matrix);
                if (leaves && variant[s].LeafSub >= 0) variant[s].LeafChunks![chunk].Add(matrix);
            }
        }

        private void DefineDecor()
        {
            var nature = _game.Theme.Nature;
            // Without a nature set there is no decor, and RefreshDecor returns early.
            if (nature == null) return;
            AddDecor(nature.Grass, 0.28f);
            AddDecor(nature.Flowers, 0.32f);
            AddDecor(nature.Pebbles, 0.06f);
            AddPlainsFlowers(nature.PlainsFlowers, 0.36f);
        }

        /// <summary>
        /// Fleurs de plaine : chaque modèle est dessiné tel quel, ou décliné en plusieurs coloris
        /// par le décalage de sa texture sur la palette : même modèle, fleurs différentes.
        /// </summary>
        private void AddPlainsFlowers(GameObject[] models, float height)
        {
            if (models == null) return;
            foreach (var model in models)
            {
                if (model == null) continue;
                // Built without registering, so only the copies chosen below reach the decor
                // lists.
                var withMap = FromModel(model, height, false, false);
                if (withMap == null) continue;
                // Matériau de fleur du modèle ; les modèles sans sont dessinés tels quels.
                int slot = -1;
                for (int i = 0; i < withMap.Params.Length; i++)
                    if (withMap.Params[i].material != null && withMap.Params[i].material.name.IndexOf("Flower", System.StringComparison.OrdinalIgnoreCase) >= 0) slot = i;
                // The palette cell the model's texture already shows, inferred from its name
                // prefix. Other models are drawn unchanged.
                int ownCell = model.name.StartsWith("Flower_3") ? 2 : model.name.StartsWith("Flower_4") ? 4 : -1;
                if (slot < 0 || ownCell < 0)
                {
                    _decorDrawables.Add(withMap);
                    _plainsFlowerVariants.Add(new[] { withMap });
                    continue;
                }
                for (int c = 0; c < FlowerColors.Length; c++)
                {
                    var (coloris, tint) = FlowerColors[c];
                    var material = new Material(withMap.Params[slot].material) { name = $"Fleur {model.name} {c}" };
                    // Moves the texture from the model's own cell to the chosen one. Flower_3
                    // (cell 2) recoloured to cell 0 shifts by (-0.28, 0.30).
                    var shift = FlowerCenters[coloris] - FlowerCenters[ownCell];
                    if (material.HasProperty("_BaseMap"))
                        material.SetTextureOffset("_BaseMap", material.GetTextureOffset("_BaseMap") + shift);
                    if (material.HasProperty("_MainTex"))
                        material.SetTextureOffset("_MainTex", material.GetTextureOffset("_MainTex") + shift);
                    // Tints above 1 brighten the colour; the last two entries give lighter and
                    // bluer versions.
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", material.GetColor("_BaseColor") * tint);
                    // RenderParams is a struct, so the cloned array's slot can be changed without
                    // touching the source drawable.
                    var prms = (RenderParams[])withMap.Params.Clone();
                    prms[slot].material = material; // Struct : la copie remplace le matériau dans la liste.
                    var drawable = new Drawable { Mesh = withMap.Mesh, Params = prms, Local = withMap.Local, PerChunk = NewChunkLists() };
                    _decorDrawables.Add(drawable);
                    _plainsFlowerVariants.Add(new[] { drawable });
                }
            }
        }

        private void AddDecor(GameObject[] models, float height)
        {
            var instances = Models(models, height, register: _decorDrawables);
            // Each model becomes its own single-shape variant in the tuft pool.
            if (instances != null) _decorVariants.AddRange(instances);
        }

        /// <summary>Herbe et fleurs aléatoires, représentées ou pas, sur les cases nues et libres.</summary>
        private void RefreshDecor()
        {
            // The pool check comes after clearing; with no ordinary decor, nothing is placed,
            // plains flowers included.
            ClearChunks(_decorDrawables);
            if (_decorVariants.Count == 0) return;
            var map = _game.Village.Map;
            bool plains = _game.Village.Biome == BiomeType.Plain && _plainsFlowerVariants.Count > 0;
            for (int y = 0; y < map.Height; y++)
                for (int x = 0; x < map.Width; x++)
                {
                    var pos = new GridPos(x, y);
                    // Decor goes only on bare grass: no node, no building and no path.
                    if (map.GetTerrain(pos) != Terrain.Grass || map.GetNode(pos) != null
                        || map.GetBuildingId(pos) != -1 || map.HasPath(pos)) continue;
                    // About 12% of free grass tiles in plains get a flower. The same tile can also
                    // get a tuft below.
                    if (plains && Noise.Hash01(x, y, 71) < PlainsFlowerShare)
                        AddDecorAt(_plainsFlowerVariants, x, y, 73u);
                    // Touffe décorative sur environ une case libre sur sept.
                    if (Noise.Hash01(x, y, 41) > 0.15f) continue;
                    // An offset of up to ±0.35 on each axis keeps the tuft inside its tile.
                    var offset = new Vector3(Noise.Hash01(x, y, 43) - 0.5f, 0f,
                        Noise.Hash01(x, y, 47) - 0.5f) * 0.7f;
                    var rotation = Quaternion.Euler(0f, 360f * Noise.Hash01(x, y, 53), 0f);
                    float scale = 0.8f + 0.4f * Noise.Hash01(x, y, 59);
                    var flat = WorldSpace.FlatTileCenter(pos, 0f) + offset;
                    var decor = Matrix4x4.TRS(WorldSpace.Bend(flat), WorldSpace.Tilt(flat) * rotation, Vector3.one * scale);
                    var variant = _decorVariants[Mathf.Min(_decorVariants.Count - 1, (int)(Noise.Hash01(x, y, 61) * _decorVariants.Count))];
                    int chunk = ChunkOf(x, y);
                    for (int m = 0; m < variant.Length; m++) variant[m].PerChunk[chunk].Add(decor * variant[m].Local);
                }
        }

        /// <summary>Une touffe de fleurs posée à l'intérieur d'une case, comme l'herbe décorative.</summary>
        private void AddDecorAt(List<Drawable[]> variants, int x, int y, uint seed)
        {
            var offset = new Vector3(Noise.Hash01(x, y, seed) - 0.5f, 0f,
                Noise.Hash01(x, y, seed + 2u) - 0.5f) * 0.7f;
            var rotation = Quaternion.Euler(0f, 360f * Noise.Hash01(x, y, seed + 4u), 0f);
            // Flowers scale from 0.8 to 1.3, slightly more range than tufts.
            float scale = 0.8f + 0.5f * Noise.Hash01(x, y, seed + 6u);
            var flat = WorldSpace.FlatTileCenter(new GridPos(x, y), 0f) + offset;
            var decor = Matrix4x4.TRS(WorldSpace.Bend(flat), WorldSpace.Tilt(flat) * rotation, Vector3.one * scale);
            var variant = variants[Mathf.Min(variants.Count - 1, (int)(Noise.Hash01(x, y, seed + 8u) * variants.Count))];
            int chunk = ChunkOf(x, y);
            for (int m = 0; m < variant.Length; m++) variant[m].PerChunk[chunk].Add(decor * variant[m].Local);
        }

        /// <summary>Modèles u3d redressés (pied à l'origine, largeur maîtrisée), un par variante.</summary>
        private Drawable[][] Models(GameObject[] models, float height, bool castShadows = false, List<Drawable> register = null, bool tree = false)
        {
            // Null and empty arrays yield null, so callers can fall back to primitives with ??.
            if (models == null || models.Length == 0) return null;
            register ??= _nearDrawables;
            var variants = new List<Drawable[]>();
            foreach (var model in models)
            {
                if (model == null) continue;
                var drawable = FromModel(model, height, castShadows, tree);
                if (drawable == null) continue;
                register.Add(drawable);
                variants.Add(new[] { drawable });
            }
            // Null also when every model was skipped.
            return variants.Count > 0 ? variants.ToArray() : null;
        }

        private Drawable FromModel(GameObject model, float height, bool castShadows, bool tree = false)
        {
            Mesh mesh = null;
            // The first MeshRenderer in the hierarchy, inactive ones included, wins; a
            // SkinnedMeshRenderer is used only when none exists.
            Renderer renderer = model.GetComponentInChildren<MeshRenderer>(true);
            if (renderer != null)
                mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
            else if ((renderer = model.GetComponentInChildren<SkinnedMeshRenderer>(true)) is SkinnedMeshRenderer skinned)
                mesh = skinned.sharedMesh;
            if (mesh == null) return null;
            // The renderer's world matrix carries its offset within the prefab into the bounds and
            // into the final Local.
            var local = renderer.transform.localToWorldMatrix;
            var bounds = TransformBounds(mesh.bounds, local);
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            // The smaller of the height fit and the width cap wins. A model 2 tall and 0.5 wide,
            // fitted to 1.9, scales by min(0.95, 2.4) = 0.95; one 1 tall and 3 wide, fitted to
            // 0.5, scales by 0.4, so its width is 1.2.
            float scale = Mathf.Min(height / Mathf.Max(0.001f, bounds.size.y), MaxModelWidth / Mathf.Max(0.001f, width));
            // Moves the bottom centre of the scaled bounds to the origin, so the model stands on
            // its tile with its foot at the instance position.
            var normalize = Matrix4x4.TRS(new Vector3(-bounds.center.x * scale, -bounds.min.y * scale, -bounds.center.z * scale),
                Quaternion.identity, Vector3.one * scale);
            var materials = renderer.sharedMaterials;
            // Submeshes without a material, or materials beyond the submesh count, are not drawn.
            var prms = new RenderParams[Mathf.Min(mesh.subMeshCount, materials.Length)];
            int leafSub = -1;
            for (int m = 0; m < prms.Length; m++)
            {
                var material = materials[m];
                if (tree)
                {
                    // Feuillage repéré par le nom du matériau ; le reste prend la déclinaison de l'écorce.
                    bool leaves = material != null && material.name.IndexOf("Leaves", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    // If several materials match, the last one becomes the leaf submesh.
                    if (leaves) leafSub = m;
                    material = Seasonal(material, leaves ? SeasonalKind.Leaves : SeasonalKind.Bark);
                }
                prms[m] = new RenderParams(material) { shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off, receiveShadows = true, worldBounds = _bounds };
            }
            return new Drawable { Mesh = mesh, Params = prms, Local = normalize * local, PerChunk = NewChunkLists(),
                LeafSub = leafSub, LeafChunks = leafSub >= 0 ? NewChunkLists() : null };
        }

        private Drawable[] Shapes(List<Drawable> register, params (PrimitiveType type, Material material, Vector3 position, Vector3 scale, Vector3 tilt)[] parts)
        {
            var shapes = new Drawable[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                shapes[i] = new Drawable
                {
                    Mesh = PrimitiveMeshes.Get(part.type),
                    Params = new[] { new RenderParams(part.material) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, worldBounds = _bounds } },
                    Local = Matrix4x4.TRS(part.position, Quaternion.Euler(part.tilt), part.scale),
                    PerChunk = NewChunkLists()
                };
                register.Add(shapes[i]);
            }
            return shapes;
        }

        private Drawable Global(PrimitiveType type, Material material, bool castShadows = false)
        {
            // Matrices go straight into list 0 with an identity Local, so what is added is the
            // final world matrix.
            var d = new Drawable
            {
                Mesh = PrimitiveMeshes.Get(type),
                Params = new[] { new RenderParams(material) { shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                    receiveShadows = true, worldBounds = _bounds } },
                Local = Matrix4x4.identity,
                PerChunk = new[] { new List<Matrix4x4>() }
            };
            _globalDrawables.Add(d);
            return d;
        }

        private List<Matrix4x4>[] NewChunkLists()
        {
            // Depends on _chunkBounds, so it cannot be called before Initialize has built the
            // bounds.
            var lists = new List<Matrix4x4>[_chunkBounds.Length];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<Matrix4x4>();
            return lists;
        }

        private static void ClearChunks(List<Drawable> drawables)
        {
            for (int i = 0; i < drawables.Count; i++)
            {
                foreach (var chunk in drawables[i].PerChunk) chunk.Clear();
                // Leaf lists are cleared as well, so bare trees never keep leaf matrices from an
                // earlier rebuild.
                if (drawables[i].LeafChunks != null) foreach (var chunk in drawables[i].LeafChunks!) chunk.Clear();
            }
        }

        /// <summary>
        /// Example: x = 37 and y = 20 with 4 chunks per row gives 1 × 4 + 2 = 6.
        /// </summary>
        private int ChunkOf(int x, int y) => y / ChunkSize * _chunksX + x / ChunkSize;

        private static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            // Each bit of i picks the min or max side on one axis, so the eight corners are
            // visited once and the result is axis-aligned.
            var center = matrix.MultiplyPoint3x4(local.center);
            var bounds = new Bounds(center, Vector3.zero);
            var e = local.extents;
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(matrix.MultiplyPoint3x4(local.center
                    + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return bounds;
        }

        /// <summary>Maillage dessiné par instances, avec ses matrices rangées par morceau de carte.</summary>
        private sealed class Drawable
        {
            public Mesh Mesh;
            public RenderParams[] Params;
            public Matrix4x4 Local;
            public List<Matrix4x4>[] PerChunk;
            /// <summary>Sous-maillage des feuilles du feuillage retiré hors saison, et ses listes par case.</summary>
            public int LeafSub = -1;
            /// <summary>
            /// When set, it is indexed like PerChunk and holds the matrices that get the leaf
            /// submesh.
            /// </summary>
            public List<Matrix4x4>[]? LeafChunks;
        }

        /// <summary>Variantes dessinées de près et de loin.</summary>
        private sealed class NodeVisual
        {
            /// <summary>
            /// Arrays of variants, each a set of shapes drawn together; Add picks one variant per
            /// instance.
            /// </summary>
            public Drawable[][] Near;
            public Drawable[][] Far;
        }
    }
}
