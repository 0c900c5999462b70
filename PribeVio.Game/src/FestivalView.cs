/*
 * Plays gold-heart and sparkle effects for the festival and drives a point light placed at the
 * tree position. Simulation events launch pooled hearts, and `Update` flies them along arcs and
 * returns them to the pool. Hearts that pulse the tree raise `_pulse`, which decays over time and
 * drives both the `LifeTreeHeart` scale and the light intensity. During an active festival,
 * dancing Evtador emit pooled sparkles on per-Mimo timers. `Preview`, `StopPreview`, `PulseTree`
 * and `CeremonyGlow` let callers trigger hearts and glow outside the festival; `Initialize` must
 * run first.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>La vie de la fête en cœurs dorés : nouveau Mimo, veillée aboutie, étincelles des Evtador qui dansent et lueur de l'Arbre de vie.</summary>
    public sealed class FestivalView : MonoBehaviour
    {
        /// <summary>
        /// Caps the number of hearts in flight at once; `Launch` drops requests while the pool is
        /// empty.
        /// </summary>
        private const int PoolSize = 48;
        private const float FlightSeconds = 1.6f;
        /// <summary>Hauteur des cœurs vers l&#39;Arbre de vie : si l&#39;arbre bouge, c&#39;est ici.</summary>
        private const float TreeHeartHeight = 2.6f;
        private const int SparklePoolSize = 80;
        private const float SparkleSeconds = 1.5f;
        private const float SparkleRise = 1.3f;
        private const float SparkleInterval = 0.45f;

        private GameBootstrap _game;
        private MimoView _evtador;
        private BuildingView _buildings;
        private Light _glow;
        /// <summary>
        /// Kept between 0 and 1; raised by heart arrivals, `PulseTree` and a successful festival
        /// end, and decays at 1.5 per second.
        /// </summary>
        private float _pulse;
        /// <summary>
        /// Preview hearts spawn and the glow stays on until this time; 0 ends the preview at once.
        /// </summary>
        private float _previewUntil;
        private float _nextPreviewHeart;

        public void Initialize(GameBootstrap game, MimoView evtador, BuildingView buildings)
        {
            _game = game;
            _evtador = evtador;
            _buildings = buildings;
            // Unsubscribed in `OnDestroy`, so the bootstrap keeps no reference to a destroyed
            // view.
            _game.EventRaised += OnEvent;

            // All heart and sparkle objects are created here up front and then reused through the
            // pools.
            for (var i = 0; i < PoolSize; i++) _pool.Add(CreateHeart(game.Theme.GoldHeart));
            for (var i = 0; i < SparklePoolSize; i++) _sparklePool.Add(CreateSparkle(game.Theme.GoldHeart));

            var glowHost = new GameObject("Lueur de l'Arbre de vie");
            glowHost.transform.SetParent(transform, false);
            // The light is placed once here and is not moved again by `Update`.
            glowHost.transform.position = TreePosition();
            _glow = glowHost.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = new Color(1f, 0.82f, 0.4f);
            _glow.range = 9f;
            // The light starts dark; `Update` eases the intensity toward its target.
            _glow.intensity = 0f;
            _glow.shadows = LightShadows.None;
        }

        private void OnDestroy()
        {
            if (_game != null) _game.EventRaised -= OnEvent;
        }

        private Vector3 TreePosition()
        {
            return WorldSpace.FootprintCenter(_game.Village.Center, TreeHeartHeight);
        }

        /// <summary>Hauteur des cœurs vers l&#39;Arbre de vie.</summary>
        public static float TreeHeart => TreeHeartHeight;

        /// <summary>Lueur du rite : tant qu'elle est positive, l'Arbre de vie brille au moins de cette intensité, battements compris.</summary>
        public float CeremonyGlow { get; set; }

        /// <summary>Aperçu du rite : les cœurs s&#39;envolent vers l&#39;Arbre de vie pendant quelques secondes.</summary>
        public void Preview(float seconds, float heartsAfter)
        {
            // Example: calling `Preview(3, 0.5)` at time 10 spawns hearts from 10.5 onward, every
            // 0.4 s, until 13.
            _previewUntil = Time.time + seconds;
            _nextPreviewHeart = Time.time + heartsAfter;
        }

        /// <summary>Arrête les cœurs de l&#39;aperçu.</summary>
        public void StopPreview()
        {
            _previewUntil = 0f;
        }

        /// <summary>Fait battre l&#39;Arbre de vie, d'autant plus fort que la frappe est grande.</summary>
        public void PulseTree(float amount)
        {
            // Capped at 1: a pulse of 0.9 plus 0.25 gives 1.
            _pulse = Mathf.Min(1f, _pulse + amount);
        }

        private void OnEvent(SimulationEvent e)
        {
            // While the game is catching up, events are ignored, so no burst of hearts plays for
            // time that was skipped.
            if (_game.IsCatchingUp) return;

            var tree = TreePosition();
            switch (e.Type)
            {
                case SimulationEventType.HeartSent:
                    // No heart is launched if the subject has no known position.
                    if (_evtador.TryGetPosition(e.SubjectId, out var position))
                        Launch(position + Vector3.up * 0.8f, tree, 0.38f, true);
                    break;

                case SimulationEventType.FestivalEnded:
                    // A festival ending with a count of zero plays no burst.
                    if (e.Count > 0)
                    {
                        // Gerbe de cœurs autour de l'arbre à l'aboutissement de la veillée.
                        _pulse = 1f;
                        for (var i = 0; i < 12; i++)
                        {
                            // Twelve hearts 30 degrees apart fly outward from the tree onto a ring
                            // of radius 3 that sits 1.2 lower.
                            var angle = i / 12f * Mathf.PI * 2f;
                            Launch(tree, tree + new Vector3(Mathf.Cos(angle) * 3f, -1.2f, Mathf.Sin(angle) * 3f), 0.3f, false);
                        }
                    }
                    break;
            }
        }

        private void Launch(Vector3 from, Vector3 to, float size, bool pulsesTree)
        {
            // A silent drop when every heart is already flying.
            if (_pool.Count == 0) return;
            // Taking hearts from the end of the list avoids shifting its elements.
            var heart = _pool[_pool.Count - 1];
            _pool.RemoveAt(_pool.Count - 1);
            heart.From = from;
            heart.To = to;
            heart.Age = 0f;
            heart.Size = size;
            heart.PulsesTree = pulsesTree;
            heart.Transform.position = from;
            // Starts at zero scale; the grow factor in `Update` brings it in.
            heart.Transform.localScale = Vector3.zero;
            heart.Transform.gameObject.SetActive(true);
            _flying.Add(heart);
        }

        private void Update()
        {
            var dt = Time.deltaTime;

            // Les cœurs volent en arc, grossissent au départ, palpitent, puis se résorbent à l&#39;arrivée.
            for (var i = _flying.Count - 1; i >= 0; i--)
            {
                var heart = _flying[i];
                heart.Age += dt;
                var t = Mathf.Clamp01(heart.Age / FlightSeconds);
                // Two nested `Lerp` calls through this control point, the midpoint raised by 1.4,
                // form a quadratic Bezier arc.
                var arc = (heart.From + heart.To) * 0.5f + Vector3.up * 1.4f;
                var a = Vector3.Lerp(heart.From, arc, t);
                var b = Vector3.Lerp(arc, heart.To, t);
                heart.Transform.position = Vector3.Lerp(a, b, t);
                // Full size is reached at t = 0.2; the shrink runs from t = 0.85 to zero at about
                // t = 1 (0.15 × 6.7 ≈ 1); the beat varies the scale by ±8%.
                var grow = Mathf.Clamp01(t * 5f);
                var shrink = 1f - Mathf.Clamp01((t - 0.85f) * 6.7f);
                var beat = 1f + Mathf.Sin(heart.Age * 14f) * 0.08f;
                heart.Transform.localScale = Vector3.one * (heart.Size * grow * shrink * beat);

                if (t >= 1f)
                {
                    // Each arriving heart that pulses the tree adds 0.25, so four arrivals fill
                    // the pulse.
                    if (heart.PulsesTree) _pulse = Mathf.Min(1f, _pulse + 0.25f);
                    heart.Transform.gameObject.SetActive(false);
                    _flying.RemoveAt(i);
                    _pool.Add(heart);
                }
            }

            // Les Evtador qui dansent font monter des étincelles de joie pendant la fête.
            EmitSparkles();
            UpdateSparkles(dt);

            LaunchPreviewHearts();

            // Les battements de l'Arbre de vie retombent peu à peu.
            _pulse = Mathf.MoveTowards(_pulse, 0f, dt * 1.5f);
            var treeHeart = _buildings.LifeTreeHeart;
            if (treeHeart != null)
                treeHeart.localScale = Vector3.one * (1f + 0.12f * Mathf.Sin(_pulse * Mathf.PI));

            // Example: during an active festival with a pulse of 0.5, the target intensity is 2.2
            // + 1 = 3.2.
            var target = _game.Village.Festival.IsActive || Time.time < _previewUntil ? 2.2f + _pulse * 2f : 0f;
            var ceremony = CeremonyGlow > 0f ? CeremonyGlow + _pulse * 2f : 0f;
            // The brighter of the festival target and the ceremony glow wins.
            var glow = Mathf.Max(target, ceremony);
            // The intensity moves at most 3 units per second, so it never jumps.
            _glow.intensity = Mathf.MoveTowards(_glow.intensity, glow, dt * 3f);
        }

        private void LaunchPreviewHearts()
        {
            var now = Time.time;
            if (now >= _previewUntil || now < _nextPreviewHeart) return;
            // Spawned every 0.4 s; the time advances even if the heart below fails.
            _nextPreviewHeart = now + 0.4f;

            var evtador = _game.Village.Evtador;
            // The heart starts from a random Evtador; if that Evtador has no position, this slot
            // passes without a heart.
            if (evtador.Count > 0 && _evtador.TryGetPosition(evtador[Random.Range(0, evtador.Count)].Id, out var position))
                Launch(position + Vector3.up * 0.8f, TreePosition(), 0.38f, true);
        }

        // Étincelles de joie : des étoiles dorées qui montent de la danse des Evtador, jamais de chute.
        private readonly List<Sparkle> _sparklePool = new List<Sparkle>(SparklePoolSize);
        private readonly List<Sparkle> _sparkles = new List<Sparkle>(SparklePoolSize);
        /// <summary>
        /// The next sparkle time for each Mimo id; entries stay in the dictionary after a Mimo
        /// stops dancing.
        /// </summary>
        private readonly Dictionary<int, float> _nextSparkle = new Dictionary<int, float>();

        private void EmitSparkles()
        {
            var village = _game.Village;
            if (!village.Festival.IsActive || _game.IsCatchingUp) return;

            var evtador = village.Evtador;
            var now = Time.time;
            for (var i = 0; i < evtador.Count; i++)
            {
                var mimo = evtador[i];
                // `&&` binds tighter than `||`, so a Mimo is skipped when it is not dancing, or
                // when it has a household and that household is active.
                if (!mimo.IsDancing || mimo.Household != null && mimo.Household.IsActive) continue;

                // On first sight a dancer gets a random 0 to 0.45 s delay, so dancers do not all
                // sparkle together.
                if (!_nextSparkle.TryGetValue(mimo.Id, out var due)) due = now + Random.Range(0f, SparkleInterval);
                if (now < due || _sparklePool.Count == 0 || !_evtador.TryGetPosition(mimo.Id, out var position))
                {
                    // The due time is kept, so a sparkle that was delayed here fires on the first
                    // frame that allows it.
                    _nextSparkle[mimo.Id] = due;
                    continue;
                }

                var sparkle = _sparklePool[_sparklePool.Count - 1];
                _sparklePool.RemoveAt(_sparklePool.Count - 1);
                sparkle.From = position + new Vector3(Random.Range(-0.2f, 0.2f), 0.5f, Random.Range(-0.2f, 0.2f));
                sparkle.Age = 0f;
                sparkle.Spin = Random.Range(0f, Mathf.PI * 2f);
                sparkle.Size = Random.Range(0.16f, 0.26f);
                sparkle.Transform.position = sparkle.From;
                sparkle.Transform.localScale = Vector3.zero;
                sparkle.Transform.gameObject.SetActive(true);
                _sparkles.Add(sparkle);
                _nextSparkle[mimo.Id] = now + SparkleInterval * Random.Range(0.6f, 1.4f);
            }
        }

        private void UpdateSparkles(float dt)
        {
            for (var i = _sparkles.Count - 1; i >= 0; i--)
            {
                var sparkle = _sparkles[i];
                sparkle.Age += dt;
                // `t` is not clamped; sparkles reaching 1 are recycled before `t` is used.
                var t = sparkle.Age / SparkleSeconds;
                if (t >= 1f)
                {
                    sparkle.Transform.gameObject.SetActive(false);
                    _sparkles.RemoveAt(i);
                    _sparklePool.Add(sparkle);
                    continue;
                }

                var angle = sparkle.Spin + sparkle.Age * 5f;
                var drift = 0.18f * t;
                // The rise eases out as 1.3·(1−(1−t)²), reaching 0.975 at t = 0.5, while the
                // sparkle circles on a radius that grows to 0.18.
                sparkle.Transform.position = sparkle.From + new Vector3(Mathf.Cos(angle) * drift, SparkleRise * (1f - (1f - t) * (1f - t)), Mathf.Sin(angle) * drift);
                var twinkle = 0.75f + 0.25f * Mathf.Sin(sparkle.Age * 22f + sparkle.Spin);
                // Fades in by t = 0.125, then fades linearly to zero at t = 1.
                var alive = Mathf.Clamp01(t * 8f) * (1f - t);
                sparkle.Transform.localScale = Vector3.one * (sparkle.Size * twinkle * alive * 2f);
                // The star spins 180 degrees per second around its local z axis.
                sparkle.Star.localRotation *= Quaternion.Euler(0f, 0f, 180f * dt);
            }
        }

        private sealed class Sparkle
        {
            public Transform Transform;
            public Transform Star;
            public Vector3 From;
            public float Age;
            public float Spin;
            public float Size;
        }

        private Sparkle CreateSparkle(Material material)
        {
            var root = new GameObject("Étincelle dorée").transform;
            root.SetParent(transform, false);
            root.gameObject.AddComponent<FaceCamera>();

            var star = new GameObject("Étoile").transform;
            star.SetParent(root, false);
            // The star is built from three cubes: a small diamond rotated 45 degrees and two
            // crossing bars.
            SparklePart(star, material, Quaternion.Euler(0f, 0f, 45f), new Vector3(0.35f, 0.35f, 0.1f));
            SparklePart(star, material, Quaternion.identity, new Vector3(0.18f, 1f, 0.08f));
            SparklePart(star, material, Quaternion.Euler(0f, 0f, 90f), new Vector3(0.18f, 1f, 0.08f));

            // The sparkle stays inactive until `EmitSparkles` takes it from the pool.
            root.gameObject.SetActive(false);
            return new Sparkle { Transform = root, Star = star };
        }

        private static void SparklePart(Transform parent, Material material, Quaternion rotation, Vector3 scale)
        {
            var mesh = PrimitiveMeshes.Spawn(parent, PrimitiveType.Cube, material, Vector3.zero, scale, rotation).GetComponent<MeshRenderer>();
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mesh.receiveShadows = false;
        }

        private sealed class Heart
        {
            public Transform Transform;
            public Vector3 From, To;
            public float Age;
            public float Size;
            public bool PulsesTree;
        }

        private readonly List<Heart> _pool = new List<Heart>(PoolSize);
        private readonly List<Heart> _flying = new List<Heart>(PoolSize);

        private Heart CreateHeart(Material material)
        {
            var root = new GameObject("Cœur doré").transform;
            root.SetParent(transform, false);
            root.gameObject.AddComponent<FaceCamera>();

            // Cœur en sphères : deux lobes et une pointe basse.
            Part(root, material, new Vector3(-0.3f, 0.2f, 0f), new Vector3(0.7f, 0.7f, 0.4f));
            Part(root, material, new Vector3(0.3f, 0.2f, 0f), new Vector3(0.7f, 0.7f, 0.4f));
            Part(root, material, new Vector3(0f, -0.1f, 0f), new Vector3(0.75f, 0.6f, 0.4f));
            Part(root, material, new Vector3(0f, -0.42f, 0f), new Vector3(0.32f, 0.36f, 0.25f));

            // The heart stays inactive until `Launch` takes it from the pool.
            root.gameObject.SetActive(false);
            return new Heart { Transform = root };
        }

        private static void Part(Transform parent, Material material, Vector3 position, Vector3 scale)
        {
            var mesh = PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, material, position, scale).GetComponent<MeshRenderer>();
            // Shadows are turned off for every part of the effect.
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mesh.receiveShadows = false;
        }
    }
}
