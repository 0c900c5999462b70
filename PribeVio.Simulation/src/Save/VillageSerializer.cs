/*
 * Turns a Village into a versioned binary save and back. Save first writes the body into memory.
 * It then writes a header (signature, format number, a summary of name, tick, population, save
 * time and pause flag, the body length and an FNV-1a checksum), followed by the body. Load reads
 * the header, checks the length and checksum, and parses the body section by section in the order
 * WriteBody wrote it. It then checks the result against the summary and runs Migrate to bring
 * older formats forward and relink derived state. Integers in the body use a zigzag 7-bit
 * encoding, and resource, node and building definitions are referred to by position in id tables
 * written at the start of the body. Damaged input is reported as SaveFormatException, either
 * thrown directly or converted by Guard from a listed set of library exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Save
{
    public static class VillageSerializer
    {
        /// <summary>
        /// The format number written into every header. Readers accept formats from
        /// OldestSupportedVersion up to this value. Each field added to the body is guarded on read
        /// by a version check so older saves still parse. The map's cleared-tile section is gated
        /// on this constant itself.
        /// </summary>
        public const int CurrentVersion = 64;

        /// <summary>
        /// First format the game can still read. Older saves are refused with an error message.
        /// </summary>
        public const int OldestSupportedVersion = 32;

        /// <summary>
        /// Five-byte signature written at the start of every save. LegacyMagic differs from it only
        /// in the third byte. IsMagic accepts both, but Save only ever writes Magic.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'M', (byte)'I', (byte)'M', (byte)'O', (byte)'S' };
        private static readonly byte[] LegacyMagic = { (byte)'M', (byte)'I', (byte)'N', (byte)'O', (byte)'S' };
        /// <summary>
        /// UTF-8 without a byte order mark and with throwOnInvalidBytes set. A string with invalid
        /// bytes therefore raises DecoderFallbackException while reading, which Guard turns into a
        /// SaveFormatException.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Compares the first bytes against both signatures in one pass, tracking each match
        /// separately. An array shorter than the signature gives false, so a stream with fewer than
        /// five bytes is never taken for a save.
        /// </summary>
        private static bool IsMagic(byte[] bytes)
        {
            if (bytes.Length < Magic.Length) return false;
            bool current = true, legacy = true;
            for (int i = 0; i < Magic.Length; i++)
            {
                current &= bytes[i] == Magic[i];
                legacy &= bytes[i] == LegacyMagic[i];
            }
            return current || legacy;
        }

        /// <summary>Largest body accepted when reading: rejects a bogus number without reserving memory for it.</summary>
        private const int MaxBodyBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Upper bound for map width, height and building footprints. At 4096 per side a map has at
        /// most 16,777,216 tiles, so width * height stays well inside an int.
        /// </summary>
        private const int MaxMapSide = 4096;
        /// <summary>
        /// Upper bound on the relationship slot capacity that ReadRelationships accepts.
        /// </summary>
        private const int MaxRelationshipCapacity = 4096;
        /// <summary>
        /// Upper bound on the animal count of a building that ReadProcessState accepts.
        /// </summary>
        private const int MaxAnimals = 4096;

        /// <summary>Buildings unlocked by each legacy village level, turned into research when an old save is loaded.</summary>
        private static readonly (LevelNumber level, string[] buildings)[] LegacyLevelUnlocks =
        {
            (LevelNumber.Start, new[] { "longhouse", "hunting_lodge", "warehouse" }),
            (new LevelNumber(1, 1), new[] { "carpenter", "farm", "field", "pen" }),
            (new LevelNumber(1, 3), new[] { "stonecutter", "stone_path" }),
        };
        /// <summary>
        /// Refunds given by MigrateLegacyFarmPlots for a finished old field (LegacyFieldCost) or
        /// pen (LegacyPenCost). A building still under construction gets back what was delivered
        /// instead. A resource id the current definitions do not know is skipped there.
        /// </summary>
        private static readonly ResourceAmount[] LegacyFieldCost = { new ResourceAmount("wood", 3) };
        private static readonly ResourceAmount[] LegacyPenCost = { new ResourceAmount("wood", 8), new ResourceAmount("planks", 6) };
        /// <summary>Building identifiers of older saves and the definitions that replace them.</summary>
        private static readonly Dictionary<string, string> RenamedBuildings = new Dictionary<string, string>
        {
            ["warehouse"] = "granary",
            ["wood_depot"] = "storage",
            ["stone_depot"] = "storage",
        };
        /// <summary>The type an old depot keeps once it becomes a storage.</summary>
        private static readonly Dictionary<string, string> LegacyDepotTypes = new Dictionary<string, string>
        {
            ["wood_depot"] = "wood",
            ["stone_depot"] = "stone",
        };

        /// <summary>
        /// Saves with no timestamp: default(DateTime) is stored as 0, which ReadHeaderAndSummary
        /// turns back into a null save time.
        /// </summary>
        public static void Save(Village village, Stream stream)
        {
            Save(village, stream, default);
        }

        /// <summary>Saves the village. The moment of the save is stored in UTC in the header.</summary>
        public static void Save(Village village, Stream stream, DateTime savedAtUtc)
        {
            if (village == null) throw new ArgumentNullException(nameof(village));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            // The body goes into a MemoryStream first because the header must carry its exact
            // length and checksum ahead of the body bytes. The caller's stream therefore receives
            // a complete header followed by the body.
            byte[] body;
            using (var bodyStream = new MemoryStream())
            using (var writer = new BinaryWriter(bodyStream, Utf8, leaveOpen: true))
            {
                WriteBody(writer, village);
                body = bodyStream.ToArray();
            }

            // leaveOpen keeps the caller's stream usable after this writer is disposed.
            using (var writer = new BinaryWriter(stream, Utf8, leaveOpen: true))
            {
                writer.Write(Magic);
                // Header fields in order: signature, format, name (null written as empty), clock
                // tick, population, save time in UTC ticks or 0, pause flag, body length,
                // checksum, then the body. ReadHeaderAndSummary and Load read them back in this
                // order, and the tick and population are later compared with the loaded village.
                writer.Write(CurrentVersion);
                writer.Write(village.Name ?? string.Empty);
                writer.Write(village.Clock.Tick);
                writer.Write(village.Population);
                // ToUtc normalises the time first: a Local time is converted and an Unspecified
                // one is taken as already UTC. A default argument is written as 0 so that no time
                // is recorded.
                writer.Write(savedAtUtc != default ? ToUtc(savedAtUtc).Ticks : 0L);
                writer.Write(village.IsPaused);
                writer.Write(body.Length);
                writer.Write(Checksum(body));
                writer.Write(body);
            }
        }

        /// <summary>The format a save was written in, read from its header.
        /// <c>-1</c> if the stream is not a village save.</summary>
        public static int ReadFormatVersion(Stream stream)
        {
            // Reads the signature and the format number but does not check the number's range,
            // unlike ReadHeaderAndSummary, and it does not go through Guard. stream.Length is used
            // to see whether four bytes remain, so the stream must support Length. With fewer than
            // four bytes left, -1 is returned instead of an exception.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
            {
                if (!IsMagic(reader.ReadBytes(Magic.Length))) return -1;
                return stream.Length - stream.Position >= 4 ? reader.ReadInt32() : -1;
            }
        }

        /// <summary>Reads only the header, without deserialising the village.</summary>
        public static SaveSummary ReadSummary(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // Guard turns a truncated header or a badly encoded name into a SaveFormatException.
            // Only the fields up to the pause flag are consumed; the body length, checksum and
            // body stay unread.
            return Guard(() =>
            {
                using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
                    return ReadHeaderAndSummary(reader);
            });
        }

        /// <summary>Loads a village. The definitions are passed in rather than read from the save.</summary>
        public static Village Load(Stream stream, Data.GameDefinitions definitions, SimulationSettings settings)
        {
            // All three arguments are checked before any byte is read. The definitions and
            // settings always come from the caller; a save's own rules can only override settings
            // on a copy made in ReadBody.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            return Guard(() =>
            {
                using (var reader = new BinaryReader(stream, Utf8, leaveOpen: true))
                {
                    var summary = ReadHeaderAndSummary(reader);

                    // The length is bounded before ReadBytes, so a damaged value cannot ask for a
                    // huge buffer. For example, 100,000,000 exceeds MaxBodyBytes (67,108,864) and
                    // is refused at once; a negative length is refused as well.
                    int bodySize = reader.ReadInt32();
                    if (bodySize < 0 || bodySize > MaxBodyBytes)
                        throw new SaveFormatException($"Sauvegarde abîmée : longueur du corps impossible ({bodySize} octets).");

                    // The checksum is verified before anything is read, so a corrupted body is seen immediately.
                    ulong expected = reader.ReadUInt64();
                    // ReadBytes returns fewer bytes at the end of the stream instead of throwing,
                    // hence the explicit length comparison.
                    byte[] body = reader.ReadBytes(bodySize);
                    if (body.Length < bodySize)
                        throw new SaveFormatException($"Sauvegarde tronquée : {body.Length} octets lus sur {bodySize}.");
                    if (Checksum(body) != expected)
                        throw new SaveFormatException("Sauvegarde abîmée : la somme de contrôle ne correspond pas.");

                    // SaveReader wraps the verified body in its own MemoryStream, so parsing the
                    // body never touches the caller's stream again.
                    var bodyReader = new SaveReader(body);
                    var village = ReadBody(bodyReader, summary, definitions, settings);
                    // The pause flag lives in the header summary, not in the body, so it is copied
                    // onto the village here.
                    village.IsPaused = summary.IsPaused;
                    // Every body byte must have been consumed. Leftover bytes mean the writer and
                    // reader sections disagree in order or length.
                    if (!bodyReader.IsAtEnd)
                        throw new SaveFormatException("Sauvegarde abîmée : des octets restent après le village.");

                    // Migration runs only after the body has been fully read and checked. It runs
                    // on every load, even for a save in the current format, because its final
                    // calls relink state that every loaded village needs.
                    Migrate(village, summary.FormatVersion);
                    return village;
                }
            });
        }

        /// <summary>Brings a loaded village up to the current format, then reapplies the settings and
        /// relinks what every loaded village needs.</summary>
        private static void Migrate(Village village, int fromVersion)
        {
            // Each step is gated by the format it was introduced for, so a save goes through every
            // step newer than its own format, in this order. For example, a format-50 save gets
            // the steps gated at 56 and 58 but not the one gated at 49.
            if (fromVersion < 3) village.NextBuildingId = village.BuildingList.Count;
            if (fromVersion < 4) MigrateCenterReserve(village);

            if (fromVersion < 19) { village.SizeOldTrees(); village.RemoveExhaustedNodes(); }

            // Levels become research, and the clay banks are placed on the map.
            if (fromVersion < 24) { MigrateLevelsToResearch(village); MapGenerator.PlaceClayBanks(village.Definitions, village.Map, village.Seed, new MapSettings().ClearingRadius); }

            if (fromVersion < 27) Village.PlaceBedrock(village.Definitions, village.Map, village.Settings);
            if (fromVersion < 49) village.PlaceMissingSites();

            if (fromVersion < 56) MigrateCharcoalFuel(village);

            if (fromVersion < 58) MapGenerator.PlaceSandBanks(village.Definitions, village.Map, village.Seed, new MapSettings().ClearingRadius);

            // The calls from here on are not version-gated and run on every load.
            // MigrateFarmWorkers, shown below, releases workers from buildings that have no job
            // slots.
            MigrateFarmWorkers(village);
            village.ApplyNatureTable();
            village.Settings.ProductionGrid.ApplyTo(village.Definitions);
            village.ApplyStorageCapacities();
            village.RelinkFarms();
            village.ReopenCenterJobsIfNoBuilderHut();
            village.ReleaseExcessWorkers();
        }

        /// <summary>Grants the research unlocking every building the legacy level gave access to, and every building already built.</summary>
        private static void MigrateLevelsToResearch(Village village)
        {
            // Grants research in two passes. The first pass covers each LegacyLevelUnlocks entry
            // whose level is not above the village's legacy level, as LevelNumber's < operator
            // decides, and grants the unlock research of every listed building the definitions
            // still know. The second pass grants the unlock research of every building present. A
            // listed building id the definitions do not know is skipped.
            GameDefinitions definitions = village.Definitions;
            for (int i = 0; i < LegacyLevelUnlocks.Length; i++)
            {
                if (village.LegacyLevel < LegacyLevelUnlocks[i].level) continue;
                foreach (string buildingId in LegacyLevelUnlocks[i].buildings)
                {
                    BuildingDef def;
                    if (definitions.TryGetBuilding(buildingId, out def)) village.GrantResearch(def.UnlockResearch);
                }
            }
            List<Building> list = village.BuildingList;
            for (int i = 0; i < list.Count; i++) village.GrantResearch(list[i].Def.UnlockResearch);
        }

        /// <summary>Grants charcoal to a village that knows pottery, brickmaking or smelting, and halves the fuel
        /// stock of every workshop burning charcoal; fuel on its way there is dropped.</summary>
        private static void MigrateCharcoalFuel(Village village)
        {
            ResearchDef charcoal;
            // Without a charcoal research in the definitions nothing changes, fuel stocks
            // included.
            if (!village.Definitions.TryGetResearch("charcoal", out charcoal)) return;
            string[] known = { "pottery", "brickmaking", "smelting" };
            // Checked research by research, so a village knowing several of the three calls
            // GrantResearch once for each.
            for (int i = 0; i < known.Length; i++) if (village.IsResearched(known[i])) village.GrantResearch(charcoal);
            List<Building> buildings = village.BuildingList;
            for (int i = 0; i < buildings.Count; i++)
            {
                CraftSpec craft = buildings[i].Def.Craft;
                if (craft == null || craft.Fuel == null || craft.Fuel.Id != "charcoal") continue;
                // Fuel is halved and rounded down: a stock of 7 becomes 3 and a stock of 1 becomes
                // 0. Incoming fuel is reset to 0 rather than halved.
                buildings[i].FuelStock = (float)Math.Floor(buildings[i].FuelStock / 2f);
                buildings[i].FuelStockIncoming = 0;
            }
        }

        /// <summary>Releases workers assigned to a building without job slots; what they carried goes back to the stores.</summary>
        private static void MigrateFarmWorkers(Village village)
        {
            // A worker is released when their workplace has JobSlots of zero or less. Their
            // carried load goes back to the stores at the workplace's entry tile, their work state
            // is cleared, and AssignmentsDirty is set so assignment is redone.
            List<Mimo> evtador = village.MimoList;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building place = mimo.Workplace;
                if (place == null || place.Def.JobSlots > 0) continue;
                // The builder task is released before the carried load and deposit place are
                // cleared.
                Village.ReleaseBuilderTask(mimo);
                if (mimo.CarriedResource != null && mimo.CarriedAmount > 0) village.StoreReturned(mimo.CarriedResource, mimo.CarriedAmount, place.EntryTile);
                mimo.CarriedResource = null;
                mimo.CarriedAmount = 0;
                mimo.DepositPlace = null;
                mimo.WorkStep = WorkStep.None;
                mimo.StepTicks = 0;
                place.RemoveWorker(mimo);
                mimo.Workplace = null;
                village.AssignmentsDirty = true;
            }
        }

        /// <summary>The centre no longer holds a store: its stock goes into a starter crate, or back to the stores,
        /// and the tasks that used it are released.</summary>
        private static void MigrateCenterReserve(Village village)
        {
            // Nothing happens without a centre.
            Building center = village.Center;
            if (center == null) return;
            // A finished builder base takes over the centre's jobs.
            List<Building> list = village.BuildingList;
            // Only the first finished builder base in the list takes over the centre's jobs; the
            // loop stops there.
            for (int i = 0; i < list.Count; i++)
            {
                Building other = list[i];
                if (other == center || !other.Def.IsBuilderBase || other.IsUnderConstruction) continue;
                village.CloseCenterJobs(other);
                break;
            }
            Storage storage = center.Storage;
            // A centre without a store leaves nothing more to move.
            if (storage == null) return;

            List<Mimo> evtador = village.MimoList;
            // Any mimo picking up from or depositing at the centre loses that task, and a meal
            // planned there is dropped. This happens before the store is detached, so no task
            // keeps pointing at a store that is gone.
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                if (mimo.PickupPlace == center || mimo.DepositPlace == center)
                {
                    Village.ReleaseBuilderTask(mimo);
                    mimo.DepositPlace = null;
                    mimo.WorkStep = WorkStep.None;
                    mimo.StepTicks = 0;
                }
                if (mimo.MealPlace == center) { mimo.MealPlace = null; mimo.MealTicksLeft = 0; }
            }

            // The store is taken off both the village list and the centre, then its contents are
            // handed out resource by resource.
            village.StorageList.Remove(storage);
            center.Storage = null;

            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                ResourceDef resource = resources[i];
                float stored = storage.Get(resource);
                if (stored <= 0) continue;
                // destined sums, for this resource, what has been delivered to buildings still
                // under construction plus what every mimo carries of it. It is passed to
                // PlaceStarterCrate as its second argument. For example, 5 wood delivered to one
                // site and 2 carried give a destined value of 7.
                float destined = 0;
                for (int j = 0; j < list.Count; j++)
                {
                    int costIndex = list[j].IsUnderConstruction ? list[j].CostIndex(resource) : -1;
                    if (costIndex >= 0) destined += list[j].Delivered(costIndex);
                }
                for (int j = 0; j < evtador.Count; j++) if (evtador[j].CarriedResource == resource) destined += evtador[j].CarriedAmount;
                // When PlaceStarterCrate returns null, the stock goes back to the stores at the
                // centre's entry tile instead.
                if (village.PlaceStarterCrate(new[] { new ResourceAmount(resource.Id, stored) }, destined, null) == null)
                    village.StoreReturned(resource, stored, center.EntryTile);
            }
        }

        internal static DateTime ToUtc(DateTime date)
        {
            // An Unspecified time is relabelled as UTC without shifting, and a Local time is
            // converted. Being internal, it lets other code in the assembly normalise a time the
            // same way Save does.
            return date.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(date, DateTimeKind.Utc)
                : date.ToUniversalTime();
        }

        private static SaveSummary ReadHeaderAndSummary(BinaryReader reader)
        {
            // Reads the header in the order Save writes it and checks each field. A truncated or
            // unknown signature is refused, and so is a format outside
            // OldestSupportedVersion..CurrentVersion. A negative tick, population or time, or a
            // time beyond DateTime.MaxValue, is also refused.
            byte[] signature = reader.ReadBytes(Magic.Length);
            if (signature.Length < Magic.Length)
                throw new SaveFormatException("Sauvegarde tronquée : l'en-tête est incomplet.");
            if (!IsMagic(signature))
                throw new SaveFormatException("Ce fichier n'est pas une sauvegarde de PribeVio (en-tête « EVTADOR » absent).");

            int version = reader.ReadInt32();
            // A newer format is refused with both numbers in the message. For example, format 65
            // is refused when CurrentVersion is 64.
            if (version > CurrentVersion)
                throw new SaveFormatException($"Sauvegarde d'une version plus récente du jeu (format {version}, ce jeu lit jusqu'au format {CurrentVersion}).");
            if (version < OldestSupportedVersion)
                throw new SaveFormatException($"Version de sauvegarde inconnue ou trop ancienne (format {version}).");

            string name = reader.ReadString();
            long tick = reader.ReadInt64();
            int population = reader.ReadInt32();
            long ticks = reader.ReadInt64();
            if (tick < 0 || population < 0 || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
                throw new SaveFormatException("Sauvegarde abîmée : résumé incohérent.");

            // The pause flag exists from format 19. Every format this reader accepts is newer than
            // that, so the flag is read for all of them.
            bool paused = version >= 19 && reader.ReadBoolean();
            // A stored time of 0 becomes a null save time; any other value becomes a UTC DateTime.
            return new SaveSummary(version, name, tick, population, ticks == 0 ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc), paused);
        }

        /// <summary>
        /// Runs a read so that the exceptions a BinaryReader, dictionary, conversion or decoder may
        /// raise on damaged data come out as SaveFormatException, with the original as inner
        /// exception. End of stream is reported as truncation and the listed types as damage. Any
        /// other exception type passes through unchanged.
        /// </summary>
        private static T Guard<T>(Func<T> read)
        {
            try
            {
                return read();
            }
            catch (EndOfStreamException e)
            {
                throw new SaveFormatException("Sauvegarde tronquée : le fichier s'arrête avant la fin.", e);
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException
                || e is KeyNotFoundException || e is InvalidOperationException
                || e is OverflowException || e is DecoderFallbackException)
            {
                throw new SaveFormatException("Sauvegarde abîmée : " + e.Message, e);
            }
        }

        // ------------------------------------------------------------------ write

        private static void WriteBody(BinaryWriter w, Village village)
        {
            // Sections are written in a fixed order that ReadBody reads back in the same order. A
            // new section must be added at the same place on both sides and gated on the read side
            // by the format that introduced it.
            GameDefinitions definitions = village.Definitions;

            // Identifier tables: the saved indexes stay valid even if the definitions grow or are reordered.
            var nodeIndex = new Dictionary<NodeDef, int>();
            // Three id tables follow: resources, nodes and buildings, in definition order. Every
            // resource, node or building index written later is a position in these tables. A
            // definition's Index must therefore equal its position in the matching definitions
            // list; the reader maps each position back to the current definition by id.
            WriteInt(w, definitions.Resources.Count);
            for (int i = 0; i < definitions.Resources.Count; i++) w.Write(definitions.Resources[i].Id);
            WriteInt(w, definitions.Nodes.Count);
            for (int i = 0; i < definitions.Nodes.Count; i++)
            {
                w.Write(definitions.Nodes[i].Id);
                nodeIndex.Add(definitions.Nodes[i], i);
            }
            WriteInt(w, definitions.Buildings.Count);
            for (int i = 0; i < definitions.Buildings.Count; i++) w.Write(definitions.Buildings[i].Id);

            WriteRules(w, village.Rules);
            WriteMap(w, village, nodeIndex);
            WriteClockAndCounters(w, village);
            WriteBuildings(w, village);
            WriteEvtador(w, village);
            WriteHouseholds(w, village);
            WriteRelationships(w, village);
            WriteMemoriesAndFestival(w, village);
            WriteProduction(w, village);
            WriteGifts(w, village);
            WriteGoods(w, village);
            WriteWorkChoices(w, village);
            WriteClothes(w, village);
            WriteWinterReserve(w, village);
            WritePausedProduction(w, village);
            WriteSeasonReports(w, village);
            WriteTools(w, village);
            WriteSchoolDays(w, village);
            WriteTrades(w, village);
        }

        /// <summary>Balloon trips, the next trade identifier, then every trade with its state and what it carries.</summary>
        private static void WriteTrades(BinaryWriter w, Village village)
        {
            // Each trade is written in the field order ReadTrades expects, including the fields
            // ReadTrades only reads from formats 61 and 62 onwards. A missing give or want
            // resource is written as -1, and a null partner or destination as an empty string.
            WriteInt(w, village.BalloonTrips);
            WriteInt(w, village.NextTradeId);
            List<TradeShipment> list = village.TradeList;
            WriteInt(w, list.Count);
            foreach (TradeShipment trade in list)
            {
                WriteInt(w, trade.Id);
                w.Write(trade.ServerId);
                w.Write(trade.IsMyOffer);
                WriteInt(w, trade.Give?.Index ?? -1);
                w.Write(trade.GiveAmount);
                WriteInt(w, trade.Want?.Index ?? -1);
                w.Write(trade.WantAmount);
                w.Write(trade.Partner ?? string.Empty);
                WriteInt(w, (int)trade.State);
                WriteInt(w, trade.PadId);
                w.Write(trade.StateTick);
                w.Write(trade.ReturnTick);
                WriteInt(w, (int)trade.Kind);
                w.Write(trade.Destination ?? string.Empty);
                w.Write(trade.Picked);
                w.Write(trade.Carried);
            }
        }

        private static void ReadTrades(SaveReader r, Village village, SavedDefinitions saved, int version)
        {
            // Balloon trips exist from format 63; older saves start at 0. A negative count is
            // refused.
            int trips =version>=63 ? r.ReadInt():0; if (trips<0) throw new SaveFormatException("Sauvegarde abîmée : voyages impossibles."); village.BalloonTrips = trips;
            int nextId = r.ReadInt();
            int count = r.ReadCount();
            // The trade identifier counter must be at least 1, and ReadCount has already checked
            // the trade count against the bytes left.
            if (nextId < 1) throw new SaveFormatException("Sauvegarde abîmée : échanges impossibles.");
            village.NextTradeId = nextId;
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt();
                long server = r.ReadInt64();
                bool mine = r.ReadBoolean();
                int giveIndex = r.ReadInt();
                float giveAmount = r.ReadSingle();
                int wantIndex = r.ReadInt();
                float wantAmount = r.ReadSingle();
                string partner = r.ReadString();
                int state = r.ReadInt();
                int pad = r.ReadInt();
                long tick = r.ReadInt64();
                long returnTick = r.ReadInt64();
                // Kind and destination arrived in format 61, the loaded amounts in format 62.
                int kindIndex = version >= 61 ? r.ReadInt() : 0;
                string destination = version >= 61 ? r.ReadString() : string.Empty;
                float picked = version >= 62 ? r.ReadSingle() : 0;
                float carried = version >= 62 ? r.ReadSingle() : 0;
                // A ParcelIn trade may have no give resource, and a ParcelOut trade no want resource.
                // The -1 lower bounds below allow exactly those two cases.
                bool needsGive = kindIndex != (int)TradeKind.ParcelIn;
                bool needsWant = kindIndex != (int)TradeKind.ParcelOut;
                // State must be 0..7 and kind 0..2. The amounts use !(x >= 0), which refuses NaN
                // as well as negatives.
                if (giveIndex < (needsGive ? 0 : -1) || giveIndex >= saved.Resources.Length || wantIndex < (needsWant ? 0 : -1) || wantIndex >= saved.Resources.Length
                    || state < 0 || state > 7 || kindIndex < 0 || kindIndex > 2 || !(giveAmount >= 0) || !(wantAmount >= 0) || !(picked >= 0) || !(carried >= 0))
                    throw new SaveFormatException("Sauvegarde abîmée : échange incohérent.");
                ResourceDef give = giveIndex < 0 ? null : saved.Resources[giveIndex];
                ResourceDef want = wantIndex < 0 ? null : saved.Resources[wantIndex];
                // A trade whose required resource the current game no longer knows is dropped
                // without failing the load, after all of its bytes have been read.
                if (needsGive && give == null) continue;
                if (needsWant && want == null) continue;
                village.TradeList.Add(new TradeShipment
                {
                    Id = id, ServerId = server, IsMyOffer = mine, Give = give, GiveAmount = giveAmount,
                    Want = want, WantAmount = wantAmount, Partner = partner, State = (TradeState)state,
                    PadId = pad, StateTick = tick, ReturnTick = returnTick, Kind = (TradeKind)kindIndex, Destination = destination,
                    Picked = picked, Carried = carried,
                });
            }
        }

        /// <summary>
        /// Writes only evtador with school days, as (id, days) pairs.
        /// </summary>
        private static void WriteSchoolDays(BinaryWriter w, Village village)
        {
            // Only positive values are stored. The first pass counts them so the reader knows how
            // many pairs follow, and the second writes the pairs in list order.
            IReadOnlyList<Mimo> evtador = village.Evtador;
            int count = 0;
            for (int i = 0; i < evtador.Count; i++) if (evtador[i].SchoolDays > 0) count++;
            WriteInt(w, count);
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].SchoolDays > 0) { WriteInt(w, evtador[i].Id); WriteInt(w, evtador[i].SchoolDays); }
        }

        private static void ReadSchoolDays(SaveReader r, Village village)
        {
            // A negative count or day value is refused, and an id with no matching mimo fails the
            // load rather than being skipped.
            int count = r.ReadInt();
            if (count < 0) throw new SaveFormatException("Sauvegarde abîmée : jours d'école impossibles.");
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt(), days = r.ReadInt();
                Mimo mimo = null;
                // Linear search per entry, so this is quadratic in the number of evtador. With
                // duplicate ids the last match wins.
                for (int j = 0; j < evtador.Count; j++) if (evtador[j].Id == id) mimo = evtador[j];
                if (mimo == null || days < 0) throw new SaveFormatException("Sauvegarde abîmée : jours d'école d'un mimo inconnu.");
                mimo.SchoolDays = days;
            }
        }

        /// <summary>
        /// Writes only evtador with a tools deadline, as (id, day) pairs.
        /// </summary>
        private static void WriteTools(BinaryWriter w, Village village)
        {
            // Same layout as WriteSchoolDays: a count of evtador whose ToolsUntilDay is above
            // zero, then (id, day) pairs in list order.
            IReadOnlyList<Mimo> evtador = village.Evtador;
            int count = 0;
            for (int i = 0; i < evtador.Count; i++) if (evtador[i].ToolsUntilDay > 0) count++;
            WriteInt(w, count);
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].ToolsUntilDay > 0) { WriteInt(w, evtador[i].Id); WriteInt(w, evtador[i].ToolsUntilDay); }
        }

        private static void ReadTools(SaveReader r, Village village)
        {
            // Mirrors ReadSchoolDays: every id must match a loaded mimo and the day must not be
            // negative; with duplicate ids the last match wins.
            int count = r.ReadInt();
            if (count < 0) throw new SaveFormatException("Sauvegarde abîmée : outils impossibles.");
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt(), until = r.ReadInt();
                Mimo mimo = null;
                for (int j = 0; j < evtador.Count; j++) if (evtador[j].Id == id) mimo = evtador[j];
                if (mimo == null || until < 0) throw new SaveFormatException("Sauvegarde abîmée : outils d'un mimo inconnu.");
                mimo.ToolsUntilDay = until;
            }
        }

        /// <summary>The winter shares (per resource and season), then the fixed reserve of every resource.</summary>
        private static void WriteWinterReserve(BinaryWriter w, Village village)
        {
            // Shares are kept flat with three entries per resource, one per season, so index i
            // means resource i / 3 and season i % 3. For example, index 7 is written as resource
            // 2, season 1, then the share. Only shares above zero are stored, and a null array
            // writes a count of 0.
            int[] shares = village.WinterShareArray;
            int set = 0;
            for (int i = 0; shares != null && i < shares.Length; i++) if (shares[i] > 0) set++;
            WriteInt(w, set);
            for (int i = 0; shares != null && i < shares.Length; i++)
                if (shares[i] > 0) { WriteInt(w, i / 3); WriteInt(w, i % 3); WriteInt(w, shares[i]); }
            // Fixed reserves use the same sparse layout: the count of positive entries, then each
            // resource index and float amount.
            float[] fixedByResource = village.WinterReserveArray;
            set = 0;
            for (int i = 0; fixedByResource != null && i < fixedByResource.Length; i++) if (fixedByResource[i] > 0) set++;
            WriteInt(w, set);
            for (int i = 0; fixedByResource != null && i < fixedByResource.Length; i++)
                if (fixedByResource[i] > 0) { WriteInt(w, i); w.Write(fixedByResource[i]); }
        }

        private static void ReadWinterReserve(SaveReader r, int version, Village village, SavedDefinitions saved)
        {
            // Before format 50 only fixed amounts were stored. They go through MigrateWinterFloor
            // instead of the share and reserve setters.
            if (version < 50)
            {
                int fixedCount = r.ReadCount();
                for (int i = 0; i < fixedCount; i++)
                {
                    int resourceIndex = r.ReadInt();
                    float amount = r.ReadSingle();
                    if (resourceIndex < 0 || resourceIndex >= saved.Resources.Length || !(amount >= 0))
                        throw new SaveFormatException("Sauvegarde abîmée : réserve hivernale incohérente.");
                    if (saved.Resources[resourceIndex] != null) village.MigrateWinterFloor(saved.Resources[resourceIndex], amount);
                }
                return;
            }
            int sharesCount = r.ReadCount();
            for (int i = 0; i < sharesCount; i++)
            {
                int resourceIndex = r.ReadInt(), season = r.ReadInt(), share = r.ReadInt();
                // Seasons run 0..2 and shares 0..100. An index outside the resource table fails,
                // while a resource the game no longer knows is skipped.
                if (resourceIndex < 0 || resourceIndex >= saved.Resources.Length || season < 0 || season >= 3 || share < 0 || share > 100)
                    throw new SaveFormatException("Sauvegarde abîmée : réserve hivernale incohérente.");
                if (saved.Resources[resourceIndex] != null) village.SetWinterShare(saved.Resources[resourceIndex], (Season)season, share);
            }
            int floorCount = r.ReadCount();
            for (int i = 0; i < floorCount; i++)
            {
                int resourceIndex = r.ReadInt();
                float amount = r.ReadSingle();
                if (resourceIndex < 0 || resourceIndex >= saved.Resources.Length || !(amount >= 0))
                    throw new SaveFormatException("Sauvegarde abîmée : réserve hivernale incohérente.");
                if (saved.Resources[resourceIndex] != null) village.RestoreWinterReserve(saved.Resources[resourceIndex], amount);
            }
        }

        private static void WritePausedProduction(BinaryWriter w, Village village)
        {
            // Writes the number of paused resources, then each paused resource's index; unpaused
            // ones are left out.
            bool[] paused = village.PausedProductionArray;
            int set = 0;
            for (int i = 0; paused != null && i < paused.Length; i++) if (paused[i]) set++;
            WriteInt(w, set);
            for (int i = 0; paused != null && i < paused.Length; i++) if (paused[i]) WriteInt(w, i);
        }

        private static void ReadPausedProduction(SaveReader r, Village village, SavedDefinitions saved)
        {
            // Each listed resource is paused again. An index outside the table fails, while a
            // resource the game no longer knows is skipped.
            int count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                int resourceIndex = r.ReadInt();
                if (resourceIndex < 0 || resourceIndex >= saved.Resources.Length)
                    throw new SaveFormatException("Sauvegarde abîmée : production en pause incohérente.");
                if (saved.Resources[resourceIndex] != null) village.SetProductionPaused(saved.Resources[resourceIndex], true);
            }
        }

        /// <summary>Season reports: the current one, the past ones, then the last year if there is one.</summary>
        private static void WriteSeasonReports(BinaryWriter w, Village village)
        {
            // The current report is always written. A presence flag comes before the last-year
            // report because it may be null.
            WriteReport(w, village.CurrentSeason);
            List<SeasonReport> past = village.PastSeasonList;
            WriteInt(w, past.Count);
            for (int i = 0; i < past.Count; i++) WriteReport(w, past[i]);
            w.Write(village.LastYear != null);
            if (village.LastYear != null) WriteReport(w, village.LastYear);
        }

        private static void WriteReport(BinaryWriter w, SeasonReport report)
        {
            // Four floats are written side by side per resource: gained, used, start stock and end
            // stock, for each index of Gained. Used, StockStart and StockEnd are read with the
            // same index, so they must be at least as long as Gained.
            WriteInt(w, report.Year);
            WriteInt(w, (int)report.Season);
            w.Write(report.IsYear);
            WriteInt(w, report.StartDay);
            WriteInt(w, report.Days);
            WriteInt(w, report.PopulationStart);
            WriteInt(w, report.PopulationEnd);
            WriteInt(w, report.Births);
            WriteInt(w, report.Deaths);
            WriteInt(w, report.Arrivals);
            WriteInt(w, report.Departures);
            WriteInt(w, report.Gained.Length);
            for (int i = 0; i < report.Gained.Length; i++)
            {
                w.Write(report.Gained[i]);
                w.Write(report.Used[i]);
                w.Write(report.StockStart[i]);
                w.Write(report.StockEnd[i]);
            }
        }

        private static void ReadSeasonReports(SaveReader r, Village village, SavedDefinitions saved)
        {
            SeasonReport current = ReadReport(r, village, saved);
            int count = r.ReadCount();
            // At most four past reports are accepted.
            if (count > 4) throw new SaveFormatException("Sauvegarde abîmée : trop de bilans de saison.");
            var past = new List<SeasonReport>(count);
            for (int i = 0; i < count; i++) past.Add(ReadReport(r, village, saved));
            SeasonReport year = r.ReadBoolean() ? ReadReport(r, village, saved) : null;
            village.RestoreSeasonReports(current, past, year);
        }

        private static SeasonReport ReadReport(SaveReader r, Village village, SavedDefinitions saved)
        {
            // The village creates the report, so its arrays are sized for the current resources.
            // Saved values are moved from their table position to the resource's current Index.
            // For example, if saved position 3 now has Index 5, its four values land in slot 5.
            SeasonReport report = village.NewSeasonReport();
            report.Year = r.ReadInt();
            int season = r.ReadInt();
            // Report seasons run 0..3, one more than the winter shares accept.
            if (season < 0 || season > 3) throw new SaveFormatException("Sauvegarde abîmée : saison d'un bilan inconnue.");
            report.Season = (Season)season;
            report.IsYear = r.ReadBoolean();
            report.StartDay = r.ReadInt();
            report.Days = r.ReadInt();
            report.PopulationStart = r.ReadInt();
            report.PopulationEnd = r.ReadInt();
            report.Births = r.ReadInt();
            report.Deaths = r.ReadInt();
            report.Arrivals = r.ReadInt();
            report.Departures = r.ReadInt();
            int count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                float gained = r.ReadSingle(), used = r.ReadSingle(), start = r.ReadSingle(), end = r.ReadSingle();
                // A resource the game no longer knows is left out; the others keep their place.
                ResourceDef resource = i < saved.Resources.Length ? saved.Resources[i] : null;
                if (resource != null && resource.Index >= 0 && resource.Index < report.Gained.Length)
                {
                    report.Gained[resource.Index] = gained;
                    report.Used[resource.Index] = used;
                    report.StockStart[resource.Index] = start;
                    report.StockEnd[resource.Index] = end;
                }
            }
            return report;
        }

        /// <summary>
        /// Writes only evtador with a clothing deadline, as (id, day) pairs.
        /// </summary>
        private static void WriteClothes(BinaryWriter w, Village village)
        {
            // Same sparse (id, day) layout as WriteTools, for evtador whose ClothUntilDay is above
            // zero.
            IReadOnlyList<Mimo> evtador = village.Evtador;
            int count = 0;
            for (int i = 0; i < evtador.Count; i++) if (evtador[i].ClothUntilDay > 0) count++;
            WriteInt(w, count);
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].ClothUntilDay > 0) { WriteInt(w, evtador[i].Id); WriteInt(w, evtador[i].ClothUntilDay); }
        }

        private static void ReadClothes(SaveReader r, Village village)
        {
            // Every listed id must match a loaded mimo and the day must be non-negative; otherwise
            // the load fails.
            int count = r.ReadInt();
            if (count < 0) throw new SaveFormatException("Sauvegarde abîmée : vêtements impossibles.");
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt(), until = r.ReadInt();
                Mimo mimo = null;
                for (int j = 0; j < evtador.Count; j++) if (evtador[j].Id == id) mimo = evtador[j];
                if (mimo == null || until < 0) throw new SaveFormatException("Sauvegarde abîmée : vêtements d'un mimo inconnu.");
                mimo.ClothUntilDay = until;
            }
        }

        private static void WriteWorkChoices(BinaryWriter w, Village village)
        {
            // JobPriorityOrder fills the list. Each entry is written as its building table index,
            // followed by the night shortening.
            var priorities = new List<BuildingDef>();
            village.JobPriorityOrder(priorities);
            WriteInt(w, priorities.Count);
            for (int i = 0; i < priorities.Count; i++) WriteInt(w, priorities[i].Index);
            w.Write(village.NightShortening);
        }

        private static void ReadWorkChoices(SaveReader r, Village village, SavedDefinitions saved)
        {
            // Each index must fall inside the saved building table; the list keeps the order it
            // was saved in.
            int count = r.ReadCount();
            var priorities = new List<BuildingDef>(count);
            for (int i = 0; i < count; i++)
            {
                int index = r.ReadInt();
                if (index < 0 || index >= saved.Buildings.Length)
                    throw new SaveFormatException("Sauvegarde abîmée : priorités des emplois incohérentes.");
                priorities.Add(saved.Buildings[index]);
            }
            village.SetJobPriorityOrder(priorities);
            float shortening = r.ReadSingle();
            // The range 0..4 is inclusive, and the negated test also refuses NaN.
            if (!(shortening >= 0f && shortening <= 4f)) throw new SaveFormatException("Sauvegarde abîmée : nuit raccourcie impossible.");
            village.NightShortening = shortening;
        }

        private static void WriteGoods(BinaryWriter w, Village village)
        {
            // Writes two sparse lists. The first holds buildings with a HeatedDay of zero or more,
            // as (building id, day). The second holds evtador with a PotteryUntilDay above zero,
            // as (mimo id, day). The thresholds differ: a heated day of 0 is written, a pottery
            // day of 0 is not.
            List<Building> list = village.BuildingList;
            int heated = 0;
            for (int i = 0; i < list.Count; i++) if (list[i].HeatedDay >= 0) heated++;
            WriteInt(w, heated);
            for (int i = 0; i < list.Count; i++)
                if (list[i].HeatedDay >= 0) { WriteInt(w, list[i].Id); WriteInt(w, list[i].HeatedDay); }

            IReadOnlyList<Mimo> evtador = village.Evtador;
            int withGoods = 0;
            for (int i = 0; i < evtador.Count; i++) if (evtador[i].PotteryUntilDay > 0) withGoods++;
            WriteInt(w, withGoods);
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].PotteryUntilDay > 0) { WriteInt(w, evtador[i].Id); WriteInt(w, evtador[i].PotteryUntilDay); }
        }

        private static void ReadGoods(SaveReader r, Village village)
        {
            // Buildings are looked up by id through the village, so ReadBuildings must already
            // have run. Unlike the tools and clothes readers, this mimo search stops at the first
            // matching id.
            int count = r.ReadInt();
            if (count < 0) throw new SaveFormatException("Sauvegarde abîmée : maisons chauffées impossibles.");
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt(), day = r.ReadInt();
                Building building = FindBuildingOrNull(village, id);
                if (building == null || day < 0) throw new SaveFormatException("Sauvegarde abîmée : maison chauffée inconnue.");
                building.HeatedDay = day;
            }

            int goods = r.ReadInt();
            if (goods < 0) throw new SaveFormatException("Sauvegarde abîmée : poteries impossibles.");
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < goods; i++)
            {
                int id = r.ReadInt(), until = r.ReadInt();
                Mimo mimo = null;
                for (int j = 0; j < evtador.Count && mimo == null; j++) if (evtador[j].Id == id) mimo = evtador[j];
                if (mimo == null || until < 0) throw new SaveFormatException("Sauvegarde abîmée : poterie d'un mimo inconnu.");
                mimo.PotteryUntilDay = until;
            }
        }

        /// <summary>Hidden gifts, their triggers, pending claims, the last knowledge gift and the gift clock.</summary>
        private static void WriteGifts(BinaryWriter w, Village village)
        {
            // Order: next id, opened count, hidden gifts (id, tile, trigger, hidden tick),
            // triggers, pending claims, last knowledge gift tick, then clock and key. ReadGifts
            // reads the last two groups only from formats 30 and 33.
            WriteInt(w, village.NextGiftId);
            WriteInt(w, village.GiftsOpened);
            IReadOnlyList<HiddenGift> gifts = village.HiddenGifts;
            WriteInt(w, gifts.Count);
            for (int i = 0; i < gifts.Count; i++)
            {
                WriteInt(w, gifts[i].Id);
                WritePos(w, gifts[i].Tile);
                w.Write(gifts[i].TriggerId ?? string.Empty);
                w.Write(gifts[i].HiddenTick);
            }
            IReadOnlyList<string> triggers = village.GiftTriggers;
            WriteInt(w, triggers.Count);
            for (int i = 0; i < triggers.Count; i++) w.Write(triggers[i]);
            IReadOnlyList<GiftClaim> claims = village.PendingGiftClaims;
            WriteInt(w, claims.Count);
            for (int i = 0; i < claims.Count; i++)
            {
                GiftClaim claim = claims[i];
                w.Write(claim.Id);
                w.Write(claim.TriggerId ?? string.Empty);
                WriteInt(w, claim.PrizeIndex);
                // The prize kind is stored as a single byte, and ReadGifts refuses any value above
                // GiftPrizeKind.Resource.
                w.Write((byte)claim.Kind);
                w.Write(claim.ResourceId ?? string.Empty);
                w.Write(claim.Amount);
                w.Write(claim.Tick);
                w.Write(claim.InCrate);
            }
            w.Write(village.LastKnowledgeGiftTick);
            // The gift clock (-1 when it has not started), then the last gift key.
            w.Write(village.GiftClockStart.HasValue ? village.GiftClockStart.Value.Ticks : -1L);
            w.Write(village.LastGiftKey ?? string.Empty);
        }

        private static void ReadGifts(SaveReader r, Village village, int version)
        {
            int nextId = r.ReadInt();
            int opened = r.ReadInt();
            // The next id must be at least 1, and each hidden gift's id must lie between 1 and
            // next id - 1. For example, with next id 5 only ids 1 to 4 are accepted.
            if (nextId < 1 || opened < 0) throw new SaveFormatException("Sauvegarde abîmée : cadeaux impossibles.");
            village.NextGiftId = nextId;
            village.RestoreGiftsOpened(opened);
            int count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt();
                // Gift tiles must be on the map, which ReadMap has already built.
                GridPos tile = ReadPosOnMap(r, village.Map);
                string triggerId = r.ReadString();
                long tick = r.ReadInt64();
                if (id < 1 || id >= nextId) throw new SaveFormatException("Sauvegarde abîmée : cadeau impossible.");
                village.RestoreHiddenGift(id, tile, triggerId, tick);
            }
            count = r.ReadCount();
            for (int i = 0; i < count; i++) village.NoteGiftTrigger(r.ReadString());
            count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                string id = r.ReadString(), triggerId = r.ReadString();
                int prizeIndex = r.ReadInt();
                byte kindIndex = r.ReadByte();
                string resourceId = r.ReadString();
                float amount = r.ReadSingle();
                long tick = r.ReadInt64();
                bool inCrate = r.ReadBoolean();
                if (kindIndex > (byte)GiftPrizeKind.Resource || !(amount >= 0)) throw new SaveFormatException("Sauvegarde abîmée : gain de cadeau impossible.");
                // A resource the game no longer knows keeps its identifier instead of breaking the reading.
                ResourceDef resource;
                if (village.Definitions.TryGetResource(resourceId, out resource)) resourceId = resource.Id;
                // An empty resource id is restored as null, and an unknown non-empty one is kept
                // as read.
                village.RestoreGiftClaim(new GiftClaim(id, triggerId, prizeIndex, (GiftPrizeKind)kindIndex, resourceId.Length == 0 ? null : resourceId, amount, tick, inCrate));
            }
            if (version >= 30)
            {
                long knowledge = r.ReadInt64();
                if (knowledge < -1) throw new SaveFormatException("Sauvegarde abîmée : dernier cadeau de savoir impossible.");
                village.RestoreLastKnowledgeGift(knowledge);
            }
            if (version >= 33)
            {
                long start = r.ReadInt64();
                // -1 means the clock never started and restores null; any other value must be
                // valid DateTime ticks.
                if (start < -1 || start > DateTime.MaxValue.Ticks) throw new SaveFormatException("Sauvegarde abîmée : horloge des cadeaux impossible.");
                village.RestoreGiftClock(start < 0 ? (DateTime?)null : new DateTime(start));
                string key = r.ReadString();
                village.RestoreLastGiftKey(key.Length == 0 ? null : key);
            }
        }

        private static void WriteRules(BinaryWriter w, SettingsOverrides rules)
        {
            // ReadRules requires keys that are non-empty, within SettingsOverrides.MaxTextLength
            // and in strictly ascending ordinal order. Values must yield them that way for the
            // save to load again.
            WriteInt(w, rules.Version);
            IReadOnlyList<KeyValuePair<string, string>> values = rules.Values;
            WriteInt(w, values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                w.Write(values[i].Key);
                w.Write(values[i].Value);
            }
        }

        private static void WriteProduction(BinaryWriter w, Village village)
        {
            // No count is written: each resource gets 14 day values, 24 hour values and 14
            // used-day values, 52 floats in all. ReadProduction loops over the resource table's
            // length instead, so ResourceCount must equal the number of resources in that table.
            ProductionLog production = village.Production;
            for (int resource = 0; resource < production.ResourceCount; resource++)
            {
                for (int day = 0; day < 14; day++) w.Write(production.RawDay(resource, day));
                for (int hour = 0; hour < 24; hour++) w.Write(production.RawHour(resource, hour));
                for (int day = 0; day < 14; day++) w.Write(production.RawUsedDay(resource, day));
            }
        }

        private static void WriteMap(BinaryWriter w, Village village, Dictionary<NodeDef, int> nodeIndex)
        {
            WorldMap map = village.Map;
            WriteInt(w, village.Seed);
            WriteInt(w, (int)village.Biome);
            WriteInt(w, map.Width);
            WriteInt(w, map.Height);

            // Terrain is run-length encoded over tile indexes 0..tileCount-1, each run being a
            // terrain byte and a length. For example, grass, grass, water, water, water gives
            // (grass, 2) then (water, 3).
            int tileCount = map.Width * map.Height;
            {
                int tile = 0;
                while (tile < tileCount)
                {
                    Terrain terrain = map.TerrainAt(tile);
                    int end = tile + 1;
                    while (end < tileCount && map.TerrainAt(end) == terrain) end++;
                    w.Write((byte)terrain);
                    WriteInt(w, end - tile);
                    tile = end;
                }
            }

            // Path tiles are written as gaps from the previous path tile starting at 0, so the
            // first gap is the tile index itself. For example, tiles 3, 7 and 8 are stored as 3, 4
            // and 1.
            int pathCount = 0;
            for (int tile = 0; tile < tileCount; tile++) if (map.PathAt(tile)) pathCount++;
            WriteInt(w, pathCount);
            {
                int previous = 0;
                for (int tile = 0; tile < tileCount; tile++)
                {
                    if (!map.PathAt(tile)) continue;
                    // Distance from the previous path tile, then the kind of path.
                    WriteInt(w, tile - previous);
                    w.Write((byte)map.PathKindAt(tile));
                    previous = tile;
                }
            }

            // Nodes are written in map order, removed ones included. ReadMap appends them in the
            // same order, so node indexes held by evtador stay valid.
            IReadOnlyList<ResourceNode> nodes = map.Nodes;
            WriteInt(w, nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
            {
                ResourceNode node = nodes[i];
                WriteInt(w, nodeIndex[node.Def]);
                WritePos(w, node.Pos);
                WriteWholeOrExact(w, node.Amount);
                // The reserving mimo's id, or -1; ReadMap keeps it in links until evtador exist.
                WriteInt(w, node.ReservedBy?.Id ?? -1);
                WriteInt(w, node.UnreachableMapVersion);
                // Capacity as a whole number when it is one, otherwise -1 followed by the exact value.
                int wholeCapacity = (int)node.Capacity;
                if (wholeCapacity == node.Capacity) WriteInt(w, wholeCapacity);
                else { WriteInt(w, -1); w.Write(node.Capacity); }
                // Size in 0..1 packed into one byte; see SizeByte.
                w.Write(SizeByte(node.Size));
                // A removed node writes -1 in place of its idle days, which ReadMap reads back as
                // felled.
                WriteInt(w, node.IsRemoved ? -1 : node.IdleDays);
                // Growth days left, doubled, with the killed flag in the lowest bit.
                WriteInt(w, node.GrowthDaysLeft * 2 + (node.IsKilled ? 1 : 0));
            }

            // Reserved sites: a kind byte, the origin, then the side of the square.
            IReadOnlyList<ReservedSite> sites = map.Sites;
            WriteInt(w, sites.Count);
            for (int i = 0; i < sites.Count; i++)
            {
                w.Write((byte)sites[i].Kind);
                WritePos(w, sites[i].Origin);
                WriteInt(w, sites[i].Size);
            }

            // Cleared tiles use the same gap encoding as paths but carry no kind byte. ReadMap
            // reads this section only for formats at least CurrentVersion.
            int clearedCount = 0;
            for (int tile = 0; tile < tileCount; tile++) if (map.ClearedAt(tile)) clearedCount++;
            WriteInt(w, clearedCount);
            {
                int previous = 0;
                for (int tile = 0; tile < tileCount; tile++)
                {
                    if (!map.ClearedAt(tile)) continue;
                    WriteInt(w, tile - previous);
                    previous = tile;
                }
            }
        }

        /// <summary>A non-negative whole value is written as a compact integer; any other value as -1 followed by the exact float.</summary>
        private static void WriteWholeOrExact(BinaryWriter w, float value)
        {
            // 12 is written as the single integer 12, and 2.5 as -1 followed by 2.5. -3 is written
            // as -1 followed by -3, because negatives never count as whole. -1 is therefore never
            // stored as a whole value, which lets ReadWholeOrExact treat it as the marker.
            int whole = (int)value;
            if (whole == value && whole >= 0) { WriteInt(w, whole); return; }
            WriteInt(w, -1);
            w.Write(value);
        }

        private static float ReadWholeOrExact(SaveReader r)
        {
            // Any integer other than -1 is the value itself; -1 means a float follows.
            int whole = r.ReadInt();
            return whole != -1 ? whole : r.ReadSingle();
        }

        /// <summary>
        /// Clamps to 0..1, scales to 0..255 and rounds with Math.Round's default to-even rule, so
        /// 0.5 gives 127.5 and rounds to 128. ReadMap divides by 255, giving about 0.502, so a size
        /// round-trips only to within 1/255.
        /// </summary>
        private static byte SizeByte(float size) => (byte)Math.Round(Math.Clamp(size, 0f, 1f) * 255f);

        private static void WriteClockAndCounters(BinaryWriter w, Village village)
        {
            // ReadBody reads this tick after the map and compares it with the header's tick. The
            // three generators are stored as state and increment so ReadRandom can rebuild each
            // one from those two values.
            w.Write(village.Clock.Tick);
            WriteRandom(w, village.Random);
            WriteRandom(w, village.MovementRandom);
            WriteRandom(w, village.SocialRandom);
            WriteInt(w, village.NextMimoId);
            WriteInt(w, village.NextHouseholdId);
            WriteInt(w, village.LastFoodShortageDay);
            WriteInt(w, village.MapVersion);
            w.Write(village.AssignmentsDirty);
            // ReadBody reads this flag only from format 22.
            w.Write(village.AutoAssignNewEvtador);
        }

        private static void WriteBuildings(BinaryWriter w, Village village)
        {
            List<Building> buildings = village.BuildingList;
            // The next building id comes first so that ReadBuildings can check every building id
            // against it.
            WriteInt(w, village.NextBuildingId);
            WriteInt(w, buildings.Count);
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                WriteInt(w, building.Id);
                WriteInt(w, building.Def.Index);
                WritePos(w, building.Origin);
                WritePos(w, building.EntryTile);
                WriteInt(w, building.Width);
                WriteInt(w, building.Height);

                // The delivery share is written in one of two places: after the construction flag
                // when under construction, or after the upgrade target level when upgrading.
                // ReadBuildings reads the second only when the target level is non-zero and
                // refuses an upgrade on a building under construction. IsUpgrading must therefore
                // be true exactly when UpgradeTargetLevel is non-zero.
                w.Write(building.IsUnderConstruction);
                if (building.IsUnderConstruction) w.Write(building.DeliveryShare);
                WriteInt(w, building.UpgradeTargetLevel);
                if (building.IsUpgrading) w.Write(building.DeliveryShare);
                w.Write(building.ConstructionWork);
                w.Write(building.IsWaitingForMaterials);
                // Delivered and incoming amounts are written per cost entry, keyed by resource
                // index, so the reader places them by resource even if the cost list changes
                // order.
                ResourceAmount[] cost = building.Def.Cost;
                WriteInt(w, cost.Length);
                for (int j = 0; j < cost.Length; j++)
                {
                    WriteInt(w, village.Definitions.Resource(cost[j].ResourceId).Index);
                    w.Write(building.Delivered(j));
                    w.Write(building.Incoming(j));
                }
                w.Write(building.IsLackingResources);
                w.Write(building.IsFree);
                w.Write(building.JobsClosed);
                WriteInt(w, building.Level);
                WriteInt(w, building.AgeLook);
                w.Write(building.RenovationLeft);
                w.Write(building.IsModern);

                // -1 when the building has no specialty.
                WriteInt(w, building.Specialty?.Index ?? -1);
                // Production of today and of the last measured days.
                w.Write(building.ProducedToday);
                WriteInt(w, building.MeasuredDays);
                // Exactly Building.ProductionDaysKept entries are written, each a produced amount
                // and a worker count. The reader loops over the same constant, so changing it
                // changes the format.
                for (int day = 0; day < Building.ProductionDaysKept; day++) { w.Write(building.ProducedOnDay(day)); WriteInt(w, building.WorkersOnDay(day)); }
                WriteInt(w, (int)building.CropPhase);
                w.Write(building.FieldWork);
                WriteInt(w, building.GrowthDays);
                w.Write(building.CropStock);
                WriteInt(w, building.Animals);
                w.Write(0f); // unused value, kept in the format
                w.Write(building.OutputReady);
                // Placeholder matching the flag that ReadProcessState reads and discards after the
                // output.
                w.Write(false);
                w.Write(building.Fuel);
                w.Write(building.FuelIncoming);
                w.Write(building.IsLit);

                w.Write(building.InputStock);
                w.Write(building.InputIncoming);
                w.Write(building.FuelStock);
                w.Write(building.FuelStockIncoming);

                WriteInt(w, (int)building.FarmKind);
                WriteInt(w, building.Farm?.Id ?? -1);

                // A building under construction keeps its store in PendingStorage. Either store is
                // written under the same flag, and ReadBuildings puts it back according to the
                // construction flag.
                Storage storage = building.Storage ?? building.PendingStorage;
                w.Write(storage != null);
                if (storage != null) WriteStorage(w, village, storage);

                // Zone tiles follow only when the building has a zone.
                w.Write(building.HasZone);
                if (building.HasZone)
                {
                    IReadOnlyList<GridPos> tiles = building.ZoneTiles;
                    WriteInt(w, tiles.Count);
                    for (int j = 0; j < tiles.Count; j++) WritePos(w, tiles[j]);
                }

                // Residents and workers are written as mimo ids. ReadBuildings keeps them in
                // links, and ReadBody resolves them after all evtador are read.
                WriteMimoIds(w, building.Residents);
                WriteMimoIds(w, building.Workers);
            }
            // -1 when the village has no centre.
            WriteInt(w, village.Center?.Id ?? -1);
            // The storage list is written as building ids. On load, each id must name a building
            // whose Storage is set.
            List<Storage> stores = village.StorageList;
            WriteInt(w, stores.Count);
            for (int i = 0; i < stores.Count; i++) WriteInt(w, stores[i].Building.Id);
        }

        private static void WriteStorage(BinaryWriter w, Village village, Storage storage)
        {
            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            // Capacity and the two totals come first. Then only resources with a non-zero amount
            // or reservation are written, as (resource index, amount, reserved), after a first
            // pass counts them.
            w.Write(storage.Capacity);
            // The totals are stored as they are rather than recomputed when loading.
            w.Write(storage.Total);
            w.Write(storage.ReservedTotal);
            int stored = 0;
            for (int i = 0; i < resources.Count; i++) if (storage.Get(resources[i]) != 0 || storage.Reserved(resources[i]) != 0) stored++;
            WriteInt(w, stored);
            for (int i = 0; i < resources.Count; i++)
            {
                float amount = storage.Get(resources[i]);
                float reserved = storage.Reserved(resources[i]);
                if (amount == 0 && reserved == 0) continue;
                WriteInt(w, i);
                w.Write(amount);
                w.Write(reserved);
            }
            // An untyped store writes 0 slots, and a typed one writes its definition's
            // MaxTypeSlots. Each slot gets its type index or -1, then, per slot, a draining flag
            // and the next type index, which is -1 unless draining.
            int slots = storage.IsTyped ? storage.Building.Def.MaxTypeSlots : 0;
            WriteInt(w, slots);
            for (int i = 0; i < slots; i++) WriteInt(w, storage.TypeAt(i)?.Index ?? -1);
            // Slots being drained, with the type that replaces them.
            for (int i = 0; i < slots; i++)
            {
                w.Write(storage.IsDraining(i));
                WriteInt(w, storage.IsDraining(i) ? storage.NextTypeAt(i)?.Index ?? -1 : -1);
            }
        }

        private static void WriteEvtador(BinaryWriter w, Village village)
        {
            // ReadEvtador mirrors this field order one to one and skips the fields older formats
            // lack. Links to buildings, households, nodes and resources are written as ids or
            // indexes, with -1 for none.
            List<Mimo> evtador = village.MimoList;
            WriteInt(w, evtador.Count);
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                WriteInt(w, mimo.Id);
                w.Write(mimo.Name);
                // Unused byte, kept in the format.
                w.Write((byte)0);
                // The stage is written before the age, but ReadEvtador passes the age to the
                // constructor after reading the stage. Both must stay in this order.
                w.Write((byte)mimo.Stage);
                WriteInt(w, mimo.AgeDays);
                w.Write(mimo.Satiety);
                w.Write(mimo.Energy);
                w.Write(mimo.Happiness);
                w.Write((byte)mimo.Activity);
                WriteInt(w, mimo.FoodGroupsToday);
                WriteInt(w, mimo.FoodGroupsYesterday);
                WriteInt(w, mimo.UnhappyDays);
                w.Write(mimo.Boredom);
                w.Write((byte)mimo.Art);
                w.Write(mimo.ArtEnjoyment);
                w.Write(mimo.HasArtSpot);
                WritePos(w, mimo.ArtSpot);
                w.Write(mimo.Chill);
                WriteInt(w, mimo.BoredDays);
                WriteInt(w, mimo.HungryDays);
                WriteInt(w, mimo.ThirstyDays);
                WriteInt(w, mimo.StarvingMinutes);
                WriteInt(w, mimo.LowEnergyDays);
                w.Write(mimo.LowestEnergyToday);
                WriteInt(w, mimo.LentFrom?.Id ?? -1);
                w.Write(mimo.IsTired);
                WriteInt(w, mimo.Home?.Id ?? -1);
                WriteInt(w, mimo.Workplace?.Id ?? -1);
                WriteInt(w, (int)mimo.Traits);
                WriteInt(w, mimo.FriendCount);
                WriteInt(w, mimo.ParentHousehold?.Id ?? -1);
                WriteInt(w, mimo.SocialSlot);
                WriteInt(w, mimo.DanceSlot);
                w.Write(mimo.DanceAngle);
                w.Write(mimo.IsDancing);
                WritePos(w, mimo.DanceTile);
                w.Write(mimo.HeartProgress);
                WriteInt(w, mimo.GatherPlace?.Id ?? -1);
                WriteInt(w, mimo.CarriedResource?.Index ?? -1);
                w.Write(mimo.CarriedAmount);
                WriteInt(w, mimo.TargetNode?.Id ?? -1);
                WriteInt(w, mimo.DepositPlace?.Id ?? -1);
                WriteInt(w, mimo.PickupPlace?.Id ?? -1);
                WriteInt(w, mimo.ConstructionSite?.Id ?? -1);
                WriteInt(w, mimo.MealPlace?.Id ?? -1);
                w.Write((byte)mimo.WorkStep);
                WritePos(w, mimo.WorkTarget);
                WriteInt(w, mimo.StepTicks);
                w.Write(mimo.HarvestProgress);
                WriteInt(w, mimo.MealTicksLeft);
                WriteInt(w, mimo.TaskResource?.Index ?? -1);
                w.Write(mimo.TaskAmount);

                // Position, next tile, step progress and destination come before the path because
                // the path offsets start from NextTile.
                WritePos(w, mimo.Tile);
                WritePos(w, mimo.NextTile);
                w.Write(mimo.StepProgress);
                WritePos(w, mimo.Destination);
                w.Write(mimo.IsDestinationUnreachable);

                // Only the remaining path is kept, each step relative to the previous one.
                int remainingSteps = mimo.Path.Count - mimo.PathIndex;
                WriteInt(w, remainingSteps);
                GridPos previous = mimo.NextTile;
                for (int j = mimo.PathIndex; j < mimo.Path.Count; j++)
                {
                    GridPos step = mimo.Path[j];
                    WriteInt(w, step.X - previous.X);
                    WriteInt(w, step.Y - previous.Y);
                    previous = step;
                }
                WriteInt(w, mimo.PathMapVersion);

                w.Write(mimo.IsWandering);
                WriteInt(w, mimo.WanderPauseTicks);

                // Campfire data comes last, and ReadEvtador reads it from format 21.
                WriteInt(w, mimo.Campfire?.Id ?? -1);
                WriteInt(w, mimo.CampfireSeat);
                WritePos(w, mimo.CampfireSpot);
                w.Write(mimo.CampfireEnjoyment);
                w.Write(mimo.CampfireWasLit);
            }
        }

        private static void WriteHouseholds(BinaryWriter w, Village village)
        {
            // Each household is written as its id, hearts sent and member ids. ReadHouseholds
            // accepts only 2 to 4 members.
            List<Household> households = village.HouseholdList;
            WriteInt(w, households.Count);
            for (int i = 0; i < households.Count; i++)
            {
                WriteInt(w, households[i].Id);
                WriteInt(w, households[i].HeartsSent);
                WriteMimoIds(w, households[i].Members);
            }
        }

        private static void WriteRelationships(BinaryWriter w, Village village)
        {
            // Writes the slot layout (capacity, used count, free list), then only the non-empty
            // pairs in the upper triangle a <= b of the used slots, diagonal included. A first
            // pass counts those pairs so the reader knows how many follow.
            Relationships relationships = village.Relationships;
            int used = relationships.UsedSlots;
            WriteInt(w, relationships.Capacity);
            WriteInt(w, used);
            List<int> freeSlots = relationships.FreeSlots;
            WriteInt(w, freeSlots.Count);
            for (int i = 0; i < freeSlots.Count; i++) WriteInt(w, freeSlots[i]);

            int pairs = 0;
            for (int a = 0; a < used; a++)
                for (int b = a; b < used; b++)
                    if (!IsEmptyPair(relationships, a, b)) pairs++;
            WriteInt(w, pairs);
            for (int a = 0; a < used; a++)
            {
                for (int b = a; b < used; b++)
                {
                    if (IsEmptyPair(relationships, a, b)) continue;
                    WriteInt(w, a);
                    WriteInt(w, b);
                    w.Write(relationships.AffinityAt(a, b));
                    // Flags byte: bit 0 is friends and bit 1 is family, so both together give 3.
                    w.Write((byte)((relationships.FriendsAt(a, b) ? 1 : 0) | (relationships.FamilyAt(a, b) ? 2 : 0)));
                }
            }
        }

        /// <summary>
        /// A pair is empty when its affinity is exactly 0 and neither flag is set; empty pairs are
        /// not written.
        /// </summary>
        private static bool IsEmptyPair(Relationships relationships, int a, int b) =>
            relationships.AffinityAt(a, b) == 0 && !relationships.FriendsAt(a, b) && !relationships.FamilyAt(a, b);

        private static void WriteMemoriesAndFestival(BinaryWriter w, Village village)
        {
            // Groups several small states into one section: memories, names in use, festival,
            // mourning, tutorial, village level and offerings, tutorial timers, knowledge and
            // research, then population history. ReadMemoriesAndFestival reads them in this order,
            // each group gated by the format that introduced it.
            List<string> memories = village.MemoryList;
            WriteInt(w, memories.Count);
            for (int i = 0; i < memories.Count; i++) w.Write(memories[i]);

            // The names are sorted so that the output is deterministic.
            var names = new List<string>(village.NamesInUse);
            names.Sort(string.CompareOrdinal);
            WriteInt(w, names.Count);
            for (int i = 0; i < names.Count; i++) w.Write(names[i]);

            Festival festival = village.Festival;
            w.Write(festival.IsActive);
            WriteInt(w, festival.Number);
            w.Write(festival.StartTick);
            WriteInt(w, festival.DancerCount);
            w.Write(festival.RondeRadius);
            w.Write(festival.RotationDegrees);
            WriteInt(w, festival.HeartsSent);
            WriteInt(w, festival.LastBirths);
            WriteInt(w, festival.LastElders);

            Mourning mourning = village.Mourning;
            w.Write(mourning.IsActive);
            w.Write(mourning.StartTick);
            w.Write(mourning.EndTick);
            w.Write(mourning.Name ?? string.Empty);
            WriteInt(w, mourning.Count);
            w.Write(mourning.RingRadius);

            Tutorial tutorial = village.Tutorial;
            w.Write(tutorial.IsActive);
            WriteInt(w, tutorial.DoneMask);

            // The level is written as major and minor parts; from format 24 the reader requires
            // the minor part to be 0.
            WriteInt(w, village.Level.Major);
            WriteInt(w, village.Level.Minor);
            IReadOnlyList<Offering> offerings = village.PendingOfferings;
            WriteInt(w, offerings.Count);
            for (int i = 0; i < offerings.Count; i++)
            {
                w.Write(offerings[i].Id);
                WriteInt(w, offerings[i].Level.Major);
                WriteInt(w, offerings[i].Level.Minor);
                w.Write(offerings[i].Tick);
                WriteInt(w, offerings[i].Resources.Count);
                for (int j = 0; j < offerings[i].Resources.Count; j++)
                {
                    w.Write(offerings[i].Resources[j].ResourceId);
                    w.Write(offerings[i].Resources[j].Amount);
                }
                w.Write(offerings[i].ResearchId ?? string.Empty);
            }

            w.Write(tutorial.ShortageSinceTick);
            w.Write(tutorial.LastHelpTick);

            // Knowledge and research.
            w.Write(village.Knowledge);
            w.Write(village.KnowledgeToday);
            w.Write(village.KnowledgeYesterday);
            IReadOnlyList<ResearchDef> researches = village.Definitions.Researches;
            // ResearchedCount is written as the number of ids that follow, so it must equal the
            // number of researches the loop below finds researched.
            WriteInt(w, village.ResearchedCount);
            for (int i = 0; i < researches.Count; i++) if (village.IsResearched(researches[i])) w.Write(researches[i].Id);
            // An empty string stands for no current research.
            w.Write(village.CurrentResearch?.Id ?? string.Empty);
            w.Write(village.ResearchTicksDone);
            w.Write(village.ResearchDuration);

            // Population history.
            IReadOnlyList<int> history = village.PopulationHistory;
            WriteInt(w, village.PopulationHistoryStartDay);
            WriteInt(w, history.Count);
            for (int i = 0; i < history.Count; i++) WriteInt(w, history[i]);
        }

        private static void WriteMimoIds(BinaryWriter w, IReadOnlyList<Mimo> evtador)
        {
            // A count followed by each mimo id, read back by ReadIds.
            WriteInt(w, evtador.Count);
            for (int i = 0; i < evtador.Count; i++) WriteInt(w, evtador[i].Id);
        }

        private static void WriteRandom(BinaryWriter w, DeterministicRandom random)
        {
            // State then increment, the order ReadRandom passes them to
            // DeterministicRandom.FromState.
            w.Write(random.State);
            w.Write(random.Increment);
        }

        private static void WritePos(BinaryWriter w, GridPos p)
        {
            // Two zigzag integers, X then Y, so negative coordinates can be stored. Readers that
            // need an on-map tile check it through ReadPosOnMap.
            WriteInt(w, p.X);
            WriteInt(w, p.Y);
        }

        private static void WriteInt(BinaryWriter w, int value)
        {
            // 7-bit encoding with zigzag: small and negative numbers take few bytes.
            uint u = (uint)((value << 1) ^ (value >> 31));
            // -1 zigzags to 1 and takes one byte, and 1 becomes 2. 64 becomes 128 and is written
            // as 0x80 then 0x01. Each byte carries seven bits, low bits first, with the high bit
            // set on every byte but the last, so an int needs at most five bytes.
            while (u >= 0x80)
            {
                w.Write((byte)(u | 0x80));
                u >>= 7;
            }
            w.Write((byte)u);
        }

        /// <summary>FNV-1a: quick to compute, enough to detect a body that has been cut off or altered.</summary>
        private static ulong Checksum(byte[] data)
        {
            // Each byte is XORed into the hash, which is then multiplied by an odd constant. Both
            // steps can be undone, so changing any single byte always changes the result. The same
            // function runs over the body on save and on load.
            ulong hash = 0xcbf29ce484222325UL;
            for (int i = 0; i < data.Length; i++)
            {
                hash ^= data[i];
                hash *= 0x100000001b3UL;
            }
            return hash;
        }

        // ------------------------------------------------------------------ read

        private static Village ReadBody(SaveReader r, SaveSummary summary, Data.GameDefinitions definitions, SimulationSettings settings)
        {
            // Reads the body in WriteBody's order and creates the village once the map, clock and
            // random generators are known. Links that point forward, from buildings and nodes to
            // evtador, are gathered in PendingLinks. They are resolved after all evtador have been
            // read.
            int version = summary.FormatVersion;
            SavedDefinitions saved = ReadDefinitions(r, definitions);
            PendingLinks links = new PendingLinks();
            // Rules exist from format 18.
            SettingsOverrides rules = version >= 18 ? ReadRules(r) : new SettingsOverrides();
            // Non-empty rules are applied to the result of settings.Clone() rather than to the
            // instance the caller passed.
            if (!rules.IsEmpty)
            {
                settings = settings.Clone();
                rules.ApplyTo(settings, null);
            }

            // The map and its nodes come before the village exists. Node reservations are kept in
            // links until the evtador have been read.
            WorldMap map = ReadMap(r, version, saved, links, out int seed, out BiomeType biome);
            // This tick is compared with the header's tick once everything has been read.
            long tick = r.ReadInt64();
            if (tick < 0) throw new SaveFormatException("Sauvegarde abîmée : horloge négative.");

            DeterministicRandom random = ReadRandom(r);
            DeterministicRandom movementRandom = ReadRandom(r);
            DeterministicRandom socialRandom = ReadRandom(r);

            var village = new Village(definitions, settings, map, seed, biome, random, movementRandom, socialRandom, tick)
            {
                Name = summary.VillageName,
                Rules = rules,
            };
            village.NextMimoId = r.ReadInt();
            village.NextHouseholdId = r.ReadInt();
            village.LastFoodShortageDay = r.ReadInt();
            village.MapVersion = r.ReadInt();
            village.AssignmentsDirty = r.ReadBoolean();
            // Before format 22 the auto-assign flag is not in the save and keeps the value the
            // Village constructor gave it.
            if (version >= 22) village.AutoAssignNewEvtador = r.ReadBoolean();

            // Job priorities of older formats are read and discarded.
            if (version < 4) SkipJobPriorities(r, saved);
            // Buildings come before evtador, because evtador refer to buildings by id while they are
            // read. The links back, residents and workers, wait until all evtador exist.
            ReadBuildings(r, version, village, saved, links);
            Dictionary<int, Mimo> evtadorById = ReadEvtador(r, version, village, saved, links);
            ReadHouseholds(r, village, evtadorById, links);
            ReadRelationships(r, village, links);
            ReadMemoriesAndFestival(r, version, village);
            // Each section from here is read only from the format that added it, in the order
            // WriteBody wrote them. A save whose format is too old for the season reports gets a
            // freshly started report instead.
            if (version >= 10) ReadProduction(r, version, village, saved);
            if (version >= 29) ReadGifts(r, village, version);
            if (version >= 31) ReadGoods(r, village);
            if (version >= 40) ReadWorkChoices(r, village, saved);
            if (version >= 43) ReadClothes(r, village);
            if (version >= 44) ReadWinterReserve(r, version, village, saved);
            if (version >= 45) ReadPausedProduction(r, village, saved);
            if (version >= 46) ReadSeasonReports(r, village, saved);
            else village.StartSeasonReport();

            if (version >= 57) ReadTools(r, village);

            if (version >= 59) ReadSchoolDays(r, village);

            if (version >= 60) ReadTrades(r, village, saved, version);

            // Residents, workers and reservations: now that they all exist, resolve their identifiers.
            List<Building> buildings = village.BuildingList;
            // links.Residents and links.Workers hold one entry per building in read order and are
            // matched here by position in BuildingList. An unknown mimo id fails through FindMimo.
            for (int i = 0; i < buildings.Count; i++)
            {
                for (int j = 0; j < links.Residents[i].Length; j++)
                    buildings[i].AddResident(FindMimo(evtadorById, links.Residents[i][j]));
                for (int j = 0; j < links.Workers[i].Length; j++)
                    buildings[i].AddWorker(FindMimo(evtadorById, links.Workers[i][j]));
            }

            IReadOnlyList<ResourceNode> nodes = map.Nodes;
            // -1 means the node was not reserved.
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].ReservedBy = links.NodeReservedBy[i] == -1 ? null : FindMimo(evtadorById, links.NodeReservedBy[i]);

            // The header summary must match the village that was read.
            if (village.Clock.Tick != summary.Tick || village.Population != summary.Population)
                throw new SaveFormatException("Sauvegarde abîmée : le résumé ne correspond pas au village.");

            // Farm plots are linked to their farm.
            for (int i = 0; i < links.PlotFarms.Count; i++)
            {
                // The plot must have a farm-plot definition, and its farm id must name a building
                // whose definition has a farm. FindBuilding fails on an unknown id.
                PlotFarm plot = links.PlotFarms[i];
                Building farm = FindBuilding(village, plot.FarmId);
                if (!plot.Plot.Def.IsFarmPlot || farm.Def.Farm == null)
                    throw new SaveFormatException($"Sauvegarde abîmée : case de ferme impossible (bâtiment {plot.Plot.Id}).");
                plot.Plot.Farm = farm;
            }
            // Runs after the plot links are set, because it removes old field and pen buildings.
            if (version < 22) MigrateLegacyFarmPlots(village);

            // Runs after evtador are linked because refunds release builders working on the
            // cancelled upgrades.
            if (links.LegacyDepots.Count > 0 || links.LegacyRefunds.Count > 0) MigrateDepots(village, links);

            // FestivalSystem.Layout and MourningSystem.Layout are called on the restored village;
            // no layout data is read from the save.
            FestivalSystem.Layout(village);
            MourningSystem.Layout(village);

            // 1023 sets the low ten bits, the largest tutorial mask ReadMemoriesAndFestival
            // accepts.
            if (version < 20 && !village.Tutorial.IsActive) village.Tutorial.DoneMask = 1023;

            return village;
        }

        /// <summary>Old depots become typed storages: each keeps what fits its types, and the rest, with what was
        /// delivered to refunded upgrades, goes into a starter crate or back to the stores.</summary>
        private static void MigrateDepots(Village village, PendingLinks links)
        {
            // bucket collects, per resource index, everything to hand back. It is filled by
            // trimming the converted depots and by the refunded upgrades, then emptied into one
            // starter crate or into the stores.
            GameDefinitions definitions = village.Definitions;
            IReadOnlyList<ResourceDef> resources = definitions.Resources;
            float[] bucket = new float[resources.Count];

            for (int i = 0; i < links.LegacyDepots.Count; i++)
            {
                Building depot = links.LegacyDepots[i].Building;
                Storage storage = depot.Storage ?? depot.PendingStorage;
                if (storage != null)
                {
                    // The level is applied first. Slot 0 then takes the depot's old type, and each
                    // further slot takes the accepted resource the depot holds most of that has no
                    // slot yet, or null. For example, a wood depot holding 40 planks and 10 stone,
                    // both accepted, with three slots gets wood, planks, stone.
                    storage.ApplyLevel(depot.Level);
                    storage.SetType(0, definitions.Resource(links.LegacyDepots[i].Type));
                    for (int s = 1; s < storage.TypeSlotCount; s++)
                    {
                        ResourceDef best = null;
                        for (int r = 0; r < resources.Count; r++)
                            if (depot.Def.Accepts(resources[r]) && !storage.HasType(resources[r]) && storage.Get(resources[r]) > 0
                                && (best == null || storage.Get(resources[r]) > storage.Get(best))) best = resources[r];
                        storage.SetType(s, best);
                    }
                    for (int r = 0; r < resources.Count; r++)
                    {
                        ResourceDef resource = resources[r];
                        // A typed resource keeps up to CapacityPerType, and an untyped one keeps
                        // nothing. The rest, limited to what Available reports, is taken out. For
                        // example, 120 held with 100 per type and 110 available gives an excess of
                        // min(20, 110) = 20.
                        float keep = storage.HasType(resource) ? storage.CapacityPerType : 0f;
                        float excess = Math.Min(storage.Get(resource) - keep, storage.Available(resource));
                        if (excess > 0) bucket[r] += storage.Take(resource, excess);
                    }
                }
            }
            for (int i = 0; i < links.LegacyRefunds.Count; i++)
            {
                LegacyRefund refund = links.LegacyRefunds[i];
                ResourceAmount[] cost = refund.Building.Def.Cost;
                // Everything delivered to the cancelled upgrade goes into the bucket, mapped from
                // cost position to resource index.
                for (int j = 0; j < cost.Length; j++) bucket[definitions.Resource(cost[j].ResourceId).Index] += refund.Delivered[j];
                // Builders working on the refunded upgrade are released.
                List<Mimo> all = village.MimoList;
                for (int j = 0; j < all.Count; j++)
                    if (all[j].ConstructionSite == refund.Building) Village.ReleaseBuilderTask(all[j]);
            }

            var deposit = new List<ResourceAmount>();
            for (int r = 0; r < resources.Count; r++) if (bucket[r] > 0) deposit.Add(new ResourceAmount(resources[r].Id, bucket[r]));
            // With nothing to return, or without a centre, the bucket is dropped. Otherwise a
            // starter crate is tried first, and when PlaceStarterCrate returns null the stores at
            // the centre's entry tile take each amount.
            if (deposit.Count == 0 || village.Center == null) return;
            if (village.PlaceStarterCrate(deposit, 0, null) != null) return;
            for (int i = 0; i < deposit.Count; i++) village.StoreReturned(definitions.Resource(deposit[i].ResourceId), deposit[i].Amount, village.Center.EntryTile);
        }

        /// <summary>Removes the old fields and pens. What was delivered to them, their cost, a ripe crop and their
        /// stock go into a starter crate or back to the stores.</summary>
        private static void MigrateLegacyFarmPlots(Village village)
        {
            GameDefinitions definitions = village.Definitions;
            IReadOnlyList<ResourceDef> resources = definitions.Resources;
            float[] bucket = new float[resources.Count];
            List<Building> buildings = village.BuildingList;
            int removed = 0;
            // Walks the list from the end so that removing the building at the current position
            // leaves the positions still to visit unchanged.
            for (int i = buildings.Count - 1; i >= 0; i--)
            {
                Building building = buildings[i];
                BuildingDef def = building.Def;
                // Any building whose definition has a crop or a herd is handled as an old field or
                // pen.
                if (def.Crop == null && def.Herd == null) continue;
                ResourceAmount[] refundCost = def.Crop != null ? LegacyFieldCost : LegacyPenCost;
                if (building.IsUnderConstruction)
                    // What has already been delivered is given back.
                    for (int j = 0; j < def.Cost.Length; j++) bucket[definitions.Resource(def.Cost[j].ResourceId).Index] += building.Delivered(j);
                else
                    // A finished building gives back its legacy cost.
                    for (int j = 0; j < refundCost.Length; j++)
                    {
                        ResourceDef resource;
                        if (definitions.TryGetResource(refundCost[j].ResourceId, out resource)) bucket[resource.Index] += refundCost[j].Amount;
                    }
                // A ripe crop's stock is returned as the crop's resource; a crop in any other
                // phase is lost.
                if (def.Crop != null && building.CropPhase == CropPhase.Ripe) bucket[def.Crop.Crop.Index] += building.CropStock;
                Storage storage = building.Storage ?? building.PendingStorage;
                for (int r = 0; storage != null && r < resources.Count; r++) bucket[r] += storage.Take(resources[r], storage.Get(resources[r]));
                village.RemoveLegacyBuilding(building);
                removed++;
            }
            // The number removed is recorded on the village even when it is zero.
            village.LegacyFarmPlotsRemoved = removed;
            if (removed == 0) return;

            var deposit = new List<ResourceAmount>();
            for (int r = 0; r < resources.Count; r++) if (bucket[r] > 0) deposit.Add(new ResourceAmount(resources[r].Id, bucket[r]));
            if (deposit.Count == 0 || village.Center == null) return;
            if (village.PlaceStarterCrate(deposit, 0, null) != null) return;
            for (int i = 0; i < deposit.Count; i++) village.StoreReturned(definitions.Resource(deposit[i].ResourceId), deposit[i].Amount, village.Center.EntryTile);
        }

        private static SettingsOverrides ReadRules(SaveReader r)
        {
            // A negative version, or more than SettingsOverrides.MaxCount entries, is refused
            // before any key is read.
            var rules = new SettingsOverrides { Version = r.ReadInt() };
            int count = r.ReadCount();
            if (rules.Version < 0 || count > SettingsOverrides.MaxCount) throw new SaveFormatException("Sauvegarde abîmée : règles du village impossibles.");
            string previous = null;
            for (int i = 0; i < count; i++)
            {
                string key = r.ReadString(), value = r.ReadString();
                // Keys must be non-empty and strictly increasing in ordinal order: "a" then "b"
                // passes, while "b" then "a", or a repeated key, fails. Keys and values longer
                // than MaxTextLength are refused.
                if (key.Length == 0 || key.Length > SettingsOverrides.MaxTextLength || value.Length > SettingsOverrides.MaxTextLength || (previous != null && string.CompareOrdinal(previous, key) >= 0))
                    throw new SaveFormatException("Sauvegarde abîmée : règles du village impossibles.");
                rules.Set(key, value);
                previous = key;
            }
            return rules;
        }

        private static SavedDefinitions ReadDefinitions(SaveReader r, Data.GameDefinitions definitions)
        {
            // Builds three pairs of arrays: the ids as saved, and the current definitions they
            // resolve to. An entry is null when the current game has no definition with that id.
            // Each reader then decides whether a null entry is skipped or fatal.
            var saved = new SavedDefinitions();

            int count = r.ReadCount();
            saved.ResourceIds = new string[count];
            saved.Resources = new ResourceDef[count];
            for (int i = 0; i < count; i++)
            {
                saved.ResourceIds[i] = r.ReadString();
                definitions.TryGetResource(saved.ResourceIds[i], out saved.Resources[i]);
            }

            count = r.ReadCount();
            saved.NodeIds = new string[count];
            saved.Nodes = new NodeDef[count];
            var nodesById = new Dictionary<string, NodeDef>();
            // Nodes are looked up through a dictionary built from definitions.Nodes, where a
            // repeated id keeps the later node.
            for (int i = 0; i < definitions.Nodes.Count; i++) nodesById[definitions.Nodes[i].Id] = definitions.Nodes[i];
            for (int i = 0; i < count; i++)
            {
                saved.NodeIds[i] = r.ReadString();
                nodesById.TryGetValue(saved.NodeIds[i], out saved.Nodes[i]);
            }

            count = r.ReadCount();
            saved.BuildingIds = new string[count];
            saved.Buildings = new BuildingDef[count];
            for (int i = 0; i < count; i++)
            {
                saved.BuildingIds[i] = r.ReadString();
                string renamed;
                // A building id is first looked up as it stands. Only if that fails is it renamed
                // through RenamedBuildings, so a definition still present under the old id wins.
                if (!definitions.TryGetBuilding(saved.BuildingIds[i], out saved.Buildings[i])
                    && RenamedBuildings.TryGetValue(saved.BuildingIds[i], out renamed))
                    definitions.TryGetBuilding(renamed, out saved.Buildings[i]);
            }
            return saved;
        }

        /// <summary>
        /// Reads the section written by WriteMap. Nodes are appended in file order, so their
        /// indexes line up with links.NodeReservedBy and with the evtador' target nodes.
        /// </summary>
        private static WorldMap ReadMap(SaveReader r, int version, SavedDefinitions saved, PendingLinks links, out int seed, out BiomeType biome)
        {
            // Reads WriteMap's section in the same order: seed, biome, size, terrain runs, paths,
            // nodes, sites, then cleared tiles.
            seed = r.ReadInt();
            biome = (BiomeType)r.ReadInt();
            int width = r.ReadInt();
            int height = r.ReadInt();
            // Both sides must be 1..MaxMapSide before the map is allocated.
            if (width <= 0 || height <= 0 || width > MaxMapSide || height > MaxMapSide)
                throw new SaveFormatException($"Sauvegarde abîmée : taille de carte impossible ({width} × {height}).");

            var map = new WorldMap(width, height);
            int tileCount = width * height;

            int tile = 0;
            while (tile < tileCount)
            {
                byte terrainValue = r.ReadByte();
                int run = r.ReadInt();
                // Terrain values above 4 are refused, and so are empty runs and runs past the last
                // tile. The loop ends only when the runs have covered every tile.
                if (terrainValue > 4 || run <= 0 || run > tileCount - tile)
                    throw new SaveFormatException("Sauvegarde abîmée : terrain illisible.");
                for (int i = 0; i < run; i++) map.SetTerrain(map.PosOf(tile + i), (Terrain)terrainValue);
                tile += run;
            }

            int paths = r.ReadCount();
            tile = 0;
            for (int i = 0; i < paths; i++)
            {
                // Gaps accumulate from 0, and a total outside the map fails. Before format 23
                // every path is dirt and no kind byte is stored.
                tile += r.ReadInt();
                if (tile < 0 || tile >= tileCount)
                    throw new SaveFormatException("Sauvegarde abîmée : sentier hors de la carte.");
                PathKind kind = PathKind.Dirt;
                if (version >= 23)
                {
                    kind = (PathKind)r.ReadByte();
                    if (kind != PathKind.Dirt && kind != PathKind.Stone)
                        throw new SaveFormatException($"Sauvegarde abîmée : chemin de type inconnu ({(byte)kind}).");
                }
                map.SetPath(map.PosOf(tile), kind);
            }

            int nodes = r.ReadCount();
            links.NodeReservedBy = new int[nodes];
            for (int i = 0; i < nodes; i++)
            {
                NodeDef def = saved.Node(r.ReadInt());
                GridPos pos = ReadPosOnMap(r, map);
                // Amounts are whole-or-exact from format 27 and plain floats before.
                float amount = version >= 27 ? ReadWholeOrExact(r) : r.ReadSingle();
                int reservedBy = r.ReadInt();
                int unreachableMapVersion = r.ReadInt();
                // Before format 19, capacity is the larger of the definition's capacity and the
                // amount, size is 1 and idle days are 0.
                float capacity = Math.Max(def.Capacity, amount);
                float size = 1f;
                int idleDays = 0;
                bool felled = false;
                if (version >= 19)
                {
                    int whole = r.ReadInt();
                    capacity = whole == -1 ? r.ReadSingle() : whole;
                    size = r.ReadByte() / 255f;
                    idleDays = r.ReadInt();
                    // -1 idle days marks a felled node, which must hold no amount and have no
                    // reservation. Its idle days become 0.
                    felled = idleDays == -1;
                    if (felled) idleDays = 0;
                    if (capacity < 0 || amount < 0 || amount > capacity || idleDays < 0
                        || (felled && (amount != 0 || reservedBy != -1)))
                        throw new SaveFormatException("Sauvegarde abîmée : nœud impossible.");
                }
                // Growth days left, with the killed flag in the lowest bit since format 26.
                int growthLeft = version >= 25 ? r.ReadInt() : 0;
                bool killed = false;
                // From format 26 the lowest bit is the killed flag; 11, for example, reads as
                // killed with 5 days left.
                if (version >= 26) { killed = (growthLeft & 1) == 1; growthLeft >>= 1; }
                if (growthLeft < 0 || felled && growthLeft != 0) throw new SaveFormatException("Sauvegarde abîmée : animal impossible.");
                ResourceNode node;
                // Felled nodes are appended as removed nodes and are not checked against their
                // tile. A live node is refused if its tile already holds a node.
                if (felled)
                    node = map.AppendRemovedNode(def, pos);
                else
                {
                    if (map.GetNode(pos) != null) throw new SaveFormatException("Sauvegarde abîmée : deux nœuds sur la même case.");
                    node = map.AppendNode(def, pos, amount);
                    node.Restore(amount, capacity, size);
                }
                links.NodeReservedBy[i] = reservedBy;
                node.UnreachableMapVersion = unreachableMapVersion;
                node.IdleDays = idleDays;
                node.GrowthDaysLeft = growthLeft;
                // A felled node is never marked killed.
                node.IsKilled = killed && !felled;
            }

            if (version >= 49)
            {
                int siteCount = r.ReadCount();
                for (int i = 0; i < siteCount; i++)
                {
                    var kind = (SiteKind)r.ReadByte();
                    GridPos origin = ReadPosOnMap(r, map);
                    int size = r.ReadInt();
                    // Only kind 0 and SiteKind.Ore are accepted, and the square must fit inside
                    // the map from its origin.
                    if (((byte)kind != 0 && kind != SiteKind.Ore) || size <= 0 || origin.X + size > width || origin.Y + size > height)
                        throw new SaveFormatException("Sauvegarde abîmée : emplacement réservé impossible.");
                    map.AddSite(new ReservedSite(kind, origin, size));
                }
            }

            if (version >= CurrentVersion)
            {
                int clearedCount = r.ReadCount();
                tile = 0;
                for (int i = 0; i < clearedCount; i++)
                {
                    tile += r.ReadInt();
                    if (tile < 0 || tile >= tileCount)
                        throw new SaveFormatException("Sauvegarde abîmée : case rasée hors de la carte.");
                    map.SetCleared(map.PosOf(tile), true);
                }
            }
            return map;
        }

        /// <summary>Job priorities saved by older formats: they are checked and discarded.</summary>
        private static void SkipJobPriorities(SaveReader r, SavedDefinitions saved)
        {
            // Consumes a flag, a float and one value per saved building. Each value must be 0..3,
            // and the count must equal the building table's length.
            r.ReadBoolean();
            r.ReadSingle();
            int count = r.ReadCount();
            if (count != saved.Buildings.Length) throw new SaveFormatException("Sauvegarde abîmée : priorités des métiers incohérentes.");
            for (int i = 0; i < count; i++)
            {
                int value = r.ReadInt();
                if (value < 0 || value > 3) throw new SaveFormatException($"Sauvegarde abîmée : priorité de métier impossible ({value}).");
            }
        }

        /// <summary>
        /// Reads every building, records the links that wait for evtador, converts legacy depots, and
        /// stamps each footprint onto the map.
        /// </summary>
        private static void ReadBuildings(SaveReader r, int version, Village village, SavedDefinitions saved, PendingLinks links)
        {
            WorldMap map = village.Map;
            // Building identifiers are stored since format 3; before that they were the list indexes.
            int savedNextId = version >= 3 ? r.ReadInt() : -1;
            int count = r.ReadCount();
            links.Residents = new int[count][];
            links.Workers = new int[count][];
            int constructionSites = 0;

            for (int i = 0; i < count; i++)
            {
                // From format 3 each id must be below the saved next id. Before that, the list
                // position is the id.
                int id = version >= 3 ? r.ReadInt() : i;
                if (id < 0 || version >= 3 && id >= savedNextId)
                    throw new SaveFormatException($"Sauvegarde abîmée : identifiant de bâtiment impossible ({id}).");
                int typeIndex = r.ReadInt();
                BuildingDef def = saved.Building(typeIndex);
                // An old depot converted to a typed storage.
                string legacyDepotType;
                LegacyDepotTypes.TryGetValue(saved.BuildingIds[typeIndex], out legacyDepotType);
                // converted is true when the saved id is an old depot whose current definition is
                // a typed storage.
                bool converted = legacyDepotType != null && def.IsTypedStorage;
                GridPos pos = ReadPos(r);
                GridPos entry = ReadPosOnMap(r, map);

                int width = def.Width, height = def.Height;
                if (version >= 15)
                {
                    width = r.ReadInt();
                    height = r.ReadInt();
                    if (width < 1 || height < 1 || width > MaxMapSide || height > MaxMapSide)
                        throw new SaveFormatException($"Sauvegarde abîmée : emprise impossible pour le bâtiment {id} ({width}×{height}).");
                }
                else if (def.IsDepot)
                {
                    // Old depots were 2×2.
                    width = height = 2;
                }
                // Both the origin and the far corner must lie on the map.
                if (!map.InBounds(pos) || !map.InBounds(pos.Offset(width - 1, height - 1)))
                    throw new SaveFormatException($"Sauvegarde abîmée : le bâtiment {id} dépasse de la carte.");

                bool underConstruction = r.ReadBoolean();
                if (underConstruction) constructionSites++;
                // A building under construction reads its construction delivery share here, for
                // the constructor.
                Building restored = underConstruction
                    ? new Building(id, def, pos, r.ReadSingle(), modern: false)
                    : new Building(id, def, pos);
                restored.WorkFactor = village.ConstructionWorkFactor(def);
                restored.Width = width;
                restored.Height = height;
                restored.InputCapacity = def.Craft != null && def.Craft.Input != null ? village.Settings.CraftInputCapacity : 0f;
                // Upgrade in progress: target level, then its delivery share.
                int savedLevel = 0;
                float upgradeDeliveryShare = 0;
                if (version >= 15)
                {
                    savedLevel = r.ReadInt();
                    if (savedLevel != 0)
                    {
                        // An upgrade target must be 2 or more and not above MaxLevel, unless the
                        // building is a converted depot. An upgrade is never accepted on a
                        // building under construction.
                        if (savedLevel < 2 || savedLevel > def.MaxLevel && !converted || underConstruction)
                            throw new SaveFormatException($"Sauvegarde abîmée : amélioration impossible pour le bâtiment {id} (niveau {savedLevel}).");
                        upgradeDeliveryShare = r.ReadSingle();
                    }
                }
                float constructionWork = r.ReadSingle();
                bool waiting = r.ReadBoolean();
                int costCount = r.ReadCount();
                float[] delivered = new float[def.Cost.Length];
                float[] incoming = new float[def.Cost.Length];
                // Cost entries are matched by resource, not by position. An entry whose resource
                // is no longer in the current cost is read and dropped, while an index for a
                // resource the game no longer knows fails through saved.Resource.
                for (int j = 0; j < costCount; j++)
                {
                    ResourceDef resource = saved.Resource(r.ReadInt());
                    int costIndex = restored.CostIndex(resource);
                    float amount = r.ReadSingle();
                    float expected = r.ReadSingle();
                    if (costIndex >= 0)
                    {
                        delivered[costIndex] = amount;
                        incoming[costIndex] = expected;
                    }
                }
                // A converted depot with an upgrade hands its delivered amounts to links for a
                // refund. It is then restored with empty deliveries and no upgrade.
                if (converted && savedLevel != 0)
                {
                    // The upgrade of a converted depot is cancelled and what was delivered refunded.
                    links.LegacyRefunds.Add(new LegacyRefund { Building = restored, Delivered = delivered });
                    savedLevel = 0;
                    delivered = new float[def.Cost.Length];
                    incoming = new float[def.Cost.Length];
                }
                if (savedLevel != 0) restored.RestoreUpgrade(savedLevel, upgradeDeliveryShare, village.Settings.UpgradeMinCostPerCapacity);
                restored.RestoreConstruction(constructionWork, delivered, incoming, waiting);
                restored.EntryTile = entry;
                restored.IsLackingResources = r.ReadBoolean();
                // Fields missing from older formats keep the values the constructor set. Before
                // format 4, two integers sit where JobsClosed is now and are skipped.
                if (version >= 28) restored.IsFree = r.ReadBoolean();
                if (version >= 4) restored.JobsClosed = r.ReadBoolean();
                else { r.ReadInt(); r.ReadInt(); }
                if (version >= 8)
                {
                    restored.Level = r.ReadInt();
                    if (restored.Level < 1 || restored.Level > def.MaxLevel && !converted)
                        throw new SaveFormatException($"Sauvegarde abîmée : niveau de bâtiment impossible ({restored.Level}).");
                }
                if (version >= 47)
                {
                    restored.AgeLook = r.ReadInt();
                    restored.RenovationLeft = r.ReadSingle();
                    if (restored.AgeLook < 1 || !(restored.RenovationLeft >= 0))
                        throw new SaveFormatException("Sauvegarde abîmée : rénovation de bâtiment impossible.");
                }
                if (version >= 48) restored.IsModern = r.ReadBoolean();
                if (version < 15 && def.IsDepot) restored.Level = 2;
                if (converted)
                {
                    // The level of a converted depot follows its footprint.
                    int area = width * height;
                    // A 2×2 depot has area 4 and gets MaxLevel, while a 1×2 one gets min(2,
                    // MaxLevel).
                    restored.Level = area >= 3 ? def.MaxLevel : Math.Min(area, def.MaxLevel);
                    links.LegacyDepots.Add(new LegacyDepot { Building = restored, Type = legacyDepotType });
                }
                if (version >= 12)
                {
                    // -1 means no specialty. A known specialty is kept only when village.Produces
                    // says this building makes it.
                    int specialtyIndex = r.ReadInt();
                    if (specialtyIndex >= saved.Resources.Length)
                        throw new SaveFormatException("Sauvegarde abîmée : spécialité inconnue.");
                    ResourceDef specialty = specialtyIndex < 0 ? null : saved.Resources[specialtyIndex];
                    if (specialty != null && village.Produces(restored.Def, specialty)) restored.Specialty = specialty;
                }
                if (version >= 54)
                {
                    // Quantities go through ReadNonNegative, which refuses NaN, infinities and
                    // negatives.
                    restored.ProducedToday = ReadNonNegative(r, "production du jour");
                    int days = r.ReadInt();
                    if (days < 0 || days > Building.ProductionDaysKept) throw new SaveFormatException("Sauvegarde abîmée : jours de production mesurés.");
                    restored.MeasuredDays = days;
                    for (int day = 0; day < Building.ProductionDaysKept; day++)
                    {
                        float produced = ReadNonNegative(r, "production d'un jour");
                        int workers = r.ReadInt();
                        if (workers < 0) throw new SaveFormatException("Sauvegarde abîmée : travailleurs d'un jour de production.");
                        restored.RestoreProductionDay(day, produced, workers);
                    }
                }
                if (version >= 17) ReadProcessState(r, restored);
                if (version >= 21)
                {
                    restored.Fuel = ReadNonNegative(r, "bois du feu");
                    restored.FuelIncoming = ReadNonNegative(r, "bois en route vers le feu");
                    restored.IsLit = r.ReadBoolean();
                }
                if (version >= OldestSupportedVersion)
                {
                    restored.InputStock = ReadNonNegative(r, "stock d'entrée de l'atelier");
                    restored.InputIncoming = ReadNonNegative(r, "matière en route vers l'atelier");
                }
                if (version >= 39)
                {
                    restored.FuelStock = ReadNonNegative(r, "combustible de l'atelier");
                    restored.FuelStockIncoming = ReadNonNegative(r, "combustible en route vers l'atelier");
                }
                if (version >= 22)
                {
                    int farmKind = r.ReadInt();
                    // Farm kind is 0..2, and only a building whose definition has a farm may have
                    // a kind other than 0.
                    if (farmKind < 0 || farmKind > 2 || farmKind != 0 && def.Farm == null)
                        throw new SaveFormatException($"Sauvegarde abîmée : type de ferme impossible pour le bâtiment {id} ({farmKind}).");
                    restored.FarmKind = (FarmKind)farmKind;
                    int plotFarmId = r.ReadInt();
                    // The plot's farm id is resolved in ReadBody once all buildings exist; -1
                    // means no farm.
                    if (plotFarmId != -1) links.PlotFarms.Add(new PlotFarm { Plot = restored, FarmId = plotFarmId });
                }
                if (r.ReadBoolean())
                {
                    Storage loaded = ReadStorage(r, version, village, restored, saved);
                    // The store goes to PendingStorage while under construction, and to Storage
                    // otherwise.
                    if (underConstruction) restored.PendingStorage = loaded; else restored.Storage = loaded;
                }
                if (r.ReadBoolean())
                {
                    restored.CreateEmptyZone(map);
                    int tileCountInZone = r.ReadCount();
                    for (int j = 0; j < tileCountInZone; j++) restored.AddZoneTile(ReadPosOnMap(r, map));
                }

                // Ids are stored here and resolved once evtador exist, in the same order as
                // buildings.
                links.Residents[i] = ReadIds(r);
                links.Workers[i] = ReadIds(r);

                // An oversized footprint may be shrunk first, so building ids are stamped only on
                // the final footprint.
                if (IsLargerThanDefinition(def, width, height)) ShrinkToDefinition(restored, ref pos, ref width, ref height);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        map.SetBuildingId(pos.Offset(x, y), id, def.IsGround);

                // AddLoadedBuilding returns false for an id already present.
                if (!village.AddLoadedBuilding(restored))
                    throw new SaveFormatException($"Sauvegarde abîmée : deux bâtiments portent le numéro {id}.");
            }

            if (version >= 3) village.NextBuildingId = savedNextId;

            int centreId = r.ReadInt();
            // The centre is resolved by building id.
            village.Center = centreId == -1 ? null : FindBuilding(village, centreId);

            int storageListCount = r.ReadCount();
            // The list capacity is raised ahead of the adds, also counting the buildings read as
            // under construction.
            village.StorageList.Capacity = Math.Max(village.StorageList.Capacity, storageListCount + constructionSites);
            for (int i = 0; i < storageListCount; i++)
            {
                // Each id must name an existing building whose Storage is set; a pending store
                // does not count.
                Storage stock = FindBuilding(village, r.ReadInt()).Storage;
                if (stock == null) throw new SaveFormatException("Sauvegarde abîmée : stockage d'un bâtiment qui n'en a pas.");
                village.StorageList.Add(stock);
            }
        }

        // ------------------------------------------------------------------ upgrades

        /// <summary>
        /// True if a square building that does not grow when upgraded was saved with a footprint larger than its definition.
        /// </summary>
        private static bool IsLargerThanDefinition(BuildingDef def, int width, int height) =>
            def.Width == def.Height && (!def.GrowsWhenUpgraded || def.MaxLevel <= 1) && width >= def.Width && height >= def.Height
            && (width > def.Width || height > def.Height);

        /// <summary>
        /// Shrinks the footprint to the definition's size, at the first place inside the old footprint that touches the entry tile.
        /// </summary>
        private static void ShrinkToDefinition(Building building, ref GridPos origin, ref int width, ref int height)
        {
            // Returns at once if the footprint already matches, and fails if it is smaller than
            // the definition in either direction.
            BuildingDef def = building.Def;
            if (width == def.Width && height == def.Height) return;
            if (width < def.Width || height < def.Height)
                throw new SaveFormatException($"Sauvegarde abîmée : emprise impossible pour le bâtiment {building.Id} ({width}×{height}).");

            GridPos entry = building.EntryTile;
            GridPos placed = origin;
            // Candidates are tried row by row from the top, left to right within a row, and
            // setting top to height ends the outer loop at the first match. If none touches the
            // entry, the origin stays unchanged. For example, a 3×3 footprint at (10,10), a 2×2
            // definition and entry (12,13) try (10,10), (11,10) and (10,11), then settle on
            // (11,11). Its columns 11..12 include 12, and its row below is 13.
            for (int top = 0; top + def.Height <= height; top++)
                for (int left = 0; left + def.Width <= width; left++)
                {
                    GridPos next = origin.Offset(left, top);
                    if (Touches(next, def.Width, def.Height, entry)) { placed = next; top = height; break; }
                }

            origin = placed;
            width = def.Width;
            height = def.Height;
            building.Origin = origin;
            building.Width = width;
            building.Height = height;
            // A zone laid out for the old footprint is reset.
            if (building.HasZone) building.ResetZone();
        }

        /// <summary>True if one of the four sides of this rectangle reaches point <paramref name="p"/>.</summary>
        private static bool Touches(GridPos origin, int width, int height, GridPos p)
        {
            // Only edge-adjacent tiles count; a tile diagonal to a corner does not touch. For a
            // 2×2 at (0,0), the tiles (0,2) and (2,1) touch and (2,2) does not.
            bool sameColumn = p.X >= origin.X && p.X < origin.X + width;
            bool sameRow = p.Y >= origin.Y && p.Y < origin.Y + height;
            return sameColumn && (p.Y == origin.Y - 1 || p.Y == origin.Y + height)
                || sameRow && (p.X == origin.X - 1 || p.X == origin.X + width);
        }

        /// <summary>The field and pen state of a building.</summary>
        private static void ReadProcessState(SaveReader r, Building building)
        {
            // Matches the block WriteBuildings writes: phase, field work, growth days, crop stock,
            // animals, a discarded float, the output, and a discarded flag. Phase must be 0..3,
            // growth days non-negative, and animals 0..MaxAnimals.
            int phase = r.ReadInt();
            if (phase < 0 || phase > 3) throw new SaveFormatException($"Sauvegarde abîmée : phase de champ impossible ({phase}).");
            building.CropPhase = (CropPhase)phase;
            building.FieldWork = ReadNonNegative(r, "travail au champ");
            building.GrowthDays = r.ReadInt();
            building.CropStock = ReadNonNegative(r, "récolte");
            int animals = r.ReadInt();
            if (building.GrowthDays < 0 || animals < 0 || animals > MaxAnimals)
                throw new SaveFormatException($"Sauvegarde abîmée : champ ou enclos impossible pour le bâtiment {building.Id}.");
            building.Animals = animals;
            ReadNonNegative(r, "fourrage"); // read and discarded
            building.OutputReady = ReadNonNegative(r, "lait");
            r.ReadBoolean(); // read and discarded
        }

        private static float ReadNonNegative(SaveReader r, string what)
        {
            // NaN and infinities are refused as well as negatives, while 0 is accepted.
            float value = r.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0)
                throw new SaveFormatException($"Sauvegarde abîmée : quantité de {what} impossible ({value}).");
            return value;
        }

        private static Storage ReadStorage(SaveReader r, int version, Village village, Building building, SavedDefinitions saved)
        {
            var storage = new Storage(building, village.Definitions, r.ReadSingle());
            // The totals are restored as saved, not recomputed.
            float total = r.ReadSingle();
            float reservedTotal = r.ReadSingle();
            // Every stored resource must be known to the current game, since saved.Resource fails
            // on an id that no longer exists.
            int stored = r.ReadCount();
            for (int i = 0; i < stored; i++)
            {
                ResourceDef resource = saved.Resource(r.ReadInt());
                float amount = r.ReadSingle();
                float reserved = r.ReadSingle();
                storage.Restore(resource, amount, reserved);
            }
            storage.RestoreTotals(total, reservedTotal);
            // Type slots exist from format 20.
            if (version < 20) return storage;

            int slots = r.ReadCount();
            // A market saved without types gets them from what it holds.
            if (slots == 0 && version < 42 && building.Def.IsMarket) { MigrateOldMarket(storage, saved.Resources); return storage; }
            // Otherwise the slot count must equal the definition's MaxTypeSlots for a typed store,
            // and 0 for an untyped one.
            if (slots != (storage.IsTyped ? building.Def.MaxTypeSlots : 0))
                throw new SaveFormatException($"Sauvegarde abîmée : emplacements de stockage impossibles pour le bâtiment {building.Id}.");
            for (int i = 0; i < slots; i++)
            {
                int savedType = r.ReadInt();
                ResourceDef type = savedType < 0 || savedType >= saved.Resources.Length ? null : saved.Resources[savedType];
                // Definitions may change between saves: a type that no longer fits or is already elsewhere is ignored.
                if (type != null && building.Def.Accepts(type) && !storage.HasType(type)) storage.SetType(i, type);
            }
            // Drain data exists from format 55. A drain starts only on a slot that kept a type.
            // Its next type is dropped if the building does not accept it or HoldsType reports it
            // for this slot.
            if (version >= 55)
                for (int i = 0; i < slots; i++)
                {
                    bool draining = r.ReadBoolean();
                    int nextType = r.ReadInt();
                    ResourceDef next = nextType < 0 || nextType >= saved.Resources.Length ? null : saved.Resources[nextType];
                    if (next != null && (!building.Def.Accepts(next) || storage.HoldsType(next, i))) next = null;
                    if (draining && storage.TypeAt(i) != null) storage.StartDrain(i, next);
                }
            return storage;
        }

        /// <summary>Gives each type slot of an old market the accepted resource it holds most of.</summary>
        private static void MigrateOldMarket(Storage storage, ResourceDef[] known)
        {
            // Each slot takes the accepted resource with the largest positive amount that has no
            // slot yet, and the first slot without a candidate ends the loop. For example, with 30
            // wood and 50 stone, both accepted, and three slots, the result is stone, then wood,
            // then the loop stops.
            for (int slot = 0; slot < storage.TypeSlotCount; slot++)
            {
                ResourceDef best = null;
                float bestAmount = 0;
                for (int i = 0; i < known.Length; i++)
                {
                    ResourceDef resource = known[i];
                    float amount = resource != null ? storage.Get(resource) : 0f;
                    if (resource != null && amount > bestAmount && storage.Building.Def.Accepts(resource) && !storage.HasType(resource)) { bestAmount = amount; best = resource; }
                }
                if (best == null) break;
                storage.SetType(slot, best);
            }
        }

        private static Dictionary<int, Mimo> ReadEvtador(SaveReader r, int version, Village village, SavedDefinitions saved, PendingLinks links)
        {
            WorldMap map = village.Map;
            // Building links are resolved at once through FindBuildingOrNull, which is why
            // ReadBody reads buildings first. Parent household ids and social slots are parked in
            // links, indexed by read position, for ReadHouseholds and ReadRelationships.
            int count = r.ReadCount();
            var byId = new Dictionary<int, Mimo>(count);
            links.ParentHouseholds = new int[count];
            links.SocialSlots = new int[count];

            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt();
                string name = r.ReadString();
                // Placeholder byte from WriteEvtador.
                r.ReadByte(); // unused byte
                var stage = (LifeStage)r.ReadByte();
                var mimo = new Mimo(id, name, r.ReadInt(), stage);
                // A repeated mimo id fails the load.
                if (byId.ContainsKey(id)) throw new SaveFormatException($"Sauvegarde abîmée : deux evtador portent le numéro {id}.");
                byId.Add(id, mimo);
                mimo.Satiety = r.ReadSingle();
                mimo.Energy = r.ReadSingle();
                mimo.Happiness = r.ReadSingle();
                mimo.Activity = (MimoActivity)r.ReadByte();
                mimo.FoodGroupsToday = r.ReadInt();
                mimo.FoodGroupsYesterday = r.ReadInt();
                mimo.UnhappyDays = r.ReadInt();
                if (version >= 4) mimo.Boredom = r.ReadSingle();
                if (version >= 5)
                {
                    byte art = r.ReadByte();
                    if (art > 2) throw new SaveFormatException($"Sauvegarde abîmée : art inconnu ({art}).");
                    mimo.Art = (ArtKind)art;
                    mimo.ArtEnjoyment = r.ReadSingle();
                    mimo.HasArtSpot = r.ReadBoolean();
                    mimo.ArtSpot = ReadPos(r);
                }
                if (version >= 6) mimo.Chill = r.ReadSingle();
                if (version >= 7)
                {
                    mimo.BoredDays = r.ReadInt();
                    if (mimo.BoredDays < 0) throw new SaveFormatException($"Sauvegarde abîmée : jours d'ennui impossibles ({mimo.BoredDays}).");
                }
                if (version >= 9)
                {
                    mimo.HungryDays = r.ReadInt();
                    if (mimo.HungryDays < 0) throw new SaveFormatException($"Sauvegarde abîmée : jours de faim impossibles ({mimo.HungryDays}).");
                }
                if (version >= 20)
                {
                    mimo.ThirstyDays = r.ReadInt();
                    if (mimo.ThirstyDays < 0) throw new SaveFormatException($"Sauvegarde abîmée : jours sans eau impossibles ({mimo.ThirstyDays}).");
                }
                if (version >= 38)
                {
                    mimo.StarvingMinutes = r.ReadInt();
                    if (mimo.StarvingMinutes < 0) throw new SaveFormatException($"Sauvegarde abîmée : minutes de faim impossibles ({mimo.StarvingMinutes}).");
                }
                if (version >= 51)
                {
                    mimo.LowEnergyDays = r.ReadInt();
                    if (mimo.LowEnergyDays < 0) throw new SaveFormatException($"Sauvegarde abîmée : jours épuisés impossibles ({mimo.LowEnergyDays}).");
                    // Before format 52 the lowest energy was a flag, read as 0 when set and 1
                    // otherwise.
                    if (version >= 52) mimo.LowestEnergyToday = r.ReadSingle();
                    else mimo.LowestEnergyToday = r.ReadBoolean() ? 0f : 1f;
                    if (version >= 53)
                    {
                        // The mimo is also registered with the lending building through AddLent.
                        mimo.LentFrom = FindBuildingOrNull(village, r.ReadInt()); mimo.LentFrom?.AddLent(mimo);
                    }
                    mimo.IsTired = r.ReadBoolean();
                }
                mimo.Home = FindBuildingOrNull(village, r.ReadInt());
                mimo.Workplace = FindBuildingOrNull(village, r.ReadInt());
                mimo.Traits = (MimoTraits)r.ReadInt();
                mimo.FriendCount = r.ReadInt();
                links.ParentHouseholds[i] = r.ReadInt();
                links.SocialSlots[i] = r.ReadInt();
                mimo.DanceSlot = r.ReadInt();
                mimo.DanceAngle = r.ReadSingle();
                mimo.IsDancing = r.ReadBoolean();
                mimo.DanceTile = ReadPos(r);
                mimo.HeartProgress = r.ReadSingle();
                if (version >= 41) mimo.GatherPlace = FindBuildingOrNull(village, r.ReadInt());
                // -1 means nothing carried, and an index for a resource the game no longer knows
                // fails.
                mimo.CarriedResource = saved.ResourceOrNull(r.ReadInt());
                mimo.CarriedAmount = r.ReadSingle();
                int targetIndex = r.ReadInt();
                // The target is an index into map.Nodes, which ReadMap filled in file order,
                // removed nodes included; -1 means none.
                if (targetIndex < -1 || targetIndex >= map.Nodes.Count)
                    throw new SaveFormatException($"Sauvegarde abîmée : nœud {targetIndex} introuvable.");
                mimo.TargetNode = targetIndex == -1 ? null : map.Nodes[targetIndex];
                mimo.DepositPlace = FindBuildingOrNull(village, r.ReadInt());
                mimo.PickupPlace = FindBuildingOrNull(village, r.ReadInt());
                mimo.ConstructionSite = FindBuildingOrNull(village, r.ReadInt());
                mimo.MealPlace = FindBuildingOrNull(village, r.ReadInt());
                mimo.WorkStep = (WorkStep)r.ReadByte();
                mimo.WorkTarget = ReadPos(r);
                mimo.StepTicks = r.ReadInt();
                if (version >= 13) mimo.HarvestProgress = r.ReadSingle();
                else if (mimo.WorkStep == WorkStep.Harvesting) mimo.HarvestProgress = mimo.StepTicks;
                mimo.MealTicksLeft = r.ReadInt();
                mimo.TaskResource = saved.ResourceOrNull(r.ReadInt());
                mimo.TaskAmount = r.ReadSingle();

                // Tile and NextTile must lie on the map, while Destination is read without a
                // bounds check.
                mimo.Tile = ReadPosOnMap(r, map);
                mimo.NextTile = ReadPosOnMap(r, map);
                mimo.StepProgress = r.ReadSingle();
                mimo.Destination = ReadPos(r);
                mimo.IsDestinationUnreachable = r.ReadBoolean();

                int pathCount = r.ReadCount();
                GridPos previous = mimo.NextTile;
                for (int j = 0; j < pathCount; j++)
                {
                    // Steps are offsets from the next tile, mirroring WriteEvtador; the path
                    // restarts at index 0.
                    GridPos step = new GridPos(previous.X + r.ReadInt(), previous.Y + r.ReadInt());
                    if (!map.InBounds(step)) throw new SaveFormatException("Sauvegarde abîmée : chemin hors de la carte.");
                    mimo.Path.Add(step);
                    previous = step;
                }
                mimo.PathIndex = 0;
                mimo.PathMapVersion = r.ReadInt();
                mimo.IsWandering = r.ReadBoolean();
                mimo.WanderPauseTicks = r.ReadInt();
                if (version >= 21)
                {
                    mimo.Campfire = FindBuildingOrNull(village, r.ReadInt());
                    mimo.CampfireSeat = r.ReadInt();
                    mimo.CampfireSpot = ReadPos(r);
                    mimo.CampfireEnjoyment = r.ReadSingle();
                    mimo.CampfireWasLit = r.ReadBoolean();
                    // The seat must be below CampfireSpec.SeatLimit and a linked building must
                    // have a campfire definition. Enjoyment must lie in 0..1, NaN refused.
                    if (mimo.CampfireSeat < 0 || mimo.CampfireSeat >= CampfireSpec.SeatLimit
                        || mimo.Campfire != null && mimo.Campfire.Def.Campfire == null
                        || float.IsNaN(mimo.CampfireEnjoyment) || mimo.CampfireEnjoyment < 0f || mimo.CampfireEnjoyment > 1f)
                        throw new SaveFormatException($"Sauvegarde abîmée : veillée impossible pour le mimo {id}.");
                }

                village.MimoList.Add(mimo);
            }
            return byId;
        }

        private static void ReadHouseholds(SaveReader r, Village village, Dictionary<int, Mimo> evtadorById, PendingLinks links)
        {
            // A parent household that no longer has members is recreated empty for the children that refer to it.
            var households = new Dictionary<int, Household>();
            // Household ids must be unique, with 2 to 4 members each, and every member an existing
            // mimo.
            int count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                var household = new Household(r.ReadInt());
                if (households.ContainsKey(household.Id))
                    throw new SaveFormatException($"Sauvegarde abîmée : deux foyers portent le numéro {household.Id}.");
                household.HeartsSent = r.ReadInt();
                int[] members = ReadIds(r);
                if (members.Length < 2 || members.Length > 4)
                    throw new SaveFormatException($"Sauvegarde abîmée : foyer de {members.Length} membres.");
                for (int j = 0; j < members.Length; j++)
                    household.Add(FindMimo(evtadorById, members[j]));
                households.Add(household.Id, household);
                village.HouseholdList.Add(household);
            }

            List<Mimo> evtador = village.MimoList;
            // links.ParentHouseholds is matched by position in MimoList. A recreated household is
            // shared by every child naming the same id but is not added to HouseholdList.
            for (int i = 0; i < evtador.Count; i++)
            {
                int parentId = links.ParentHouseholds[i];
                if (parentId == -1) continue;
                if (!households.TryGetValue(parentId, out Household household))
                {
                    household = new Household(parentId);
                    households.Add(parentId, household);
                }
                evtador[i].ParentHousehold = household;
            }
        }

        /// <summary>
        /// Slots cover the evtador plus the free list exactly. TakeSlot gives each slot to one owner,
        /// so none is shared or lost.
        /// </summary>
        private static void ReadRelationships(SaveReader r, Village village, PendingLinks links)
        {
            // For example, 10 evtador and 2 free slots require used = 12, with capacity between 12
            // and MaxRelationshipCapacity.
            int capacity = r.ReadInt();
            int used = r.ReadInt();
            int freeSlotCount = r.ReadCount();
            List<Mimo> evtador = village.MimoList;
            if (capacity <= 0 || capacity > MaxRelationshipCapacity || used < 0 || used > capacity || used != evtador.Count + freeSlotCount)
                throw new SaveFormatException("Sauvegarde abîmée : relations incohérentes.");

            Relationships relationships = village.Relationships;
            relationships.RestoreLayout(capacity, used);
            // taken has one entry per used slot, so TakeSlot refuses any slot at or beyond used.
            var taken = new bool[used];
            // Free slots are claimed before the evtador' slots, and a collision fails either way.
            for (int i = 0; i < freeSlotCount; i++) relationships.FreeSlots.Add(TakeSlot(taken, r.ReadInt()));
            for (int i = 0; i < evtador.Count; i++) evtador[i].SocialSlot = TakeSlot(taken, links.SocialSlots[i]);

            int pairCount = r.ReadCount();
            for (int i = 0; i < pairCount; i++)
            {
                int a = r.ReadInt(), b = r.ReadInt();
                // Both slots must be used slots, in either order. Bit 0 of the flags is friends
                // and bit 1 is family; other bits are ignored.
                if (a < 0 || b < 0 || a >= used || b >= used) throw new SaveFormatException("Sauvegarde abîmée : relation entre des emplacements inconnus.");
                float affinity = r.ReadSingle();
                byte flags = r.ReadByte();
                relationships.RestorePair(a, b, affinity, (flags & 1) != 0, (flags & 2) != 0);
            }
        }

        private static int TakeSlot(bool[] taken, int slot)
        {
            // Refuses a slot outside 0..taken.Length-1 or one already claimed, and otherwise marks
            // it taken.
            if (slot < 0 || slot >= taken.Length || taken[slot])
                throw new SaveFormatException("Sauvegarde abîmée : emplacement de relations invalide.");
            taken[slot] = true;
            return slot;
        }

        private static void ReadProduction(SaveReader r, int version, Village village, SavedDefinitions saved)
        {
            ProductionLog production = village.Production;
            // Walks the saved resource table, reading 14 day values and 24 hour values per
            // resource, plus 14 used-day values from format 11. The values of resources the game
            // no longer knows are read and dropped.
            for (int i = 0; i < saved.Resources.Length; i++)
            {
                ResourceDef resource = saved.Resources[i];
                for (int day = 0; day < 14; day++)
                {
                    float value = r.ReadSingle();
                    if (resource != null) production.SetRawDay(resource.Index, day, value);
                }
                for (int hour = 0; hour < 24; hour++)
                {
                    float value = r.ReadSingle();
                    if (resource != null) production.SetRawHour(resource.Index, hour, value);
                }
                if (version >= 11)
                {
                    for (int day = 0; day < 14; day++)
                    {
                        float value = r.ReadSingle();
                        if (resource != null) production.SetRawUsedDay(resource.Index, day, value);
                    }
                }
            }
        }

        private static void ReadMemoriesAndFestival(SaveReader r, int version, Village village)
        {
            int memoryCount = r.ReadCount();
            for (int i = 0; i < memoryCount; i++) village.MemoryList.Add(r.ReadString());

            int nameCount = r.ReadCount();
            for (int i = 0; i < nameCount; i++) village.NamesInUse.Add(r.ReadString());

            Festival festival = village.Festival;
            festival.IsActive = r.ReadBoolean();
            festival.Number = r.ReadInt();
            festival.StartTick = r.ReadInt64();
            festival.DancerCount = r.ReadInt();
            festival.RondeRadius = r.ReadSingle();
            festival.RotationDegrees = r.ReadSingle();
            festival.HeartsSent = r.ReadInt();
            festival.LastBirths = r.ReadInt();
            festival.LastElders = r.ReadInt();

            if (version >= 2)
            {
                Mourning mourning = village.Mourning;
                mourning.IsActive = r.ReadBoolean();
                mourning.StartTick = r.ReadInt64();
                mourning.EndTick = r.ReadInt64();
                mourning.Name = r.ReadString();
                mourning.Count = r.ReadInt();
                mourning.RingRadius = r.ReadSingle();
            }

            if (version >= 4)
            {
                village.Tutorial.IsActive = r.ReadBoolean();
                int steps = r.ReadInt();
                // The tutorial mask must fit in ten bits, 0..1023.
                if (steps < 0 || steps >= 1 << 10) throw new SaveFormatException($"Sauvegarde abîmée : étapes du tutoriel impossibles ({steps}).");
                village.Tutorial.DoneMask = steps;
            }

            // Village level: since format 24 only the age is stored, the minor part must be zero.
            if (version >= 14)
            {
                int savedAge = r.ReadInt(), savedMinor = r.ReadInt();
                // The age must be at least 1. Before format 24 the pair is a legacy level, which
                // Migrate later turns into research.
                if (savedAge < 1 || savedMinor < 0 || version >= 24 && savedMinor != 0)
                    throw new SaveFormatException($"Sauvegarde abîmée : niveau du village impossible ({savedAge}.{savedMinor}).");
                if (version >= 24) village.RestoreAge(savedAge);
                else village.RestoreLegacyLevel(new LevelNumber(savedAge, savedMinor));
                int offeringCount = r.ReadCount();
                for (int i = 0; i < offeringCount; i++)
                {
                    string id = r.ReadString();
                    var level = new LevelNumber(r.ReadInt(), r.ReadInt());
                    long tick = r.ReadInt64();
                    int resourceCount = r.ReadCount();
                    var resources = new ResourceAmount[resourceCount];
                    for (int j = 0; j < resourceCount; j++)
                    {
                        string resourceId = r.ReadString();
                        float amount = r.ReadSingle();
                        // A negative amount or an unknown resource makes the offering invalid.
                        ResourceDef known;
                        // Each offering resource must exist and be non-negative, NaN refused; a
                        // single bad entry fails the whole load.
                        if (!(amount >= 0) || !village.Definitions.TryGetResource(resourceId, out known))
                            throw new SaveFormatException("Sauvegarde abîmée : offrande « " + id + " » invalide.");
                        resources[j] = new ResourceAmount(resourceId, amount);
                    }
                    // The research the offering pays for, stored since format 24.
                    string researchId = version >= 24 ? r.ReadString() : string.Empty;
                    village.PendingOfferingList.Add(new Offering(id, level, tick, resources, researchId.Length > 0 ? researchId : null));
                }
            }

            if (version >= 16)
            {
                village.Tutorial.ShortageSinceTick = r.ReadInt64();
                village.Tutorial.LastHelpTick = r.ReadInt64();
            }

            if (version >= 24) ReadResearch(r, village);

            // Population history.
            if (version >= 26)
            {
                int readStart = r.ReadInt();
                int[] history = new int[r.ReadCount()];
                for (int i = 0; i < history.Length; i++) history[i] = r.ReadInt();
                // The start day and every count must be non-negative.
                if (readStart < 0 || Array.Exists(history, delegate(int c) { return c < 0; }))
                    throw new SaveFormatException("Sauvegarde abîmée : histoire de la population impossible.");
                village.RestorePopulationHistory(readStart, history);
            }
        }

        private static void ReadResearch(SaveReader r, Village village)
        {
            // Knowledge values must be non-negative, NaN refused. Research ids the game no longer
            // knows are skipped.
            float knowledge = r.ReadSingle();
            float today = r.ReadSingle();
            float yesterday = r.ReadSingle();
            if (!(knowledge >= 0) || !(today >= 0) || !(yesterday >= 0)) throw new SaveFormatException("Sauvegarde abîmée : savoir impossible.");
            village.RestoreKnowledge(knowledge, today, yesterday);
            GameDefinitions definitions = village.Definitions;
            ResearchDef def;
            int count = r.ReadCount();
            for (int i = 0; i < count; i++)
            {
                string id = r.ReadString();
                if (definitions.TryGetResearch(id, out def)) village.GrantResearch(def);
            }
            string current = r.ReadString();
            long progress = r.ReadInt64(), duration = r.ReadInt64();
            // Progress must lie within 0..duration. The current research is restored only if it is
            // known and not already done, with a duration of at least 1, so a saved 0 with
            // progress 0 becomes 1.
            if (progress < 0 || duration < 0 || progress > duration) throw new SaveFormatException("Sauvegarde abîmée : avancement de la recherche impossible.");
            if (current.Length > 0 && definitions.TryGetResearch(current, out def) && !village.IsResearched(def))
                village.RestoreCurrentResearch(def, progress, Math.Max(1L, duration));
        }

        private static int[] ReadIds(SaveReader r)
        {
            // ReadCount checks the count against the bytes left before the array is allocated.
            int[] ids = new int[r.ReadCount()];
            for (int i = 0; i < ids.Length; i++) ids[i] = r.ReadInt();
            return ids;
        }

        private static Mimo FindMimo(Dictionary<int, Mimo> evtadorById, int id)
        {
            // An unknown id fails the load instead of leaving a null link.
            if (evtadorById.TryGetValue(id, out Mimo mimo)) return mimo;
            throw new SaveFormatException($"Sauvegarde abîmée : mimo {id} introuvable.");
        }

        private static Building FindBuilding(Village village, int id)
        {
            if (!village.TryGetBuilding(id, out Building building))
                throw new SaveFormatException($"Sauvegarde abîmée : bâtiment {id} introuvable.");
            return building;
        }

        /// <summary>
        /// -1 stands for no building; any other unknown id fails through FindBuilding.
        /// </summary>
        private static Building FindBuildingOrNull(Village village, int id) => id == -1 ? null : FindBuilding(village, id);

        /// <summary>
        /// State then increment, the order WriteRandom wrote them.
        /// </summary>
        private static DeterministicRandom ReadRandom(SaveReader r) =>
            DeterministicRandom.FromState(r.ReadUInt64(), r.ReadUInt64());

        /// <summary>
        /// No bounds check here; ReadPosOnMap adds one where a tile must lie on the map.
        /// </summary>
        private static GridPos ReadPos(SaveReader r) => new GridPos(r.ReadInt(), r.ReadInt());

        private static GridPos ReadPosOnMap(SaveReader r, WorldMap map)
        {
            GridPos p = ReadPos(r);
            if (!map.InBounds(p)) throw new SaveFormatException($"Sauvegarde abîmée : case {p} hors de la carte.");
            return p;
        }

        /// <summary>
        /// Maps the indexes written in the body to the current definitions. Resource, Node and
        /// Building fail on an index outside the table, and also on an id the game no longer knows,
        /// naming the saved id. Readers that skip unknown entries index Resources directly instead.
        /// </summary>
        private sealed class SavedDefinitions
        {
            public string[] ResourceIds;
            public ResourceDef[] Resources;
            public string[] NodeIds;
            public NodeDef[] Nodes;
            public string[] BuildingIds;
            public BuildingDef[] Buildings;

            public ResourceDef Resource(int index)
            {
                if (index < 0 || index >= Resources.Length) throw new SaveFormatException($"Sauvegarde abîmée : ressource n° {index} inconnue.");
                return Resources[index] ?? throw new SaveFormatException("La sauvegarde utilise la ressource « " + ResourceIds[index] + " », qui n'existe plus dans le jeu.");
            }

            /// <summary>
            /// -1 maps to null; any other index goes through Resource.
            /// </summary>
            public ResourceDef ResourceOrNull(int index) => index == -1 ? null : Resource(index);

            public NodeDef Node(int index)
            {
                if (index < 0 || index >= Nodes.Length) throw new SaveFormatException($"Sauvegarde abîmée : nœud n° {index} inconnu.");
                return Nodes[index] ?? throw new SaveFormatException("La sauvegarde utilise le nœud « " + NodeIds[index] + " », qui n'existe plus dans le jeu.");
            }

            public BuildingDef Building(int index)
            {
                if (index < 0 || index >= Buildings.Length) throw new SaveFormatException($"Sauvegarde abîmée : bâtiment n° {index} inconnu.");
                return Buildings[index] ?? throw new SaveFormatException("La sauvegarde utilise le bâtiment « " + BuildingIds[index] + " », qui n'existe plus dans le jeu.");
            }
        }

        /// <summary>Links between objects, resolved once everything has been read.</summary>
        private sealed class PendingLinks
        {
            public int[][] Residents;   // per building, the identifiers of the residents
            public int[][] Workers;     // per building, the identifiers of the workers
            public int[] NodeReservedBy; // per node, an identifier; -1 if none
            /// <summary>
            /// Filled while reading and consumed once everything exists. LegacyDepots and
            /// LegacyRefunds go to MigrateDepots, and PlotFarms to the farm linking in ReadBody.
            /// </summary>
            public readonly List<LegacyDepot> LegacyDepots = new List<LegacyDepot>();
            public readonly List<LegacyRefund> LegacyRefunds = new List<LegacyRefund>();
            public readonly List<PlotFarm> PlotFarms = new List<PlotFarm>();
            /// <summary>
            /// Indexed by the read order of evtador, for ReadHouseholds and ReadRelationships.
            /// </summary>
            public int[] ParentHouseholds;
            public int[] SocialSlots;
        }

        private sealed class SaveReader
        {
            private readonly BinaryReader _reader;
            private readonly MemoryStream _stream;

            public SaveReader(byte[] body)
            {
                // Reads only the verified body, so IsAtEnd and ReadCount measure against the
                // body's length.
                _stream = new MemoryStream(body, writable: false);
                _reader = new BinaryReader(_stream, Utf8);
            }

            public bool IsAtEnd => _stream.Position == _stream.Length;

            public bool ReadBoolean()
            {
                // A boolean must be exactly 0 or 1; any other byte counts as damage.
                byte value = _reader.ReadByte();
                if (value > 1) throw new SaveFormatException("Sauvegarde abîmée : booléen invalide.");
                return value == 1;
            }

            public byte ReadByte() => _reader.ReadByte();

            public float ReadSingle() => _reader.ReadSingle();

            public long ReadInt64() => _reader.ReadInt64();

            public ulong ReadUInt64() => _reader.ReadUInt64();

            public string ReadString() => _reader.ReadString();

            public int ReadInt()
            {
                uint result = 0;
                // Reads at most five bytes, low seven bits first, then undoes the zigzag: 1 gives
                // -1, 2 gives 1 and 128 gives 64. A fifth byte that still has its continuation bit
                // set fails.
                for (int shift = 0; shift < 35; shift += 7)
                {
                    byte b = _reader.ReadByte();
                    result |= (uint)(b & 0x7F) << shift;
                    if ((b & 0x80) == 0) return (int)(result >> 1) ^ -(int)(result & 1u);
                }
                throw new SaveFormatException("Sauvegarde abîmée : entier trop long.");
            }

            public int ReadCount()
            {
                // Every element takes at least one byte, so a count larger than the bytes left
                // cannot be valid and is refused before any array is sized from it.
                int count = ReadInt();
                if (count < 0 || count > _stream.Length - _stream.Position)
                    throw new SaveFormatException($"Sauvegarde abîmée : nombre d'éléments impossible ({count}).");
                return count;
            }
        }

        /// <summary>
        /// A converted depot and the old type that MigrateDepots gives its slot 0.
        /// </summary>
        private struct LegacyDepot { public Building Building; public string Type; }

        /// <summary>
        /// An upgrade cancelled on a converted depot, with the amounts that had been delivered per
        /// cost entry.
        /// </summary>
        private struct LegacyRefund { public Building Building; public float[] Delivered; }

        /// <summary>
        /// A field or pen plot and the id of its farm, resolved once all buildings exist.
        /// </summary>
        private struct PlotFarm { public Building Plot; public int FarmId; }
    }
}
