using System;
using System.Collections;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Save;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Cloud saves. Sits between the menus and the disk: a menu asks for the
    /// village list and gets the union of local and server slots back, and
    /// <see cref="Open"/>, <see cref="Resolve"/> and
    /// <see cref="HeartbeatRoutine"/> keep a played village on the server
    /// while this device is playing it (design rules: lock one at a time,
    /// conflicts raise a warning).
    /// </summary>
    /// <remarks>
    /// The protocol lives in <see cref="ServerClient"/> and the per-device
    /// triplicate is decided by <see cref="SaveSync"/>; this only moves the
    /// bytes and asks the player when they matter. Without an account every
    /// method is a no-op and the game keeps its saves on this device only.
    ///
    /// Locks start at opening and are refreshed on
    /// a heartbeat; the lock always goes before the save, so what the server
    /// holds has an owner.
    /// </remarks>
    public sealed class CloudSync : MonoBehaviour
    {
        public enum Outcome { Ready, Offline, Locked, Conflict, Refused }

        public sealed class OpenResult
        {
            public Outcome Outcome;
            public SaveSlot Slot;
            /// <summary>Network failure text, or the reason a copy was Refused.</summary>
            public string Message;
            public string LockedBy;
            public DateTime? LockedSinceUtc;
            /// <summary>Both sides of a Conflict: this device's disk, the server's copy.</summary>
            public SaveSummary Local;
            public SaveSummary Remote;
        }

        /// <summary>Longest the game waits on the server while quitting.</summary>
        public const float QuitTimeoutSeconds = 6f;

        private static CloudSync _instance;

        private readonly Dictionary<string, ServerClient.RemoteVillage> _remote =
            new Dictionary<string, ServerClient.RemoteVillage>();

        // Server copies fetched while resolving a conflict, so that whichever
        // version the player keeps is the one written, with no second visit.
        private readonly Dictionary<string, KeyValuePair<byte[], string>> _serverCopies =
            new Dictionary<string, KeyValuePair<byte[], string>>();

        // Villages another device now holds the lock on:
        // uploads stop for them and are not retried this session.
        private readonly HashSet<string> _lost = new HashSet<string>();

        // Villages whose upload the server said 412 or 409 to this session:
        // there is an answer from a human for those, so they are not retried
        // (the 409 count itself is refreshed by the next sync).
        private readonly HashSet<string> _uploadStopped = new HashSet<string>();

        private bool _lastUploadOffline;

        // One account action at a time: the saves written and the locks taken
        // stay ordered even while several routines are in flight.
        private bool _working;

        private string _openSlot;
        private bool _heartbeatRunning;
        private bool _heartbeatAgain;

        // An offerings upload is in flight.
        private bool _offeringsRunning;

        // A gifts upload is in flight.
        private bool _giftsRunning;

        public static CloudSync Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The instance is created on first use and kept across scene loads, so the
                    // sync state and the coroutines survive menu changes.
                    var host = new GameObject("CloudSync");
                    DontDestroyOnLoad(host);
                    _instance = host.AddComponent<CloudSync>();
                }
                return _instance;
            }
        }

        /// <summary>The running instance, or null when nothing ever asked for it.</summary>
        public static CloudSync Existing => _instance;

        public bool IsSyncing { get; private set; }

        /// <summary>What the last few sync operations met with, for the menu footer.</summary>
        public string Problem { get; private set; }

        /// <summary>Something changed -- involuntarily: the village list may call for a repaint.</summary>
        public event Action Changed;

        /// <summary>This device was left the lock of a village it was playing.</summary>
        public event Action<string> LockLost;

        /// <summary>One line of news to the player, e.g. a full free village.</summary>
        public event Action<string> Notice;

        /// <summary>The device a village is locked to, or null when it is free or nobody asked.</summary>
        public string LockedBy(string slotId)
        {
            // A lock owner given as an empty string counts as free, the same as a village the
            // server did not list.
            return _remote.TryGetValue(slotId, out var remote) && !string.IsNullOrEmpty(remote.lockedBy) ? remote.lockedBy : null;
        }

        // --- queries used while rendering -----------------------------------------------

        /// <summary>
        /// True when this device's copy is in sync with the server's, so the
        /// badge next to a village name can say the village is saved online.
        /// </summary>
        public static bool IsOnline(SaveSlot slot)
        {
            if (!PlayerProfile.HasAccount)
            {
                return false;
            }
            var local = slot.ReadBytes();
            // The badge reads and hashes the whole save file on every call. It says online only
            // when that hash equals the tag last agreed with the server for this player.
            return local != null && SaveSync.ComputeETag(local) == slot.CommonETag(PlayerProfile.PlayerId);
        }

        // --- sync on entering a menu ----------------------------------------------------

        /// <summary>
        /// Reconcile every village this device has with the server's list;
        /// restarted whenever a menu opens. Called on entering the title, the
        /// village chooser and the pause menu.
        /// </summary>
        public void SyncAll()
        {
            if (!PlayerProfile.HasAccount || IsSyncing)
            {
                return;
            }
            StartCoroutine(SyncAllRoutine());
        }

        private IEnumerator SyncAllRoutine()
        {
            // IsSyncing is set before waiting on _working, so a second SyncAll that arrives during
            // the wait returns at once instead of queueing a duplicate pass.
            IsSyncing = true;
            while (_working) yield return null;
            _working = true;
            try
            {
                yield return SyncAllBody();
            }
            finally
            {
                _working = false;
                IsSyncing = false;
            }
            // Changed fires after every pass, including one that stopped on a network error, so
            // the menu can show Problem.
            Changed?.Invoke();
        }

        private IEnumerator SyncAllBody()
        {
            var token = PlayerProfile.Token;
            var player = PlayerProfile.PlayerId;

            List<ServerClient.RemoteVillage> online = null;
            ServerClient.Error error = null;
            yield return ServerClient.ListVillages(token, list => online = list, e => error = e);
            if (error != null)
            {
                Problem = error.IsOffline
                    ? "Serveur injoignable : tes villages partiront en ligne dès qu'il répondra."
                    : "Synchronisation impossible : " + error.Message;
                yield break;
            }
            Problem = null;
            // _remote is replaced only after a successful list. When the server cannot be reached,
            // the previous list and its lock owners stay as they were.
            _remote.Clear();
            for (var i = 0; i < online.Count; i++)
            {
                _remote[online[i].slot] = online[i];
            }

            var waiting = new HashSet<string>();
            var deleted = SaveFiles.ListDeleted();
            for (var i = 0; i < deleted.Count; i++)
            {
                var slot = deleted[i];
                var common = slot.CommonETag(player);
                // A deleted slot is removed locally without asking the server when the server has
                // no copy, when this device never recorded a common tag, or when the server's tag
                // differs from the common one. Only a server copy still equal to what this device
                // last agreed on is deleted remotely.
                if (!_remote.TryGetValue(slot.Id, out var remote) || common == null || common != remote.etag)
                {
                    // Never reached the server, or the server's copy moved on
                    // (e.g. played on another device): nothing left to delete.
                    slot.Delete();
                    continue;
                }

                ServerClient.Response response = null;
                yield return ServerClient.DeleteVillage(token, slot.Id, common, r => response = r);
                // A 412 means the server's copy moved on since the common tag, so the local folder
                // goes but the server entry stays in _remote. The merge below then fetches that
                // newer copy back as a new download.
                if (response.Ok || response.Status == 404 || response.Status == 412)
                {
                    slot.Delete();
                    if (response.Status != 412)
                    {
                        _remote.Remove(slot.Id);
                    }
                }
                else
                {
                    // Deleted offline folder kept, and this village is not
                    // offered again by the merge below while it lingers.
                    waiting.Add(slot.Id);
                }
            }

            // Local slots come first, followed by ids known only to the server. Each id appears
            // once.
            var locals = SaveFiles.List();
            var all = new List<string>();
            var byId = new Dictionary<string, SaveSlot>();
            for (var i = 0; i < locals.Count; i++)
            {
                byId[locals[i].Id] = locals[i];
                all.Add(locals[i].Id);
            }
            foreach (var id in _remote.Keys)
            {
                if (!byId.ContainsKey(id))
                {
                    all.Add(id);
                }
            }

            for (var i = 0; i < all.Count; i++)
            {
                var id = all[i];
                // The village being played is skipped because its lock and uploads belong to the
                // heartbeat and Leave. Villages whose remote delete failed are skipped so they are
                // not downloaded back while their deletion is pending.
                if (id == _openSlot || waiting.Contains(id))
                {
                    continue;
                }
                if (!byId.TryGetValue(id, out var slot))
                {
                    // The id comes only from the server list, so this slot has no folder yet.
                    // SaveSync.Decide then sees a null local tag.
                    slot = SaveFiles.At(id);
                }
                yield return SyncOne(token, player, slot);
            }

            // Telemetry sent on a previous exit, while the server was down,
            // goes out with this first contact.
            yield return GameLog.Flush(token);
        }

        /// <summary>
        /// Applies one row of <see cref="SaveSync.Decide"/> to one village the
        /// server knows about. The server's copy is summarised before anything
        /// is overwritten, so a version this client does not know yet stops
        /// here instead of being pulled into the village folder.
        /// </summary>
        private IEnumerator SyncOne(string token, string player, SaveSlot slot)
        {
            _remote.TryGetValue(slot.Id, out var remote);
            var bytes = slot.ReadBytes();
            var local = bytes == null ? null : SaveSync.ComputeETag(bytes);
            var common = slot.CommonETag(player);
            // An empty server tag counts as "no server copy", the same as a village missing from
            // the list.
            var serverETag = remote == null || string.IsNullOrEmpty(remote.etag) ? null : remote.etag;

            switch (SaveSync.Decide(local, common, serverETag))
            {
                case SyncAction.None:
                    if (local != null && local != common)
                    {
                        slot.SetCommonETag(player, local);
                    }
                    yield break;

                case SyncAction.Upload:
                    if (remote == null || string.IsNullOrEmpty(remote.lockedBy))
                    {
                        // A null If-Match is sent when the server holds no copy, so the upload
                        // creates the village. Otherwise the common tag makes the server refuse
                        // with 412 if its copy changed meanwhile.
                        yield return Upload(token, player, slot, bytes,
                            serverETag == null ? null : common, null);
                    }
                    // otherwise another device owns it right now: it uploads next sync
                    yield break;

                case SyncAction.Download:
                    yield return Download(token, player, slot, null);
                    yield break;

                case SyncAction.DeleteLocal:
                    SaveFiles.Trash(slot);
                    yield break;

                // The upload runs before the download on purpose. The renamed folder keeps the
                // local bytes read above, and only then is the old folder overwritten by the
                // server's copy.
                case SyncAction.RenameLocal:
                {
                    // The local copy goes on under a new name, beside the
                    // server's version in the old folder.
                    var renamed = SaveFiles.Rename(slot);
                    yield return Upload(token, player, renamed, bytes, null, null);
                    yield return Download(token, player, slot, null);
                    yield break;
                }
            }
        }

        // --- opening ---------------------------------------------------------------------

        /// <summary>
        /// Lock the village and decide which copy gets played. The menu shows
        /// the story outcomes: play as it is, ask which copy to keep, say the
        /// village is open on another device, or carry on offline.
        /// </summary>
        public IEnumerator Open(SaveSlot slot, Action<OpenResult> done)
        {
            if (!PlayerProfile.HasAccount)
            {
                done(new OpenResult { Outcome = Outcome.Ready, Slot = slot });
                yield break;
            }
            while (_working) yield return null;
            _working = true;
            OpenResult result = null;
            try
            {
                yield return OpenBody(slot, r => result = r);
            }
            finally
            {
                _working = false;
            }
            done(result);
        }

        private IEnumerator OpenBody(SaveSlot slot, Action<OpenResult> done)
        {
            var token = PlayerProfile.Token;
            var player = PlayerProfile.PlayerId;

            ServerClient.Response locked = null;
            yield return ServerClient.LockVillage(token, slot.Id, r => locked = r);
            // The lock is taken before anything is read or written. When it fails, nothing on the
            // disk or the server has changed yet.
            if (!locked.Ok)
            {
                done(locked.Error.IsLocked
                    ? new OpenResult
                    {
                        Outcome = Outcome.Locked, Slot = slot,
                        LockedBy = locked.Error.LockedBy ?? "un autre appareil",
                        LockedSinceUtc = locked.Error.LockedSinceUtc,
                    }
                    : new OpenResult { Outcome = Outcome.Offline, Slot = slot, Message = locked.Error.Message });
                yield break;
            }

            var bytes = slot.ReadBytes();
            var local = bytes == null ? null : SaveSync.ComputeETag(bytes);
            var common = slot.CommonETag(player);

            ServerClient.Response online = null;
            // The local tag is sent along, so an unchanged server copy answers 304 without a body.
            // A 404 counts as "no server copy" rather than as offline.
            yield return ServerClient.DownloadVillage(token, slot.Id, local, r => online = r);
            if (!online.Ok && online.Status != 404)
            {
                done(new OpenResult { Outcome = Outcome.Offline, Slot = slot, Message = online.Error.Message });
                yield break;
            }

            // On NotChanged the local file is the server's file; otherwise the
            // tag names the body beside it (an empty tag has no body: the slot
            // is new or was never uploaded).
            var serverETag = online.Status == 304 ? local : (online.Ok ? online.ETag : null);
            switch (SaveSync.Decide(local, common, serverETag))
            {
                case SyncAction.Download:
                    // An unreadable server copy is never written. The lock taken above is dropped,
                    // because nothing will be synced for this village.
                    if (!TryReadSummary(online.Bytes, out _, out var reason))
                    {
                        // Never onto the disk: the lock is dropped
                        // and this copy is played where it stands.
                        Release(slot.Id);
                        done(new OpenResult { Outcome = Outcome.Refused, Slot = slot, Message = reason });
                        yield break;
                    }
                    slot.Write(online.Bytes);
                    slot.SetCommonETag(player, online.ETag);
                    break;

                case SyncAction.Upload:
                case SyncAction.DeleteLocal:
                    // Upload and DeleteLocal both push the local bytes here, since this device now
                    // holds the lock. If-Match is null when the server has no copy, so the upload
                    // creates it.
                    yield return Upload(token, player, slot, bytes, serverETag == null ? null : common, null);
                    break;

                case SyncAction.RenameLocal:
                {
                    // Both sides hold a copy with no shared history. The local copy goes on under a
                    // new name, and the server's version takes the old folder.
                    Release(slot.Id);
                    var renamed = SaveFiles.Rename(slot);
                    yield return ServerClient.LockVillage(token, renamed.Id, _ => { });
                    yield return Upload(token, player, renamed, bytes, null, null);
                    // The server copy takes the old folder only when it can be read. Otherwise the
                    // old folder is left as it was, and the player continues in the renamed copy.
                    if (TryReadSummary(online.Bytes, out _, out _))
                    {
                        slot.Write(online.Bytes);
                        slot.SetCommonETag(player, online.ETag);
                    }
                    done(new OpenResult { Outcome = Outcome.Ready, Slot = renamed });
                    yield break;
                }

                case SyncAction.Conflict:
                    if (!TryReadSummary(online.Bytes, out var remoteSummary, out _))
                    {
                        // When the server's copy cannot be read, no choice is offered. The local
                        // copy overwrites it unconditionally with If-Match "*".
                        yield return Upload(token, player, slot, bytes, "*", null);
                    }
                    else
                    {
                        // The fetched server copy is kept so that Resolve can write it without
                        // downloading again. It is removed by Resolve or Cancel.
                        _serverCopies[slot.Id] = new KeyValuePair<byte[], string>(online.Bytes, online.ETag);
                        done(new OpenResult
                        {
                            Outcome = Outcome.Conflict, Slot = slot,
                            Local = slot.ReadSummary(), Remote = remoteSummary,
                        });
                        yield break;
                    }
                    break;

                case SyncAction.None:
                default:
                    if (local != null && local != common)
                    {
                        slot.SetCommonETag(player, local);
                    }
                    break;
            }
            done(new OpenResult { Outcome = Outcome.Ready, Slot = slot });
        }

        /// <summary>The player picked a copy in the conflict screen; then the village waits to be opened.</summary>
        public IEnumerator Resolve(SaveSlot slot, bool keepLocal, Action<OpenResult> done)
        {
            while (_working) yield return null;
            _working = true;
            try
            {
                var player = PlayerProfile.PlayerId;
                if (keepLocal)
                {
                    // Keeping the local copy overwrites the server with If-Match "*", whatever it
                    // holds now.
                    yield return Upload(PlayerProfile.Token, player, slot, slot.ReadBytes(), "*", null);
                }
                else if (_serverCopies.TryGetValue(slot.Id, out var server))
                {
                    slot.Write(server.Key);
                    slot.SetCommonETag(player, server.Value);
                }
            }
            finally
            {
                _working = false;
            }
            // The cached copy is dropped whatever the choice was. Outcome is always Ready here,
            // even if the upload failed.
            _serverCopies.Remove(slot.Id);
            done(new OpenResult { Outcome = Outcome.Ready, Slot = slot });
        }

        /// <summary>The player went back from the conflict screen: nothing was played.</summary>
        public void Cancel(SaveSlot slot)
        {
            _serverCopies.Remove(slot.Id);
            if (PlayerProfile.HasAccount)
            {
                Release(slot.Id);
            }
        }

        /// <summary>A village starts being played on this device (menu and hub entries).</summary>
        public void Opened(SaveSlot slot)
        {
            _openSlot = slot.Id;
            _lost.Remove(slot.Id);
            _uploadStopped.Remove(slot.Id);
        }

        /// <summary>
        /// The lock is about to run out: take it back and restore the village
        /// if the server forgot it. Overlapping calls coalesce.
        /// </summary>
        public void Heartbeat(SaveSlot slot)
        {
            if (!PlayerProfile.HasAccount || slot == null || slot.Id != _openSlot)
            {
                return;
            }
            // A heartbeat arriving while one runs only sets a flag. The loop then makes exactly
            // one more pass instead of stacking coroutines.
            if (_heartbeatRunning)
            {
                _heartbeatAgain = true;
                return;
            }
            StartCoroutine(HeartbeatRoutine(slot));
        }

        private IEnumerator HeartbeatRoutine(SaveSlot slot)
        {
            _heartbeatRunning = true;
            do
            {
                _heartbeatAgain = false;
                while (_working) yield return null;
                _working = true;
                try
                {
                    yield return HeartbeatBody(slot);
                }
                finally
                {
                    _working = false;
                }
            }
            while (_heartbeatAgain && slot.Id == _openSlot);
            _heartbeatRunning = false;
        }

        private IEnumerator HeartbeatBody(SaveSlot slot)
        {
            if (slot.Id != _openSlot)
            {
                yield break;
            }
            ServerClient.Response locked = null;
            yield return ServerClient.LockVillage(PlayerProfile.Token, slot.Id, r => locked = r);
            if (!locked.Ok)
            {
                // Only a lock held by another device counts as a loss. Any other failure just
                // skips this heartbeat's upload, and the lock stays on this device.
                if (locked.Error.IsLocked)
                {
                    Lose(slot, locked.Error.LockedBy);
                }
                // Offline is not a thing here: no lock, no upload.
                yield break;
            }
            yield return UploadIfChanged(slot);

            // While this device keeps the village open, its own telemetry
            // reaches the server on every save.
            yield return GameLog.Flush(PlayerProfile.Token);
        }

        /// <summary>
        /// Tells the server about offerings made offline, so they reach the
        /// hub that listens to this village's mailbox.
        /// Each one left the village's pending list only once it was accepted.
        /// </summary>
        public void SendOfferings(SaveSlot slot, Village village)
        {
            if (!PlayerProfile.HasAccount || slot == null || village == null
                || village.PendingOfferings.Count == 0 || _offeringsRunning)
            {
                return;
            }
            StartCoroutine(SendOfferingsRoutine(slot.Id, village));
        }

        private IEnumerator SendOfferingsRoutine(string slotId, Village village)
        {
            _offeringsRunning = true;
            try
            {
                // Snapshot: opening the fair during the flight changes the list.
                var pending = new List<Offering>(village.PendingOfferings);
                for (var i = 0; i < pending.Count; i++)
                {
                    ServerClient.Response response = null;
                    yield return ServerClient.SendOffering(
                        PlayerProfile.Token, slotId, pending[i], r => response = r);

                    // 400 and 413 are final refusals and are dropped like accepted ones. Any other
                    // failure stops the loop, and this item and the rest stay pending in order.
                    var refused = response.Status == 400 || response.Status == 413;
                    if (!response.Ok && !refused)
                    {
                        yield break; // offline or locked away: they wait for the next save
                    }
                    if (refused)
                    {
                        // The server can never take it (unknown recipe, mailbox
                        // full...): it leaves the queue like an accepted one.
                        Debug.LogWarning($"Offrande {pending[i].Id} refusée par le serveur ({response.Status}) : {response.Error.Message}");
                    }
                    // An item is marked sent only after the server answered. A loop broken off by
                    // a failure leaves every later item pending.
                    village.MarkOfferingSent(pending[i].Id);
                }
            }
            finally
            {
                _offeringsRunning = false;
            }
        }

        /// <summary>
        /// Tells the server about gifts accepted offline, so they reach the
        /// house that owns this village. Each one
        /// left the pending list only once it was accepted.
        /// </summary>
        public void SendGifts(SaveSlot slot, Village village)
        {
            if (!PlayerProfile.HasAccount || slot == null || village == null
                || village.PendingGiftClaims.Count == 0 || _giftsRunning)
            {
                return;
            }
            StartCoroutine(SendGiftsRoutine(slot.Id, village));
        }

        private IEnumerator SendGiftsRoutine(string slotId, Village village)
        {
            _giftsRunning = true;
            try
            {
                // Snapshot: getting more gifts during the flight changes the list.
                var pending = new List<GiftClaim>(village.PendingGiftClaims);
                for (var i = 0; i < pending.Count; i++)
                {
                    ServerClient.Response response = null;
                    yield return ServerClient.SendGift(
                        PlayerProfile.Token, slotId, pending[i], r => response = r);

                    // Same rule as offerings: 400 and 413 drop the claim; other failures stop and
                    // keep it with those after it.
                    var refused = response.Status == 400 || response.Status == 413;
                    if (!response.Ok && !refused)
                    {
                        yield break; // offline or locked away: it waits for the next save
                    }
                    if (refused)
                    {
                        // The server can never take it (nothing left to take):
                        // it leaves the queue like an accepted one.
                        Debug.LogWarning($"Cadeau {pending[i].Id} refusé par le serveur ({response.Status}) : {response.Error.Message}");
                    }
                    village.MarkGiftClaimSent(pending[i].Id);
                }
            }
            finally
            {
                _giftsRunning = false;
            }
        }

        // --- leaving ---------------------------------------------------------------------

        /// <summary>
        /// The village is closed on this device: save what is new and give the
        /// lock back, then run <paramref name="left"/> (unless the menu has
        /// already left). Nothing is uploaded while this device holds no lock.
        /// </summary>
        public void Leave(SaveSlot slot, Action left = null)
        {
            // _lost.Remove both tests and clears the flag. A village lost to another device is
            // neither uploaded nor unlocked, since this device no longer holds its lock.
            if (slot == null || !PlayerProfile.HasAccount || _lost.Remove(slot.Id))
            {
                // Nothing held or to save; LockLost already told the player.
                left?.Invoke();
                return;
            }
            if (_openSlot == slot.Id)
            {
                // _openSlot is cleared before the routine starts. A heartbeat queued meanwhile
                // then skips this village instead of retaking the lock.
                _openSlot = null;
            }
            StartCoroutine(LeaveRoutine(slot, left));
        }

        private IEnumerator LeaveRoutine(SaveSlot slot, Action left)
        {
            while (_working) yield return null;
            _working = true;
            try
            {
                yield return UploadIfChanged(slot);
                // Telemetry is flushed only when the upload did not fail as offline. The flag is
                // false when nothing needed uploading, so the flush also runs then.
                if (!_lastUploadOffline)
                {
                    yield return GameLog.Flush(PlayerProfile.Token);
                }
                // A lock that cannot be released is released by the heartbeat
                // timeout instead; saves are never made over that.
                yield return ServerClient.UnlockVillage(PlayerProfile.Token, slot.Id, _ => { });
            }
            finally
            {
                _working = false;
            }
            // The stop flag is cleared only after the unlock, so the next opening on this device
            // may upload again.
            _uploadStopped.Remove(slot.Id);
            left?.Invoke();
        }

        // --- renitialisation -------------------------------------------------------------

        /// <summary>
        /// Removes a village everywhere after the confirmation dialog: the
        /// folder on this device and its twin on the server. Offline, the
        /// folder becomes a graveyard entry and the server copy
        /// waits for the village to be counted again. <paramref name="done"/>
        /// gets null when the village is gone, or a line for the player when
        /// it is not: it is locked elsewhere right now and nothing was deleted.
        /// </summary>
        public IEnumerator Delete(SaveSlot slot, Action<string> done)
        {
            if (!PlayerProfile.HasAccount)
            {
                slot.Delete();
                done(null);
                yield break;
            }
            while (_working) yield return null;
            _working = true;
            ServerClient.Response response = null;
            try
            {
                // A null If-Match deletes whatever the server holds. _working is released before
                // the response is handled, because the rest touches only the local folder.
                yield return ServerClient.DeleteVillage(PlayerProfile.Token, slot.Id, null, r => response = r);
            }
            finally
            {
                _working = false;
            }

            if (response.Ok || response.Status == 404)
            {
                slot.Delete();
                _remote.Remove(slot.Id);
                done(null);
            }
            else if (response.Error.IsLocked)
            {
                done("Ce village est ouvert en ce moment sur "
                     + (response.Error.LockedBy ?? "un autre appareil")
                     + " : ferme-le là-bas avant de le supprimer.");
            }
            else if (response.Error.IsOffline)
            {
                // Nothing happened on the server. The device asked, so the
                // village is waiting out the grace period, not a graveyard.
                slot.MarkDeleted();
                done(null);
            }
            else
            {
                done(response.Error.Message);
            }
        }

        private IEnumerator UploadIfChanged(SaveSlot slot)
        {
            _lastUploadOffline = false;
            if (_uploadStopped.Contains(slot.Id))
            {
                yield break;
            }
            var player = PlayerProfile.PlayerId;
            var bytes = slot.ReadBytes();
            if (bytes == null)
            {
                yield break;
            }
            var common = slot.CommonETag(player);
            // A file whose tag equals the common tag is already on the server, so no request is
            // made.
            if (SaveSync.ComputeETag(bytes) == common)
            {
                yield break;
            }
            ServerClient.Response response = null;
            yield return Upload(PlayerProfile.Token, player, slot, bytes, common, r => response = r);
            // This is set before the branches, so LeaveRoutine can tell an offline failure apart
            // from success or other errors.
            _lastUploadOffline = !response.Ok && response.Error.IsOffline;
            if (response.Ok || response.Error.IsOffline)
            {
                // Offline: the save waited, the lock stays on this device and
                // the upload is checked again on the next save.
                yield break;
            }
            if (response.Error.IsLocked)
            {
                Lose(slot, response.Error.LockedBy);
            }
            else if (response.Status == 412 && !IsSame(response.ETag, bytes))
            {
                // The server asserts a play the timer did not notice: this
                // device holds no lock, so it stops and is told at once.
                // When the server's copy is already this file,
                // Upload adopted the tag and there is nothing to say.
                _uploadStopped.Add(slot.Id);
                Notice?.Invoke("Ce village a aussi avancé sur un autre appareil : il reste sur celui-ci pour l'instant, et tu choisiras quelle version garder en le rouvrant.");
            }
            else if (response.Status == 409)
            {
                _uploadStopped.Add(slot.Id);
                Notice?.Invoke("Plus de place en ligne pour ce village : supprime un ancien village pour qu'il parte sur le serveur.");
            }
        }

        private IEnumerator Upload(string token, string player, SaveSlot slot, byte[] bytes,
            string ifMatch, Action<ServerClient.Response> done)
        {
            ServerClient.Response response = null;
            // With no bytes, nothing is sent and done is never called. Callers that pass a
            // callback must not rely on it firing in that case.
            if (bytes == null)
            {
                yield break;
            }
            yield return ServerClient.UploadVillage(token, slot.Id, bytes, ifMatch, r => response = r);
            if (response.Ok)
            {
                // When the server returns no tag, the tag computed from the uploaded bytes becomes
                // the common one, so both sides agree on the same value.
                slot.SetCommonETag(player, string.IsNullOrEmpty(response.ETag) ? SaveSync.ComputeETag(bytes) : response.ETag);
            }
            else if (response.Status == 412 && IsSame(response.ETag, bytes))
            {
                // Another device delivered this very content, e.g. the save that
                // followed a locally uploaded rename: adopt its tag as common.
                slot.SetCommonETag(player, response.ETag);
            }
            else if (response.Status == 409)
            {
                Problem = response.Error.Message;
            }
            done?.Invoke(response);
        }

        private IEnumerator Download(string token, string player, SaveSlot slot, Action<ServerClient.Response> done)
        {
            ServerClient.Response response = null;
            // No local tag is sent, so the server always returns a full body and never a 304.
            yield return ServerClient.DownloadVillage(token, slot.Id, null, r => response = r);
            if (response.Ok)
            {
                if (TryReadSummary(response.Bytes, out _, out var reason))
                {
                    slot.Write(response.Bytes);
                    slot.SetCommonETag(player, string.IsNullOrEmpty(response.ETag)
                        ? SaveSync.ComputeETag(response.Bytes) : response.ETag);
                }
                else
                {
                    Problem = reason; // never onto the disk
                }
            }
            // done runs whether or not the copy was written. A refused copy shows up only through
            // Problem.
            done?.Invoke(response);
        }

        /// <summary>
        /// Reads a server copy's summary before it may be written to the
        /// device folder; the reason says why not, to the
        /// player. The read covers the copy's seal and recomputes the total.
        /// </summary>
        private static bool TryReadSummary(byte[] bytes, out SaveSummary summary, out string problem)
        {
            summary = null;
            problem = null;
            // An empty or missing body counts as unreadable, so a copy with no content is never
            // written.
            if (bytes == null || bytes.Length == 0)
            {
                problem = "Le serveur n'a pas renvoyé le village.";
                return false;
            }
            try
            {
                using (var stream = new System.IO.MemoryStream(bytes))
                {
                    summary = VillageSerializer.ReadSummary(stream);
                }
                return true;
            }
            catch (System.IO.IOException e)
            {
                problem = e.Message + " Mets le jeu à jour pour reprendre ce village.";
                return false;
            }
        }

        private static bool IsSame(string etag, byte[] bytes)
        {
            // An empty server tag never matches, so a 412 without a tag is always treated as a
            // real conflict.
            return !string.IsNullOrEmpty(etag) && etag == SaveSync.ComputeETag(bytes);
        }

        /// <summary>Drops this device's lock on a village: fire and forget, errors ignored.</summary>
        private void Release(string slotId)
        {
            StartCoroutine(ServerClient.UnlockVillage(PlayerProfile.Token, slotId, _ => { }));
        }

        private void Lose(SaveSlot slot, string device)
        {
            // A lost lock matters only for the village open now. For any other slot, nothing
            // changes.
            if (slot.Id != _openSlot)
            {
                return;
            }
            _openSlot = null;
            // The village is recorded as lost so that Leave neither uploads it nor unlocks it
            // later.
            _lost.Add(slot.Id);
            var summary = slot.ReadSummary();
            var village = summary != null && !string.IsNullOrEmpty(summary.VillageName)
                ? "« " + summary.VillageName + " »" : "Ce village";
            LockLost?.Invoke(village + " vient d'être ouvert sur " + (device ?? "un autre appareil")
                + ". Un village ne se joue que sur un appareil à la fois : il continue là-bas. "
                + "Ce que tu as fait ici est gardé sur cet appareil ; en le rouvrant, "
                + "tu choisiras quelle version garder.");
        }
    }
}
