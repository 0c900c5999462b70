/*
 * Collects Unity warnings and errors, explicit info lines and village journal lines into an
 * in-memory queue, and the Flush coroutine sends that queue to the server in bounded batches. Each
 * entry is stamped with the attached slot, the UTC time and a tick that Attach supplies and Detach
 * clears. Add cuts long text, merges an entry into the previous one when it repeats, and evicts
 * the oldest entry when the queue is full while counting the loss. TakeBatch turns that count into
 * a warning entry and builds the sent text from the repeat count. After a retryable failure, Flush
 * puts the batch back at the front of the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Envoie les messages utiles (erreurs, fin de partie, journal) au serveur avec
    /// l'horodatage du village posé sur chacun. En attendant le réseau, les messages
    /// s'accumulent dans une file bornée, dédoublée et fusionnée au vol.
    /// </summary>
    public static class GameLog
    {
        public const int MaxPending = 1000;
        private const int BatchSize = 50;
        private const int MaxBatchesPerFlush = 5;
        /// <summary>
        /// A 2500-character text is cut to its first 1999 characters plus "…", so it is 2000
        /// characters long.
        /// </summary>
        private const int MaxTextLength = 2000;

        /// <summary>
        /// Ordered oldest first: Add appends at the end, and both TakeBatch and eviction remove
        /// from the front.
        /// </summary>
        private static readonly List<Entry> Pending = new();
        /// <summary>
        /// Counts evicted entries since the last batch; TakeBatch reports them as one warning entry
        /// and resets the count to zero.
        /// </summary>
        private static int _dropped;
        /// <summary>
        /// Set while a Flush is running, so a second Flush started in the meantime returns at once.
        /// </summary>
        private static bool _sending;

        private static string _slot;
        private static Func<long> _tick;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Pending.Clear();
            _dropped = 0;
            _sending = false;
            _slot = null;
            _tick = null;
            // Removing the handler before adding it keeps a single subscription if Reset runs
            // again while the handler is still registered.
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        /// <summary>Sans cela, les messages attendent un village à rattacher.</summary>
        public static void Attach(string slotId, Func<long> tick)
        {
            _slot = slotId;
            _tick = tick;
        }

        /// <summary>La file reste : le prochain village en hérite.</summary>
        public static void Detach(string slotId)
        {
            // Only the matching slot detaches, so a late Detach from a previous village leaves a
            // newer attachment in place.
            if (_slot != slotId) return;
            _slot = null;
            _tick = null;
        }

        public static void Journal(long tick, string text)
        {
            // Journal lines are dropped while no village is attached, and they carry the caller's
            // tick rather than the provider's.
            if (_slot != null) Add("journal", text, tick);
        }

        public static void Info(string text) => Add("info", text, CurrentTick());

        // Unity appelle ce point d'entrée depuis son thread principal.
        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            // Plain Log messages are ignored; warnings, errors, exceptions and asserts pass.
            if (type == LogType.Log) return;
            var error = type is LogType.Error or LogType.Exception or LogType.Assert;
            // The stack trace is appended only for errors, exceptions and asserts, and only when
            // it is non-empty.
            var text = error && !string.IsNullOrEmpty(stackTrace)
                ? condition + "\n" + stackTrace.TrimEnd()
                : condition;
            Add(error ? "error" : "warning", text, CurrentTick());
        }

        private static long CurrentTick()
        {
            try
            {
                // Returns -1 when no provider is attached or when the provider throws.
                return _tick != null ? _tick() : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static void Add(string level, string text, long tick)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            if (text.Length > MaxTextLength) text = text[..(MaxTextLength - 1)] + "…";

            // Entries made while unattached carry an empty slot.
            var slot = _slot ?? string.Empty;
            if (Pending.Count > 0)
            {
                var last = Pending[^1];
                // Only the last entry is compared: A, A, B gives two entries (A with Repeat 2,
                // then B), while A, B, A gives three.
                if (last.level == level && last.Raw == text && last.slot == slot)
                {
                    // La rafale d'une erreur en boucle ne remplit pas la file.
                    last.Repeat++;
                    return;
                }
            }

            // At 1000 entries, the oldest is removed and counted before the new one is added.
            if (Pending.Count >= MaxPending)
            {
                Pending.RemoveAt(0);
                _dropped++;
            }

            Pending.Add(new Entry
            {
                slot = slot,
                at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                tick = tick,
                level = level,
                Raw = text,
            });
        }

        /// <summary>Envoie les messages attendus, dans des requêtes bornées.</summary>
        public static IEnumerator Flush(string token)
        {
            if (_sending || string.IsNullOrEmpty(token)) yield break;
            _sending = true;
            try
            {
                for (var round = 0; round < MaxBatchesPerFlush && (Pending.Count > 0 || _dropped > 0); round++)
                {
                    var batch = TakeBatch();
                    ServerClient.Response response = null;
                    // The response is read only after the yielded SendLogs completes and its
                    // callback has set it.
                    yield return ServerClient.SendLogs(token, batch.ToArray(), r => response = r);

                    // Any non-OK status other than 400 and 413 is treated as retryable; a 400 or
                    // 413 drops the batch and moves on to the next one.
                    if (!response.Ok && response.Status != 400 && response.Status != 413)
                    {
                        // Réseau ou session : les messages repartiront plus tard.
                        Pending.InsertRange(0, batch);
                        // Example: 980 entries queued during the send plus 50 put back gives 1030,
                        // so the 30 oldest are evicted and counted.
                        while (Pending.Count > MaxPending)
                        {
                            Pending.RemoveAt(0);
                            _dropped++;
                        }
                        yield break;
                    }
                    // Sinon le lot est accepté, ou bien le serveur le rejette définitivement.
                }
            }
            finally
            {
                // Runs whether the loop ends, hits the round limit or stops on a failure.
                _sending = false;
            }
        }

        private static List<Entry> TakeBatch()
        {
            var batch = new List<Entry>(BatchSize);
            if (_dropped > 0)
            {
                batch.Add(new Entry
                {
                    slot = _slot ?? string.Empty,
                    at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    tick = -1,
                    level = "warning",
                    Raw = _dropped + " message(s) perdu(s) : trop de messages en attendant le réseau.",
                });
                _dropped = 0;
            }

            // When a loss warning was added, the batch takes only 49 queued entries.
            var take = Math.Min(BatchSize - batch.Count, Pending.Count);
            batch.AddRange(Pending.GetRange(0, take));
            Pending.RemoveRange(0, take);

            for (var i = 0; i < batch.Count; i++)
                batch[i].text = batch[i].Repeat > 1 ? batch[i].Raw + " (×" + batch[i].Repeat + ")" : batch[i].Raw;
            return batch;
        }

        [Serializable]
        public sealed class Entry
        {
            public string slot;
            public string at;
            public long tick;
            public string level;
            public string text;

            /// <summary>
            /// JsonUtility skips NonSerialized fields, so only slot, at, tick, level and text reach
            /// the server.
            /// </summary>
            [NonSerialized] public string Raw;
            [NonSerialized] public int Repeat = 1;
        }
    }
}
