/*
 * Plays a short ceremony for each Mimo that joins the Festival tree, driven by simulation events
 * rather than by direct calls. Initialize subscribes to the game's events, and each JoinedTree
 * event outside a catch-up queues a Spirit: a captured bust when one can be had, plus a smoke
 * heart and a gold heart. Every frame Update derives one progress value from the mourning window's
 * ticks, staggers it by each spirit's Index, and UpdateSpirit poses the bust, the hearts and the
 * gold sparks from that value alone. A spirit that reaches the end is torn down by End. During the
 * first mourning the camera follows the oldest spirit until it is released.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// A Mimo's bust that disappears into smoke and reappears inside the gold
    /// of the Festival tree.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The sequence, at a glance:
    /// </para>
    /// <list type="number">
    /// <item><description>The frozen bust fades in, lifts and grows, then dissolves as it drifts towards the tree.</description></item>
    /// <item><description>A smoke heart appears where her head was and turns gold.</description></item>
    /// <item><description>The heart spirals around the tree and sinks into its heart.</description></item>
    /// <item><description>The tree answers with a pulse.</description></item>
    /// </list>
    /// </remarks>
    public sealed class CeremonyView : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once and reused for every bust; they must match the property
        /// names that the bust's materials read.
        /// </summary>
        private static readonly int OriginId = Shader.PropertyToID("_Origin");
        private static readonly int UpId = Shader.PropertyToID("_Up");
        private static readonly int CutId = Shader.PropertyToID("_Cut");
        private static readonly int TopId = Shader.PropertyToID("_Top");
        private static readonly int DissolveId = Shader.PropertyToID("_Dissolve");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");

        /// <summary>
        /// Phase bounds on a spirit's own progress q from 0 to 1: the bust appears until 0.12,
        /// drifts to the tree until 0.40, and the heart orbits until 0.92, then sinks into the tree
        /// until 1.
        /// </summary>
        private const float AppearEnd = 0.12f;
        private const float DriftEnd = 0.40f;
        private const float OrbitEnd = 0.92f;
        /// <summary>
        /// Each Index starts Stagger later and lasts Span of the mourning progress, so index 2
        /// starts at 0.14, and at progress 1 its q is (1 - 0.14) / 0.8 = 1.075, which is clamped to
        /// 1.
        /// </summary>
        private const float Stagger = 0.07f;
        private const float Span = 0.80f;

        private const float BustLift = 0.35f;
        private const float OrbitStartRadius = 3f;
        private const float OrbitEndRadius = 0.6f;
        private const float OrbitStartHeight = 1.5f;
        private const float OrbitTurns = 1.6f;
        private const float HeartSize = 0.9f;

        /// <summary>
        /// The bust grows from scale 1 to BustGrowth, and PaintBust passes 35% (1 - BustKeep) of
        /// its scaled height as the cut.
        /// </summary>
        private const float BustKeep = 0.65f;
        private const float BustGrowth = 3.5f;
        /// <summary>
        /// The camera sits closer while the bust drifts and pulls back once the heart is orbiting.
        /// </summary>
        private const float CameraDistance = 14f;
        private const float CameraCloseDistance = 12f;

        /// <summary>
        /// Spirits are kept in creation order, so Index rises along the list; expired spark
        /// transforms wait, inactive, in the pool for reuse.
        /// </summary>
        private readonly List<Spirit> _spirits = new List<Spirit>();
        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly Stack<Transform> _sparkPool = new Stack<Transform>();
        private MaterialPropertyBlock _block;
        private GameBootstrap _game;
        private MimoView _evtador;
        private FestivalView _festival;
        /// <summary>
        /// Reset to 0 by every Begin; it grows once the camera has settled on the tree, and at 1
        /// GuideCamera stops steering.
        /// </summary>
        private float _cameraRelease;

        public void Initialize(GameBootstrap game, MimoView evtador, FestivalView festival)
        {
            _game = game;
            _evtador = evtador;
            _festival = festival;
            _block = new MaterialPropertyBlock();
            // OnEvent reads _game, so Initialize must run before any event is raised; OnDestroy
            // removes this handler again.
            _game.EventRaised += OnEvent;
        }

        private void OnDestroy()
        {
            if (_game != null) _game.EventRaised -= OnEvent;
        }

        private void OnEvent(SimulationEvent e)
        {
            // A catch-up runs far faster than real time; the ceremony is not
            // shown for it.
            if (_game.IsCatchingUp)
                return;

            if (e.Type == SimulationEventType.JoinedTree)
                Begin(e.SubjectId);
        }

        private void Begin(int mimoId)
        {
            // Index is the spirit's place in the queue for staggering; it keeps that place when an
            // earlier spirit leaves.
            Spirit spirit = new Spirit { Index = _spirits.Count == 0 ? 0 : _spirits[_spirits.Count - 1].Index + 1 };

            // When no bust can be captured, the hearts start OrbitStartRadius along +x from the
            // tree, and Span stands in as her height.
            if (_evtador.TryCaptureBust(mimoId, _game.Theme.Spirit,
                    out Transform bust, out Vector3 source, out float height))
            {
                bust.SetParent(transform, true);
                spirit.Bust = bust;
                spirit.BustRenderers = bust.GetComponentsInChildren<Renderer>();

                // Remembering what the bust is tilted by at her spot keeps the
                // face she died with to the end of the drift.
                spirit.Facing = Quaternion.Inverse(WorldSpace.Tilt(source)) * bust.rotation;
                // The 0.3 floor keeps the head centre and the cut above the ground for very small
                // captures.
                spirit.Height = Mathf.Max(0.3f, height);
            }
            else
            {
                source = TreeFlat(0f) + new Vector3(OrbitStartRadius, 0f, 0f);
                spirit.Height = Span;
            }

            spirit.StartFlat = new Vector3(source.x, 0f, source.z);
            Vector3 toStart = spirit.StartFlat - TreeFlat(0f);
            // The bearing from the tree to her spot in the XZ plane; the orbit starts on the same
            // bearing, so the drift heads straight in. A spot due +x of the tree gives 0.
            spirit.StartAngle = Mathf.Atan2(toStart.z, toStart.x);

            spirit.SmokeHeart = CreateHeart(_game.Theme.Spirit, "Cœur de fumée");
            spirit.GoldHeart = CreateHeart(_game.Theme.GoldHeart, "Cœur doré");

            _spirits.Add(spirit);
            // A new arrival hands the camera back to the ceremony, and posing at q = 0 places
            // everything before the first Update.
            _cameraRelease = 0f;
            UpdateSpirit(spirit, 0f);
        }

        /// <summary>The Festival tree's spot on the ground, on the bent world.</summary>
        private Vector3 TreeFlat(float y) => WorldSpace.FlatFootprintCenter(_game.Village.Center, y);

        /// <summary>
        /// How far through the mourning window the passing is, in the
        /// simulation's own clock: the tick rather than the render step, so
        /// a catch-up that rolls past the whole of it lands in one frame
        /// instead of dying in fast-forward.
        /// </summary>
        private float CeremonyProgress()
        {
            Simulation.Mourning mourning = _game.Village.Mourning;
            // With no mourning active, every spirit reads as finished, so any that are left run to
            // q = 1 and are removed.
            if (!mourning.IsActive)
                return 1f;

            double now = _game.Village.Clock.Tick + _game.TickFraction;
            // The floor of 1 tick avoids dividing by zero. Example: start 100, end 300, tick 150
            // plus fraction 0.5 gives 50.5 / 200 = 0.2525.
            double span = System.Math.Max(1, mourning.EndTick - mourning.StartTick);
            return Mathf.Clamp01((float)((now - mourning.StartTick) / span));
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Sparks keep fading even after the last spirit has gone.
            UpdatePuffs(dt);

            if (_spirits.Count == 0)
            {
                // The last ceremonial light ebbs instead of cutting off.
                _festival.CeremonyGlow = Mathf.MoveTowards(_festival.CeremonyGlow, 0f, dt * 2f);
                return;
            }

            float now = CeremonyProgress();
            float glow = 0f;

            // Descending, so a finished spirit can leave the list without
            // shifting the ones still to be drawn.
            for (int i = _spirits.Count - 1; i >= 0; i--)
            {
                Spirit spirit = _spirits[i];
                float q = Mathf.Clamp01((now - Stagger * spirit.Index) / Span);

                UpdateSpirit(spirit, q);
                // The tree glows at 1.4 while any spirit is past the drift, and at 0 otherwise.
                if (q > DriftEnd)
                    glow = Mathf.Max(glow, 1.4f);
                if (q >= 1f)
                    End(spirit);
            }

            _festival.CeremonyGlow = glow;

            // End may have emptied the list, and GuideCamera reads _spirits[0].
            if (_spirits.Count == 0)
                return;

            GuideCamera(dt);
        }

        private void UpdateSpirit(Spirit spirit, float q)
        {
            // Real time, not the simulation's, drives the heartbeat and the spark timing.
            float t = Time.time;
            Vector3 home = TreeFlat(FestivalView.TreeHeart);

            // Lift reaches 0.35 by the end of the appear phase; away runs from 0 to 1 across the
            // drift.
            float lift = BustLift * Smooth(Mathf.Clamp01(q / AppearEnd));
            float away = Smooth(Mathf.InverseLerp(AppearEnd, DriftEnd, q));

            Vector3 onOrbit = TreeFlat(0f)
                + new Vector3(Mathf.Cos(spirit.StartAngle), 0f, Mathf.Sin(spirit.StartAngle)) * OrbitStartRadius;
            Vector3 drifting = Vector3.Lerp(spirit.StartFlat, onOrbit, away);
            // Offsetting by the grown head height means that at away = 1 the head centre lands at
            // lift + OrbitStartHeight (1.85), with a sine arc of up to 0.6 in between.
            drifting.y = lift + away * (OrbitStartHeight - spirit.Height * BustGrowth * Span)
                       + Mathf.Sin(away * Mathf.PI) * OrbitEndRadius;

            Vector3 headCentre = drifting + new Vector3(0f, spirit.Height * BustGrowth * Span, 0f);

            if (spirit.Bust != null)
            {
                // The bust is hidden from DriftEnd on, and is only toggled when its state changes.
                bool stillShown = q < DriftEnd;
                if (spirit.Bust.gameObject.activeSelf != stillShown)
                    spirit.Bust.gameObject.SetActive(stillShown);

                if (stillShown)
                {
                    spirit.Bust.SetPositionAndRotation(WorldSpace.Bend(drifting), WorldSpace.Tilt(drifting) * spirit.Facing);
                    // Growth is complete at q = 0.18 (1.5 × AppearEnd).
                    spirit.Bust.localScale = Vector3.one * Mathf.Lerp(1f, BustGrowth, Smooth(Mathf.Clamp01(q / (AppearEnd * 1.5f))));

                    // Fully opaque by q = 0.072; it dissolves between q = 0.18 and 0.40.
                    float alpha = Mathf.Clamp01(q / (AppearEnd * 0.6f));
                    float dissolve = Smooth(Mathf.InverseLerp(AppearEnd * 1.5f, DriftEnd, q));
                    PaintBust(spirit, alpha, dissolve);
                }
            }

            // The smoke heart pops in over 0.20 to 0.36 and gives way to gold over 0.28 to 0.44;
            // the two sizes are complementary, and the smoke is drawn 15% larger.
            float smokePop = Smooth(Mathf.InverseLerp(0.20f, 0.36f, q));
            float goldBlend = Smooth(Mathf.InverseLerp(0.28f, 0.44f, q));

            Vector3 heartAt;
            float heartSize;

            if (q < DriftEnd)
            {
                heartAt = headCentre;
                heartSize = HeartSize * smokePop;
            }
            else
            {
                float orbiting = Smooth(Mathf.InverseLerp(DriftEnd, OrbitEnd, q));
                // Over the orbit the heart makes 1.6 turns, the radius shrinks from 3 to 0.6, and
                // the height goes from 1.5 to TreeHeart with a five-half-wave bob of 0.12.
                float angle = spirit.StartAngle + orbiting * OrbitTurns * Mathf.PI * 2f;
                float radius = Mathf.Lerp(OrbitStartRadius, OrbitEndRadius, orbiting);
                float height = Mathf.Lerp(OrbitStartHeight, FestivalView.TreeHeart, orbiting)
                             + Mathf.Sin(orbiting * Mathf.PI * 5f) * AppearEnd;

                Vector3 orbit = TreeFlat(height)
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;

                float entering = Smooth(Mathf.InverseLerp(OrbitEnd, 1f, q));
                heartAt = Vector3.Lerp(orbit, home, entering);
                // The heart ends at 15% of HeartSize, with a ±6% beat.
                heartSize = HeartSize * (1f - entering * 0.85f) * (1f + Mathf.Sin(t * 5f) * 0.06f);

                // A spark every 0.12 seconds of real time, which stops once the heart is fully
                // inside the tree.
                if (t >= spirit.NextSpark && entering < 1f)
                {
                    spirit.NextSpark = t + AppearEnd;
                    EmitSpark(WorldSpace.Bend(heartAt));
                }
            }

            Vector3 drawn = WorldSpace.Bend(heartAt);

            Show(spirit.SmokeHeart, drawn, heartSize * (1f - goldBlend) * 1.15f);
            Show(spirit.GoldHeart, drawn, heartSize * goldBlend);

            // Merged guards the pulse so that it fires once for each spirit.
            if (q >= 1f && !spirit.Merged)
            {
                spirit.Merged = true;
                _festival.PulseTree(Span);
            }
        }

        private void PaintBust(Spirit spirit, float alpha, float dissolve)
        {
            Vector3 origin = spirit.Bust.position;
            Vector3 up = spirit.Bust.up;
            float scale = spirit.Bust.localScale.y;

            // The cut is taken as a fraction of her height and stretched with
            // the transform.
            float keep = spirit.Height * scale * (1f - BustKeep);

            // One block is shared by all busts, so it is cleared first to drop the values left by
            // the last bust.
            _block.Clear();
            _block.SetVector(OriginId, origin);
            _block.SetVector(UpId, up);
            _block.SetFloat(CutId, keep);
            _block.SetFloat(TopId, spirit.Height * scale);
            _block.SetFloat(DissolveId, dissolve);
            _block.SetFloat(AlphaId, alpha);

            for (int i = 0; i < spirit.BustRenderers.Length; i++)
                spirit.BustRenderers[i].SetPropertyBlock(_block);
        }

        private void End(Spirit spirit)
        {
            if (spirit.Bust != null)
            {
                MeshFilter[] meshes = spirit.Bust.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < meshes.Length; i++)
                {
                    // Only meshes with this exact name are destroyed; meshes under any other name
                    // are left in place.
                    if (meshes[i].sharedMesh != null && meshes[i].sharedMesh.name == "Buste figé")
                        Destroy(meshes[i].sharedMesh);
                }
                Destroy(spirit.Bust.gameObject);
            }

            Destroy(spirit.SmokeHeart.gameObject);
            Destroy(spirit.GoldHeart.gameObject);

            _spirits.Remove(spirit);
            // Later spirits keep their Index, so their stagger does not shift once one ends.
        }

        private void GuideCamera(float dt)
        {
            CameraController camera = _game.CameraRig;
            // Steers only during the first mourning, only while a camera exists, and only until it
            // is released.
            if (camera == null || _cameraRelease >= 1f || !_game.IsFirstMourning)
                return;

            // Follows the oldest spirit still in the list.
            Spirit spirit = _spirits[0];
            float q = Mathf.Clamp01((CeremonyProgress() - Stagger * spirit.Index) / Span);

            Vector3 want;
            float distance = q < DriftEnd ? CameraCloseDistance : CameraDistance;

            if (q < DriftEnd)
            {
                // Close in on the bust while it drifts off towards the tree.
                float away = Smooth(Mathf.InverseLerp(AppearEnd, DriftEnd, q));
                Vector3 onOrbit = TreeFlat(0f)
                    + new Vector3(Mathf.Cos(spirit.StartAngle), 0f, Mathf.Sin(spirit.StartAngle)) * OrbitStartRadius;
                // At the end of the drift it aims halfway between the orbit's start point and the
                // tree.
                want = Vector3.Lerp(spirit.StartFlat, Vector3.Lerp(onOrbit, TreeFlat(0f), 0.5f), away);
            }
            else
            {
                // Settle on the tree, then let go.
                want = TreeFlat(0f);
                // Once settled, the release fills over 1.5 seconds of frame time.
                _cameraRelease += dt / OrbitStartHeight;
            }

            // Exponential easing that does not depend on frame rate: about 4.9% of the gap per
            // frame at 60 fps. Restore clamps the distance and the target onto the map.
            Vector3 blended = Vector3.Lerp(camera.Target, want, 1f - Mathf.Exp(-dt * 3f));
            float eased = Mathf.Lerp(camera.Distance, distance, 1f - Mathf.Exp(-dt * 2f));
            camera.Restore(blended, camera.Yaw, eased);
        }

        /// <summary>
        /// Smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);

        private static void Show(Transform heart, Vector3 position, float scale)
        {
            // Tiny scales hide the heart instead of drawing a speck.
            bool visible = scale > 0.005f;
            if (heart.gameObject.activeSelf != visible)
                heart.gameObject.SetActive(visible);
            if (!visible)
                return;

            heart.position = position;
            heart.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Two overlapping lobes over a body and a small tip form a heart
        /// that always faces the camera.
        /// </summary>
        private Transform CreateHeart(Material material, string name)
        {
            Transform root = new GameObject(name).transform;
            root.SetParent(transform, false);
            root.gameObject.AddComponent<FaceCamera>();

            // Two lobes side by side up top, a wider body below them, and a small tip at the
            // bottom.
            HeartPart(root, material, new Vector3(-0.30f, 0.20f, 0f), new Vector3(0.70f, 0.70f, 0.40f));
            HeartPart(root, material, new Vector3(0.30f, 0.20f, 0f), new Vector3(0.70f, 0.70f, 0.40f));
            HeartPart(root, material, new Vector3(0f, -0.10f, 0f), new Vector3(0.75f, 0.60f, 0.40f));
            HeartPart(root, material, new Vector3(0f, -0.42f, 0f), new Vector3(0.32f, 0.36f, 0.25f));

            // Starts hidden; Show activates it once its scale passes the threshold.
            root.gameObject.SetActive(false);
            return root;
        }

        private static void HeartPart(Transform parent, Material material, Vector3 position, Vector3 scale)
        {
            GameObject part = PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, material, position, scale, null);
            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void EmitSpark(Vector3 position)
        {
            // A pooled spark is reused when one is free; otherwise a new one is made.
            Transform spark = _sparkPool.Count > 0 ? _sparkPool.Pop() : CreatePuff(_game.Theme.GoldHeart, "Étincelle");
            _puffs.Add(new Puff
            {
                Transform = spark,
                From = position,
                Drift = new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(-0.35f, -0.10f), Random.Range(-0.15f, 0.15f)),
                Life = Random.Range(0.8f, 1.2f),
                Size = Random.Range(0.05f, 0.09f)
            });
        }

        private Transform CreatePuff(Material material, string name)
        {
            GameObject part = PrimitiveMeshes.Spawn(transform, PrimitiveType.Sphere, material, Vector3.zero, Vector3.one, null);
            part.name = name;
            MeshRenderer renderer = part.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part.transform;
        }

        private void UpdatePuffs(float dt)
        {
            // Walking backwards lets an expired spark be removed without skipping the next one.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                Puff puff = _puffs[i];
                puff.Age += dt;
                float age = puff.Age / puff.Life;

                if (age >= 1f)
                {
                    // Expired sparks are deactivated and pooled for reuse by EmitSpark.
                    puff.Transform.gameObject.SetActive(false);
                    _sparkPool.Push(puff.Transform);
                    _puffs.RemoveAt(i);
                    continue;
                }

                if (!puff.Transform.gameObject.activeSelf)
                    puff.Transform.gameObject.SetActive(true);

                puff.Transform.position = puff.From + puff.Drift * puff.Age;
                float flicker = 0.7f + 0.3f * Mathf.Sin(puff.Age * 25f);
                puff.Transform.localScale = Vector3.one * (puff.Size * (1f - age) * flicker);
                // Puff is a struct, so the changed copy must be written back or its age would
                // never advance.
                _puffs[i] = puff;
            }
        }

        private sealed class Spirit
        {
            /// <summary>
            /// A place in the stagger queue, which is kept when an earlier spirit ends.
            /// </summary>
            public int Index;
            public Transform Bust;
            public Renderer[] BustRenderers;
            public Quaternion Facing;
            public Vector3 StartFlat;
            public float Height;
            public Transform SmokeHeart;
            public Transform GoldHeart;
            public float StartAngle;
            public bool Merged;
            public float NextSpark;
        }

        private struct Puff
        {
            public Transform Transform;
            public Vector3 From;
            public Vector3 Drift;
            public float Age;
            public float Life;
            public float Size;
        }
    }
}
