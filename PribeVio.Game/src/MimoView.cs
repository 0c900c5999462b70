using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;

using UnityEngine;

namespace PribeVio.Game
{
    // Keeps one walking model per mimo of the village, in sync with the simulation.
    public sealed class MimoView : MonoBehaviour
    {
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        // The Animator's Action parameter and its values (0 idle and 5 dance, as WelcomeView plays them).
        static readonly int ActionId = Animator.StringToHash("Action");
        private const int ActionIdle = 0, ActionWalk = 1, ActionWork = 2, ActionSleep = 3, ActionDance = 5;

        static readonly Color[] HatColors =
        {
            new Color(0.86f, 0.24f, 0.2f), new Color(0.95f, 0.55f, 0.16f), new Color(0.96f, 0.82f, 0.25f),
            new Color(0.36f, 0.7f, 0.27f), new Color(0.2f, 0.66f, 0.64f), new Color(0.26f, 0.46f, 0.86f),
            new Color(0.56f, 0.34f, 0.8f), new Color(0.93f, 0.47f, 0.7f)
        };
        public const int HatColorCount = 8;

        // Height of a grown mimo, hat included; a child is drawn at ChildScale of it.
        private const float MimoHeight = 0.8f;
        private const float ChildScale = 0.65f;
        // A jump longer than this between two ticks (a move into a building, a festival's start) is not walked.
        private const float SnapSquared = 4f;
        private const float RondeDegreesPerSecond = 40f;

        // What DepartureView walks away with: the model and where it stands.
        public class Walker
        {
            public Transform Root;
            public Vector3 Flat;
            public Quaternion Facing;
            public Animator Animator;
            public float Height;
            public bool IsChild;
        }

        private sealed class View : Walker
        {
            public int Id;
            public Transform Model;
            // Kept from the last frame the mimo lived here: a household's departure arrives after it left.
            public Household Household, Parents;
            // The flat spots of the last two ticks; the model crosses between them over a tick.
            public Vector3 From, To;
            public long Tick;
            public int Seen;
        }

        private GameBootstrap _game;
        private MaterialPropertyBlock _block;
        private readonly Dictionary<int, View> _views = new();
        private readonly List<int> _gone = new();
        private int _frame;
        private float _previewUntil;

        public bool IsPreviewing => Time.time < _previewUntil;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _block = new MaterialPropertyBlock();
        }

        public static Color HatColorAt(int index) => HatColors[index];

        // Consecutive ids (a household's children) wear different hats.
        public static int HatColorIndexFor(Mimo mimo) => IndexOf(mimo.Id);

        public static Color HatColorFor(Mimo mimo) => HatColorAt(HatColorIndexFor(mimo));

        public Color HatColorOf(int mimoId) => HatColorAt(IndexOf(mimoId));

        private static int IndexOf(int mimoId) => (mimoId % HatColorCount + HatColorCount) % HatColorCount;

        // The simulation's own rule for MimoDoing.SleepingOutside.
        public static bool IsSleepingOutside(Mimo mimo)
        {
            return mimo.Activity == MimoActivity.Sleeping && !mimo.IsMoving && !mimo.IsAt(mimo.Home);
        }

        public bool TryGetPosition(int mimoId, out Vector3 position)
        {
            bool found = _views.TryGetValue(mimoId, out View view);
            position = found ? view.Root.position : default;
            return found;
        }

        public bool IsShown(int mimoId) => _views.TryGetValue(mimoId, out View view) && view.Root.gameObject.activeSelf;

        public void SetRenderersVisible(bool visible)
        {
            foreach (View view in _views.Values)
                foreach (Renderer r in view.Root.GetComponentsInChildren<Renderer>(true))
                    r.enabled = visible;
        }

        public void PreviewRonde(float seconds)
        {
            _previewUntil = Time.time + seconds;
        }

        public void StopPreview()
        {
            _previewUntil = 0f;
        }

        // The others leaving with this mimo: its household and the household's young children.
        public void CollectHousehold(int mimoId, List<int> into)
        {
            if (!_views.TryGetValue(mimoId, out View subject) || subject.Household == null)
                return;
            foreach (View view in _views.Values)
            {
                if (view != subject && (view.Household == subject.Household
                        || (view.IsChild && view.Parents == subject.Household)))
                    into.Add(view.Id);
            }
        }

        // The model is no longer ours: the caller moves and destroys it.
        public bool TryDetach(int mimoId, out Walker walker)
        {
            walker = Release(mimoId);
            return walker != null;
        }

