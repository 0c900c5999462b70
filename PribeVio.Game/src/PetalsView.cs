/*
 * Scatters flat coloured petal spheres inside each active festival gathering ring, growing each
 * ring's patch toward ten petals per dancing Evtador gathered there, and shrinking and recycling
 * patches whose ring is no longer active. Update first grows a patch for every branch, then walks
 * the patches, leaving live ones alone and fading the rest over 2.5 seconds before their
 * transforms go back to a shared pool. Each patch draws positions, rotations and colours from its
 * own seeded generator, so the same circle and festival number repeat the same layout. Initialize
 * must run before Update, which reads the game reference and the property block.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;
using Random = System.Random;

namespace PribeVio.Game
{
    /// <summary>
    /// Les pétales du festival : des confettis poudrés semés dans le rond de lucioles, à l'endroit où les
    /// danseurs se rassemblent, ceux de chaque branche dans son propre rond (calme + combat = deux tas
    /// de couleurs). Ils se forment à mesure que les Evtador arrivent, avec le rond qui grandit, et
    /// s'effacent quand le festival s'éteint. Purement visuel : aucun entier de la simulation.
    /// </summary>
    public sealed class PetalsView : MonoBehaviour
    {
        /// <summary>
        /// Target is dancers times ten, so 6 dancers aim for 60 petals and 14 or more reach the 140
        /// cap.
        /// </summary>
        const int PetalsPerDancer = 10, MaxPetalsPerCircle = 140;
        const float PetalsPerSecond = 12f, FadeSeconds = 2.5f;
        static readonly Color[] Colors = {
            new Color(1f, 0.62f, 0.78f), new Color(1f, 0.82f, 0.9f),
            new Color(1f, 0.98f, 0.95f), new Color(1f, 0.88f, 0.35f), new Color(0.95f, 0.45f, 0.62f),
        };
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        GameBootstrap _game;
        MaterialPropertyBlock _block;
        readonly List<Patch> _patches = new List<Patch>();
        readonly Stack<Transform> _pool = new Stack<Transform>();

        /// <summary>
        /// Fade stays at -1 while the patch is live and runs from 0 to 1 while it fades; PatchFor
        /// skips fading patches, so a ring that comes back gets a fresh patch while the old one
        /// finishes shrinking.
        /// </summary>
        sealed class Patch
        {
            public Building Circle;
            public readonly List<Transform> Petals = new List<Transform>();
            public float Pending;
            public Random Random;
            public float Fade = -1f;
        }

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _block = new MaterialPropertyBlock();
        }

        void Update()
        {
            var village = _game.Village;
            var festival = village?.Festival;
            bool sowing = festival != null && festival.IsActive && !_game.IsShowcase;
            if (sowing)
                foreach (var ring in festival.Branches)
                    Grow(PatchFor(ring.Place), ring, village);

            // Walking backwards keeps RemoveAt from skipping the next patch.
            for (int i = _patches.Count - 1; i >= 0; i--)
            {
                var patch = _patches[i];
                // A patch is left alone only while sowing, its circle is still one of the festival
                // branches and the building still stands.
                if (sowing && GatheringRingOf(festival, patch.Circle) is not null && !patch.Circle.IsDemolished)
                    continue;
                if (patch.Fade < 0f) patch.Fade = 0f;
                patch.Fade += Time.deltaTime / FadeSeconds;
                float shrink = Mathf.Clamp01(1f - patch.Fade);
                for (int p = 0; p < patch.Petals.Count; p++)
                    patch.Petals[p].localScale = PetalScale(p) * shrink;
                // Petals are only released once fully shrunk; they are hidden and pushed to the
                // pool rather than destroyed.
                if (patch.Fade < 1f) continue;
                for (int p = 0; p < patch.Petals.Count; p++)
                {
                    patch.Petals[p].gameObject.SetActive(false);
                    _pool.Push(patch.Petals[p]);
                }
                _patches.RemoveAt(i);
            }
        }

        static GatheringRing GatheringRingOf(Festival festival, Building circle)
        {
            foreach (var ring in festival.Branches)
                if (ReferenceEquals(ring.Place, circle)) return ring;
            return null;
        }

        Patch PatchFor(Building circle)
        {
            foreach (var patch in _patches)
                if (ReferenceEquals(patch.Circle, circle) && patch.Fade < 0f) return patch;
            var fresh = new Patch
            {
                Circle = circle,
                Random = new Random(circle.Id * 7919 + _game.Village.Festival.Number),
            };
            _patches.Add(fresh);
            return fresh;
        }

        void Grow(Patch patch, GatheringRing ring, Village village)
        {
            int dancers = 0;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].IsDancing && ReferenceEquals(evtador[i].GatherPlace, ring.Place)) dancers++;
            int target = Mathf.Min(MaxPetalsPerCircle, dancers * PetalsPerDancer);
            // The count only grows: when dancers leave, surplus petals stay until the whole patch
            // fades.
            if (patch.Petals.Count >= target) return;
            // Speed below 1 still sows at the base rate; at speed 3 and 60 frames per second this
            // adds 0.6 petals a frame.
            patch.Pending += PetalsPerSecond * Time.deltaTime * Mathf.Max(1f, _game.Speed);
            var center = WorldSpace.FlatFootprintCenter(ring.Place);
            while (patch.Pending >= 1f && patch.Petals.Count < target)
            {
                patch.Pending -= 1f;
                float angle = (float)patch.Random.NextDouble() * Mathf.PI * 2f;
                float inner = ring.InnerMinRadius - 0.3f, outer = ring.Radius + 0.4f;
                // Lerping between squared radii and taking the root spreads petals evenly by area
                // across the ring, from 0.3 inside the inner radius to 0.4 beyond the outer one.
                float distance = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, (float)patch.Random.NextDouble()));
                var position = center + new Vector3(Mathf.Cos(angle) * distance, 0.03f, Mathf.Sin(angle) * distance);
                var petal = Spawn();
                int index = patch.Petals.Count;
                petal.position = position;
                petal.rotation = Quaternion.Euler(0f, (float)patch.Random.NextDouble() * 360f, 0f);
                petal.localScale = PetalScale(index);
                // One block is shared by all petals, so it is cleared before each colour is set.
                _block.Clear();
                _block.SetColor(BaseColorId, Colors[patch.Random.Next(Colors.Length)]);
                petal.GetComponent<Renderer>().SetPropertyBlock(_block);
                patch.Petals.Add(petal);
            }
        }

        static Vector3 PetalScale(int index)
        {
            // Stepping by 0.618 and wrapping gives varied sizes, index 0 at 0.11 and index 1 at
            // about 0.135; the fade loop reuses the index so sizes stay consistent.
            float size = 0.11f + 0.04f * Mathf.Repeat(index * 0.618f, 1f);
            return new Vector3(size, 0.015f, size * 0.62f);
        }

        Transform Spawn()
        {
            if (_pool.Count > 0)
            {
                var reused = _pool.Pop();
                reused.gameObject.SetActive(true);
                return reused;
            }
            // Falls back to the House material when the theme has no Berries material.
            var material = _game.Theme.Berries != null ? _game.Theme.Berries : _game.Theme.House;
            var petal = PrimitiveMeshes.Spawn(transform, PrimitiveType.Sphere, material,
                Vector3.zero, Vector3.one);
            petal.name = "Pétale";
            petal.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return petal.transform;
        }
    }
}
