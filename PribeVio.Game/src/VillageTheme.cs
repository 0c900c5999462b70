using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Apparence du village : les matériaux et les modèles de chaque élément à l'écran.
    /// </summary>
    [CreateAssetMenu(menuName = "PribeVio/Thème visuel")]
    public sealed class VillageTheme : ScriptableObject
    {
        /// <summary>Modèles 3D de nature (arbres, buissons, rochers, décor). Vide = formes simples.</summary>
        [Tooltip("Modèles 3D de nature (arbres, buissons, rochers, décor). Vide = formes simples.")]
        public NatureModels Nature;

        /// <summary>
        /// Modèles des constructions, par bâtiment (voir BuildingModels).
        /// </summary>
        [Tooltip("Modèles 3D des bâtiments. Vide = formes simples.")]
        public BuildingModels Buildings;
        /// <summary>
        /// Materials applied to the ground cells of each terrain kind: grass, forest, rock, water
        /// and path.
        /// </summary>
        [Header("Terrain")]
        public Material Grass, Forest, Rock, Water, Path;
        [Header("Ressources")]
        public Material TreeTrunk, TreeLeaves, Brushwood, Berries, MushroomCap, MushroomStem, Roots, Stone, Game;
        /// <summary>
        /// Materials for the village centre, the Tree of Life and the golden heart; each is a field
        /// the renderers read by name.
        /// </summary>
        [Header("Bâtiments")]
        public Material Center, LifeTree, GoldHeart;
        [Tooltip("Fumée nacrée du mimo qui rejoint l'Arbre de vie (shader PribeVio/Spirit).")]
        public Material Spirit;
        [Tooltip("Fumée des ateliers à feu et des maisons chauffées (shader PribeVio/Smoke) : douce, sans bord brillant.")]
        public Material Smoke;
        public Material House, Roof, Workplace;
        [Header("Evtador")]
        [Tooltip("Personnage animé des evtador (vide = lutins en formes simples).")]
        public GameObject MimoModel;
        /// <summary>
        /// Animator controller driving the mimo model above; it has no use when that model is empty
        /// and simple sprite shapes stand in.
        /// </summary>
        public RuntimeAnimatorController MimoAnimator;
        public Material MimoBody, MimoHatFemale, MimoHatMale;
        /// <summary>
        /// Ghost materials show a placement as allowed or refused; the path materials mark
        /// candidate tiles and anchor points.
        /// </summary>
        [Header("Placement")]
        public Material GhostValid, GhostInvalid, Construction, PathCandidate, PathAnchor;
        [Header("Ciel")]
        public Material Sun, BlueMoon, RedMoon;
    }
}
