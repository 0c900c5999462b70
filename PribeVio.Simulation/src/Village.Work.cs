/*
 * Keeps the village's work and stock accounts. Stock that callers may draw is worked out from each
 * storage's available amount, less a winter reserve on warehouses until that reserve opens. Hiring
 * and release pick a building and a mimo and then go through ChangeWorkplace. Output estimates and
 * harvest rates multiply per-resource factors for moon, biome and stone tools, with the moon light
 * cached once per clock tick. The remaining properties recount evtador, buildings or storages each
 * time they are read, so every reading is current but costs a full loop. The constructor wires the
 * clock, stockpile, production log, pathfinder, tutorial and player actions around the given map
 * and definitions.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation;

/// <summary>The whole simulated village: map, evtador, buildings and stockpile.</summary>
public sealed partial class Village
{
    public string Name { get; set; } = "Village des evtador";
    public SettingsOverrides Rules { get; internal set; } = new();
    /// <summary>
    /// Only this class sets it: it starts at LevelNumber.Start and RestoreLegacyLevel writes the
    /// given level without any check.
    /// </summary>
    internal LevelNumber LegacyLevel { get; private set; } = LevelNumber.Start;
    internal void RestoreLegacyLevel(LevelNumber level) { LegacyLevel = level; }
    public Relationships Relationships { get; } = new();
    public SimulationEventLog Events { get; } = new();
    public Festival Festival { get; } = new();
    public Mourning Mourning { get; } = new();
    /// <summary>Tiles a memorial stands on.</summary>
    private readonly List<GridPos> _memorialTiles = new();
    private readonly List<ResourceNode> _memorialTrees = new();

    /// <summary>What the warehouses hold of a resource beyond the winter reserve, or all of it once the reserve is open.</summary>
    public float WarehouseSpare(ResourceDef resource)
    {
        // Sums only warehouse storages. Example: warehouses hold 30 wood with a winter reserve of
        // 20 wood, so the spare is 10. With a reserve of 50 the result is clamped to 0, not -20.
        float stored = 0f;
        for (int i = 0; i < _storages.Count; i++)
        {
            if (IsWarehouseStorage(_storages[i])) stored += _storages[i].Available(resource);
        }
        return IsWinterReserveOpen ? stored : Math.Max(0f, stored - WinterReserve(resource));
    }

    /// <summary>
    /// Caps a single store's draw. The full available amount is returned whenever there is nothing
    /// to protect: the store is empty, the reserve is open, the store is not a warehouse, the
    /// resource has no reserve, or the store is draining that resource. Otherwise the result is the
    /// smaller of its stock and the village-wide spare. Example: 40 in the store and a spare of 10
    /// gives 10.
    /// </summary>
    internal float Usable(Storage storage, ResourceDef resource)
    {
        float available = storage.Available(resource);
        if (available <= 0f || IsWinterReserveOpen || !IsWarehouseStorage(storage) || WinterReserve(resource) <= 0f || storage.IsDraining(resource)) return available;
        return Math.Min(available, WarehouseSpare(resource));
    }

    /// <summary>What the village can take of a resource: every store's unreserved stock, warehouses only above the winter reserve.</summary>
    public float AvailableInStorages(ResourceDef resource)
    {
        // The warehouses are counted once through WarehouseSpare, since each Usable caps at the village-wide spare.
        float total = WarehouseSpare(resource);
        // Stores that are not warehouses count in full, since no reserve applies to them.
        for (int i = 0; i < _storages.Count; i++)
        {
            if (!IsWarehouseStorage(_storages[i])) total += _storages[i].Available(resource);
        }
        return total;
    }

    /// <summary>Everything held of a resource, reserved and winter stock included.</summary>
    public float StockedInStorages(ResourceDef resource) => Stockpile.Get(resource);

    /// <summary>Takes up to <paramref name="amount"/> of the usable stock; returns what was taken.</summary>
    internal float TakeFromStorages(ResourceDef resource, float amount)
    {
        float taken = 0f;
        // Walks the stores in list order and stops once the remainder is within Epsilon. An amount
        // at or below Epsilon takes nothing and returns 0.
        for (int i = 0; i < _storages.Count && amount - taken > Epsilon; i++)
        {
            // Usable is evaluated afresh for each store, after the earlier takes, so a warehouse's
            // cap reflects what previous warehouses already gave up.
            taken += _storages[i].Take(resource, Math.Min(amount - taken, Usable(_storages[i], resource)));
        }
        return taken;
    }

    /// <summary>
    /// A warehouse meal must also fit above the reserve: at least one food needs a usable amount of
    /// at least its MealMinimum. A store without a free meal is refused before any food is checked.
    /// </summary>
    internal bool HasUsableMeal(Storage storage)
    {
        if (!storage.HasFreeMeal) return false;
        if (IsWinterReserveOpen || !IsWarehouseStorage(storage)) return true;
        var foods = Definitions.FoodResources;
        for (int i = 0; i < foods.Count; i++)
        {
            if (Usable(storage, foods[i]) >= foods[i].MealMinimum) return true;
        }
        return false;
    }

    /// <summary>
    /// Both properties return the backing arrays themselves, so a caller's writes land directly in
    /// the village's reserve and share data.
    /// </summary>
    internal float[] WinterReserveArray { get { return _winterReserve; } }
    internal int[] WinterShareArray { get { return _winterShare; } }

    /// <summary>
    /// A null resource or a negative index is ignored. The arrays are ensured before the write, and
    /// a negative amount is stored as 0.
    /// </summary>
    internal void RestoreWinterReserve(ResourceDef? resource, float amount)
    {
        if (resource == null || resource.Index < 0) return;
        EnsureWinterReserve();
        _winterReserve[resource.Index] = Math.Max(0f, amount);
    }

    /// <summary>
    /// Does nothing for a null resource or a floor of zero or less. Otherwise each season from
    /// Spring up to, but not including, Winter gets OldFloorShare. Outside Spring the reserve is
    /// set to the floor, capped by what is stocked: a floor of 50 with 30 in store reserves 30.
    /// </summary>
    internal void MigrateWinterFloor(ResourceDef? resource, float floor)
    {
        if (resource == null || floor <= 0f) return;
        for (var season = Season.Spring; season < Season.Winter; season++) SetWinterShare(resource, season, OldFloorShare);
        if (Season != Season.Spring) RestoreWinterReserve(resource, Math.Min(floor, StockedInStorages(resource)));
    }

    /// <summary>
    /// Fills the list with one entry per building kind that has job slots and at least one
    /// finished, standing building other than the Center. Staffed counts a building's own workers
    /// plus those it has lent out.
    /// </summary>
    public void JobSummaries(List<JobSummary> into)
    {
        into.Clear();
        foreach (var def in Definitions.Buildings)
        {
            if (def.JobSlots <= 0) continue;
            int buildings = 0, staffed = 0, openings = 0, lent = 0;
            for (int i = 0; i < _buildings.Count; i++)
            {
                var b = _buildings[i];
                if (!ReferenceEquals(b.Def, def) || ReferenceEquals(b, Center) || b.IsUnderConstruction || b.IsDemolished) continue;
                buildings++;
                staffed += b.OwnWorkerCount + b.LentOut.Count;
                lent += b.LentOut.Count;
                openings += b.JobSlots;
            }
            if (buildings > 0) into.Add(new JobSummary(def, buildings, staffed, openings, lent));
        }
        // An insertion sort by JobPriority, ascending. The strict comparison keeps kinds with
        // equal priority in definition order.
        for (int i = 1; i < into.Count; i++)
        {
            var item = into[i];
            int p = JobPriority(item.Def);
            int j = i - 1;
            while (j >= 0 && JobPriority(into[j].Def) > p)
            {
                into[j + 1] = into[j];
                j--;
            }
            into[j + 1] = item;
        }
    }

    /// <summary>Hires someone unemployed into the <paramref name="def"/> building with the fewest staff.</summary>
    public Mimo? AssignWorkerTo(BuildingDef def)
    {
        // Among buildings of this kind with free jobs, the one with the lowest Staff wins, and the
        // first in the list keeps a tie. AssignWorker then does the hiring and returns null when
        // it hires no one.
        Building? target = null;
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            if (!ReferenceEquals(b.Def, def) || ReferenceEquals(b, Center) || b.FreeJobs <= 0) continue;
            if (target == null || Staff(b) < Staff(target)) target = b;
        }
        return target == null ? null : AssignWorker(target);
    }

    /// <summary>Sends one worker home from the most staffed building of that kind; village members go first so a lent worker keeps their job.</summary>
    public bool UnassignWorkerFrom(BuildingDef def)
    {
        // The >= comparison makes the last of equally staffed buildings the target. Returns false
        // when no building of the kind has staff.
        Building? target = null;
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            if (!ReferenceEquals(b.Def, def) || ReferenceEquals(b, Center) || Staff(b) == 0) continue;
            if (target == null || Staff(b) >= Staff(target)) target = b;
        }
        if (target == null) return false;
        var workers = target.Workers;
        // Scans from the end of the worker list, skipping workers borrowed from elsewhere
        // (LentFrom set), and releases the last own worker found.
        for (int i = workers.Count - 1; i >= 0; i--)
        {
            if (workers[i].LentFrom != null) continue;
            return UnassignWorker(workers[i]);
        }
        // With no own worker left on site, the most recently lent-out worker is released instead.
        return target.LentOut.Count > 0 && UnassignWorker(target.LentOut[target.LentOut.Count - 1]);
    }

    /// <summary>Whether any construction site still misses some of this resource.</summary>
    public bool SitesNeed(ResourceDef resource)
    {
        // Standing construction sites are scanned cost entry by cost entry. Resources are matched
        // by Id rather than by reference, and a site counts only while Missing for that entry is
        // above zero.
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            if (!b.IsConstructionSite || b.IsDemolished) continue;
            var cost = b.Def.Cost;
            for (int c = 0; c < cost.Length; c++)
            {
                if (cost[c].ResourceId == resource.Id && b.Missing(c) > 0f) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The village log always records the amount; the building's own tally is updated only when a
    /// building is given.
    /// </summary>
    internal void RecordOutput(Building? building, ResourceDef resource, float amount)
    {
        Production.Record(resource, amount);
        building?.RecordProduced(amount);
    }

    internal void CloseProductionDays()
    {
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            // Only standing buildings with job slots, other than the Center, close their day, each
            // with the number of workers on it now.
            if (b.JobSlots > 0 && !ReferenceEquals(b, Center) && !b.IsDemolished) b.CloseProductionDay(b.Workers.Count);
        }
    }

    /// <summary>
    /// Lent-out workers still count toward the building that lends them.
    /// </summary>
    private static int Staff(Building building) { return building.OwnWorkerCount + building.LentOut.Count; }

    /// <summary>Every resource a building's work makes, its own book entries: the rotation for a field.</summary>
    public void JobProducts(BuildingDef def, List<ResourceDef> into)
    {
        into.Clear();
        // A building kind that is not a farm yields just its main product, or nothing when it has
        // none.
        if (def.Farm == null) { var mainEntry = MainProduct(def); if (mainEntry != null) into.Add(mainEntry); return; }
        for (int i = 0; i < _buildings.Count; i++)
        {
            var b = _buildings[i];
            if (!ReferenceEquals(b.Def, def) || b.IsUnderConstruction || b.IsDemolished) continue;
            // Each finished, standing farm adds its current crop or its herd's product for its
            // specialty. Any other FarmKind adds nothing, and Contains keeps each resource listed
            // once.
            var product = b.FarmKind == FarmKind.Crops ? FarmCrop(b)
                : b.FarmKind == FarmKind.Livestock ? def.Farm.Pen.Herd.ProductFor(b.Specialty).Resource
                : null;
            if (product != null && !into.Contains(product)) into.Add(product);
        }
    }

    /// <summary>The resource a job of this building makes: its craft's output, its field's crop, or its harvested node's resource.</summary>
    public ResourceDef? MainProduct(BuildingDef def)
    {
        // The checks run in a fixed order: a craft's output wins over a farm's crop, and both win
        // over the first harvest node.
        if (def.Craft != null) return def.Craft.Output;
        if (def.Farm != null) return def.Farm.Field.Crop.Crop;
        if (def.HarvestNodeIds.Length > 0) return Definitions.Node(def.HarvestNodeIds[0]).Resource;
        return null;
    }

    /// <summary>A steady-hands estimate of what a building's workplace makes per day with that many workers on it. Uses the harvest time for the living resource here, so the reading matches what is earned even where the moon or the soil slows things down.</summary>
    public float EstimatedDailyOutput(BuildingDef def, int workers)
    {
        // The working day is (WorkEndHour - WorkStartHour) * 60 minutes. Example for a craft: 2
        // workers, a 480-minute day, 60 minutes per output and 1 unit per output give 2 * 480 / 60
        // * 1 = 16.
        if (workers <= 0) return 0f;
        float minutesOfWork = (Settings.WorkEndHour - Settings.WorkStartHour) * 60f;
        if (def.Craft != null) return def.Craft.MinutesPerOutput <= 0 ? 0f : workers * minutesOfWork / def.Craft.MinutesPerOutput * def.Craft.OutputAmount;
        if (def.HarvestNodeIds.Length == 0) return 0f;
        var node = Definitions.Node(def.HarvestNodeIds[0]);
        int minutesPerUnit = node.HarvestMinutesPerUnit;
        // The nature table row keyed by the node and 1 overrides the node's harvest minutes when
        // it gives a positive value.
        if (Settings.Nature.TryGet(NatureTable.RowId(node.Id, 1), out var budding) && budding.HarvestMinutes > 0) minutesPerUnit = budding.HarvestMinutes;
        // The result scales by HarvestMultiplier only. Tiredness, tools and level factors are not
        // part of this estimate.
        return minutesPerUnit <= 0 ? 0f : workers * minutesOfWork / minutesPerUnit * HarvestMultiplier(node.Resource);
    }

    private readonly List<HiddenGift> _hiddenGifts = new();
    private readonly List<string> _giftTriggers = new();
    private readonly List<GiftClaim> _pendingGiftClaims = new();
    private int _nextGiftId = 1;
    private long _lastKnowledgeGiftTick = -1;

    private readonly List<Offering> _pendingOfferings = new();
    /// <summary>Offerings made and not yet reported to the server.</summary>
    public IReadOnlyList<Offering> PendingOfferings => _pendingOfferings;
    /// <summary>
    /// The same list as PendingOfferings, handed out mutable for internal callers.
    /// </summary>
    internal List<Offering> PendingOfferingList => _pendingOfferings;
    private readonly List<Building> _monuments = new();
    private readonly List<Building> _amenities = new();
    private readonly List<SeasonReport> _pastSeasons = new(4);
    private readonly List<SeasonReport> _freeReports = new(4);
    private readonly List<int> _populationHistory = new(2048);
    private readonly List<TradeShipment> _trades = new();
    private int _nextTradeId = 1;
    private int _age = 1;
    private readonly List<ResourceDef> _producedScratch = new();
    /// <summary>
    /// The three factors multiply. Example: moon 1.2, biome 1.5 and skill 1.1 give 1.98.
    /// </summary>
    public float HarvestMultiplier(ResourceDef resource) { return MoonHarvestMultiplier(resource) * BiomeHarvestMultiplier(resource) * SkillHarvestMultiplier(resource); }
    public float TiredWorkFactor(Building? workplace)
    {
        if (workplace == null) return 1f;
        var workers = workplace.Workers;
        if (workers.Count == 0) return 1f;
        // Tiredness slows work in proportion to the tired share. Example: a slowdown of 0.5 with 1
        // of 4 workers tired gives 1 - 0.5 * 1 / 4 = 0.875. The checks above return 1 before the
        // division for a missing or empty workplace.
        return 1f - Settings.TiredWorkSlowdown * TiredWorkerCount(workplace) / workers.Count;
    }

    /// <summary>Everything that sets how fast a workplace produces right now: tiredness, the tools a tool user holds, and the education of whoever is there.</summary>
    public float WorkPace(Building? workplace) { return TiredWorkFactor(workplace) * ToolsWorkFactor(workplace) * EducationWorkFactor(workplace); }

    /// <summary>How much extra a workplace harvests for its level: nothing where the harvest does not grow with level, a bonus per level above the first otherwise.</summary>
    public float LevelHarvestFactor(Building? workplace)
    {
        if (workplace == null || !workplace.Def.HarvestGrowsWithLevel) return 1f;
        // Example: a bonus of 0.25 at level 3 gives 1 + 0.25 * 2 = 1.5. Level 1 or lower gives 1.
        return 1f + Settings.UpgradedHarvestBonus * Math.Max(0, workplace.Level - 1);
    }

    /// <summary>How much of the pace is tools: the setting's bonus times the share of the workers who have tools today.</summary>
    public float ToolsWorkFactor(Building? workplace)
    {
        if (workplace == null) return 1f;
        var workers = workplace.Workers;
        if (workers.Count == 0) return 1f;
        // Example: a bonus of 0.5 with 2 of 4 workers equipped gives 1 + 0.5 * 2 / 4 = 1.25. An
        // empty workplace returns 1, which avoids dividing by zero.
        return 1f + Settings.ToolsWorkBonus * EquippedWorkerCount(workplace) / workers.Count;
    }

    /// <summary>How many of the people on this site have their tools today.</summary>
    public int EquippedWorkerCount(Building? workplace)
    {
        if (workplace == null) return 0;
        var workers = workplace.Workers;
        // Tools are checked for the current clock day, so yesterday's tools do not count.
        int day = Clock.Day;
        int equipped = 0;
        for (int i = 0; i < workers.Count; i++) if (workers[i].HasToolsOn(day)) equipped++;
        return equipped;
    }

    /// <summary>Whether a job of this building uses tools: a craft, a farm or a harvest, but not the market.</summary>
    public static bool UsesTools(BuildingDef def)
    {
        // Only buildings with job slots qualify, and a market is excluded even when it has a craft
        // or a harvest.
        return def.JobSlots > 0 && !def.IsMarket && (def.Craft != null || def.Farm != null || def.HarvestNodeIds.Length > 0);
    }

    /// <summary>How many of the people on this site are tired.</summary>
    public static int TiredWorkerCount(Building? workplace)
    {
        if (workplace == null) return 0;
        var workers = workplace.Workers;
        int tired = 0;
        for (int i = 0; i < workers.Count; i++) if (workers[i].IsTired) tired++;
        return tired;
    }
    // The moons' light, cached for the tick so it is not recomputed for every harvest.
    private long _moonTick = -1;
    /// <summary>
    /// Only food gains the bonus, and only while _hasStoneTools is set.
    /// </summary>
    public float SkillHarvestMultiplier(ResourceDef? resource) { return _hasStoneTools && resource != null && resource.Category == ResourceCategory.Food ? 1f + Settings.StoneToolsHarvestBonus : 1f; }
    public float MoonHarvestMultiplier(ResourceDef? resource)
    {
        // Resources without a harvest moon are unaffected. Both moons' illumination is recomputed
        // at most once per clock tick.
        if (resource?.HarvestMoon == null) return 1f;
        long tick = Clock.Tick;
        if (_moonTick != tick)
        {
            _moonTick = tick;
            _blueIllumination = Core.Sky.Illumination(Moon.Blue, tick);
            _redIllumination = Core.Sky.Illumination(Moon.Red, tick);
        }
        // Any moon other than Blue reads the red value.
        float illumination = resource.HarvestMoon == Moon.Blue ? _blueIllumination : _redIllumination;
        // Interpolates linearly between the two settings. Example: a min of 0.5, a max of 1.5 and
        // an illumination of 0.25 give 0.5 + 1.0 * 0.25 = 0.75.
        return Settings.MoonHarvestMin + (Settings.MoonHarvestMax - Settings.MoonHarvestMin) * illumination;
    }
    public float BiomeHarvestMultiplier(ResourceDef? resource)
    {
        if (resource == null) return 1f;
        // Resources are compared by reference. Primary is checked first, so it wins if the biome's
        // primary and secondary resource are the same.
        if (ReferenceEquals(resource, PrimaryResource)) return Settings.PrimaryHarvestFactor;
        if (ReferenceEquals(resource, SecondaryResource)) return Settings.SecondaryHarvestFactor;
        return 1f;
    }
    public SimulationSettings Settings { get; private set; }

    public WorldMap Map { get; }
    public GameClock Clock { get; }
    public DeterministicRandom Random { get; }
    internal DeterministicRandom MovementRandom { get; }
    internal DeterministicRandom SocialRandom { get; }
    public Stockpile Stockpile { get; }
    public ProductionLog Production { get; }
    public GameDefinitions Definitions { get; }

    private readonly List<Building> _buildings = new();
    /// <summary>
    /// The id index behind TryGetBuilding, held next to the ordered _buildings list.
    /// </summary>
    private readonly Dictionary<int, Building> _buildingsById = new();
    private readonly List<Storage> _storages = new();
    private readonly List<Mimo> _evtador = new();
    private readonly HashSet<string> _namesInUse = new();
    private readonly List<Mimo> _cutOffEvtador = new();

    public IReadOnlyList<Storage> Storages { get { return _storages; } }
    public Pathfinder Pathfinder { get; }
    public int MapVersion { get; internal set; }
    public IReadOnlyList<Building> Buildings { get { return _buildings; } }
    public bool TryGetBuilding(int id, out Building? building) { return _buildingsById.TryGetValue(id, out building); }
    public IReadOnlyList<Mimo> Evtador { get { return _evtador; } }
    public Building Center { get; internal set; }
    public IReadOnlyList<Household> Households { get { return _households; } }
    public IReadOnlyList<string> Memories { get { return _memories; } }
    public Tutorial Tutorial { get; }
    private readonly List<Household> _households = new();
    internal bool AssignmentsDirty { get; set; } = true;
    internal readonly List<Mimo> LeavingScratch = new();
    private readonly List<string> _memories = new();
    private int _lastFoodShortageDay = -1;
    internal int LandTileCount = -1;
    /// <summary>
    /// The given map is asked to reserve node slots, and Clock is built from startTick before
    /// Production, which is given that clock. The stockpile receives the village's _storages list
    /// itself, and Production is sized to the number of resource definitions. Actions is created
    /// last, after every other member.
    /// </summary>
    internal Village(GameDefinitions definitions, SimulationSettings settings, WorldMap map, int seed, BiomeType biome, DeterministicRandom random, DeterministicRandom movementRandom, DeterministicRandom socialRandom, long startTick)
    {
        Seed = seed;
        Biome = biome;
        Definitions = definitions;
        Settings = settings;
        Map = map;
        map.ReserveNodeSlots();
        Random = random;
        MovementRandom = movementRandom;
        SocialRandom = socialRandom;
        Clock = new GameClock(startTick);
        Stockpile = new Stockpile(definitions, _storages);
        Production = new ProductionLog(Clock, definitions.Resources.Count);
        Pathfinder = new Pathfinder(map, settings);
        Tutorial = new Tutorial(this);
        ApplyNatureTable();
        Settings.ProductionGrid.ApplyTo(Definitions);
        Actions = new PlayerActions(this);
    }
    /// <summary>The way to change the village on a player's behalf.</summary>
    public PlayerActions Actions { get; }
    public bool IsPaused { get; set; }
    public int Seed { get; }
    public BiomeType Biome { get; }

    /// <summary>The main resource of this place's biome.</summary>
    public ResourceDef PrimaryResource { get { return Definitions.BiomePrimary(Biome); } }
    public ResourceDef SecondaryResource { get { return Definitions.BiomeSecondary(Biome); } }

    /// <summary>How many days this mimo lives, fixed by its id and the village seed.</summary>
    public int LifespanOf(Mimo mimo)
    {
        // Multiplication binds tighter than ^, so the id and seed products are combined by XOR and
        // then mixed with shifts and multiplies that wrap modulo 2^32. The same id and seed always
        // give the same lifespan.
        uint hash = (uint)mimo.Id * 2654435761u ^ (uint)Seed * 40503u;
        hash ^= hash >> 15;
        hash *= 2246822519u;
        hash ^= hash >> 13;
        hash *= 3266489917u;
        hash ^= hash >> 16;
        // Maps the hash into [min, max]. Example: with min 100 and max 120 the span is 21, so
        // results run from 100 to 120. When max is below min the span is clamped to 1 and every
        // mimo gets the minimum.
        int span = Math.Max(1, Settings.LifespanMaxDays - Settings.LifespanMinDays + 1);
        return Settings.LifespanMinDays + (int)(hash % (uint)span);
    }

    /// <summary>A repeatable chance in [0, 1) for two numbers, the village seed and a salt.</summary>
    internal float HashChance(int x, int y, uint salt)
    {
        // Shifts bind tighter than ^, so each step XORs the hash with its own shifted copy.
        uint hash = (uint)x * 2654435761u ^ (uint)y * 2246822519u ^ (uint)Seed * 40503u ^ salt;
        hash = (hash ^ hash >> 15) * 2246822519u;
        hash = (hash ^ hash >> 13) * 3266489917u;
        // Keeps the low 24 bits and divides by 2^24, giving a value at least 0 and below 1.
        return ((hash ^ hash >> 16) & 0xFFFFFFu) / 16777216f;
    }

    public int Population { get { return _evtador.Count; } }
    public bool IsLost { get { return _evtador.Count == 0; } }
    public int HousingCapacity
    {
        get
        {
            int capacity = 0;
            for (int i = 0; i < _buildings.Count; i++) capacity += _buildings[i].HousingCapacity;
            return capacity;
        }
    }
    public int AdultPopulation
    {
        get
        {
            int adults = 0;
            for (int i = 0; i < _evtador.Count; i++) if (_evtador[i].IsAdult) adults++;
            return adults;
        }
    }
    public int ChildPopulation { get { return _evtador.Count - AdultPopulation; } }
    /// <summary>
    /// Only adults count against housing, and the result never drops below 0.
    /// </summary>
    public int FreeHousing { get { return Math.Max(0, HousingCapacity - AdultPopulation); } }
    public float AverageHappiness
    {
        get
        {
            // An empty village reads 0 rather than dividing by zero.
            if (_evtador.Count == 0) return 0f;
            float total = 0f;
            for (int i = 0; i < _evtador.Count; i++) total += _evtador[i].Happiness;
            return total / _evtador.Count;
        }
    }
    /// <summary>
    /// Children never count as unemployed.
    /// </summary>
    public static bool IsUnemployed(Mimo mimo) { return mimo.IsAdult && mimo.Workplace == null; }
    public int BoredCount
    {
        get
        {
            int bored = 0;
            for (int i = 0; i < _evtador.Count; i++) if (IsUnemployed(_evtador[i]) && _evtador[i].Boredom >= Mimo.BoredThreshold) bored++;
            return bored;
        }
    }

    /// <summary>How many unemployed evtador are on their way out of boredom, and the days until the first of them leaves (-1 if none).</summary>
    public int LeavingOutOfBoredom(out int daysLeft)
    {
        int count = 0, most = 0;
        for (int i = 0; i < _evtador.Count; i++)
        {
            var m = _evtador[i];
            if (m.BoredDays == 0 || !IsUnemployed(m)) continue;
            count++;
            most = Math.Max(most, m.BoredDays);
        }
        // The mimo bored the longest sets the countdown, floored at 1. Example: 5 days allowed and
        // a longest run of 3 give 2; a run of 7 still gives 1.
        daysLeft = count > 0 ? Math.Max(1, Settings.BoredDaysBeforeDeparture - most) : -1;
        return count;
    }

    public bool HasWater
    {
        get
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                // Only a finished building with a positive water range counts.
                if (_buildings[i].Def.WaterRange > 0 && !_buildings[i].IsUnderConstruction) return true;
            }
            return false;
        }
    }

    /// <summary>How many evtador are thirsty, and the days until the first of them dies (-1 if none).</summary>
    public int DyingOfThirst(out int daysLeft)
    {
        int count = 0, most = 0;
        for (int i = 0; i < _evtador.Count; i++)
        {
            // Counts children as well as adults, unlike the hunger count below.
            if (_evtador[i].ThirstyDays == 0) continue;
            count++;
            most = Math.Max(most, _evtador[i].ThirstyDays);
        }
        // The +1 leaves a day's grace. Example: 3 days before death and a longest thirst of 1 give
        // 3.
        daysLeft = count > 0 ? Math.Max(1, Settings.ThirstDaysBeforeDeath + 1 - most) : -1;
        return count;
    }

    /// <summary>
    /// Reports every construction site when no builders exist, and 0 when any builder does.
    /// </summary>
    public int SitesWithoutBuilders { get { return BuilderCount <= 0 ? ConstructionSiteCount : 0; } }

    /// <summary>How many adults are on their way out of hunger, and the days until the first of them leaves (-1 if none).</summary>
    public int LeavingOutOfHunger(out int daysLeft)
    {
        int count = 0, most = 0;
        for (int i = 0; i < _evtador.Count; i++)
        {
            var m = _evtador[i];
            // Only adults count toward leaving out of hunger.
            if (m.HungryDays == 0 || !m.IsAdult) continue;
            count++;
            most = Math.Max(most, m.HungryDays);
        }
        daysLeft = count > 0 ? Math.Max(1, Settings.HungryDaysBeforeDeparture - most) : -1;
        return count;
    }

    public int UnemployedCount
    {
        get
        {
            int unemployed = 0;
            for (int i = 0; i < _evtador.Count; i++) if (IsUnemployed(_evtador[i])) unemployed++;
            return unemployed;
        }
    }

    /// <summary>Hires the unemployed mimo nearest to the building's entry.</summary>
    public Mimo? AssignWorker(Building? building)
    {
        // Demolished buildings and full buildings are refused and return null.
        if (building == null || building.IsDemolished || building.FreeJobs <= 0) return null;
        Mimo? nearest = null;
        int nearestDistance = int.MaxValue;
        for (int i = 0; i < _evtador.Count; i++)
        {
            var m = _evtador[i];
            if (!IsUnemployed(m)) continue;
            // Chebyshev distance treats diagonal steps like straight ones. A tie keeps the earlier
            // mimo in the list.
            int distance = m.Tile.ChebyshevDistance(building.EntryTile);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = m;
            }
        }
        if (nearest != null) ChangeWorkplace(nearest, building);
        return nearest;
    }

    public bool AutoAssignNewEvtador { get; set; }

    /// <summary>The open job a new worker would take: food jobs first while the food reserve is short, then the highest priority job with the most openings.</summary>
    public Building? AutoJobFor(Mimo mimo)
    {
        // While the food reserve lasts fewer days than the setting, pass 0 looks only at food
        // jobs. Pass 1, which runs when pass 0 finds nothing or is skipped, looks at every job.
        bool foodFirst = FoodReserveDays < Settings.AutoJobFoodFirstDays;
        Building? best = null;
        for (int pass = foodFirst ? 0 : 1; pass < 2 && best == null; pass++)
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                var b = _buildings[i];
                if (ReferenceEquals(b, Center) || b.FreeJobs <= 0) continue;
                if (pass == 0 && b.Def.JobCategory != JobCategory.Food) continue;
                if (best == null) { best = b; continue; }
                int priority = JobPriority(b.Def);
                int bestPriority = JobPriority(best.Def);
                // A lower JobPriority value wins. Equal priority goes to more free jobs, and any
                // remaining tie keeps the earlier building.
                if (priority < bestPriority || priority == bestPriority && b.FreeJobs > best.FreeJobs) best = b;
            }
        }
        return best;
    }

    internal bool TryAutoAssign(Mimo mimo)
    {
        if (!IsUnemployed(mimo)) return false;
        var job = AutoJobFor(mimo);
        if (job == null) return false;
        ChangeWorkplace(mimo, job);
        return true;
    }

    public bool UnassignWorker(Mimo? mimo)
    {
        if (mimo == null || mimo.Workplace == null) return false;
        // The loan record is dropped before the workplace is cleared.
        ForgetLoan(mimo);
        ChangeWorkplace(mimo, null);
        return true;
    }

    public float StoredNutrition
    {
        get
        {
            float total = 0f;
            var foods = Definitions.FoodResources;
            for (int s = 0; s < _storages.Count; s++)
            {
                // Counts all stock, reserved and winter stock included, weighted by each food's
                // nutrition.
                for (int f = 0; f < foods.Count; f++) total += _storages[s].Get(foods[f]) * foods[f].Nutrition;
            }
            return total;
        }
    }

    public float FoodReserveDays
    {
        get
        {
            // Daily use is population * SatietyDecayPerHour * 24. Example: 10 evtador at 0.5 per
            // hour use 120 a day, so 600 stored lasts 5 days. An empty village reads
            // float.MaxValue.
            float perDay = _evtador.Count * Settings.SatietyDecayPerHour * 24f;
            return perDay > 0f ? StoredNutrition / perDay : float.MaxValue;
        }
    }

    public Season Season { get { return Settings.SeasonOf(Clock.Day); } }
    public int DayOfSeason { get { return Settings.DayOfSeason(Clock.Day); } }
    public int DaysLeftInSeason { get { return Settings.SeasonLengthDays - DayOfSeason; } }
    public Season NextSeason { get { return SimulationSettings.Next(Season); } }
    public int Year { get { return Settings.YearOf(Clock.Day); } }
    public bool IsWinter { get { return Season == Season.Winter; } }
    public int DaysUntilWinter { get { return Settings.DaysUntilWinter(Clock.Day); } }
    /// <summary>
    /// In winter only the days left in the season count; at any other time a full season length is
    /// used.
    /// </summary>
    public int WinterDaysAhead { get { return IsWinter ? DaysLeftInSeason : Settings.SeasonLengthDays; } }
    public float WinterHarvestPerDay { get { return EstimatedNutritionPerDay(Season.Winter); } }
    public float WinterFoodDays
    {
        get
        {
            // The estimated winter harvest is netted off daily use. When the harvest covers it,
            // the result is float.MaxValue.
            float perDay = _evtador.Count * Settings.SatietyDecayPerHour * 24f - WinterHarvestPerDay;
            return perDay > 0f ? StoredNutrition / perDay : float.MaxValue;
        }
    }
    public bool IsReadyForWinter { get { return WinterFoodDays >= WinterDaysAhead; } }

    public float HeatingWoodPerNight
    {
        get
        {
            float total = 0f;
            for (int i = 0; i < _buildings.Count; i++)
            {
                var b = _buildings[i];
                // Only finished buildings whose definition offers housing burn wood.
                if (b.Def.HousingCapacity > 0 && !b.IsUnderConstruction) total += HeatingWoodFor(b);
            }
            return total;
        }
    }

    /// <summary>The wood a house burns per night: less for residents dressed today and for a house that keeps warm in winter.</summary>
    public float HeatingWoodFor(Building house)
    {
        int day = Clock.Day;
        float dressed = 1f - Settings.HeatingClothSaving;
        float shares = 0f;
        var residents = house.Residents;
        // Each resident is one share, or 1 - HeatingClothSaving when dressed today. Example: 3
        // residents, one of them dressed, with a saving of 0.4 give 2.6 shares.
        for (int i = 0; i < residents.Count; i++) shares += residents[i].IsDressedOn(day) ? dressed : 1f;
        // Continuing the example: a warm house with a saving of 0.25 takes 2.6 to 1.95 shares, and
        // 2 wood per mimo makes 3.9 wood.
        if (house.Def.WarmInWinter) shares *= 1f - Settings.HeatingWattleSaving;
        return shares * Settings.HeatingWoodPerMimo;
    }

    public float WinterWoodNights
    {
        get
        {
            float perNight = HeatingWoodPerNight;
            // No heated house means float.MaxValue nights.
            return perNight > 0f ? StockedHeatingWood / perNight : float.MaxValue;
        }
    }

    /// <summary>The stored wood plus the charcoal at the market, counted as the wood it replaces.</summary>
    public float StockedHeatingWood
    {
        get
        {
            float wood = StockedInStorages(Definitions.Resource("wood"));
            // Wood is required by id, while charcoal is optional and counts only when defined.
            if (!Definitions.TryGetResource("charcoal", out var charcoal)) return wood;
            float charcoalStock = 0f;
            for (int i = 0; i < _storages.Count; i++)
            {
                // Only charcoal held in market storages counts. It is converted by
                // CharcoalHeatingWood to the wood it replaces.
                if (_storages[i].Building.Def.IsMarket) charcoalStock += _storages[i].Get(charcoal);
            }
            return wood + charcoalStock * Settings.CharcoalHeatingWood;
        }
    }

    public int BuilderCount
    {
        get
        {
            int builders = 0;
            // Every worker at a builder-base building counts as a builder.
            for (int i = 0; i < _buildings.Count; i++) if (_buildings[i].Def.IsBuilderBase) builders += _buildings[i].Workers.Count;
            return builders;
        }
    }

    public int ConstructionSiteCount
    {
        get
        {
            int sites = 0;
            for (int i = 0; i < _buildings.Count; i++) if (_buildings[i].IsUnderConstruction) sites++;
            return sites;
        }
    }

    /// <summary>
    /// Passes null for the remaining parameter of the longer overload.
    /// </summary>
    public static Village CreateNew(GameDefinitions definitions, SimulationSettings settings, MapSettings mapSettings) { return CreateNew(definitions, settings, mapSettings, null); }
}
