/*
 * Draws a marker for each reserved site on the village map and hides it while a building stands on
 * that site. Each marker is a group of four flagged stakes at the plot's corners, joined by four
 * thin bands along its edges. Update rebuilds every group when the village instance or the site
 * count changes, then once per second turns each group on or off. The groups sit in the same order
 * as `village.Map.Sites`, and the visibility loop relies on that. `Initialize` must run before the
 * first `Update`, because `_game` and `_block` are only set there.
 */
using System.Collections.Generic;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    ///     Signalement du futur puits de pierre et du futur puits de minerai. Quatre petits
    ///     jalons aux coins du terrain marquent l'emplacement reserve par l'amenagement ;
    ///     ils disparaissent des qu'un batiment y est construit. La
    ///     doublure de la carte reste intacte : eux vivent un cran au-dessus du sol, a la
    ///     maniere des reperes de chantier.
    /// </summary>
    public sealed class ReservedSitesView : MonoBehaviour
    {
        /// <summary>
        /// This interval is measured in unscaled seconds, so visibility still updates while game
        /// time is paused or slowed.
        /// </summary>
        private const float RefreshSeconds = 1f;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color StoneFlag = new(0.72f, 0.74f, 0.78f);
        private static readonly Color OreFlag = new(0.86f, 0.48f, 0.22f);
        private static readonly Color Frame = new(1f, 0.96f, 0.82f);
        /// <summary>
        /// Holds one root per site, at the same index as the site in `village.Map.Sites`.
        /// </summary>
        private readonly List<GameObject> _markers = new();

        private GameBootstrap _game;

        private MaterialPropertyBlock _block;
        /// <summary>
        /// Used only for the `ReferenceEquals` identity test. `Clear` resets it to null, so the
        /// next frame that has a village rebuilds the markers.
        /// </summary>
        private object _village;
        /// <summary>
        /// This is reset to 0 on rebuild, so the visibility pass runs in the same frame as the new
        /// markers.
        /// </summary>
        private float _nextRefresh;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            var village = _game.Village;
            if (village == null || _game.IsShowcase)
            {
                Clear();
                return;
            }

            // A rebuild happens for a new village instance or a different site count. If the count
            // stays the same but the sites change, no rebuild happens.
            if (!ReferenceEquals(village, _village) || _markers.Count != village.Map.Sites.Count)
            {
                Clear();
                _village = village;
                var sites = village.Map.Sites;
                for (var i = 0; i < sites.Count; i++) _markers.Add(CreateMarker(sites[i]));
                _nextRefresh = 0f;
            }

            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            var siteList = village.Map.Sites;
            // The loop is bounded by both counts, so it never indexes past either list.
            for (var i = 0; i < siteList.Count && i < _markers.Count; i++)
            {
                // A site is marked only while `BuildingOnSite` returns null for it.
                var visible = village.BuildingOnSite(siteList[i]) == null;
                // `SetActive` is called only when the state actually changes.
                if (_markers[i].activeSelf != visible) _markers[i].SetActive(visible);
            }
        }

        private void Clear()
        {
            // `Destroy` is deferred by Unity, but the list and `_village` are reset at once, so a
            // rebuild can follow immediately.
            for (var i = 0; i < _markers.Count; i++)
                if (_markers[i] != null)
                    Destroy(_markers[i]);
            _markers.Clear();
            _village = null;
        }

        private GameObject CreateMarker(ReservedSite site)
        {
            // Any site kind other than Stone gets the ore name and, below, the ore flag color.
            var root = new GameObject(site.Kind == SiteKind.Stone ? "Emplacement de mine de pierre" : "Emplacement de mine de minerai");
            root.transform.SetParent(transform, false);
            var theme = _game.Theme;
            // Poles fall back to the house material when the theme has no trunk material.
            var wood = theme.TreeTrunk != null ? theme.TreeTrunk : theme.House;
            var cloth = theme.House;
            // Stakes stand 0.12 inside each edge. For example, Origin.X = 10 and Size = 3 give
            // left 10.12 and right 12.88. The map's Y becomes world Z.
            const float inset = 0.12f;
            var left = site.Origin.X + inset;
            var bottom = site.Origin.Y + inset;
            var right = site.Origin.X + site.Size - inset;
            var top = site.Origin.Y + site.Size - inset;
            var flag = site.Kind == SiteKind.Stone ? StoneFlag : OreFlag;

            Stake(root.transform, wood, cloth, flag, new Vector3(left, 0f, bottom));
            Stake(root.transform, wood, cloth, flag, new Vector3(right, 0f, bottom));
            Stake(root.transform, wood, cloth, flag, new Vector3(right, 0f, top));
            Stake(root.transform, wood, cloth, flag, new Vector3(left, 0f, top));

            // Each band lies along one edge at height 0.02 and is 0.06 wide. Its length is the gap
            // between stakes, which is Size − 0.24.
            var centerX = (left + right) * 0.5f;
            var centerY = (bottom + top) * 0.5f;
            var spanX = right - left;
            var spanY = top - bottom;
            Band(root.transform, cloth, new Vector3(centerX, 0.02f, bottom), new Vector3(spanX, 0.02f, 0.06f));
            Band(root.transform, cloth, new Vector3(centerX, 0.02f, top), new Vector3(spanX, 0.02f, 0.06f));
            Band(root.transform, cloth, new Vector3(left, 0.02f, centerY), new Vector3(0.06f, 0.02f, spanY));
            Band(root.transform, cloth, new Vector3(right, 0.02f, centerY), new Vector3(0.06f, 0.02f, spanY));
            return root;
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall. A Y scale of 0.28 centred at 0.28 therefore
        /// spans the ground up to 0.56. The flag is centred at 0.48, offset 0.09 sideways from the
        /// pole, and is the only tinted part.
        /// </summary>
        private void Stake(Transform parent, Material wood, Material cloth, Color flag, Vector3 flat)
        {
            var pole = PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, wood, Vector3.zero, Vector3.one);
            Place(pole, flat + new Vector3(0f, 0.28f, 0f), new Vector3(0.06f, 0.28f, 0.06f), null);
            var fanion = PrimitiveMeshes.Spawn(parent, PrimitiveType.Cube, cloth, Vector3.zero, Vector3.one);
            Place(fanion, flat + new Vector3(0.09f, 0.48f, 0f), new Vector3(0.16f, 0.1f, 0.015f), flag);
        }

        private void Band(Transform parent, Material material, Vector3 flat, Vector3 scale)
        {
            var band = PrimitiveMeshes.Spawn(parent, PrimitiveType.Cube, material, Vector3.zero, Vector3.one);
            // Every band is tinted with the common Frame color, whatever the site kind.
            Place(band, flat, scale, Frame);
        }

        /// <summary>
        /// Position and rotation come from `WorldSpace.Bend` and `WorldSpace.Tilt` applied to the
        /// flat point. Shadows are turned off and any collider is removed, so markers stay out of
        /// physics queries.
        /// </summary>
        private void Place(GameObject part, Vector3 flat, Vector3 scale, Color? tint)
        {
            part.transform.SetPositionAndRotation(WorldSpace.Bend(flat), WorldSpace.Tilt(flat));
            part.transform.localScale = scale;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var collider = part.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            if (tint.HasValue)
            {
                // One block is reused for every part, so it is cleared first to stop a previous
                // part's color carrying over. A null tint leaves the material's own color.
                _block.Clear();
                _block.SetColor(BaseColorId, tint.Value);
                renderer.SetPropertyBlock(_block);
            }
        }
    }
}
