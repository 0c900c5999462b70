/*
 * Draws a small orange arrow on the entry tile of each standing building, pointing into it, plus a
 * pulsing arrow for the building being placed. RenderDoors rebuilds its cached instance matrices
 * only when the map version or building count changes, then draws them all in one instanced call.
 * RenderGhostDoor computes its single arrow on each call from the village's preview. Both issue
 * per-frame Graphics calls, so the caller has to invoke them every frame the arrows should show.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace PribeVio.Game
{
    /// <summary>
    /// Les flèches des portes : la case où un mimo sort, marquée au sol, pointant vers le bâtiment.
    /// La flèche du plan en cours clignote ; la simulation n'en sait rien.
    /// </summary>
    internal sealed class DoorMarkers
    {
        private readonly Village _village;
        private readonly Mesh _mesh;
        private readonly RenderParams _doorParams;
        private readonly RenderParams _ghostParams;
        /// <summary>
        /// Cached instance matrices for every drawn door, rebuilt by Refresh.
        /// </summary>
        private readonly List<Matrix4x4> _doors = new List<Matrix4x4>(256);
        /// <summary>
        /// Start at -1 so the first RenderDoors always refreshes.
        /// </summary>
        private int _version = -1;
        private int _buildingCount = -1;

        public DoorMarkers(Village village, Material template, Material ghostDoor)
        {
            _village = village;
            _mesh = ArrowMesh();
            // Own copy of the template, so recolouring it leaves the template alone.
            Material door = new Material(template);
            door.name = "Portes";
            door.hideFlags = HideFlags.DontSave;
            Color orange = new Color(0.98f, 0.55f, 0.18f, 0.85f);
            if (door.HasProperty("_BaseColor")) door.SetColor("_BaseColor", orange);
            else door.color = orange;
            WorldMap map = village.Map;
            // One bounds box covering the whole map, 10 units tall, is shared by every instance
            // for culling.
            Bounds bounds = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            _doorParams = new RenderParams(door)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                worldBounds = bounds
            };
            // La porte du plan en cours a son propre matériau quand il y en a un.
            _ghostParams = new RenderParams(ghostDoor != null ? ghostDoor : door)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                worldBounds = bounds
            };
        }

        public void RenderDoors()
        {
            // Refreshes when either the map version or the number of buildings differs from the
            // last refresh.
            if (_version != _village.MapVersion || _buildingCount != _village.Buildings.Count) Refresh();
            if (_doors.Count > 0) Graphics.RenderMeshInstanced(in _doorParams, _mesh, 0, _doors);
        }

        /// <summary>La flèche de la porte du bâtiment que le joueur est en train de placer.</summary>
        public void RenderGhostDoor(string buildingId, GridPos origin, Facing facing)
        {
            // Draws nothing when the preview gives no door or the building id is unknown.
            if (!_village.PreviewEntry(buildingId, origin, facing, out GridPos door)) return;
            if (!_village.Definitions.TryGetBuilding(buildingId, out BuildingDef def)) return;
            // Footprint size for this facing, used by Inward to tell which side the door is on.
            Village.Footprint(def, facing, out int width, out int height);

            // Pushes the arrow ±0.08 along its direction, which reads as a pulse.
            float pulse = 0.08f * Mathf.Sin(Time.unscaledTime * 5f);
            Graphics.RenderMesh(in _ghostParams, _mesh, 0,
                Arrow(door, Inward(door, origin, width, height), 0.1f, pulse));
        }

        private void Refresh()
        {
            // Stored before the rebuild, so the next call does no work unless something changes
            // again.
            _version = _village.MapVersion;
            _buildingCount = _village.Buildings.Count;
            _doors.Clear();
            IReadOnlyList<Building> buildings = _village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                // Demolished buildings, ground pieces and paths get no arrow.
                if (building.IsDemolished || building.Def.IsGround
                    || building.Def.PathKind != PathKind.None) continue;
                // Placed at height 0.06, below the ghost arrow's 0.1.
                _doors.Add(Arrow(building.EntryTile, Inward(building.EntryTile, building.Origin,
                    building.Width, building.Height), 0.06f, 0f));
            }
        }

        /// <summary>Vers l'intérieur du bâtiment, depuis la case de sa porte.</summary>
        private static Vector3 Inward(GridPos door, GridPos origin, int width, int height)
        {
            // Door left of the footprint points right, and door right of it points left. Otherwise
            // only Y decides: with origin (4,4) and width 2, door (5,3) gives forward and door
            // (5,6) gives back.
            if (door.X < origin.X) return Vector3.right;
            if (door.X >= origin.X + width) return Vector3.left;
            if (door.Y >= origin.Y) return Vector3.back;
            return Vector3.forward;
        }

        private static Matrix4x4 Arrow(GridPos p, Vector3 direction, float height, float push)
        {
            // The centre is moved by push along the direction; this is 0 for placed doors.
            Vector3 center = WorldSpace.FlatTileCenter(p, height) + direction * push;
            // LookRotation puts the mesh's +z tip along the direction, then Tilt matches the bent
            // world.
            Quaternion rotation = WorldSpace.Tilt(center) * Quaternion.LookRotation(direction, Vector3.up);
            return Matrix4x4.TRS(WorldSpace.Bend(center), rotation, Vector3.one);
        }

        private static Mesh ArrowMesh()
        {
            // Une flèche plate à tige, lue à la fois d'en haut et de profil.
            Vector2[] shape =
            {
                new Vector2(-0.13f, -0.42f), new Vector2(-0.13f, 0.02f),
                new Vector2(-0.34f, 0.02f), new Vector2(0f, 0.44f),
                new Vector2(0.34f, 0.02f), new Vector2(0.13f, 0.02f),
                new Vector2(0.13f, -0.42f)
            };
            // Seven outline points: the shaft runs from z -0.42 to 0.02, and the head's tip is at
            // (0, 0.44).
            int count = shape.Length;
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();

            // Le dessus : la tige et la pointe.
            for (int i = 0; i < count; i++) vertices.Add(new Vector3(shape[i].x, 0.05f, shape[i].y));
            // Two triangles form the shaft (0-1-5, 0-5-6) and one forms the head (2-3-4), wound
            // clockwise seen from above so they face up.
            triangles.AddRange(new[] { 0, 1, 5, 0, 5, 6, 2, 3, 4 });

            // Le relief : un mur tout autour, de 5 cm, que l'on voit de profil.
            for (int i = 0; i < count; i++)
            {
                Vector2 a = shape[i];
                Vector2 b = shape[(i + 1) % count];
                // Each wall quad gets four vertices of its own, so RecalculateNormals gives it a
                // flat side normal instead of blending it with the top.
                int v = vertices.Count;
                vertices.Add(new Vector3(a.x, 0.05f, a.y));
                vertices.Add(new Vector3(b.x, 0.05f, b.y));
                vertices.Add(new Vector3(b.x, 0f, b.y));
                vertices.Add(new Vector3(a.x, 0f, a.y));
                triangles.AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
            }

            Mesh mesh = new Mesh();
            mesh.name = "Flèche de porte";
            mesh.hideFlags = HideFlags.DontSave;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Normals and bounds are computed after all vertices and triangles are set.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
