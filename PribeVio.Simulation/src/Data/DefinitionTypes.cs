using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Data
{
    /// <summary>
    /// The natural stock of the world. Every node has a capacity, a regrowth
    /// rate <em>per game day</em> and a harvest time in minutes.
    /// </summary>
    public sealed class NatureTable
    {
        /// <summary>The default rows.</summary>
        public static readonly NatureRow[] Defaults =
        {
            new NatureRow("berry_bush",     50f,  6f,  45),
            new NatureRow("mushroom_patch",  8f,  4f,  45),
            new NatureRow("root_patch",     10f,  0f,  45),

            new NatureRow("brushwood",    10f, 2f, 135),

            new NatureRow("tree.0",  10f,  0f, 135),    // small tree
            new NatureRow("tree.1",  25f,  0f, 135),    // medium tree
            new NatureRow("tree.2", 140f,  0f, 135),    // large tree

            new NatureRow("stone.0",   4f, 0f, 360), // small stone
            new NatureRow("stone.1",   6f, 0f, 360), // medium stone
            new NatureRow("stone.2",   9f, 0f, 360), // large stone
            new NatureRow("rock.0",   40f, 0f, 360), // small rock
            new NatureRow("rock.1",   60f, 0f, 360), // medium rock
            new NatureRow("rock.2",   90f, 0f, 360), // large rock
            new NatureRow("bedrock", 150f, 0f, 360),

            new NatureRow("clay_bank", 500f, 1f, 90),
            new NatureRow("sand_bank", 500f, 1f, 90),

            new NatureRow("game.0", 300f, 3f, 30),
            new NatureRow("game.1", 250f, 3f, 30),
            new NatureRow("game.2", 350f, 3f, 30),

            new NatureRow("pen.milk", 3f, 0f, 30),
            new NatureRow("pen.wool", 0.5f, 0f, 30),
            new NatureRow("pen.meat", 4f, 0f, 30),
        };

        /// <summary>
        /// Each table owns its array, and TryParse writes into slots of it. It must therefore never
        /// be the Defaults array itself.
        /// </summary>
        private readonly NatureRow[] _rows;

        /// <summary>
        /// Works on a copy of the defaults, so no table can write into Defaults.
        /// </summary>
        public NatureTable() : this((NatureRow[])Defaults.Clone()) { }

        private NatureTable(NatureRow[] rows) { _rows = rows; }

        /// <summary>The rows, in the order of <see cref="Defaults"/>.</summary>
        public IReadOnlyList<NatureRow> Rows => _rows;

        /// <summary>
        /// Size variants 0, 1 and 2 of each family, in that order. RowId indexes these by variant.
        /// </summary>
        private static readonly string[] TreeRows = { "tree.0", "tree.1", "tree.2" };
        private static readonly string[] StoneRows = { "stone.0", "stone.1", "stone.2" };
        private static readonly string[] RockRows = { "rock.0", "rock.1", "rock.2" };
        private static readonly string[] GameRows = { "game.0", "game.1", "game.2" };

        /// <summary>The label a row is shown by; an unknown id comes back as it is.</summary>
        public static string Label(string id)
        {
            // These labels are shown to the player and also appear inside the TryParse messages.
            switch (id)
            {
                case "berry_bush": return "Buisson de baies (baies)";
                case "mushroom_patch": return "Coin à champignons (champignons)";
                case "root_patch": return "Racines (racines)";
                case "brushwood": return "Broussailles (bois)";
                case "tree.0": return "Petit arbre (bois)";
                case "tree.1": return "Arbre moyen (bois)";
                case "tree.2": return "Grand arbre (bois)";
                case "stone.0": return "Petite pierre (pierre)";
                case "stone.1": return "Pierre moyenne (pierre)";
                case "stone.2": return "Grosse pierre (pierre)";
                case "rock.0": return "Petit rocher (pierre)";
                case "rock.1": return "Rocher moyen (pierre)";
                case "rock.2": return "Grand rocher (pierre)";
                case "bedrock": return "Case de roche (pierre)";
                case "clay_bank": return "Berge argileuse (argile)";
                case "sand_bank": return "Banc de sable (sable)";
                case "game.0": return "Lama (viande, gibier)";
                case "game.1": return "Cheval (viande, gibier)";
                case "game.2": return "Zèbre (viande, gibier)";
                case "pen.milk": return "Vache (lait, enclos)";
                case "pen.wool": return "Mouton (laine, enclos)";
                case "pen.meat": return "Cheval (viande, enclos)";
                default: return id;
            }
        }

        /// <summary>Whether the key names a pen row.</summary>
        public static bool IsPen(string id) { return id.StartsWith("pen.", StringComparison.Ordinal); }

        /// <summary>Whether the default row of this id regrows at all.</summary>
        public static bool Regrows(string id)
        {
            // Reads Defaults, not a parsed table, so an edited regrowth rate does not change the
            // answer. An id with no default row never regrows.
            for (int i = 0; i < Defaults.Length; i++) if (Defaults[i].Id == id) return Defaults[i].RegrowthPerDay > 0f;
            return false;
        }

        /// <summary>Whether a node id stands for a sized family rather than one fixed id.</summary>
        public static bool HasVariants(string nodeId)
        {
            // These four base ids have no row of their own. RowId turns them into a sized one.
            return nodeId == "tree" || nodeId == "stone" || nodeId == "rock" || nodeId == "game";
        }

        /// <summary>The sized id under a base node id; fixed ids pass through.</summary>
        public static string RowId(string nodeId, int variant)
        {
            // The variant is clamped to 0..2, so variant 7 gives "tree.2" and -1 gives "tree.0".
            int index = Math.Max(0, Math.Min(2, variant));
            switch (nodeId)
            {
                case "tree": return TreeRows[index];
                case "stone": return StoneRows[index];
                case "rock": return RockRows[index];
                case "game": return GameRows[index];
                default: return nodeId;
            }
        }

        /// <summary>Looks one row up by its id; returns false when it is not there.</summary>
        public bool TryGet(string id, out NatureRow row)
        {
            // Linear search; the first row with the id wins.
            for (int i = 0; i < _rows.Length; i++)
            {
                if (_rows[i].Id == id) { row = _rows[i]; return true; }
            }

            row = default;
            return false;
        }

        /// <summary>One line of the table, in the grammar <see cref="TryParse"/> reads.</summary>
        public string Format()
        {
            // Writes every row in table order, e.g. "berry_bush=50/6/45 | mushroom_patch=8/4/45 |
            // …". Numbers use the invariant culture, so a comma-decimal locale cannot change the
            // text TryParse reads.
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < _rows.Length; i++)
            {
                if (i > 0) text.Append(" | ");

                NatureRow row = _rows[i];
                text.Append(row.Id).Append('=')
                    .Append(row.Amount.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(row.RegrowthPerDay.ToString(CultureInfo.InvariantCulture)).Append('/')
                    .Append(row.HarvestMinutes.ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>Reads one line back; the reason comes back as a sentence, or null when it worked.</summary>
        public static string TryParse(string text, out NatureTable table)
        {
            // Starts from the defaults. A row the line does not mention keeps its default values,
            // and a null or empty line gives the default table.
            NatureRow[] rows = (NatureRow[])Defaults.Clone();
            table = null;
            // Every failure returns before table is set, so table stays null and nothing of the
            // line applies.
            foreach (string part in (text ?? string.Empty).Split('|'))
            {
                string token = part.Trim();
                // Empty pieces, such as the one left by a trailing '|', are skipped.
                if (token.Length == 0) continue;

                int equals = token.IndexOf('=');
                // The test for zero also rejects an empty id, as in "=1/2/3".
                if (equals <= 0) return "« " + token + " » : il faut id=quantité/repousse/minutes.";

                string id = token.Substring(0, equals).Trim();
                // Only ids already in the default set are accepted, so no row can be added. An id
                // given twice is allowed: the later piece overwrites the earlier.
                int slot = Array.FindIndex(rows, r => r.Id == id);
                if (slot < 0) return "Ressource inconnue : « " + id + " ».";

                string[] numbers = token.Substring(equals + 1).Split('/');
                if (numbers.Length != 3
                    || !float.TryParse(numbers[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)
                    || !float.TryParse(numbers[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float regrowth)
                    || !int.TryParse(numbers[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int harvest))
                    return "« " + Label(id) + " » : trois nombres attendus (quantité/repousse/minutes).";

                // Bounds: amount in (0, 10000], regrowth in [0, 1000], harvest a whole number of
                // minutes from 1 to 1440, the same count as GameClock.TicksPerDay.
                if (amount <= 0f || amount > 10000f)
                    return "« " + Label(id) + " » : la quantité doit être entre 0 (exclu) et 10000.";
                if (regrowth < 0f || regrowth > 1000f)
                    return "« " + Label(id) + " » : la repousse doit être entre 0 et 1000.";
                if (harvest < 1 || harvest > GameClock.TicksPerDay)
                    return "« " + Label(id) + " » : le temps de récolte doit être entre 1 et 1440 minutes.";

                // The id keeps its slot, so the row order stays that of Defaults.
                rows[slot] = new NatureRow(id, amount, regrowth, harvest);
            }

            table = new NatureTable(rows);
            return null;
        }
    }

    /// <summary>
    /// One rule for where a node may spawn: the terrain and the chance.
    /// </summary>
    public readonly struct NodeSpawnRule
    {
        public readonly Terrain Terrain;

        public readonly float Chance;

        public NodeSpawnRule(Terrain terrain, float chance)
        {
            Terrain = terrain;
            Chance = chance;
        }
    }

    /// <summary>
    /// One kind of resource site for a colonist to reach, built or natural.
    /// </summary>
    public sealed class NodeDef
    {
        public NodeDef(string id, string resourceId, float capacity,
                       float regrowthPerDay, bool blocksBuilding,
                       params NodeSpawnRule[] spawns)
        {
            Id = id;
            ResourceId = resourceId;
            Capacity = capacity;
            RegrowthPerDay = regrowthPerDay;
            BlocksBuilding = blocksBuilding;
            Spawns = spawns;
        }

        /// <summary>The node's id.</summary>
        public string Id { get; }

        /// <summary>The id of the resource what is taken from it turns into.</summary>
        public string ResourceId { get; }

        /// <summary>How much of that one holds when found or made.</summary>
        public float Capacity { get; }

        /// <summary>What the regrowth step gives back, in units per game day.</summary>
        public float RegrowthPerDay { get; }

        /// <summary>Whether anything may be built on the ground it stands on.</summary>
        public bool BlocksBuilding { get; }

        /// <summary>Whether the node may be cleared.</summary>
        public bool CanBeCleared { get; set; } = true;

        /// <summary>Whether it withers while dormant.</summary>
        public bool WithersWhenDormant { get; set; } = true;

        /// <summary>Minutes of work per unit harvested.</summary>
        public int HarvestMinutesPerUnit { get; set; } = 10;

        /// <summary>Whether it runs out for good: no regrowth and not inexhaustible.</summary>
        public bool IsExhaustible { get => RegrowthPerDay <= 0f && !IsInexhaustible; }

        /// <summary>A node that is never emptied.</summary>
        public bool IsInexhaustible { get; set; }

        public bool IsMobile { get; set; }

        public bool IsTerrainBlock { get; set; }

        /// <summary>Where one may spawn; empty means nothing of this kind spawns naturally.</summary>
        public NodeSpawnRule[] Spawns { get; }
        /// <summary>The factor each season applies to the regrowth, or <c>null</c> when the seasons do not touch it.</summary>
        public float[] SeasonalRegrowth { get; set; }

        /// <summary>A season whose factor is zero or less is dormancy.</summary>
        public bool IsDormantIn(Season season) { return SeasonalRegrowth != null && SeasonalRegrowth[(int)season] <= 0f; }

        /// <summary>The rate in this season: the flat one unless the table asked otherwise.</summary>
        public float RegrowthIn(Season season) { return RegrowthPerDay * SeasonFactor(season); }

        /// <summary>The season's factor: 1 when no seasonal table is set.</summary>
        public float SeasonFactor(Season season) { return SeasonalRegrowth != null ? SeasonalRegrowth[(int)season] : 1f; }

        /// <summary>The resolved <see cref="ResourceId"/>.</summary>
        public ResourceDef Resource { get; internal set; }
    }

    /// <summary>
    /// The numbers of one workshop: InputAmount of the input and OutputAmount of the output per
    /// MinutesPerOutput minutes. A null InputResourceId means it takes no material, and
    /// ProductionTable.Problems then requires a zero input column.
    /// </summary>
    public sealed class CraftSpec
    {
        public CraftSpec(string inputResourceId, float inputAmount, string outputResourceId, float outputAmount, int minutesPerOutput)
        {
            InputResourceId = inputResourceId;
            InputAmount = inputAmount;
            OutputResourceId = outputResourceId;
            OutputAmount = outputAmount;
            MinutesPerOutput = minutesPerOutput;
            // The shipped values. ProductionTable.ApplyTo overwrites the settable ones and falls
            // back to these when its table has no row for the workshop.
            BaseInputAmount = inputAmount;
            BaseOutputAmount = outputAmount;
            BaseMinutesPerOutput = minutesPerOutput;
        }

        public string InputResourceId { get; }

        public float InputAmount { get; internal set; }

        public float BaseInputAmount { get; }

        public float BaseOutputAmount { get; }

        public int BaseMinutesPerOutput { get; }

        public string OutputResourceId { get; }

        public float OutputAmount { get; internal set; }

        public int MinutesPerOutput { get; internal set; }

        public ResourceDef Input { get; internal set; }

        public ResourceDef Output { get; internal set; }

        /// <summary>Fuel named by resource id, resolved into <see cref="Fuel"/>.</summary>
        public string FuelResourceId { get; set; }

        public float FuelAmount { get; set; }

        public ResourceDef Fuel { get; internal set; }
    }

    /// <summary>
    /// What one field plot sows, waters and yields. Yield starts at BaseYield, and the "field" line
    /// of ProductionTable overrides it for every crop at once.
    /// </summary>
    public sealed class CropSpec
    {
        /// <summary>Other crops one plot may grow, beside <see cref="CropResourceId"/>.</summary>
        public string[] AlternateCropResourceIds { get; set; } = Array.Empty<string>();

        /// <summary>The research that teaches each alternate crop, one per id and in the same order.</summary>
        public string[] AlternateResearchIds { get; set; } = Array.Empty<string>();

        public CropSpec(string cropResourceId, int sowMinutes, int growthDays, int waterMinutesPerDay, float yield, int harvestMinutesPerUnit)
        {
            CropResourceId = cropResourceId;
            SowMinutes = sowMinutes;
            GrowthDays = growthDays;
            WaterMinutesPerDay = waterMinutesPerDay;
            Yield = yield;
            HarvestMinutesPerUnit = harvestMinutesPerUnit;
            // Kept so ProductionTable.ApplyTo can go back to it.
            BaseYield = yield;
        }

        public string CropResourceId { get; }

        public int SowMinutes { get; }

        public int GrowthDays { get; }

        public int WaterMinutesPerDay { get; }

        public float Yield { get; internal set; }

        public float BaseYield { get; }

        public int HarvestMinutesPerUnit { get; }

        public ResourceDef Crop { get; internal set; }

        /// <summary>Which research teaches growing <paramref name="crop"/>: null for the base crop and for one this field does not grow.</summary>
        public string ResearchFor(ResourceDef crop)
        {
            // Crops[0] is the base crop, so alternate i sits at Crops[i + 1] and pairs with
            // AlternateResearchIds[i]. An alternate past the end of the research ids gives null.
            // Matching is by reference, so only the resolved instance in Crops is found.
            for (int i = 0; Crops != null && i + 1 < Crops.Length; i++)
                if (ReferenceEquals(Crops[i + 1], crop)) return i < AlternateResearchIds.Length ? AlternateResearchIds[i] : null;
            return null;
        }

        /// <summary>The base crop followed by the alternates.</summary>
        public ResourceDef[] Crops { get; internal set; }

        /// <summary>Whether a plot may be set to grow this.</summary>
        public bool Grows(ResourceDef resource)
        {
            // The same reference test as ResearchFor: an unresolved field (Crops null) grows
            // nothing.
            if (resource == null || Crops == null) return false;
            for (int i = 0; i < Crops.Length; i++) if (ReferenceEquals(Crops[i], resource)) return true;
            return false;
        }
    }

    /// <summary>The field and pen buildings of a farm, and how many plots a field may hold.</summary>
    public sealed class FarmSpec
    {
        public FarmSpec(string fieldBuildingId, string penBuildingId, int maxPlots)
        {
            FieldBuildingId = fieldBuildingId;
            PenBuildingId = penBuildingId;
            MaxPlots = maxPlots;
        }

        public string FieldBuildingId { get; }

        public string PenBuildingId { get; }

        public int MaxPlots { get; }

        public BuildingDef Field { get; internal set; }

        public BuildingDef Pen { get; internal set; }
    }

    /// <summary>
    /// One thing a herd produces: a value per animal per day.
    /// </summary>
    public sealed class HerdProduct
    {
        public HerdProduct(string resourceId, float perAnimalPerDay)
        {
            ResourceId = resourceId;
            PerAnimalPerDay = perAnimalPerDay;
        }

        public string ResourceId { get; }

        public float PerAnimalPerDay { get; internal set; }

        /// <summary>Minutes per output of this kind; the herd's own when not set.</summary>
        public int MinutesPerOutput { get; internal set; }

        public ResourceDef Resource { get; internal set; }
    }

    /// <summary>
    /// What a pen holds: its products, its animals and the minutes per output.
    /// </summary>
    public sealed class HerdSpec
    {
        public HerdSpec(HerdProduct[] products, int animals, int minutesPerOutput)
        {
            Products = products;
            Animals = animals;
            MinutesPerOutput = minutesPerOutput;
            // A product left at zero or less takes the herd's minutes. This writes into the
            // HerdProduct objects passed in, not into copies.
            for (int i = 0; i < products.Length; i++)
                if (products[i].MinutesPerOutput <= 0) products[i].MinutesPerOutput = minutesPerOutput;
        }

        public HerdProduct[] Products { get; }

        public int Animals { get; }

        public int MinutesPerOutput { get; }

        /// <summary>The product whose <paramref name="resource"/> this is, or the first one.</summary>
        public HerdProduct ProductFor(ResourceDef resource)
        {
            for (int i = 0; i < Products.Length; i++)
                if (ReferenceEquals(Products[i].Resource, resource)) return Products[i];

            // A resource the herd does not give falls back to the first product. An empty Products
            // array throws here.
            return Products[0];
        }

        /// <summary>Whether this herd produces <paramref name="resource"/>.</summary>
        public bool Gives(ResourceDef resource)
        {
            for (int i = 0; i < Products.Length; i++)
                if (ReferenceEquals(Products[i].Resource, resource)) return true;

            return false;
        }
    }

    /// <summary>
    /// The campfire's seats and fuel capacity per level, and the fuel it burns.
    /// Indices are the building's level minus one.
    /// </summary>
    public sealed class CampfireSpec
    {
        public const int SeatLimit = 24;

        public CampfireSpec(string fuelResourceId, int[] seatsPerLevel, float[] fuelCapacityPerLevel)
        {
            FuelResourceId = fuelResourceId;
            SeatsPerLevel = seatsPerLevel;
            FuelCapacityPerLevel = fuelCapacityPerLevel;
        }

        /// <summary>The one fuel a fire is fed with.</summary>
        public string FuelResourceId { get; }

        /// <summary>Indexed by level - 1.</summary>
        public int[] SeatsPerLevel { get; }

        /// <summary>Indexed by level - 1.</summary>
        public float[] FuelCapacityPerLevel { get; }

        /// <summary>
        /// The level is clamped into the table. With three entries, level 0 reads index 0 and level
        /// 5 reads index 2, the last.
        /// </summary>
        public int SeatsAt(int level) { return SeatsPerLevel[Math.Max(0, Math.Min(level, SeatsPerLevel.Length) - 1)]; }

        /// <summary>
        /// Same clamping as SeatsAt.
        /// </summary>
        public float FuelCapacityAt(int level) { return FuelCapacityPerLevel[Math.Max(0, Math.Min(level, FuelCapacityPerLevel.Length) - 1)]; }

        /// <summary>The most seats any level has.</summary>
        public int MaxSeats
        {
            // Gives 0 when SeatsPerLevel is empty.
            get { int m = 0; for (int i = 0; i < SeatsPerLevel.Length; i++) m = Math.Max(m, SeatsPerLevel[i]); return m; }
        }

        /// <summary>The resolved <see cref="FuelResourceId"/>.</summary>
        public ResourceDef Fuel { get; internal set; }
    }

    /// <summary>
    /// Overrides of production numbers, one row per id. "craft.&lt;building id&gt;" carries
    /// minutes/input/output, "food.&lt;resource id&gt;" carries nutrition, and "field" carries the
    /// crop yield. Rows keep the order they were read in, and Format writes them back in that
    /// order.
    /// </summary>
    public sealed class ProductionTable
    {
        public const string CraftPrefix = "craft.";

        public const string FoodPrefix = "food.";

        /// <summary>The bare id of the field line, which sets the yield of every crop.</summary>
        public const string FieldId = "field";

        /// <summary>
        /// An empty table. Applying it puts every workshop, crop and food back to its base values.
        /// </summary>
        public ProductionTable() : this(new List<KeyValuePair<string, float[]>>()) { }

        private ProductionTable(List<KeyValuePair<string, float[]>> rows)
        {
            _rows = rows;
        }

        private readonly List<KeyValuePair<string, float[]>> _rows;

        /// <summary>The rows: minutes/input/output for a workshop, one value for a food or the field.</summary>
        public IReadOnlyList<KeyValuePair<string, float[]>> Rows => _rows;

        /// <summary>The values of one row, or null when it is not there.</summary>
        public float[] Get(string id)
        {
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].Key == id) return _rows[i].Value;
            return null;
        }

        /// <summary>One line of the table, in the grammar <see cref="TryParse"/> reads.</summary>
        public string Format()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < _rows.Count; i++)
            {
                if (i > 0) text.Append(" | ");

                text.Append(_rows[i].Key).Append('=');
                float[] values = _rows[i].Value;
                for (int c = 0; c < values.Length; c++)
                {
                    if (c > 0) text.Append('/');
                    text.Append(values[c].ToString(CultureInfo.InvariantCulture));
                }
            }
            return text.ToString();
        }

        /// <summary>Read one line back into a new table. The whole line fails or none of it applies. An empty line gives an empty table.</summary>
        /// <param name="text">The same line <see cref="Format"/> wrote.</param>
        /// <param name="table">The table that came out of it; null when it failed.</param>
        /// <returns>The reason, or null when it worked: a sentence a setting can show as it stands.</returns>
        public static string TryParse(string text, out ProductionTable table)
        {
            table = null;
            List<KeyValuePair<string, float[]>> rows = new List<KeyValuePair<string, float[]>>();
            string[] lines = (text ?? string.Empty).Split('|');
            foreach (string part in lines)
            {
                string token = part.Trim();
                if (token.Length == 0) continue;

                int equals = token.IndexOf('=');
                // The test for zero also rejects an empty id.
                if (equals <= 0) return "« " + token + " » : il faut id=valeurs.";

                string id = token.Substring(0, equals).Trim();
                int columns;
                // The prefix fixes the column count. Any other id is rejected, so CheckRange and
                // ApplyTo only ever see these three shapes.
                if (id.StartsWith(CraftPrefix, StringComparison.Ordinal)) columns = 3;
                else if (id.StartsWith(FoodPrefix, StringComparison.Ordinal) || id == FieldId) columns = 1;
                else return "Ligne inconnue : « " + id + " » (craft.…, food.… ou field).";

                // Unlike NatureTable, a repeated id fails the whole line.
                foreach (KeyValuePair<string, float[]> seen in rows)
                    if (seen.Key == id) return "« " + id + " » est donné deux fois.";

                string[] numbers = token.Substring(equals + 1).Split('/');
                if (numbers.Length != columns)
                    return columns == 3
                        ? "« " + id + " » : trois nombres attendus (minutes/matière/produit)."
                        : "« " + id + " » : un nombre attendu.";

                float[] values = new float[columns];
                for (int c = 0; c < columns; c++)
                {
                    // float.TryParse accepts "NaN" and "Infinity". NaN compares false with every
                    // bound, so CheckRange alone would let it through.
                    if (!float.TryParse(numbers[c].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[c])
                        || float.IsNaN(values[c]) || float.IsInfinity(values[c]))
                        return "« " + id + " » : « " + numbers[c].Trim() + " » n'est pas un nombre.";
                }

                // Only bounds are checked here. Whether the building or food exists is left to
                // Problems, since parsing has no definitions to look in.
                string range = CheckRange(id, values);
                if (range != null) return range;

                rows.Add(new KeyValuePair<string, float[]>(id, values));
            }

            table = new ProductionTable(rows);
            return null;
        }

        /// <summary>Whether the values of one row lie within their bounds; the reason when they do not.</summary>
        private static string CheckRange(string id, float[] values)
        {
            if (id.StartsWith(CraftPrefix, StringComparison.Ordinal))
            {
                // Minutes must be whole because ApplyTo casts them to int: 90 passes, while 90.5
                // is rejected rather than cut to 90.
                if (values[0] < 1f || values[0] > 10080f || values[0] != (float)Math.Floor(values[0]))
                    return "« " + id + " » : la durée d'une fournée est un nombre entier de minutes, de 1 à 10080.";
                // Input may be zero, for a workshop that takes none. Output must be positive.
                if (values[1] < 0f || values[1] > 100f)
                    return "« " + id + " » : la matière prise doit être entre 0 et 100.";
                if (values[2] <= 0f || values[2] > 100f)
                    return "« " + id + " » : le produit rendu doit être entre 0 (exclu) et 100.";
                return null;
            }

            if (id == FieldId)
            {
                if (values[0] <= 0f || values[0] > 1000f)
                    return "« field » : la récolte d'un champ doit être entre 0 (exclu) et 1000.";
                return null;
            }

            // Reached for food rows only, since TryParse lets no other kind through.
            if (values[0] <= 0f || values[0] > 10f)
                return "« " + id + " » : la satiété doit être entre 0 (exclu) et 10.";
            return null;
        }

        /// <summary>The rows that do not fit the definitions, each as a sentence.</summary>
        public List<string> Problems(GameDefinitions definitions)
        {
            List<string> problems = new List<string>();
            foreach (KeyValuePair<string, float[]> row in _rows)
            {
                // A craft row must name a building with a Craft spec. Its input column must be
                // zero exactly when that spec has no input id.
                if (row.Key.StartsWith(CraftPrefix, StringComparison.Ordinal))
                {
                    string buildingId = row.Key.Substring(CraftPrefix.Length);
                    // Each row adds at most one sentence. Checking goes on, so every faulty row is
                    // listed.
                    if (!definitions.TryGetBuilding(buildingId, out BuildingDef building) || building.Craft == null)
                        problems.Add("Production : « " + buildingId + " » n'est pas un atelier.");
                    else if (building.Craft.InputResourceId == null && row.Value[1] > 0f)
                        problems.Add("Production : « " + buildingId + " » ne prend aucune matière.");
                    else if (building.Craft.InputResourceId != null && row.Value[1] <= 0f)
                        problems.Add("Production : « " + buildingId + " » doit prendre de la matière.");
                }
                else if (row.Key.StartsWith(FoodPrefix, StringComparison.Ordinal))
                {
                    string resourceId = row.Key.Substring(FoodPrefix.Length);
                    if (!definitions.TryGetResource(resourceId, out ResourceDef resource) || !resource.IsFood)
                        problems.Add("Production : « " + resourceId + " » n'est pas un aliment.");
                }
            }
            return problems;
        }

        /// <summary>Writes the table into the definitions; whatever has no row goes back to its base values.</summary>
        public void ApplyTo(GameDefinitions definitions)
        {
            IReadOnlyList<BuildingDef> buildings = definitions.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                CraftSpec craft = buildings[i].Craft;
                if (craft != null)
                {
                    // A workshop with no row goes back to its base values, so dropping a row
                    // undoes its override.
                    float[] values = Get(CraftPrefix + buildings[i].Id);
                    // CheckRange made this a whole number, so the cast loses nothing.
                    craft.MinutesPerOutput = values != null ? (int)values[0] : craft.BaseMinutesPerOutput;
                    craft.InputAmount = values != null ? values[1] : craft.BaseInputAmount;
                    craft.OutputAmount = values != null ? values[2] : craft.BaseOutputAmount;
                }

                CropSpec crop = buildings[i].Crop;
                if (crop != null)
                {
                    // The single field row sets the same yield on every building that has a
                    // CropSpec.
                    float[] values = Get(FieldId);
                    crop.Yield = values != null ? values[0] : crop.BaseYield;
                }
            }

            IReadOnlyList<ResourceDef> resources = definitions.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                ResourceDef resource = resources[i];
                // Only foods take nutrition overrides. A food row naming a non-food changes
                // nothing here and is reported by Problems.
                if (resource.IsFood)
                {
                    float[] values = Get(FoodPrefix + resource.Id);
                    resource.Nutrition = values != null ? values[0] : resource.BaseNutrition;
                }
            }
        }
    }

    /// <summary>
    /// One step of the research tree: what must already be known, what it
    /// costs and what it unlocks.
    /// </summary>
    public sealed class ResearchDef
    {
        /// <param name="cost">The materials finishing it takes.</param>
        public ResearchDef(string id, int stage, float knowledgeCost, params ResourceAmount[] cost)
        {
            Id = id;
            Stage = stage;
            KnowledgeCost = knowledgeCost;
            // A null cost becomes an empty array, so Cost is never null.
            Cost = cost ?? Array.Empty<ResourceAmount>();
        }

        /// <summary>The research id.</summary>
        public string Id { get; }

        /// <summary>The research that must be known before this one.</summary>
        public string[] RequiredIds { get; set; } = Array.Empty<string>();

        /// <summary>The buildings opened when this research is finished.</summary>
        public string[] UnlockedBuildingIds { get; set; } = Array.Empty<string>();

        /// <summary>Position in the research order.</summary>
        public int Index { get; internal set; } = -1;

        /// <summary>The resolved <see cref="RequiredIds"/>.</summary>
        public ResearchDef[] Required { get; internal set; } = Array.Empty<ResearchDef>();

        /// <summary>The resolved <see cref="UnlockedBuildingIds"/>.</summary>
        public BuildingDef[] Unlocks { get; internal set; } = Array.Empty<BuildingDef>();

        public int Stage { get; }

        /// <summary>Units of knowledge this research takes.</summary>
        public float KnowledgeCost { get; }

        /// <summary>The materials this research takes.</summary>
        public ResourceAmount[] Cost { get; }

        public int TargetAge { get; set; } = 2;

        public string[] AgeKeyBuildingIds { get; set; } = Array.Empty<string>();

        public BuildingDef[] UpgradedBuildings { get; internal set; } = Array.Empty<BuildingDef>();

        public BuildingDef[] AgeKeyBuildings { get; internal set; } = Array.Empty<BuildingDef>();

        public ResearchSkill Skill { get; set; }

        public float DurationHours { get; set; }

        public bool AdvancesAge { get; set; }

        public int KeyAge { get; internal set; }

        public bool IsKey { get; internal set; }
    }

    /// <summary>
    /// One thing the world is made of or asks of a person: a category, and
    /// for a food, its group and nutrition.
    /// </summary>
    public sealed class ResourceDef
    {
        public int Index { get; internal set; } = -1;

        public ResourceDef(string id, ResourceCategory category,
            FoodGroup foodGroup = FoodGroup.None, float nutrition = 0f)
        {
            Id = id;
            NameKey = "resource." + id;
            Category = category;
            FoodGroup = foodGroup;
            Nutrition = nutrition;
            // Kept so ProductionTable.ApplyTo can restore it. Nutrition above 1 makes the food
            // eaten in parts: nutrition 4 gives 4 meals per unit, taken 0.01 unit at a time.
            // Nutrition 0.5 or 1 gives one meal per unit, taken whole.
            BaseNutrition = nutrition;
        }

        /// <summary>The id resources are referred to by, e.g. <c>"food"</c>.</summary>
        public string Id { get; }

        /// <summary>The name key: <c>"resource."</c> followed by the id.</summary>
        public string NameKey { get; }

        public ResourceCategory Category { get; }

        /// <summary>What kind of food this is.</summary>
        public FoodGroup FoodGroup { get; }

        /// <summary>How many meals one unit is; the production table may override it.</summary>
        public float Nutrition { get; internal set; }

        /// <summary>The value as shipped, which <see cref="Nutrition"/> goes back to when no override is given.</summary>
        public float BaseNutrition { get; }

        /// <summary>More than one meal to the unit.</summary>
        public bool EatenInParts { get { return Nutrition > 1f; } }

        /// <summary>What one body may take at once when this is eaten: one unit,
        /// or one hundredth when it is eaten in parts.</summary>
        public float MealMinimum { get { return EatenInParts ? 0.01f : 1f; } }

        /// <summary>How many meals come out of one unit.</summary>
        public float MealsPerUnit { get { return EatenInParts ? Nutrition : 1f; } }

        /// <summary>The month this resource is harvested in, or null.</summary>
        public Moon? HarvestMoon { get; set; }

        public bool IsFood { get { return Category == ResourceCategory.Food; } }
    }

    /// <summary>
    /// One line of a requirement table: a resource and how much there is of it.
    /// </summary>
    public readonly struct ResourceAmount
    {
        public readonly string ResourceId;
        public readonly float Amount;

        public ResourceAmount(string resourceId, float amount)
        {
            ResourceId = resourceId;
            Amount = amount;
        }
    }

    /// <summary>
    /// A level number: <c>1.0</c>, <c>1.1</c>, <c>2.0</c>, <c>3.1</c>.
    /// Comparable and orderable.
    /// </summary>
    public readonly struct LevelNumber : IEquatable<LevelNumber>, IComparable<LevelNumber>
    {
        public readonly int Major;
        public readonly int Minor;

        public LevelNumber(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        /// <summary>The first level, 1.0.</summary>
        public static LevelNumber Start { get { return new LevelNumber(1, 0); } }

        public bool Equals(LevelNumber other) { return Major == other.Major && Minor == other.Minor; }

        public override bool Equals(object obj) { return obj is LevelNumber other && Equals(other); }

        /// <summary>
        /// Distinct levels can share a hash: 1.1000 and 2.0 both give 2000. Equals still tells them
        /// apart.
        /// </summary>
        public override int GetHashCode() { return Major * 1000 + Minor; }

        public int CompareTo(LevelNumber other)
        {
            // Major first, then Minor as integers, so 1.10 sorts after 1.9 and ToString writes it
            // "1.10".
            return Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);
        }

        public static bool operator ==(LevelNumber a, LevelNumber b) { return a.Equals(b); }
        public static bool operator !=(LevelNumber a, LevelNumber b) { return !a.Equals(b); }
        public static bool operator <(LevelNumber a, LevelNumber b) { return a.CompareTo(b) < 0; }
        public static bool operator >(LevelNumber a, LevelNumber b) { return a.CompareTo(b) > 0; }
        public static bool operator <=(LevelNumber a, LevelNumber b) { return a.CompareTo(b) <= 0; }
        public static bool operator >=(LevelNumber a, LevelNumber b) { return a.CompareTo(b) >= 0; }

        public override string ToString() { return Major + "." + Minor; }
    }

    /// <summary>
    /// One village level's targets.
    /// </summary>
    public sealed class VillageLevelDef
    {
        public VillageLevelDef(LevelNumber target)
        {
            Target = target;
        }

        public LevelNumber Target { get; }

        public int MinPopulation { get; set; }

        public float PrimaryAmount { get; set; }

        public float SecondaryAmount { get; set; }

        public int MinBuildings { get; set; }

        public float MinFoodReserveDays { get; set; }

        public string[] UnlockedBuildingIds { get; set; } = Array.Empty<string>();
    }
}
