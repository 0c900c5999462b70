/*
 * Each frame, this keeps one balloon model per building that qualifies. It destroys balloons whose
 * building has vanished or no longer qualifies, and creates balloons for buildings that newly do.
 * Update picks a display level: 5 for launch pads and for posts with a landing parcel visitor,
 * otherwise the building's level. When an existing balloon first reaches 5, Update starts its
 * unfold timer, then Pose places each part from the latest active trade at that building. Nothing
 * shows until Initialize supplies the game, because Update returns while the village is null.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    // Balloon shown over launch pads and trading posts: a gondola, rigging, a
    // banded envelope, cargo crates and a heater flame. Its pose follows the
    // trade currently at the pad: loading, taking off or landing.
    public sealed class BalloonView : MonoBehaviour
    {
        /// <summary>
        /// RiseMinutes is compared with clock ticks spent in the Away state, while DeploySeconds is
        /// compared with real Time.time.
        /// </summary>
        private const float RiseMinutes = 90f, RiseHeight = 30f, DeploySeconds = 6f;

        /// <summary>
        /// Handles to one balloon's parts, with the display level last applied and the real time
        /// its envelope began to unfold.
        /// </summary>
        private sealed class Balloon
        {
            public Transform Root, Envelope, Basket, Ropes, Crates, Flame;
            public int Level;
            /// <summary>
            /// At -100, a balloon created already at level 5 is fully unfolded from the start: at
            /// Time.time 0, (0 + 100) / 6 clamps to 1.
            /// </summary>
            public float DeployStart = -100f;
        }

        private readonly Dictionary<int, Balloon> _balloons = new Dictionary<int, Balloon>();
        /// <summary>
        /// Scratch list reused each frame, so ids are removed only after enumerating the
        /// dictionary's keys ends.
        /// </summary>
        private readonly List<int> _gone = new List<int>();
        private GameBootstrap _game;
        private Material _envelope, _band, _basket, _rope, _crate, _flame;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
        }

        /// <summary>
        /// A building qualifies only when finished, and then only if it is a launch pad, a trading
        /// post of level 2 or more, or a trading post with a parcel landing at it.
        /// </summary>
        private static bool Shows(Village village, Building building)
        {
            return !building.IsUnderConstruction &&
                   (building.Def.IsLaunchPad || (building.Def.IsTradingPost && building.Level >= 2) ||
                    (building.Def.IsTradingPost && Visitor(village, building) != null));
        }

        /// <summary>
        /// Returns the first inbound parcel trade landing at this building, or null when there is
        /// none.
        /// </summary>
        private static TradeShipment Visitor(Village village, Building building)
        {
            IReadOnlyList<TradeShipment> trades = village.Trades;
            for (int i = 0; i < trades.Count; i++)
                if (trades[i].Kind == TradeKind.ParcelIn && trades[i].PadId == building.Id && trades[i].State == TradeState.Landing)
                    return trades[i];
            return null;
        }

        private void Update()
        {
            Village village = _game?.Village;
            if (village == null) return;
            // Runs before any Build, which hands these material fields to the spawned meshes.
            CreateMaterials();

            _gone.Clear();
            foreach (int id in _balloons.Keys)
            {
                if (!village.TryGetBuilding(id, out Building building) || !Shows(village, building)) _gone.Add(id);
            }
            foreach (int id in _gone)
            {
                Destroy(_balloons[id].Root.gameObject);
                _balloons.Remove(id);
            }

            IReadOnlyList<Building> buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (!Shows(village, building)) continue;

                // For example, a level-3 trading post with no visitor gets basket and ropes but no
                // envelope.
                int level = building.Def.IsLaunchPad || Visitor(village, building) != null
                    ? 5 : building.Level;
                if (!_balloons.TryGetValue(building.Id, out Balloon balloon))
                {
                    balloon = Build();
                    balloon.Level = level;
                    _balloons.Add(building.Id, balloon);
                }
                // The unfold animation starts only on a rise from below 5 to 5.
                if (balloon.Level < 5 && level >= 5)
                    balloon.DeployStart = Time.time;
                balloon.Level = level;
                Pose(village, building, balloon);
            }
        }

        private void Pose(Village village, Building place, Balloon balloon)
        {
            // The last trade at this pad that is loading, taking off or landing.
            TradeShipment trip = null;
            IReadOnlyList<TradeShipment> trades = village.Trades;
            for (int i = 0; i < trades.Count; i++)
                if (trades[i].PadId == place.Id &&
                    (trades[i].State == TradeState.Loading || trades[i].State == TradeState.Away || trades[i].State == TradeState.Landing))
                    trip = trades[i];

            SimulationSettings settings = village.Settings;
            int level = balloon.Level;
            // Ticks spent in the trade's current state; zero when no trip is active.
            float elapsed = trip == null ? 0f : (float)(village.Clock.Tick - trip.StateTick);
            // Levels below 4 hide the envelope (-1) and level 4 shows it folded (0). Level 5
            // unfolds over DeploySeconds, so 3 s after DeployStart gives 0.5.
            float rise = 0f, scale = 1f, deploy = level < 4 ? -1f : level == 4 ? 0f :
                         Mathf.Clamp01((Time.time - balloon.DeployStart) / DeploySeconds);
            // The heater burns while a level-5 envelope is still unfolding.
            bool crates = false, visible = true, flame = level >= 5 && deploy < 1f;

            if (trip != null)
            {
                // An active trip always shows the envelope fully unfolded, whatever the level.
                deploy = 1f;
                switch (trip.State)
                {
                    // Max(1, ...) keeps the ratio finite for a zero loading time. With 60 loading
                    // minutes and nothing picked, crates appear after 48 ticks.
                    case TradeState.Loading:
                        // Cargo shows once something is aboard, or late in the
                        // loading time when nothing has been picked.
                        crates = trip.Carried > 0f ||
                                 (trip.Picked <= 0f && elapsed / Mathf.Max(1f, (float)settings.TradeLoadingMinutes) > 0.8f);
                        flame = true;
                        break;
                    case TradeState.Away:
                        // The climb is quadratic: after 45 ticks up is 0.5, rise 7.5 and scale
                        // 0.575. At 90 ticks the balloon hides.
                        float up = Mathf.Clamp01(elapsed / RiseMinutes);
                        crates = true; flame = true; rise = RiseHeight * up * up;
                        scale = Mathf.Lerp(1f, 0.15f, up); visible = up < 1f;
                        break;
                    case TradeState.Landing:
                        // Descent takes 70% of the landing time, so 100 landing minutes gives 70
                        // ticks. Height falls quadratically from 30 and scale grows from 0.3.
                        // Crates stay while the wanted goods are not all picked.
                        float down = Mathf.Clamp01(elapsed / Mathf.Max(1f, settings.TradeLandingMinutes * 0.7f));
                        crates = trip.Want != null && trip.Picked < trip.WantAmount;
                        rise = RiseHeight * (1f - down) * (1f - down);
                        scale = Mathf.Lerp(0.3f, 1f, down);
                        break;
                }
            }

            balloon.Root.gameObject.SetActive(visible);
            // A hidden balloon keeps its previous pose; nothing below runs.
            if (!visible) return;

            Vector3 gondola = WorldSpace.FootprintCenter(place, 0.15f);
            // Sway applies only when the balloon is lifted. Adding the building id offsets the
            // phase, so neighbouring balloons do not swing in step.
            float sway = rise > 0.1f ? Mathf.Sin(Time.time * 0.8f + place.Id) * 0.4f : 0f;
            balloon.Root.position = gondola + new Vector3(sway, rise, 0f);
            balloon.Root.localScale = Vector3.one * scale;

            // The gondola appears first, the rigging next, and the envelope
            // unfolds once the pad is complete.
            balloon.Basket.gameObject.SetActive(level >= 2);
            balloon.Ropes.gameObject.SetActive(level >= 3);
            balloon.Envelope.gameObject.SetActive(deploy >= 0f);
            if (deploy >= 0f)
            {
                // SmoothStep eases the unfold. The envelope moves from a flat pose, offset and
                // tilted -12 degrees, to upright above the basket, while the ropes stretch from
                // 0.35 to full height.
                float unfold = Mathf.SmoothStep(0f, 1f, deploy);
                balloon.Envelope.localScale = Vector3.Lerp(new Vector3(1.9f, 0.12f, 1.3f), new Vector3(1.5f, 1.8f, 1.5f), unfold);
                balloon.Envelope.localPosition = Vector3.Lerp(new Vector3(1.15f, 0.08f, -0.15f), new Vector3(0f, 2.3f, 0f), unfold);
                balloon.Envelope.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-12f, 0f, unfold));
                balloon.Ropes.localScale = new Vector3(1f, Mathf.Lerp(0.35f, 1f, unfold), 1f);
            }
            balloon.Crates.gameObject.SetActive(crates);
            balloon.Flame.gameObject.SetActive(flame);
            // The flame's scale flickers between 0.11 and 0.21.
            if (flame)
                balloon.Flame.localScale = Vector3.one * (0.16f + 0.05f * Mathf.Sin(Time.time * 18f + place.Id));
        }

        /// <summary>
        /// Builds the parts under this component's transform, each in its own child so Pose can
        /// toggle and scale it separately. The strings are scene object labels.
        /// </summary>
        private Balloon Build()
        {
            Transform root = new GameObject("Montgolfière").transform;
            root.SetParent(transform, false);

            Transform envelope = new GameObject("Voile").transform;
            envelope.SetParent(root, false);
            PrimitiveMeshes.Spawn(envelope, PrimitiveType.Sphere, _envelope, Vector3.zero, Vector3.one);
            // Three bands at heights -0.28, 0 and 0.28; the outer two are narrower (0.90 wide
            // against 1.02).
            for (int b = -1; b <= 1; b++)
                PrimitiveMeshes.Spawn(envelope, PrimitiveType.Sphere, _band,
                                      new Vector3(0f, b * 0.28f, 0f),
                                      new Vector3(1.02f - Mathf.Abs(b) * 0.12f, 0.06f, 1.02f - Mathf.Abs(b) * 0.12f));

            Transform basket = new GameObject("Panier").transform;
            basket.SetParent(root, false);
            PrimitiveMeshes.Spawn(basket, PrimitiveType.Cube, _basket, new Vector3(0f, 0.25f, 0f), new Vector3(0.6f, 0.4f, 0.6f));

            Transform ropes = new GameObject("Cordage").transform;
            ropes.SetParent(root, false);
            // Indices 0 to 3 give ropes at corners (-,-), (+,-), (-,+) and (+,+), each 0.25 from
            // the centre.
            for (int i = 0; i < 4; i++)
            {
                float x = (i % 2 == 0 ? -1f : 1f) * 0.25f;
                float z = (i < 2 ? -1f : 1f) * 0.25f;
                PrimitiveMeshes.Spawn(ropes, PrimitiveType.Cylinder, _rope,
                                      new Vector3(x, 0.95f, z), new Vector3(0.03f, 0.5f, 0.03f));
            }

            Transform crates = new GameObject("Caisses").transform;
            crates.SetParent(root, false);
            PrimitiveMeshes.Spawn(crates, PrimitiveType.Cube, _crate, new Vector3(-0.1f, 0.52f, 0.05f), new Vector3(0.22f, 0.18f, 0.22f));
            PrimitiveMeshes.Spawn(crates, PrimitiveType.Cube, _crate, new Vector3(0.13f, 0.52f, -0.08f), new Vector3(0.18f, 0.16f, 0.18f));

            Transform flame = new GameObject("Flamme").transform;
            flame.SetParent(root, false);
            flame.localPosition = new Vector3(0f, 0.65f, 0f);
            PrimitiveMeshes.Spawn(flame, PrimitiveType.Sphere, _flame, Vector3.zero, new Vector3(1f, 1.6f, 1f));
            return new Balloon { Root = root, Envelope = envelope, Basket = basket, Ropes = ropes, Crates = crates, Flame = flame };
        }

        private void CreateMaterials()
        {
            // All six materials are created together, so _envelope alone marks them as made.
            if (_envelope != null) return;
            _envelope = Colored(new Color(0.86f, 0.32f, 0.26f));
            _band = Colored(new Color(0.98f, 0.8f, 0.3f));
            _basket = Colored(new Color(0.6f, 0.42f, 0.24f));
            _rope = Colored(new Color(0.82f, 0.7f, 0.48f));
            _crate = Colored(new Color(0.72f, 0.54f, 0.32f));
            _flame = Colored(new Color(1f, 0.62f, 0.15f));
        }

        private Material Colored(Color color)
        {
            // Copies the theme's Workplace material and clears _BaseMap, when it exists, so the
            // flat colour shows. The name carries the colour's hex code.
            Material material = new Material(_game.Theme.Workplace) { name = "Montgolfière " + ColorUtility.ToHtmlStringRGB(color) };
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
            material.SetColor("_BaseColor", color);
            return material;
        }
    }
}
