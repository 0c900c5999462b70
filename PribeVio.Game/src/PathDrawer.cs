using System;
using System.Collections.Generic;
using UnityEngine;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Game
{
    /// <summary>
    /// L'outil de tracé des chemins. Il garde l'ancre du tracé en cours
    /// et vérifie chaque case avec la même règle que la simulation,
    /// pour ne jamais proposer un point hors de portée.
    /// </summary>
    public sealed class PathDrawer
    {
        /// <summary>
        /// Only the four axis directions: a segment is always a straight horizontal or vertical
        /// line.
        /// </summary>
        private static readonly GridPos[] Directions =
        {
            new GridPos(1, 0), new GridPos(-1, 0),
            new GridPos(0, 1), new GridPos(0, -1),
        };

        /// <summary>Longueur maxi d'un segment avant un nouveau point d'ancrage.</summary>
        public const int MaxSegmentLength = 16;

        private readonly Village _village;
        private readonly Mesh _mesh;
        private readonly RenderParams _candidateParams;
        private readonly RenderParams _anchorParams;
        private readonly RenderParams _guideParams;
        private readonly RenderParams _rimParams;
        private readonly RenderParams _haloParams;
        private readonly List<GridPos> _candidates = new List<GridPos>(64);
        private readonly List<Matrix4x4> _candidateMatrices = new List<Matrix4x4>(64);
        /// <summary>
        /// -1 never equals a map version, so the first refresh always happens.
        /// </summary>
        private int _candidatesVersion = -1;
        public PathKind Kind { get; set; } = PathKind.Dirt;

        public PathDrawer(Village village, VillageTheme theme)
        {
            _village = village;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Quad);
            var map = village.Map;
            var b = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            _candidateParams = new RenderParams(theme.PathCandidate) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = b };
            _anchorParams = new RenderParams(Tinted(theme.PathAnchor, new Color(0.95f, 0.93f, 0.87f, 0.95f))) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = b };
            _rimParams = new RenderParams(Tinted(theme.PathAnchor, new Color(0.25f, 0.2f, 0.15f, 0.9f))) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = b };
            // Both tinted materials are new copies, so changing the render queue does not affect
            // the theme material.
            if (_anchorParams.material != null && _rimParams.material != null)
            {
                // Le fond sombre d'abord, la case par-dessus : sinon la toute
                // première case est cachée par son propre contour.
                _anchorParams.material.renderQueue = _rimParams.material.renderQueue + 1;
            }
            _guideParams = new RenderParams(theme.GoldHeart) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = b };
            _haloParams = new RenderParams(Tinted(theme.PathAnchor, new Color(1f, 0.8f, 0.25f, 0.45f))) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = b };
        }

        private static Material Tinted(Material source, Color color)
        {
            return source == null ? null : new Material(source) { color = color };
        }

        public bool HasAnchor { get; private set; }
        public GridPos Anchor { get; private set; }
        /// <summary>Dessine aussi un marqueur sous cette case (axes de départ et d'arrivée).</summary>
        public GridPos GuideCorner { get; set; }
        public bool HasGuide { get; set; }
        public bool RestartedElsewhere { get; private set; }

        /// <summary>Vrai si la dernière case visée est sur le terrain d'une fête en cours.</summary>
        public bool TappedFestivalGround { get; private set; }

        /// <summary>La raison du dernier champ tapé hors d'atteinte, pour l'expliquer.</summary>
        public PlacementResult Refusal { get; private set; }
        public ResourceDef RefusalMissing { get; private set; }

        public void Begin()
        {
            HasAnchor = false;
            TappedFestivalGround = false;
            RestartedElsewhere = false;
            Refusal = PlacementResult.Ok;
            RefusalMissing = null;
        }

        /// <returns>True si le toucher a choisi un terrain valide.</returns>
        public bool OnTileTapped(GridPos tile)
        {
            TappedFestivalGround = _village.IsOnFestivalGround(tile, 1, 1);
            RestartedElsewhere = false;
            // Chaque toucher recalcule la raison : sinon un refus resterait
            // affiché alors que la case choisie est bonne.
            Refusal = PlacementResult.Ok;
            RefusalMissing = null;
            // Tapping the anchor again clears it and reports the tap as not choosing any ground.
            if (HasAnchor && tile == Anchor)
            {
                HasAnchor = false;                   // retoucher l'ancre annule
                return false;
            }

            // The map may have changed since the candidates were computed; a stale list could
            // accept a tile that is now blocked.
            if (HasAnchor && _candidatesVersion != _village.MapVersion)
            {
                RefreshCandidates();
            }

            if (HasAnchor && _candidates.Contains(tile))
            {
                ApplySegment(Anchor, tile);
                Anchor = tile;                       // on continue depuis ici
            }
            else
            {
                // A tap outside the candidates starts a new anchor, which is kept only if a path
                // may be placed on that tile.
                var restarting = HasAnchor;
                var result = _village.CanPlacePath(tile, Kind, out var missing);
                HasAnchor = result == PlacementResult.Ok;
                // On festival ground no refusal is stored, so the festival message is shown
                // instead.
                if (!HasAnchor && !TappedFestivalGround)
                {
                    Refusal = result;
                    RefusalMissing = missing;
                }
                RestartedElsewhere = restarting && HasAnchor;
                Anchor = tile;
            }

            if (HasAnchor)
            {
                RefreshCandidates();
            }
            return true;
        }

        private void RefreshCandidates()
        {
            _candidatesVersion = _village.MapVersion;
            _candidates.Clear();
            _candidateMatrices.Clear();

            // Dallage : la case de départ compte aussi si elle n'est pas encore
            // en pierre. On s'arrête à la première case de trop plutôt que de
            // refuser tout le segment.
            var remaining = Kind == PathKind.Stone
                ? _village.PavableTiles - (IsNewPaving(Anchor) ? 1 : 0)
                : int.MaxValue;

            foreach (var dir in Directions)
            {
                var pavedHere = 0;
                // Each direction is walked outward up to 16 tiles and stops at the first tile the
                // simulation rejects.
                for (var step = 1; step <= MaxSegmentLength; step++)
                {
                    var p = new GridPos(Anchor.X + dir.X * step, Anchor.Y + dir.Y * step);
                    if (!Accepts(p))
                    {
                        break;                          // arrêt au premier obstacle
                    }

                    if (IsNewPaving(p))
                    {
                        // Example: with 3 pavable tiles and a new starting tile, remaining is 2,
                        // so each direction offers at most 2 new pavings; already paved tiles and
                        // tiles under buildings do not count.
                        if (++pavedHere > remaining)
                        {
                            break;
                        }
                    }

                    _candidates.Add(p);
                    _candidateMatrices.Add(Marker(p, .06f));
                }
            }
        }

        /// <summary>
        /// Vrai pour une case qui recevrait de la pierre sans en avoir déjà.
        /// Une case sous un bâtiment ne compte pas : le sol ne bouge pas.
        /// </summary>
        private bool IsNewPaving(GridPos p)
        {
            return Kind == PathKind.Stone
                && _village.Map.InBounds(p)
                && _village.Map.GetPathKind(p) != PathKind.Stone
                && !_village.TryGetBuilding(_village.Map.GetBuildingId(p), out _);
        }

        /// <summary>Même règle que la simulation pour poser un chemin.</summary>
        private bool Accepts(GridPos p)
            => _village.CanPlacePath(p, Kind, out _) == PlacementResult.Ok;

        /// <summary>
        /// Pose le segment de <paramref name="from"/> à <paramref name="to"/>.
        /// Les deux points sont sur une même ligne : on pose chaque case
        /// de l'un à l'autre, extrémités comprises.
        /// </summary>
        private void ApplySegment(GridPos from, GridPos to)
        {
            var sx = Math.Sign(to.X - from.X);
            var sy = Math.Sign(to.Y - from.Y);
            var tile = from;
            while (true)
            {
                // The result is ignored; the tiles come from the candidate list and were already
                // checked against the same rule.
                _village.TryPlacePath(tile, Kind);
                // Stopping on equality relies on from and to sharing a row or column, otherwise
                // the loop would never reach to.
                if (tile == to) break;
                tile = tile.Offset(sx, sy);
            }
        }

        public void Render()
        {
            if (HasAnchor)
            {
                // The candidates are rebuilt when the map changes, so no tile built over since is
                // offered.
                if (_candidatesVersion != _village.MapVersion)
                {
                    RefreshCandidates();
                }

                if (_candidateMatrices.Count > 0)
                {
                    Graphics.RenderMeshInstanced(in _candidateParams, _mesh, 0, _candidateMatrices);
                }

                // The dark rim, a little wider, then the anchor tile over it.
                Graphics.RenderMesh(in _rimParams, _mesh, 0, Marker(Anchor, 0.08f, 1.05f));
                Graphics.RenderMesh(in _anchorParams, _mesh, 0, Marker(Anchor, 0.08f));
            }

            if (HasGuide)
            {
                Graphics.RenderMesh(in _haloParams, _mesh, 0, Marker(GuideCorner, 0.06f, 1.25f));
                Graphics.RenderMesh(in _guideParams, _mesh, 0, Marker(GuideCorner, 0.1f, 0.6f));
            }
        }

        // Un repère plat posé sur la case, juste au-dessus du sol.
        private static Matrix4x4 Marker(GridPos p, float height, float size = 0.9f)
            => Matrix4x4.TRS(
                WorldSpace.TileCenter(p, height * 0.5f + 0.03f),
                WorldSpace.Tilt(WorldSpace.FlatTileCenter(p, 0f)),
                new Vector3(size, height, size));

    }
}
