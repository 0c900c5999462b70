using System.Runtime.CompilerServices;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    // The world never writes a curved position to the simulation; everything on this side speaks the flat
    // plane and goes through here to meet the ground.
    public static class WorldSpace
    {
        private const float Curvature = 3.5f;
        /// <summary>
        /// Infinity means no map is configured yet, and Bend, Normal and TryUnbend then treat the
        /// world as flat.
        /// </summary>
        private static float _radius = float.PositiveInfinity;
        private static Vector3 _center;

        public static float PlanetRadius => _radius;

        public static void Configure(WorldMap map)
        {
            _center = MapCenter(map);
            // The radius is 3.5 times half the larger side, so a 100-wide map gets a radius of 175
            // and its edge bends through 50/175 ≈ 0.29 rad.
            _radius = Curvature * Mathf.Max(map.Width, map.Height) * 0.5f;
        }

        // World is Y-up here, so the flat plane lies in X/Z with its height in Y.
        public static Vector3 FlatTileCenter(GridPos p, float y = 0f) => new Vector3(p.X + 0.5f, y, p.Y + 0.5f);

        public static Vector3 FlatFootprintCenter(Building building, float y = 0f) => new Vector3(building.Origin.X + building.Width * 0.5f, y, building.Origin.Y + building.Height * 0.5f);

        public static Vector3 TileCenter(GridPos p, float y = 0f) => Bend(FlatTileCenter(p, y));

        public static Vector3 FootprintCenter(Building building, float y = 0f) => Bend(FlatFootprintCenter(building, y));

        public static Vector3 MapCenter(WorldMap map) => new Vector3(map.Width * 0.5f, 0f, map.Height * 0.5f);

        // Maps a point of the flat plane onto the display sphere: distance from the centre along the plane
        // becomes arc length, and a height above the plane is held along the sphere's normal.
        public static Vector3 Bend(Vector3 flat)
        {
            var dx = flat.x - _center.x;
            var dz = flat.z - _center.z;
            var reach = Mathf.Sqrt(dx * dx + dz * dz);
            // At the centre the direction is undefined, and the point maps to itself anyway.
            if (reach < 0.00001f || float.IsInfinity(_radius))
                return flat;

            var angle = reach / _radius;
            var height = _radius + flat.y;
            // Dividing by reach turns (dx, dz) into a unit direction scaled to the sphere's
            // horizontal span.
            var scale = height * Mathf.Sin(angle) / reach;
            return new Vector3(
                _center.x + dx * scale,
                height * Mathf.Cos(angle) - _radius,
                _center.z + dz * scale);
        }

        // The outward direction of the display sphere at a point of the flat plane.
        public static Vector3 Normal(Vector3 flat)
        {
            var dx = flat.x - _center.x;
            var dz = flat.z - _center.z;
            var reach = Mathf.Sqrt(dx * dx + dz * dz);
            if (reach < 0.00001f || float.IsInfinity(_radius))
                return Vector3.up;

            var angle = reach / _radius;
            var scale = Mathf.Sin(angle) / reach;
            return new Vector3(dx * scale, Mathf.Cos(angle), dz * scale);
        }

        // Rotation carrying a Y-axis primitive (cube, capsule) onto the sphere at the point, scale untouched.
        public static Quaternion Tilt(Vector3 flat) => Quaternion.FromToRotation(Vector3.up, Normal(flat));

        // Inverse of Bend: which point of the flat plane lies under this ray.
        public static bool TryUnbend(Ray ray, out Vector3 flat)
        {
            flat = default;
            if (float.IsInfinity(_radius))
            {
                // In flat mode, rays level with or pointing away from the ground plane never reach
                // it.
                if (ray.direction.y >= -0.0001f)
                    return false;

                flat = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
                return true;
            }

            // The sphere's centre lies one radius below the map centre, so its top touches the
            // plane there.
            var centre = new Vector3(_center.x, -_radius, _center.z);
            var offset = ray.origin - centre;
            var b = Vector3.Dot(offset, ray.direction);
            var c = offset.sqrMagnitude - _radius * _radius;
            var discriminant = b * b - c;
            if (discriminant < 0f)
                return false;

            // The nearer root is the first point where the ray hits the surface; a negative value
            // means the origin is inside or past the sphere.
            var t = -b - Mathf.Sqrt(discriminant);
            if (t < 0f)
                return false;

            var hit = ray.origin + ray.direction * t - centre;
            var span = Mathf.Sqrt(hit.x * hit.x + hit.z * hit.z);
            // The angle from the top times the radius is the arc length, which turns a sphere
            // point back into a flat distance, as Bend does in reverse.
            var reach = Mathf.Atan2(span, hit.y) * _radius;
            flat = span < 0.00001f
                ? new Vector3(_center.x, 0f, _center.z)
                : new Vector3(_center.x + hit.x / span * reach, 0f, _center.z + hit.z / span * reach);
            return true;
        }
    }

    public static class WorldShapes
    {
        // Instance cap of one Graphics.RenderMeshInstanced call.
        public const int MaxBatch = 1023;
    }
}
