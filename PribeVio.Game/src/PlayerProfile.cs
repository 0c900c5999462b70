using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Who this player is: a name, a six-character code that links other devices to
    /// the same player, and a server token. All of it is kept in PlayerPrefs on this device.</summary>
    public static class PlayerProfile
    {
        /// <summary>
        /// Bounds on the name after Normalize has trimmed and collapsed it, so runs of spaces do
        /// not count toward the length.
        /// </summary>
        public const int MinLength = 2;
        public const int MaxLength = 20;

        private const string NameKey = "player.name";
        private const string IdKey = "player.id";
        private const string TokenKey = "player.token";
        private const string SyncedKey = "player.synced";
        /// <summary>The six-character code the server handed out, kept so it can be shown again.</summary>
        private const string CodeKey = "player.code";

        /// <summary>The name as typed. Empty until the player picks one. Whether the server has
        /// confirmed it is a separate question (<see cref="IsSynced"/>).</summary>
        public static string Name => PlayerPrefs.GetString(NameKey, string.Empty);

        /// <summary>The six-character code for this player, empty until the server gives one.</summary>
        public static string Code => PlayerPrefs.GetString(CodeKey, string.Empty);

        public static bool HasName => Name.Length > 0;

        /// <summary>True once a name has been sent and the server confirmed it. Otherwise the
        /// next <see cref="Sync"/> sends it again.</summary>
        public static bool IsSynced => PlayerPrefs.GetInt(SyncedKey, 0) == 1;

        // Internal only: the token belongs to this device and is only sent back to the server.
        internal static string Token => PlayerPrefs.GetString(TokenKey, string.Empty);
        internal static string PlayerId => PlayerPrefs.GetString(IdKey, string.Empty);

        /// <summary>True once the server has handed this device a token.</summary>
        public static bool HasAccount => Token.Length > 0;

        /// <summary>Trim and collapse spaces so visually-identical names compare equal.
        /// Returns null when the name holds anything but letters, digits, spaces and - _ . ',
        /// or when its length falls outside the allowed range.</summary>
        public static string Normalize(string name)
        {
            if (name == null) return null;
            // Capacity is the untrimmed length, which the result can never exceed.
            StringBuilder sb = new StringBuilder(name.Length);
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // A no-break space is treated like a plain space, so a pasted name with one
                // collapses to the same result.
                if (c == ' ' || c == '\u00A0')
                {
                    // A space is written only after a non-space character, so leading gaps and
                    // runs collapse to one; trailing ones are gone already because of the trim.
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                    continue;
                }
                // char.IsLetterOrDigit accepts accented and non-Latin letters, so a name like
                // "Zoé" passes.
                if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.' && c != '\'')
                    return null;
                sb.Append(c);
            }
            string result = sb.ToString();
            // Checked after collapsing: "  a  b  " becomes "a b", length 3, which is allowed.
            if (result.Length < MinLength || result.Length > MaxLength) return null;
            return result;
        }

        /// <summary>A ready-made name with four random digits, for a player who has not picked one.</summary>
        public static string DefaultName()
        {
            // Range's upper bound is exclusive for ints, so this always gives four digits, 1000 to
            // 9999.
            return "Mimo-" + UnityEngine.Random.Range(1000, 10000).ToString(CultureInfo.InvariantCulture);
        }

        public static void SetName(string name)
        {
            PlayerPrefs.SetString(NameKey, name);
            // Any new name, even the same one, counts as unconfirmed until Sync succeeds.
            PlayerPrefs.SetInt(SyncedKey, 0);
            PlayerPrefs.Save();
            // Not synced here: the server call happens in Sync, and is retried on a later
            // start if it does not complete.
        }

        /// <summary>Creates the player on the server with the typed name, or renames the one this
        /// device already has. An unreachable or not-yet-capable server is reported as such and
        /// the name stays unconfirmed, to be sent again later.</summary>
        public static IEnumerator Sync(Action<string> report)
        {
            // Nothing to do without a name. A synced profile that still lacks a code goes through
            // again, so the code can be fetched.
            if (!HasName || (IsSynced && Code.Length > 0)) yield break;

            string asked = Name;
            ServerClient.Error error = null;
            ServerClient.PlayerReply reply = null;

            // With a token the existing player is renamed; without one, or after a 401, a new
            // player is created below.
            if (Token.Length > 0)
            {
                yield return ServerClient.Rename(Token, asked,
                    r => reply = r, e => error = e);

                // A token the server no longer recognises is forgotten, and this device's
                // player is created afresh.
                if (error != null && error.Status == 401)
                {
                    PlayerPrefs.DeleteKey(TokenKey);
                    // The error is cleared so the create call just below runs in the same pass.
                    error = null;
                }
            }
            if (reply == null && error == null)
            {
                yield return ServerClient.CreatePlayer(asked,
                    r => reply = r, e => error = e);
            }

            if (error != null)
            {
                // 404 and 405 are taken to mean the server has no such endpoint yet, not that the
                // name was refused.
                bool notBuilt = error.Status == 404 || error.Status == 405;
                report(error.IsOffline
                    ? "Serveur injoignable : ton nom sera vérifié à la prochaine connexion."
                    : notBuilt
                        ? "Le serveur ne vérifie pas encore les noms : ce sera fait plus tard."
                        : error.Message);
                yield break;
            }

            // If SetName ran while the request was in flight, this reply must not overwrite the
            // newer name; the newer name is still unsynced and goes out on the next Sync.
            if (Name != asked) yield break; // the name changed while the call ran

            // Token, id and code are kept even when the name is not confirmed below.
            Remember(reply);
            // A reply without a name means the server did not check it: keep what was typed,
            // leave it unconfirmed, and let a later start ask again.
            if (string.IsNullOrEmpty(reply.name))
            {
                PlayerPrefs.Save();
                report("Le serveur ne vérifie pas encore les noms : ce sera fait plus tard.");
                yield break;
            }

            string accepted = reply.name;
            // The server may return a different name when the asked one is taken; that one
            // replaces it.
            PlayerPrefs.SetString(NameKey, accepted);
            PlayerPrefs.SetInt(SyncedKey, 1);
            PlayerPrefs.Save();
            report(accepted == asked ? null : "« " + asked + " » était déjà pris : tu t'appelles « " + accepted + " ».");
        }

        /// <summary>What a code box shows while somebody types: two letters (no I or O), then
        /// digits, at most six characters; an O typed among the digits stands for 0.</summary>
        public static string FilterCodeInput(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return string.Empty;
            var sb = new StringBuilder(6);
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // Extra characters beyond six are dropped rather than rejected, so pasting a
                // longer string still fills the box.
                if (sb.Length == 6) break;
                char u = char.ToUpperInvariant(c);
                if (sb.Length < 2)
                {
                    if (u >= 'A' && u <= 'Z' && u != 'I' && u != 'O') sb.Append(u);
                }
                else if (u >= '0' && u <= '9') sb.Append(u);
                else if (u == 'O') sb.Append('0');
            }
            return sb.ToString();
        }

        /// <summary>Reads a typed code: case, spaces and dashes ignored, an O among the digits read
        /// as 0. Null unless the result is exactly two letters (no I or O) and four digits, so a
        /// typo is caught before asking the server.</summary>
        public static string NormalizeCode(string code)
        {
            if (code == null) return null;
            var sb = new StringBuilder(6);
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                if (c == ' ' || c == '-') continue;
                // A seventh meaningful character makes the whole code invalid instead of
                // truncating it.
                if (sb.Length == 6) return null;
                char u = char.ToUpperInvariant(c);
                // O maps to 0 from the third character on, so "ab-O12 3" becomes "AB0123".
                sb.Append(sb.Length >= 2 && u == 'O' ? '0' : u);
            }
            if (sb.Length != 6) return null;
            for (int k = 0; k < 6; k++)
            {
                char c = sb[k];
                bool isLetter = c >= 'A' && c <= 'Z' && c != 'I' && c != 'O';
                if (k < 2 ? !isLetter : c < '0' || c > '9') return null;
            }
            return sb.ToString();
        }

        /// <summary>Links this device to the player a code belongs to: this device takes that
        /// player's name, token and code instead of its own.</summary>
        public static IEnumerator Link(string code, Action<string, bool> report)
        {
            ServerClient.Error error = null;
            ServerClient.PlayerReply reply = null;
            yield return ServerClient.Link(code,
                r => reply = r, e => error = e);

            if (error != null)
            {
                report(error.IsOffline
                    ? "Serveur injoignable : réessaie quand l'appareil est connecté."
                    : error.Status == 429
                        ? "Trop d'essais : réessaie dans une heure."
                        : error.Message, false);
                yield break;
            }

            Remember(reply);
            // A linked player with no name leaves this device with an empty, unsynced name, so the
            // player is asked to choose one.
            PlayerPrefs.SetString(NameKey, reply.name ?? string.Empty);
            PlayerPrefs.SetInt(SyncedKey, string.IsNullOrEmpty(reply.name) ? 0 : 1);
            PlayerPrefs.Save();
            report(string.IsNullOrEmpty(reply.name)
                ? "Appareil relié : choisis maintenant ton nom."
                : "Te revoilà, " + reply.name + " ! Cet appareil est relié à ton joueur.", true);
        }

        /// <summary>Deletes this player's account on the server, then everything it left on this
        /// device. Nothing is cleared locally until the server has answered that the account is
        /// gone (or was already unknown to it); offline, the profile stays as it is and the
        /// deletion can be tried again.</summary>
        public static IEnumerator DeleteAccount(Action<string, bool> report)
        {
            // A device without a token has nothing on the server, so it goes straight to local
            // clearing.
            if (HasAccount)
            {
                ServerClient.Response response = null;
                yield return ServerClient.DeletePlayer(Token, r => response = r);

                // 401: the server no longer knows the token, which is the same end state.
                if (!response.Ok && response.Status != 401)
                {
                    report(response.Error.IsOffline
                        ? "Serveur injoignable : rien n'est supprimé. Réessaie quand l'appareil est connecté."
                        : response.Error.Message, false);
                    yield break;
                }
            }
            ClearDevice();
            report("Ton compte est supprimé, avec tous tes villages. Choisis un nom pour recommencer.", true);
        }

        /// <summary>Removes every trace of this player from the device: per-village preferences,
        /// the profile keys, stored photos, and the save, bin and journal folders.</summary>
        private static void ClearDevice()
        {
            // Villages are listed before the folders are deleted; afterwards their ids could no
            // longer be found.
            foreach (SaveSlot village in SaveFiles.List())
            {
                PlayerPrefs.DeleteKey("camera." + village.Id);
                PlayerPrefs.DeleteKey("gifts.played." + village.Id);
            }
            // "lastVillage" is cleared along with the profile keys, since it would point at a
            // village that is about to be removed.
            foreach (string key in new[] { NameKey, IdKey, TokenKey, SyncedKey, CodeKey, "lastVillage" })
            {
                PlayerPrefs.DeleteKey(key);
            }
            PlayerPhoto.ForgetAll();
            // Saved before the folders are deleted, so the preferences are cleared even if
            // deleting a folder fails.
            PlayerPrefs.Save();

            foreach (string folder in new[] { "villages", "corbeille", "journal" })
            {
                string path = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, folder);
                try
                {
                    if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, true);
                }
                catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning("Suppression du compte : " + folder + " n'a pas pu être vidé (" + e.Message + ").");
                }
            }
        }

        private static void Remember(ServerClient.PlayerReply reply)
        {
            // Empty fields in a reply never erase values already stored.
            if (!string.IsNullOrEmpty(reply.token)) PlayerPrefs.SetString(TokenKey, reply.token);
            if (!string.IsNullOrEmpty(reply.playerId)) PlayerPrefs.SetString(IdKey, reply.playerId);
            if (!string.IsNullOrEmpty(reply.code)) PlayerPrefs.SetString(CodeKey, reply.code);
        }
    }
}
