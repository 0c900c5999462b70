/*
 * Builds one complete set of stone-age game definitions (resources, harvest nodes, buildings and
 * the research tree) and returns it through GameDefinitions.Validate. Create adds everything in a
 * fixed order, and later steps change earlier objects in place. The research step looks up
 * buildings by id and edits them, research costs are halved once the tree is complete, and the
 * modern cost pass runs last so it sees every cost column that the upgrade helpers appended. Each
 * upgrade row is indexed by cost column, so any helper that adds a cost column also widens the
 * existing rows. The nested classes hold the string ids that link all the tables.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Content;

/// <summary>
/// Keeps no mutable state of its own. Every Create call builds new definition objects, but the
/// static id arrays below are the same array instances on every call.
/// </summary>
public static class StoneAgeContent
{
    /// <summary>
    /// Several constants below are reused by value for unrelated numbers. MarketStockPerStall (15)
    /// is also used as wood costs and research points. SmallStorage (20) is used as costs.
    /// WarehouseCapacityPerType (50) sets the berry bush size and an upgrade's stone.
    /// StoneUpgradeMinutes, EarthHarvestMinutes and GoodsCraftMinutes also set construction times.
    /// The nutrition constants appear in seasonal regrowth factors. Changing one of these changes
    /// all of its uses.
    /// </summary>
    private const int WarehouseTypeSlots = 6;
    /// <summary>
    /// Also becomes the Warehouse's building-level StorageCapacity, so that figure equals the first
    /// tier's per-type capacity.
    /// </summary>
    private const float WarehouseCapacityPerType = 50f;
    /// <summary>
    /// Read only in the tier loop in AddResearchTree. Changing it shifts every warehouse tier
    /// except the first, which stays at WarehouseCapacityPerType.
    /// </summary>
    private const float WarehouseCapacityPerLevel = 75f;
    /// <summary>
    /// Kept equal to the warehouse's final MaxLevel. A new warehouse AddLevel needs this raised as
    /// well, so the tier count keeps matching the level count.
    /// </summary>
    private const int WarehouseLevels = 4;
    /// <summary>
    /// 240 minutes. It is the single UpgradeWorkMinutes entry for the warehouse, GathererHut and
    /// HuntingLodge, the Market build time, and the Weaver and Forge craft time.
    /// </summary>
    private const int StoneUpgradeMinutes = 240;
    /// <summary>
    /// Also the third entry of the CampfireSpec amounts, so changing it alters the top campfire
    /// level as well.
    /// </summary>
    private const float MarketStockPerStall = 15f;
    /// <summary>
    /// Two and a half times raw meat's 0.5. It is also the summer berry factor and the autumn game
    /// factor.
    /// </summary>
    private const float SmokedMeatNutrition = 1.25f;
    /// <summary>
    /// Read only by the Bread resource definition.
    /// </summary>
    private const float BreadNutrition = 1.92f;
    /// <summary>
    /// 20 units. It is the StorageCapacity of nearly every harvest and craft building, and a
    /// frequent cost and research value.
    /// </summary>
    private const float SmallStorage = 20f;
    /// <summary>
    /// Public, unlike most constants here. The Farm takes its JobSlots from it.
    /// </summary>
    public const int FarmJobSlots = 3;
    /// <summary>
    /// Public as well. The Warehouse takes its single job slot from it.
    /// </summary>
    public const int WarehouseJobSlots = 1;
    /// <summary>
    /// One and a half times the wild foods' 0.5. It also serves as the autumn berry factor and the
    /// summer mushroom factor.
    /// </summary>
    private const float VegetableNutrition = 0.75f;
    /// <summary>
    /// Per-unit harvest time of the three gatherer nodes: berry bush, mushroom patch and root
    /// patch.
    /// </summary>
    private const int HarvestMinutes = 45;
    /// <summary>
    /// Per-unit harvest time of game, and also the last HerdSpec argument for the Pen.
    /// </summary>
    private const int GameMinutes = 30;
    /// <summary>
    /// Per-unit time for clay and sand banks, the Mill's craft time, and the build time of several
    /// small buildings.
    /// </summary>
    private const int EarthHarvestMinutes = 90;
    /// <summary>
    /// Per-unit time for every stone-yielding node and the ore vein. It is also the Smelter and
    /// Mine craft time and the Market6 and Observatory build time.
    /// </summary>
    private const int StoneMinutes = 360;
    /// <summary>
    /// Per-unit time for tree and brushwood, the two wood nodes.
    /// </summary>
    private const int GoodsHarvestMinutes = 135;
    /// <summary>
    /// The usual craft cycle for the two-in recipes (planks, cut stone, pottery, charcoal, bread
    /// and others), and also some build times.
    /// </summary>
    private const int GoodsCraftMinutes = 180;

    /// <summary>
    /// Builds everything in dependency order: resources, biome lists, nodes, base buildings,
    /// knowledge buildings, research with its building edits, halving, alias, modern costs, and
    /// finally validation. Every definition object is newly constructed on each call.
    /// </summary>
    public static GameDefinitions Create()
    {
        // Nutrition is 0 for every resource outside the food category. Only wild goods carry a
        // HarvestMoon.
        var defs = new GameDefinitions()
            .Add(new ResourceDef(Resources.Wood, ResourceCategory.Construction, FoodGroup.None, 0f) { HarvestMoon = Moon.Red })
            .Add(new ResourceDef(Resources.Stone, ResourceCategory.Construction, FoodGroup.None, 0f) { HarvestMoon = Moon.Red })
            .Add(new ResourceDef(Resources.Berries, ResourceCategory.Food, FoodGroup.Fruit, 0.5f) { HarvestMoon = Moon.Blue })
            .Add(new ResourceDef(Resources.Mushrooms, ResourceCategory.Food, FoodGroup.Mushroom, 0.5f) { HarvestMoon = Moon.Blue })
            .Add(new ResourceDef(Resources.Roots, ResourceCategory.Food, FoodGroup.Vegetable, 0.5f) { HarvestMoon = Moon.Blue })
            .Add(new ResourceDef(Resources.Meat, ResourceCategory.Food, FoodGroup.Meat, 0.5f))
            .Add(new ResourceDef(Resources.Planks, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Vegetables, ResourceCategory.Food, FoodGroup.Garden, VegetableNutrition) { HarvestMoon = Moon.Blue })
            .Add(new ResourceDef(Resources.Milk, ResourceCategory.Food, FoodGroup.Dairy, 0.5f))
            .Add(new ResourceDef(Resources.Wool, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.CutStone, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Clay, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Pottery, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.SmokedMeat, ResourceCategory.Food, FoodGroup.Meat, SmokedMeatNutrition))
            .Add(new ResourceDef(Resources.Ore, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Bronze, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Cloth, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Brick, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Charcoal, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.BronzeTools, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Sand, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Glass, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Wheat, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Flour, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Bread, ResourceCategory.Food, FoodGroup.Bread, BreadNutrition))
            .Add(new ResourceDef(Resources.Flax, ResourceCategory.Material, FoodGroup.None, 0f))
            .Add(new ResourceDef(Resources.Rope, ResourceCategory.Material, FoodGroup.None, 0f));

        // Mountain lists stone before wood, while the other biomes list wood first.
        defs.SetBiomeResources(BiomeType.Plain, Resources.Wood, Resources.Stone)
            .SetBiomeResources(BiomeType.Forest, Resources.Wood, Resources.Stone)
            .SetBiomeResources(BiomeType.Mountain, Resources.Stone, Resources.Wood);

        // Every resource these nodes yield is already added above. Game is the only node with
        // false as its fifth argument and the only one marked IsMobile. Rock, Stone, Bedrock,
        // ClayBank, SandBank, Boulder and OreVein get no NodeSpawnRule here. ClayBank, SandBank,
        // Boulder and OreVein are IsInexhaustible. The five nodes with SeasonalRegrowth pass their
        // four factors through Seasons, in order from spring to winter.
        defs.Add(new NodeDef(Nodes.Tree, Resources.Wood, 140f, 0f, true, new NodeSpawnRule(Terrain.Forest, 0.5f)) { HarvestMinutesPerUnit = GoodsHarvestMinutes })
            .Add(new NodeDef(Nodes.Brushwood, Resources.Wood, 10f, 2f, true, new NodeSpawnRule(Terrain.Grass, 0.04f)) { HarvestMinutesPerUnit = GoodsHarvestMinutes })
            .Add(new NodeDef(Nodes.BerryBush, Resources.Berries, WarehouseCapacityPerType, 6f, true, new NodeSpawnRule(Terrain.Grass, 0.04f), new NodeSpawnRule(Terrain.Forest, 0.05f)) { HarvestMinutesPerUnit = HarvestMinutes, SeasonalRegrowth = Seasons(1f, SmokedMeatNutrition, VegetableNutrition, 0.3f) })
            .Add(new NodeDef(Nodes.MushroomPatch, Resources.Mushrooms, 8f, 4f, true, new NodeSpawnRule(Terrain.Forest, 0.06f)) { HarvestMinutesPerUnit = HarvestMinutes, SeasonalRegrowth = Seasons(0.5f, VegetableNutrition, 1.75f, 0.4f) })
            .Add(new NodeDef(Nodes.RootPatch, Resources.Roots, 10f, 0f, true, new NodeSpawnRule(Terrain.Grass, 0.015f), new NodeSpawnRule(Terrain.Forest, 0.04f)) { HarvestMinutesPerUnit = HarvestMinutes })
            .Add(new NodeDef(Nodes.Rock, Resources.Stone, 60f, 0f, true) { HarvestMinutesPerUnit = StoneMinutes, CanBeCleared = false })
            .Add(new NodeDef(Nodes.Game, Resources.Meat, 300f, 3f, false, new NodeSpawnRule(Terrain.Grass, 0.015f), new NodeSpawnRule(Terrain.Forest, 0.02f)) { HarvestMinutesPerUnit = GameMinutes, SeasonalRegrowth = Seasons(1f, 1f, SmokedMeatNutrition, 0.4f), IsMobile = true })
            .Add(new NodeDef(Nodes.Stone, Resources.Stone, 6f, 0f, true) { HarvestMinutesPerUnit = StoneMinutes })
            .Add(new NodeDef(Nodes.Bedrock, Resources.Stone, 150f, 0f, true) { HarvestMinutesPerUnit = StoneMinutes, CanBeCleared = false, IsTerrainBlock = true })
            .Add(new NodeDef(Nodes.ClayBank, Resources.Clay, 500f, 1f, true) { HarvestMinutesPerUnit = EarthHarvestMinutes, SeasonalRegrowth = Seasons(1.2f, 0.8f, 1.2f, 0.8f), WithersWhenDormant = false, IsInexhaustible = true })
            .Add(new NodeDef(Nodes.SandBank, Resources.Sand, 500f, 1f, true) { HarvestMinutesPerUnit = EarthHarvestMinutes, SeasonalRegrowth = Seasons(1.2f, 0.8f, 1.2f, 0.8f), WithersWhenDormant = false, IsInexhaustible = true })
            .Add(new NodeDef(Nodes.Boulder, Resources.Stone, 100f, 0f, true) { HarvestMinutesPerUnit = StoneMinutes, CanBeCleared = false, IsInexhaustible = true })
            .Add(new NodeDef(Nodes.OreVein, Resources.Ore, 100f, 0f, true) { HarvestMinutesPerUnit = StoneMinutes, CanBeCleared = false, IsInexhaustible = true });

        // Base buildings. AddResearchTree later rewrites several of them: the three houses,
        // Woodcutter, StoneGatherer, Warehouse, GathererHut and HuntingLodge. The Warehouse's
        // single StorageTier here is replaced there with four. VillageCenter, both crates and Path
        // carry no cost. Field's alternate crops and alternate research ids are listed in matching
        // order: wheat with Mill, flax with Ropemaking. Campfire's upgrade rows {25, 20} and {35,
        // 50} line up with its wood and stone cost columns. Its three CampfireSpec entries match
        // MaxLevel 3.
        defs.Add(new BuildingDef(Buildings.VillageCenter, 3, 3) { IsUnique = true, JobSlots = 2, IsBuilderBase = true })
            .Add(new BuildingDef(Buildings.StarterCrate, 1, 1) { IsStarterCrate = true })
            .Add(new BuildingDef(Buildings.GiftCrate, 1, 1) { IsStarterCrate = true })
            .Add(new BuildingDef(Buildings.Warehouse, 2, 2, Cost(Resources.Wood, MarketStockPerStall), Cost(Resources.Stone, MarketStockPerStall))
            {
                StorageCapacity = WarehouseCapacityPerType,
                MaxLevel = 1,
                StorageTiers = new[] { new StorageTier(2, 2, WarehouseTypeSlots, WarehouseCapacityPerType, 1f) },
                StoredResourceIds = WarehouseIds, JobSlots = WarehouseJobSlots,
                IsHaulerBase = true, FirstIsFree = true, ConstructionMinutes = 1080
            })
            .Add(new BuildingDef(Buildings.BuilderHut, 2, 2, Cost(Resources.Wood, 8f), Cost(Resources.Stone, 2f)) { JobSlots = 2, IsBuilderBase = true, ConstructionMinutes = 120 })
            .Add(new BuildingDef(Buildings.HutSingle, 1, 1, Cost(Resources.Wood, 4f)) { HousingCapacity = 1, ConstructionMinutes = 60 })
            .Add(new BuildingDef(Buildings.HutDouble, 2, 1, Cost(Resources.Wood, 8f)) { HousingCapacity = 2, ConstructionMinutes = EarthHarvestMinutes })
            .Add(new BuildingDef(Buildings.Longhouse, 3, 2, Cost(Resources.Wood, 14f), Cost(Resources.Stone, 4f)) { HousingCapacity = 6, ConstructionMinutes = GoodsCraftMinutes })
            .Add(new BuildingDef(Buildings.GathererHut, 2, 2, Cost(Resources.Wood, 6f)) { StockBehind = true, JobSlots = 2, HarvestNodeIds = new[] { Nodes.BerryBush, Nodes.MushroomPatch, Nodes.RootPatch }, WorkRadius = 4, StorageCapacity = SmallStorage, ConstructionMinutes = EarthHarvestMinutes })
            .Add(new BuildingDef(Buildings.HuntingLodge, 3, 2, Cost(Resources.Wood, 8f), Cost(Resources.Stone, 2f)) { StockColumns = 1, JobSlots = 2, HarvestNodeIds = new[] { Nodes.Game }, WorkRadius = 12, StorageCapacity = SmallStorage, ConstructionMinutes = 120 })
            .Add(new BuildingDef(Buildings.Woodcutter, 2, 2, Cost(Resources.Wood, 4f), Cost(Resources.Stone, 2f)) { StockBehind = true, JobSlots = 2, HarvestNodeIds = new[] { Nodes.Tree, Nodes.Brushwood }, WorkRadius = 6, StorageCapacity = SmallStorage, ConstructionMinutes = EarthHarvestMinutes })
            .Add(new BuildingDef(Buildings.StoneGatherer, 2, 2, Cost(Resources.Wood, 6f)) { StockBehind = true, JobSlots = 3, HarvestNodeIds = new[] { Nodes.Boulder, Nodes.Rock, Nodes.Stone }, ReservedSite = SiteKind.Stone, WorkRadius = 6, StorageCapacity = SmallStorage, ConstructionMinutes = EarthHarvestMinutes })
            .Add(new BuildingDef(Buildings.Carpenter, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 2f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Wood, 2f, Resources.Planks, 2f, GoodsCraftMinutes) })
            .Add(new BuildingDef(Buildings.Field, 1, 1, Cost(Resources.Wood, 1f)) { ConstructionMinutes = 15, Crop = new CropSpec(Resources.Vegetables, 20, 5, 4, 12f, 10) { AlternateCropResourceIds = new[] { Resources.Wheat, Resources.Flax }, AlternateResearchIds = new[] { Researches.Mill, Researches.Ropemaking } } })
            .Add(new BuildingDef(Buildings.Farm, 2, 2, Cost(Resources.Wood, 8f), Cost(Resources.Stone, 4f)) { JobSlots = FarmJobSlots, StorageCapacity = 80f, ConstructionMinutes = 150,
                Farm = new FarmSpec(Buildings.Field, Buildings.Pen, 12) })
            .Add(new BuildingDef(Buildings.Pen, 1, 1, Cost(Resources.Wood, 1f), Cost(Resources.Planks, 1f)) { ConstructionMinutes = 25, Herd = new HerdSpec(new[] { new HerdProduct(Resources.Milk, 3f), new HerdProduct(Resources.Meat, 4f), new HerdProduct(Resources.Wool, 0.5f) }, 1, GameMinutes) })
            .Add(new BuildingDef(Buildings.Well, 1, 1, Cost(Resources.Wood, 5f), Cost(Resources.Stone, 10f)) { ConstructionMinutes = EarthHarvestMinutes, WaterRange = 10 })
            .Add(new BuildingDef(Buildings.Campfire, 1, 1, Cost(Resources.Wood, MarketStockPerStall), Cost(Resources.Stone, 10f)) { ConstructionMinutes = 60, MaxLevel = 3, UpgradeAmounts = new[] { new float[] { 25f, SmallStorage }, new float[] { 35f, WarehouseCapacityPerType } }, Campfire = new CampfireSpec(Resources.Wood, new[] { 3, 5, 8 }, new[] { 2f, 5f, MarketStockPerStall }) })
            .Add(new BuildingDef(Buildings.Path, 1, 1) { PathKind = PathKind.Dirt, ConstructionMinutes = 4 })
            .Add(new BuildingDef(Buildings.StonePath, 1, 1, Cost(Resources.CutStone, 1f)) { PathKind = PathKind.Stone, ConstructionMinutes = 8 })
            .Add(new BuildingDef(Buildings.Stonecutter, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 6f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Stone, 2f, Resources.CutStone, 2f, GoodsCraftMinutes) });
        // Knowledge buildings must exist before AddResearchTree, because that method looks up
        // WattleHouse, TradingPost and others by id and edits them.
        AddKnowledgeBuildings(defs);
        // Besides adding research, this sets SuggestedResearchIds and appends the upgrade cost
        // columns that AddModernCosts will find later.
        AddResearchTree(defs);
        // Runs once, after the whole tree is added, so every research cost is halved exactly once.
        // Calling it again, or adding research after it, would leave costs halved twice or not at
        // all.
        HalveResearchMaterials(defs);
        // "cereals" resolves to vegetables.
        defs.AddResourceAlias("cereals", Resources.Vegetables);
        // This must run last. By this point BrickUpgrade, AddLevel and HouseLevels have already
        // added their brick columns, so those buildings reuse the existing column instead of
        // gaining a second one.
        AddModernCosts(defs);

        // Validate returns the definitions that Create hands back.
        return defs.Validate();
    }

    /// <summary>
    /// Adds a "modern" cost variant to every building whose cost holds at least 2 wood. Half the
    /// wood, rounded up, stays as wood, and half of the removed wood, rounded up, is charged as
    /// brick on top of any brick already in the cost. Example: 15 wood becomes 8 wood plus 4 extra
    /// brick. 8 wood becomes 4 wood plus 2 brick. 3 wood becomes 2 wood plus 1 brick.
    /// </summary>
    private static void AddModernCosts(GameDefinitions defs)
    {
        // Changes each building in place. Cost and ModernAmounts get new arrays, and each
        // UpgradeAmounts row is swapped for a widened copy. The collection itself is not modified
        // during the loop.
        foreach (var building in defs.Buildings)
        {
            // The ground, unique, starter-crate and Pen checks skip buildings before their wood is
            // looked at. VillageCenter (IsUnique) and both crates (IsStarterCrate) are skipped
            // here.
            if (building.IsGround || building.IsUnique || building.IsStarterCrate || building.Id == Buildings.Pen)
                continue;
            // Buildings with no wood, or less than 2 wood (Field, Pen, paths), get no modern
            // variant, and ModernAmounts stays as it was.
            int wood = IndexOf(building.Cost, Resources.Wood);
            if (wood < 0 || building.Cost[wood].Amount < 2f)
                continue;
            // The three houses, WattleHouse, Woodcutter, StoneGatherer and Warehouse reach this
            // point with a brick column already added by the upgrade helpers, so they skip the
            // append below.
            int brick = IndexOf(building.Cost, Resources.Brick);
            // Campfire, the markets, GathererHut, HuntingLodge and the craft buildings are among
            // those that arrive with no brick column.
            if (brick < 0)
            {
                // One slot longer than the old cost, and copied in order, so the wood index found
                // above stays valid.
                var cost = new ResourceAmount[building.Cost.Length + 1];
                Array.Copy(building.Cost, cost, building.Cost.Length);
                // The appended brick column costs 0 to build. It only exists so that upgrade and
                // modern amounts have a slot for brick.
                cost[^1] = new ResourceAmount(Resources.Brick, 0f);
                building.Cost = cost;
                // brick now points at the appended last column.
                brick = cost.Length - 1;
                // Upgrade rows are indexed by cost column. Once brick is appended, each row is
                // widened to the new cost length so its entries still line up, and the new brick
                // entry starts at 0. Math.Min keeps the copy safe if a row was longer than the
                // cost.
                if (building.UpgradeAmounts != null)
                    for (int level = 0; level < building.UpgradeAmounts.Length; level++)
                    {
                        // Campfire example: the rows {25, 20} and {35, 50} over wood and stone
                        // become {25, 20, 0} and {35, 50, 0} once brick is the third column.
                        var amounts = new float[cost.Length];
                        Array.Copy(building.UpgradeAmounts[level], amounts,
                            Math.Min(building.UpgradeAmounts[level].Length, amounts.Length));
                        // Only the row is replaced. The outer UpgradeAmounts array keeps its
                        // length and level order.
                        building.UpgradeAmounts[level] = amounts;
                    }
            }
            // Starts from a copy of the build amounts per column, including the zero brick column
            // and any zero columns added for upgrades.
            var modern = new float[building.Cost.Length];
            for (int i = 0; i < modern.Length; i++) modern[i] = building.Cost[i].Amount;
            // Holds the original wood, so the brick share below comes from the amount removed, not
            // from the halved value.
            float amount = modern[wood];
            // Warehouse: 15 wood becomes ceil(7.5) = 8. GathererHut: 6 wood becomes 3, and brick
            // then gets ceil(1.5) = 2.
            modern[wood] = (float)Math.Ceiling(amount / 2f);
            // Uses += so that brick already in the base cost (e.g. TradingPost) is kept and the
            // derived share is added to it.
            modern[brick] += (float)Math.Ceiling((amount - modern[wood]) / 2f);
            // Lines up index for index with Cost. Buildings skipped above keep whatever
            // ModernAmounts they already had.
            building.ModernAmounts = modern;
        }
    }

    /// <summary>
    /// Rounds up after halving, so odd amounts go up: 5 wood becomes 3, 15 becomes 8, 60 stone
    /// becomes 30. Entries are replaced in each research's own Cost array, and an empty cost is
    /// left as it is.
    /// </summary>
    private static void HalveResearchMaterials(GameDefinitions defs)
    {
        // Only research costs are changed here, never building costs. Example: Bronze's 30 brick,
        // 30 cut stone and 5 bronze become 15, 15 and 3. Astronomy's 3 bronze becomes 2.
        foreach (var research in defs.Researches)
            for (int i = 0; i < research.Cost.Length; i++)
                research.Cost[i] = new ResourceAmount(
                    research.Cost[i].ResourceId,
                    (float)Math.Ceiling(research.Cost[i].Amount / 2f));
    }

    /// <summary>
    /// Returns the index of the first entry with this resource, or -1 if none. Callers rely on -1
    /// to decide whether to append a column.
    /// </summary>
    private static int IndexOf(ResourceAmount[] cost, string resourceId)
    {
        // Compares ids with ==, which for strings is an ordinal, case-sensitive match.
        for (int i = 0; i < cost.Length; i++) if (cost[i].ResourceId == resourceId) return i;
        return -1;
    }

    /// <summary>
    /// Adds all research, then edits buildings: house levels, brick upgrades, renovation times,
    /// warehouse tiers and levels, gatherer and lodge levels, and the trading post's ladder of
    /// levels. Every id passed to defs.Building must already have been added, which Create ensures
    /// by calling AddKnowledgeBuildings first.
    /// </summary>
    private static void AddResearchTree(GameDefinitions defs)
    {
        // Tier-1 research has no RequiredIds. StoneTools and Tales cost nothing and set a Skill
        // instead of unlocking buildings. Preservation is the only research here with 0 as its
        // third number and the only one with DurationHours. Market's 20 wood becomes 10 after
        // halving.
        defs.Add(new ResearchDef(Researches.Carpentry, 1, 12f, Cost(Resources.Wood, 10f)) { UnlockedBuildingIds = new[] { Buildings.Longhouse } })
            .Add(new ResearchDef(Researches.Hunting, 1, 8f, Cost(Resources.Wood, 5f)) { UnlockedBuildingIds = new[] { Buildings.HuntingLodge } })
            .Add(new ResearchDef(Researches.Preservation, 1, 0f, Cost(Resources.Wood, 5f), Cost(Resources.Stone, 5f)) { UnlockedBuildingIds = new[] { Buildings.Warehouse }, DurationHours = 3f })
            .Add(new ResearchDef(Researches.StoneTools, 1, MarketStockPerStall, Array.Empty<ResourceAmount>()) { Skill = ResearchSkill.StoneTools })
            .Add(new ResearchDef(Researches.Clay, 1, 10f, Cost(Resources.Wood, 6f)) { UnlockedBuildingIds = new[] { Buildings.ClayPit } })
            .Add(new ResearchDef(Researches.Tales, 1, 10f, Array.Empty<ResourceAmount>()) { Skill = ResearchSkill.Tales })
            .Add(new ResearchDef(Researches.Market, 1, 10f, Cost(Resources.Wood, SmallStorage)) { UnlockedBuildingIds = new[] { Buildings.Market } })
            .Add(new ResearchDef(Researches.Charcoal, 1, 10f, Cost(Resources.Wood, 10f)) { UnlockedBuildingIds = new[] { Buildings.CharcoalKiln } });
        // The second number is the research tier. Tiers increase along each prerequisite chain,
        // but Market4 below is tier 3.
        defs.Add(new ResearchDef(Researches.Wattle, 2, 22f, Cost(Resources.Wood, SmallStorage), Cost(Resources.Stone, 10f)) { RequiredIds = new[] { Researches.Carpentry }, UnlockedBuildingIds = new[] { Buildings.WattleHouse } })
            .Add(new ResearchDef(Researches.Agriculture, 2, 30f, Cost(Resources.Wood, MarketStockPerStall)) { RequiredIds = new[] { Researches.Preservation }, UnlockedBuildingIds = new[] { Buildings.Farm, Buildings.Field } })
            .Add(new ResearchDef(Researches.Smoking, 2, 12f, Cost(Resources.Wood, 10f)) { RequiredIds = new[] { Researches.Hunting, Researches.Preservation }, UnlockedBuildingIds = new[] { Buildings.Smokehouse } })
            .Add(new ResearchDef(Researches.Woodworking, 2, 17f, Cost(Resources.Wood, 10f)) { RequiredIds = new[] { Researches.StoneTools }, UnlockedBuildingIds = new[] { Buildings.Carpenter } })
            .Add(new ResearchDef(Researches.Pottery, 2, SmallStorage, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 10f)) { RequiredIds = new[] { Researches.Clay, Researches.Preservation, Researches.Charcoal }, UnlockedBuildingIds = new[] { Buildings.Potter } })
            .Add(new ResearchDef(Researches.Storytellers, 2, 17f, Cost(Resources.Stone, 10f)) { RequiredIds = new[] { Researches.Tales }, UnlockedBuildingIds = new[] { Buildings.StorytellerCircle } });
        // Husbandry costs planks and unlocks the Pen, which also costs planks, so it requires
        // Woodworking, the research that unlocks the Carpenter. Rites' 60 stone is charged as 30
        // after halving.
        defs.Add(new ResearchDef(Researches.Husbandry, 3, 18f, Cost(Resources.Planks, 6f)) { RequiredIds = new[] { Researches.Agriculture, Researches.Woodworking }, UnlockedBuildingIds = new[] { Buildings.Pen } })
            .Add(new ResearchDef(Researches.Wheel, 3, 25f, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Woodworking }, Skill = ResearchSkill.Wheel })
            .Add(new ResearchDef(Researches.Rites, 3, 30f, Cost(Resources.Stone, 60f)) { RequiredIds = new[] { Researches.Storytellers }, UnlockedBuildingIds = new[] { Buildings.StoneCircle } })
            .Add(new ResearchDef(Researches.MutualAid, 3, 35f, Cost(Resources.Planks, MarketStockPerStall)) { RequiredIds = new[] { Researches.Agriculture, Researches.Woodworking, Researches.Storytellers }, Skill = ResearchSkill.MutualAid });
        // Paving unlocks both Stonecutter and StonePath. StonePath costs cut stone, and the
        // Stonecutter's CraftSpec is the only one here that outputs it.
        defs.Add(new ResearchDef(Researches.Weaving, 4, 25f, Cost(Resources.Planks, 5f)) { RequiredIds = new[] { Researches.Husbandry }, UnlockedBuildingIds = new[] { Buildings.Weaver } })
            .Add(new ResearchDef(Researches.Prospecting, 4, 25f, Cost(Resources.Wood, SmallStorage)) { RequiredIds = new[] { Researches.Wheel }, UnlockedBuildingIds = new[] { Buildings.Mine } })
            .Add(new ResearchDef(Researches.Paving, 4, 18f, Cost(Resources.Stone, SmallStorage)) { RequiredIds = new[] { Researches.Wheel }, UnlockedBuildingIds = new[] { Buildings.Stonecutter, Buildings.StonePath } });
        // Market4 requires Pottery and costs pottery, as does the Market4 building. Market6 needs
        // bronze, which the Smelter unlocked by Smelting crafts from ore.
        defs.Add(new ResearchDef(Researches.Market4, 3, MarketStockPerStall, Cost(Resources.Pottery, 5f)) { RequiredIds = new[] { Researches.Market, Researches.Pottery }, UnlockedBuildingIds = new[] { Buildings.Market4 } })
            .Add(new ResearchDef(Researches.Smelting, 5, 30f, Cost(Resources.Stone, 30f)) { RequiredIds = new[] { Researches.Pottery, Researches.Prospecting, Researches.Charcoal }, UnlockedBuildingIds = new[] { Buildings.Smelter } })
            .Add(new ResearchDef(Researches.Market6, 6, MarketStockPerStall, Cost(Resources.Pottery, 10f), Cost(Resources.Bronze, 5f)) { RequiredIds = new[] { Researches.Market4, Researches.Smelting }, UnlockedBuildingIds = new[] { Buildings.Market6 } });
        // The list is built from id strings alone, so it may name research that is added further
        // down.
        defs.SuggestedResearchIds = new[] { Researches.Preservation, Researches.Hunting, Researches.Tales,
            Researches.Agriculture, Researches.StoneTools, Researches.Woodworking, Researches.Carpentry, Researches.Husbandry, Researches.Wheel,
            Researches.Clay, Researches.Charcoal, Researches.Pottery, Researches.Smoking, Researches.Storytellers, Researches.MutualAid,
            Researches.Wattle, Researches.Market, Researches.Market4, Researches.Rites, Researches.Prospecting, Researches.Smelting, Researches.Market6,
            Researches.Paving, Researches.Weaving, Researches.Brickmaking, Researches.Bronze,
            Researches.WoodcutterLevel2, Researches.StoneGathererLevel2, Researches.WarehouseLevel2,
            Researches.Forge, Researches.Glass, Researches.Mill, Researches.Ropemaking, Researches.Inn, Researches.Baths,
            Researches.School, Researches.Fountain, Researches.Oxen, Researches.WarehouseLevel3, Researches.TradingPost,
            Researches.HotAir, Researches.Astronomy, Researches.AdvancedAge };
        // Bronze advances the age and names its key buildings. Its brick, cut stone and bronze
        // costs are halved later, so 30 brick becomes 15.
        defs.Add(new ResearchDef(Researches.Brickmaking, 5, MarketStockPerStall, Cost(Resources.Wood, 10f), Cost(Resources.Clay, 10f)) { RequiredIds = new[] { Researches.Pottery, Researches.Charcoal }, UnlockedBuildingIds = new[] { Buildings.Brickworks } })
            .Add(new ResearchDef(Researches.Bronze, 6, 25f, Cost(Resources.Brick, 30f), Cost(Resources.CutStone, 30f), Cost(Resources.Bronze, 5f)) { RequiredIds = new[] { Researches.Prospecting, Researches.Smelting, Researches.Rites, Researches.Brickmaking, Researches.Paving }, AdvancesAge = true, AgeKeyBuildingIds = new[] { Buildings.Mine, Buildings.Smelter, Buildings.StoneCircle } })
            .Add(new ResearchDef(Researches.WoodcutterLevel2, 7, MarketStockPerStall, Cost(Resources.Wood, 10f)) { RequiredIds = new[] { Researches.Bronze } })
            .Add(new ResearchDef(Researches.StoneGathererLevel2, 7, MarketStockPerStall, Cost(Resources.Wood, 10f)) { RequiredIds = new[] { Researches.Bronze } })
            .Add(new ResearchDef(Researches.WarehouseLevel2, 7, SmallStorage, Cost(Resources.Wood, 10f)) { RequiredIds = new[] { Researches.Bronze } })
            .Add(new ResearchDef(Researches.WarehouseLevel3, 7, 25f, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.WarehouseLevel2 } })
            .Add(new ResearchDef(Researches.Oxen, 7, SmallStorage, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Wheel, Researches.Husbandry }, Skill = ResearchSkill.Oxen })
            .Add(new ResearchDef(Researches.Forge, 7, SmallStorage, Cost(Resources.Brick, 10f)) { RequiredIds = new[] { Researches.Bronze }, UnlockedBuildingIds = new[] { Buildings.Forge } })
            .Add(new ResearchDef(Researches.Glass, 7, SmallStorage, Cost(Resources.Brick, 10f)) { RequiredIds = new[] { Researches.Bronze }, UnlockedBuildingIds = new[] { Buildings.SandPit, Buildings.Glassworks } })
            .Add(new ResearchDef(Researches.Mill, 7, SmallStorage, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Agriculture }, UnlockedBuildingIds = new[] { Buildings.Mill, Buildings.Bakery } })
            .Add(new ResearchDef(Researches.Ropemaking, 7, MarketStockPerStall, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Agriculture }, UnlockedBuildingIds = new[] { Buildings.Ropery } })
            .Add(new ResearchDef(Researches.School, 7, 25f, Cost(Resources.Brick, 10f), Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Storytellers }, UnlockedBuildingIds = new[] { Buildings.School } })
            .Add(new ResearchDef(Researches.Baths, 7, SmallStorage, Cost(Resources.CutStone, 10f)) { RequiredIds = new[] { Researches.Bronze }, UnlockedBuildingIds = new[] { Buildings.Baths } })
            .Add(new ResearchDef(Researches.Inn, 7, SmallStorage, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze }, UnlockedBuildingIds = new[] { Buildings.Inn } })
            .Add(new ResearchDef(Researches.Fountain, 7, MarketStockPerStall, Cost(Resources.CutStone, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Paving }, UnlockedBuildingIds = new[] { Buildings.Fountain } })
            .Add(new ResearchDef(Researches.TradingPost, 7, SmallStorage, Cost(Resources.Planks, 10f)) { RequiredIds = new[] { Researches.Bronze, Researches.Market }, UnlockedBuildingIds = new[] { Buildings.TradingPost } })
            .Add(new ResearchDef(Researches.HotAir, 7, 25f, Cost(Resources.Cloth, 5f), Cost(Resources.Rope, 5f)) { RequiredIds = new[] { Researches.TradingPost, Researches.Weaving, Researches.Ropemaking } });
        // AdvancedAge is the only research that sets TargetAge. Bronze also advances the age, but
        // without a target. AdvancedAge's prerequisites close three late chains: Astronomy, HotAir
        // and Forge.
        defs.Add(new ResearchDef(Researches.Astronomy, 8, 30f, Cost(Resources.Glass, 10f), Cost(Resources.Bronze, 3f)) { RequiredIds = new[] { Researches.Glass, Researches.School }, UnlockedBuildingIds = new[] { Buildings.Observatory } })
            .Add(new ResearchDef(Researches.AdvancedAge, 9, 40f, Cost(Resources.Glass, SmallStorage), Cost(Resources.BronzeTools, 10f), Cost(Resources.Rope, SmallStorage)) { RequiredIds = new[] { Researches.Astronomy, Researches.HotAir, Researches.Forge }, AdvancesAge = true, TargetAge = 3, AgeKeyBuildingIds = new[] { Buildings.Observatory } });
        // HutSingle ends with the cost columns wood, brick, planks, cut stone and glass. Level 2
        // is {0, 4, 4, 0, 0} and level 3 is {0, 6, 4, 4, 2}.
        HouseLevels(defs.Building(Buildings.HutSingle), 4f, 4f, 6f, 4f, 4f, 2f);
        // Same layout as HutSingle. Level 2 charges 6 brick and 6 planks. Level 3 charges 8 brick,
        // 6 cut stone, 6 planks and 3 glass.
        HouseLevels(defs.Building(Buildings.HutDouble), 6f, 6f, 8f, 6f, 6f, 3f);
        // The Longhouse already has wood and stone, so its cost grows from two columns to six.
        HouseLevels(defs.Building(Buildings.Longhouse), 10f, 8f, 12f, 8f, 8f, 4f);
        // WattleHouse's cost is wood and stone, so brick becomes the third column, and its one
        // upgrade row is {0, 0, 8}, gated by Brickmaking.
        BrickUpgrade(defs.Building(Buildings.WattleHouse), Researches.Brickmaking, 8f);
        // Must follow BrickUpgrade for WattleHouse. The flag stays set because HouseLevels is
        // never applied to this building.
        defs.Building(Buildings.WattleHouse).UpgradeClosed = true;
        // Only these four buildings get a renovation time here.
        defs.Building(Buildings.BuilderHut).ModernRenovationMinutes = 90f;
        defs.Building(Buildings.HutSingle).ModernRenovationMinutes = 40f;
        defs.Building(Buildings.HutDouble).ModernRenovationMinutes = 60f;
        defs.Building(Buildings.Longhouse).ModernRenovationMinutes = 90f;
        // With HousingCapacity 0 and JobSlots 2 or 3, Woodcutter and StoneGatherer take the
        // job-slot branch in BrickUpgrade whenever their StorageTiers is null.
        BrickUpgrade(defs.Building(Buildings.Woodcutter), Researches.WoodcutterLevel2, 8f);
        BrickUpgrade(defs.Building(Buildings.StoneGatherer), Researches.StoneGathererLevel2, 8f);
        var warehouse = defs.Building(Buildings.Warehouse);
        // Replaces the single storage tier given at creation with one tier per level. Capacity per
        // type is 50 + 75 × i, giving 50, 125, 200 and 275 across the four tiers, and each tier is
        // tagged with its level, 1 to 4.
        warehouse.StorageTiers = new StorageTier[WarehouseLevels];
        for (int i = 0; i < WarehouseLevels; i++)
            warehouse.StorageTiers[i] = new StorageTier(2, 2, WarehouseTypeSlots,
                WarehouseCapacityPerType + WarehouseCapacityPerLevel * i, i + 1);
        // Clears the upgrade rows before AddLevel copies them. Starting from MaxLevel 1, the three
        // AddLevel calls below raise it to 4, which matches WarehouseLevels tiers.
        warehouse.UpgradeAmounts = Array.Empty<float[]>();
        // Level 2. Planks are appended, so the cost becomes wood, stone, planks and the row is {0,
        // 50, 25}, with no research gate.
        AddLevel(warehouse, null, (Resources.Stone, WarehouseCapacityPerType), (Resources.Planks, 25f));
        // Assigned after the first level is added. It holds a single work time of 240 minutes.
        warehouse.UpgradeWorkMinutes = new[] { StoneUpgradeMinutes };
        // Appends a brick column. This widens the level 2 row to {0, 50, 25, 0} and adds the row
        // {0, 0, 0, 12}.
        AddLevel(warehouse, Researches.WarehouseLevel2, (Resources.Brick, 12f));
        // Reuses brick and appends cut stone, for five columns. The new row charges 20 brick and
        // 10 cut stone.
        AddLevel(warehouse, Researches.WarehouseLevel3, (Resources.Brick, SmallStorage), (Resources.CutStone, 10f));
        // GathererHut gains stone and planks columns, and HuntingLodge gains only planks. Both end
        // with wood, stone and planks, and a level row of {0, 50, 25}.
        foreach (var id in new[] { Buildings.GathererHut, Buildings.HuntingLodge })
        {
            var building = defs.Building(id);
            // Both buildings get one stone-and-planks level, and their harvest output is flagged
            // to grow with level.
            building.UpgradeAmounts = Array.Empty<float[]>();
            AddLevel(building, null, (Resources.Stone, WarehouseCapacityPerType), (Resources.Planks, 25f));
            building.UpgradeWorkMinutes = new[] { StoneUpgradeMinutes };
            building.HarvestGrowsWithLevel = true;
        }
        // The base cost is cut stone, brick, bronze and planks. The six levels below append rope,
        // cloth, charcoal and glass, so the cost ends with eight columns.
        var tradingPost = defs.Building(Buildings.TradingPost);
        // Both lists are emptied because AddLevel appends to whatever rows and ids are already
        // present.
        tradingPost.UpgradeAmounts = Array.Empty<float[]>();
        tradingPost.UpgradeResearchIds = Array.Empty<string>();
        // MaxLevel is reset to 1 so that the six AddLevel calls leave the trading post at level 7.
        // Only the first added level is gated by research, and the rest carry a null id.
        tradingPost.MaxLevel = 1;
        // The only research-gated level here: 8 planks and 2 rope, with rope appended as the fifth
        // column.
        AddLevel(tradingPost, Researches.HotAir, (Resources.Planks, 8f), (Resources.Rope, 2f));
        AddLevel(tradingPost, null, (Resources.Rope, 8f));
        // Appends cloth as the sixth column.
        AddLevel(tradingPost, null, (Resources.Cloth, 8f), (Resources.Rope, 2f));
        // Appends charcoal as the seventh column and reuses the bronze column from the base cost.
        AddLevel(tradingPost, null, (Resources.Charcoal, 6f), (Resources.Bronze, 1f));
        AddLevel(tradingPost, null, (Resources.Brick, 10f), (Resources.Planks, 10f));
        // Appends glass as the eighth column. This last level charges 15 brick, 10 glass and 5
        // rope.
        AddLevel(tradingPost, null, (Resources.Brick, MarketStockPerStall), (Resources.Glass, 10f), (Resources.Rope, 5f));
        // Applies only to the warehouse and does not touch anything the trading post edits set.
        warehouse.UpgradeIgnoresCapacityMinimum = true;
    }

    /// <summary>
    /// Gives the building exactly one brick-only upgrade, gated by researchId. It appends a brick
    /// column unconditionally, so it is only applied to buildings whose cost has no brick yet. Any
    /// earlier upgrade rows or research gates are replaced.
    /// </summary>
    private static void BrickUpgrade(BuildingDef building, string researchId, float bricks)
    {
        // One slot longer, with the old entries copied in order, so existing column indexes stay
        // put.
        var cost = new ResourceAmount[building.Cost.Length + 1];
        Array.Copy(building.Cost, cost, building.Cost.Length);
        cost[^1] = new ResourceAmount(Resources.Brick, 0f);
        building.Cost = cost;
        // Zero for every existing column, so only the brick column is charged.
        var amounts = new float[cost.Length];
        amounts[^1] = bricks;
        // Assigned, not incremented, so any earlier MaxLevel is overwritten.
        building.MaxLevel = 2;
        // Replaced outright rather than widened. The single row already matches the new cost
        // length.
        building.UpgradeAmounts = new[] { amounts };
        building.UpgradeResearchIds = new[] { researchId };
        // An upgraded house gains one housing slot. Otherwise a building with jobs gains one job
        // slot, but only if it has no storage tiers.
        if (building.HousingCapacity > 0)
            building.HousingPerLevel = 1;
        else if (building.JobSlots > 0 && building.StorageTiers == null)
            building.JobSlotsPerLevel = 1;
    }

    /// <summary>
    /// Appends one upgrade level. Any resource in the list that the cost lacks gets a new zero-cost
    /// column, every existing level row is widened to the new column count, and the new row holds
    /// only the listed amounts. MaxLevel goes up by one for each call.
    /// </summary>
    private static void AddLevel(BuildingDef building, string? researchId,
        params (string resource, float amount)[] amounts)
    {
        // A working copy. New columns go after the existing ones, so indexes already used by
        // earlier rows stay valid.
        var cost = new List<ResourceAmount>(building.Cost);
        // The check runs against the cost as it was before this call, so a resource listed twice
        // in one call would get two columns. Callers pass each resource once.
        foreach (var (resourceId, _) in amounts)
            if (IndexOf(building.Cost, resourceId) < 0) cost.Add(new ResourceAmount(resourceId, 0f));
        // From here on, building.Cost includes every listed resource, so each IndexOf below finds
        // a column.
        building.Cost = cost.ToArray();
        var levels = new List<float[]>();
        // building.UpgradeAmounts and building.UpgradeResearchIds are copied into lists, so
        // callers first reset UpgradeAmounts to an empty array. The research id, which may be
        // null, is stored per level in the same order as the rows.
        foreach (var existing in building.UpgradeAmounts)
        {
            // Pads each earlier row with zeros for the columns this call appended.
            var widened = new float[building.Cost.Length];
            Array.Copy(existing, widened, existing.Length);
            levels.Add(widened);
        }
        // The new level's row: zero everywhere except the listed resources.
        var one = new float[building.Cost.Length];
        foreach (var (resourceId, amount) in amounts)
            one[IndexOf(building.Cost, resourceId)] = amount;
        levels.Add(one);
        building.UpgradeAmounts = levels.ToArray();
        // Copied in the same way, so callers reset UpgradeResearchIds when they need the ids to
        // start from the first added level.
        var research = new List<string>(building.UpgradeResearchIds);
        research.Add(researchId);
        building.UpgradeResearchIds = research.ToArray();
        // When a caller starts at MaxLevel 1 with no rows, as the warehouse and trading post do,
        // MaxLevel ends equal to one plus the number of rows.
        building.MaxLevel++;
    }

    /// <summary>
    /// Gives a house two upgrade levels: level 2 costs brick and planks, and level 3 costs brick,
    /// cut stone, planks and glass. The levels are gated by the Bronze and Glass research. Missing
    /// cost columns are added at 0 so every amount has an index.
    /// </summary>
    private static void HouseLevels(BuildingDef house, float bricks2, float planks2, float bricks3, float cutStone3, float planks3, float glass3)
    {
        // Missing columns are appended in this fixed order, skipping any resource that is already
        // present.
        string[] resources = { Resources.Brick, Resources.Planks, Resources.CutStone, Resources.Glass };
        var cost = new List<ResourceAmount>(house.Cost);
        foreach (var resourceId in resources)
            if (IndexOf(house.Cost, resourceId) < 0) cost.Add(new ResourceAmount(resourceId, 0f));
        house.Cost = cost.ToArray();
        // Both rows match the widened cost length and are zero wherever a level charges nothing.
        var level2 = new float[house.Cost.Length];
        var level3 = new float[house.Cost.Length];
        level2[IndexOf(house.Cost, Resources.Brick)] = bricks2;
        level2[IndexOf(house.Cost, Resources.Planks)] = planks2;
        level3[IndexOf(house.Cost, Resources.Brick)] = bricks3;
        level3[IndexOf(house.Cost, Resources.CutStone)] = cutStone3;
        level3[IndexOf(house.Cost, Resources.Planks)] = planks3;
        level3[IndexOf(house.Cost, Resources.Glass)] = glass3;
        // Overwrites any MaxLevel, upgrade rows and research gates set earlier.
        house.MaxLevel = 3;
        house.UpgradeAmounts = new[] { level2, level3 };
        // Level 2 needs the Bronze research and level 3 needs the Glass research.
        house.UpgradeResearchIds = new[] { Researches.Bronze, Researches.Glass };
        // Each upgrade level adds one housing slot.
        house.HousingPerLevel = 1;
        // This reopens upgrades. WattleHouse is closed again right after its BrickUpgrade, so that
        // order must be kept.
        house.UpgradeClosed = false;
    }

    /// <summary>
    /// Adds the buildings that the research tree unlocks or later edits, including TradingPost and
    /// WattleHouse, and the retired LaunchPad.
    /// </summary>
    private static void AddKnowledgeBuildings(GameDefinitions defs)
    {
        // The craft buildings share one pattern: StockColumns 1, one job, 20 storage and a
        // CraftSpec giving input, input amount, output, output amount and cycle minutes. Potter,
        // Brickworks, Smelter, Forge, Bakery and Glassworks set charcoal as FuelResourceId with
        // FuelAmount 1, and the CharcoalKiln makes charcoal from wood. The Mine's CraftSpec names
        // no input resource. The Smelter turns 3 ore into 1 bronze over 360 minutes. LaunchPad is
        // marked IsRetired, and no research here unlocks it.
        defs.Add(new BuildingDef(Buildings.ClayPit, 3, 2, Cost(Resources.Wood, 6f))
            {
                StockColumns = 1, JobSlots = 2, HarvestNodeIds = new[] { Nodes.ClayBank },
                WorkRadius = 8, StorageCapacity = SmallStorage, ConstructionMinutes = EarthHarvestMinutes
            })
            .Add(new BuildingDef(Buildings.Potter, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 6f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Clay, 2f, Resources.Pottery, 2f, GoodsCraftMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } })
            .Add(new BuildingDef(Buildings.Brickworks, 3, 2, Cost(Resources.Wood, MarketStockPerStall), Cost(Resources.Stone, 10f), Cost(Resources.Clay, 10f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Clay, 2f, Resources.Brick, 1f, GoodsCraftMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } })
            .Add(Market(Buildings.Market, 2, StoneUpgradeMinutes, Cost(Resources.Wood, SmallStorage), Cost(Resources.Stone, 10f)))
            .Add(Market(Buildings.Market4, 4, 300, Cost(Resources.Wood, 30), Cost(Resources.Stone, MarketStockPerStall), Cost(Resources.Pottery, 4)))
            .Add(Market(Buildings.Market6, 6, StoneMinutes, Cost(Resources.Wood, 40), Cost(Resources.Stone, SmallStorage), Cost(Resources.Bronze, 2)))
            .Add(new BuildingDef(Buildings.StorytellerCircle, 2, 2, Cost(Resources.Wood, 8f), Cost(Resources.Stone, 12f)) { JobSlots = 1, TellsStories = true, ConstructionMinutes = 120 })
            .Add(new BuildingDef(Buildings.WattleHouse, 2, 2, Cost(Resources.Wood, 16f), Cost(Resources.Stone, 10f)) { HousingCapacity = 4, WarmInWinter = true, ConstructionMinutes = 180 })
            .Add(new BuildingDef(Buildings.Smokehouse, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 4f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Meat, 2f, Resources.SmokedMeat, 2f, GoodsCraftMinutes) })
            .Add(new BuildingDef(Buildings.StoneCircle, 3, 3, Cost(Resources.Stone, 60f), Cost(Resources.Wood, 10f)) { BeautyRadius = 12, ConstructionMinutes = StoneUpgradeMinutes, HostsGatherings = true })
            .Add(new BuildingDef(Buildings.Smelter, 3, 2, Cost(Resources.Stone, 30f), Cost(Resources.Pottery, 6f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = StoneUpgradeMinutes,
                Craft = new CraftSpec(Resources.Ore, 3, Resources.Bronze, 1, StoneMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } })
            .Add(new BuildingDef(Buildings.Mine, 3, 2, Cost(Resources.Wood, SmallStorage), Cost(Resources.Stone, 10f)) { StockColumns = 1, JobSlots = 2, StorageCapacity = SmallStorage, ReservedSite = SiteKind.Ore, ConstructionMinutes = StoneUpgradeMinutes,
                Craft = new CraftSpec(null, 0f, Resources.Ore, 1f, StoneMinutes) })
            .Add(new BuildingDef(Buildings.Weaver, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Planks, 5f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Wool, 2f, Resources.Cloth, 1f, StoneUpgradeMinutes) })
            .Add(new BuildingDef(Buildings.CharcoalKiln, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 10f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Wood, 2f, Resources.Charcoal, 2f, GoodsCraftMinutes) })
            .Add(new BuildingDef(Buildings.Forge, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, MarketStockPerStall)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = GoodsCraftMinutes,
                Craft = new CraftSpec(Resources.Bronze, 1f, Resources.BronzeTools, 2f, StoneUpgradeMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } })
            .Add(new BuildingDef(Buildings.SandPit, 3, 2, Cost(Resources.Wood, 6f))
            {
                StockColumns = 1, JobSlots = 2, HarvestNodeIds = new[] { Nodes.SandBank },
                WorkRadius = 8, StorageCapacity = SmallStorage, ConstructionMinutes = EarthHarvestMinutes
            })
            .Add(new BuildingDef(Buildings.Mill, 3, 2, Cost(Resources.Wood, MarketStockPerStall), Cost(Resources.Stone, 10f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = GoodsCraftMinutes,
                Craft = new CraftSpec(Resources.Wheat, 1f, Resources.Flour, 1f, EarthHarvestMinutes) })
            .Add(new BuildingDef(Buildings.Bakery, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 10f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Flour, 2f, Resources.Bread, 2f, GoodsCraftMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } })
            .Add(new BuildingDef(Buildings.School, 3, 2, Cost(Resources.Wood, 16f), Cost(Resources.Stone, 12f)) { JobSlots = 1, TeachesChildren = true, ConstructionMinutes = StoneUpgradeMinutes })
            .Add(new BuildingDef(Buildings.Baths, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, SmallStorage)) { JobSlots = 1, Amenity = Amenity.Baths, AmenityRadius = 12, ConstructionMinutes = StoneUpgradeMinutes })
            .Add(new BuildingDef(Buildings.Inn, 3, 2, Cost(Resources.Wood, SmallStorage), Cost(Resources.Stone, 10f)) { JobSlots = 2, Amenity = Amenity.Inn, AmenityRadius = 12, ConstructionMinutes = StoneUpgradeMinutes })
            .Add(new BuildingDef(Buildings.TradingPost, 3, 3, Cost(Resources.CutStone, SmallStorage), Cost(Resources.Brick, 10f), Cost(Resources.Bronze, 2f), Cost(Resources.Planks, 10f)) { JobSlots = 1, IsTradingPost = true, ConstructionMinutes = GoodsCraftMinutes })
            .Add(new BuildingDef(Buildings.LaunchPad, 3, 3, Cost(Resources.Planks, 12f), Cost(Resources.Stone, 10f), Cost(Resources.Cloth, 4f), Cost(Resources.Rope, 4f), Cost(Resources.Bronze, 1f)) { IsLaunchPad = true, IsRetired = true, ConstructionMinutes = 300 })
            .Add(new BuildingDef(Buildings.Observatory, 3, 3, Cost(Resources.CutStone, 30f), Cost(Resources.Brick, SmallStorage), Cost(Resources.Glass, MarketStockPerStall), Cost(Resources.Bronze, 5f)) { BeautyRadius = 12, ConstructionMinutes = StoneMinutes })
            .Add(new BuildingDef(Buildings.Fountain, 2, 2, Cost(Resources.Stone, SmallStorage), Cost(Resources.CutStone, 10f)) { BeautyRadius = 10, ConstructionMinutes = GoodsCraftMinutes })
            .Add(new BuildingDef(Buildings.Ropery, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 4f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Flax, 2f, Resources.Rope, 1f, GoodsCraftMinutes) })
            .Add(new BuildingDef(Buildings.Glassworks, 3, 2, Cost(Resources.Wood, 10f), Cost(Resources.Stone, 10f)) { StockColumns = 1, JobSlots = 1, StorageCapacity = SmallStorage, ConstructionMinutes = 150,
                Craft = new CraftSpec(Resources.Sand, 2f, Resources.Glass, 1f, GoodsCraftMinutes) { FuelResourceId = Resources.Charcoal, FuelAmount = 1f } });
    }

    /// <summary>
    /// Lists every resource defined in Create. A new resource has to be added here too, or
    /// warehouses will not accept it.
    /// </summary>
    private static readonly string[] WarehouseIds = { Resources.Wood, Resources.Stone, Resources.Berries, Resources.Mushrooms, Resources.Roots, Resources.Meat, Resources.Planks, Resources.Vegetables, Resources.Milk, Resources.Wool, Resources.CutStone, Resources.Clay, Resources.Pottery, Resources.SmokedMeat, Resources.Ore, Resources.Bronze, Resources.Cloth, Resources.Brick, Resources.Charcoal, Resources.BronzeTools, Resources.Sand, Resources.Glass, Resources.Wheat, Resources.Flour, Resources.Bread, Resources.Flax, Resources.Rope };
    private static readonly string[] FoodIds = { Resources.Berries, Resources.Mushrooms, Resources.Roots, Resources.Meat, Resources.Vegetables, Resources.Milk, Resources.SmokedMeat, Resources.Bread };
    /// <summary>
    /// The eight Food-category resources, followed by wood, charcoal, pottery, cloth and bronze
    /// tools.
    /// </summary>
    private static readonly string[] MarketIds = { Resources.Berries, Resources.Mushrooms, Resources.Roots, Resources.Meat, Resources.Vegetables, Resources.Milk, Resources.SmokedMeat, Resources.Bread, Resources.Wood, Resources.Charcoal, Resources.Pottery, Resources.Cloth, Resources.BronzeTools };
    /// <summary>
    /// The stall count sets the job slots and the number of storage slots, and each stall holds 15
    /// units. Markets only store the resources in MarketIds.
    /// </summary>
    private static BuildingDef Market(string id, int stalls, int minutes, params ResourceAmount[] cost) => new BuildingDef(id, 3, 2, cost) { JobSlots = stalls, IsMarket = true, StorageCapacity = MarketStockPerStall, MaxLevel = 1, StorageTiers = new[] { new StorageTier(3, 2, stalls, MarketStockPerStall, 1f) }, StoredResourceIds = MarketIds, ConstructionMinutes = minutes };

    /// <summary>
    /// Returns the four factors in the order spring, summer, autumn, winter.
    /// </summary>
    private static float[] Seasons(float spring, float summer, float autumn, float winter) => new[] { spring, summer, autumn, winter };

    /// <summary>
    /// Builds a ResourceAmount with the amount as given. Halving and the modern split are applied
    /// later in Create.
    /// </summary>
    private static ResourceAmount Cost(string resourceId, float amount) => new(resourceId, amount);

    /// <summary>
    /// Building id strings. They are passed to BuildingDef when each building is added, and they
    /// are reused wherever a building is referenced: lookups, unlock lists, FarmSpec,
    /// HarvestNodeIds owners and age key buildings.
    /// </summary>
    public static class Buildings
    {
        /// <summary>
        /// The only building marked IsUnique, so AddModernCosts skips it.
        /// </summary>
        public const string VillageCenter = "village_center";
        public const string HutSingle = "hut_single";
        public const string HutDouble = "hut_double";
        public const string Longhouse = "longhouse";
        public const string GathererHut = "gatherer_hut";
        public const string HuntingLodge = "hunting_lodge";
        public const string Woodcutter = "woodcutter";
        public const string StoneGatherer = "stone_gatherer";
        public const string Warehouse = "warehouse";
        public const string BuilderHut = "builder_hut";
        /// <summary>
        /// Both crates set IsStarterCrate and carry no cost.
        /// </summary>
        public const string StarterCrate = "starter_crate";
        public const string GiftCrate = "gift_crate";
        public const string Carpenter = "carpenter";
        public const string Farm = "farm";
        /// <summary>
        /// The first FarmSpec building and the only one with a CropSpec.
        /// </summary>
        public const string Field = "field";
        /// <summary>
        /// The second FarmSpec building. AddModernCosts excludes it by this id.
        /// </summary>
        public const string Pen = "pen";
        public const string Well = "well";
        public const string Campfire = "campfire";
        /// <summary>
        /// A dirt path with no cost. StonePath is the cut-stone variant.
        /// </summary>
        public const string Path = "path";
        public const string Stonecutter = "stonecutter";
        public const string StonePath = "stone_path";
        public const string ClayPit = "clay_pit";
        public const string Potter = "potter";
        public const string Market = "market";
        /// <summary>
        /// The number matches the stall count passed to Market. The plain Market has 2 stalls.
        /// </summary>
        public const string Market4 = "market_4";
        public const string Market6 = "market_6";
        public const string StorytellerCircle = "storyteller_circle";
        /// <summary>
        /// The only house with WarmInWinter. Its upgrades end closed after BrickUpgrade.
        /// </summary>
        public const string WattleHouse = "wattle_house";
        public const string Smokehouse = "smokehouse";
        public const string StoneCircle = "stone_circle";
        public const string Smelter = "smelter";
        public const string Mine = "mine";
        public const string Weaver = "weaver";
        /// <summary>
        /// Several ids share this line, but each is still a separate constant.
        /// </summary>
        public const string Brickworks = "brickworks"; public const string CharcoalKiln = "charcoal_kiln"; public const string Forge = "forge"; public const string SandPit = "sand_pit"; public const string Glassworks = "glassworks"; public const string Mill = "mill"; public const string Bakery = "bakery"; public const string Ropery = "ropery";
        public const string School = "school"; public const string Baths = "baths"; public const string Inn = "inn";
        public const string Fountain = "fountain";
        /// <summary>
        /// Researches.TradingPost holds the same string, but it is a separate constant.
        /// </summary>
        public const string TradingPost = "trading_post";
        /// <summary>
        /// Defined with IsRetired, and no research unlocks it.
        /// </summary>
        public const string LaunchPad = "launch_pad";
        public const string Observatory = "observatory";
    }

    /// <summary>
    /// Node id strings, used by NodeDef and by the HarvestNodeIds of harvesting buildings.
    /// </summary>
    public static class Nodes
    {
        public const string Tree = "tree";
        public const string Brushwood = "brushwood";
        public const string BerryBush = "berry_bush";
        public const string MushroomPatch = "mushroom_patch";
        public const string RootPatch = "root_patch";
        public const string Rock = "rock";
        /// <summary>
        /// The same string as Resources.Stone. Its NodeDef passes 6 where Rock passes 60.
        /// </summary>
        public const string Stone = "stone";
        public const string Game = "game";
        public const string ClayBank = "clay_bank";
        public const string SandBank = "sand_bank";
        /// <summary>
        /// The only node marked IsTerrainBlock. No building lists it in HarvestNodeIds.
        /// </summary>
        public const string Bedrock = "bedrock";
        public const string Boulder = "boulder";
        /// <summary>
        /// No HarvestNodeIds list names it. The Mine uses ReservedSite = SiteKind.Ore instead.
        /// </summary>
        public const string OreVein = "ore_vein";
    }

    /// <summary>
    /// Research id strings, used by ResearchDef, RequiredIds, UpgradeResearchIds,
    /// AlternateResearchIds and SuggestedResearchIds. Some values equal building or resource ids,
    /// such as market, forge, clay, glass, bronze and charcoal.
    /// </summary>
    public static class Researches
    {
        public const string Carpentry = "carpentry";
        public const string Hunting = "hunting";
        public const string Preservation = "preservation";
        public const string StoneTools = "stone_tools";
        public const string Clay = "clay";
        public const string Tales = "tales";
        /// <summary>
        /// Unlocks the WattleHouse building, whose id string differs from this one.
        /// </summary>
        public const string Wattle = "wattle";
        public const string Agriculture = "agriculture";
        public const string Smoking = "smoking";
        public const string Woodworking = "woodworking";
        public const string Pottery = "pottery";
        public const string Storytellers = "storytellers";
        public const string Husbandry = "husbandry";
        public const string Market = "market";
        /// <summary>
        /// Tier 3, even though it requires Pottery, which is tier 2.
        /// </summary>
        public const string Market4 = "market_4";
        public const string Market6 = "market_6";
        public const string Smelting = "smelting";
        public const string Wheel = "wheel";
        public const string MutualAid = "mutual_aid";
        public const string Rites = "rites";
        public const string Weaving = "weaving";
        public const string Prospecting = "prospecting";
        public const string Paving = "paving";
        /// <summary>
        /// Requires five researches and advances the age. It also gates house level 2.
        /// </summary>
        public const string Bronze = "bronze";
        /// <summary>
        /// Gates the WattleHouse brick upgrade and unlocks the Brickworks.
        /// </summary>
        public const string Brickmaking = "brickmaking";
        public const string WoodcutterLevel2 = "woodcutter_level2";
        public const string StoneGathererLevel2 = "stone_gatherer_level2";
        public const string WarehouseLevel2 = "warehouse_level2";
        /// <summary>
        /// Gates the warehouse's last level, which charges brick and cut stone.
        /// </summary>
        public const string WarehouseLevel3 = "warehouse_level3";
        public const string Astronomy = "astronomy";
        /// <summary>
        /// The last research in the tree. It sets TargetAge 3.
        /// </summary>
        public const string AdvancedAge = "advanced_age";
        public const string Oxen = "oxen";
        /// <summary>
        /// Mill and Ropemaking also gate the Field's wheat and flax crops.
        /// </summary>
        public const string Charcoal = "charcoal"; public const string Forge = "forge"; public const string Glass = "glass"; public const string Mill = "mill"; public const string Ropemaking = "ropemaking";
        public const string School = "school"; public const string Baths = "baths"; public const string Inn = "inn";
        public const string Fountain = "fountain";
        public const string TradingPost = "trading_post";
        /// <summary>
        /// Gates the first added trading post level. The later levels carry a null id.
        /// </summary>
        public const string HotAir = "hot_air";
    }

    /// <summary>
    /// Resource id strings. Each one has a ResourceDef in Create and appears in WarehouseIds.
    /// </summary>
    public static class Resources
    {
        public const string Wood = "wood";
        /// <summary>
        /// The same string as Nodes.Stone.
        /// </summary>
        public const string Stone = "stone";
        public const string Berries = "berries";
        public const string Mushrooms = "mushrooms";
        public const string Roots = "roots";
        public const string Meat = "meat";
        public const string Planks = "planks";
        /// <summary>
        /// The target of the "cereals" alias.
        /// </summary>
        public const string Vegetables = "vegetables";
        public const string Milk = "milk";
        public const string Wool = "wool";
        /// <summary>
        /// Crafted only by the Stonecutter. It is used by StonePath, houses and late research.
        /// </summary>
        public const string CutStone = "cut_stone";
        public const string Clay = "clay";
        public const string Pottery = "pottery";
        public const string SmokedMeat = "smoked_meat";
        public const string Ore = "ore";
        /// <summary>
        /// Crafted by the Smelter from ore. Its research costs are halved like all others.
        /// </summary>
        public const string Bronze = "bronze";
        public const string Cloth = "cloth";
        /// <summary>
        /// Brick appears in many costs as a zero-cost column appended by BrickUpgrade, AddLevel,
        /// HouseLevels or AddModernCosts.
        /// </summary>
        public const string Brick = "brick"; public const string Charcoal = "charcoal"; public const string BronzeTools = "bronze_tools"; public const string Sand = "sand"; public const string Glass = "glass"; public const string Wheat = "wheat"; public const string Flour = "flour"; public const string Bread = "bread"; public const string Flax = "flax"; public const string Rope = "rope";
    }
}
