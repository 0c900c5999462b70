using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Les flocons qui tombent en hiver : jusqu'à quelques centaines de petits cubes autour
    /// du point visé par la caméra, dessinés en un seul appel instancié
    /// (<see cref="Graphics.RenderMeshInstanced"/>).
    /// <para>
    /// La matière est une copie blanche de <see cref="VillageTheme.Path"/>, et la quantité de
    /// flocons suit <see cref="SeasonLook.Snowfall"/>.
    /// </para>
    /// </summary>
    public sealed class SnowfallView : MonoBehaviour
    {
        private const int MaxFlakes = 700;

        /// <summary>
        /// La demi-largeur du volume de flocons autour du point visé par la caméra.
        /// </summary>
        private const float Radius = 14f;

        /// <summary>
        /// La hauteur de départ des flocons.
        /// </summary>
        private const float Top = 9f;

        private const float FlakeSize = 0.11f;
        private const float FallSpeed = 1.1f;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private readonly Vector3[] _offsets = new Vector3[MaxFlakes];
        private readonly float[] _speeds = new float[MaxFlakes];
        private readonly float[] _phases = new float[MaxFlakes];
        private readonly Matrix4x4[] _matrices = new Matrix4x4[MaxFlakes];

        private GameBootstrap _game;
        private SeasonLook _season;
        private CameraController _camera;
        private Mesh _mesh;
        private Material _material;
        private RenderParams _params;

        /// <summary>
        /// Prépare la matière des flocons et leurs positions, vitesses et phases de départ.
        /// </summary>
        public void Initialize(GameBootstrap game, SeasonLook season)
        {
            _game = game;
            _season = season;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            _material = new Material(game.Theme.Path) { name = "Flocons" };
            _material.SetColor(BaseColor, Color.white);
            _params = new RenderParams(_material)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
            };
            for (int i = 0; i < MaxFlakes; i++)
            {
                _offsets[i] = new Vector3(Random.Range(-Radius, Radius), Random.Range(0f, Top), Random.Range(-Radius, Radius));
                _speeds[i] = FallSpeed * Random.Range(0.7f, 1.3f);
                _phases[i] = Random.Range(0f, 6.28f);
            }
        }

        private void Update()
        {
            if (!GameSettings.ShowSnowfall)
            {
                return;
            }
            // Snowfall is a 0..1 share of MaxFlakes. Flakes past count are neither moved nor
            // drawn, and they resume where they stopped.
            int count = Mathf.RoundToInt(MaxFlakes * _season.Snowfall);
            if (count <= 0 || !CameraTarget(out Vector3 target))
            {
                return;
            }
            // La chute suit la vitesse du jeu, plafonnée à deux ; le balancement et la
            // rotation suivent l'horloge réelle.
            float dt = Time.deltaTime * (_game.Speed <= 0f ? 0f : Mathf.Min(_game.Speed, 2f));
            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                Vector3 offset = _offsets[i];
                offset.y -= _speeds[i] * dt;
                // Un balancement léger, décalé par flocon.
                offset.x += Mathf.Sin(now * 0.9f + _phases[i]) * 0.25f * dt;
                // A flake that reaches the ground comes back at Top at a new random x and z. The
                // starting y values spread the flakes, so they do not all fall in step.
                if (offset.y < 0f)
                {
                    offset = new Vector3(Random.Range(-Radius, Radius), Top, Random.Range(-Radius, Radius));
                }
                _offsets[i] = offset;
                Vector3 world = target + offset;
                Quaternion rotation = Quaternion.Euler(now * 90f + _phases[i] * 57f, now * 70f, 0f);
                // The offsets stay local to the camera target, so the snow follows the camera.
                // Bend is applied to the world position of each flake.
                _matrices[i] = Matrix4x4.TRS(WorldSpace.Bend(world), rotation, Vector3.one * FlakeSize);
            }
            // A 42-unit box covers the volume of ±14 around the target and its 9-unit height, with
            // room for the bend.
            _params.worldBounds = new Bounds(WorldSpace.Bend(target), Vector3.one * 42f);
            Graphics.RenderMeshInstanced(_params, _mesh, 0, _matrices, count);
        }

        private bool CameraTarget(out Vector3 target)
        {
            if (_camera == null && Camera.main != null)
            {
                Camera.main.TryGetComponent(out _camera);
            }
            target = _camera != null ? _camera.Target : Vector3.zero;
            target.y = 0f;
            return _camera != null;
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                // This material is created in Initialize and belongs to this component, so it is
                // destroyed here.
                Destroy(_material);
            }
        }
    }
}
