// Stand-in for the Unity engine (UnityEngine): meshes, materials, renderers, lights and draw calls that keep their
// state; no renderer, only what the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
    public enum CompareFunction { LessEqual = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>No render pipeline asset: the built-in pipeline.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static AmbientMode ambientMode { get; set; }
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Ids are given out as 1, 2, 3 and so on, in the order names are first asked for, so a
        /// name's id depends on call order; it is stable within a run, but it is not the number
        /// Unity would give.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>Properties by id. A null source gives a blank material (the stand-in has no material assets).</summary>
    public class Material : Object
    {
        // URP Lit, the shader the game's materials use.
        static readonly HashSet<int> LitProperties = new HashSet<int>
        {
            Shader.PropertyToID("_BaseColor"), Shader.PropertyToID("_BaseMap"), Shader.PropertyToID("_Color"),
            Shader.PropertyToID("_MainTex"), Shader.PropertyToID("_Smoothness"),
        };
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            foreach (var p in source._offsets) _offsets[p.Key] = p.Value;
        }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor(BaseColor);
            set => SetColor(BaseColor, value);
        }

        /// <summary>
        /// In Unity, HasProperty asks the material's shader. Here a fixed set of Lit names counts,
        /// and so does any id that has been given a color, float or texture. Setting an unknown
        /// name therefore makes it "exist" here, which Unity would not do.
        /// </summary>
        public bool HasProperty(int nameID) => LitProperties.Contains(nameID) || _colors.ContainsKey(nameID)
            || _floats.ContainsKey(nameID) || _textures.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var c) ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => _floats[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => _textures[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(string name, Vector2 value) => _offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _values[nameID] = value;
        public void Clear() => _values.Clear();

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            _values.Clear();
            if (source != null)
                foreach (var p in source._values) _values[p.Key] = p.Value;
        }
    }

    /// <summary>Arrays are copied in and out like Unity's, so a copy made by Instantiate never shares edits.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        int[][] _triangles = { new int[0] };

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        /// <summary>
        /// The format is only stored. A 16-bit format does not limit vertex counts or triangle
        /// indices here, whereas Unity rejects indices above 65535 under UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _triangles.Length;
            set
            {
                var triangles = new int[value][];
                for (int i = 0; i < value; i++) triangles[i] = i < _triangles.Length ? _triangles[i] : new int[0];
                _triangles = triangles;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            var all = (int[][])_triangles.Clone();
            all[submesh] = triangles.ToArray();
            _triangles = all;
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[_vertices.Length];
            foreach (var triangles in _triangles)
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    Vector3 face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            _normals = sums;
        }

        /// <summary>The stand-in keeps no tangents: nothing draws with them.</summary>
        public void RecalculateTangents() { }

        /// <summary>Unity's built-in primitives: Cube (1 m), Cylinder (0.5 m radius, 2 m high), Plane (10 m, XZ), Quad (1 m, XY).</summary>
        internal static Mesh Primitive(string kind)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();

            void Triangle(int a, int b, int c, Vector3 normal)
            {
                bool flip = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), normal) < 0f;
                t.Add(a); t.Add(flip ? c : b); t.Add(flip ? b : c);
            }

            void Face(Vector3 center, Vector3 normal, float half)
            {
                Vector3 along = normal.y != 0f ? Vector3.forward : Vector3.up;
                Vector3 across = Vector3.Cross(normal, along);
                int first = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 1 || i == 2 ? 1f : -1f, sv = i >= 2 ? 1f : -1f;
                    v.Add(center + across * (su * half) + along * (sv * half));
                    n.Add(normal);
                    uv.Add(new Vector2((su + 1f) * 0.5f, (sv + 1f) * 0.5f));
                }
                Triangle(first, first + 1, first + 2, normal);
                Triangle(first, first + 2, first + 3, normal);
            }

            switch (kind)
            {
                case "Cube":
                    foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                    {
                        Face(axis * 0.5f, axis, 0.5f);
                        Face(-axis * 0.5f, -axis, 0.5f);
                    }
                    break;
                case "Plane":
                    Face(Vector3.zero, Vector3.up, 5f);
                    break;
                case "Quad":
                    Face(Vector3.zero, Vector3.back, 0.5f);
                    break;
                case "Cylinder":
                    const int Segments = 20;
                    for (int s = 0; s <= Segments; s++)
                    {
                        double angle = 2.0 * Math.PI * s / Segments;
                        var radial = new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
                        foreach (float y in new[] { -1f, 1f })
                        {
                            v.Add(radial * 0.5f + Vector3.up * y);
                            n.Add(radial);
                            uv.Add(new Vector2((float)s / Segments, (y + 1f) * 0.5f));
                        }
                    }
                    for (int s = 0; s < Segments; s++)
                    {
                        int a = 2 * s;
                        var outward = (n[a] + n[a + 2]).normalized;
                        Triangle(a, a + 1, a + 3, outward);
                        Triangle(a, a + 3, a + 2, outward);
                    }
                    foreach (float y in new[] { -1f, 1f })
                    {
                        var normal = Vector3.up * y;
                        int center = v.Count;
                        v.Add(normal);
                        n.Add(normal);
                        uv.Add(new Vector2(0.5f, 0.5f));
                        for (int s = 0; s <= Segments; s++)
                        {
                            double angle = 2.0 * Math.PI * s / Segments;
                            float x = (float)Math.Cos(angle), z = (float)Math.Sin(angle);
                            v.Add(new Vector3(x * 0.5f, y, z * 0.5f));
                            n.Add(normal);
                            uv.Add(new Vector2(0.5f + x * 0.5f, 0.5f + z * 0.5f));
                            if (s > 0) Triangle(center, v.Count - 2, v.Count - 1, normal);
                        }
                    }
                    break;
                default:
                    return null;
            }

            var mesh = new Mesh { name = kind, _vertices = v.ToArray(), _normals = n.ToArray(), _uv = uv.ToArray() };
            mesh.SetTriangles(t, 0);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        // Replaced rather than edited: Instantiate copies components field by field.
        MaterialPropertyBlock _block;
        Dictionary<int, MaterialPropertyBlock> _materialBlocks = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? _bounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            var block = new MaterialPropertyBlock();
            block.CopyFrom(source);
            return block;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = Copy(properties);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
            => _materialBlocks = new Dictionary<int, MaterialPropertyBlock>(_materialBlocks) { [materialIndex] = Copy(properties) };

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        internal virtual Mesh MeshForBounds()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>World-space box around the mesh's bounds, unless set.</summary>
        public Bounds bounds
        {
            get
            {
                if (_bounds.HasValue) return _bounds.Value;
                var mesh = MeshForBounds();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 min = local.min, max = local.max;
                Matrix4x4 toWorld = transform.localToWorldMatrix;
                var world = new Bounds(toWorld.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(toWorld.MultiplyPoint3x4(new Vector3(
                        (i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
            set => _bounds = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh MeshForBounds() => sharedMesh;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
        }

        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    /// <summary>Draw calls: nothing is drawn.</summary>
    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld,
            Matrix4x4? prevObjectToWorld = null) { }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged { }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    /// <summary>No timing source: no frame timing is ever available.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
