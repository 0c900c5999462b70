using System;
using System.Collections;
using System.Globalization;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.Networking;

namespace PribeVio.Game
{
    /// <summary>
    /// Le calendrier des Cadeaux cachés tenu par le serveur : les dates, la roue des trouvailles et
    /// les réglages. Le jeu le télécharge au démarrage via <see cref="RefreshOnce"/>, le garde en
    /// cache pour les lancements suivants, et garde les valeurs du code s'il n'a jamais pu joindre
    /// le serveur. Un calendrier illisible ne tue pas le jeu : les valeurs du code prennent le relais.
    /// </summary>
    public static class GiftRules
    {
        const string Path = "/api/gifts";
        const string CacheKey = "gifts.json";
        const int TimeoutSeconds = 10;

        static bool _refreshed;
        static GiftPlan _plan;

        /// <summary>Le calendrier utilisé : le cache d'un lancement précédent à défaut des valeurs du code.</summary>
        public static GiftPlan Plan => _plan ??= Parse(PlayerPrefs.GetString(CacheKey, string.Empty)) ?? new GiftPlan();

        /// <summary>
        /// Le téléchargement tourne une seule fois par session (une partie qui se recharge ne retape
        /// pas le serveur). En cas d'échec on garde la dernière version connue et on retentera plus tard.
        /// </summary>
        public static IEnumerator RefreshOnce()
        {
            if (_refreshed) yield break;
            _refreshed = true;
            using (var request = UnityWebRequest.Get(ServerClient.BaseUrl + Path))
            {
                request.timeout = TimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { _refreshed = false; yield break; }
                var json = request.downloadHandler.text;
                var fresh = Parse(json);
                if (fresh == null) yield break;
                PlayerPrefs.SetString(CacheKey, json);
                PlayerPrefs.Save();
                _plan = fresh;
            }
        }

        static GiftPlan Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            Reply reply;
            try { reply = JsonUtility.FromJson<Reply>(json); } catch (ArgumentException) { return null; }
            if (reply == null) return null;
            GiftWheel wheel;
            if (!GiftWheel.TryParse(reply.wheel, StoneAgeContent.Create(), out wheel, out var problem))
            {
                // La roue ne doit jamais être vide : celle du code la remplace.
                Debug.LogWarning($"Roue des cadeaux du serveur illisible, celle du code la remplace : {problem}");
                wheel = GiftWheel.Default;
            }
            var plan = new GiftPlan
            {
                Enabled = reply.enabled,
                From = Date(reply.from), To = Date(reply.to),
                MaxHidden = Mathf.Clamp(reply.maxHidden, 1, GiftPlan.MaxCount),
                RandomEveryDays = Mathf.Max(0, reply.randomEveryDays),
                KnowledgeCooldownDays = Mathf.Max(0, reply.knowledgeCooldownDays),
                LongSessionHours = Mathf.Clamp(reply.longSessionHours, 0, GiftPlan.MaxLongSessionHours),
                Wheel = wheel,
            };
            if (reply.dates != null)
            {
                foreach (var entry in reply.dates)
                {
                    var from = Date(entry.from);
                    var to = Date(entry.to) ?? from;
                    if (!string.IsNullOrEmpty(entry.id) && from.HasValue)
                        plan.Dates.Add(new GiftDate(entry.id, entry.label ?? entry.id, from.Value, to.Value, entry.count));
                }
            }
            return plan;
        }

        static DateTime? Date(string text) =>
            string.IsNullOrEmpty(text) || !DateTime.TryParseExact(text, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? null : date;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { _refreshed = false; _plan = null; }

        [Serializable]
        sealed class Reply
        {
            public int version;
            public bool enabled = true;
            public string from, to;
            public int maxHidden = 3;
            public int randomEveryDays = 7;
            public int knowledgeCooldownDays = 5;
            public int longSessionHours = 3;
            public string wheel;
            public DateItem[] dates;
        }

        [Serializable]
        sealed class DateItem { public string id, label, from, to; public int count = 1; }
    }
}
