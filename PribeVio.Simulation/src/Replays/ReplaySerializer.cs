/*
 * Writes a recorded game to a binary stream and reads it back. The info header and summary come
 * first, so `ReadInfo` can list replays without reading the body. The body holds the settings, the
 * checkpoints and the actions, with times stored as gaps between actions. `Save` builds the body
 * in memory before writing anything, so its length and checksum can go in front of it. `Load`
 * reads the header, then checks the length and checksum, then decodes the body through
 * `ReplayReader` with strict range checks. Every read goes through `Guard`, which turns low-level
 * read failures into `SaveFormatException`.
 */
using System;
using System.IO;
using System.Text;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Replays
{
    /// <summary>
    /// Sauvegarde d'une partie enregistrée : un en-tête lisible sans lancer de jeu (nom, bot, graine, biome,
    /// bilan — voir <see cref="ReadInfo"/>), puis le corps — les réglages qui écartent du code, les empreintes
    /// de vérification et les actions, temps en écart au tick d'avant.
    /// <code>
    /// "MREPLAY"                  7 octets (ASCII)
    /// format                     int32 (<see cref="CurrentVersion"/>)
    /// botName                    chaîne préfixée (longueur en 7 bits par groupe + UTF-8) — le bot joué, vide à la main
    /// botVersion                 int32
    /// gameVersion                chaîne préfixée — la version du jeu au moment de l'enregistrement
    /// villageName                chaîne préfixée
    /// seed                       int32
    /// biome                      octet (valeur de <see cref="BiomeType"/>)
    /// startTick, endTick         int64
    /// savedAt                    int64 (ticks UTC .NET, 0 si l'heure n'a pas été précisée)
    /// population                 int32
    /// peakPopulation             int32
    /// famineDays                 int32
    /// level                      chaîne préfixée
    /// finishedBuildings          int32
    /// actionCount                int32
    /// finalStateHash             uint64
    /// bodyLength                 int32 (octets du corps qui suit)
    /// bodyChecksum               uint64 (FNV-1a des octets du corps)
    /// corps                      entiers à longueur variable (zigzag, 7 bits par groupe, poids faible d'abord) :
    ///   réglages                 version des réglages, nombre, puis paires (chaîne clé, chaîne valeur), triées — écart au code
    ///   empreintes de vérification  nombre, puis par entrée : jour, empreinte (uint64) — les jours croissent
    ///   actions                  nombre, puis par action : écart de tick, verbe (octet), champs du verbe (<see cref="PlayerActionFields"/>, ordre fixe)
    /// </code>
    /// </summary>
    public static class ReplaySerializer
    {
        /// <summary>
        /// Written into every file and compared on load: a file with a higher value is refused, and
        /// a value below 1 is rejected as unknown.
        /// </summary>
        public const int CurrentVersion = 1;
        public const string FileExtension = ".replay";

        private static readonly byte[] Magic = {77, 82, 69, 80, 76, 65, 89}; // « MREPLAY »
        /// <summary>
        /// No byte order mark is written, and invalid UTF-8 throws `DecoderFallbackException`,
        /// which `Guard` reports as a damaged file.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>Un plafond large devant les vraies parties — un fichier altéré ne fait pas exploser la mémoire.</summary>
        private const int MaxBodyBytes = 64 * 1024 * 1024;

        public static void Save(Replay replay, Stream stream)
        {
            if (replay == null) throw new ArgumentNullException(nameof(replay));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            byte[] body;
            using (var memory = new MemoryStream())
            {
                // `leaveOpen` is true so that `memory` can still be read by `ToArray` after the
                // writer is disposed and flushed.
                using (var writer = new BinaryWriter(memory, Utf8, true)) WriteBody(writer, replay);
                body = memory.ToArray();
            }

            // `leaveOpen` is true, so the caller's stream stays open and stays owned by the
            // caller.
            using (var writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic);
                writer.Write(CurrentVersion);
                ReplayInfo info = replay.Info;
                // Null strings are written as empty strings, because `BinaryWriter.Write(string)`
                // does not accept null; they come back as empty strings when loaded.
                writer.Write(info.BotName ?? string.Empty);
                writer.Write(info.BotVersion);
                writer.Write(info.GameVersion ?? string.Empty);
                writer.Write(info.VillageName ?? string.Empty);
                writer.Write(info.Seed);
                writer.Write((byte) info.Biome);
                writer.Write(info.StartTick);
                writer.Write(info.EndTick);
                // Zero stands for "no time given"; `ReadHeaderAndInfo` turns 0 back into null.
                writer.Write(info.RecordedAtUtc == null ? 0L : info.RecordedAtUtc.Value.Ticks);
                ReplaySummary s = info.Summary;
                writer.Write(s.Population);
                writer.Write(s.PeakPopulation);
                writer.Write(s.FamineDays);
                writer.Write(s.Level ?? string.Empty);
                writer.Write(s.FinishedBuildings);
                writer.Write(s.ActionCount);
                writer.Write(s.FinalStateHash);
                // The length and checksum are written after the summary and before the body.
                // `Load` reads them in exactly this order, right after `ReadHeaderAndInfo`.
                writer.Write(body.Length);
                writer.Write(Checksum(body));
                writer.Write(body);
            }
        }

        public static byte[] ToBytes(Replay replay)
        {
            using (var memory = new MemoryStream())
            {
                Save(replay, memory);
                return memory.ToArray();
            }
        }

        /// <summary>Seulement l'en-tête — pour la liste des replays, sans lire les actions.</summary>
        public static ReplayInfo ReadInfo(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // Only the header and summary are read; the stream is left just before `bodyLength`.
            return Guard(() =>
            {
                using (var reader = new BinaryReader(stream, Utf8, true)) return ReadHeaderAndInfo(reader);
            });
        }

        /// <summary>Le replay entier, actions comprises.</summary>
        /// <exception cref="SaveFormatException">Fichier vide, abîmé, tronqué ou d'un format plus récent que ce jeu.</exception>
        public static Replay Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            return Guard(() =>
            {
                using (var reader = new BinaryReader(stream, Utf8, true))
                {
                    var replay = new Replay();
                    // `Replay.Info` is get-only, so the header that was read is copied field by
                    // field into the new replay's own info object.
                    CopyInfo(ReadHeaderAndInfo(reader), replay.Info);
                    int bodyLength = reader.ReadInt32();
                    ulong checksum = reader.ReadUInt64();
                    // The size is checked before anything is allocated. A negative or oversized
                    // length from a damaged file is rejected here.
                    if (bodyLength < 0 || bodyLength > MaxBodyBytes)
                        throw new SaveFormatException($"Partie enregistrée abîmée : taille du corps impossible ({bodyLength} octets).");
                    // `ReadBytes` returns a shorter array instead of throwing when the stream ends
                    // early, so a truncated file is detected by the length check below.
                    byte[] body = reader.ReadBytes(bodyLength);
                    if (body.Length != bodyLength)
                        throw new SaveFormatException("Partie enregistrée tronquée : le fichier s'arrête avant la fin.");
                    // The checksum is checked before any decoding, so a corrupted body never
                    // reaches `ReadBody`.
                    if (Checksum(body) != checksum)
                        throw new SaveFormatException("Partie enregistrée abîmée : la somme de contrôle ne correspond pas.");

                    var bodyReader = new ReplayReader(body);
                    ReadBody(bodyReader, replay);
                    return replay;
                }
            });
        }

        public static Replay FromBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using (var memory = new MemoryStream(data, false)) return Load(memory);
        }

        /// <summary>L'en-tête et le bilan (le curseur du reader s'arrête juste avant le corps).</summary>
        private static ReplayInfo ReadHeaderAndInfo(BinaryReader reader)
        {
            // A short read is reported as truncation. This also covers an empty stream.
            byte[] magic = reader.ReadBytes(Magic.Length);
            if (magic.Length < Magic.Length)
                throw new SaveFormatException("Partie enregistrée tronquée : l'en-tête est incomplet.");
            for (int i = 0; i < Magic.Length; i++)
                if (magic[i] != Magic[i]) throw new SaveFormatException("Ce fichier n'est pas une partie enregistrée de PribeVio (en-tête « MREPLAY » absent).");
            int version = reader.ReadInt32();
            if (version > CurrentVersion)
                throw new SaveFormatException($"Partie enregistrée par une version plus récente du jeu (format {version}, ce jeu lit jusqu'au format {CurrentVersion}).");
            if (version < 1) throw new SaveFormatException($"Version de partie enregistrée inconnue (format {version}).");

            var info = new ReplayInfo {FormatVersion = version};
            info.BotName = reader.ReadString();
            info.BotVersion = reader.ReadInt32();
            info.GameVersion = reader.ReadString();
            info.VillageName = reader.ReadString();
            info.Seed = reader.ReadInt32();
            byte biome = reader.ReadByte();
            if (!Enum.IsDefined(typeof(BiomeType), (int) biome))
                throw new SaveFormatException($"Partie enregistrée abîmée : biome inconnu ({biome}).");
            info.Biome = (BiomeType) biome;
            info.StartTick = reader.ReadInt64();
            info.EndTick = reader.ReadInt64();
            long recordedTicks = reader.ReadInt64();
            // Start must be non-negative and end must not come before start. The recorded time
            // must be a valid `DateTime` tick count, or `new DateTime` below would throw.
            if (info.StartTick < 0 || info.EndTick < info.StartTick
                || recordedTicks < 0 || recordedTicks > DateTime.MaxValue.Ticks)
                throw new SaveFormatException("Partie enregistrée abîmée : en-tête incohérent.");
            info.RecordedAtUtc = recordedTicks == 0 ? (DateTime?) null : new DateTime(recordedTicks, DateTimeKind.Utc);
            ReplaySummary s = info.Summary;
            s.Population = reader.ReadInt32();
            s.PeakPopulation = reader.ReadInt32();
            s.FamineDays = reader.ReadInt32();
            s.Level = reader.ReadString();
            s.FinishedBuildings = reader.ReadInt32();
            s.ActionCount = reader.ReadInt32();
            s.FinalStateHash = reader.ReadUInt64();
            // These checks reject negative counts in the summary; the level string and the hash
            // are taken as they are.
            if (s.Population < 0 || s.PeakPopulation < 0 || s.FamineDays < 0 || s.FinishedBuildings < 0 || s.ActionCount < 0)
                throw new SaveFormatException("Partie enregistrée abîmée : bilan incohérent.");
            return info;
        }

        /// <summary>
        /// Must copy every field of `ReplayInfo` and `ReplaySummary`; a field added to either class
        /// but left out here is silently lost on `Load`.
        /// </summary>
        private static void CopyInfo(ReplayInfo from, ReplayInfo to)
        {
            to.FormatVersion = from.FormatVersion;
            to.BotName = from.BotName;
            to.BotVersion = from.BotVersion;
            to.GameVersion = from.GameVersion;
            to.VillageName = from.VillageName;
            to.Seed = from.Seed;
            to.Biome = from.Biome;
            to.StartTick = from.StartTick;
            to.EndTick = from.EndTick;
            to.RecordedAtUtc = from.RecordedAtUtc;
            to.Summary.Population = from.Summary.Population;
            to.Summary.PeakPopulation = from.Summary.PeakPopulation;
            to.Summary.FamineDays = from.Summary.FamineDays;
            to.Summary.Level = from.Summary.Level;
            to.Summary.FinishedBuildings = from.Summary.FinishedBuildings;
            to.Summary.ActionCount = from.Summary.ActionCount;
            to.Summary.FinalStateHash = from.Summary.FinalStateHash;
        }

        private static void WriteBody(BinaryWriter w, Replay replay)
        {
            // Réglages — version du code de départ, puis les écarts triés
            SettingsOverrides settings = replay.Settings;
            WriteInt(w, settings.Version);
            WriteInt(w, settings.Count);
            // `ReadBody` rejects keys that are not in strictly increasing ordinal order, or that
            // are empty or longer than 1024 characters. `Values` must therefore already come in
            // that order, or the file will save but not load.
            for (int i = 0; i < settings.Values.Count; i++) { w.Write(settings.Values[i].Key); w.Write(settings.Values[i].Value); }
            // Empreintes — les jours croissent
            var checkpoints = replay.Checkpoints;
            WriteInt(w, checkpoints.Count);
            // The day is a variable-length integer, but the hash is a fixed 8-byte value.
            for (int i = 0; i < checkpoints.Count; i++) { WriteInt(w, checkpoints[i].Day); w.Write(checkpoints[i].Hash); }
            // Actions — chaque temps en écart au précédent, à partir du départ
            var actions = replay.Actions;
            // The first gap is measured from the start tick. Example: start 360 with actions at
            // 400, 400 and 1500 gives gaps 40, 0 and 1100.
            long previous = replay.Info.StartTick;
            WriteInt(w, actions.Count);
            for (int i = 0; i < actions.Count; i++)
            {
                PlayerAction action = actions[i];
                // A gap can never be negative, because the reader rejects negative gaps.
                // Out-of-order actions are therefore refused at save time.
                if (action.Tick < previous)
                    throw new InvalidOperationException($"Actions dans le désordre : {action} après le tick {previous}.");
                WriteLong(w, action.Tick - previous);
                previous = action.Tick;
                w.Write((byte) action.Kind);
                PlayerActionFields fields = PlayerAction.FieldsOf(action.Kind);
                if ((fields & PlayerActionFields.Target) != 0) WriteInt(w, action.Target);
                // An `Id` field is stored as a presence byte (0 or 1) followed by the string when
                // present, so a null id can be told apart from an empty one.
                if ((fields & PlayerActionFields.Id) != 0) { w.Write(action.Id != null); if (action.Id != null) w.Write(action.Id); }
                if ((fields & PlayerActionFields.A) != 0) WritePos(w, action.A);
                if ((fields & PlayerActionFields.B) != 0) WritePos(w, action.B);
                if ((fields & PlayerActionFields.Value) != 0) WriteInt(w, action.Value);
            }
        }

        private static void ReadBody(ReplayReader r, Replay replay)
        {
            // Fields are read in exactly the order `WriteBody` writes them: settings, checkpoints,
            // then actions.
            var settings = new SettingsOverrides {Version = r.ReadInt()};
            int count = r.ReadCount();
            // A settings count above 512 is refused even when the remaining bytes could hold that
            // many entries.
            if (settings.Version < 0 || count > 512) throw new SaveFormatException("Partie enregistrée abîmée : réglages impossibles.");
            string previousKey = null;
            for (int i = 0; i < count; i++)
            {
                string key = r.ReadString(), value = r.ReadString();
                if (key.Length == 0 || key.Length > 1024 || value.Length > 1024 || (previousKey != null && string.CompareOrdinal(previousKey, key) >= 0))
                    throw new SaveFormatException("Partie enregistrée abîmée : réglages impossibles.");
                settings.Set(key, value);
                previousKey = key;
            }
            replay.Settings = settings;

            ReplayInfo info = replay.Info;
            int checkpointCount = r.ReadCount();
            int lastDay = -1;
            for (int i = 0; i < checkpointCount; i++)
            {
                int day = r.ReadInt();
                ulong hash = r.ReadUInt64();
                // The tick at which the checkpoint's day starts must lie between the start and end
                // ticks, and days must strictly increase. With start 360 and end 3000, day 1
                // (1440) and day 2 (2880) pass. Day 0 (0) and day 3 (4320) are rejected. The
                // `1440L` makes the multiplication 64-bit.
                if (day <= lastDay || day * 1440L < info.StartTick || day * 1440L > info.EndTick)
                    throw new SaveFormatException($"Partie enregistrée abîmée : empreinte du jour {day} impossible.");
                replay.Checkpoints.Add(new ReplayCheckpoint(day, hash));
                lastDay = day;
            }
            int actionCount = r.ReadCount();
            long tick = info.StartTick;
            for (int i = 0; i < actionCount; i++)
            {
                long delta = r.ReadLong();
                // Comparing the gap with `EndTick - tick` keeps every action within the game and
                // avoids an overflowing addition when a damaged gap is huge.
                if (delta < 0 || delta > info.EndTick - tick) throw new SaveFormatException($"Partie enregistrée abîmée : action {i} hors de la partie.");
                tick += delta;
                byte kind = r.ReadByte();
                if (!Enum.IsDefined(typeof(PlayerActionKind), kind))
                    throw new SaveFormatException($"Partie enregistrée abîmée : action inconnue ({kind}).");
                var action = (PlayerActionKind) kind;
                PlayerActionFields fields = PlayerAction.FieldsOf(action);
                // Fields that this action kind does not carry get fixed defaults: -1, null,
                // `default` and 0.
                int target = (fields & PlayerActionFields.Target) != 0 ? r.ReadInt() : -1;
                string id = (fields & PlayerActionFields.Id) != 0 && r.ReadBoolean() ? r.ReadString() : null;
                GridPos a = (fields & PlayerActionFields.A) != 0 ? r.ReadPos() : default;
                GridPos b = (fields & PlayerActionFields.B) != 0 ? r.ReadPos() : default;
                int value = (fields & PlayerActionFields.Value) != 0 ? r.ReadInt() : 0;
                // The only field-level rule checked here is that `Place` needs a building id;
                // `ReplayPlayer` later checks ids against the content.
                if (action == PlayerActionKind.Place && id == null)
                    throw new SaveFormatException($"Partie enregistrée abîmée : action {i}, bâtiment à poser absent.");
                replay.Actions.Add(new PlayerAction(tick, action, target, id, a, b, value));
            }
            // Every body byte must be used; leftover bytes mean the body does not match this
            // format.
            if (!r.IsAtEnd) throw new SaveFormatException("Partie enregistrée abîmée : des octets en trop après les actions.");
        }

        // ---- Format et types (octets, entiers à longueur variable, positions) ----

        private static void WritePos(BinaryWriter w, GridPos p) { WriteInt(w, p.X); WriteInt(w, p.Y); }
        /// <summary>
        /// An int is written with the same zigzag encoding as a long, so `ReadInt` reads it through
        /// `ReadLong`.
        /// </summary>
        private static void WriteInt(BinaryWriter w, int value) => WriteLong(w, value);

        private static void WriteLong(BinaryWriter w, long value)
        {
            // Zigzag maps signed values to small unsigned ones: 0→0, -1→1, 1→2, -2→3. Small
            // negative gaps or coordinates therefore stay short.
            var zigzag = (ulong) ((value << 1) ^ (value >> 63));
            // Seven bits per byte, low bits first, with the high bit meaning "more follows".
            // Example: 300 zigzags to 600, written as 0xD8 then 0x04.
            while (zigzag >= 0x80) { w.Write((byte) (zigzag | 0x80)); zigzag >>= 7; }
            w.Write((byte) zigzag);
        }

        /// <summary>
        /// 64-bit FNV-1a over the body bytes, using its standard offset basis and prime.
        /// </summary>
        private static ulong Checksum(byte[] data)
        {
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < data.Length; i++) { hash ^= data[i]; hash *= 1099511628211UL; }
            return hash;
        }

        // ---- Lecture gardée : tout ce qui sort du fichier abîmé devient un SaveFormatException ----

        private static T Guard<T>(Func<T> read)
        {
            // Reading errors caused by bad data become `SaveFormatException`, so callers handle a
            // single exception type for unreadable files.
            try
            {
                return read();
            }
            catch (EndOfStreamException e)
            {
                throw new SaveFormatException("Partie enregistrée tronquée : le fichier s'arrête avant la fin.", e);
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException
                                      || e is InvalidOperationException || e is OverflowException
                                      || e is System.Text.DecoderFallbackException)
            {
                throw new SaveFormatException("Partie enregistrée abîmée : " + e.Message, e);
            }
        }

        /// <summary>Le corps, lu en mémoire.</summary>
        private sealed class ReplayReader
        {
            private readonly BinaryReader _reader;
            private readonly MemoryStream _stream;

            public ReplayReader(byte[] body)
            {
                // The body array is wrapped read-only; the stream's position and length drive
                // `IsAtEnd` and `ReadCount`.
                _stream = new MemoryStream(body, false);
                _reader = new BinaryReader(_stream, Utf8);
            }

            public bool IsAtEnd => _stream.Position == _stream.Length;
            public bool ReadBoolean()
            {
                byte value = _reader.ReadByte();
                // Only 0 or 1 is accepted, matching what `BinaryWriter.Write(bool)` produces.
                if (value > 1) throw new SaveFormatException("Partie enregistrée abîmée : booléen invalide.");
                return value == 1;
            }
            public byte ReadByte() => _reader.ReadByte();
            public ulong ReadUInt64() => _reader.ReadUInt64();
            public string ReadString() => _reader.ReadString();
            public GridPos ReadPos() { int x = ReadInt(), y = ReadInt(); return new GridPos(x, y); }
            public int ReadInt()
            {
                long value = ReadLong();
                // A value outside the int range is refused rather than truncated by the cast.
                if (value < int.MinValue || value > int.MaxValue) throw new SaveFormatException("Partie enregistrée abîmée : entier trop grand.");
                return (int) value;
            }
            public long ReadLong()
            {
                ulong zigzag = 0;
                // At most ten bytes, at shifts 0, 7, … 63, are enough for 64 bits. Without the
                // limit, a run of bytes that all have the high bit set would shift past 63.
                for (int shift = 0; shift <= 63; shift += 7)
                {
                    byte b = _reader.ReadByte();
                    zigzag |= (ulong) (b & 0x7F) << shift;
                    // Reverses the zigzag: an even value gives a positive number, an odd value a
                    // negative one. For example, 3 gives 1 ^ -1 = -2.
                    if ((b & 0x80) == 0) return (long) (zigzag >> 1) ^ -(long) (zigzag & 1);
                }
                throw new SaveFormatException("Partie enregistrée abîmée : entier trop long.");
            }
            public int ReadCount()
            {
                int count = ReadInt();
                // Each element takes at least one byte, so a count larger than the bytes left must
                // be false. This keeps a damaged count from driving a huge loop.
                if (count < 0 || count > _stream.Length - _stream.Position)
                    throw new SaveFormatException($"Partie enregistrée abîmée : nombre d'éléments impossible ({count}).");
                return count;
            }
        }
    }
}
