/*
 * Holds the build menu's fixed layout, its UI state and its colors for BuildController, and
 * defines RangeOutline, which draws ground outlines of tiles. The menu is a table of tabs, each
 * split into subtabs that list building ids, and Item wraps a BuildingDef for a subtab's entries.
 * RangeOutline gathers one transform per outlined tile into a list and draws them all as instanced
 * cubes. Each frame, callers must call Clear, then add tiles with Add, AddTile or
 * AddFestivalGround, then call Render.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Bâtir. Le joueur choisit quoi, un bâtiment ou un tracé de chemin, puis pose.
    /// </summary>
    public sealed partial class BuildController : MonoBehaviour
    {
        //—— Menu —————————————————————————————————————————————————————————
        //
        // Des onglets (Habitat, Alimentation, Industrie, Village, Confort), chacun
        // partagé en sous-onglets de bâtiments.
        
        // onglets
        private readonly Tab[] _tabs =
        {
            new Tab
            {
                // The five tabs appear in display order, each with an icon key and subtabs of
                // building ids; an id may sit under more than one subtab, as well does under
                // Fermes and Services.
                Name = "Habitat", Icon = "hut_double",
                SubTabs = new[]
                {
                    new SubTab { Name = "Logements", BuildingIds = new[] { "hut_single", "hut_double", "longhouse", "wattle_house" } },
                },
            },
            new Tab
            {
                Name = "Alimentation", Icon = "berries",
                SubTabs = new[]
                {
                    new SubTab { Name = "Cueillette et chasse", BuildingIds = new[] { "gatherer_hut", "hunting_lodge" } },
                    new SubTab { Name = "Fermes", BuildingIds = new[] { "farm", "well" } },
                    new SubTab { Name = "Réserves", BuildingIds = new[] { "smokehouse" } },
                },
            },
            new Tab
            {
                Name = "Industrie", Icon = "wood",
                SubTabs = new[]
                {
                    new SubTab { Name = "Bois et pierre", BuildingIds = new[] { "woodcutter", "stone_gatherer", "clay_pit", "sand_pit", "mine" } },
                    new SubTab { Name = "Artisanat", BuildingIds = new[] { "carpenter", "stonecutter", "potter", "weaver", "smelter", "brickworks", "charcoal_kiln", "forge", "glassworks", "mill", "bakery", "ropery" } },
                },
            },
            new Tab
            {
                Name = "Village", Icon = "builder_hut",
                SubTabs = new[]
                {
                    new SubTab { Name = "Services", BuildingIds = new[] { "builder_hut", "well" } },
                    new SubTab { Name = "Commerce", BuildingIds = new[] { "market", "market_4", "market_6", "trading_post" } },
                    new SubTab { Name = "Stockages", BuildingIds = new[] { "warehouse" } },
                    new SubTab { Name = "Divers" },
                },
            },
            new Tab
            {
                Name = "Confort", Icon = "campfire",
                SubTabs = new[]
                {
                    new SubTab { Name = "Veillée", BuildingIds = new[] { "campfire", "storyteller_circle" } },
                    new SubTab { Name = "Vie du village", BuildingIds = new[] { "school", "baths", "inn" } },
                    new SubTab { Name = "Monuments", BuildingIds = new[] { "stone_circle", "fountain", "observatory" } },
                },
            },
        };

        private sealed class Item
        {
            public BuildingDef Def;
        }

        private sealed class SubTab
        {
            public string Name;
            /// <summary>
            /// Defaults to an empty array, so a subtab declared without ids, like Divers, still has
            /// an array to iterate rather than null.
            /// </summary>
            public string[] BuildingIds = new string[0];
            /// <summary>
            /// Holds Item entries apart from the raw ids in BuildingIds; it is readonly, so the
            /// list is refilled in place rather than replaced.
            /// </summary>
            public readonly List<Item> Items = new List<Item>();
        }

        // onglet
        private sealed class Tab
        {
            public string Name;
            /// <summary>
            /// This is a string key: in the table it is either a building id such as hut_double or
            /// another key such as berries or wood.
            /// </summary>
            public string Icon;
            public SubTab[] SubTabs;
        }

        //——— Pose ———————————————————————————————————————————————————————
        private static readonly Tool[] Tools = { Tool.DrawPath, Tool.Demolish };

        //—— Menu ———————————————————————————————————————————————
        private readonly DragScroll _sheetDrag = new DragScroll();
        private readonly DragScroll _infoDrag = new DragScroll();

        // la ligne d'icônes
        private readonly List<Item> _row = new List<Item>(24);
        private int _listTab = -1;

        private readonly DragScroll _clearDrag = new DragScroll();

        //—— Icônes des travaux ——————————————————————————————————————————
        private readonly List<ResourceDef> _harvested = new List<ResourceDef>();

        private int _typeSlotOpen = -1;

        //—— Panneaux d'infos
        private readonly List<string> _infoLines = new List<string>();

        private readonly List<ResourceDef> _produced = new List<ResourceDef>();
        private int _drawerTab = -1;

        private static readonly Color Cream = new Color(1f, 0.95f, 0.85f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.40f);
        /// <summary>
        /// Sand has alpha 0.97 so it is slightly see-through, while SandEdge is opaque.
        /// </summary>
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);

        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color RotateBlue = new Color(0.30f, 0.55f, 0.85f);
        private static readonly Color ConfirmGreen = new Color(0.30f, 0.72f, 0.36f);
        private static readonly Color CancelRed = new Color(0.86f, 0.30f, 0.26f);
        private static readonly Color DisabledGrey = new Color(0.55f, 0.55f, 0.55f, 0.85f);

        /// <summary>
        /// Indexed 0 to 3 in the order spring, summer, autumn, winter; an index outside 0–3 throws.
        /// </summary>
        private static readonly string[] SeasonNames = { "printemps", "été", "automne", "hiver" };

        //—— Cases des stocks —————————————————————————————————————————————
        private static readonly Color StockBarBack = new Color(0.8f, 0.7f, 0.5f);
        private static readonly Color StockBarFill = new Color(0.42f, 0.62f, 0.28f);
        private static readonly Color StockBarFull = new Color(0.85f, 0.5f, 0.2f);

        private static readonly Color DrainingTint = new Color(1f, 0.35f, 0.30f, 1f);
        private static readonly Color TemporarySlot = new Color(1f, 0.82f, 0.18f, 0.95f);

        /// <summary>Les noms des villageois, séparés par des virgules ; « personne » s'il n'y en a aucun.</summary>
        private static string Names(IReadOnlyList<Mimo> evtador)
        {
            // An empty list yields the word personne instead of an empty string.
            if (evtador.Count == 0) return "personne";
            var names = new System.Text.StringBuilder();
            // The separator goes before every name but the first, so two names A and B give "A, B"
            // with no trailing comma.
            for (int n = 0; n < evtador.Count; n++) { if (n > 0) names.Append(", "); names.Append(evtador[n].Name); }
            return names.ToString();
        }


        public BuildController() { }

        private readonly List<Mimo> _adultResidents = new List<Mimo>();
        private readonly List<Mimo> _childResidents = new List<Mimo>();
        // les cases où l'on peut poser le bâtiment qu'on déplace.
        private int _plotCandidatesKey = int.MinValue;
        private readonly List<GridPos> _plotTiles = new List<GridPos>();

        private enum PathTool
        {
            None,
            Draw,
        }

        /// <summary>
        /// None is not in the Tools array, which lists only DrawPath and Demolish.
        /// </summary>
        private enum Tool
        {
            None,
            DrawPath,
            Demolish,
        }
    }

    /// <summary>
    /// Les portées des bâtiments, cases cernées au sol. Une case du monde à la fois ; un seul ensemble
    /// instancié, dessiné à chaque trame, sans objet Unity par case.
    /// </summary>
    internal sealed class RangeOutline
    {
        private readonly WorldMap _map;
        private readonly Mesh _mesh;
        private readonly RenderParams _params;
        /// <summary>
        /// Holds one transform per outlined tile and is rebuilt each frame; it starts with room for
        /// 1024 entries but grows past that.
        /// </summary>
        private readonly List<Matrix4x4> _matrices = new List<Matrix4x4>(1024);

        public RangeOutline(WorldMap map, Material material)
        {
            _map = map;
            // Every outlined tile uses the same cube mesh, flattened by the scale set in Mark.
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            // The bounds span the whole map and are ten units tall, so culling keeps the batch
            // drawn wherever the tiles lie; shadows are off for these flat markers.
            var bounds = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            _params = new RenderParams(material)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                worldBounds = bounds,
            };
        }

        /// <summary>À rebâtir avant chaque passage : un ensemble instancié n'oublie rien qui ne soit reposé.</summary>
        public void Clear() => _matrices.Clear();

        /// <summary>Le cadre de portée d'un bâtiment, un anneau d'une case pour <paramref name="range"/>.</summary>
        public void Add(GridPos origin, int width, int height, int range)
        {
            // The ring lies range tiles outside the footprint on each side; for example, origin
            // (5,5), width 2, height 2 and range 1 give x and y from 4 to 7.
            int x0 = origin.X - range, x1 = origin.X + width - 1 + range;
            int y0 = origin.Y - range, y1 = origin.Y + height - 1 + range;
            for (int x = x0; x <= x1; x++)
            {
                // The top and bottom rows cover the full width, corners included: eight tiles in
                // the example.
                Mark(x, y0);
                Mark(x, y1);
            }
            // The side columns skip y0 and y1 so corners are not marked twice; in the example, y 5
            // and 6 at x 4 and 7 add four tiles, twelve in all.
            for (int y = y0 + 1; y < y1; y++)
            {
                Mark(x0, y);
                Mark(x1, y);
            }
        }

        /// <summary>Une case seule à cerner.</summary>
        public void AddTile(GridPos p) => Mark(p.X, p.Y);

        public void AddFestivalGround(Village village)
        {
            // Without a center building there is nothing to measure from, so no tile is marked.
            if (village.Center == null)
                return;
            // The scan radius rounds the clear radius up and adds two tiles of margin; a radius of
            // 3.2 gives r = 6, which scans a 13 by 13 square.
            int r = Mathf.CeilToInt(village.Settings.LifeTreeClearRadius) + 2;
            // Integer division puts the center at the footprint's middle, or just past it for even
            // widths: at origin X 10, a width of 3 gives 11 and a width of 4 gives 12.
            int cx = village.Center.Origin.X + village.Center.Def.Width / 2;
            int cy = village.Center.Origin.Y + village.Center.Def.Height / 2;
            // Only tiles the village reports as festival ground, each tested as a 1 by 1
            // footprint, are marked; the square only bounds the search.
            for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (village.IsOnFestivalGround(new GridPos(x, y), 1, 1))
                    Mark(x, y);
        }

        private void Mark(int x, int y)
        {
            var c = new GridPos(x, y);
            // Tiles off the map or on water are dropped without notice, so rings and grounds near
            // edges or shores come out partial.
            if (!_map.InBounds(c) || _map.GetTerrain(c) == Terrain.Water) return;
            // Each marker sits 0.07 above the tile centre and is tilted by WorldSpace.Tilt taken
            // at the flat centre. It is scaled to 0.94 of a tile and 0.08 high, so neighbouring
            // markers leave a thin gap.
            var at = WorldSpace.TileCenter(c, 0.07f);
            var tilt = WorldSpace.Tilt(WorldSpace.FlatTileCenter(c, 0f));
            _matrices.Add(Matrix4x4.TRS(at, tilt, new Vector3(0.94f, 0.08f, 0.94f)));
        }

        public void Render()
        {
            // Draws in chunks of at most 1023 instances, passing a count and a start index; 2500
            // matrices give calls for 0–1022, 1023–2045 and 2046–2499 (454 instances).
            for (int start = 0; start < _matrices.Count; start += 1023)
            {
                Graphics.RenderMeshInstanced(_params, _mesh, 0, _matrices, Mathf.Min(1023, _matrices.Count - start), start);
            }
        }
    }
}
