/*
 * Turns the simulation's performing Evtador into visuals every frame without changing them: flute
 * players send music notes up from their heads, every other performing art sends colour dabs off
 * beside them, and painters also get an easel. Update first ages and moves the live particles and
 * returns expired ones to their per-kind pools. It then schedules new emissions from a per-mimo
 * timer, and finally destroys easels whose owner no longer paints. Live particles are capped at
 * MaxParticles, and pooled objects are hidden and reused rather than destroyed. Initialize has to
 * run before the first Update, since Update reaches the village and theme through _game.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    // Montre l'art que les Evtador font vraiment : des notes de musique qui montent des tambourins, des
    // touches de couleur autour du chevalet. Lit l'etat de la simulation, n'y touche jamais. Les
    // particules viennent d'un pool : aucune allocation quand l'art dure des minutes.
    public sealed class ArtView : MonoBehaviour
    {
        /// <summary>
        /// Hard cap on live particles: Emit skips a due emission while the list is full, and the
        /// list is sized to it up front.
        /// </summary>
        private const int MaxParticles = 120;
        /// <summary>
        /// Seconds a note or a dab lives; the age over life ratio t drives both drift and fade in
        /// Update.
        /// </summary>
        private const float NoteLife = 2.4f;
        private const float DabLife = 1.6f;
        /// <summary>
        /// Height of a note's origin above the flat tile plane, also reused as the lower bound of a
        /// note's random size.
        /// </summary>
        private const float HeadHeight = 0.9f;
        /// <summary>
        /// Added to the mimo's flat position to place both the easel and the dab origin.
        /// </summary>
        private static readonly Vector3 EaselOffset = new Vector3(0.7f, 0f, 0.35f);

        private GameBootstrap _game;
        private Material[] _noteMaterials;
        private Material[] _paintMaterials;
        /// <summary>
        /// Hidden note and dab objects waiting for reuse; Update pushes expired ones here and Emit
        /// pops from them before creating new ones.
        /// </summary>
        private readonly Stack<Transform> _notePool = new Stack<Transform>();
        private readonly Stack<Transform> _dabPool = new Stack<Transform>();
        private readonly List<Particle> _particles = new List<Particle>(MaxParticles);
        /// <summary>
        /// Per mimo id, the Time.time at which its next particle is due.
        /// </summary>
        private readonly Dictionary<int, float> _next = new Dictionary<int, float>();
        /// <summary>
        /// One easel per painting mimo id, owned by this view and destroyed once that mimo stops
        /// painting.
        /// </summary>
        private readonly Dictionary<int, GameObject> _easels = new Dictionary<int, GameObject>();
        /// <summary>
        /// Scratch list reused every frame to collect easel keys, because removing from the
        /// dictionary inside its own foreach would throw.
        /// </summary>
        private readonly List<int> _stale = new List<int>();

        /// <summary>
        /// Particle is a struct: Update copies it out, changes Age and writes it back, and without
        /// the write-back the age would never advance.
        /// </summary>
        private struct Particle
        {
            public Transform Transform;
            public Vector3 Origin;
            public float Age;
            public float Life;
            /// <summary>
            /// Random phase in radians set by Emit: the starting offset of a note's side-to-side
            /// wave, or the horizontal direction a dab spreads toward.
            /// </summary>
            public float Sway;
            public float Size;
            public bool IsNote;
        }

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            VillageTheme theme = game.Theme;
            // Emit picks one entry from these palettes uniformly for each particle.
            _noteMaterials = new[] { theme.GoldHeart, theme.BlueMoon, theme.LifeTree, theme.Sun };
            _paintMaterials = new[] { theme.Berries, theme.BlueMoon, theme.GoldHeart, theme.TreeLeaves };
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Walks backwards so RemoveAt on an expired particle does not skip the one after it.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                Particle particle = _particles[i];
                particle.Age += dt;
                if (particle.Age >= particle.Life)
                {
                    // Expired objects are hidden and pooled, never destroyed, so steady play
                    // creates nothing new once the pools are stocked.
                    particle.Transform.gameObject.SetActive(false);
                    (particle.IsNote ? _notePool : _dabPool).Push(particle.Transform);
                    _particles.RemoveAt(i);
                    continue;
                }

                _particles[i] = particle;
                float t = particle.Age / particle.Life;
                // Notes rise linearly to 1.1 above their origin while waving 0.3 sideways; dabs
                // spread out to 0.2 in their Sway direction and arc upward, peaking at 0.35 when t
                // is 0.5 and back at origin height when t is 1.
                Vector3 drift = particle.IsNote
                    ? new Vector3(Mathf.Sin(particle.Sway + particle.Age * 3f) * 0.3f, t * 1.1f, 0f)
                    : new Vector3(Mathf.Sin(particle.Sway) * 0.2f * t, Mathf.Sin(t * Mathf.PI) * 0.35f, Mathf.Cos(particle.Sway) * 0.2f * t);
                particle.Transform.position = particle.Origin + drift;

                // Un breve fondu a l'entree puis un emportement doux : l'oeil suit, il n'est jamais
                // arrache du regard.
                float fade = Mathf.Clamp01(t * 6f) * (1f - t * t);
                particle.Transform.localScale = Vector3.one * (particle.Size * fade);
            }

            // Only performing mimos emit; painters first make sure their easel exists.
            IReadOnlyList<Mimo> evtador = _game.Village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                if (!mimo.IsPerforming)
                {
                    continue;
                }

                if (mimo.Art == ArtKind.Painting)
                {
                    ShowEasel(mimo);
                }

                Emit(mimo);
            }

            // Le chevalet reste tant que le Mimo peint, et disparait quand il s'arrete : le peintre
            // n'est pas plante devant sa toile pour la vie.
            _stale.Clear();
            foreach (KeyValuePair<int, GameObject> easel in _easels)
            {
                // A mimo no longer in the list also counts as not painting, so its easel is
                // removed too.
                if (!IsPainting(easel.Key))
                {
                    _stale.Add(easel.Key);
                }
            }

            for (int i = 0; i < _stale.Count; i++)
            {
                Destroy(_easels[_stale[i]]);
                _easels.Remove(_stale[i]);
            }
        }

        /// <summary>
        /// Linear search by id; true only when the mimo is found, is performing and its art is
        /// Painting.
        /// </summary>
        private bool IsPainting(int mimoId)
        {
            IReadOnlyList<Mimo> evtador = _game.Village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                if (evtador[i].Id == mimoId)
                {
                    return evtador[i].IsPerforming && evtador[i].Art == ArtKind.Painting;
                }
            }

            return false;
        }

        /// <summary>
        /// Flute gives notes from the head. Any other art kind gives colour dabs at the canvas.
        /// </summary>
        private void Emit(Mimo mimo)
        {
            bool note = mimo.Art == ArtKind.Flute;

            // Chaque Mimo a son rythme, decale dans le temps : tous ensemble, ce serait une vitrine.
            if (!_next.TryGetValue(mimo.Id, out float next))
            {
                next = Time.time + (mimo.Id % 5) * 0.13f;
            }

            // The pending time is stored even when it is not yet due, so the first-sight delay is
            // computed only once.
            if (Time.time < next)
            {
                _next[mimo.Id] = next;
                return;
            }

            // Rescheduling happens before the cap check, so a full particle list costs this mimo
            // one slot instead of a retry every frame. Notes come every 0.35 to 0.65 s, dabs every
            // 0.7 to 1.1 s.
            _next[mimo.Id] = Time.time + (note ? Random.Range(0.35f, 0.65f) : Random.Range(0.7f, 1.1f));
            if (_particles.Count >= MaxParticles)
            {
                return;
            }

            Vector3 origin = note ? HeadOf(mimo) : CanvasOf(mimo);
            Material[] palette = note ? _noteMaterials : _paintMaterials;
            // The integer overload of Random.Range excludes its upper bound, so every palette
            // index can come out and none past the end.
            Material material = palette[Random.Range(0, palette.Length)];
            Transform drawable = note
                ? (_notePool.Count > 0 ? _notePool.Pop() : CreateNote())
                : (_dabPool.Count > 0 ? _dabPool.Pop() : CreateDab());

            // Inactive children are included because the pooled object is still hidden here; all
            // three renderers of a note get the same colour, replacing whatever an earlier use
            // left.
            MeshRenderer[] renderers = drawable.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sharedMaterial = material;
            }

            drawable.gameObject.SetActive(true);
            _particles.Add(new Particle
            {
                Transform = drawable,
                Origin = origin + new Vector3(Random.Range(-0.15f, 0.15f), 0f, Random.Range(-0.15f, 0.15f)),
                Life = note ? NoteLife : DabLife,
                Sway = Random.Range(0f, 6.2831855f),
                Size = note ? Random.Range(HeadHeight, 1.2f) : Random.Range(0.05f, 0.08f),
                IsNote = note
            });
        }

        /// <summary>
        /// Interpolates between the current and next tile centres by StepProgress, so emission
        /// points follow a mimo in the middle of a step.
        /// </summary>
        private static Vector3 FlatPosition(Mimo mimo)
        {
            return Vector3.Lerp(WorldSpace.FlatTileCenter(mimo.Tile, 0f), WorldSpace.FlatTileCenter(mimo.NextTile, 0f), mimo.StepProgress);
        }

        private static Vector3 HeadOf(Mimo mimo)
        {
            Vector3 flat = FlatPosition(mimo);
            // Height is set in flat space, before WorldSpace.Bend maps the point into the world.
            flat.y = HeadHeight;
            return WorldSpace.Bend(flat);
        }

        // Le chevalet est tenu a cote du Mimo, decale de lui.
        private static Vector3 CanvasOf(Mimo mimo)
        {
            Vector3 flat = FlatPosition(mimo) + EaselOffset;
            flat.y = 1.05f;
            return WorldSpace.Bend(flat);
        }

        private void ShowEasel(Mimo mimo)
        {
            // One easel per id; it is placed once at creation and not moved afterwards.
            if (_easels.ContainsKey(mimo.Id))
            {
                return;
            }

            VillageTheme theme = _game.Theme;
            Vector3 flat = FlatPosition(mimo) + EaselOffset;
            GameObject root = new GameObject("Chevalet de " + mimo.Name);
            root.transform.SetParent(transform, false);
            // Pose sur le sol, puis basculee comme ce dernier : une piece n'est pas dans deux
            // plans differents.
            root.transform.SetPositionAndRotation(WorldSpace.Bend(flat), WorldSpace.Tilt(flat) * Quaternion.Euler(0f, -30f, 0f));
            root.transform.localScale = Vector3.one * 1.4f;

            // Deux montants et une jambe arriere : trois morceaux font un chevalet.
            Transform parent = root.transform;
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, theme.TreeTrunk, new Vector3(-0.12f, 0.3f, 0f), new Vector3(0.04f, 0.62f, 0.04f), Quaternion.Euler(0f, 0f, -8f));
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, theme.TreeTrunk, new Vector3(0.12f, 0.3f, 0f), new Vector3(0.04f, 0.62f, 0.04f), Quaternion.Euler(0f, 0f, 8f));
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, theme.TreeTrunk, new Vector3(0f, 0.28f, 0.12f), new Vector3(0.04f, 0.58f, 0.04f), Quaternion.Euler(-14f, 0f, 0f));

            // La toile, barbouillee d'emblee : c'est ce qui dit qu'un Mimo est a son travail.
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, theme.House, new Vector3(0f, 0.55f, -0.03f), new Vector3(0.34f, 0.28f, 0.03f), Quaternion.Euler(10f, 0f, 0f));
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, theme.Berries, new Vector3(-0.07f, 0.58f, -0.06f), new Vector3(0.07f, 0.07f, 0.02f), null);
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, theme.TreeLeaves, new Vector3(0.06f, 0.52f, -0.06f), new Vector3(0.08f, 0.06f, 0.02f), null);
            PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, theme.BlueMoon, new Vector3(0.02f, 0.62f, -0.06f), new Vector3(0.06f, 0.05f, 0.02f), null);

            // Registered so Update can destroy it when painting stops.
            _easels[mimo.Id] = root;
        }

        private Transform CreateNote()
        {
            Transform root = new GameObject("Note de musique").transform;
            root.SetParent(transform, false);
            // Parts are spawned with no material, and Emit assigns one before each use; the note
            // starts hidden, like any pooled object.
            root.gameObject.AddComponent<FaceCamera>();
            NotePart(root, PrimitiveType.Sphere, new Vector3(0f, 0f, 0f), new Vector3(0.11f, 0.08f, 0.04f), -20f);
            NotePart(root, PrimitiveType.Cylinder, new Vector3(0.048f, 0.10f, 0f), new Vector3(0.018f, 0.20f, 0.018f), 0f);
            NotePart(root, PrimitiveType.Cylinder, new Vector3(0.085f, 0.17f, 0f), new Vector3(0.075f, 0.020f, 0.018f), -35f);
            root.gameObject.SetActive(false);
            return root;
        }

        private static void NotePart(Transform root, PrimitiveType type, Vector3 position, Vector3 scale, float angle)
        {
            MeshRenderer renderer = PrimitiveMeshes.Spawn(root, type, null, position, scale, Quaternion.Euler(0f, 0f, angle)).GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private Transform CreateDab()
        {
            // Spawned at unit scale; Update rescales it every frame to Size times the fade.
            GameObject dab = PrimitiveMeshes.Spawn(transform, PrimitiveType.Sphere, null, Vector3.zero, Vector3.one, null);
            dab.name = "Touche de couleur";
            MeshRenderer renderer = dab.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            dab.SetActive(false);
            return dab.transform;
        }
    }
}
