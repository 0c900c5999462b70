using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace PribeVio.Game
{
    // The smoke over the village's chimneys and houses. Each puff is three
    // little gray balls cloned from a sphere primitive: they grow, rise,
    // drift sideways and fade, never all identical so it reads as smoke and
    // not as a trail of props.
    //
    // Heated houses of winter smoke as well.
    public sealed class WorkSmokeView : MonoBehaviour
    {
        /// <summary>
        /// Property ids are looked up once; UpdatePuffs writes both every frame for every live
        /// puff.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int AlphaId = Shader.PropertyToID("_Alpha");
        static readonly Color SmokeColor = new Color(0.62f, 0.62f, 0.64f, 1f);

        /// <summary>
        /// Hard cap on live puffs: Emit drops new puffs once it is reached, so a busy village thins
        /// its smoke instead of growing its object count.
        /// </summary>
        const int MaxPuffs = 160;
        /// <summary>
        /// Seconds a puff lives; position, scale and alpha all run on t = Age / Life from 0 to 1.
        /// </summary>
        const float Life = 3.6f;
        const float Rise = 2.2f;
        /// <summary>
        /// Base seconds between puffs of one building, divided by the number of workers, capped at
        /// BallsPerPuff: 3 workers give one puff every 0.1 s.
        /// </summary>
        const float Interval = 0.3f;
        const int BallsPerPuff = 3;

        // Every puff drifts on the same soft breeze: since a bit of smoke drifts
        // off the side, the chimneys no longer smoke each straight up and each
        // in its own corner.
        static readonly Vector3 Wind = new Vector3(0.35f, 0f, 0.15f);

        /// <summary>
        /// Mutable struct: a copy is read from the list, changed, then written back, or the change
        /// is lost.
        /// </summary>
        struct Puff
        {
            public Transform Transform;
            public Renderer[] Renderers;
            public Vector3 Origin;
            public float Age;
            public float Size;
            public float Sway;
        }

        readonly List<Puff> _puffs = new List<Puff>(MaxPuffs);
        /// <summary>
        /// Finished puffs are parked here, deactivated, and reused by Emit, so sphere objects are
        /// only created while the pool is empty.
        /// </summary>
        readonly Stack<Puff> _pool = new Stack<Puff>();
        /// <summary>
        /// Next emission time per key: building ids for workshops, -1 - id for heated houses.
        /// </summary>
        readonly Dictionary<int, float> _nextPuff = new Dictionary<int, float>();

        GameBootstrap _game;
        MaterialPropertyBlock _block;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _block = new MaterialPropertyBlock();
        }

        // Where the smoke comes out, above the center of the footprint: the
        // tall chimneys of the industrial line, a little smaller for the rest.
        // 0 for the buildings that don't smoke; the find runs once per building
        // per frame, which costs nothing.
        static float ChimneyHeight(string buildingId) => buildingId switch
        {
            "smokehouse" => 1.3f, "smelter" => 1.3f,
            "potter" => 1.2f, "brickworks" => 1.2f, "charcoal_kiln" => 0.9f,
            "forge" => 1.3f,
            "glassworks" => 1.25f, "bakery" => 1.2f, "baths" => 1f,
            _ => 0f,
        };

        void Update()
        {
            // Puffs already in the air keep ageing and fading even while the game is paused or
            // catching up; only new emission stops.
            UpdatePuffs(Time.deltaTime);
            // While catching up, no smoke is emitted for the skipped time.
            if (_game.Speed <= 0f || _game.IsCatchingUp) return;

            IReadOnlyList<Building> buildings = _game.Village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                float height = ChimneyHeight(building.Def.Id);
                if (height <= 0f || building.IsUnderConstruction) continue;

                // Only evtador actually working in place count, not those still heading to a node.
                int working = WorkingIn(building);
                if (working == 0) continue;

                // One per mimo at work, up to the cap: a full forge bellows
                // more than one that has a single worker: the volume
                // suggests the number of spirits hard at it. Nothing
                // smokes while the game is paused.
                if (!_nextPuff.TryGetValue(building.Id, out float next) || Time.time >= next)
                {
                    // Gate is by time, not frame: at most one puff per building per frame, so a
                    // very short interval is limited by frame rate.
                    _nextPuff[building.Id] = Time.time + Interval
                        / Mathf.Min(BallsPerPuff, working);
                    Emit(WorldSpace.FootprintCenter(building, height));
                }
            }

            EmitFromHeatedHouses(buildings);
        }

        // Slow burning fires in the heated houses of winter: one puff of
        // smoke from the roof every now and then, for as long as the house
        // had wood to burn over the day.
        void EmitFromHeatedHouses(IReadOnlyList<Building> buildings)
        {
            Village village = _game.Village;
            // Outside winter no house smokes, whatever its HeatedDay.
            if (village.Season != Season.Winter) return;
            int day = village.Clock.Day;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building house = buildings[i];
                // Only housing that burned wood today smokes; a house heated yesterday stops at
                // day change.
                if (house.Def.HousingCapacity == 0 || house.IsUnderConstruction
                    || house.HeatedDay != day) continue;

                // -1 - id instead of the id: the gate is shared with the
                // evtador at work, whose building ids are the same ints.
                int key = -1 - house.Id;
                // Randomised gap of 0.35 to 0.5 s keeps neighbouring houses from puffing in step.
                if (!_nextPuff.TryGetValue(key, out float next) || Time.time >= next)
                {
                    _nextPuff[key] = Time.time + Random.Range(0.35f, 0.5f);
                    Emit(WorldSpace.FootprintCenter(house, 1.1f));
                }
            }
        }

        static int WorkingIn(Building building)
        {
            int working = 0;
            IReadOnlyList<Mimo> workers = building.Workers;
            for (int i = 0; i < workers.Count; i++)
                if (workers[i].Action == MimoAction.Harvesting && workers[i].TargetNode == null)
                    working++;
            return working;
        }

        void Emit(Vector3 origin)
        {
            // At the cap the puff is dropped, but the caller has already set the next emission
            // time, so the building simply waits another interval.
            if (_puffs.Count >= MaxPuffs) return;
            Puff puff = _pool.Count > 0 ? _pool.Pop() : CreatePuff();
            puff.Origin = origin + new Vector3(
                Random.Range(-0.08f, 0.08f), 0f, Random.Range(-0.08f, 0.08f));
            puff.Age = 0f;
            puff.Size = Random.Range(0.2f, 0.3f);
            puff.Sway = Random.Range(0f, Mathf.PI * 2f);
            // Random rotation makes the three fixed ball offsets look different on every reuse.
            puff.Transform.rotation = Random.rotation;
            puff.Transform.gameObject.SetActive(true);
            _puffs.Add(puff);
        }

        void UpdatePuffs(float dt)
        {
            // Backwards loop so RemoveAt does not skip the next puff.
            for (int i = _puffs.Count - 1; i >= 0; i--)
            {
                Puff puff = _puffs[i];
                puff.Age += dt;
                float t = puff.Age / Life;
                if (t >= 1f)
                {
                    puff.Transform.gameObject.SetActive(false);
                    _pool.Push(puff);
                    // Puff is removed from the list but keeps its objects, now owned by the pool.
                    _puffs.RemoveAt(i);
                    continue;
                }

                // Side wobble of ±0.12, phase-shifted by Sway so puffs from one chimney don't
                // wobble together.
                float drift = 0.12f * Mathf.Sin(puff.Age * Rise + puff.Sway);
                // Rise is linear, wind grows with t²: smoke leaves straight up then bends
                // downwind, ending 0.35 across and 0.15 deep.
                puff.Transform.position = puff.Origin + Vector3.up * (Rise * t)
                    + Wind * (t * t)
                    + new Vector3(drift, 0f, drift * 0.5f);
                // Grows to 3.6 times its starting size at the end of its life; flattened a little
                // vertically.
                float scale = puff.Size * (1f + 2.6f * t);
                puff.Transform.localScale = new Vector3(scale * 1.15f, scale * 0.9f, scale * 1.15f);

                // Fades in over the first fifth of life, then out quadratically: at t = 0.2 alpha
                // is 0.75 × 0.64 = 0.48, and 0 at t = 1.
                float alpha = 0.75f * Mathf.Min(1f, t * 5f) * (1f - t) * (1f - t);
                // One shared block for all renderers, cleared and refilled per puff;
                // SetPropertyBlock keeps the material shared.
                _block.Clear();
                _block.SetColor(BaseColorId, SmokeColor);
                _block.SetFloat(AlphaId, alpha);
                for (int r = 0; r < puff.Renderers.Length; r++)
                    puff.Renderers[r].SetPropertyBlock(_block);
                _puffs[i] = puff;
            }
        }

        Puff CreatePuff()
        {
            // Falls back to the Spirit material when the theme has no smoke material.
            Material material = _game.Theme.Smoke != null ? _game.Theme.Smoke : _game.Theme.Spirit;
            Transform group = new GameObject("Fumée").transform;
            group.SetParent(transform, false);
            Renderer[] renderers = new Renderer[BallsPerPuff];
            for (int i = 0; i < BallsPerPuff; i++)
            {
                Vector3 offset = new Vector3(Random.Range(-0.35f, 0.35f),
                    Random.Range(-0.2f, 0.25f), Random.Range(-0.35f, 0.35f));
                MeshRenderer ball = PrimitiveMeshes.Spawn(group, PrimitiveType.Sphere, material,
                    offset, Vector3.one * Random.Range(0.7f, 1.1f)).GetComponent<MeshRenderer>();
                // Shadows off: many translucent balls casting shadows would darken the ground
                // under every chimney.
                ball.shadowCastingMode = ShadowCastingMode.Off;
                ball.receiveShadows = false;
                renderers[i] = ball;
            }
            return new Puff { Transform = group, Renderers = renderers };
        }
    }
}
