/*
 * Supplies one shared mesh per Unity primitive type, built on first request and reused afterwards.
 * Get looks in a static cache keyed by type. Spheres and capsules are generated by Rounded at unit
 * diameter. Every other type loads Unity's builtin mesh and passes it through Normalized, so it is
 * centred and sized like the matching GameObject primitive. Spawn hangs a cached mesh on a new
 * child object, so spawned shapes of one type share a single mesh and take their size from
 * localScale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PribeVio.Game
{
    // Caches one mesh per primitive type.
    public static class PrimitiveMeshes
    {
        private const int Segments = 16;
        private const int Rings = 10;
        /// <summary>
        /// Entries live for the whole process, and a stored value can be a mesh destroyed since,
        /// which Get treats as missing.
        /// </summary>
        private static readonly Dictionary<PrimitiveType, Mesh> Cache = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Get(PrimitiveType type)
        {
            // The != null test uses Unity's object comparison, so a mesh destroyed after caching
            // is rebuilt rather than returned.
            if (Cache.TryGetValue(type, out var mesh) && mesh != null)
                return mesh;

            mesh = type switch
            {
                PrimitiveType.Sphere => Rounded("Sphere", 0f),
                PrimitiveType.Capsule => Rounded("Capsule", 0.5f),
                _ => Normalized(Resources.GetBuiltinResource<Mesh>(type + ".fbx"), ExpectedSize(type)),
            };

            Cache[type] = mesh;
            return mesh;
        }

        // A sphere of unit diameter; with a stretch the equator ring is doubled and the halves pushed apart.
        private static Mesh Rounded(string name, float stretch)
        {
            // Capsules need one more row because the equator ring is emitted twice: with Rings 10
            // a sphere gets 11 rows and a capsule 12, each of 17 vertices.
            var rowCount = stretch > 0f ? Rings + 2 : Rings + 1;
            // Each row has Segments + 1 vertices because the first and last column share a
            // position but carry u of 0 and 1, which gives the texture a seam.
            var vertices = new Vector3[rowCount * (Segments + 1)];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            var row = 0;
            for (var ring = 0; ring <= Rings; ring++)
            {
                // Only ring Rings / 2 (ring 5) of a stretched mesh runs twice, once per half.
                for (var end = stretch > 0f && ring == Rings / 2 ? 2 : 1; end > 0; end--)
                {
                    var latitude = Mathf.PI * ring / Rings;
                    // Rows above the equator, and the first copy of the equator, move up by
                    // stretch and the rest move down. With stretch 0.5 the radius-0.5 halves end
                    // at y = 1 and y = -1, a 1 by 2 by 1 capsule.
                    var offset = ring < Rings / 2 || (ring == Rings / 2 && end == 2) ? stretch : -stretch;
                    var radiusAtLatitude = Mathf.Sin(latitude);
                    for (var seg = 0; seg <= Segments; seg++)
                    {
                        var longitude = 2f * Mathf.PI * seg / Segments;
                        var unit = new Vector3(radiusAtLatitude * Mathf.Cos(longitude), Mathf.Cos(latitude), radiusAtLatitude * Mathf.Sin(longitude));
                        var index = row * (Segments + 1) + seg;
                        // Normals keep the unit sphere direction after the offset, so the band
                        // between the two equator rows gets horizontal normals like a cylinder
                        // wall.
                        normals[index] = unit;
                        vertices[index] = new Vector3(unit.x * 0.5f, unit.y * 0.5f + offset, unit.z * 0.5f);
                        // v runs from 1 on the top row down to 0 on the bottom row.
                        uvs[index] = new Vector2((float)seg / Segments, 1f - (float)row / (rowCount - 1));
                    }
                    row++;
                }
            }

            var triangles = new List<int>();
            for (var ring = 0; ring < rowCount - 1; ring++)
            {
                for (var seg = 0; seg < Segments; seg++)
                {
                    var a = ring * (Segments + 1) + seg;
                    var b = a + 1;
                    var c = a + Segments + 1;
                    var d = c + 1;
                    // The whole top row sits at the pole, so in the first band the triangle using
                    // two top vertices would be degenerate and is skipped; the last band does the
                    // same at the bottom pole.
                    if (ring != 0)
                    {
                        triangles.Add(a); triangles.Add(b); triangles.Add(d);
                    }
                    if (ring != rowCount - 2)
                    {
                        triangles.Add(a); triangles.Add(d); triangles.Add(c);
                    }
                }
            }

            var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uvs };
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and uvs set above.
            mesh.RecalculateTangents();
            return mesh;
        }

        // What a GameObject primitive measures when scale alone has been applied.
        private static Vector3 ExpectedSize(PrimitiveType type) => type is PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type is PrimitiveType.Capsule or PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;

        // Rescales a builtin mesh to the expected size and centres it on its origin.
        private static Mesh Normalized(Mesh source, Vector3 expectedSize)
        {
            var size = source.bounds.size;
            var center = source.bounds.center;
            // An axis with zero extent keeps scale 1, so the plane, flat in y, is only stretched
            // to 10 in x and z.
            var scale = new Vector3(size.x > 0f ? expectedSize.x / size.x : 1f, size.y > 0f ? expectedSize.y / size.y : 1f, size.z > 0f ? expectedSize.z / size.z : 1f);
            var vertices = source.vertices;
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = Vector3.Scale(vertices[i] - center, scale);

            // The rescaled vertices go into a new mesh, which leaves the builtin resource
            // unchanged.
            var result = Object.Instantiate(source);
            result.name = source.name;
            result.vertices = vertices;
            result.RecalculateBounds();
            return result;
        }

        // A cached mesh under a plain child, sized by its localScale.
        public static GameObject Spawn(Transform parent, PrimitiveType type, Material material, Vector3 localPosition, Vector3 localScale, Quaternion? localRotation = null)
        {
            var go = new GameObject(type.ToString());
            // false keeps the given position, scale and rotation relative to the parent instead of
            // preserving world placement.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = localScale;
            go.transform.localRotation = localRotation ?? Quaternion.identity;
            // sharedMesh hands over the cached instance, so editing it through one object would
            // change every shape of that type.
            go.AddComponent<MeshFilter>().sharedMesh = Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }
    }
}