        // A dead mimo's model, frozen in its last pose and turned to smoke, for the ceremony.
        public bool TryCaptureBust(int mimoId, Material spirit, out Transform bust, out Vector3 flatSource, out float height)
        {
            View view = Release(mimoId);
            bust = null;
            flatSource = default;
            height = 0f;
            if (view == null)
                return false;
            if (view.Animator != null)
                view.Animator.enabled = false;
            foreach (Renderer r in view.Root.GetComponentsInChildren<Renderer>())
            {
                Material[] materials = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = spirit;
                    r.SetPropertyBlock(null, i);
                }
                r.sharedMaterials = materials;
            }
            // A root of scale 1 over the model, so the ceremony can grow it without losing a child's size.
            bust = new GameObject("Buste de " + view.Root.name).transform;
            bust.SetPositionAndRotation(view.Root.position, view.Root.rotation);
            view.Root.SetParent(bust, true);
            flatSource = view.Flat;
            height = view.Height;
            return true;
        }

        private View Release(int mimoId)
        {
            if (!_views.Remove(mimoId, out View view))
                return null;
            // Someone asleep at home comes out, standing.
            view.Root.gameObject.SetActive(true);
            if (view.Animator == null)
            {
                view.Model.localPosition = Vector3.zero;
                view.Model.localRotation = Quaternion.identity;
            }
            return view;
        }

        // The animator's walk at this pace (2 = amble, 0 = frozen); the simple lutins have none.
        public static void Walk(Animator animator, float pace)
        {
            if (animator == null)
                return;
            animator.SetInteger(ActionId, ActionWalk);
            animator.speed = pace * 0.5f;
        }

        // A flat position on a building's footprint is pushed out by its nearest side.
        public static Vector3 KeepOutOfBuildings(Village village, Vector3 flat)
        {
            WorldMap map = village.Map;
            GridPos tile = new GridPos(Mathf.FloorToInt(flat.x), Mathf.FloorToInt(flat.z));
            if (!map.InBounds(tile) || map.IsGroundBuilding(tile)
                || !village.TryGetBuilding(map.GetBuildingId(tile), out Building building))
                return flat;
            const float Margin = 0.05f;
            float west = flat.x - building.Origin.X, east = building.Origin.X + building.Width - flat.x;
            float south = flat.z - building.Origin.Y, north = building.Origin.Y + building.Height - flat.z;
            float least = Mathf.Min(Mathf.Min(west, east), Mathf.Min(south, north));
            if (least == west) flat.x = building.Origin.X - Margin;
            else if (least == east) flat.x = building.Origin.X + building.Width + Margin;
            else if (least == south) flat.z = building.Origin.Y - Margin;
            else flat.z = building.Origin.Y + building.Height + Margin;
            return flat;
        }

        private void Update()
        {
            Village village = _game.Village;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            long tick = village.Clock.Tick;
            bool preview = IsPreviewing;
            bool frozen = !preview && (_game.IsPaused || _game.Speed <= 0f);
            _frame++;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Vector3 target = Target(village, mimo);
                if (!_views.TryGetValue(mimo.Id, out View view))
                {
                    view = CreateView(mimo);
                    view.From = view.To = view.Flat = target;
                    view.Tick = tick;
                    _views.Add(mimo.Id, view);
                }
                view.Seen = _frame;
                view.Household = mimo.Household;
                view.Parents = mimo.ParentHousehold;
                view.IsChild = !mimo.IsAdult;

                if (view.Tick != tick)
                {
                    view.From = (target - view.To).sqrMagnitude > SnapSquared ? target : view.To;
                    view.To = target;
                    view.Tick = tick;
                }
                Vector3 flat = Vector3.Lerp(view.From, view.To, _game.TickFraction);
                int action = mimo.IsMoving ? ActionWalk
                    : mimo.Activity == MimoActivity.Celebrating ? ActionDance
                    : mimo.Activity == MimoActivity.Sleeping ? ActionSleep
                    : mimo.Action == MimoAction.Harvesting || mimo.Action == MimoAction.Constructing ? ActionWork
                    : ActionIdle;
                // Asleep or waiting for food at home, the mimo is inside.
                bool shown = !(mimo.IsAt(mimo.Home) && (mimo.Activity == MimoActivity.Sleeping || mimo.WaitsAtHome));
                if (preview)
                {
                    // The welcome page's round: everyone dances around the Tree.
                    float angle = (360f * i / evtador.Count + Time.time * RondeDegreesPerSecond) * Mathf.Deg2Rad;
                    Vector3 around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    flat = WorldSpace.FlatFootprintCenter(village.Center)
                        + around * village.Settings.RondeRadiusFor(evtador.Count);
                    action = ActionDance;
                    shown = true;
                }
                Place(view, flat, action, shown, frozen);
            }

            // The models of mimos gone from the village that nobody took.
            foreach (View view in _views.Values)
                if (view.Seen != _frame)
                    _gone.Add(view.Id);
            foreach (int id in _gone)
            {
                Destroy(_views[id].Root.gameObject);
                _views.Remove(id);
            }
            _gone.Clear();
        }

        // Where the mimo stands on the flat map: partway along its step, or its turning place in a festival round.
        private static Vector3 Target(Village village, Mimo mimo)
        {
            Festival festival = village.Festival;
            if (mimo.Activity == MimoActivity.Celebrating && mimo.HasArrived
                && festival.TryGetPlace(mimo, out float degrees, out float radius))
            {
                float angle = degrees * Mathf.Deg2Rad;
                return WorldSpace.FlatFootprintCenter(festival.BranchOf(mimo)?.Place ?? village.Center)
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            }
            return Vector3.Lerp(WorldSpace.FlatTileCenter(mimo.Tile), WorldSpace.FlatTileCenter(mimo.NextTile),
                mimo.StepProgress);
        }

        private void Place(View view, Vector3 flat, int action, bool shown, bool frozen)
        {
            // The model turns towards where it goes.
            Vector3 step = flat - view.Flat;
            if (step.sqrMagnitude > 0.000001f)
                view.Facing = Quaternion.Slerp(view.Facing, Quaternion.LookRotation(step), 10f * Time.deltaTime);
            view.Flat = flat;
            float scale = view.IsChild ? ChildScale : 1f;
            Transform root = view.Root;
            root.SetPositionAndRotation(WorldSpace.Bend(flat), WorldSpace.Tilt(flat) * view.Facing);
            root.localScale = Vector3.one * scale;
            view.Height = MimoHeight * scale;
            if (root.gameObject.activeSelf != shown)
                root.gameObject.SetActive(shown);
            if (view.Animator != null)
            {
                view.Animator.SetInteger(ActionId, action);
                view.Animator.speed = frozen ? 0f : 1f;
                return;
            }
            // The lutins hop as they walk and dance, and lie down to sleep.
            float hop = !frozen && (action == ActionWalk || action == ActionDance)
                ? Mathf.Abs(Mathf.Sin(Time.time * 9f + view.Id)) * 0.06f : 0f;
            bool lying = action == ActionSleep;
            view.Model.localPosition = new Vector3(0f, lying ? 0.14f : hop, 0f);
            view.Model.localRotation = lying ? Quaternion.Euler(-80f, 0f, 0f) : Quaternion.identity;
        }

        private View CreateView(Mimo mimo)
        {
            VillageTheme theme = _game.Theme;
            Transform root = new GameObject($"Mimo {mimo.Name} #{mimo.Id}").transform;
            root.SetParent(transform, false);
            var view = new View { Id = mimo.Id, Root = root, Facing = Quaternion.identity };
            _block.Clear();
            _block.SetColor(BaseColor, HatColorFor(mimo));
            if (theme.MimoModel == null)
            {
                // The lutin, as IconFactory draws it, facing +Z.
                view.Model = new GameObject("Lutin").transform;
                view.Model.SetParent(root, false);
                PrimitiveMeshes.Spawn(view.Model, PrimitiveType.Sphere, theme.MimoBody, new Vector3(0f, 0.38f, 0f), new Vector3(0.42f, 0.38f, 0.40f));
                PrimitiveMeshes.Spawn(view.Model, PrimitiveType.Sphere, theme.MimoBody, new Vector3(0.22f, 0.45f, 0f), new Vector3(0.14f, 0.08f, 0.07f), Quaternion.Euler(0f, 0f, 30f));
                PrimitiveMeshes.Spawn(view.Model, PrimitiveType.Sphere, theme.MimoBody, new Vector3(-0.22f, 0.45f, 0f), new Vector3(0.14f, 0.08f, 0.07f), Quaternion.Euler(0f, 0f, -30f));
                PrimitiveMeshes.Spawn(view.Model, PrimitiveType.Capsule, theme.MimoHatFemale, new Vector3(0f, 0.62f, -0.02f), new Vector3(0.20f, 0.18f, 0.20f), Quaternion.Euler(15f, 0f, 0f))
                    .GetComponent<MeshRenderer>().SetPropertyBlock(_block);
                return view;
            }

            view.Model = Instantiate(theme.MimoModel, root, false).transform;
            if (!view.Model.TryGetComponent(out view.Animator))
                view.Animator = view.Model.gameObject.AddComponent<Animator>();
            view.Animator.runtimeAnimatorController = theme.MimoAnimator;
            Renderer[] renderers = view.Model.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in renderers)
            {
                // Only the hat slots take the mimo's colour; the shared materials stay untouched.
                Material[] materials = r.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].name.Contains("Hat"))
                        r.SetPropertyBlock(_block, i);
            }
            // Scaled to MimoHeight and stood with its feet on the root, centred over it.
            Bounds bounds = WorldBounds(renderers);
            view.Model.localScale *= MimoHeight / Mathf.Max(0.001f, bounds.size.y);
            bounds = WorldBounds(renderers);
            view.Model.localPosition -= new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            return view;
        }

        private static Bounds WorldBounds(Renderer[] parts)
        {
            Bounds bounds = parts[0].bounds;
            for (int i = 1; i < parts.Length; i++)
                bounds.Encapsulate(parts[i].bounds);
            return bounds;
        }
    }
}
