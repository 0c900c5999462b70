/*
 * A data-only ScriptableObject that groups prefab references by kind of natural feature: trees,
 * undergrowth, gatherable resources, game animals, distant trees, meadow decor and mine spots. It
 * holds no logic; the arrays are filled in the editor after creating the asset through the menu
 * entry that the attribute registers.
 */
using UnityEngine;

namespace PribeVio.Game
{
    [CreateAssetMenu(menuName = "PribeVio/Modèles de nature")]
    public sealed class NatureModels : ScriptableObject
    {
        public GameObject[] Trees;
        public GameObject[] Brushwood;
        public GameObject[] BerryBushes;
        public GameObject[] Mushrooms;
        public GameObject[] Roots;
        public GameObject[] Rocks;

        [Tooltip("Gibier (pack Farm Animals de Quaternius, CC0).")]
        public GameObject[] Game;

        [Tooltip("Arbres très légers affichés au loin (Simple Nature Pack de Quaternius).")]
        public GameObject[] FarTrees;

        /// <summary>
        /// Header only draws a section label above Grass in the inspector and has no effect at
        /// runtime.
        /// </summary>
        [Header("Décor des prairies")]
        public GameObject[] Grass;
        public GameObject[] Flowers;
        public GameObject[] Pebbles;

        [Tooltip("Fleurs de plus dans les plaines (demande de Lucien du 04/11/2026).")]
        public GameObject[] PlainsFlowers;

        [Header("Emplacements des mines")]
        [Tooltip("Gros rochers inépuisables des mines de pierre, petit, moyen, gros (Resource_Rock_1 à 3, pack Fantasy RTS de Quaternius).")]
        public GameObject[] Boulders;

        [Tooltip("Filons de minerai des mines de cuivre et d'étain (Resource_Gold_1 à 3, pack Fantasy RTS de Quaternius).")]
        public GameObject[] OreVeins;
    }
}
