using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.Networking;

namespace PribeVio.Game
{
    /// <summary>
    /// The HTTPS client for the Mimo's Villages server. A static helper:
    /// every call is a coroutine the caller drives with StartCoroutine.
    /// Callers read BaseUrl; a debug URL stored in PlayerPrefs can point the
    /// whole game at localhost or production.
    ///
    /// All requests go to ProductionUrl unless a debug URL has been set. Error handling:
    /// any request can fail at any time (offline, timeout, 5xx). Callers get an
    /// Error with IsOffline telling "the server is unreachable" (fall back to
    /// local) apart from a real rejection (show the message).
    /// </summary>
    public static class ServerClient
    {
        public const string ProductionUrl = "https://pribevio.example";
        const string UrlOverrideKey = "server.url";
        const int TimeoutSeconds = 10;
        /// <summary>
        /// Used for village snapshots and photo transfers, where 10 seconds may not be enough for
        /// the payload.
        /// </summary>
        const int TransferTimeoutSeconds = 30;  // village snapshots and photos can be large
        const string SaveContentType = "application/octet-stream"; // MimoSave binaries stay opaque

        /// <summary>The server address for this build.</summary>
        public static string BaseUrl
        {
            get
            {
                var debugUrl = PlayerPrefs.GetString(UrlOverrideKey, string.Empty);
                // A trailing slash is trimmed from the debug URL because every path already starts
                // with "/". An empty stored value selects ProductionUrl.
                return string.IsNullOrEmpty(debugUrl) ? ProductionUrl : debugUrl.TrimEnd('/');
            }
        }

        // ---- compte ----

        [Serializable] sealed class CreatePlayerBody { public string deviceName, name; }
        [Serializable] sealed class LinkBody { public string code, deviceName; }
        [Serializable] sealed class RenameBody { public string name; }

        [Serializable]
        public sealed class PlayerReply
        {
            public string playerId, token, name, code, avatar;
        }

        [Serializable] sealed class AvatarBody { public string avatar; }
        /// <summary>
        /// Field names match the server's problem JSON; lockedBy and lockedSince are only filled
        /// for lock conflicts.
        /// </summary>
        [Serializable] sealed class Problem { public string title, detail, lockedBy, lockedSince; }

        public static IEnumerator CreatePlayer(string name, Action<PlayerReply> done, Action<Error> failed)
        {
            var body = JsonUtility.ToJson(new CreatePlayerBody { deviceName = SystemInfo.deviceModel, name = name });
            return Send("POST", "/api/players", null, body, done, failed);
        }

        public static IEnumerator Link(string code, Action<PlayerReply> done, Action<Error> failed)
        {
            var body = JsonUtility.ToJson(new LinkBody { code = code, deviceName = SystemInfo.deviceModel });
            return Send("POST", "/api/players/link", null, body, done, failed);
        }

        public static IEnumerator Rename(string token, string name, Action<PlayerReply> done, Action<Error> failed)
        {
            var body = JsonUtility.ToJson(new RenameBody { name = name });
            return Send("PUT", "/api/players/me/name", token, body, done, failed);
        }

        public static IEnumerator DeletePlayer(string token, Action<Response> done)
            => Call("DELETE", "/api/players/me", token, null, null, null, null, TimeoutSeconds, done);

        /// <summary>Re-reads the player from the server (their profile photo,
        /// name) and reports the raw result; the caller takes what it needs.</summary>
        public static IEnumerator GetPlayer(string token, Action<Response> done)
            => Call("GET", "/api/players/me", token, null, null, null, null, TimeoutSeconds, done);

