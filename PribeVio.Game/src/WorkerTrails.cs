/*
 * Builds and draws animated dashed paths for the selected building as instanced cubes. Render
 * picks one of two modes. For a hauler base it gathers a route from each production site or depot
 * in hauler range to the base's entry, sorting dashes into active and inactive sets by IsActive.
 * For a harvesting building it keeps one trip per worker, running from the entry to the tile
 * beside that worker's node, plus a bobbing marker over the node. Trips and routes are cached
 * between calls and searched again only when their endpoints or the village map version change;
 * entries not met in a frame are dropped.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace PribeVio.Game
{
    // The dotted path a worker takes from the storehouse to the node it is working, drawn while the
    // site is selected. The moving dashes show the way the goods travel.
    internal sealed class WorkerTrails
    {
        /// <summary>
        /// Cached trail of one worker: Node, Stand, Entry and MapVersion are the inputs Path was
        /// found from, and Seen marks it as still in use this frame.
        /// </summary>
        private sealed class Trip
        {
            public Mimo Mimo;
            public ResourceNode Node;
            public GridPos Stand;
            public GridPos Entry;
            public readonly List<GridPos> Path = new List<GridPos>(128);
            public bool HasPath;
            public bool Seen;
            /// <summary>
            /// -1 makes a new entry's first comparison miss unless the village's map version is
            /// itself -1.
            /// </summary>
            public int MapVersion = -1;
        }

        /// <summary>
        /// Cached path from another building's entry tile (From) to the hauler base's entry tile
        /// (To); IsLink marks a depot rather than a production site.
        /// </summary>
        private sealed class Route
        {
            public Building Other;
            public bool IsLink;
            public GridPos From;
            public GridPos To;
            public readonly List<GridPos> Path = new List<GridPos>(128);
            public bool HasPath;
            public bool Seen;
            /// <summary>
            /// Same starting value as in Trip, so a new route is searched on its first pass.
            /// </summary>
            public int MapVersion = -1;
        }

        /// <summary>
        /// A dash starts every 0.4 units of walked distance; DashLength and BorderLength are the
        /// long sides of the fill and border boxes.
        /// </summary>
        private const float DashPeriod = 0.4f;
        private const float DashLength = 0.18f;
        private const float DashWidth = 0.05f;
        private const float BorderWidth = 0.09f;
        private const float BorderLength = 0.22f;
        /// <summary>
        /// Border boxes sit 0.02 lower and are wider and longer than fill boxes, so each dash shows
        /// an outline.
        /// </summary>
        private const float Lift = 0.13f;
        private const float BorderLift = 0.11f;
        /// <summary>
        /// With DashPeriod 0.4 the dash pattern repeats every 0.4 / 1.1, about 0.36 seconds.
        /// </summary>
        private const float Speed = 1.1f;
        private const float MarkerSize = 0.2f;
        private const float MarkerShadow = 0.28f;
        private const float BushMarkerHeight = 1.5f;
        private const float TreeMarkerHeight = 3.4f;

        private readonly Village _village;
        private readonly Pathfinder _pathfinder;
        private readonly Mesh _mesh;
        private readonly RenderParams _fill;
        private readonly RenderParams _border;
        /// <summary>
        /// Reused each frame: cleared, refilled, then drawn, so their capacity carries over.
        /// </summary>
        private readonly List<Matrix4x4> _fills = new List<Matrix4x4>(512);
        private readonly List<Matrix4x4> _borders = new List<Matrix4x4>(512);
        private readonly RenderParams _active;
        private readonly RenderParams _inactive;
        private readonly List<Matrix4x4> _actives = new List<Matrix4x4>(512);
        private readonly List<Matrix4x4> _inactives = new List<Matrix4x4>(512);
        private readonly List<Trip> _trips = new List<Trip>(8);
        private readonly List<Route> _routes = new List<Route>(32);
        /// <summary>
        /// The building whose trips or routes are cached; both modes share it, so a change of
        /// selection or mode empties the cache of the mode in use.
        /// </summary>
        private Building _building;

        public WorkerTrails(Village village, Material fill, Material border, Material active, Material inactive)
        {
            _village = village;
            // One pathfinder over the village map serves every trip and route search.
            _pathfinder = new Pathfinder(village.Map, village.Settings);
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            // A fixed box over the whole map, 20 units high, serves as the culling bounds of all
            // four draws instead of bounds taken from the instances.
            var bounds = new Bounds(WorldSpace.MapCenter(village.Map), new Vector3(village.Map.Width, 20f, village.Map.Height));
            _fill = new RenderParams(fill) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
            _border = new RenderParams(border) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
            _active = new RenderParams(active) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
            _inactive = new RenderParams(inactive) { shadowCastingMode = ShadowCastingMode.Off, worldBounds = bounds };
        }

        public void Render(Building building)
        {
            // A hauler base takes the route mode and returns early, so a building that is both a
            // base and a harvest site shows only routes.
            if (building != null && building.Def.IsHaulerBase && !building.IsDemolished && !building.IsUnderConstruction)
            {
                _fills.Clear();
                _borders.Clear();
                _actives.Clear();
                _inactives.Clear();
                RenderRoutes(building);
                // In route mode the fill boxes go to _actives or _inactives, depending on whether
                // the route can move goods now.
                Draw(_border, _borders);
                Draw(_fill, _fills);
                Draw(_active, _actives);
                Draw(_inactive, _inactives);
                return;
            }

            // Anything that cannot be shown resets _building, so selecting the same building again
            // starts from an empty trip cache.
            if (building == null || building.IsDemolished || building.IsUnderConstruction || building.Def.HarvestNodeIds.Length == 0)
            {
                _building = null;
                return;
            }

            if (building != _building)
            {
                _building = building;
                _trips.Clear();
            }
            _fills.Clear();
            _borders.Clear();

            // Mark every trip unseen, mark those of current workers, then drop the rest below.
            for (var i = 0; i < _trips.Count; i++)
                _trips[i].Seen = false;

            var time = Time.time;
            var workers = building.Workers;
            for (var i = 0; i < workers.Count; i++)
            {
                var mimo = workers[i];
                var trip = TripOf(mimo);
                trip.Seen = true;
                Refresh(trip, mimo, building);
                if (!trip.HasPath)
                    continue;

                // A worker with no target node is heading back; the negated time makes the dashes
                // move toward the entry instead of toward the node.
                var returning = mimo.TargetNode == null;
                AddTrail(trip, returning ? -time : time);
                if (trip.Node != null && !trip.Node.IsRemoved)
                    AddMarker(trip.Node, time + i * 0.7f);
            }

            // Runs backwards so RemoveAt does not skip the entry that slides into the freed index.
            for (var i = _trips.Count - 1; i >= 0; i--)
                if (!_trips[i].Seen)
                    _trips.RemoveAt(i);

            Draw(_border, _borders);
            Draw(_fill, _fills);
        }

        private Trip TripOf(Mimo mimo)
        {
            for (var i = 0; i < _trips.Count; i++)
                if (_trips[i].Mimo == mimo)
                    return _trips[i];

            // A new worker's trip starts without a path; Refresh fills it in the same frame.
            var trip = new Trip { Mimo = mimo };
            _trips.Add(trip);
            return trip;
        }

        private void Refresh(Trip trip, Mimo mimo, Building building)
        {
            var node = mimo.TargetNode;
            if (node == null || node.IsRemoved)
            {
                if (mimo.CarriedAmount <= 0f)
                    trip.HasPath = false;
                return;
            }

            // A moving worker is judged by where it will stop, so the path is known before it
            // arrives.
            var stand = mimo.IsMoving ? mimo.Destination : mimo.Tile;
            // More than one tile from the node means the worker is not yet beside it; a path found
            // earlier for this same node stays shown, one for another node is hidden.
            if (stand.ChebyshevDistance(node.Pos) > 1)
            {
                if (trip.Node != node)
                    trip.HasPath = false;
                return;
            }
            // Search only when the node, stand tile, entry tile or map version differs from what
            // Path was found for.
            if (trip.Node == node && trip.Stand == stand && trip.Entry == building.EntryTile && trip.MapVersion == _village.MapVersion)
                return;

            trip.Node = node;
            trip.Stand = stand;
            trip.Entry = building.EntryTile;
            trip.MapVersion = _village.MapVersion;
            // A failed search leaves HasPath false and the trail hidden.
            trip.HasPath = _pathfinder.TryFindPath(building.EntryTile, stand, trip.Path, preferPaths: true);
        }

        private void AddTrail(Trip trip, float phase)
        {
            // Repeat keeps the shift in [0, 0.4) even for a negative phase: phase -1 gives -1.1,
            // which wraps to 0.1.
            var shift = Mathf.Repeat(phase * Speed, DashPeriod);
            float walked = 0f;
            var from = WorldSpace.FlatTileCenter(trip.Entry);

            // One pass more than Path has tiles, so the last step runs from the final tile toward
            // the node.
            for (var i = 0; i <= trip.Path.Count; i++)
            {
                Vector3 to;
                if (i < trip.Path.Count)
                    to = WorldSpace.FlatTileCenter(trip.Path[i]);
                else
                {
                    // The centre is blocked, so the mark in its neighbouring cell stops half a cell short.
                    var mark = WorldSpace.FlatTileCenter(trip.Node.Pos);
                    to = Vector3.Lerp(from, mark, 0.55f);
                }

                // walked carries the distance so far, so dash spacing continues across corners
                // instead of restarting at each tile.
                AddSegment(from, to, walked, shift);
                walked += Vector3.Distance(from, to);
                from = to;
            }
        }

        private void AddSegment(Vector3 from, Vector3 to, float start, float offset) => AddSegment(from, to, start, offset, _fills);

        private void AddSegment(Vector3 from, Vector3 to, float start, float offset, List<Matrix4x4> fills)
        {
            var length = Vector3.Distance(from, to);
            // Skipping tiny steps also keeps the division and LookRotation away from a zero
            // vector.
            if (length < 0.01f)
                return;

            var direction = (to - from) / length;
            // Both ends lie on the flat plane at y 0, so this turns only about the vertical and
            // lines the box's long z side up with the step.
            var flat = Quaternion.LookRotation(direction);
            // The smallest s at or after start with s - offset a whole multiple of DashPeriod;
            // start 1.0 and offset 0.1 give ceil(0.9 / 0.4) = 3, so dashes fall at 1.3, 1.7, 2.1
            // while below start + length.
            var first = offset + Mathf.Ceil((start - offset) / DashPeriod) * DashPeriod;
            for (var s = first; s < start + length; s += DashPeriod)
            {
                var p = from + direction * (s - start);
                // The box is aimed along the step on the flat plane, then tilted onto the sphere
                // normal there, and Bend moves its centre onto the curved ground.
                var laid = WorldSpace.Tilt(p) * flat;
                _borders.Add(Matrix4x4.TRS(WorldSpace.Bend(p + new Vector3(0f, BorderLift, 0f)), laid, new Vector3(BorderWidth, 0.025f, BorderLength)));
                fills.Add(Matrix4x4.TRS(WorldSpace.Bend(p + new Vector3(0f, Lift, 0f)), laid, new Vector3(DashWidth, 0.03f, DashLength)));
            }
        }

        private void RenderRoutes(Building warehouse)
        {
            // Same cache pattern as the trip mode: reset on a new base, mark, refresh, sweep, then
            // lay dashes.
            if (warehouse != _building)
            {
                _building = warehouse;
                _routes.Clear();
            }

            for (var i = 0; i < _routes.Count; i++)
                _routes[i].Seen = false;

            var buildings = _village.Buildings;
            for (var i = 0; i < buildings.Count; i++)
            {
                var building = buildings[i];
                if (building == warehouse || building.IsDemolished || building.IsUnderConstruction)
                    continue;

                // A building that is both a production site and a depot counts as production, so
                // it is not a link.
                var production = building.Def.IsProductionSite;
                var source = building.Def.IsDepot && !building.Def.IsStarterCrate;
                if (!production && !source)
                    continue;
                if (!_village.IsInHaulerRange(warehouse, building))
                    continue;

                var route = RouteTo(building);
                route.Seen = true;
                // Set before the cache check, so it follows the building's kind every frame even
                // when no new search runs.
                route.IsLink = !production;
                if (route.From == building.EntryTile && route.To == warehouse.EntryTile && route.MapVersion == _village.MapVersion)
                    continue;

                route.From = building.EntryTile;
                route.To = warehouse.EntryTile;
                route.MapVersion = _village.MapVersion;
                route.HasPath = _pathfinder.TryFindPath(route.From, route.To, route.Path, preferPaths: true);
            }

            for (var i = _routes.Count - 1; i >= 0; i--)
                if (!_routes[i].Seen)
                    _routes.RemoveAt(i);

            // Computed once, so all production routes move in step, while link routes get shift 0
            // and their dashes stand still.
            var phase = Mathf.Repeat(Time.time * Speed, DashPeriod);
            for (var i = 0; i < _routes.Count; i++)
            {
                var route = _routes[i];
                if (!route.HasPath)
                    continue;

                var active = IsActive(warehouse, route);
                var into = active ? _actives : _inactives;
                var shift = route.IsLink ? 0f : phase;
                var from = WorldSpace.FlatTileCenter(route.From);
                float walked = 0f;
                // Unlike trips there is no closing step, so the dashes end at the last tile of
                // Path.
                for (var j = 0; j < route.Path.Count; j++)
                {
                    var to = WorldSpace.FlatTileCenter(route.Path[j]);
                    AddSegment(from, to, walked, shift, into);
                    walked += Vector3.Distance(from, to);
                    from = to;
                }
            }
        }

        /// <summary>
        /// Checks each resource in order and stops at the first that can move now. A production
        /// route is active when the other building holds a resource the base has room for. A link
        /// also counts the reverse direction, but only for resources both sides accept. Either side
        /// lacking storage makes the route inactive.
        /// </summary>
        private bool IsActive(Building warehouse, Route route)
        {
            var hub = warehouse.Storage;
            var other = route.Other.Storage;
            if (hub == null || other == null)
                return false;

            var resources = _village.Definitions.Resources;
            for (var i = 0; i < resources.Count; i++)
            {
                var res = resources[i];
                if (route.IsLink)
                {
                    if (!hub.Accepts(res) || !other.Accepts(res))
                        continue;
                    if (hub.Available(res) > 0f && other.FreeFor(res) > 0f || other.Available(res) > 0f && hub.FreeFor(res) > 0f)
                        return true;
                }
                else if (other.Available(res) > 0f && hub.FreeFor(res) > 0f)
                    return true;
            }
            return false;
        }

        private Route RouteTo(Building other)
        {
            for (var i = 0; i < _routes.Count; i++)
                if (_routes[i].Other == other)
                    return _routes[i];

            var route = new Route { Other = other };
            _routes.Add(route);
            return route;
        }

        private void AddMarker(ResourceNode node, float time)
        {
            // Nodes whose resource id is "wood" get the tree height, all others the bush height.
            var rest = node.Def.ResourceId == "wood" ? TreeMarkerHeight : BushMarkerHeight;
            // Bobs up to 0.12 above and below the rest height.
            var at = WorldSpace.FlatTileCenter(node.Pos) + new Vector3(0f, rest + 0.12f * Mathf.Sin(time * 3f), 0f);
            // The fixed tilt is applied first, then spin turns the shape 90 degrees per second
            // about the vertical, and Tilt carries both onto the sphere.
            var diamond = Quaternion.Euler(35.264f, 0f, 45f);
            var spin = Quaternion.Euler(0f, time * 90f, 0f);
            _fills.Add(Matrix4x4.TRS(WorldSpace.Bend(at), WorldSpace.Tilt(at) * spin * diamond, Vector3.one * MarkerSize));

            // A flat square turned 45 degrees lies under the node at dash height, drawn with the
            // border material.
            var ground = WorldSpace.FlatTileCenter(node.Pos) + new Vector3(0f, Lift, 0f);
            _borders.Add(Matrix4x4.TRS(WorldSpace.Bend(ground), WorldSpace.Tilt(ground) * Quaternion.Euler(0f, 45f, 0f), new Vector3(MarkerShadow, 0.03f, MarkerShadow)));
        }

        private void Draw(RenderParams renderParams, List<Matrix4x4> matrices)
        {
            // Submits in chunks of at most MaxBatch; 2500 matrices become calls of 1023, 1023 and
            // 454 starting at 0, 1023 and 2046, and an empty list makes no call.
            for (var i = 0; i < matrices.Count; i += WorldShapes.MaxBatch)
                Graphics.RenderMeshInstanced(renderParams, _mesh, 0, matrices, Mathf.Min(WorldShapes.MaxBatch, matrices.Count - i), i);
        }
    }
}
