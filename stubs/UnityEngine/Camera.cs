// Stand-in for the Unity engine (UnityEngine): Camera with real projection (perspective or orthographic, full-screen
// viewport); no renderer, only what the game calls. Cameras with a targetTexture render nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds a camera's projection from its transform: world points are moved into the camera's
    /// frame and scaled by orthographicSize or by depth times tan(fieldOfView/2), and
    /// ScreenPointToRay goes the other way from the near plane. Pixel size comes from
    /// targetTexture, else Screen, and aspect is width over height unless it is assigned. For
    /// example, 1280 by 720 gives about 1.778. The main and allCameras properties first purge
    /// destroyed cameras from the shared list and keep only active ones.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> cameras = new List<Camera>();

        private float? _aspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect
        {
            get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => _aspect = value;
        }

        public static Camera main
        {
            get
            {
                foreach (Camera c in Live())
                    if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras => Live().ToArray();

        private static List<Camera> Live()
        {
            cameras.RemoveAll(c => c.destroyed);
            return cameras.FindAll(c => c.isActiveAndEnabled);
        }

        // Camera space as Unity's worldToCameraMatrix: right-handed, looking down -z.
        internal Matrix4x4 WorldToCameraMatrix() =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        // OpenGL-style clip space, as Unity's projectionMatrix.
        internal Matrix4x4 ProjectionMatrix()
        {
            float n = nearClipPlane, f = farClipPlane;
            var m = new Matrix4x4();
            if (orthographic)
            {
                m.m00 = 1f / (orthographicSize * aspect);
                m.m11 = 1f / orthographicSize;
                m.m22 = -2f / (f - n);
                m.m23 = -(f + n) / (f - n);
                m.m33 = 1f;
            }
            else
            {
                float cot = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = cot / aspect;
                m.m11 = cot;
                m.m22 = -(f + n) / (f - n);
                m.m23 = -2f * f * n / (f - n);
                m.m32 = -1f;
            }
            return m;
        }

        // x, y in 0..1 from the bottom left; z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float depth = local.z;
            float halfHeight = orthographic ? orthographicSize : depth * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfWidth = halfHeight * aspect;
            return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, depth);
        }

        // Pixels from the bottom left of the screen.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // The ray starts on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = 2f * pos.x / pixelWidth - 1f, ny = 2f * pos.y / pixelHeight - 1f;
            Quaternion rotation = transform.rotation;
            Vector3 eye = transform.position;
            if (orthographic)
            {
                var offset = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(eye + rotation * offset, rotation * Vector3.forward);
            }
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var direction = new Vector3(nx * tan * aspect, ny * tan, 1f);
            return new Ray(eye + rotation * (direction * nearClipPlane), rotation * direction);
        }
    }
}
