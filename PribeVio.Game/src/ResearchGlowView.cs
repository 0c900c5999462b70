/*
 * Shows research activity around the village tree: gold sphere fireflies orbit the tree heart, and
 * short-lived sparks burst outward when research completes or the village advances an age.
 * Initialize must run before Update, because Update reads the game reference it stores; it also
 * builds the fixed firefly set and subscribes to simulation events, which OnDestroy unsubscribes.
 * Each frame a shared presence factor eases toward zero in showcase mode and toward one otherwise,
 * and it scales every firefly. Expired sparks are hidden and pushed onto a stack for reuse rather
 * than destroyed.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace PribeVio.Game {
    // Starting research is intentionally silent; the festival belongs to the result.
    public sealed class ResearchGlowView : MonoBehaviour {
        const int MaxFireflies = 12;
        const int MinFireflies = 4;
        const int IdleFireflies = 3;
        const float DaylightScale = 1.8f;
        const float OrbitRadius = 1.5f;

        readonly List<Transform> _fireflies = new List<Transform>();
        readonly List<Spark> _sparks = new List<Spark>();
        readonly Stack<Transform> _pool = new Stack<Transform>();
        GameBootstrap _game;
        FestivalView _festival;
        float _presence;

        public void Initialize(GameBootstrap game, FestivalView festival) {
            _game = game;
            _festival = festival;
            // All fireflies are created up front and hidden; UpdateFireflies only toggles them by
            // index, so no more than MaxFireflies ever exist.
            for (int i = 0; i < MaxFireflies; i++) { var f = CreateSphere("Luciole du savoir"); f.gameObject.SetActive(false); _fireflies.Add(f); }
            _game.EventRaised += OnEvent;
        }

        void OnDestroy() { if (_game != null) _game.EventRaised -= OnEvent; }

        void OnEvent(SimulationEvent e) {
            // Events raised while the simulation catches up are ignored, so replayed completions
            // trigger no bursts or dialogs.
            if (_game.IsCatchingUp) return;
            if (e.Type == SimulationEventType.ResearchCompleted) { Burst(28, 2.2f); _festival.PulseTree(1f); }
            else if (e.Type == SimulationEventType.AgeAdvanced) CelebrateAge();
        }

        void CelebrateAge() {
            _festival.Preview(12f, OrbitRadius);
            _festival.PulseTree(1f);
            Burst(60, 3f);
            var narration = GetComponent<DialogView>();
            // Villages at age 3 or above get the first narration, and lower ages get the second;
            // nothing is shown if no DialogView sits on this object.
            if (narration != null && _game.Village.Age >= 3)
                narration.Show("L'âge Avancé !",
                    "Le verre, le bronze et les voyages de la montgolfière ont ouvert les yeux du village : il entre dans l'âge Avancé. Tout le village danse autour de l'Arbre de vie, et l'observatoire regarde déjà vers les deux lunes.\n\nLa suite viendra bientôt : la plateforme d'expédition, pour des voyages plus lointains.",
                    new[] { DialogView.Option("Quelle fête !", null, true) });
            else if (narration != null)
                narration.Show("L'âge moderne !",
                    "Briques, pavés et bronze : ton village quitte l'âge de la Découverte et entre dans l'âge moderne. Tout le village danse autour de l'Arbre de vie, qui brille comme jamais.\n\nSans rien payer de plus, les bâtisseurs vont paver tous les chemins et rénover la cabane des bâtisseurs et les maisons. Désormais, chaque nouveau chemin est pavé : il demande 1 pavé par case.",
                    new[] { DialogView.Option("Quelle fête !", null, true) });
        }

        Vector3 TreeHeart(float y) => WorldSpace.FootprintCenter(_game.Village.Center, y);

        void Update() {
            float dt = Time.deltaTime;
            var village = _game.Village;
            // Presence moves 0.8 per second, so a full fade in or out takes 1.25 seconds.
            _presence = Mathf.MoveTowards(_presence, _game.IsShowcase ? 0f : 1f, dt * 0.8f);
            UpdateFireflies(village);
            UpdateSparks(dt);
        }

        void UpdateFireflies(Village village) {
            // With research at 0.5 progress the count is Lerp(4, 12, 0.5) = 8; with no research it
            // is IdleFireflies; a presence of zero hides them all.
            int count = _presence <= 0f ? 0 : village.CurrentResearch != null ? Mathf.RoundToInt(Mathf.Lerp(MinFireflies, MaxFireflies, village.ResearchProgress)) : IdleFireflies;
            bool day = GameSettings.ConstantDaylight || !village.Settings.IsNight(village.Clock.HourOfDay);
            // In daylight the base scale rises from 0.16 to 0.288.
            float baseScale = .16f * (day ? DaylightScale : 1f);
            float time = Time.time;
            for (int i = 0; i < _fireflies.Count; i++) {
                var fly = _fireflies[i];
                bool on = i < count;
                if (fly.gameObject.activeSelf != on) fly.gameObject.SetActive(on);
                if (!on) continue;
                float phase = i * 2.39996f; // deterministic spread around the tree
                // Speeds alternate direction by index: i=0 gives 0.35, i=1 gives -0.47, i=2 gives
                // 0.59.
                float speed = (.35f + .12f * (i % 3)) * (i % 2 == 0 ? 1 : -1);
                float angle = phase + time * speed;
                // The orbit radius varies per firefly from 0.6 to 1.65, plus a wobble of up to
                // 0.15 over time.
                float radius = OrbitRadius * (.75f + .35f * Mathf.Sin(phase * 1.7f)) + .15f * Mathf.Sin(time * 1.3f + phase);
                float y = FestivalView.TreeHeart + .9f * Mathf.Sin(phase * 2.3f) + .2f * Mathf.Sin(time * .9f + phase);
                var heart = TreeHeart(y);
                fly.position = heart + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                // Brightness pulses between 0.2 and 1.0 and multiplies the scale.
                var bright = 0.6f + 0.4f * Mathf.Sin(time * (3 + i % 4) + phase);
                fly.localScale = Vector3.one * (baseScale * bright * _presence);
            }
        }

        void Burst(int count, float strength) {
            var heart = TreeHeart(FestivalView.TreeHeart);
            for (int i = 0; i < count; i++) {
                // Pooled spheres are reused first; new ones are created only when the pool is
                // empty.
                var t = _pool.Count > 0 ? _pool.Pop() : CreateSphere("Étincelle du savoir");
                t.gameObject.SetActive(true);
                t.position = heart + Random.insideUnitSphere * .6f;
                Vector3 dir = Random.onUnitSphere;
                // The vertical component is forced positive and raised by 0.4 before normalizing,
                // so every spark starts moving upward.
                dir.y = Mathf.Abs(dir.y) + .4f;
                _sparks.Add(new Spark { Transform = t, Velocity = dir.normalized * Random.Range(1f, strength), Life = Random.Range(1.2f, 2f), Size = Random.Range(.1f, .18f) });
            }
        }

        void UpdateSparks(float dt) {
            // Iterating backwards keeps RemoveAt from skipping the next spark.
            for (int i = _sparks.Count - 1; i >= 0; i--) {
                var s = _sparks[i];
                s.Age += dt;
                float ratio = s.Age / s.Life;
                if (ratio >= 1) { s.Transform.gameObject.SetActive(false); _pool.Push(s.Transform); _sparks.RemoveAt(i); continue; }
                // Velocity loses 1.2 of itself per second and gains a downward pull of 0.8 per
                // second.
                s.Velocity = s.Velocity * (1 - dt * 1.2f) + Vector3.down * (dt * .8f);
                s.Transform.position += s.Velocity * dt;
                // Size shrinks linearly to zero over the spark's life while flickering between 70%
                // and 100%.
                s.Transform.localScale = Vector3.one * (s.Size * (1 - ratio) * (.7f + .3f * Mathf.Sin(s.Age * 20)));
                // Spark is a struct, so the updated copy must be written back into the list.
                _sparks[i] = s;
            }
        }

        Transform CreateSphere(string name) {
            var go = PrimitiveMeshes.Spawn(transform, PrimitiveType.Sphere, _game.Theme.GoldHeart, Vector3.zero, Vector3.one * .1f);
            go.name = name;
            var renderer = go.GetComponent<MeshRenderer>();
            // Shadows are turned off for these spheres.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        struct Spark { public Transform Transform; public Vector3 Velocity; public float Age, Life, Size; }
    }
}
