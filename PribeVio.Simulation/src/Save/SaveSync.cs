using System;
using System.Security.Cryptography;

namespace PribeVio.Simulation.Save
{
    /// <summary>
    /// Decides how the server's copy of a village save and the one on this
    /// machine are brought back into agreement. Three versions take part: the
    /// local file, the server's copy, and the copy both agreed on last time.
    /// Comparing them tells a change made here apart from a change made
    /// somewhere else, which is what decides whether to upload, download, or
    /// leave a conflict to the player.
    /// </summary>
    public static class SaveSync
    {
        /// <summary>
        /// An opaque identifier for the bytes in a save file, the same on every
        /// computer that sees those bytes.
        /// </summary>
        public static string ComputeETag(byte[] content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(content);
            }

            // The hash is written as URL-safe base64 without padding and wrapped in quotes, in the
            // shape of an HTTP entity tag; the same bytes always give the same tag.
            string base64 = Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "\"" + base64 + "\"";
        }

        /// <summary>
        /// What to do with a village file, given the version on this computer,
        /// the version the server had at the last sync (null when there was
        /// none), and the server's version now (null when the server has no
        /// copy).
        /// </summary>
        public static SyncAction Decide(string local, string common, string server)
        {
            if (local == null)
            {
                // Never saved here: take a copy already saved somewhere else, or do nothing.
                return server != null ? SyncAction.Download : SyncAction.None;
            }

            if (server == null)
            {
                // The server has no copy: either this village was never uploaded, or it
                // was deleted from the server after the last sync.
                return common != null && local == common ? SyncAction.DeleteLocal : SyncAction.Upload;
            }

            // Equal tags mean equal bytes, so nothing needs moving whatever the common version is.
            if (local == server)
            {
                return SyncAction.None;
            }

            if (common == null)
            {
                // A save with this name exists both here and on the server with no shared history.
                return SyncAction.RenameLocal;
            }

            // Only the local copy changed since the last sync, so it is sent up.
            if (server == common)
            {
                return SyncAction.Upload;
            }

            // Only the server's copy changed, so it is brought down.
            if (local == common)
            {
                return SyncAction.Download;
            }

            // Both sides changed since the last sync, so the player has to choose.
            return SyncAction.Conflict;
        }
    }
}
