using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// The mimo's moment of boredom, made visible.
    ///
    /// A mimo that is VERY bored (as opposed to just bored) is put on screen
    /// two ways, and both are visible without clicking anything:
    ///
    ///   - a cloud over his head, slowly drifting with him,
    ///   - short sighs drifting up from him.
    ///
    /// Only a very bored mimo is shown, because a village of drifting clouds
    /// would say nothing the player can act on. This is purely to be SEEN.
    /// </summary>
    public sealed class BoredView : MonoBehaviour
    {
        // "VERY bored", per mimo: 0.55 to 0.85. A single threshold was either
        // everywhere or nowhere. Each mimo gets his own threshold, so a village
        // does not get there all together.
        private const float StrongBoredomMin = 0.55f;
        /// <summary>
        /// Per-mimo threshold range: the Lerp below places each mimo somewhere in it, so none needs
        /// less than 0.55 or more than 0.85. The max is also reused as the cloud's full opacity.
        /// </summary>
        private const float StrongBoredomMax = 0.85f;

        // A sigh is rare. A mimo does not sigh every few seconds.
        private const float SighIntervalMin = 12f, SighIntervalMax = 30f;
        /// <summary>
        /// Cap on sighs alive at once across the whole village; spawning stops for the frame once
        /// it is reached.
        /// </summary>
        private const int MaxSighs = 2;
        private const float SighLife = 2.4f;
        /// <summary>
        /// Seconds a mimo keeps the cloud before another very bored mimo may take it over.
        /// </summary>
        private const float CloudStay = 10f;
        private const float CloudHeight = 1.25f;

        private GameBootstrap _game;
        private MimoView _evtador;
        private Camera _camera;
        private GUIStyle _style;

        private readonly List<Sigh> _sighs = new List<Sigh>(MaxSighs);
        private Transform _cloud;
        private Renderer[] _cloudParts;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// -1 means no mimo holds the cloud yet.
        /// </summary>
        private int _cloudMimo = -1;
        private float _cloudSince;
        private float _cloudAlpha;

        private readonly Dictionary<int, float> _nextSigh = new Dictionary<int, float>();

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        private static readonly Color CloudColor = new Color(0.50f, 0.52f, 0.58f);

        public void Initialize(GameBootstrap game, MimoView evtador)
        {
            _game = game;
            _evtador = evtador;
            _camera = Camera.main;
            _block = new MaterialPropertyBlock();
            CreateCloud();
        }

        private void CreateCloud()
        {
            _cloud = new GameObject("Nuage d'ennui").transform;
            _cloud.SetParent(transform, false);
            var m = _game.Theme.Spirit;

            CloudPart(m, new Vector3(-0.13f, 0f, 0f), 0.2f);
            CloudPart(m, new Vector3(0.12f, 0.01f, 0f), 0.22f);
            CloudPart(m, new Vector3(0f, 0.08f, 0f), 0.24f);
            CloudPart(m, new Vector3(0.02f, -0.03f, 0.06f), 0.18f);

            _cloudParts = _cloud.GetComponentsInChildren<Renderer>();
            _cloud.gameObject.SetActive(false);
        }

        private void CloudPart(Material material, Vector3 position, float size)
        {
            var part = PrimitiveMeshes.Spawn(_cloud, PrimitiveType.Sphere,
                material, position, new Vector3(size, size * 0.8f, size)).GetComponent<MeshRenderer>();
            part.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            part.receiveShadows = false;
        }

        private void Update()
        {
            UpdateCloud();
            UpdateSighs();
        }

        private void UpdateCloud()
        {
            float dt = Time.deltaTime;

            Mimo shown = null;
            Mimo candidate = null;
            int count = 0;
            var evtador = _game.Village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                var m = evtador[i];
                // Sign.Slump gives a threshold independent of the sigh one, so a mimo can qualify
                // for the cloud and not the sighs, or the reverse.
                if (!IsVeryBored(m, Sign.Slump))
                {
                    continue;
                }
                if (m.Id == _cloudMimo)
                {
                    shown = m;
                    continue;
                }
                // Reservoir pick: the k-th qualifying mimo other than the holder replaces the
                // candidate with chance 1/k, so each of them is equally likely in one pass without
                // a list.
                count++;
                if (Random.value * count < 1f)
                {
                    candidate = m;
                }
            }
            if (candidate == null)
            {
                candidate = shown;
            }

            // One cloud at a time, and a bored mimo is under a cloud for a while and
            // then out of it - even a mimo whose boredom never quite falls and rises
            // goes back to being himself after CloudStay.
            if (shown == null || (Time.time - _cloudSince > CloudStay && candidate != shown))
            {
                // The cloud only jumps to a new mimo once it has faded out; until then shown is
                // null, so the alpha falls toward zero first.
                if (_cloudAlpha <= 0.01f && candidate != null)
                {
                    _cloudMimo = candidate.Id;
                    // Adding up to 5 s pushes the handover time further out, so the stay lasts
                    // between 10 and 15 s.
                    _cloudSince = Time.time + Random.Range(0f, 5f);
                    shown = candidate;
                }
                else
                {
                    shown = null;
                }
            }

            // At 0.8 per second a full fade in or out takes 1.25 s.
            _cloudAlpha = Mathf.MoveTowards(_cloudAlpha, shown != null ? 1f : 0f, dt * 0.8f);

            Vector3 mimoPosition = default(Vector3);
            // If the holder's position is unknown the cloud is hidden, though its alpha keeps its
            // value.
            bool visible = _cloudAlpha > 0.01f && _evtador.TryGetPosition(_cloudMimo, out mimoPosition);
            if (_cloud.gameObject.activeSelf != visible)
            {
                _cloud.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }

            float t = Time.time;
            var tilt = WorldSpace.Tilt(new Vector3(mimoPosition.x, 0f, mimoPosition.z));
            // Height is along the tilted local up, so the cloud stays over the head where the
            // ground curves; it bobs 0.05 and sways 0.06 sideways.
            _cloud.position = mimoPosition + tilt * Vector3.up *
                              (CloudHeight + Mathf.Sin(t * 1.3f) * 0.05f) +
                              new Vector3(Mathf.Sin(t * 0.7f) * 0.06f, 0f, 0f);
            // Grows from 0.6 to full size as it fades in.
            _cloud.localScale = Vector3.one * (0.6f + 0.4f * _cloudAlpha);

            _block.Clear();
            _block.SetColor(BaseColorId, CloudColor);
            // Full opacity is 0.85 × alpha, so the cloud is never fully opaque.
            _block.SetFloat(AlphaId, StrongBoredomMax * _cloudAlpha);
            for (int i = 0; i < _cloudParts.Length; i++)
            {
                _cloudParts[i].SetPropertyBlock(_block);
            }
        }

        private void UpdateSighs()
        {
            float dt = Time.deltaTime;

            // Backwards, so RemoveAt does not skip the next entry.
            for (int i = _sighs.Count - 1; i >= 0; i--)
            {
                var s = _sighs[i];
                s.Age += dt;
                if (s.Age >= SighLife)
                {
                    _sighs.RemoveAt(i);
                }
                else
                {
                    // Sigh is a struct: the aged copy must be written back or the age never
                    // changes.
                    _sighs[i] = s;
                }
            }

            var evtador = _game.Village.Evtador;
            for (int i = 0; i < evtador.Count && _sighs.Count < MaxSighs; i++)
            {
                var m = evtador[i];
                // The cloud holder never sighs too, so one mimo does not carry both signs.
                if (!IsVeryBored(m, Sign.Sigh) || m.Id == _cloudMimo)
                {
                    continue;
                }

                float next;
                if (!_nextSigh.TryGetValue(m.Id, out next))
                {
                    // A first sighting only schedules; the first sigh comes 3 to 30 s later rather
                    // than at once.
                    _nextSigh[m.Id] = Time.time + Random.Range(3f, SighIntervalMax);
                    continue;
                }
                if (Time.time < next)
                {
                    continue;
                }

                Vector3 position;
                // No sigh is spent and the timer is not reset while the position is unknown; it is
                // tried again next frame.
                if (!_evtador.TryGetPosition(m.Id, out position))
                {
                    continue;
                }

                _nextSigh[m.Id] = Time.time + Random.Range(SighIntervalMin, SighIntervalMax);
                _sighs.Add(new Sigh { Origin = position + Vector3.up * 0.95f });
            }
        }

        /// <summary>
        /// 0.55 to 0.85, fixed per mimo and per sign.
        /// </summary>
        private static bool IsVeryBored(Mimo mimo, uint sign)
        {
            // The hash of id and sign is fixed, so a mimo's threshold does not flicker between
            // frames.
            return mimo.IsBored &&
                   mimo.Boredom >= Mathf.Lerp(StrongBoredomMin, StrongBoredomMax,
                       Noise.Hash01(mimo.Id, (int)sign, 211u));
        }

        private void OnGUI()
        {
            // Drawing only on Repaint; layout and input events would draw the labels twice.
            if (Event.current.type != EventType.Repaint || _camera == null || _sighs.Count == 0)
            {
                return;
            }

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            float scale = UiBlocker.Scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            var previous = GUI.color;

            for (int i = 0; i < _sighs.Count; i++)
            {
                var s = _sighs[i];
                float t = s.Age / SighLife;
                var world = s.Origin + new Vector3(Mathf.Sin(t * Mathf.PI * 1.5f) * 0.15f,
                    t * 0.45f, 0f);
                Vector3 screen = _camera.WorldToScreenPoint(world);
                // A point behind the camera projects mirrored; skip it.
                if (screen.z <= 0f)
                {
                    continue;
                }

                _style.fontSize = Mathf.RoundToInt(Mathf.Lerp(16f, 22f, t));
                // The ellipsis, not the words: this one reads in every language.
                float alpha = Mathf.Clamp01(t * 5f) * (1f - t) * 0.9f;
                // Screen y runs up, GUI y down; dividing by scale undoes the GUI.matrix set above.
                var centre = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);

                GUI.color = new Color(0.97f, 0.97f, 1f, alpha);
                GUI.Label(new Rect(centre.x - 30f, centre.y - 14f, 60f, 28f), "...", _style);
            }

            // GUI.color is shared state; restoring it keeps later OnGUI code untouched.
            GUI.color = previous;
        }

        private static class Sign
        {
            public const uint Slump = 1u;
            public const uint Sigh = 2u;
        }

        private struct Sigh
        {
            public Vector3 Origin;
            public float Age;
        }
    }
}
