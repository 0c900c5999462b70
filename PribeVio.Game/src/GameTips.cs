/*
 * Two unrelated pieces live here: a fixed list of player tips, and a Windows self-updater. The
 * updater keeps its state in static fields, so every instance and every scene load share one check
 * per session. Initialize must run first: it stores the game object, which Download later uses to
 * save, and it starts Check. Check reads the server's latest.json and marks a release as Available
 * only if the release's file name is plain and its version is higher than the installed one.
 * Install then runs Download, which writes the file to the temp folder, checks its SHA-256, saves
 * the game, starts the installer and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using UnityEngine;
using UnityEngine.Networking;

namespace PribeVio.Game
{
    /// <summary>
    /// Comment jouer, donné maison par Nopa : des phrases courtes, réunies dans <see cref="All"/>.
    /// </summary>
    public static class GameTips
    {
        public static readonly string[] All =
        {
            "Plus de bâtisseurs, c'est un chantier fini bien plus vite : jusqu'à 4 sur un même chantier.",
            "Avant l'hiver, remplis les entrepôts : les récoltes d'hiver sont maigres, et les maisons brûlent du bois chaque nuit.",
            "Touche un bâtiment pour ouvrir sa fiche : ses employés, son stock et ce qui le retient.",
            "Les conseils de Nopa, en bas à droite, font le point au début et au milieu de chaque saison.",
            "Un cadeau s'est caché ? Touche le rappel en haut à droite : la boussole montre où il est.",
            "Des evtador heureux restent au village ; trop longtemps tristes ou affamés, ils finissent par partir.",
            "La nuit, « Passer la nuit » fait filer le temps jusqu'au lever du jour.",
            "Le savoir s'accumule même quand tu ne joues pas : les lucioles en rassemblent pendant ton absence.",
            "L'arbre du savoir ouvre de nouveaux bâtiments, et la porte dorée de chaque âge.",
            "Une ferme se choisit : cultures ou élevage. Ses champs et ses enclos se posent depuis sa fiche.",
            "Un entrepôt amélioré range 75 de plus de chaque ressource.",
            "Le comptoir et sa montgolfière échangent tes ressources avec les autres villages.",
            "Un chantier dont tous les matériaux sont livrés passe avant les autres.",
            "Dans « Les evtador », une option donne tout de suite un travail aux nouveaux venus.",
        };
    }

    /// <summary>
    /// Vérifie au lancement (Windows) si le serveur a une version plus récente que celle
    /// installée, laisse le joueur la télécharger avec une barre d'avancement, vérifie le
    /// fichier, lance l'installeur (silencieux) et quitte le jeu.
    /// </summary>
    public sealed class GameUpdater : MonoBehaviour
    {
        const string LatestPath = "/downloads/windows/latest.json";
        const string EditorCheckKey = "update.check";

        /// <summary>
        /// These fields are static, so they outlive each component. Reset clears them.
        /// </summary>
        static UpdateState _state = UpdateState.None;
        static Release _release;
        static bool _checked;
        GameBootstrap _game;

        public UpdateState State => _state;
        public string LatestVersion => _release?.version;
        public float Progress { get; private set; }
        public string Problem { get; private set; }

        /// <summary>
        /// Outside a Windows build, the check runs only in the editor, and only when the
        /// PlayerPrefs key is set to 1.
        /// </summary>
        static bool Supported => Application.platform == RuntimePlatform.WindowsPlayer
            || Application.isEditor && PlayerPrefs.GetInt(EditorCheckKey, 0) == 1;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. This clears the statics on each
        /// editor play session, even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            _state = UpdateState.None;
            _release = null;
            _checked = false;
        }

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            // _checked is set before the coroutine starts, so a second Initialize does nothing. A
            // failed check is also not retried in this session.
            if (Supported && !_checked) { _checked = true; StartCoroutine(Check()); }
        }

        IEnumerator Check()
        {
            _state = UpdateState.Checking;
            using (var request = UnityWebRequest.Get(ServerClient.BaseUrl + LatestPath))
            {
                request.timeout = 10;
                yield return request.SendWebRequest();
                // A network error counts as up to date, so the player is not offered an update.
                if (request.result != UnityWebRequest.Result.Success) { _state = UpdateState.UpToDate; yield break; }
                try
                {
                    var found = JsonUtility.FromJson<Release>(request.downloadHandler.text);
                    // The file name is checked here too. For example, "../setup.exe" fails,
                    // because GetFileName returns "setup.exe", which differs from the name.
                    bool newer = found != null && IsPlainFileName(found.file) && IsNewer(found.version, Application.version);
                    _release = newer ? found : null;
                    _state = newer ? UpdateState.Available : UpdateState.UpToDate;
                    Debug.Log(newer ? $"Mise à jour disponible : {found.version} (version installée {Application.version})."
                        : $"Jeu à jour (version {Application.version}).");
                }
                catch (ArgumentException) { _state = UpdateState.UpToDate; }
            }
        }

        /// <summary>Compare deux numéros de version : le plus grand gagne (1.0.1 &gt; 1.0).</summary>
        public static bool IsNewer(string candidate, string current)
        {
            // Version.TryParse needs at least two parts, so Pad adds them. For example, "1.1"
            // against "1" becomes 1.1 > 1.0, which is true. If either string does not parse, the
            // result is false.
            return Version.TryParse(Pad(candidate), out var a) && Version.TryParse(Pad(current), out var b) && a > b;
        }

        static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name == Path.GetFileName(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        static string Pad(string version)
        {
            // A null return makes TryParse fail, so IsNewer returns false.
            if (string.IsNullOrEmpty(version)) return null;
            var parts = 0;
            foreach (char c in version) if (c == '.') parts++;
            return parts == 0 ? version + ".0" : version;
        }

        public void Install()
        {
            // Calls made while Downloading or Checking are ignored. Retrying from Failed with no
            // release fails again straight away.
            if (_state == UpdateState.Available || _state == UpdateState.Failed) StartCoroutine(Download());
        }

        IEnumerator Download()
        {
            _state = UpdateState.Downloading;
            Problem = null;
            Progress = 0f;
            // _release.file is checked again before it becomes a local path.
            if (_release == null || !IsPlainFileName(_release.file)) { Fail("Téléchargement impossible : nom de fichier invalide."); yield break; }
            string installer = Path.Combine(Path.GetTempPath(), _release.file);
            // EscapeURL turns spaces into '+'. In a URL path that would mean a literal plus, so it
            // is changed to %20. For example, "Pribe Vio.exe" becomes "Pribe%20Vio.exe".
            string url = ServerClient.BaseUrl + "/downloads/windows/" + UnityWebRequest.EscapeURL(_release.file).Replace("+", "%20");
            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbGET))
            {
                // The file goes straight to disk. An aborted request deletes the partial file.
                request.downloadHandler = new DownloadHandlerFile(installer) { removeFileOnAbort = true };
                var operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    // Progress is polled once per frame and runs from 0 to 1.
                    Progress = request.downloadProgress;
                    yield return null;
                }
                if (request.result != UnityWebRequest.Result.Success) { Fail("Téléchargement impossible : " + request.error); yield break; }
            }
            Progress = 1f;
            // The hash check is skipped when the server sends no sha256. The comparison ignores
            // case because Sha256 returns lowercase hex.
            if (!string.IsNullOrEmpty(_release.sha256)
                && !string.Equals(Sha256(installer), _release.sha256, StringComparison.OrdinalIgnoreCase))
            { Fail("Le fichier téléchargé est abîmé : réessaie."); yield break; }
            // In the editor the process stops after the check, and Fail reports where the
            // installer is.
            if (Application.isEditor) { Fail("Dans l'éditeur, on s'arrête là : l'installeur est prêt dans " + installer); yield break; }
            // The game is saved here because Application.Quit follows soon after.
            _game.SaveNow();
            try
            {
                // UseShellExecute lets Windows launch the installer through the shell. The
                // arguments ask for a silent install with no reboot.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
            }
            catch (Exception ex) { Debug.LogWarning($"Mise à jour impossible : {ex}"); Fail("L'installeur n'a pas pu démarrer."); yield break; }
            // The game quits so the installer can replace its files.
            Application.Quit();
        }

        void Fail(string problem)
        {
            Problem = problem;
            _state = UpdateState.Failed;
        }

        static string Sha256(string path)
        {
            using var sha = SHA256.Create();
            using var file = File.OpenRead(path);
            var hash = sha.ComputeHash(file);
            var text = new System.Text.StringBuilder(hash.Length * 2);
            // Each byte gives two lowercase hex digits, so a 32-byte digest becomes 64 characters.
            foreach (byte b in hash) text.Append(b.ToString("x2"));
            return text.ToString();
        }

        [Serializable]
        sealed class Release
        {
            public string version;
            public string file;
            public string sha256;
        }

        public enum UpdateState { None, Checking, UpToDate, Available, Downloading, Failed }
    }
}
