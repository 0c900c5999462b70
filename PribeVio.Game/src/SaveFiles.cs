using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    ///     Une partie sauvegardee. Chaque partie vit dans son propre dossier sous
    ///     <c>villages/&lt;identifiant&gt;/</c>, avec sa sauvegarde (deux fichiers de
    ///     secours pendant l'ecriture), son journal et ses reglages de visionneuse — tout
    ///     cela reste pret pour une synchronisation future.
    /// </summary>
    public sealed class SaveSlot
    {
        /// <summary>
        /// Every construction runs the legacy rename, including each slot built while listing or
        /// scanning folders.
        /// </summary>
        internal SaveSlot(string id, string folder)
        {
            Id = id;
            Folder = folder;
            RenameLegacyFiles();
        }

        public string Id { get; }
        public string Folder { get; }
        public string MainPath => Path.Combine(Folder, "village.evtador");
        string BackupPath => MainPath + ".bak";
        string TempPath => MainPath + ".tmp";
        public string JournalPath => Path.Combine(Folder, "journal.txt");

        /// <summary>Dernier etat connu du serveur pour cette partie (dossier du compte seulement).</summary>
        string SyncPath => Path.Combine(Folder, "sync.txt");

        /// <summary>Suppression en attente : le serveur sera informe a la prochaine connexion.</summary>
        string DeletedPath => Path.Combine(Folder, "supprime.txt");

        /// <summary>
        /// A slot counts as present while either the main file or its backup remains.
        /// </summary>
        public bool Exists => File.Exists(MainPath) || File.Exists(BackupPath);

        public DateTime LastWriteUtc
        {
            get
            {
                // The main file wins. MinValue makes a slot with neither file sort last in a
                // newest-first order.
                if (File.Exists(MainPath)) return File.GetLastWriteTimeUtc(MainPath);
                if (File.Exists(BackupPath)) return File.GetLastWriteTimeUtc(BackupPath);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        ///     Reprend, au premier lancement de la nouvelle version, les deux fichiers
        ///     laisses par l'ancienne sous leur premier nom, pour ne perdre ni la partie
        ///     ni son retour de secours. Idempotent.
        /// </summary>
        void RenameLegacyFiles()
        {
            try
            {
                foreach (var suffix in new[] { "", ".bak" })
                {
                    var old = Path.Combine(Folder, "village.minos" + suffix);
                    var renamed = Path.Combine(Folder, "village.evtador" + suffix);
                    // Never overwrites a file already under the new name, so repeated runs change
                    // nothing.
                    if (File.Exists(old) && !File.Exists(renamed))
                        File.Move(old, renamed);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                UnityEngine.Debug.LogWarning($"Ancienne sauvegarde de {Id} non renommée : {ex.Message}");
            }
        }

        public SaveSummary ReadSummary()
        {
            // Tries the main file, then the backup. Read errors are swallowed so the backup still
            // gets its chance.
            foreach (var path in new[] { MainPath, BackupPath })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    using var stream = File.OpenRead(path);
                    return VillageSerializer.ReadSummary(stream);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            return null;
        }

        public bool TryLoad(GameDefinitions definitions, SimulationSettings settings, out Village village,
            out SaveSummary summary, out string problem)
        {
            village = null;
            summary = null;
            problem = null;
            foreach (var path in new[] { MainPath, BackupPath })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    // The file is opened twice: once for the summary, then again from the start
                    // for the full load.
                    using (var header = File.OpenRead(path))
                        summary = VillageSerializer.ReadSummary(header);
                    using (var stream = File.OpenRead(path))
                        village = VillageSerializer.Load(stream, definitions, settings);
                    return true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    UnityEngine.Debug.LogWarning($"Sauvegarde illisible ({path}) : {ex.Message}");
                    // If the main file fails and the backup then loads, the method returns true
                    // with problem still set.
                    problem = path == MainPath
                        ? "La sauvegarde était abîmée : le village reprend depuis sa copie de secours."
                        : "La sauvegarde était abîmée : elle a été mise de côté.";
                    // Setting the broken file aside means later loads go straight to the other
                    // copy.
                    TrySetAside(path);
                }
            }

            return false;
        }

        public void Save(Village village, DateTime savedAtUtc)
        {
            Replace(stream => VillageSerializer.Save(village, stream, savedAtUtc));
        }

        public void Write(byte[] content)
        {
            Replace(stream => stream.Write(content, 0, content.Length));
        }

        /// <summary>
        ///     La sauvegarde telle quelle, sans l'interpreter (sert a l'envoyer pour la
        ///     synchronisation) ; <c>null</c> si le village est introuvable ou abime.
        /// </summary>
        public byte[] ReadBytes()
        {
            foreach (var path in new[] { MainPath, BackupPath })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    return File.ReadAllBytes(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            return null;
        }

        /// <summary>
        ///     L'identifiant de l'etat de cette partie reconnu par le serveur pour
        ///     <paramref name="playerId" />. <c>null</c> si le joueur a change depuis, ou
        ///     si l'on ne sait pas encore.
        /// </summary>
        public string CommonETag(string playerId)
        {
            try
            {
                if (!File.Exists(SyncPath)) return null;
                var lines = File.ReadAllLines(SyncPath);
                // sync.txt holds the player id on its first line and the etag on its second; a
                // different player or an empty etag yields null.
                return lines.Length >= 2 && lines[0] == playerId && lines[1].Length > 0 ? lines[1] : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void SetCommonETag(string playerId, string etag)
        {
            // The folder may not exist yet, for example for a slot obtained through At.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(SyncPath, playerId + "\n" + etag + "\n");
        }

        public bool IsDeleted => File.Exists(DeletedPath);

        /// <summary>
        ///     Enleve la partie de l'appareil en gardant la trace de sa suppression
        ///     jusqu'a ce que le serveur soit prevenu — l'autre appareil ne doit pas la
        ///     faire revenir.
        /// </summary>
        public void MarkDeleted()
        {
            foreach (var path in new[] { MainPath, BackupPath, TempPath, JournalPath })
                if (File.Exists(path)) File.Delete(path);
            // The marker is written after the files are gone and the folder is kept, so
            // ListDeleted still finds the slot.
            File.WriteAllText(DeletedPath, string.Empty);
        }

        /// <summary>
        ///     Ecrit dans un fichier a part, puis remplace le courant : une coupure en
        ///     pleine ecriture ne peut pas laisser la partie a moitie sauvee.
        /// </summary>
        void Replace(Action<Stream> write)
        {
            Directory.CreateDirectory(Folder);
            // FileMode.Create truncates any temporary file left by an interrupted write.
            using (var stream = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                write(stream);
                // Flushing to disk before the swap ensures the new content is really written
                // before the old file goes.
                stream.Flush(true);
            }

            // The order keeps a complete copy at every step: the previous save is copied to .bak
            // before the main file is deleted, and only then does the temp file take its place.
            if (File.Exists(MainPath)) File.Copy(MainPath, BackupPath, true);
            if (File.Exists(MainPath)) File.Delete(MainPath);
            File.Move(TempPath, MainPath);
        }

        public bool IsTooOld
        {
            get
            {
                try
                {
                    var path = File.Exists(MainPath) ? MainPath : BackupPath;
                    if (!File.Exists(path)) return false;
                    using var stream = File.OpenRead(path);
                    var version = VillageSerializer.ReadFormatVersion(stream);
                    // Format versions below 32 are too old; negative values are not treated as too
                    // old.
                    return version >= 0 && version < 32;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }

        public void Delete()
        {
            // The deletion marker and sync record go too, so the slot also drops out of
            // ListDeleted.
            foreach (var path in new[] { MainPath, BackupPath, TempPath, JournalPath, SyncPath, DeletedPath })
                if (File.Exists(path)) File.Delete(path);
            try
            {
                // The folder itself is removed only when nothing else remains in it.
                if (Directory.Exists(Folder) && Directory.GetFileSystemEntries(Folder).Length == 0)
                    Directory.Delete(Folder);
            }
            catch (IOException) { }
        }

        internal void ForgetSync()
        {
            if (File.Exists(SyncPath)) File.Delete(SyncPath);
        }

        static void TrySetAside(string path)
        {
            try
            {
                // Copy then delete, overwriting any earlier .illisible copy of the same file.
                File.Copy(path, path + ".illisible", true);
                File.Delete(path);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    ///     Les parties du joueur, une par dossier sous <c>villages/</c> — pret pour
    ///     accueillir plus tard un historique et une synchronisation sans rien
    ///     redesigner. La partie encore localisee dans le dossier racine de l'ancienne
    ///     version (<c>village.minos</c>, avec sa copie de secours et son journal) y est
    ///     rangee toute seule au premier passage.
    /// </summary>
    public static class SaveFiles
    {
        const string LastSlotKey = "lastVillage";

        /// <summary>Identifiant donne a l'ancienne partie.</summary>
        const string LegacySlotId = "premier-village";

        static string Root => Path.Combine(Application.persistentDataPath, "villages");

        public static List<SaveSlot> List()
        {
            // Migration runs first so the legacy game shows up in this very listing.
            MigrateLegacy();
            var slots = new List<SaveSlot>();
            if (!Directory.Exists(Root)) return slots;
            foreach (var folder in Directory.GetDirectories(Root))
            {
                var slot = new SaveSlot(Path.GetFileName(folder), folder);
                if (!slot.Exists) continue;
                // Too-old slots are deleted permanently here, not just skipped.
                if (slot.IsTooOld)
                {
                    UnityEngine.Debug.Log("Partie trop ancienne supprimée : " + slot.Id);
                    slot.Delete();
                    continue;
                }

                slots.Add(slot);
            }

            // Newest first; Last relies on index 0 being the most recent.
            slots.Sort((a, b) => b.LastWriteUtc.CompareTo(a.LastWriteUtc));
            return slots;
        }

        /// <summary>La derniere partie jouee, ou la plus recente a defaut.</summary>
        public static SaveSlot Last()
        {
            var slots = List();
            // With no stored id, or a stored id no longer listed, the newest slot is used.
            var id = PlayerPrefs.GetString(LastSlotKey, string.Empty);
            foreach (var slot in slots)
                if (slot.Id == id)
                    return slot;
            return slots.Count > 0 ? slots[0] : null;
        }

        public static SaveSlot Find(string id)
        {
            foreach (var slot in List())
                if (slot.Id == id)
                    return slot;
            return null;
        }

        public static void MarkLast(SaveSlot slot)
        {
            PlayerPrefs.SetString(LastSlotKey, slot.Id);
            PlayerPrefs.Save();
        }

        public static SaveSlot Create()
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var id = "village-" + stamp;
            // On a name clash within the same second, -2, -3 and so on are appended until a free
            // folder is found.
            for (var attempt = 2; Directory.Exists(Path.Combine(Root, id)); attempt++)
                id = $"village-{stamp}-{attempt}";
            return new SaveSlot(id, Path.Combine(Root, id));
        }

        /// <summary>
        ///     Une place precise (employee pour la synchronisation) : un village tout
        ///     neuf peut y ramener celui du compte sans se substituer a une autre partie.
        /// </summary>
        public static SaveSlot At(string id) => new SaveSlot(id, Path.Combine(Root, id));

        /// <summary>Parties supprimees mais pas encore confirmees au serveur.</summary>
        public static List<SaveSlot> ListDeleted()
        {
            var slots = new List<SaveSlot>();
            if (!Directory.Exists(Root)) return slots;
            foreach (var folder in Directory.GetDirectories(Root))
            {
                var slot = new SaveSlot(Path.GetFileName(folder), folder);
                if (slot.IsDeleted && !slot.Exists) slots.Add(slot);
            }

            return slots;
        }

        /// <summary>
        ///     Range la partie dans la Corbeille locale : elle disparait, mais reste a
        ///     reprendre a la main tant que le dossier n'est pas videe.
        /// </summary>
        public static void Trash(SaveSlot slot)
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var trash = Path.Combine(Application.persistentDataPath, "corbeille");
            Directory.CreateDirectory(trash);
            // The timestamp suffix keeps several trashings of the same id apart.
            Directory.Move(slot.Folder, Path.Combine(trash, slot.Id + "-" + stamp));
        }

        /// <summary>
        ///     Donne a la partie un nouvel identifiant et oublie son lien avec le
        ///     serveur : garder l'ancien transformerait le premier envoi en
        ///     remplacement par erreur.
        /// </summary>
        public static SaveSlot Rename(SaveSlot slot)
        {
            // Create returns an unused id; the folder is only created by the move below.
            var fresh = Create();
            Directory.Move(slot.Folder, fresh.Folder);
            // sync.txt moved along with the folder, so it is removed after the move.
            fresh.ForgetSync();
            // The camera setting is copied to the new id; the old key is left in place.
            var cameraSetting = PlayerPrefs.GetString(GameBootstrap.CameraKeyFor(slot.Id), string.Empty);
            if (cameraSetting.Length > 0) PlayerPrefs.SetString(GameBootstrap.CameraKeyFor(fresh.Id), cameraSetting);
            if (PlayerPrefs.GetString(LastSlotKey, string.Empty) == slot.Id) PlayerPrefs.SetString(LastSlotKey, fresh.Id);
            PlayerPrefs.Save();
            return fresh;
        }

        /// <summary>
        ///     Reprend l'ancienne organisation : la partie vivait directement dans le
        ///     dossier de l'appareil (<c>village.minos</c>, <c>village.minos.bak</c> et
        ///     <c>journal.txt</c>). Elle est rangee dans
        ///     <c>villages/&lt;LegacySlotId&gt;/</c>, comme toute autre partie ; un
        ///     fichier deja present a destination n'est jamais ecrase. Sans fichier
        ///     d'origine, ne fait rien.
        /// </summary>
        static void MigrateLegacy()
        {
            var data = Application.persistentDataPath;
            var legacyNames = new[] { "village.minos", "village.minos.bak", "journal.txt" };
            // Migration needs a main or backup save; a journal alone is left in place.
            if (!File.Exists(Path.Combine(data, legacyNames[0])) && !File.Exists(Path.Combine(data, legacyNames[1])))
                return;

            var destination = Path.Combine(Root, LegacySlotId);
            try
            {
                Directory.CreateDirectory(destination);
                foreach (var name in legacyNames)
                {
                    var source = Path.Combine(data, name);
                    var target = Path.Combine(destination, name);
                    if (File.Exists(source) && !File.Exists(target)) File.Move(source, target);
                }

                // An existing choice of last village is never overridden.
                if (!PlayerPrefs.HasKey(LastSlotKey))
                    PlayerPrefs.SetString(LastSlotKey, LegacySlotId);
            }
            catch (IOException ex)
            {
                UnityEngine.Debug.LogWarning($"Rangement de l'ancienne sauvegarde impossible : {ex.Message}");
            }
        }
    }
}
