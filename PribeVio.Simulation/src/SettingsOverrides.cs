using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Valeurs de réglages surchargées, rangées par clé : des réglages effectifs,
    /// appliqués par-dessus un <see cref="SimulationSettings"/>.
    /// </summary>
    public sealed class SettingsOverrides
    {
        /// <summary>
        /// Set refuses to add entries once this many keys are held; replacing the value of an
        /// existing key is still allowed at the limit.
        /// </summary>
        public const int MaxCount = 512;
        /// <summary>
        /// Applies to keys and values alike; the check counts UTF-16 code units, not characters.
        /// </summary>
        public const int MaxTextLength = 1024;

        /// <summary>
        /// Ensemble ordonné, sensible à la casse (<see cref="System.StringComparer.Ordinal"/>) :
        /// la casse fait partie de la clé de réglage.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();

        public int Version { get; set; }

        #region Consultation

        public IReadOnlyList<KeyValuePair<string, string>> Values
        {
            get { return _values; }
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public bool IsEmpty
        {
            get { return _values.Count == 0; }
        }

        public void Set(string key, string value)
        {
            // The key is checked before the value so that an empty key never reaches the message
            // that quotes it.
            if (string.IsNullOrEmpty(key) || key.Length > MaxTextLength)
                throw new ArgumentException("Clé de réglage vide ou trop longue.", "key");
            if (value == null)
                throw new ArgumentNullException("value");
            if (value.Length > MaxTextLength)
                throw new ArgumentException("Valeur du réglage « " + key + " » trop longue.", "value");

            // A negative result is the bitwise complement of the insertion point, so ~index keeps
            // the list sorted by ordinal key order.
            int index = IndexOf(key);
            if (index >= 0)
            {
                // Replacing in place keeps both the sort order and the count, which is why this
                // path skips the MaxCount check.
                _values[index] = new KeyValuePair<string, string>(key, value);
                return;
            }
            if (_values.Count >= MaxCount)
                throw new InvalidOperationException(string.Format("{0} réglages au plus.", MaxCount));
            // With three keys stored and a new key belonging between the first two, IndexOf
            // returns ~1 (that is, -2), and ~(-2) inserts it at position 1.
            _values.Insert(~index, new KeyValuePair<string, string>(key, value));
        }

        public bool TryGet(string key, out string value)
        {
            int index = IndexOf(key);
            // A missing key yields null, which never collides with a stored value because Set
            // rejects null values.
            value = index >= 0 ? _values[index].Value : null;
            return index >= 0;
        }

        #endregion

        #region Application

        /// <summary>
        /// Applies each setting to <paramref name="settings"/>. Unknown keys and values
        /// that <see cref="SettingDef.TryApply"/> rejects are set aside and reported in
        /// <paramref name="problems"/>; the others are applied anyway.
        /// </summary>
        /// <returns>The number of settings that were applied.</returns>
        public int ApplyTo(SimulationSettings settings, List<string> problems = null)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            int applied = 0;
            // Entries are applied in ordinal key order, so when two settings touch the same field,
            // the later key wins.
            for (int i = 0; i < _values.Count; i++)
            {
                SettingDef def = SettingsCatalog.Find(_values[i].Key);
                string error = def == null
                    ? "réglage inconnu de cette version du jeu."
                    : def.TryApply(settings, _values[i].Value);
                if (error == null)
                    applied++;
                else
                    problems?.Add(_values[i].Key + " : " + error);
            }
            return applied;
        }

        #endregion

        #region Validation

        /// <summary>
        /// Applies the overrides to a copy of <paramref name="baseSettings"/> and checks
        /// the result. Returns every problem found.
        /// </summary>
        public List<string> Check(SimulationSettings baseSettings, GameDefinitions definitions)
        {
            if (baseSettings == null)
                throw new ArgumentNullException("baseSettings");

            var problems = new List<string>();
            // The check works on a clone so that rejected or partial values never reach the
            // caller's settings.
            SimulationSettings copy = baseSettings.Clone();
            ApplyTo(copy, problems);
            // Validation runs on the merged result, so a problem arising from the combination of
            // settings is reported even when each value passes alone.
            problems.AddRange(SettingsCatalog.Validate(copy, definitions));
            return problems;
        }

        /// <summary>
        /// An instance identical to this one, down to the version number and the order of
        /// the list.
        /// </summary>
        public SettingsOverrides Clone()
        {
            var copy = new SettingsOverrides { Version = Version };
            // The pairs are immutable and the strings are shared, so copying the entries is enough
            // to detach the list.
            copy._values.AddRange(_values);
            return copy;
        }

        #endregion

        private int IndexOf(string key)
        {
            int low = 0;
            int high = _values.Count - 1;
            while (low <= high)
            {
                // Both bounds are at most Count - 1, which is capped at 512 here, so the sum
                // cannot overflow.
                int mid = (low + high) >> 1;
                int cmp = string.CompareOrdinal(_values[mid].Key, key);
                if (cmp == 0) return mid;
                if (cmp < 0) low = mid + 1;
                else high = mid - 1;
            }
            // Returns the complement of the insertion point so that 0 stays distinguishable from
            // "absent before the first entry".
            return ~low;
        }
    }
}
