/*
 * Places the sun and two moon spheres on a shell around the map center and, every frame, sets the
 * sun light, one directional light per moon and a flat ambient color. Initialize must run before
 * Update: it stores the center, finds the sun light, creates the moon lights and discs, and
 * switches ambient mode to flat. Update reads the game's smoothed hour, gets angles, elevation and
 * moon illumination from Sim.Sky, and moves each body through Place. In showcase mode everything
 * is frozen at fixed angles instead. One MaterialPropertyBlock is reused to tint the moon discs
 * without editing their shared material.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using Sim = PribeVio.Simulation.Core;

namespace PribeVio.Game
{
    /// <summary>
    /// Le ciel : le soleil et les deux lunes, placés en disques autour du centre de la carte
    /// selon leur course (voir <see cref="Sim.Sky"/>), avec la lumière du soleil, une lumière
    /// directionnelle par lune et la lumière ambiante qui suit l'heure.
    /// </summary>
    public sealed class SkyView : MonoBehaviour
    {
        /// <summary>
        /// Radius of the shell: each disc sits this far from the map center along the direction its
        /// light comes from.
        /// </summary>
        private const float Distance = 350f;
        private const float LightStepDegrees = 0.5f;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private static readonly Color NightAmbient = new Color(0.26f, 0.30f, 0.46f);
        private static readonly Color DayAmbient = new Color(0.55f, 0.58f, 0.62f);
        private static readonly Color DawnSun = new Color(1f, 0.62f, 0.40f);
        private static readonly Color DaySun = new Color(1f, 0.96f, 0.88f);
        private static readonly Color BlueMoonLight = new Color(0.5f, 0.66f, 1f);
        private static readonly Color RedMoonLight = new Color(1f, 0.46f, 0.42f);

        public const float ShowcaseYaw = 215f;

        // Les positions fixes du soleil et des lunes dans la vitrine.
        private const float ShowcaseSunAngle = 5f;
        private const float ShowcaseSunYaw = 33f;

        private const float ShowcaseBlueAngle = 2.5f;
        private const float ShowcaseBlueYaw = 14f;
        private const float ShowcaseRedAngle = 4f;
        private const float ShowcaseRedYaw = 51f;
        private const float ShowcaseLightAngle = 55f;
        private const float ShowcaseScale = 1.6f;
        /// <summary>
        /// Guards the one-time enlargement in ShowcaseSky; without it the scale would be multiplied
        /// again every frame.
        /// </summary>
        private bool _showcaseScaled;

        private GameBootstrap _game;
        private Light _sun;
        private Light _blueLight;
        private Light _redLight;
        private Transform _sunDisc;
        private Renderer _blueMoon;
        private Renderer _redMoon;
        /// <summary>
        /// Shared by both moons; each use reads the renderer's current block first, so other
        /// properties already set on it are kept.
        /// </summary>
        private MaterialPropertyBlock _block;
        private Vector3 _center;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _center = WorldSpace.MapCenter(game.Village.Map);
            _block = new MaterialPropertyBlock();

            // Falls back to any Light in the scene, and may still end up null, which is why every
            // use of _sun is null-checked.
            _sun = RenderSettings.sun != null ? RenderSettings.sun : FindAnyObjectByType<Light>();
            _blueLight = CreateMoonLight("Lumière de la lune bleue", BlueMoonLight);
            _redLight = CreateMoonLight("Lumière de la lune rouge", RedMoonLight);

            VillageTheme theme = game.Theme;
            _sunDisc = CreateDisc("Soleil", theme.Sun, 28f).transform;
            _blueMoon = CreateDisc("Lune bleue", theme.BlueMoon, 16f).GetComponent<Renderer>();
            _redMoon = CreateDisc("Lune rouge", theme.RedMoon, 11f).GetComponent<Renderer>();

            // Une lumière ambiante uniforme, réglée à chaque image.
            RenderSettings.ambientMode = Rendering.AmbientMode.Flat;
        }

        private void Update()
        {
            if (_game.IsShowcase)
            {
                ShowcaseSky();
                return;
            }
            double hours = _game.SmoothHours;

            float sunAngle = Sim.Sky.SunAngle(hours);
            float sunHeight = Sim.Sky.Elevation(sunAngle);
            if (_sun != null)
            {
                // Only the light's rotation is snapped to 0.5° steps, e.g. 37.3° gives round(74.6)
                // = 75, so 37.5°; the disc below uses the unrounded angle.
                float sunApplied = Mathf.Round(sunAngle / LightStepDegrees) * LightStepDegrees;
                _sun.transform.rotation = Quaternion.Euler(sunApplied, 35f, 0f);
                // Full strength once sunHeight reaches 1/3, zero at or below the horizon; e.g.
                // sunHeight 0.1 gives 0.3 × 1.3 = 0.39.
                _sun.intensity = Mathf.Clamp01(sunHeight * 3f) * 1.3f;
                _sun.color = Color.Lerp(DawnSun, DaySun, Mathf.Clamp01(sunHeight * 2f));
            }
            Place(_sunDisc, Quaternion.Euler(sunAngle, 35f, 0f));

            // Night factor: 0.8 when sunHeight is 0, 1 at or below -0.05, and 0 from 0.2 upward;
            // it scales both moon lights.
            float night = 1f - Mathf.Clamp01(sunHeight * 4f + 0.2f);
            float blue = UpdateMoon(Sim.Moon.Blue, _blueMoon, _blueLight, hours, 15f, night);
            // The red moon's yaw reuses ShowcaseLightAngle (55°), while the blue moon uses 15°.
            float red = UpdateMoon(Sim.Moon.Red, _redMoon, _redLight, hours, ShowcaseLightAngle, night);
            // Blend weight clamp01(2h + 0.2): pure night color (tinted by each moon's returned
            // strength) below h = -0.1, full day ambient from h = 0.4.
            RenderSettings.ambientLight = Color.Lerp(
                NightAmbient + BlueMoonLight * (0.18f * blue) + RedMoonLight * (0.18f * red),
                DayAmbient, Mathf.Clamp01(sunHeight * 2f + 0.2f));

            // Le plein jour permanent, réglable dans les options : le soleil reste haut et
            // les lunes n'éclairent plus.
            if (GameSettings.ConstantDaylight)
            {
                if (_sun != null)
                {
                    _sun.transform.rotation = Quaternion.Euler(ShowcaseLightAngle, 35f, 0f);
                    _sun.intensity = 1.3f;
                    _sun.color = DaySun;
                }
                // This runs after the normal pass, so it overrides its values; the moon discs have
                // still been moved and tinted by UpdateMoon.
                _blueLight.intensity = 0f;
                _redLight.intensity = 0f;
                RenderSettings.ambientLight = DayAmbient;
            }
        }

        /// <summary>
        /// Le ciel figé de la vitrine : des disques agrandis une fois, posés à des positions
        /// fixes, et une lumière de plein jour.
        /// </summary>
        private void ShowcaseSky()
        {
            if (!_showcaseScaled)
            {
                _showcaseScaled = true;
                _sunDisc.localScale *= ShowcaseScale;
                _blueMoon.transform.localScale *= ShowcaseScale;
                _redMoon.transform.localScale *= ShowcaseScale;
            }
            if (_sun != null)
            {
                _sun.transform.rotation = Quaternion.Euler(ShowcaseLightAngle, ShowcaseSunYaw, 0f);
                _sun.intensity = 1.3f;
                _sun.color = DaySun;
            }
            // Le disque du soleil reste bas sur l'horizon, dans la même direction que la
            // lumière.
            Place(_sunDisc, Quaternion.Euler(ShowcaseSunAngle, ShowcaseSunYaw, 0f));
            ShowcaseMoon(_blueMoon, _blueLight, ShowcaseBlueAngle, ShowcaseBlueYaw);
            ShowcaseMoon(_redMoon, _redLight, ShowcaseRedAngle, ShowcaseRedYaw);
            RenderSettings.ambientLight = DayAmbient;
        }

        private void ShowcaseMoon(Renderer disc, Light light, float angle, float yaw)
        {
            Place(disc.transform, Quaternion.Euler(angle, yaw, 0f));
            disc.GetPropertyBlock(_block);
            // Computed from the shared material's color each frame, so the 1.1 brightening does
            // not compound.
            _block.SetColor(BaseColor, disc.sharedMaterial.GetColor(BaseColor) * 1.1f);
            disc.SetPropertyBlock(_block);
            light.intensity = 0f;
        }

        private float UpdateMoon(Sim.Moon moon, Renderer disc, Light light, double hours, float yaw, float night)
        {
            float moonAngle = Sim.Sky.MoonAngle(moon, hours);
            Quaternion rotation = Quaternion.Euler(moonAngle, yaw, 0f);
            Place(disc.transform, rotation);

            float illumination = Sim.Sky.Illumination(moon, hours);
            // Elevation tripled and clamped, times a 0.35–1 factor from illumination; e.g.
            // elevation 0.2 and illumination 0.5 give 0.6 × 0.675 = 0.405.
            float strength = Mathf.Clamp01(Sim.Sky.Elevation(moonAngle) * 3f) * (0.35f + 0.65f * illumination);

            disc.GetPropertyBlock(_block);
            // The disc's color is dimmed to 35 % for an unlit moon and raised to 120 % for a full
            // one.
            _block.SetColor(BaseColor, disc.sharedMaterial.GetColor(BaseColor) * Mathf.Lerp(0.35f, 1.2f, illumination));
            disc.SetPropertyBlock(_block);

            light.transform.rotation = rotation;
            light.intensity = 0.55f * strength * night;
            // The returned value is what Update uses to tint the night ambient color.
            return strength * night;
        }

        private void Place(Transform body, Quaternion rotation)
        {
            // A positive pitch lifts the point above the center (rotated -forward has y = sin
            // angle), and the body ends up opposite the light's forward direction, where the light
            // appears to come from.
            body.position = _center + rotation * -Vector3.forward * Distance;
        }

        private Light CreateMoonLight(string name, Color color)
        {
            var go = new GameObject(name);
            // Parented to this object without keeping world position, so the light starts at the
            // parent's local origin.
            go.transform.SetParent(transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.shadows = LightShadows.None;
            return light;
        }

        private GameObject CreateDisc(string name, Material material, float size)
        {
            // Discs are spheres scaled to the given diameter, with shadow casting and receiving
            // both turned off below.
            GameObject disc = PrimitiveMeshes.Spawn(transform, PrimitiveType.Sphere, material, Vector3.zero, Vector3.one * size);
            disc.name = name;
            var renderer = disc.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return disc;
        }
    }
}
