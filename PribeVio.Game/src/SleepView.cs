using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;
using Sim = PribeVio.Simulation;

namespace PribeVio.Game
{
    /// <summary>
    /// Le « z » qui flotte au-dessus d'une maison où l'on dort, et au-dessus d'un Mimo qui
    /// dort dehors.
    /// <para>
    /// Le « z » est un texte, pas un modèle 3D, dessiné dans <see cref="OnGUI"/>.
    /// </para>
    /// </summary>
    public sealed class SleepView : MonoBehaviour
    {
        private const int MaxZ = 80;
        private const float Life = 2.6f;
        private const float RiseHeight = 1.3f;
        private const float RoofHeight = 1f;

        /// <summary>
        /// La hauteur au-dessus de la position actuelle du Mimo où naît le « z ».
        /// </summary>
        private const float OutsideHeight = 0.35f;

        private const float OutsideInterval = 1.5f;

        private readonly List<Z> _zs = new List<Z>(MaxZ);
        private readonly Dictionary<int, float> _nextEmission = new Dictionary<int, float>();

        private GameBootstrap _game;
        private MimoView _evtador;
        private Camera _camera;
        private GUIStyle _style;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _evtador = GetComponent<MimoView>();
            _camera = Camera.main;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // The loop walks backward so RemoveAt does not skip the next entry.
            for (int i = _zs.Count - 1; i >= 0; i--)
            {
                Z z = _zs[i];
                z.Age += dt;
                if (z.Age >= Life)
                {
                    _zs.RemoveAt(i);
                }
                else
                {
                    _zs[i] = z;
                }
            }

            // La première émission d'un bâtiment est décalée selon son id, pour que les « z »
            // des maisons voisines ne montent pas en même temps.
            IReadOnlyList<Building> buildings = _game.Village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building house = buildings[i];
                int sleepers = SleepersIn(house);
                if (sleepers == 0)
                {
                    continue;
                }
                // Plus il y a de dormants, plus les « z » se pressent, jusqu'à trois dormants.
                float interval = 1.2f / Mathf.Min(3, sleepers);
                if (!_nextEmission.TryGetValue(house.Id, out float next))
                {
                    // The first deadline is pushed back by 0 to 0.92 s, in steps of 0.23 s,
                    // depending on Id % 5.
                    next = Time.time + (house.Id % 5) * 0.23f;
                }
                if (Time.time < next)
                {
                    // The first deadline is stored here, so later frames wait on it instead of
                    // computing a new one.
                    _nextEmission[house.Id] = next;
                    continue;
                }
                // The next deadline moves forward even when the cap is hit, so a full list skips
                // emissions instead of letting them pile up.
                _nextEmission[house.Id] = Time.time + interval;
                if (_zs.Count >= MaxZ)
                {
                    continue;
                }
                _zs.Add(new Z
                {
                    Origin = WorldSpace.FootprintCenter(house, RoofHeight) + new Vector3(Random.Range(-0.15f, 0.15f), 0f, Random.Range(-0.15f, 0.15f)),
                    Sway = Random.Range(0f, Mathf.PI * 2f),
                    Capital = Random.value < 0.4f,
                });
            }

            EmitOutside();
        }

        /// <summary>
        /// Les Evtador qui dorment dehors font aussi des « z », à intervalle fixe.
        /// </summary>
        private void EmitOutside()
        {
            if (_evtador == null)
            {
                return;
            }
            IReadOnlyList<Mimo> all = _game.Village.Evtador;
            for (int i = 0; i < all.Count; i++)
            {
                Mimo mimo = all[i];
                if (!MimoView.IsSleepingOutside(mimo))
                {
                    continue;
                }
                if (!_evtador.TryGetPosition(mimo.Id, out Vector3 position))
                {
                    continue;
                }
                // Négatif pour ne pas rentrer en collision avec les ids des maisons.
                int key = -1 - mimo.Id;
                if (!_nextEmission.TryGetValue(key, out float next))
                {
                    next = Time.time + (mimo.Id % 7) * 0.21f;
                }
                if (Time.time < next)
                {
                    _nextEmission[key] = next;
                    continue;
                }
                _nextEmission[key] = Time.time + OutsideInterval;
                if (_zs.Count >= MaxZ)
                {
                    continue;
                }
                _zs.Add(new Z
                {
                    Origin = position + Vector3.up * OutsideHeight,
                    Sway = Random.Range(0f, Mathf.PI * 2f),
                    Capital = Random.value < 0.3f,
                });
            }
        }

        /// <summary>
        /// Combien de résidents d'un foyer dorment dedans : <see cref="MimoActivity.Sleeping"/>,
        /// arrivés (<see cref="Mimo.HasArrived"/>) et sur la case d'entrée du foyer.
        /// </summary>
        private static int SleepersIn(Building house)
        {
            // A building with no housing capacity never shows sleep marks, whatever its residents
            // are doing.
            if (house.Def.HousingCapacity == 0)
            {
                return 0;
            }
            int count = 0;
            IReadOnlyList<Mimo> residents = house.Residents;
            for (int i = 0; i < residents.Count; i++)
            {
                Mimo mimo = residents[i];
                if (mimo.Activity == MimoActivity.Sleeping && mimo.HasArrived && mimo.Tile == house.EntryTile)
                {
                    count++;
                }
            }
            return count;
        }

        private void OnGUI()
        {
            // Drawing runs only on Repaint; the positions depend on Age, which only Update moves
            // forward.
            if (Event.current.type != EventType.Repaint || _camera == null || _zs.Count == 0)
            {
                return;
            }
            _style ??= new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            // La même mise à l'échelle que le reste du HUD.
            float sc = UiBlocker.Scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(sc, sc, 1f));
            Color prev = GUI.color;
            for (int i = 0; i < _zs.Count; i++)
            {
                Z z = _zs[i];
                float t = z.Age / Life;
                Vector3 world = z.Origin + new Vector3(Mathf.Sin(z.Sway + z.Age * 2.4f) * 0.25f, t * RiseHeight, 0f);
                Vector3 screen = _camera.WorldToScreenPoint(world);
                // A point at or behind the camera plane would project mirrored, so it is skipped.
                if (screen.z <= 0f)
                {
                    continue;
                }
                int size = Mathf.RoundToInt(Mathf.Lerp(12f, 26f, t) * (z.Capital ? 1.2f : 1f));
                _style.fontSize = size;
                // Opacity rises over the first sixth of the life, then falls linearly to 0.
                // Example: t = 0.5 gives 1 * 0.5 = 0.5.
                float fade = Mathf.Clamp01(t * 6f) * (1f - t);
                GUI.color = new Color(0.92f, 0.95f, 1f, fade);
                // The screen y is flipped into GUI space and divided by the HUD scale, because the
                // GUI matrix scales it back.
                Vector2 gui = new Vector2(screen.x / sc, (Screen.height - screen.y) / sc);
                GUI.Label(new Rect(gui.x - size, gui.y - size, size * 2f, size * 2f), z.Capital ? "Z" : "z", _style);
            }
            GUI.color = prev;
        }

        private struct Z
        {
            public Vector3 Origin;
            public float Age;
            public float Sway;
            public bool Capital;
        }
    }
}
