using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Un texte foncé dessiné sur un fond clair disparaît au survol quand les états
    /// hover, active et focused de son style gardent un texte blanc.
    ///
    /// Toutes les demi-secondes, ce composant donne à ces états la couleur de l'état
    /// normal, sur les champs GUIStyle des vues posées sur le même objet.
    ///
    /// Les styles statiques du deck (MenuStyles) et de la barre du bas (BottomBar) sont
    /// tenus en plus.
    /// </summary>
    public sealed class TextHoverFix : MonoBehaviour
    {
        private const float Interval = 0.5f;
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Type[] StaticTypes =
        {
            typeof(MenuStyles),
            typeof(BottomBar),
        };

        private static readonly Dictionary<Type, FieldInfo[]> StyleFields =
            new Dictionary<Type, FieldInfo[]>();

        private readonly List<MonoBehaviour> _views = new List<MonoBehaviour>();
        private float _next;

        private void Update()
        {
            // Unscaled time keeps the half-second check running while the game is paused at time
            // scale 0.
            if (Time.unscaledTime < _next) { return; }
            _next = Time.unscaledTime + Interval;

            // GetComponents refills the list each time, so views added to the object later are
            // picked up too.
            GetComponents(_views);
            for (int i = 0; i < _views.Count; i++)
            {
                if (_views[i] != null) { FixAll(_views[i].GetType(), _views[i]); }
            }

            for (int i = 0; i < StaticTypes.Length; i++)
            {
                FixAll(StaticTypes[i], null);
            }
        }

        private static void FixAll(Type type, object owner)
        {
            FieldInfo[] fields = FieldsOf(type);
            for (int i = 0; i < fields.Length; i++)
            {
                // With no instance, only static fields can be read.
                if (owner == null && !fields[i].IsStatic) { continue; }
                Fix(fields[i].GetValue(fields[i].IsStatic ? null : owner) as GUIStyle);
            }
        }

        public static void Fix(GUIStyle style)
        {
            if (style == null) { return; }

            Color normal = style.normal.textColor;
            // A style whose normal text is already white is left as it is: its hover, active and
            // focused colours are kept.
            if (IsWhite(normal)) { return; }

            // Only states with white text are changed; a state that already has another colour
            // keeps it.
            if (IsWhite(style.hover.textColor)) { style.hover.textColor = normal; }
            if (IsWhite(style.active.textColor)) { style.active.textColor = normal; }
            if (IsWhite(style.focused.textColor)) { style.focused.textColor = normal; }
        }

        /// <summary>
        /// Near-white counts too: each channel only has to be above 0.85.
        /// </summary>
        private static bool IsWhite(Color color) => color.r > 0.85f && color.g > 0.85f && color.b > 0.85f;

        private static FieldInfo[] FieldsOf(Type type)
        {
            // The reflection walk is done once per type; the cache is static and shared by every
            // instance.
            if (StyleFields.TryGetValue(type, out FieldInfo[] cached)) { return cached; }

            var found = new List<FieldInfo>();
            // The walk goes up to, but not including, MonoBehaviour, so private GUIStyle fields
            // declared in base classes are found as well.
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(GUIStyle)) { found.Add(field); }
                }
            }

            cached = found.ToArray();
            StyleFields[type] = cached;
            return cached;
        }
    }
}
