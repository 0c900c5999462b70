/*
 * Mirrors the simulation village's buildings as Unity objects and keeps them matched frame by
 * frame. Each Update walks Village.Buildings. It builds a View through CreateView and Create
 * whenever the building's size, origin or Variant key differs from what was built, then applies
 * the construction reveal, campfire flames and stock piles in place. Demolition events from
 * GameBootstrap move a view into _razing, where Raze sinks it. Starter crates that appear after
 * the first frame fall in through Drop. A shared MaterialPropertyBlock, a colour-keyed material
 * cache and a list of wandering pen animals are reused across all of this, and Initialize must run
 * before any Update.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

using UnityEngine;

namespace PribeVio.Game
{
    // Keeps one set of 3D buildings in sync with one simulation Village.
    public sealed class BuildingView : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are looked up once and used on every frame. UpdateConstruction and
        /// Raze write _RevealHeight into each material slot's property block, and Raze also sets
        /// _GhostAlpha to zero.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int RevealHeight = Shader.PropertyToID("_RevealHeight");
        static readonly int GhostAlpha = Shader.PropertyToID("_GhostAlpha");
        /// <summary>
        /// Per-channel multipliers for the showcase tree colour. For example, a base colour of
        /// (0.3, 0.5, 0.2) becomes (0.66, 0.925, 0.35), and alpha is kept as it is.
        /// </summary>
        static readonly Vector3 ShowcaseLifeTreeBoost = new Vector3(2.2f, 1.85f, 1.75f);
        // The four sides, in the order of the pen's join bits.
        static readonly int[] SideX = { 0, 1, 0, -1 };
        /// <summary>
        /// Paired with SideX by index: side 0 is one step down in Y, 1 is +X, 2 is +Y and 3 is -X.
        /// CreatePen walks its corner list in the same order, so the fence for side n runs from
        /// corner n to corner n+1, and it is skipped when bit n is set.
        /// </summary>
        static readonly int[] SideY = { -1, 0, 1, 0 };
        /// <summary>
        /// These crop and yard colours reach the scene only through FieldMaterial, so every object
        /// drawn in one of them shares a single cached material.
        /// </summary>
        static readonly Color Soil = new Color(0.47f, 0.33f, 0.2f);
        static readonly Color Furrow = new Color(0.36f, 0.24f, 0.14f);
        static readonly Color Sprout = new Color(0.36f, 0.68f, 0.22f);
        static readonly Color Turning = new Color(0.24f, 0.5f, 0.18f);
        static readonly Color Ripe = new Color(0.9f, 0.25f, 0.18f);
        static readonly Color WheatGreen = new Color(0.5f, 0.7f, 0.25f);
        static readonly Color WheatGold = new Color(0.93f, 0.76f, 0.3f);
        static readonly Color WheatEar = new Color(0.86f, 0.63f, 0.22f);
        static readonly Color FlaxGreen = new Color(0.36f, 0.6f, 0.32f);
        static readonly Color FlaxFlower = new Color(0.45f, 0.6f, 0.95f);
        static readonly Color StockGroundColor = new Color(0.62f, 0.5f, 0.34f);
        static readonly Color YardColor = new Color(0.55f, 0.47f, 0.33f);
        /// <summary>
        /// The two piles of a split stock cell sit on opposite sides of the diagonal plank that
        /// CreateStockGround lays. They are turned by the entry facing and scaled by
        /// SplitPileScale.
        /// </summary>
        static readonly Vector3[] SplitPileOffsets =
        {
            new Vector3(-0.19f, 0f, 0.19f),
            new Vector3(0.19f, 0f, -0.19f)
        };

        // Where the crates of a storage building stand, relative to its entry side.
        static readonly Vector2[] CrateSpots =
        {
            new Vector2(-0.78f, -0.45f), new Vector2(-0.78f, 0.25f), new Vector2(-0.5f, 0.8f),
            new Vector2(0.5f, 0.8f), new Vector2(0.78f, 0.25f), new Vector2(0.78f, -0.45f)
        };

        // Every model occupies its whole tile minus a sliver, so two neighbours never overlap.
        private const float ModelFill = 0.92f;
        /// <summary>
        /// Given to the flames instance in CreateCampfire so that FindFlames can find it again
        /// under the "Feu de camp" child. The two names must stay in step.
        /// </summary>
        private const string FlamesName = "Flammes";
        /// <summary>
        /// Also part of the pen's Variant key, where the shown count (0..4) sits in the units digit
        /// below HerdProduct*10.
        /// </summary>
        private const int MaxAnimalsShown = 4;
        /// <summary>
        /// Advances only while the game runs and is not paused. All pen animal wait times are
        /// measured on this clock, so waits freeze during a pause rather than expiring.
        /// </summary>
        private float _penClock;
        /// <summary>
        /// One wandering beast. Position and Target are pen-local XZ, Heading is a yaw in degrees,
        /// WaitUntil is a _penClock time, and the half extents bound each random target. Seed and
        /// Step feed the hashes that pick the next target.
        /// </summary>
        private sealed class PenAnimal
        {
            public Transform Pivot;
            public Vector2 Position;
            public Vector2 Target;
            public float Heading;
            public float WaitUntil;
            public float HalfWidth, HalfDepth;
            public int Seed;
            public int Step;
        }
        /// <summary>
        /// Units per second in pen-local space. For example, crossing a one-tile pen's 0.64-wide
        /// target area takes about five seconds.
        /// </summary>
        private const float PenAnimalSpeed = 0.12f;
        /// <summary>
        /// An entry lives until its Pivot is destroyed along with its pen's model. MovePenAnimals
        /// then drops it.
        /// </summary>
        private readonly List<PenAnimal> _penAnimals = new();

        // A razed building sinks into the ground over this many seconds before it is removed.
        public const float RazeSeconds = 2.5f;
        /// <summary>
        /// Shared by every renderer slot in UpdateConstruction and Raze. It is cleared before each
        /// slot, so one material's colour never carries over to the next.
        /// </summary>
        private MaterialPropertyBlock _block;

        /// <summary>
        /// Label is a world point just above the sinking model's top, and Start is the Time.time of
        /// the demolition event.
        /// </summary>
        public struct Razing
        {
            public Vector3 Label;
            public float Start;
        }

        /// <summary>
        /// Everything kept for one building's spawned objects. Materials holds each renderer's own
        /// materials so they can be restored once construction ends. Bottom and Top are the world-Y
        /// extents that the reveal height runs between. Width, Height, Origin and Variant are
        /// compared each frame to decide on a rebuild. The three pile arrays are indexed by slot.
        /// </summary>
        private sealed class View
        {
            public GameObject Root;
            public Renderer[] Renderers;
            public Material[][] Materials;
            public float Bottom;
            public float Top;
            public bool ShowsSite;
            public int Width;
            public int Height;
            public GridPos Origin;
            public int Variant;
            public GameObject Flames;
            public Vector3 FlameScale;
            public Transform[] Piles;
            public int[] PileItems;
            public ResourceDef[] PileResources;
        }

        /// <summary>
        /// A dropping crate starts DropHeight units out along the ground normal and lands over
        /// DropSeconds.
        /// </summary>
        private const float DropHeight = 9f;
        private const float DropSeconds = 1.6f;
        /// <summary>
        /// False through the first Update, so buildings present at load appear in place, and set
        /// true at the end of it. Only crates created after that drop.
        /// </summary>
        private bool _shown;
        private GameBootstrap _game;
        /// <summary>
        /// Created on first use by LifeTreeMaterial, owned here and destroyed in OnDestroy.
        /// </summary>
        private Material _showcaseLifeTree;
        /// <summary>
        /// Keyed by Building.Id. Holds only buildings still standing, since demolished views move
        /// to _razing.
        /// </summary>
        private readonly Dictionary<int, View> _views = new();
        // Les bâtiments démolis en cours de tassement : leur vue est déjà retirée de [_views]
        // pour qu'on ne rebâtisse pas le modèle sous eux, mais son mesh vit jusqu'au bout.
        private readonly List<(View, Razing)> _razing = new();
        // Les caisses de départ : coulent du ciel au lieu d'apparaître d'un coup.
        private readonly List<(Transform, Vector3, Vector3, float)> _drops = new();
        // One flat-colour material per colour, shared by everything drawn in it.
        private readonly Dictionary<int, Material> _fieldMaterials = new();

        private const int StonesPerTile = 9;   // a 3x3 paving grid, read a cell at a time
        /// <summary>
        /// GrowthStep returns 0..GrowthSteps-1, so a growing field's Variant key spans 10..15.
        /// </summary>
        private const int GrowthSteps = 6;     // young -> mature -> ripe

        // Le cercle du nom, attaché au centre du bâtiment : tourné pour montrer sa face au
        // joueur où qu'il soit sur la map, pour la caméra d'origine comme après un déplacement.
        private Transform _nameRing;
        /// <summary>
        /// Scale of each of the two piles sharing a split stock cell.
        /// </summary>
        private const float SplitPileScale = 0.6f;
        private const float CrateModelFill = 0.56f;      // the model shrunk so the crates fit around it
        private const float CrateModelBack = 0.15f;      // and set back so the crates show
        // A crate's footprint, its wall height and the scale of the pile inside it.
        private const float CrateSize = 0.34f, CrateWall = 0.1f, CratePileScale = 0.34f;
        // A gift crate: gold boards tied with a red ribbon.
        private Material _giftGold, _giftRibbon;

        /// <summary>
        /// Touches only views in _views, not those sinking in _razing. Passing true to
        /// GetComponentsInChildren includes inactive children such as unlit flames. Renderers
        /// spawned later, such as new piles, keep their own enabled state.
        /// </summary>
        public void SetRenderersVisible(bool visible)
        {
            foreach (View view in _views.Values)
                foreach (Renderer r in view.Root.GetComponentsInChildren<Renderer>(true))
                    r.enabled = visible;
        }

        /// <summary>
        /// Raze removes finished entries from the end backwards, so an index is only meaningful
        /// until the next Update.
        /// </summary>
        public int RazingCount => _razing.Count;
        public Razing RazingAt(int index) => _razing[index].Item2;

        // The Arbre de vie's Cœur, or none when the village stands without one.
        public Transform LifeTreeHeart { get; private set; }

        /// <summary>
        /// Must run before the first Update, which reads _game without a check. The subscription
        /// made here is undone in OnDestroy.
        /// </summary>
        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _block = new MaterialPropertyBlock();
            _game.EventRaised += OnEvent;
        }

        /// <summary>
        /// Unsubscribing stops GameBootstrap from calling into a destroyed component. The showcase
        /// material is destroyed here because this class created it with new Material.
        /// </summary>
        private void OnDestroy()
        {
            if (_game != null)
                _game.EventRaised -= OnEvent;
            if (_showcaseLifeTree != null)
                Destroy(_showcaseLifeTree);
        }

        // The title screen asks for the Life Tree warmer than any village can be; the copy
        // keeps that without turning the village's own tree up too.
        private Material LifeTreeMaterial(Material material)
        {
            // Outside the showcase, or for a null material, the material passed in is returned
            // untouched.
            if (!_game.IsShowcase || material == null)
                return material;
            // The copy is made once and then returned on every later call.
            if (_showcaseLifeTree == null)
            {
                _showcaseLifeTree = new Material(material) { name = material.name + " (écran titre)" };
                // Only RGB is multiplied; a result above 1 is kept as written.
                Color color = material.GetColor(BaseColor);
                _showcaseLifeTree.SetColor(BaseColor, new Color(
                    color.r * ShowcaseLifeTreeBoost.x,
                    color.g * ShowcaseLifeTreeBoost.y,
                    color.b * ShowcaseLifeTreeBoost.z, color.a));
            }
            return _showcaseLifeTree;
        }

        /// <summary>
        /// Reacts only to BuildingDemolished for an id that has a view. A building still shown as a
        /// site is destroyed at once; any other goes to _razing.
        /// </summary>
        private void OnEvent(SimulationEvent e)
        {
            // An undone site is removed at once with no sinking. Only a standing building goes
            // through the timed sink below.
            if (e.Type == SimulationEventType.BuildingDemolished
                && _views.TryGetValue(e.SubjectId, out View removed) && removed.ShowsSite)
            {
                // A site that was undone has nothing standing on it: its foundation is gone too.
                _views.Remove(e.SubjectId);
                Destroy(removed.Root);
                return;
            }
            if (e.Type != SimulationEventType.BuildingDemolished
                || !_views.TryGetValue(e.SubjectId, out View razed))
                return;
            // Removed from _views at once, so Update builds nothing over it even if the building
            // is still listed this frame.
            _views.Remove(e.SubjectId);
            // Label lies along the root's tilted up axis, at the model's world height plus 0.4.
            // For example, Bottom 0 and Top 2 give a point 2.4 above the footprint centre.
            Transform t = razed.Root.transform;
            _razing.Add((razed, new Razing
            {
                Label = t.position + t.up * (razed.Top - razed.Bottom + 0.4f),
                Start = Time.time
            }));
        }

        /// <summary>
        /// Order matters here. The ring and animals move first, then each building is synced, and
        /// only then do sinking and dropping advance, so a view razed this frame is already out of
        /// _views.
        /// </summary>
        private void Update()
        {
            TurnNameRing();
            MovePenAnimals();

            IReadOnlyList<Building> buildings = _game.Village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];

                // A change in size, origin or Variant destroys and rebuilds the whole model.
                // Changes that leave these alone, such as reveal height, flames and piles, are
                // applied in place below.
                if (_views.TryGetValue(building.Id, out View existing)
                    && (existing.Width != building.Width || existing.Height != building.Height
                        || existing.Origin != building.Origin || existing.Variant != Variant(building)))
                {
                    Destroy(existing.Root);
                    _views.Remove(building.Id);
                    existing = null;
                }
                if (existing == null)
                {
                    existing = CreateView(building);
                    _views.Add(building.Id, existing);
                    // Gated on _shown, so starter crates that already exist when the village loads
                    // do not fall.
                    if (_shown && building.Def.IsStarterCrate)
                    {
                        // A new starter crate drops from the sky.
                        Transform r = existing.Root.transform;
                        Vector3 target = r.position;
                        // Falls along the ground normal at the footprint centre, the same place
                        // CreateView tilts the model to.
                        Vector3 outward = WorldSpace.Normal(WorldSpace.FlatFootprintCenter(building));
                        _drops.Add((r, target, outward, Time.time));
                        // Lifted now so that the first rendered frame already shows the crate up
                        // high. Drop then brings it back to target.
                        r.position = target + outward * DropHeight;
                    }
                }
                // These run for new and existing views every frame, and each returns early when it
                // does not apply to the building.
                UpdateConstruction(existing, building);
                UpdateCampfire(existing, building);
                UpdatePiles(existing, building);
            }

            _shown = true;
            // Razed buildings sink away, new crates land.
            Raze();
            Drop();
        }

        // The fire burns while lit and goes out when nothing is left to burn; the flicker is a
        // slow scale breathe, not a random one, so two fires never jitter in time.
        private static void UpdateCampfire(View view, Building building)
        {
            // Flames is set only when Create built a campfire from the pack's flames model.
            if (view.Flames == null)
                return;
            bool lit = building.IsLit;
            if (view.Flames.activeSelf != lit)
                view.Flames.SetActive(lit);
            if (!lit)
                return;
            // The two sines give a Y-only scale between 0.89 and 1.11 of FlameScale. For example,
            // when both are at 1 the flames stand 11% taller. Building.Id offsets the phase.
            float flicker = 1f + 0.07f * Mathf.Sin(Time.time * 7f + building.Id)
                + 0.04f * Mathf.Sin(Time.time * 13f + building.Id * 3f);
            view.Flames.transform.localScale = new Vector3(
                view.FlameScale.x, view.FlameScale.y * flicker, view.FlameScale.z);
        }

        private void Drop()
        {
            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = _drops.Count - 1; i >= 0; i--)
            {
                (Transform t, Vector3 target, Vector3 outward, float start) = _drops[i];
                // A crate destroyed meanwhile, for example by a rebuild, compares equal to null
                // under Unity's overloaded operator.
                if (t == null)
                {
                    _drops.RemoveAt(i);
                    continue;
                }
                // f runs from 0 to 1 over DropSeconds.
                float f = Mathf.Clamp01((Time.time - start) / DropSeconds);
                // Fall, then settle with a soft bounce.
                float fall = f < 0.8f ? 1f - (f / 0.8f) * (f / 0.8f) : 0f;
                float bounce = f >= 0.8f ? Mathf.Sin((f - 0.8f) / 0.2f * Mathf.PI) * 0.25f : 0f;
                t.position = target + outward * (DropHeight * fall + bounce);
                // Snaps exactly to target, so the bounce's floating-point remainder does not
                // linger.
                if (f >= 1f)
                {
                    t.position = target;
                    _drops.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns a key whose change forces Update to rebuild the model. Paths give 0..9, the
        /// number of stones laid. Pens give joins*1000 plus, once built, 1 + product*10 + shown
        /// beasts; for example, joins 5, product 1 and 3 beasts give 5014. Crops and plain
        /// buildings are keyed below.
        /// </summary>
        private int Variant(Building building)
        {
            if (building.Def.PathKind != PathKind.None)
            {
                // The stones laid so far, so each builder visibly lays one more.
                return PavedStones(building);
            }
            if (building.Def.Herd != null)
            {
                // The pen's joins, what it keeps and how many beasts it shows — so the model
                // swaps the moment any of the three changes.
                return NeighbourPens(building) * 1000
                    + (building.IsUnderConstruction ? 0
                        : 1 + HerdProduct(building) * 10 + Mathf.Min(building.Animals, MaxAnimalsShown));
            }
            if (building.IsUnderConstruction)
            {
                return 0;
            }
            if (building.Def.Crop != null)
            {
                // The crop kind sits in the thousands, so switching crop rebuilds the field even
                // at the same growth.
                int cropKind = IsWheat(building) ? 1000 : IsFlax(building) ? 2000 : 0;
                // Ripe gives 100, growing gives 10 plus its step (10..15), and any other phase
                // gives 0. For example, wheat at step 3 is 1013.
                int growth = building.CropPhase == CropPhase.Ripe ? 100
                    : building.CropPhase == CropPhase.Growing ? 10 + GrowthStep(building) : 0;
                return cropKind + growth;
            }
            // A level above the first, and the modern look, swap the model.
            int tier = building.Level > 1 && building.Def.Campfire == null ? 1000 * building.Level : 0;
            return tier + (building.AgeLook >= 2 ? 100000 : 0);
        }

        // The paving itself: nothing laid until the first stone, then one stone each step.
        private static int PavedStones(Building site)
        {
            // A finished path always shows all nine stones.
            if (!site.IsUnderConstruction)
                return StonesPerTile;
            // For example, progress 0.5 gives floor(4.5) = 4 stones, and 0.99 gives 8. The ninth
            // stone appears only once construction ends.
            return Mathf.Clamp((int)Mathf.Floor(site.ConstructionProgress * StonesPerTile), 0, StonesPerTile);
        }

        private void CreatePathSite(Building site, Transform root)
        {
            VillageTheme theme = _game.Theme;
            // Only Stone paths use the thinner ground slab and the GhostValid material, falling
            // back to PathCandidate when the theme has no GhostValid.
            bool cart = site.Def.PathKind == PathKind.Stone;
            Material ground = cart && theme.GhostValid != null ? theme.GhostValid : theme.PathCandidate;
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, ground,
                new Vector3(0f, 0.02f, 0f), new Vector3(0.96f, cart ? 0.012f : 0.03f, 0.96f));
            Material stone = site.Def.PathKind == PathKind.Stone ? theme.Stone : theme.Path;
            int count = PavedStones(site);
            for (int i = 0; i < count; i++)
            {
                // Stone i fills cell (i%3, i/3) of a 3x3 grid spaced 0.31 apart, nudged by up to
                // ±0.024. For example, i = 4 is the centre cell, with cx = (148%7 - 3)*0.008 =
                // -0.016 and cz = (212%5 - 2)*0.008 = 0. Stones are added in row-major order.
                float cx = (i % 3 - 1) * 0.31f + ((i * 37) % 7 - 3) * 0.008f;
                float cz = (i / 3 - 1) * 0.31f + ((i * 53) % 5 - 2) * 0.008f;
                PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, stone,
                    new Vector3(cx, 0.035f, cz), new Vector3(0.29f, 0.05f, 0.29f));
            }
        }

        // How far a growing crop has come, from 0 up to its last step.
        private static int GrowthStep(Building field)
        {
            // Scales progress to 0..5. For example, CropProgress 0.62 gives round(3.1) = 3, and
            // values outside 0..1 are clamped.
            return Mathf.Clamp(Mathf.RoundToInt(field.CropProgress * (GrowthSteps - 1)), 0, GrowthSteps - 1);
        }

        // The crop a field grows.
        private static bool IsFlax(Building field)
            => field.Def.Crop != null && field.FieldCrop != null && field.FieldCrop.Id == "flax";
        /// <summary>
        /// Matched against the literal crop ids, so a crop with any other id falls through to the
        /// kit stages or the primitive rows in CreateField.
        /// </summary>
        private static bool IsWheat(Building field)
            => field.Def.Crop != null && field.FieldCrop != null && field.FieldCrop.Id == "wheat";

        /// <summary>
        /// Takes one of three paths. A sown wheat or flax field gets the kit's bare soil plus
        /// procedural stalks. Otherwise, a kit with all three stage prefabs supplies the field.
        /// Failing both, primitive furrows and block plants are drawn. The soil slab under
        /// everything is always drawn.
        /// </summary>
        private void CreateField(Building field, Transform root)
        {
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, FieldMaterial(Soil),
                new Vector3(0f, 0.02f, 0f), new Vector3(0.98f, 0.04f, 0.98f));
            // Null when the theme has no building pack, which sends every field to the primitive
            // fallback.
            GameObject[] stages = _game.Theme.Buildings != null ? _game.Theme.Buildings.CropStages : null;

            if (IsWheat(field) || IsFlax(field))
            {
                // A site, or a fallow or resting wheat or flax field, falls through to the stage
                // or furrow drawing below.
                bool sown = !field.IsUnderConstruction
                    && (field.CropPhase == CropPhase.Growing || field.CropPhase == CropPhase.Ripe);
                if (sown)
                {
                    // The null-conditional makes the comparison false when stages is null, so no
                    // soil is placed and the stalks alone are drawn.
                    if (stages?.Length >= 1 && stages[0] != null)
                    {
                        // The kit's bare soil under the stalks.
                        Place(Instantiate(stages[0], root).transform, Quaternion.identity,
                            new Vector2(0.94f, 0.94f), root.position + Vector3.up * 0.04f);
                    }
                    CreateWheat(field, root, IsFlax(field));
                    return;
                }
            }

            // The kit's three stages: an empty field, a growing one and a ripe one.
            if (stages != null && stages.Length >= 3 && stages[0] != null && stages[1] != null && stages[2] != null)
            {
                // A site or fallow field uses stage 0, a growing one stage 1, and a ripe one stage
                // 2.
                int step = field.IsUnderConstruction ? 0
                    : field.CropPhase == CropPhase.Ripe ? 2
                    : field.CropPhase == CropPhase.Growing ? 1 : 0;
                Place(Instantiate(stages[step], root).transform, Quaternion.identity,
                    new Vector2(0.94f, 0.94f), root.position + Vector3.up * 0.04f);
                return;
            }

            // The ploughed rows show even before anything is sown: a signed field reads as one.
            for (int row = 0; row < 3; row++)
            {
                float z = (row - 1) * 0.30f;
                PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, FieldMaterial(Furrow),
                    new Vector3(0f, 0.045f, z), new Vector3(0.9f, 0.02f, 0.08f));
            }
            // Resting fields show only their furrows, like fallow ones.
            if (field.IsUnderConstruction || field.CropPhase == CropPhase.Fallow || field.CropPhase == CropPhase.Resting)
            {
                return;
            }
            bool ripe = field.CropPhase == CropPhase.Ripe;
            // growth runs from 0 to 1. For example, step 3 gives 0.6, so the plants stand 0.1 +
            // 0.192 = 0.292 tall in a colour 60% of the way from Sprout to Turning.
            float growth = ripe ? 1f : GrowthStep(field) / (float)(GrowthSteps - 1);
            Color leaves = ripe ? Ripe : Color.Lerp(Sprout, Turning, growth);
            float height = ripe ? 0.5f : 0.1f + 0.32f * growth;
            Material material = FieldMaterial(leaves);
            // Ripe rows carry five plants, growing rows four.
            int heads = ripe ? 5 : 4;
            for (int row = 0; row < 3; row++)
            {
                float z = (row - 1) * 0.30f;
                for (int col = 0; col < heads; col++)
                {
                    // Centres the plants across 0.82 of the tile. For example, with four heads x
                    // runs (col - 1.5)*0.205, from -0.3075 to 0.3075.
                    float x = (col - (heads - 1) * 0.5f) * (0.82f / heads);
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, material,
                        new Vector3(x, 0.05f + height * 0.5f, z), new Vector3(0.1f, height, 0.1f));
                }
            }
        }

        // Wheat or flax stalks, with heads once they are nearly ripe.
        private void CreateWheat(Building field, Transform root, bool flax = false)
        {
            bool ripe = field.CropPhase == CropPhase.Ripe;
            float growth = ripe ? 1f : GrowthStep(field) / (float)(GrowthSteps - 1);
            // For example, step 5 gives growth 1 and a height of 0.42, while ripe wheat stands at
            // 0.46.
            float height = ripe ? 0.46f : 0.08f + 0.34f * growth;
            Material stalkMaterial = FieldMaterial(flax ? FlaxGreen
                : ripe ? WheatGold : Color.Lerp(WheatGreen, WheatGold, growth * 0.6f));
            Material headMaterial = FieldMaterial(flax ? FlaxFlower : WheatEar);
            for (int row = 0; row < 4; row++)
            {
                float z = (row - 1.5f) * 0.22f;
                for (int col = 0; col < 6; col++)
                {
                    // Six columns 0.14 apart are centred on the tile, and alternate rows shift by
                    // ±0.03 so the stalks do not line up in straight files.
                    float x = (col - 2.5f) * 0.14f + (row % 2 == 0 ? 0.03f : -0.03f);
                    // The same field id and stalk index feed the hash on every rebuild, so each
                    // stalk keeps its lean when the field is rebuilt for a new growth step. For a
                    // hash in 0..1, the lean spans ±7°.
                    float lean = (Noise.Hash01(field.Id, row * 6 + col, 113u) - 0.5f) * 14f;
                    Quaternion tilt = Quaternion.Euler(lean, 0f, -lean * 0.6f);
                    Vector3 at = new(x, 0.05f, z);
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, stalkMaterial,
                        at + tilt * new Vector3(0f, height * 0.5f, 0f), new Vector3(0.025f, height, 0.025f), tilt);
                    // Heads appear from step 4 onwards, where growth is 0.8, and on ripe stalks.
                    if (ripe || growth > 0.7f)
                    {
                        PrimitiveMeshes.Spawn(root, PrimitiveType.Sphere, headMaterial,
                            at + tilt * new Vector3(0f, height + 0.04f, 0f),
                            flax ? new Vector3(0.07f, 0.04f, 0.07f) : new Vector3(0.05f, 0.11f, 0.05f), tilt);
                    }
                }
            }
        }

        // Which sides of a pen touch another pen of the same farm, one bit per side.
        private int NeighbourPens(Building pen)
        {
            // A pen with no farm never joins, so it gets all four fences.
            if (pen.Farm == null)
            {
                return 0;
            }
            Village village = _game.Village;
            int joins = 0;
            for (int side = 0; side < 4; side++)
            {
                // Only the tiles next to the pen's origin are checked.
                GridPos neighbour = new GridPos(pen.Origin.X + SideX[side], pen.Origin.Y + SideY[side]);
                // InBounds is checked first, so the map is never read off its edge. The
                // ReferenceEquals checks skip the pen itself and require the very same Farm
                // object.
                if (village.Map.InBounds(neighbour)
                    && village.TryGetBuilding(village.Map.GetBuildingId(neighbour), out Building other)
                    && !ReferenceEquals(other, pen)
                    && other.Def.Herd != null
                    && ReferenceEquals(other.Farm, pen.Farm))
                {
                    joins |= 1 << side;
                }
            }
            return joins;
        }

        // Which of a herd building's products this one is set to keep — the first of them when
        // no other was chosen.
        private static int HerdProduct(Building pen)
        {
            // Fully qualified because this method's own name, HerdProduct, hides the type.
            Simulation.Data.HerdProduct[] products = pen.Def.Herd.Products;
            for (int i = 0; i < products.Length; i++)
            {
                // Returns the index of the product whose resource matches the chosen specialty. No
                // specialty, or no match, gives 0.
                if (pen.Specialty != null && products[i].ResourceId == pen.Specialty.Id)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the model, tilts it, hides its flames until UpdateCampfire lights them, and
        /// records the renderers, materials and world-Y extents used later by the reveal and the
        /// sinking.
        /// </summary>
        private View CreateView(Building building)
        {
            GameObject root = Create(building);
            // The model leans with the ground under its footprint.
            root.transform.rotation = WorldSpace.Tilt(WorldSpace.FlatFootprintCenter(building));
            // Flames start hidden, so an unlit fire never shows for a frame.
            Transform flamesTransform = FindFlames(root.transform);
            if (flamesTransform != null)
                flamesTransform.gameObject.SetActive(false);
            // Gathered once, so piles spawned later by UpdatePiles are not part of the
            // construction reveal or the sinking. The View below starts Bottom and Top at the
            // float extremes so the first renderer sets both; with no renderers, they stay at
            // those extremes.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            var view = new View
            {
                Root = root,
                Renderers = renderers,
                Materials = new Material[renderers.Length][],
                Bottom = float.MaxValue,
                Top = float.MinValue,
                Width = building.Width,
                Height = building.Height,
                Origin = building.Origin,
                Variant = Variant(building),
                Flames = flamesTransform != null ? flamesTransform.gameObject : null,
                FlameScale = flamesTransform != null ? flamesTransform.localScale : Vector3.one
            };
            // The season's look repaints the standing buildings too, all but the living
            // materials below.
            SeasonLook seasons = GetComponent<SeasonLook>();
            VillageTheme theme = _game.Theme;
            // Built after Create has run, so _showcaseLifeTree already exists when this is a
            // showcase tree and is kept out of the seasonal repaint.
            Material[] living =
            {
                theme.LifeTree,
                _showcaseLifeTree,
                theme.GoldHeart,
                theme.Spirit
            };
            for (int r = 0; r < renderers.Length; r++)
            {
                // A building's own text keeps the colour it was drawn in.
                if (seasons != null
                    && renderers[r].GetComponent<TextMesh>() == null)
                    renderers[r].sharedMaterials = seasons.SeasonalBuilding(
                        renderers[r].sharedMaterials, living);
                // Stored after the seasonal swap, so finishing construction restores the seasonal
                // materials, not the raw ones.
                view.Materials[r] = renderers[r].sharedMaterials;
                // World-space bounds taken after the tilt. These are the range that the reveal and
                // sinking heights interpolate across.
                view.Bottom = Mathf.Min(view.Bottom, renderers[r].bounds.min.y);
                view.Top = Mathf.Max(view.Top, renderers[r].bounds.max.y);
            }
            return view;
        }

        /// <summary>
        /// Path sites are skipped because their progress shows through Variant rebuilds. Any other
        /// site has all its slots swapped to the Construction material once, then each frame gets
        /// its reveal height. For example, Bottom 0, Top 2 and progress 0.25 give 0.5. When
        /// construction ends, the stored materials return and the blocks are cleared once.
        /// </summary>
        private void UpdateConstruction(View view, Building building)
        {
            if (building.Def.PathKind != PathKind.None)
            {
                return;
            }
            if (!building.IsUnderConstruction)
            {
                if (view.ShowsSite)
                {
                    view.ShowsSite = false;
                    for (int r = 0; r < view.Renderers.Length; r++)
                    {
                        Renderer renderer = view.Renderers[r];
                        renderer.sharedMaterials = view.Materials[r];
                        for (int m = 0; m < view.Materials[r].Length; m++)
                        {
                            // Clearing each slot's block removes the reveal height and colour
                            // override from the restored material.
                            renderer.SetPropertyBlock(null, m);
                        }
                    }
                }
                return;
            }

            float height = Mathf.Lerp(view.Bottom, view.Top, building.ConstructionProgress);
            for (int r = 0; r < view.Renderers.Length; r++)
            {
                Renderer renderer = view.Renderers[r];
                Material[] materials = view.Materials[r];
                // The swap is done only on the first site frame, while ShowsSite is still false.
                if (!view.ShowsSite)
                {
                    renderer.sharedMaterials = ConstructionMaterials(materials.Length);
                }
                for (int m = 0; m < materials.Length; m++)
                {
                    _block.Clear();
                    if (materials[m] != null && materials[m].HasProperty(BaseColor))
                    {
                        // Carries the original material's colour into the block, so the
                        // construction shader shows the building's own colour.
                        _block.SetColor(BaseColor, materials[m].GetColor(BaseColor));
                    }
                    _block.SetFloat(RevealHeight, height);
                    renderer.SetPropertyBlock(_block, m);
                }
            }
            // Marks the view as a site, so the next frame skips the swap and finishing
            // construction knows to restore.
            view.ShowsSite = true;
        }

        // Tasse chaque modèle vers le sol selon son avancement, puis l'enlève quand il n'en reste rien.
        private void Raze()
        {
            // age runs from 0 to 1 over RazeSeconds, and the reveal height moves from Top down to
            // Bottom. For example, Top 2 and Bottom 0 at 1.25 s give an age of 0.5 and a height of
            // 1.
            for (int i = _razing.Count - 1; i >= 0; i--)
            {
                (View view, Razing razing) = _razing[i];
                float age = (Time.time - razing.Start) / RazeSeconds;
                // Once the sink is done, or the root was destroyed elsewhere, the entry is
                // dropped. Going backwards keeps RemoveAt from skipping entries.
                if (age >= 1f || view.Root == null)
                {
                    if (view.Root != null)
                        Destroy(view.Root);
                    _razing.RemoveAt(i);
                    continue;
                }
                float height = Mathf.Lerp(view.Top, view.Bottom, age);
                for (int r = 0; r < view.Renderers.Length; r++)
                {
                    Renderer renderer = view.Renderers[r];
                    // A renderer can be destroyed while its building sinks, so missing ones are
                    // skipped.
                    if (renderer == null)
                        continue;
                    Material[] materials = view.Materials[r];
                    if (!view.ShowsSite)
                        renderer.sharedMaterials = ConstructionMaterials(materials.Length);
                    for (int m = 0; m < materials.Length; m++)
                    {
                        _block.Clear();
                        if (materials[m] != null && materials[m].HasProperty(BaseColor))
                            _block.SetColor(BaseColor, materials[m].GetColor(BaseColor));
                        _block.SetFloat(RevealHeight, height);
                        _block.SetFloat(GhostAlpha, 0f);
                        renderer.SetPropertyBlock(_block, m);
                    }
                }
                // The materials are swapped only once, on the first sinking frame of a standing
                // building; a view that was still a site already wears them.
                view.ShowsSite = true;
                // Le feu d'un camp démoli s'éteint.
                if (view.Flames != null)
                    view.Flames.SetActive(false);
                // Les piles disparaissent avec le bâtiment.
                for (int p = 0; view.Piles != null && p < view.Piles.Length; p++)
                    if (view.Piles[p] != null)
                        view.Piles[p].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns a fresh array each call, with every slot holding the theme's Construction
        /// material.
        /// </summary>
        private Material[] ConstructionMaterials(int count)
        {
            var result = new Material[count];
            for (int m = 0; m < count; m++)
            {
                result[m] = _game.Theme.Construction;
            }
            return result;
        }

        /// <summary>
        /// Builds a root under this view, named by def id and building id, at the footprint centre.
        /// Stock ground and crates are added first. Paths and crops then return with their own
        /// drawing. Otherwise the pack model is chosen by level and age look, and without a pack
        /// entry the fallbacks go by kind.
        /// </summary>
        private GameObject Create(Building building)
        {
            GameObject root = new GameObject($"{building.Def.Id} #{building.Id}");
            root.transform.SetParent(transform, false);
            root.transform.position = WorldSpace.FootprintCenter(building);
            VillageTheme theme = _game.Theme;
            Transform t = root.transform;
            float sizeX = building.Width;
            float sizeZ = building.Height;
            Vector3 modelOffset = Vector3.zero;
            // Stock yards draw the model only over the wall footprint. `modelOffset` is that part's
            // offset from the whole footprint's centre.
            if (building.StockCellCount > 0)
            {
                // A stock yard: the model stands on the part of the footprint the walls take.
                GridPos wallOrigin = default;
                int width = 0, height = 0;
                building.GetModelFootprint(out wallOrigin, out width, out height);
                // Shifts the model from the whole footprint's centre to the wall part's centre.
                // For example, walls at origin (10, 4) spanning 2x1 are centred on (11, 4.5)
                // before the footprint centre is subtracted.
                modelOffset = new Vector3(wallOrigin.X + width * 0.5f, 0f, wallOrigin.Y + height * 0.5f)
                    - WorldSpace.FlatFootprintCenter(building);
                sizeX = width;
                sizeZ = height;
                CreateStockGround(building, t);
            }
            float modelFill = 1f;
            if (HasCrates(building.Def))
            {
                // Crates stand around the entry: the model shrinks and steps back behind them.
                modelOffset = -EntryFacing(building) * CrateModelBack;
                modelFill = CrateModelFill;
                CreateCrates(building, t);
            }

            // Paths and crops return here, so the model offset and fill set above do not affect
            // them; only any yard or crates drawn above stay under them.
            if (building.Def.PathKind != PathKind.None)
            {
                CreatePathSite(building, t);
                return root;
            }

            if (building.Def.Crop != null)
            {
                CreateField(building, t);
                return root;
            }

            BuildingModels.Entry entry = theme.Buildings != null
                ? theme.Buildings.Find(building.Def.Id) : null;
            // A higher level uses its own model when the pack has one; the warehouse counts
            // its levels from one further up.
            int modelLevel = building.Def.Id == "warehouse"
                ? building.Level - 1
                : building.Level;
            if (entry != null && modelLevel > 1)
            {
                // Falls back to the base entry when the pack has no model for that level.
                entry = theme.Buildings.Find(building.Def.Id + "@" + modelLevel)
                    ?? entry;
            }
            // The modern look, for this level or for the whole line, when the pack has it.
            if (entry != null && building.AgeLook >= 2)
            {
                // The modern look is tried first for the exact Level, not the warehouse-adjusted
                // one, then for the whole line, then falls back to the entry already chosen.
                entry = theme.Buildings.Find(building.Def.Id + "@modern@" + building.Level)
                    ?? theme.Buildings.Find(building.Def.Id + "@modern")
                    ?? entry;
            }
            if (entry != null)
            {
                // Upgradable defs that grow, and span more than one tile, get one model per tile
                // instead of one stretched model.
                if (building.Def.GrowsWhenUpgraded && building.Def.IsUpgradable
                    && building.Width * building.Height > 1)
                {
                    CreateDepotModels(building, entry, t);
                }
                else if (building.Def.Campfire != null && theme.Buildings.CampfireFlames != null)
                {
                    CreateCampfire(building, entry, theme.Buildings.CampfireFlames, t);
                }
                else
                {
                    // The sizes are whole numbers here, from Width and Height or from the wall
                    // footprint, so the int casts lose nothing.
                    CreateModel(building, entry, t, modelOffset, (int)sizeX, (int)sizeZ, modelFill);
                }
            }
            else if (building.Def.Id == "gift_crate")
            {
                // A gold box and lid, a red ribbon both ways round it and a bow on top.
                Material gold = GiftMaterial(true);
                Material ribbon = GiftMaterial(false);
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, gold,
                    new Vector3(0f, 0.22f, 0f), new Vector3(0.66f, 0.44f, 0.66f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, gold,
                    new Vector3(0f, 0.47f, 0f), new Vector3(0.72f, 0.07f, 0.72f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, ribbon,
                    new Vector3(0f, 0.25f, 0f), new Vector3(0.12f, 0.52f, 0.74f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, ribbon,
                    new Vector3(0f, 0.25f, 0f), new Vector3(0.74f, 0.52f, 0.12f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Sphere, ribbon,
                    new Vector3(-0.1f, 0.56f, 0f), new Vector3(0.2f, 0.12f, 0.14f), Quaternion.Euler(0f, 0f, 25f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Sphere, ribbon,
                    new Vector3(0.1f, 0.56f, 0f), new Vector3(0.2f, 0.12f, 0.14f), Quaternion.Euler(0f, 0f, -25f));
                // A small sphere on one corner of the lid, coloured by what the crate holds.
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Sphere, CrateContentMaterial(building),
                    new Vector3(0.18f, 0.55f, 0.18f), new Vector3(0.28f, 0.14f, 0.28f));
            }
            else if (building.Def.IsStarterCrate)
            {
                // A trunk: a box, a lid and what it holds.
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.TreeTrunk,
                    new Vector3(0f, 0.22f, 0f), new Vector3(0.7f, 0.44f, 0.7f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.Roof,
                    new Vector3(0f, 0.46f, 0f), new Vector3(0.76f, 0.05f, 0.76f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Sphere, CrateContentMaterial(building),
                    new Vector3(0f, 0.52f, 0f), new Vector3(0.5f, 0.22f, 0.5f));
            }
            else if (building.Def.IsUnique)
            {
                // The unique building's place disc, trunk and heart. Only this branch sets
                // LifeTreeHeart.
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cylinder, theme.Center,
                    new Vector3(0f, 0.04f, 0f), new Vector3(sizeX * 0.95f, 0.04f, sizeZ * 0.95f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cylinder, theme.TreeTrunk,
                    new Vector3(0f, 0.8f, 0f), new Vector3(0.35f, 0.8f, 0.35f));
                LifeTreeHeart = CreateHeartFoliage(t, LifeTreeMaterial(theme.LifeTree));
                // The showcase shows the tree without the village's name around it.
                if (!_game.IsShowcase)
                    CreateNameRing(t, sizeX * 0.95f);
            }
            else if (building.Def.Herd != null)
            {
                CreatePen(building, t);
            }
            else if (building.Def.Id == "well")
            {
                CreateWell(t);
            }
            else if (SimpleBuildingModels.Has(building.Def.Id))
            {
                // The primitives go under their own child, set at the model offset and turned to
                // face the entry, so SimpleBuildingModels can build in entry-relative space.
                Transform primitives = new GameObject("Formes").transform;
                primitives.SetParent(t, false);
                primitives.localPosition = modelOffset;
                primitives.localRotation = Quaternion.LookRotation(EntryFacing(building, modelOffset));
                // FieldMaterial is passed in as the colour-to-material factory, so these
                // primitives share the same cached materials.
                SimpleBuildingModels.Build(building.Def.Id, primitives, theme, FieldMaterial, sizeX, sizeZ);
            }
            else if (building.Def.HousingCapacity > 0)
            {
                // A small timber house: walls, a wider ridge, and a second storey block on it.
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.House,
                    new Vector3(0f, 0.3f, 0f), new Vector3(sizeX * 0.8f, 0.6f, sizeZ * 0.8f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.Roof,
                    new Vector3(0f, 0.72f, 0f), new Vector3(sizeX * 0.9f, 0.25f, sizeZ * 0.9f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.Roof,
                    new Vector3(0f, 0.92f, 0f), new Vector3(sizeX * 0.55f, 0.2f, sizeZ * 0.55f));
            }
            else
            {
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.Workplace,
                    modelOffset + new Vector3(0f, 0.25f, 0f), new Vector3(sizeX * 0.8f, 0.5f, sizeZ * 0.8f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Cube, theme.Roof,
                    modelOffset + new Vector3(0f, 0.6f, 0f), new Vector3(sizeX * 0.88f, 0.2f, sizeZ * 0.88f));
                PrimitiveMeshes.Spawn(root.transform, PrimitiveType.Sphere, SignMaterial(building.Def.Id),
                    modelOffset + new Vector3(0f, 1.0f, 0f), new Vector3(0.4f, 0.4f, 0.4f));
            }
            return root;
        }

        // One untextured material per colour, shared by everything drawn in it.
        private Material FieldMaterial(Color color)
        {
            // Packs RGB into 24 bits and ignores alpha. For example, Soil (0.47, 0.33, 0.2) rounds
            // to 120, 84 and 51, giving key 0x785433. Two colours that round to the same bytes
            // share one material.
            int key = Mathf.RoundToInt(color.r * 255f) << 16 | Mathf.RoundToInt(color.g * 255f) << 8
                | Mathf.RoundToInt(color.b * 255f);
            if (!_fieldMaterials.TryGetValue(key, out Material material))
            {
                // A copy of Workplace with its base texture cleared, so only the flat colour
                // shows.
                material = new Material(_game.Theme.Workplace) { name = $"Champ {key:X6}" };
                if (material.HasProperty("_BaseMap"))
                    material.SetTexture("_BaseMap", null);
                material.SetColor(BaseColor, color);
                _fieldMaterials.Add(key, material);
            }
            return material;
        }

        private void CreatePen(Building pen, Transform root)
        {
            VillageTheme theme = _game.Theme;
            // The corners are scaled by 0.5 below, so these are the full width and depth.
            float sizeX = pen.Width;
            float sizeZ = pen.Height;
            Vector3 post = new Vector3(0.08f, 0.2f, 0.08f);
            Vector3[] corners =
            {
                new Vector3(-sizeX, 0f, -sizeZ), new Vector3(sizeX, 0f, -sizeZ),
                new Vector3(sizeX, 0f, sizeZ), new Vector3(-sizeX, 0f, sizeZ)
            };
            int joins = NeighbourPens(pen);
            for (int side = 0; side < 4; side++)
            {
                // A joined side gets no fence, so pens of the same farm read as one enclosure.
                if ((joins & (1 << side)) != 0)
                {
                    continue;
                }
                Vector3 from = corners[side] * 0.5f;
                Vector3 to = corners[(side + 1) % 4] * 0.5f;
                Vector3 along = to - from;
                // Posts are spaced about 1.5 per unit along the side, with at least one. For
                // example, a side 2 long gets 3 posts at 0, 1/3 and 2/3 of the way. The post at
                // the far corner comes from the next side.
                int count = Mathf.Max(1, Mathf.RoundToInt(along.magnitude * 1.5f));
                for (int i = 0; i < count; i++)
                {
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cylinder, theme.TreeTrunk,
                        from + along * (i / (float)count) + Vector3.up * 0.2f, post);
                }
                // Two rails, at heights 0.18 and 0.32, run the full length of the side, turned to
                // lie along it.
                Quaternion facing = Quaternion.LookRotation(along.normalized); PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.TreeTrunk,
                    (from + to) * 0.5f + Vector3.up * 0.18f, new Vector3(0.04f, 0.04f, along.magnitude), facing);
                PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.TreeTrunk,
                    (from + to) * 0.5f + Vector3.up * 0.32f, new Vector3(0.04f, 0.04f, along.magnitude), facing);
            }
            // The herd: up to MaxAnimalsShown beasts of the kept product, each wandering the pen
            // on its own course.
            BuildingModels models = theme.Buildings;
            // Sites show no beasts. A missing herd template also leaves none, and then no
            // PenAnimal entries are made.
            int shown = pen.IsUnderConstruction ? 0 : Mathf.Min(pen.Animals, MaxAnimalsShown);
            GameObject template = models != null && shown > 0 ? models.HerdModel(
                pen.Def.Herd.Products[HerdProduct(pen)].ResourceId) : null;
            if (template == null)
            {
                return;
            }
            for (int a = 0; a < shown; a++)
            {
                // Two rows of two, staggered across the pen.
                float x = shown == 1 ? 0f
                    : (a % 2 - 0.5f) * pen.Width * 0.45f + (a / 2 == 1 ? pen.Width * 0.12f : -pen.Width * 0.12f);
                float z = shown == 1 ? 0f : (a / 2 - 0.5f) * pen.Height * 0.45f;
                // Derived from the slot and the pen id alone, so a rebuilt pen starts its beasts
                // facing the same way.
                float heading = 40f + a * 97f + pen.Id * 31f;
                // Pivoté sur le centre de sa trajectoire, qui est aussi son point de départ :
                // il tourne sur place en prenant cap sur son but au lieu de glisser dessus.
                GameObject wanderer = new GameObject("Bête");
                Transform pivot = wanderer.transform;
                pivot.SetParent(root, false);
                pivot.localPosition = new Vector3(x, 0f, z);
                pivot.localRotation = Quaternion.Euler(0f, heading, 0f);
                GameObject animal = Instantiate(template, pivot);
                // Sized to 0.75 of a tile, turned like the pivot, and set with its base on the
                // pivot.
                Place(animal.transform, pivot.rotation, new Vector2(0.75f, 0.75f), pivot.position);
                _penAnimals.Add(new PenAnimal
                {
                    Pivot = pivot,
                    Position = new Vector2(x, z),
                    Target = new Vector2(x, z),
                    Heading = heading,
                    WaitUntil = _penClock + 1f + 4f * Noise.Hash01(pen.Id, a, 71u),
                    HalfWidth = pen.Width * 0.32f,
                    HalfDepth = pen.Height * 0.32f,
                    Seed = pen.Id * 8 + a
                });
            }
        }

        private void MovePenAnimals()
        {
            // With speed at zero or the game paused, the clock and every beast stand still.
            if (_game.Speed <= 0f || _game.IsPaused)
            {
                return;
            }
            float dt = Time.deltaTime;
            _penClock += dt;
            float now = _penClock;
            for (int i = _penAnimals.Count - 1; i >= 0; i--)
            {
                PenAnimal animal = _penAnimals[i];
                if (animal.Pivot == null)
                {
                    _penAnimals.RemoveAt(i);
                    continue;
                }
                if (now < animal.WaitUntil)
                {
                    continue;
                }
                Vector2 toward = animal.Target - animal.Position;
                // On arrival the beast advances its Step, waits 2 to 7 seconds, and gets a new
                // target from three hashes of Seed and Step. It is set down flat, ending any hop.
                if (toward.magnitude < 0.02f)
                {
                    animal.Step++;
                    animal.WaitUntil = now + 2f + 5f * Noise.Hash01(animal.Seed, animal.Step, 73u);
                    animal.Target = new Vector2((Noise.Hash01(animal.Seed, animal.Step, 79u) * 2f - 1f) * animal.HalfWidth,
                        (Noise.Hash01(animal.Seed, animal.Step, 83u) * 2f - 1f) * animal.HalfDepth);
                    animal.Pivot.localPosition = new Vector3(animal.Position.x, 0f, animal.Position.y);
                    continue;
                }
                Vector2 direction = toward / toward.magnitude;
                // Atan2 of (x, y) gives a yaw where 0° faces local +Z, which matches the Euler Y
                // rotation applied to the pivot.
                float wanted = Mathf.Atan2(direction.x, direction.y) * Mathf.Rad2Deg;
                // The beast turns at 180° per second and walks only once within 30° of the wanted
                // heading, so it turns on the spot before setting off.
                animal.Heading = Mathf.MoveTowardsAngle(animal.Heading, wanted, 180f * dt);
                if (Mathf.Abs(Mathf.DeltaAngle(animal.Heading, wanted)) < 30f)
                {
                    // Min keeps the last step from overshooting the target.
                    animal.Position += direction * Mathf.Min(toward.magnitude, PenAnimalSpeed * dt);
                }
                // The hop height runs from 0 to 0.025 with a per-beast phase. It also applies
                // while the beast turns in place.
                float hop = Mathf.Abs(Mathf.Sin(now * 9f + animal.Seed)) * 0.025f;
                animal.Pivot.localPosition = new Vector3(animal.Position.x, hop, animal.Position.y);
                animal.Pivot.localRotation = Quaternion.Euler(0f, animal.Heading, 0f);
            }
        }

        /// <summary>
        /// Does nothing until a name ring exists and there is a main camera.
        /// </summary>
        private void TurnNameRing()
        {
            Camera camera = Camera.main;
            if (_nameRing == null || camera == null)
                return;
            // The parent's spin cancels out, so its inverse rotation carries the direction from
            // the centre to the camera into the ring's own space.
            Transform parent = _nameRing.parent;
            Vector3 toCamera = parent.InverseTransformDirection(
                camera.transform.position - parent.position);
            // Only yaw is kept, so the ring stays flat on the ground.
            toCamera.y = 0f;
            // With the camera straight above the centre there is no horizontal direction, so the
            // previous rotation is kept.
            if (toCamera.sqrMagnitude < 0.0001f)
                return;
            float yaw = Mathf.Atan2(toCamera.x, toCamera.z) * Mathf.Rad2Deg;
            _nameRing.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // The village's name, written flat on the ground around the Arbre de vie's Place, one
        // letter per slot in the title font.
        private void CreateNameRing(Transform center, float discDiameter)
        {
            // Does nothing for a village with no name or when the title font is missing.
            string name = _game.Village.Name;
            Font font = MenuStyles.TitleFont;
            if (string.IsNullOrEmpty(name) || font == null)
                return;
            // Makes the dynamic font hold these glyphs at size 64, so GetCharacterInfo below can
            // report their advances.
            font.RequestCharactersInTexture(name, 64);
            Material material = new Material(font.material) { name = "Nom du village" };
            // Makes the text depth-tested like world geometry, so the ground and buildings can
            // hide it.
            material.SetFloat("unity_GUIZTestMode", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
            float radius = discDiameter * 0.5f - 0.05f;
            // The radius the letters' widths are measured against, a little inside the rim.
            float arc = radius - 0.112f;
            float[] letterWidths = new float[name.Length];
            float width = 0f;
            for (int i = 0; i < name.Length; i++)
            {
                // A glyph's advance in font units times 0.005 gives its world width. Glyphs the
                // font cannot report count as 0.16.
                letterWidths[i] = font.GetCharacterInfo(name[i], out CharacterInfo info, 64)
                    ? info.advance * 0.005f : 0.16f;
                width += letterWidths[i];
            }
            // A name longer than three quarters of the ring shrinks to fit.
            float sweep = Mathf.Min(width / arc, Mathf.PI * 1.5f);
            float letterScale = sweep / Mathf.Max(0.001f, width / arc);

            Transform ring = new GameObject("Nom du village").transform;
            ring.SetParent(center, false);
            _nameRing = ring;
            // The name centred on the ring's front, each letter in its own slot.
            float angle = sweep * 0.5f;
            for (int i = 0; i < name.Length; i++)
            {
                float letterAngle = letterWidths[i] / arc * letterScale;   // this letter's share of the ring
                float placed = angle - letterAngle * 0.5f;      // centre of this letter's slot
                angle -= letterAngle;                            // step to the next slot

                if (char.IsWhiteSpace(name[i]))
                    continue;
                GameObject part = new GameObject(name[i].ToString());
                TextMesh letter = part.AddComponent<TextMesh>();
                letter.transform.SetParent(ring, false);
                // Angle 0 is local +Z in ring space.
                Vector3 outward = new Vector3(Mathf.Sin(placed), 0f, Mathf.Cos(placed));
                letter.transform.localPosition = outward * radius + Vector3.up * 0.09f;
                // Turned to its slot, then laid flat.
                letter.transform.localRotation = Quaternion.Euler(0f, placed * Mathf.Rad2Deg + 180f, 0f)
                    * Quaternion.Euler(90f, 0f, 0f);
                letter.anchor = TextAnchor.LowerCenter;
                letter.alignment = TextAlignment.Center;
                letter.fontSize = 64;
                // Shrinks with letterScale, so a capped name's letters fit their narrower slots.
                letter.characterSize = 0.05f * letterScale;
                letter.color = new Color(0.16f, 0.1f, 0.05f);
                letter.font = font;
                letter.text = name[i].ToString();
                letter.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        // The axis the entry lies along, seen from the model's centre.
        private static Vector3 EntryFacing(Building building)
        {
            return EntryFacing(building, Vector3.zero);
        }

        /// <summary>
        /// Snaps the vector from the model's centre to the entry tile onto its dominant axis, and a
        /// tie goes to Z. For example, an outward vector of (2, 0, -0.5) gives (1, 0, 0).
        /// </summary>
        private static Vector3 EntryFacing(Building building, Vector3 modelOffset)
        {
            Vector3 outward = WorldSpace.FlatTileCenter(building.EntryTile) - WorldSpace.FlatFootprintCenter(building) - modelOffset;
            if (Mathf.Abs(outward.x) > Mathf.Abs(outward.z))
            {
                return new Vector3(outward.x < 0f ? -1f : 1f, 0f, 0f);
            }
            return new Vector3(0f, 0f, outward.z < 0f ? -1f : 1f);
        }

        // The yard under each stock cell, a bed where goods are kept, and a plank parting a
        // cell shared by two piles.
        private void CreateStockGround(Building building, Transform root)
        {
            // Lays a yard slab under every stock cell. A raised bed is added where goods can be
            // kept, and a plank where two piles share a cell.
            Vector3 center = WorldSpace.FlatFootprintCenter(building);
            Quaternion facing = Quaternion.LookRotation(EntryFacing(building));
            for (int cell = 0; cell < building.StockCellCount; cell++)
            {
                Vector3 at = WorldSpace.FlatTileCenter(building.StockCell(cell)) - center;
                PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, FieldMaterial(YardColor),
                    at + new Vector3(0f, 0.01f, 0f), new Vector3(0.98f, 0.02f, 0.98f));
                // The bed appears for typed storage, or where the def gives the cell a fixed
                // resource at index 0.
                if (building.Def.IsTypedStorage || building.Def.StockResourceIndex(cell, 0) >= 0)
                {
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, FieldMaterial(StockGroundColor),
                        at + new Vector3(0f, 0.035f, 0f), new Vector3(0.84f, 0.04f, 0.84f));
                }
                if (building.IsSplitStockCell(cell))
                {
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, _game.Theme.TreeTrunk,
                        at + new Vector3(0f, 0.07f, 0f), new Vector3(0.05f, 0.04f, 1.12f),
                        facing * Quaternion.Euler(0f, 45f, 0f));
                }
            }
        }

        // Rebuilds a cell's pile only when its goods or its size step change.
        private void UpdatePiles(View view, Building building)
        {
            int cells = building.StockCellCount;
            if (HasCrates(building.Def))
            {
                UpdateCrates(view, building);
                return;
            }
            if (cells == 0)
            {
                return;
            }
            if (view.Piles == null)
            {
                view.Piles = new Transform[2 * cells];
                view.PileItems = new int[2 * cells];
                view.PileResources = new ResourceDef[2 * cells];
            }
            Vector3 center = WorldSpace.FlatFootprintCenter(building);
            for (int cell = 0; cell < cells; cell++)
            {
                bool split = building.IsSplitStockCell(cell);
                for (int part = 0; part < (split ? 2 : 1); part++)
                {
                    int slot = 2 * cell + part;
                    ResourceDef resource = building.IsUnderConstruction ? null : building.StockCellResource(cell, part);
                    // ItemsFor turns the amount against the cell's capacity into an item count. A
                    // site shows no goods.
                    int items = resource == null ? 0
                        : StockPileModels.ItemsFor(building.StockCellAmount(cell, part), building.StockCellCapacity(cell, part));
                    // The pile is skipped while both the item count and the very same ResourceDef
                    // object are unchanged, so a pile is rebuilt only on a real change.
                    if (items == view.PileItems[slot] && ReferenceEquals(resource, view.PileResources[slot]))
                    {
                        continue;
                    }
                    view.PileItems[slot] = items;
                    view.PileResources[slot] = resource;
                    if (view.Piles[slot] != null)
                    {
                        Destroy(view.Piles[slot].gameObject);
                    }
                    view.Piles[slot] = null;
                    // An empty slot keeps no pile object at all.
                    if (items == 0)
                    {
                        continue;
                    }
                    Transform pile = new GameObject("Tas " + resource.Id).transform;
                    pile.SetParent(view.Root.transform, false);
                    Quaternion facing = Quaternion.LookRotation(EntryFacing(building));
                    // Raised 0.055, the top of the yard's bed, so the pile sits on it.
                    Vector3 at = WorldSpace.FlatTileCenter(building.StockCell(cell)) - center + new Vector3(0f, 0.055f, 0f);
                    if (split)
                    {
                        at += facing * SplitPileOffsets[part];
                        pile.localScale = Vector3.one * SplitPileScale;
                    }
                    pile.localPosition = at;
                    pile.localRotation = facing;
                    StockPileModels.Build(pile, resource.Id, items, _game.Theme, FieldMaterial);
                    view.Piles[slot] = pile;
                }
            }
        }

        /// <summary>
        /// True only for typed storage with no stock cells that is not a market. Create and
        /// CreatePreview use it to shrink the model.
        /// </summary>
        private static bool HasCrates(BuildingDef def)
        {
            return def.IsTypedStorage && def.StockCellCount == 0 && !def.IsMarket;
        }

        /// <summary>
        /// side is the cross product of up with the inward facing. For example, when facing +Z the
        /// side is -X, so slot 0's spot (-0.78, -0.45) lands at (0.78, 0, -0.45).
        /// </summary>
        private static Vector3 CrateCenter(Building building, int slot)
        {
            Vector3 facing = EntryFacing(building);
            Vector3 side = Vector3.Cross(Vector3.up, -facing);
            Vector2 spot = CrateSpots[slot % CrateSpots.Length];
            return side * spot.x + facing * spot.y;
        }

        // An open wooden crate for each type the storage can keep: a floor and four walls.
        private void CreateCrates(Building building, Transform root)
        {
            Material wood = _game.Theme.TreeTrunk;
            Quaternion facing = Quaternion.LookRotation(EntryFacing(building));
            // One crate for each type slot of the def.
            int count = building.Def.MaxTypeSlots;
            float half = CrateSize * 0.5f;
            for (int slot = 0; slot < count; slot++)
            {
                Vector3 at = CrateCenter(building, slot);
                PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, wood,
                    at + new Vector3(0f, 0.015f, 0f), new Vector3(CrateSize, 0.03f, CrateSize), facing);
                for (int wall = 0; wall < 4; wall++)
                {
                    Quaternion side = facing * Quaternion.Euler(0f, wall * 90f, 0f);
                    // Inset by half the wall's 0.035 thickness, so each wall sits just inside the
                    // crate's footprint.
                    PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, wood,
                        at + side * new Vector3(0f, CrateWall * 0.5f, half - 0.0175f),
                        new Vector3(CrateSize, CrateWall, 0.035f), side);
                }
            }
        }

        // The goods in each crate, rebuilt only when their kind or size step change.
        private void UpdateCrates(View view, Building building)
        {
            // Arrays are sized on the first call from MaxTypeSlots, the same count CreateCrates
            // drew.
            int slots = building.Def.MaxTypeSlots;
            if (view.Piles == null)
            {
                view.Piles = new Transform[slots];
                view.PileItems = new int[slots];
                view.PileResources = new ResourceDef[slots];
            }
            Storage storage = building.AnyStorage;
            Quaternion facing = Quaternion.LookRotation(EntryFacing(building));
            for (int slot = 0; slot < slots; slot++)
            {
                // Slots beyond what the storage currently has, sites and buildings without storage
                // all show empty crates.
                ResourceDef resource = building.IsUnderConstruction || storage == null || slot >= storage.TypeSlotCount
                    ? null : storage.TypeAt(slot);
                // The fill is measured against the per-type capacity. For example, a half-full
                // type gives ItemsFor the amount and that capacity.
                int items = resource == null ? 0 : StockPileModels.ItemsFor(storage.Get(resource), storage.CapacityPerType);
                if (items == view.PileItems[slot] && ReferenceEquals(resource, view.PileResources[slot]))
                {
                    continue;
                }
                view.PileItems[slot] = items;
                view.PileResources[slot] = resource;
                if (view.Piles[slot] != null)
                {
                    Destroy(view.Piles[slot].gameObject);
                }
                view.Piles[slot] = null;
                if (items == 0)
                {
                    continue;
                }
                Transform pile = new GameObject("Caisse " + resource.Id).transform;
                pile.SetParent(view.Root.transform, false);
                // 0.03 up puts the goods on top of the crate's floor board.
                pile.localPosition = CrateCenter(building, slot) + new Vector3(0f, 0.03f, 0f);
                pile.localRotation = facing;
                pile.localScale = Vector3.one * CratePileScale;
                StockPileModels.Build(pile, resource.Id, items, _game.Theme, FieldMaterial);
                view.Piles[slot] = pile;
            }
        }

        // A stone well: its rim, the water, two posts with a winch and a little roof.
        private void CreateWell(Transform root)
        {
            VillageTheme theme = _game.Theme;
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cylinder, theme.Stone,
                new Vector3(0f, 0.18f, 0f), new Vector3(0.62f, 0.18f, 0.62f));
            // The water disc sits at 0.365, just above the rim's top at 0.36, since a cylinder
            // primitive is two units tall before scaling.
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cylinder, theme.Water,
                new Vector3(0f, 0.365f, 0f), new Vector3(0.48f, 0.01f, 0.48f));
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.TreeTrunk,
                new Vector3(-0.3f, 0.5f, 0f), new Vector3(0.06f, 0.65f, 0.06f));
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.TreeTrunk,
                new Vector3(0.3f, 0.5f, 0f), new Vector3(0.06f, 0.65f, 0.06f));
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cylinder, theme.TreeTrunk,
                new Vector3(0f, 0.7f, 0f), new Vector3(0.05f, 0.3f, 0.05f), Quaternion.Euler(0f, 0f, 90f));
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.Roof,
                new Vector3(-0.17f, 0.9f, 0f), new Vector3(0.4f, 0.04f, 0.7f), Quaternion.Euler(0f, 0f, 35f));
            PrimitiveMeshes.Spawn(root, PrimitiveType.Cube, theme.Roof,
                new Vector3(0.17f, 0.9f, 0f), new Vector3(0.4f, 0.04f, 0.7f), Quaternion.Euler(0f, 0f, -35f));
        }

        /// <summary>
        /// The model and flames go under one "Feu de camp" child, which is then placed as a whole,
        /// so both share one scale. The flames are renamed so FindFlames can find them.
        /// </summary>
        static void CreateCampfire(Building building, BuildingModels.Entry entry,
            GameObject flamesModel, Transform root)
        {
            Transform campfire = new GameObject("Feu de camp").transform;
            campfire.SetParent(root, false);
            Instantiate(entry.Model, campfire);
            Transform flames = Instantiate(flamesModel, campfire).transform;
            flames.name = FlamesName;
            flames.localScale = Vector3.Scale(flames.localScale, new Vector3(0.8f, 0.7f, 0.8f));
            Vector2 footprint = new Vector2(building.Width, building.Height) * ModelFill;
            Place(campfire, Quaternion.identity, footprint, root.position, entry.Scale);

            Light glow = new GameObject("Lueur").AddComponent<Light>();
            // The light is parented to the flames, so hiding the flames also removes the glow.
            glow.transform.SetParent(flames, false);
            // Set in world space after parenting, so the glow sits just above the fire floor.
            glow.transform.position = root.position + Vector3.up * 0.4f;
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.62f, 0.25f);
            glow.range = 3.5f;
            glow.intensity = 1.6f;
            glow.shadows = LightShadows.None;
        }

        /// <summary>
        /// Looks only for the exact child path that CreateCampfire builds.
        /// </summary>
        private static Transform FindFlames(Transform root)
        {
            Transform campfire = root.Find("Feu de camp");
            return campfire != null ? campfire.Find(FlamesName) : null;
        }

        /// <summary>
        /// Places one model on each tile, all turned to the entry's dominant axis plus the entry's
        /// extra rotation, each filling ModelFill of its tile.
        /// </summary>
        private static void CreateDepotModels(Building building, BuildingModels.Entry entry, Transform root)
        {
            Vector3 outward = WorldSpace.FlatTileCenter(building.EntryTile) - WorldSpace.FlatFootprintCenter(building);
            outward.y = 0f;
            Quaternion sideDirection = Quaternion.LookRotation(
                Mathf.Abs(outward.x) > Mathf.Abs(outward.z)
                    ? new Vector3(outward.x < 0f ? -1f : 1f, 0f, 0f)
                    : new Vector3(0f, 0f, outward.z < 0f ? -1f : 1f));
            Quaternion rotation = sideDirection * Quaternion.Euler(0f, entry.ExtraRotation, 0f);

            // One model per tile, all facing the entry.
            Vector2 footprint = new Vector2(ModelFill, ModelFill);
            for (int x = 0; x < building.Width; x++)
            {
                for (int z = 0; z < building.Height; z++)
                {
                    GridPos tile = new GridPos(building.Origin.X + x, building.Origin.Y + z);
                    Place(Instantiate(entry.Model, root).transform, rotation, footprint,
                        WorldSpace.TileCenter(tile), entry.Scale);
                }
            }
        }

        /// <summary>
        /// Uses the whole footprint with no offset and full fill.
        /// </summary>
        private static void CreateModel(Building building, BuildingModels.Entry entry, Transform root)
        {
            CreateModel(building, entry, root, Vector3.zero, building.Width, building.Height);
        }

        // The model turned towards its entry and scaled to its footprint; a prop, when the
        // pack has one, takes the front corner and the model moves over for it.
        private static void CreateModel(Building building, BuildingModels.Entry entry, Transform root,
            Vector3 offset, int width, int depth, float fill = 1f)
        {
            Vector3 outward = WorldSpace.FlatTileCenter(building.EntryTile) - WorldSpace.FlatFootprintCenter(building) - offset;
            outward.y = 0f;
            Vector3 center = root.position + offset;
            // A square footprint faces the entry's dominant axis. Otherwise the facing is along X
            // when width < depth and along Z when not, with the sign taken from the entry. For
            // example, a 1x2 building faces ±X.
            Vector3 sideDirection = (width == depth ? Mathf.Abs(outward.x) > Mathf.Abs(outward.z) : width < depth)
                ? new Vector3(outward.x < 0f ? -1f : 1f, 0f, 0f)
                : new Vector3(0f, 0f, outward.z < 0f ? -1f : 1f);
            Quaternion rotation = Quaternion.LookRotation(sideDirection) * Quaternion.Euler(0f, entry.ExtraRotation, 0f);
            // For example, a 2x1 building with crate fill 0.56 gets a footprint of (1.03, 0.515).
            Vector2 footprint = new Vector2(width, depth) * (ModelFill * fill);
            if (entry.Prop == null)
            {
                Place(Instantiate(entry.Model, root).transform, rotation, footprint, center, entry.Scale);
                return;
            }

            Vector3 extent = new Vector3(width, 0f, depth) * 0.5f;
            Vector3 across = Vector3.Cross(Vector3.up, sideDirection);
            // The prop sits in the footprint's corner on the entry side and the +across side,
            // inset by half the prop's size. For example, in a 2x2 footprint with PropSize 0.6, it
            // is 0.7 from the centre along each axis.
            Vector3 propCorner = center
                + sideDirection * (Mathf.Abs(Vector3.Dot(sideDirection, extent)) - entry.PropSize * 0.5f)
                + across * (Mathf.Abs(Vector3.Dot(across, extent)) - entry.PropSize * 0.5f);
            Vector3 offsetDirection = (center - propCorner).normalized;
            Vector3 push = offsetDirection * entry.PropSize * 0.35f;

            // The model shrinks to 78% and moves 0.35 of the prop size away from the prop's
            // corner.
            Place(Instantiate(entry.Model, root).transform, rotation,
                footprint * 0.78f, center + push, entry.Scale);
            Place(Instantiate(entry.Prop, root).transform, rotation,
                new Vector2(entry.PropSize, entry.PropSize), propCorner);
        }

        // For the site preview: the building's model, turned to where its entry faces.
        public static GameObject CreatePreview(VillageTheme theme, BuildingDef def, Facing opening)
        {
            BuildingModels.Entry entry = theme.Buildings != null ? theme.Buildings.Find(def.Id) : null;
            if (entry == null || entry.Model == null)
            {
                return null;
            }
            GameObject preview = new GameObject("Fantôme " + def.Id);
            Village.Footprint(def, opening, out int width, out int depth);
            // The outward direction for each opening: North maps to -Z, East to +X, South to +Z
            // and West to -X.
            Vector3 outward = opening == Facing.North ? Vector3.back : opening == Facing.East ? Vector3.right
                : opening == Facing.South ? Vector3.forward : Vector3.left;
            Quaternion rotation = Quaternion.LookRotation(outward) * Quaternion.Euler(0f, entry.ExtraRotation, 0f);
            Vector3 modelOffset = Vector3.zero;
            if (def.StockColumns > 0)
            {
                // The stock columns stand beside the model: it moves over and its footprint
                // loses their width.
                modelOffset = -Vector3.Cross(Vector3.up, -outward) * (def.StockColumns * 0.5f);
                if (width > depth)
                {
                    width -= def.StockColumns;
                }
                else
                {
                    depth -= def.StockColumns;
                }
            }
            else if (def.StockBehind)
            {
                // With stock behind, the model moves half a tile towards the opening and loses one
                // tile along that axis.
                modelOffset = outward * 0.5f;
                if (Mathf.Abs(outward.z) > 0.5f)
                {
                    depth -= 1;
                }
                else
                {
                    width -= 1;
                }
            }
            Vector2 footprint = new Vector2(width, depth) * ModelFill;
            if (HasCrates(def))
            {
                // Crate storages shrink and step back, the same as Create does for a real
                // building.
                footprint *= CrateModelFill;
                modelOffset = -outward * CrateModelBack;
            }
            if (entry.Prop == null)
            {
                Place(Instantiate(entry.Model, preview.transform).transform, rotation, footprint, modelOffset, entry.Scale);
                return preview;
            }

            Vector3 extent = new Vector3(width, 0f, depth) * 0.5f;
            Vector3 across = Vector3.Cross(Vector3.up, outward);
            Vector3 corner = modelOffset
                + outward * (Mathf.Abs(Vector3.Dot(outward, extent)) - entry.PropSize * 0.5f)
                + across * (Mathf.Abs(Vector3.Dot(across, extent)) - entry.PropSize * 0.5f);
            Vector3 push = (modelOffset - corner).normalized * entry.PropSize * 0.35f;
            Place(Instantiate(entry.Model, preview.transform).transform, rotation,
                footprint * 0.78f, modelOffset + push, entry.Scale);
            Place(Instantiate(entry.Prop, preview.transform).transform, rotation,
                new Vector2(entry.PropSize, entry.PropSize), corner);
            return preview;
        }

        /// <summary>
        /// Turns the prefab by rotation on top of its own rotation, scales it evenly, then moves it
        /// so its bounds are centred on center in X and Z with its bottom at center.y.
        /// </summary>
        private static void Place(Transform model, Quaternion rotation, Vector2 size, Vector3 center, float extraScale = 1f)
        {
            model.rotation = rotation * model.localRotation;
            // One scale for both axes, capped to the prefab's own proportions: uneven scaling shears a model's
            // cylinders at odd angles instead of leaving its decoration the width it was authored with.
            Bounds bounds = WorldBounds(model);
            float growX = size.x / Mathf.Max(bounds.size.x, 0.01f);
            float growZ = size.y / Mathf.Max(bounds.size.z, 0.01f);
            // The larger fit, capped at 1.3 times the smaller. For example, bounds of 1x2 against
            // a size of (1.84, 0.92) give growX 1.84 and growZ 0.46, so grow = min(1.84, 0.598) =
            // 0.598.
            float grow = Mathf.Min(Mathf.Max(growX, growZ), Mathf.Min(growX, growZ) * 1.3f);
            // An extraScale of zero or below counts as 1.
            model.localScale *= grow * (extraScale > 0f ? extraScale : 1f);
            bounds = WorldBounds(model);
            model.position += new Vector3(center.x - bounds.center.x, center.y - bounds.min.y, center.z - bounds.center.z);
        }

        /// <summary>
        /// Requires at least one renderer under the model, since the first one seeds the bounds.
        /// </summary>
        private static Bounds WorldBounds(Transform model)
        {
            Renderer[] parts = model.GetComponentsInChildren<Renderer>();
            Bounds bounds = parts[0].bounds;
            for (int i = 1; i < parts.Length; i++)
            {
                bounds.Encapsulate(parts[i].bounds);
            }
            return bounds;
        }

        // Boules assemblées grossièrement en cœur, posées sur la fourche de l'Arbre de vie et
        // retournées vers la caméra à chaque image (FaceCamera) : le cœur reste lisible sous tous les angles.
        private static Transform CreateHeartFoliage(Transform tree, Material material)
        {
            Transform heart = new GameObject("Cœur de l'Arbre de vie").transform;
            heart.SetParent(tree, false);
            heart.gameObject.AddComponent<FaceCamera>();
            // Plusieurs lobes au lieu d'une seule boule aplatie : le cœur se lit comme un cœur en trois dimensions.
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(-0.55f, 3.05f, 0f), new Vector3(1.3f, 1.3f, 0.85f));
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(0.55f, 3.05f, 0f), new Vector3(1.3f, 1.3f, 0.85f));
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(0f, 2.6f, 0f), new Vector3(1.65f, 1.2f, 0.85f));
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(0f, 2.1f, 0f), new Vector3(1.15f, 0.95f, 0.765f));
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(0f, 1.72f, 0f), new Vector3(0.7f, 0.65f, 0.595f));
            PrimitiveMeshes.Spawn(heart, PrimitiveType.Sphere, material, new Vector3(0f, 1.48f, 0f), new Vector3(0.36f, 0.4f, 0.3825f));
            return heart;
        }

        private Material GiftMaterial(bool gold)
        {
            // Both gift materials are made together on the first call and then reused.
            if (_giftGold == null)
            {
                _giftGold = new Material(_game.Theme.Workplace) { name = "Caisse cadeau" };
                _giftGold.SetColor(BaseColor, new Color(0.86f, 0.64f, 0.2f));
                _giftRibbon = new Material(_game.Theme.Workplace) { name = "Ruban de la caisse cadeau" };
                _giftRibbon.SetColor(BaseColor, new Color(0.8f, 0.12f, 0.18f));
            }
            return gold ? _giftGold : _giftRibbon;
        }

        // What an arrived crate is holding, so a glance confirms what it was sent.
        private Material CrateContentMaterial(Building crate)
        {
            // A crate holding food shows berries, one holding stone shows stone, and anything else
            // shows brushwood. A crate with no storage shows the plain Workplace material.
            VillageTheme theme = _game.Theme;
            Storage stock = crate.Storage;
            if (stock == null)
                return theme.Workplace;
            if (stock.TotalFood > 0f)
                return theme.Berries;
            if (stock.Get("stone") > 0f)
                return theme.Stone;
            return theme.Brushwood;
        }

        /// <summary>
        /// Colours the sign ball of the fallback workplace model. Any id not listed gets Workplace.
        /// </summary>
        private Material SignMaterial(string buildingId)
        {
            VillageTheme theme = _game.Theme;
            switch (buildingId)
            {
                case "gatherer_hut": return theme.Berries;
                case "hunting_lodge": return theme.Game;
                case "woodcutter": return theme.TreeLeaves;
                case "stone_gatherer": return theme.Stone;
                case "warehouse": return theme.TreeTrunk;
                case "stonecutter": return theme.Stone;
                default: return theme.Workplace;
            }
        }
    }
}
