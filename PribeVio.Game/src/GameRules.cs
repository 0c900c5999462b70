using System;
using System.Collections;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.Networking;

namespace PribeVio.Game
{
    /// <summary>
    /// Réglages partagés avec le village : le serveur les valide, conserve la dernière
    /// version reçue et l'établit dans chaque village créé. Le village joué garde les
    /// siens (les coûts de tour ont signé la partie). Un serveur injoignable laisse le
    /// jeu sur les valeurs du code : jouer passe avant tout.
    /// </summary>
    public static class GameRules
    {
        private const string Path = "/api/game-settings";
        private const string CacheKey = "rules.json";
        private const int TimeoutSeconds = 10;

        private static bool _refreshed;
        private static Reply _cache;
        private static bool _cacheLoaded;

        public static int Version
        {
            get
            {
                var cached = Cached();
                return cached != null ? cached.version : 0;
            }
        }

        /// <summary>Au plus une fois par exécution : une coupure ne veut pas dire lent.</summary>
        public static IEnumerator RefreshOnce()
        {
            // The flag is set before the request so a second caller during the wait does not start
            // another one.
            if (_refreshed) yield break;
            _refreshed = true;

            using var request = UnityWebRequest.Get(ServerClient.BaseUrl + Path);
            request.timeout = TimeoutSeconds;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                // Only a network failure clears the flag. An unreadable reply leaves it set, so it
                // is not fetched again this run.
                _refreshed = false;               // un prochain passage retentera
                yield break;
            }

            var text = request.downloadHandler.text;
            var reply = Parse(text);
            if (reply == null) yield break;

            // The text is stored only after it parses, so an unreadable reply never replaces the
            // last good cache.
            PlayerPrefs.SetString(CacheKey, text);
            PlayerPrefs.Save();
            _cache = reply;
            _cacheLoaded = true;
        }

        /// <summary>Les réglages du serveur, ou <c>null</c> s'ils sont illisibles.</summary>
        public static SettingsOverrides ForNewVillage(SimulationSettings settings, GameDefinitions definitions)
        {
            var cached = Cached();
            // Version 0 is also JsonUtility's value when the field is missing. In that case the
            // village uses the code's settings.
            if (cached == null || cached.version == 0) return null;

            var overrides = new SettingsOverrides { Version = cached.version };
            try
            {
                // Set may throw ArgumentException. The whole set is then abandoned and no partial
                // overrides are returned.
                if (cached.settings != null)
                    foreach (var item in cached.settings) overrides.Set(item.key, item.value ?? string.Empty);
            }
            catch (ArgumentException exception)
            {
                Debug.LogWarning("Réglages du serveur illisibles, le village suit ceux du code : " + exception.Message);
                return null;
            }

            // All or nothing: a single rejected key makes the village keep every code value.
            var rejected = overrides.Check(settings, definitions);
            if (rejected.Count > 0)
            {
                Debug.LogWarning("Réglages du serveur refusés, le village suit ceux du code : " + string.Join(" ", rejected));
                return null;
            }
            return overrides;
        }

        private static Reply Cached()
        {
            // Reads PlayerPrefs once per run. An empty or unreadable cache is still marked as
            // loaded and yields null.
            if (!_cacheLoaded)
            {
                _cache = Parse(PlayerPrefs.GetString(CacheKey, string.Empty));
                _cacheLoaded = true;
            }
            return _cache;
        }

        private static Reply Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<Reply>(json); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Clears the per-run state when domain reload is off, so RefreshOnce can run again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            _refreshed = false;
            _cache = null;
            _cacheLoaded = false;
        }

        [Serializable]
        private sealed class Reply
        {
            public int version;
            public Item[] settings;
        }

        [Serializable]
        private sealed class Item
        {
            public string key;
            public string value;
        }
    }
}
