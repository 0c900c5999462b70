/*
 * A Unity asset maps simulation building ids to prefabs, each entry with an optional corner prop
 * and a scale, and also holds crop stage models, campfire flames and herd animal models keyed by
 * resource id. Find and HerdModel look these up by linear scan.
 */
using System;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Les modèles des bâtiments : une entrée par définition, choisie dans le projet Unity,
    /// avec les étapes des champs et les bêtes des enclos.
    /// </summary>
    public sealed class BuildingModels : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            [Tooltip("Identifiant du bâtiment dans la simulation (StoneAgeContent.Buildings).")]
            public string BuildingId;
            [Tooltip("Modèle principal, ajusté à l'emprise du bâtiment, son devant (côté +Z du modèle) tourné vers l'entrée.")]
            public GameObject Model;
            [Tooltip("Rotation ajoutée (degrés) pour un modèle dont le devant n'est pas du côté +Z.")]
            public float ExtraRotation;
            [Tooltip("Petit accessoire facultatif posé dans un coin, côté entrée (une souche et sa hache pour le bûcheron…).")]
            public GameObject Prop;
            [Tooltip("Taille de l'accessoire, en cases.")]
            public float PropSize = 0.45f;
            [Tooltip("Échelle du modèle une fois ajusté à l'emprise (1 = tel quel) : une tente plus petite qu'une maison.")]
            public float Scale = 1f;
        }

        [Serializable]
        public sealed class Animal
        {
            [Tooltip("Ressource que donne le troupeau (StoneAgeContent.Resources).")]
            public string ResourceId;
            public GameObject Model;
        }

        [Tooltip("Les flammes du feu de camp, posées sur son modèle (même origine) et montrées seulement quand il brûle.")]
        public GameObject CampfireFlames;

        /// <summary>
        /// Defaults to an empty array, so lookups on a fresh asset return null instead of throwing.
        /// </summary>
        public Entry[] Entries = Array.Empty<Entry>();

        [Tooltip("Un champ selon son état : en jachère, en pousse, mûr (remplace le modèle de son entrée).")]
        public GameObject[] CropStages = Array.Empty<GameObject>();

        [Tooltip("Les bêtes des enclos, selon ce que donne le troupeau (pack Farm Animals de Quaternius, CC0).")]
        public Animal[] Herds = Array.Empty<Animal>();

        public BuildingModels() { }

        /// <summary>
        /// Returns the first entry whose id matches and whose Model is set; an entry without a
        /// model is passed over, so a later entry with the same id can still be found, and null
        /// means no usable entry.
        /// </summary>
        public BuildingModels.Entry Find(string buildingId)
        {
            foreach (var entry in Entries)
            {
                if (entry.BuildingId == buildingId && entry.Model != null)
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Follows the same rule as Find: it returns the first herd with a matching resource id and
        /// a non-null model, else null.
        /// </summary>
        public GameObject HerdModel(string resourceId)
        {
            foreach (var animal in Herds)
            {
                if (animal.ResourceId == resourceId && animal.Model != null)
                    return animal.Model;
            }
            return null;
        }
    }
}
