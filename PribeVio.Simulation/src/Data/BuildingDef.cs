/*
 * Holds the fixed data for one building kind: its footprint, base cost and a set of optional roles
 * such as housing, jobs, crafting, farming, herding, campfire fuel and storage, which are set
 * through properties after construction. Derived flags sort the kind into ground cells, producers,
 * depots and player-buildable kinds. StockResourceIndex and StockCellShare map the stocked
 * resource kinds onto a depot's fixed edge cells. The level methods work out capacity, housing,
 * jobs, research, work time and cost per upgrade level. UpgradeCost goes through UpgradeAmount,
 * which combines BaseUpgradeAmount with UpgradeMinimumScale, and that scale reads capacity through
 * UpgradableCapacityAt.
 */
using System;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Data
{
    public sealed class BuildingDef
    {
        /// <summary>
        /// Rows of depot cells under each stock column; StockCellCount multiplies StockColumns by
        /// it unless StockBehind is set.
        /// </summary>
        public const int StockDepth = 2;

        public BuildingDef(string id, int width, int height, params ResourceAmount[] cost)
        {
            Id = id;
            // Built from the id, so an id of "hut" gives the key "building.hut".
            NameKey = "building." + id;
            Width = width;
            Height = height;
            Cost = cost;
        }

        public string Id { get; }
        public string NameKey { get; }
        public int Width { get; }
        public int Height { get; }
        public ResourceAmount[] Cost { get; internal set; }
        public bool IsUnique { get; set; }
        public int HousingCapacity { get; set; }
        public int JobSlots { get; set; }
        public CraftSpec Craft { get; set; }
        public bool TellsStories { get; set; }
        public bool IsMarket { get; set; }
        public bool WarmInWinter { get; set; }
        public int BeautyRadius { get; set; }
        public Amenity Amenity { get; set; }
        public int AmenityRadius { get; set; }
        public bool TeachesChildren { get; set; }
        public bool IsTradingPost { get; set; }
        public bool IsLaunchPad { get; set; }
        public bool HostsGatherings { get; set; }
        public bool NeedsRockNearby { get; set; }
        public SiteKind? ReservedSite { get; set; }
        public FarmSpec Farm { get; set; }
        public CropSpec Crop { get; set; }
        public int WaterRange { get; set; }
        public HerdSpec Herd { get; set; }
        public CampfireSpec Campfire { get; set; }
        /// <summary>
        /// Only a single-cell building with a crop or herd counts, so a larger herd building is
        /// neither a plot nor ground.
        /// </summary>
        public bool IsFarmPlot => (Crop != null || Herd != null) && Width == 1 && Height == 1;
        public PathKind PathKind { get; set; }
        /// <summary>A ground cell: a farm plot or a path.</summary>
        public bool IsGround => IsFarmPlot || PathKind != PathKind.None;
        public bool IsProcess => Craft != null || Farm != null || Herd != null || TellsStories || IsMarket;
        public bool IsProducer => HarvestNodeIds.Length != 0 || IsProcess || Crop != null;
        public int WorkRadius { get; set; }
        /// <summary>The fixed depot cells, in reading order along the edge:
        /// <see cref="StockColumns"/> wide and <see cref="StockDepth"/> deep, or the
        /// whole edge when <see cref="StockBehind"/> is set.</summary>
        public int StockColumns { get; set; }
        public bool StockBehind { get; set; }
        public int StockCellCount => StockBehind ? Width : StockColumns * StockDepth;
        public int SplitStockCells {
            // When there are more kinds than cells, the first surplus cells are split into halves
            // so that every kind fits: 5 kinds on 4 cells gives 1 split cell. Typed storage never
            // splits.
            get { return IsTypedStorage ? 0 : Math.Max(0, StockResources.Length - StockCellCount); }
        }
        /// <summary>Which kind owns a painted cell's half — -1 for a cell holding
        /// nothing.</summary>
        public int StockResourceIndex(int cell, int half)
        {
            var split = SplitStockCells;
            // With 5 kinds on 4 cells, cell 0 holds kinds 0 and 1 in its two halves, and cells 1
            // to 3 hold kinds 2 to 4 in their first half only. With StockBehind and no split, the
            // kinds repeat along the edge, so 2 kinds on a 3-wide edge give 0, 1, 0.
            var index = cell < split
                ? 2 * cell + half
                : (half != 0 ? -1 : (StockBehind && split == 0 && StockResources.Length > 0
                    ? cell % StockResources.Length
                    : split + cell));
            // Cells past the last kind come out as -1; for example, cell 3 of 4 with 3 kinds.
            return index < 0 || index >= StockResources.Length ? -1 : index;
        }
        /// <summary>How many cells show this cell's kind, and this one's
        /// position among them in reading order (1 for a split cell).</summary>
        public int StockCellShare(int cell, out int position)
        {
            position = 0;
            var kind = StockResourceIndex(cell, 0);
            // Empty cells and split cells report a share of 1 at position 0 without scanning.
            if (kind < 0 || cell < SplitStockCells) return 1;
            var share = 0;
            // Only unsplit cells are scanned, so on a repeating edge of 0, 1, 0, cell 2 gets a
            // share of 2 at position 1.
            for (var i = SplitStockCells; i < StockCellCount; i++)
                if (StockResourceIndex(i, 0) == kind)
                {
                    if (i < cell) position++;
                    share++;
                }
            return Math.Max(1, share);
        }
        public float StorageCapacity { get; set; }
        /// <summary>What each upgrade step costs, same order as Cost, index 0 =
        /// level 2 — when set it overrides the factor formula.</summary>
        public float[][] UpgradeAmounts { get; set; }
        /// <summary>
        /// A depot without tiers always counts as growing; a depot with tiers grows only if its
        /// last tier has more cells than its first.
        /// </summary>
        public bool GrowsWhenUpgraded => IsDepot
            && (StorageTiers == null || StorageTiers[StorageTiers.Length - 1].Cells > StorageTiers[0].Cells);
        public float StorageCapacityAt(int level)
        {
            // Untiered capacity scales linearly for growing depots, so 100 becomes 300 at level 3;
            // for other kinds it stays flat.
            if (StorageTiers == null) return GrowsWhenUpgraded ? StorageCapacity * level : StorageCapacity;
            var tier = TierAt(level);
            return tier.CapacityPerType * tier.TypeSlots;
        }
        /// <summary>A building's shape across its upgrades: cells, type slots,
        /// capacity per type and cost factor per level — index 0 = level 1;
        /// null for depots without tiers.</summary>
        public StorageTier[] StorageTiers { get; set; }
        public bool IsTypedStorage => StorageTiers != null;
        public StorageTier TierAt(int level)
        {
            // Clamps the level into the tier array: level 0 or below reads tier 0, and levels past
            // the end reuse the last tier. StorageTiers must be non-null.
            return StorageTiers[Math.Max(0, Math.Min(level, StorageTiers.Length) - 1)];
        }
        public int MaxTypeSlots {
            get {
                var slots = 0;
                // Stays 0 when there are no tiers.
                for (var i = 0; StorageTiers != null && i < StorageTiers.Length; i++)
                    slots = Math.Max(slots, StorageTiers[i].TypeSlots);
                return slots;
            }
        }
        public bool IsUpgradable => MaxLevel > 1 && !UpgradeClosed;
        /// <summary>The cost amounts in modern mode, by cost index; null when
        /// unused.</summary>
        public float[] ModernAmounts { get; set; }
        public float CostAmount(int index, bool modern)
        {
            // Falls back to the Cost amount when modern amounts are absent or shorter than the
            // cost list.
            return modern && ModernAmounts != null && index < ModernAmounts.Length
                ? ModernAmounts[index]
                : Cost[index].Amount;
        }
        public bool UpgradeClosed { get; set; }
        public float ModernRenovationMinutes { get; set; }
        /// <summary>What each level above the first adds.</summary>
        public int HousingPerLevel { get; set; }
        public int JobSlotsPerLevel { get; set; }
        public bool HarvestGrowsWithLevel { get; set; }
        public int HousingAt(int level)
        {
            // A kind with no base housing gets none at any level; otherwise, a base of 4 plus 2
            // per level gives 8 at level 3.
            return HousingCapacity != 0 ? HousingCapacity + HousingPerLevel * Math.Max(0, level - 1) : 0;
        }
        public int JobSlotsAt(int level)
        {
            // Same rule as housing: no base job slots means none at any level.
            return JobSlots != 0 ? JobSlots + JobSlotsPerLevel * Math.Max(0, level - 1) : 0;
        }
        public string[] HarvestNodeIds { get; set; } = Array.Empty<string>();
        public ResourceDef[] StockResources { get; internal set; } = Array.Empty<ResourceDef>();
        public int MaxLevel { get; set; } = 1;
        public float UpgradeCostFactor { get; set; } = 1f;
        public string[] UpgradeResearchIds { get; set; } = Array.Empty<string>();
        public ResearchDef[] UpgradeResearches { get; internal set; } = Array.Empty<ResearchDef>();
        public string[] StoredResourceIds { get; set; } = Array.Empty<string>();
        internal bool[] AcceptedResources = Array.Empty<bool>();
        public LevelNumber UnlockLevel { get; internal set; } = LevelNumber.Start;

        public int Index { get; internal set; } = -1;
        public ResearchDef UnlockResearch { get; internal set; }
        public int ConstructionMinutes { get; set; }
        public ResearchDef UpgradeResearch(int targetLevel)
        {
            // Upgrade researches start at level 2, so target levels below 2 or past the array give
            // null.
            var step = targetLevel - 2;
            return step < 0 || step >= UpgradeResearches.Length ? null : UpgradeResearches[step];
        }
        public bool UpgradeIgnoresCapacityMinimum { get; set; }
        public ResourceAmount[] UpgradeCost(int targetLevel, float minCostPerCapacity = 0f)
        {
            // Keeps Cost's resources and their order; only the amounts change with the level.
            var cost = new ResourceAmount[Cost.Length];
            for (var i = 0; i < cost.Length; i++)
                cost[i] = new ResourceAmount(Cost[i].ResourceId, UpgradeAmount(i, targetLevel, minCostPerCapacity));
            return cost;
        }
        public float UpgradableCapacityAt(int level)
        {
            // Storage capacity takes precedence over campfire fuel; a kind with neither has
            // capacity 0, so the minimum scale never applies to it.
            if (StorageCapacity > 0f || StorageTiers != null) return StorageCapacityAt(level);
            return Campfire != null ? Campfire.FuelCapacityAt(level) : 0f;
        }
        internal float UpgradeAmount(int costIndex, int targetLevel, float minCostPerCapacity = 0f)
        {
            var amount = BaseUpgradeAmount(costIndex, targetLevel);
            var scale = UpgradeMinimumScale(targetLevel, minCostPerCapacity);
            // Scaled amounts round up, and the 0.0001 margin stops float noise just above a whole
            // number from adding an extra unit.
            return scale > 1f ? (float)Math.Ceiling(amount * scale - 0.0001f) : amount;
        }
        private float UpgradeMinimumScale(int targetLevel, float minCostPerCapacity)
        {
            if (minCostPerCapacity <= 0f || UpgradeIgnoresCapacityMinimum) return 1f;
            var current = UpgradableCapacityAt(targetLevel - 1);
            // No minimum applies when the current capacity is zero or the upgrade does not raise
            // it.
            if (current <= 0f || UpgradableCapacityAt(targetLevel) <= current) return 1f;
            var minimum = (float)Math.Ceiling(minCostPerCapacity * current - 0.0001f);
            var total = 0f;
            for (var i = 0; i < Cost.Length; i++)
                total += BaseUpgradeAmount(i, targetLevel);
            // With 0.5 per unit of capacity and a current capacity of 100, the minimum is 50. Base
            // amounts of 20 and 10 total 30, so a scale of 5/3 turns them into 34 and 17 after
            // UpgradeAmount rounds up.
            return !(total <= 0f) && !(total >= minimum) ? minimum / total : 1f;
        }
        private float BaseUpgradeAmount(int costIndex, int targetLevel)
        {
            if (UpgradeAmounts != null)
                return UpgradeAmounts[Math.Max(0, Math.Min(targetLevel - 2, UpgradeAmounts.Length - 1))][costIndex];
            // TotalCostFactor is read as a running total, so each step pays the difference:
            // factors 1, 2.5 and 4.5 make level 3 cost 2 times Cost. Without tiers the factor is
            // the target level, so a cost of 10 becomes 30 at level 3, before UpgradeCostFactor is
            // applied.
            var factor = StorageTiers == null
                ? targetLevel
                : TierAt(targetLevel).TotalCostFactor - TierAt(targetLevel - 1).TotalCostFactor;
            return (float)Math.Ceiling(Cost[costIndex].Amount * factor * UpgradeCostFactor - 0.0001f);
        }
        public int UpgradeMinutes(int targetLevel)
        {
            var step = targetLevel - 2;
            // For example, 20 construction minutes give 60 minutes for level 3 when no per-step
            // entry applies.
            return UpgradeWorkMinutes != null && step >= 0 && step < UpgradeWorkMinutes.Length && UpgradeWorkMinutes[step] > 0
                ? UpgradeWorkMinutes[step]
                : ConstructionMinutes * targetLevel;
        }
        /// <summary>Worker minutes per upgrade step, index 0 = level 2; a missing
        /// or zero entry falls back to the construction time times the target
        /// level.</summary>
        public int[] UpgradeWorkMinutes { get; set; }
        public bool IsStarterCrate { get; set; }
        public bool FirstIsFree { get; set; }
        public bool IsPlayerBuildable => !IsUnique && !IsStarterCrate && !IsGround && !IsRetired;
        public bool IsRetired { get; set; }
        public bool IsDepot => StoredResourceIds.Length != 0;
        /// <summary>
        /// A resource whose index lies past AcceptedResources is rejected instead of throwing.
        /// </summary>
        public bool Accepts(ResourceDef resource) { return resource.Index < AcceptedResources.Length && AcceptedResources[resource.Index]; }
        public bool IsBuilderBase { get; set; }
        public bool IsHaulerBase { get; set; }
        /// <summary>
        /// Needs a positive StorageCapacity; depots and starter crates are excluded even when they
        /// have one.
        /// </summary>
        public bool IsProductionSite => StorageCapacity > 0f && !IsDepot && !IsStarterCrate;
        public JobCategory JobCategory { get; internal set; }
    }
}