        public static IEnumerator SetAvatar(string token, string avatar, Action<Response> done)
        {
            var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new AvatarBody { avatar = avatar }));
            return Call("PUT", "/api/players/me/avatar", token, body, "application/json", null, null, TimeoutSeconds, done);
        }

        public static IEnumerator UploadPhoto(string token, byte[] png, Action<Response> done)
            => Call("PUT", "/api/players/me/photo", token, png, "image/png", null, null, TransferTimeoutSeconds, done);

        /// <summary>
        /// Passing the last ETag as If-None-Match lets the server answer 304 when the photo has not
        /// changed; that status comes back in Response.Status.
        /// </summary>
        public static IEnumerator DownloadPhoto(string token, string knownETag, Action<Response> done)
            => Call("GET", "/api/players/me/photo", token, null, null, null, knownETag, TransferTimeoutSeconds, done);

        /// <summary>The portrait the sprite pipeline extracted from the photo
        /// so every client shows the same face.</summary>
        public static IEnumerator UploadPortrait(string token, byte[] png, Action<Response> done)
            => Call("PUT", "/api/players/me/portrait", token, png, "image/png", null, null, TimeoutSeconds, done);

        public static IEnumerator DeletePhoto(string token, Action<Response> done)
            => Call("DELETE", "/api/players/me/photo", token, null, null, null, null, TimeoutSeconds, done);

        // ---- villages ----

        [Serializable] sealed class RemoteVillageList { public RemoteVillage[] items; }

        [Serializable]
        public sealed class RemoteVillage
        {
            public string slot, villageName, savedAt, etag, lockedBy;
            public long tick;
            public int day, population;
        }

        public static IEnumerator ListVillages(
            string token,
            Action<List<RemoteVillage>> done,
            Action<Error> failed)
        {
            Response response = null;
            yield return Call("GET", "/api/villages", token, null, null, null, null, TimeoutSeconds, r => response = r);
            // response is set by the callback inside Call, which always invokes done before
            // finishing, so it is non-null here.
            if (!response.Ok)
            {
                failed(response.Error);
                yield break;
            }
            // JsonUtility cannot parse a top-level JSON array, so the reply is wrapped as the
            // "items" field of an object before parsing. A null wrapper or missing items field
            // yields an empty list rather than a null one.
            var wrapped = JsonUtility.FromJson<RemoteVillageList>("{\"items\":" + response.Text + "}");
            done(new List<RemoteVillage>((wrapped != null ? wrapped.items : null) ?? new RemoteVillage[0]));
        }

        public static IEnumerator DownloadVillage(string token, string slot, string knownETag, Action<Response> done)
            => Call("GET", "/api/villages/" + slot, token, null, null, null, knownETag,
                TransferTimeoutSeconds, done);

        /// <summary>ifMatch is the ETag the caller last saw, or null for a new
        /// village (If-None-Match: *). A 412 in the error means a conflict.</summary>
        public static IEnumerator UploadVillage(string token, string slot, byte[] content,
            string ifMatch, Action<Response> done)
        {
            // Exactly one precondition header is sent: If-Match with the known ETag to update, or
            // If-None-Match: * when ifMatch is null, so creating a village fails if the slot
            // already holds one instead of overwriting it.
            return Call("PUT", "/api/villages/" + slot, token, content, SaveContentType,
                ifMatch, ifMatch == null ? "*" : null, TransferTimeoutSeconds, done);
        }

        /// <summary>
        /// Deletes the village for good. ifMatch guards with the ETag
        /// the caller last saw; null deletes unconditionally.
        /// </summary>
        public static IEnumerator DeleteVillage(string token, string slot, string ifMatch, Action<Response> done)
            => Call("DELETE", "/api/villages/" + slot, token, null, null, ifMatch, null,
                TimeoutSeconds, done);

        public static IEnumerator LockVillage(string token, string slot, Action<Response> done)
        {
            // The lock request carries an explicit "{}" JSON body so the PUT goes out with content
            // and a Content-Type.
            var empty = Encoding.UTF8.GetBytes("{}");
            return Call("PUT", "/api/villages/" + slot + "/lock", token, empty, "application/json", null, null,
                TimeoutSeconds, done);
        }

        public static IEnumerator UnlockVillage(string token, string slot, Action<Response> done)
            => Call("DELETE", "/api/villages/" + slot + "/lock", token, null, null, null, null, TimeoutSeconds, done);

        /// <summary>Posts one offering to the server-side record.
        /// Fire and forget at the call site: the local save already carries
        /// the offering. done always receives the response; callers test
        /// Response.Status == 204 so a duplicate 200 (already recorded)
        /// stays silent, matching /gifts.</summary>
        public static IEnumerator SendOffering(string token, string slot, Offering offering, Action<Response> done)
        {
            // Merge same-resource amounts so the body carries one entry per
            // resource; non-positive amounts are left out.
            var resources = new List<OfferingResource>();
            for (int i = 0; i < offering.Resources.Count; i++)
            {
                ResourceAmount amount = offering.Resources[i];
                if (amount.Amount <= 0f) continue;
                // Linear search per entry keeps one OfferingResource per id; for example wood 3
                // plus wood 2 becomes a single wood 5.
                OfferingResource existing = resources.Find(r => r.id == amount.ResourceId);
                if (existing != null) existing.amount += amount.Amount;
                else resources.Add(new OfferingResource { id = amount.ResourceId, amount = amount.Amount });
            }

            if (resources.Count == 0)
            {
                // An offering whose amounts are all zero or negative makes no request; the
                // synthetic 204 lets callers treat it as recorded under the same Status == 204
                // test they use for real replies.
                done(new Response { Status = 204 }); // nothing to send: report it as recorded
                yield break;
            }

            var body = new OfferingBody
            {
                id = offering.Id,
                level = offering.Level.ToString(),
                tick = offering.Tick,
                resources = resources.ToArray()
            };
            yield return Call("POST", "/api/villages/" + slot + "/offerings", token,
                Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)), "application/json",
                null, null, TimeoutSeconds, done);
        }

        /// <summary>Posts one gift claim — same fire-and-forget
        /// contract as offerings. A duplicate 200 (same idempotency id)
        /// reports Ok but leaves the sync fallback silent (callers test
        /// Response.Status == 204), so a retry after a lost reply doesn't
        /// re-arm the local gift.</summary>
        public static IEnumerator SendGift(string token, string slot, GiftClaim claim, Action<Response> done)
        {
            // Enum names, never memory order: 0 savoir / 1 ressource.
            bool savoir = claim.Kind == GiftPrizeKind.Knowledge;
            var body = new GiftBody
            {
                id = claim.Id,
                // trigger is required and must be non-empty server-side; the
                // sentinel covers gifts recorded without a TriggerId.
                trigger = claim.TriggerId ?? "inconnu",
                kind = savoir ? "savoir" : "ressource",
                resource = savoir ? null : claim.ResourceId,
                amount = claim.Amount,
                tick = claim.Tick
            };
            return Call("POST", "/api/villages/" + slot + "/gifts", token,
                Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)), "application/json",
                null, null, TimeoutSeconds, done);
        }

        [Serializable] sealed class OfferingResource { public string id; public float amount; }
        [Serializable] sealed class OfferingBody
        {
            public string id, level;
            public long tick;
            public OfferingResource[] resources;
        }
        [Serializable] sealed class GiftBody
        {
            public string id, trigger, kind, resource;
            public float amount;
            public long tick;
        }

        // ---- journal de jeu (crash log) ----

        [Serializable]
        sealed class LogBody
        {
            public string appVersion, platform;
            public GameLog.Entry[] entries;
        }

        /// <summary>Posts a burst of log entries. Fire and forget at
        /// the call site: logs never block or abort the game.</summary>
        public static IEnumerator SendLogs(string token, GameLog.Entry[] entries, Action<Response> done)
        {
            var body = new LogBody
            {
                appVersion = Application.version,
                platform = Application.platform.ToString(),
                entries = entries
            };
            return Call("POST", "/api/logs", token, Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)), "application/json",
                null, null, TimeoutSeconds, done);
        }

        // ---- plumbing ----

        public sealed class Error
        {
            /// <summary>HTTP status; 0 when the server couldn't be reached.</summary>
            public long Status;
            public string Message;
            /// <summary>Lock holder name when Status is 423, else null.</summary>
            public string LockedBy;
            public DateTime? LockedSinceUtc;
            /// <summary>The server is unreachable: today's silent-fallback condition.</summary>
            public bool IsOffline => Status == 0;
            /// <summary>Another player actively holds the file.</summary>
            public bool IsLocked => Status == 423;
        }

        public sealed class Response
        {
            public long Status;
            public byte[] Bytes;
            public string ETag;
            public Error Error;
            public bool Ok => Error == null;
            public string Text => Bytes == null ? string.Empty : Encoding.UTF8.GetString(Bytes);
        }

        static IEnumerator Send(string method, string path, string token, string json,
            Action<PlayerReply> done, Action<Error> failed)
        {
            Response response = null;
            yield return Call(method, path, token, Encoding.UTF8.GetBytes(json), "application/json",
                null, null, TimeoutSeconds, r => response = r);
            // Only a successful reply is parsed as a PlayerReply; a failure goes to failed with
            // the Error, never both callbacks.
            if (response.Ok) done(JsonUtility.FromJson<PlayerReply>(response.Text));
            else failed(response.Error);
        }

        static IEnumerator Call(string method, string path, string token, byte[] body, string contentType,
            string ifMatch, string ifNoneMatch, int timeout, Action<Response> done)
        {
            // The using block disposes the request, and its handlers, only after done has run, so
            // callbacks must copy anything they need from the Response rather than keep the
            // request.
            using (var request = new UnityWebRequest(BaseUrl + path, method))
            {
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(body);
                    request.SetRequestHeader("Content-Type", contentType);
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                // A null token sends no Authorization header; account creation and linking pass
                // null because the player has no token yet.
                if (token != null) request.SetRequestHeader("Authorization", "Bearer " + token);
                if (ifMatch != null) request.SetRequestHeader("If-Match", ifMatch);
                if (ifNoneMatch != null) request.SetRequestHeader("If-None-Match", ifNoneMatch);
                // UnityWebRequest.timeout is in seconds; on expiry the result is a connection
                // error, which ReadError maps to offline.
                request.timeout = timeout;

                yield return request.SendWebRequest();

                var response = new Response
                {
                    Status = request.responseCode, Bytes = request.downloadHandler.data,
                    ETag = request.GetResponseHeader("ETag")
                };
                // Status, Bytes and ETag are filled before the result is checked, so a failed
                // request still hands the caller the body and any ETag the server sent.
                if (request.result != UnityWebRequest.Result.Success)
                    response.Error = ReadError(request);
                done(response);
            }
        }

        static Error ReadError(UnityWebRequest request)
        {
            var error = new Error { Status = request.responseCode, Message = request.error };
            if (request.result != UnityWebRequest.Result.ProtocolError)
            {
                // Anything other than a ProtocolError (connection failure, timeout, data
                // processing error) is reported as Status 0 even if a response code was set, so
                // IsOffline stays true only for "no usable answer from the server" and callers
                // fall back to local play.
                error.Status = 0;
                return error;
            }
            try
            {
                var problem = JsonUtility.FromJson<Problem>(request.downloadHandler.text);
                if (problem != null)
                {
                    // detail is preferred over title; when the body has neither, Message keeps the
                    // transport text from request.error.
                    if (!string.IsNullOrEmpty(problem.detail)) error.Message = problem.detail;
                    else if (!string.IsNullOrEmpty(problem.title)) error.Message = problem.title;
                    if (!string.IsNullOrEmpty(problem.lockedBy)) error.LockedBy = problem.lockedBy;
                    DateTime since;
                    // lockedSince is parsed with the invariant culture and treated as UTC when it
                    // carries no offset, so the result does not depend on the device locale or
                    // time zone. An unparsable value leaves LockedSinceUtc null.
                    if (!string.IsNullOrEmpty(problem.lockedSince) &&
                        DateTime.TryParse(problem.lockedSince, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out since))
                        error.LockedSinceUtc = since;
                }
            }
            catch (ArgumentException) { /* not a JSON body: keep the raw error */ }
            return error;
        }
    }
}
