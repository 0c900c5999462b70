/*
 * Collects the game's static definitions (resources, harvest nodes, buildings, village levels and
 * researches) through chained Add calls, then links and checks them all in one Validate pass. Each
 * Add files the definition by id and, for most kinds, stamps its position as Index. Validate turns
 * every id into the object it names and writes the results back into the definitions. It throws at
 * the first inconsistency it finds. Within Validate, nodes and each building's process are
 * resolved before anything reads Node(...).Resource, Craft.Output or StockResources. Researches
 * must be added after their prerequisites.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Data;

/// <summary>
/// Definitions handed to this class are changed in place: Add sets Index, and Validate fills their
/// resolved fields.
/// </summary>
public sealed class GameDefinitions
{
    private readonly List<ResourceDef> _resources = new();
    /// <summary>
    /// Subset of _resources whose IsFood is set, kept in insertion order.
    /// </summary>
    private readonly List<ResourceDef> _foods = new();
    private readonly List<NodeDef> _nodes = new();
    private readonly List<BuildingDef> _buildings = new();
    private readonly List<VillageLevelDef> _levels = new();
    private readonly List<ResearchDef> _researches = new();
    /// <summary>
    /// Filled during Add, so a research's prerequisites can be checked at the moment it is added.
    /// </summary>
    private readonly Dictionary<string, ResearchDef> _researchesById = new();
    /// <summary>
    /// Can hold more keys than _resources has entries, because aliases map an extra id onto an
    /// existing definition.
    /// </summary>
    private readonly Dictionary<string, ResourceDef> _resourcesById = new();
    private readonly Dictionary<string, NodeDef> _nodesById = new();
    private readonly Dictionary<string, BuildingDef> _buildingsById = new();
    /// <summary>
    /// Raw ids as given to SetBiomeResources; _biomePrimary and _biomeSecondary stay empty until
    /// Validate resolves them.
    /// </summary>
    private readonly Dictionary<BiomeType, (string Primary, string Secondary)> _biomeResourceIds = new();
    private readonly Dictionary<BiomeType, ResourceDef> _biomePrimary = new();
    private readonly Dictionary<BiomeType, ResourceDef> _biomeSecondary = new();

    /// <summary>
    /// Not part of _levels; AssignUnlockLevels processes its UnlockedBuildingIds before those of
    /// every added level.
    /// </summary>
    public VillageLevelDef StartLevel { get; } = new(LevelNumber.Start);
    /// <summary>
    /// Rebuilt from scratch by each Validate and empty before the first one.
    /// </summary>
    private readonly List<ResearchDef> _suggestedOrder = new();
    /// <summary>
    /// L'ordre conseillé pour parcourir l'arbre des recherches. <see cref="Validate"/> le prend tel quel puis
    /// ajoute par-dessus, dans l'ordre des définitions, ce que la liste a oublié.
    /// </summary>
    public string[] SuggestedResearchIds { get; set; } = Array.Empty<string>();

    public IReadOnlyList<ResourceDef> Resources => _resources;

    public IReadOnlyList<ResourceDef> FoodResources => _foods;

    public IReadOnlyList<NodeDef> Nodes => _nodes;

    public IReadOnlyList<BuildingDef> Buildings => _buildings;

    public IReadOnlyList<ResearchDef> Researches => _researches;

    public IReadOnlyList<VillageLevelDef> Levels => _levels;

    public GameDefinitions Add(VillageLevelDef def)
    {
        // Targets must rise strictly: after a level with target 3, adding another level with
        // target 3 throws.
        if (_levels.Count > 0 && def.Target <= _levels[^1].Target)
        {
            throw new InvalidOperationException(
                $"Les niveaux doivent monter : {def.Target} vient après {_levels[^1].Target}.");
        }
        if (def.Target <= LevelNumber.Start)
        {
            throw new InvalidOperationException(
                $"Le niveau {def.Target} n'est pas au-dessus du niveau de départ {LevelNumber.Start}.");
        }
        _levels.Add(def);
        return this;
    }

    public GameDefinitions Add(ResearchDef def)
    {
        // The id is registered before the checks below, which is why a research listing itself
        // would pass ContainsKey and needs the explicit id == def.Id test.
        AddUnique(_researchesById, def.Id, def);
        if (def.Stage < 1 || def.KnowledgeCost < 0)
        {
            throw new InvalidOperationException(
                $"La recherche « {def.Id} » doit avoir une étape et un coût en savoir positif ou nul.");
        }
        // Because each prerequisite must already exist, a research can only point to earlier ones,
        // so the prerequisite graph has no cycles; MarkKey's recursion relies on this.
        foreach (var id in def.RequiredIds)
        {
            if (!_researchesById.ContainsKey(id) || id == def.Id)
            {
                throw new InvalidOperationException(
                    $"La recherche « {def.Id} » demande « {id} », qui doit être ajoutée avant elle.");
            }
        }
        // Zero-based position in _researches.
        def.Index = _researches.Count;
        _researches.Add(def);
        return this;
    }

    public GameDefinitions Add(ResourceDef def)
    {
        AddUnique(_resourcesById, def.Id, def);
        // AcceptedBy uses this Index to address a bool array sized to _resources.Count.
        def.Index = _resources.Count;
        _resources.Add(def);
        if (def.IsFood)
        {
            _foods.Add(def);
        }
        return this;
    }

    /// <summary>Une ancienne dénomination qui désigne désormais <paramref name="id"/> — les vieilles sauvegardes et les vieux craftages y restent lisibles.</summary>
    public GameDefinitions AddResourceAlias(string formerId, string id)
    {
        // The target id must already be defined, or Resource throws KeyNotFoundException. The
        // alias is only added to the dictionary, so Resources and the target's Index stay
        // unchanged.
        AddUnique(_resourcesById, formerId, Resource(id));
        return this;
    }

    public GameDefinitions Add(NodeDef def)
    {
        // Nodes get no Index; they are only ever looked up by id.
        AddUnique(_nodesById, def.Id, def);
        _nodes.Add(def);
        return this;
    }

    public GameDefinitions Add(BuildingDef def)
    {
        AddUnique(_buildingsById, def.Id, def);
        def.Index = _buildings.Count;
        _buildings.Add(def);
        return this;
    }

    /// <summary>Les ressources d'un biome, connues par identifiants, résolues à <see cref="Validate"/>.</summary>
    public GameDefinitions SetBiomeResources(BiomeType biome, string primaryId, string secondaryId)
    {
        // A later call for the same biome replaces the earlier pair. The ids are checked only at
        // Validate, so the resources may be added after this call.
        _biomeResourceIds[biome] = (primaryId, secondaryId);
        return this;
    }

    /// <summary>
    /// Returns null before Validate, or for a biome that was never set.
    /// </summary>
    public ResourceDef? BiomePrimary(BiomeType biome) => _biomePrimary.TryGetValue(biome, out var def) ? def : null;

    public ResourceDef? BiomeSecondary(BiomeType biome) => _biomeSecondary.TryGetValue(biome, out var def) ? def : null;

    public ResourceDef Resource(string id) => Get(_resourcesById, id, "ressource");

    public ResearchDef Research(string id) => Get(_researchesById, id, "recherche");

    /// <summary>
    /// On a miss, def is null even though its declared type is not nullable.
    /// </summary>
    public bool TryGetResearch(string id, out ResearchDef def) => _researchesById.TryGetValue(id, out def!);

    public NodeDef Node(string id) => Get(_nodesById, id, "nœud");

    public BuildingDef Building(string id) => Get(_buildingsById, id, "bâtiment");

    public bool TryGetResource(string id, out ResourceDef def) => _resourcesById.TryGetValue(id, out def!);

    public bool TryGetBuilding(string id, out BuildingDef def) => _buildingsById.TryGetValue(id, out def!);

    public bool TryGetNode(string id, out NodeDef def) => _nodesById.TryGetValue(id, out def!);

    /// <summary>
    /// Vérifie la cohérence de ce qui a été ajouté et résout les références
    /// (<see cref="BuildingDef.JobCategory"/>, jeu d'admission). À appeler une fois, après tous les <c>Add</c>.
    /// </summary>
    public GameDefinitions Validate()
    {
        foreach (var node in _nodes)
        {
            // Must come first: StockResourcesOf, AcceptedBy and CategoryOf read Node(...).Resource
            // later in this method.
            node.Resource = Resource(node.ResourceId);
            // Seasonal regrowth is optional, but when it is given it needs exactly four entries,
            // one per season.
            if (node.SeasonalRegrowth != null && node.SeasonalRegrowth.Length != 4)
            {
                throw new InvalidOperationException(
                    $"Le nœud « {node.Id} » doit donner une repousse pour chacune des 4 saisons.");
            }
        }
        foreach (var (biome, ids) in _biomeResourceIds)
        {
            // An unknown id throws KeyNotFoundException here, not when SetBiomeResources was
            // called.
            _biomePrimary[biome] = Resource(ids.Primary);
            _biomeSecondary[biome] = Resource(ids.Secondary);
        }
        AssignUnlockLevels();
        ResolveResearches();
        foreach (var building in _buildings)
        {
            foreach (var cost in building.Cost)
            {
                // Called only so an unknown id throws; the result is discarded. The same holds for
                // Node below.
                Resource(cost.ResourceId);
            }
            foreach (var nodeId in building.HarvestNodeIds)
            {
                Node(nodeId);
            }
            // Fills Craft and Crop resources that AcceptedBy and StockResourcesOf read a few lines
            // later for this same building.
            ResolveProcess(building);
            if (building.MaxLevel < 1)
            {
                throw new InvalidOperationException($"Le bâtiment « {building.Id} » doit avoir au moins un niveau.");
            }
            // A building with several levels needs something that grows with the level: a storage
            // capacity, per-level campfire data or explicit upgrade amounts.
            if (building.MaxLevel > 1 && building.StorageCapacity <= 0 && building.Campfire == null && building.UpgradeAmounts == null)
            {
                throw new InvalidOperationException(
                    $"Le bâtiment « {building.Id} » s'améliore par sa capacité de stockage : il lui en faut une.");
            }
            if (building.UpgradeAmounts != null)
            {
                CheckUpgradeAmounts(building);
            }
            if (building.IsTypedStorage)
            {
                CheckTiers(building);
            }
            building.JobCategory = CategoryOf(building);
            // StockResources must be set before CheckStockCells, which reads its length.
            building.AcceptedResources = AcceptedBy(building);
            building.StockResources = StockResourcesOf(building);
            CheckStockCells(building);
        }
        return this;
    }

    /// <summary>
    /// Les ressources gardées dans les cases de stock — l'entrée, le combustible et la sortie du craft, puis
    /// ce que les nœuds rendent, sans double. Un stockage typé n'en a pas.
    /// </summary>
    private ResourceDef[] StockResourcesOf(BuildingDef building)
    {
        // Entries come in this order: craft input, fuel, output, then each node's resource not
        // already listed. Example: a craft with input and fuel, plus one node that yields the
        // output resource, gives three entries.
        if (building.StockCellCount <= 0 || building.IsTypedStorage)
        {
            return Array.Empty<ResourceDef>();
        }
        List<ResourceDef> resources = new();
        if (building.Craft != null)
        {
            if (building.Craft.Input != null)
            {
                resources.Add(building.Craft.Input);
            }
            if (building.Craft.Fuel != null)
            {
                resources.Add(building.Craft.Fuel);
            }
            resources.Add(building.Craft.Output);
        }
        foreach (var nodeId in building.HarvestNodeIds)
        {
            var resource = Node(nodeId).Resource;
            if (!resources.Contains(resource))
            {
                resources.Add(resource);
            }
        }
        return resources.ToArray();
    }

    /// <summary>Les cases de stock doivent tenir dans l'emprise du bâtiment et suffire à ses ressources.</summary>
    private static void CheckStockCells(BuildingDef building)
    {
        // Buildings without stock cells skip every footprint check.
        if (building.StockCellCount <= 0)
        {
            return;
        }
        // Footprint as long side by short side, whatever the orientation. For example, a 2×3
        // building gives longSide 3 and thick 2.
        int longSide = Math.Max(building.Width, building.Height);
        int thick = Math.Min(building.Width, building.Height);
        // Counts the resource types that need cells. For ordinary buildings each stock cell count
        // is doubled; typed storage uses its cell count as is.
        int types = building.IsTypedStorage ? building.MaxTypeSlots : building.StockResources.Length;
        int cells = building.IsTypedStorage ? building.StockCellCount : 2 * building.StockCellCount;
        // Stock placed behind needs a square footprint of at least 2×2, no stock columns and
        // ordinary storage. Otherwise the footprint must be two cells thick and leave at least one
        // cell along the long side beyond the stock columns. Example: a 2×3 building with 2
        // columns gives 3 − 2 = 1, which passes; with StockCellCount 1 it has 2 cells, enough for
        // up to two resource types.
        if (!(building.StockBehind ? building.StockColumns == 0 && building.Width == building.Height && longSide >= 2 && !building.IsTypedStorage
            : thick == 2 && longSide - building.StockColumns >= 1)
            || cells < types || types < 1 || (building.MaxLevel > 1 && building.GrowsWhenUpgraded && !building.IsTypedStorage))
        {
            throw new InvalidOperationException($"Les cases de stock du bâtiment « {building.Id} » ne tiennent pas dans son emprise.");
        }
    }

    /// <summary>Un coût d'amélioration par niveau au-delà du premier, une quantité positive ou nulle par ressource du coût, et pas toutes nulles.</summary>
    private static void CheckUpgradeAmounts(BuildingDef building)
    {
        var amounts = building.UpgradeAmounts!;
        // One row per level beyond the first; each row lines up with Cost, has no negative entry
        // and sums above zero. Example: MaxLevel 3 with a two-resource cost needs two rows of two
        // numbers each. Each loop condition stops at the first failure.
        bool ok = amounts.Length == building.MaxLevel - 1;
        for (int level = 0; ok && level < amounts.Length; level++)
        {
            ok = amounts[level] != null && amounts[level].Length == building.Cost.Length;
            float total = 0;
            for (int resource = 0; ok && resource < amounts[level].Length; resource++)
            {
                ok = amounts[level][resource] >= 0;
                total += amounts[level][resource];
            }
            ok = ok && total > 0;
        }
        if (!ok)
        {
            throw new InvalidOperationException($"Les coûts d'amélioration du bâtiment « {building.Id} » doivent suivre ses niveaux et son coût.");
        }
    }

    /// <summary>Les tailles de <see cref="BuildingDef.StorageTiers"/> se suivent, la première est l'emprise du bâtiment.</summary>
    private static void CheckTiers(BuildingDef building)
    {
        var tiers = building.StorageTiers;
        // One tier per level. The first tier must match the footprint and have a total cost factor
        // of exactly 1.
        bool ok = tiers.Length == building.MaxLevel && tiers.Length > 0 && building.StoredResourceIds.Length > 0
            && tiers[0].Width == building.Width && tiers[0].Height == building.Height && tiers[0].TotalCostFactor == 1;
        for (int level = 0; ok && level < tiers.Length; level++)
        {
            var tier = tiers[level];
            ok = tier.TypeSlots >= 1 && tier.CapacityPerType > 0 && tier.Width >= 1 && tier.Height >= 1;
            if (ok && level > 0)
            {
                var previous = tiers[level - 1];
                // A tier may be rotated relative to the one before it. Example: 3×2 after 2×3
                // passes, because 3 ≥ 3 and 2 ≥ 2 in the crossed comparison.
                ok = (tier.Width >= previous.Width && tier.Height >= previous.Height || tier.Width >= previous.Height && tier.Height >= previous.Width)
                    && tier.Cells >= previous.Cells && tier.TypeSlots >= previous.TypeSlots && tier.TotalCostFactor > previous.TotalCostFactor;
            }
        }
        if (!ok)
        {
            throw new InvalidOperationException($"Les tailles du stockage « {building.Id} » ne se suivent pas.");
        }
    }

    /// <summary>
    /// Craft, Crop, Farm, Herd and Campfire are each checked on their own; a building can carry
    /// several of them.
    /// </summary>
    private void ResolveProcess(BuildingDef building)
    {
        if (building.Craft != null)
        {
            building.Craft.Input = building.Craft.InputResourceId == null ? null : Resource(building.Craft.InputResourceId);
            building.Craft.Output = Resource(building.Craft.OutputResourceId);
            building.Craft.Fuel = building.Craft.FuelResourceId == null ? null : Resource(building.Craft.FuelResourceId);
            // The input is optional, but when present its amount must be positive. Output must be
            // positive and each output must take at least one minute.
            if ((building.Craft.Input != null && building.Craft.InputAmount <= 0)
                || building.Craft.OutputAmount <= 0 || building.Craft.MinutesPerOutput < 1)
            {
                throw new InvalidOperationException(
                    $"L'atelier « {building.Id} » doit consommer, produire et prendre du temps.");
            }
            // Comparing references also catches an alias used as fuel for its own target, since
            // both ids resolve to the same ResourceDef.
            if (building.Craft.Fuel != null && (building.Craft.Input == null
                || ReferenceEquals(building.Craft.Fuel, building.Craft.Input) || building.Craft.FuelAmount <= 0))
            {
                throw new InvalidOperationException(
                    $"L'atelier « {building.Id} » brûle un combustible sans matière première distincte.");
            }
        }
        if (building.Crop != null)
        {
            building.Crop.Crop = Resource(building.Crop.CropResourceId);
            var crop = building.Crop;
            // The main crop is at index 0, followed by the alternates in their listed order.
            crop.Crops = new ResourceDef[1 + crop.AlternateCropResourceIds.Length];
            crop.Crops[0] = crop.Crop;
            for (int i = 0; i < crop.AlternateCropResourceIds.Length; i++)
            {
                crop.Crops[i + 1] = Resource(crop.AlternateCropResourceIds[i]);
            }
            if (crop.Yield <= 0 || crop.GrowthDays < 1 || crop.HarvestMinutesPerUnit < 1
                || crop.SowMinutes < 1 || crop.WaterMinutesPerDay < 0)
            {
                throw new InvalidOperationException(
                    $"Le champ « {building.Id} » doit avoir un semis, une pousse et une récolte.");
            }
        }
        if (building.Farm != null)
        {
            var farm = building.Farm;
            // These are looked up by id among all buildings, so the field and pen can be defined
            // after the farm.
            farm.Field = Building(farm.FieldBuildingId);
            farm.Pen = Building(farm.PenBuildingId);
            // The field must grow a crop and the pen must hold a herd, both flagged as farm plots;
            // the farm needs at least one plot and one job slot.
            if (farm.Field.Crop == null || farm.Pen.Herd == null || farm.MaxPlots < 1 || building.JobSlots < 1 || !farm.Field.IsFarmPlot || !farm.Pen.IsFarmPlot)
            {
                throw new InvalidOperationException(
                    $"La ferme « {building.Id} » doit employer, cultiver des champs et tenir des enclos d'une case.");
            }
        }
        if (building.Herd != null)
        {
            var herd = building.Herd;
            foreach (var product in herd.Products)
            {
                product.Resource = Resource(product.ResourceId);
            }
            // Array.Exists rejects the herd as soon as any product has a per-animal daily rate of
            // zero or less.
            if (herd.Animals < 1 || herd.Products.Length == 0
                || Array.Exists(herd.Products, p => p.PerAnimalPerDay <= 0) || herd.MinutesPerOutput < 1)
            {
                throw new InvalidOperationException(
                    $"L'enclos « {building.Id} » doit avoir des bêtes qui donnent.");
            }
        }
        if (building.Campfire != null)
        {
            var campfire = building.Campfire;
            campfire.Fuel = Resource(campfire.FuelResourceId);
            // Per-level arrays must match MaxLevel, the footprint must be a single cell, and seats
            // are capped at 24; the loop then requires at least one seat and some fuel capacity at
            // every level.
            bool ok = campfire.SeatsPerLevel.Length == building.MaxLevel
                && campfire.FuelCapacityPerLevel.Length == building.MaxLevel
                && building.Width == 1 && building.Height == 1 && campfire.MaxSeats <= 24;
            for (int level = 0; ok && level < building.MaxLevel; level++)
            {
                ok = campfire.SeatsPerLevel[level] >= 1 && campfire.FuelCapacityPerLevel[level] > 0;
            }
            if (!ok)
            {
                throw new InvalidOperationException(
                    $"Le feu de camp « {building.Id} » tient sur une case et doit avoir des places et du bois à chaque niveau.");
            }
        }
    }

    private void ResolveResearches()
    {
        // Retour au neutre d'abord : un jeu peut être validé plusieurs fois.
        foreach (var building in _buildings)
        {
            building.UnlockResearch = null;
        }
        foreach (var research in _researches)
        {
            research.UpgradedBuildings = Array.Empty<BuildingDef>();
        }
        _suggestedOrder.Clear();
        // An unknown id throws KeyNotFoundException and a repeated id throws. Example: researches
        // A, B, C with suggested [C] give the order C, A, B.
        foreach (var id in SuggestedResearchIds)
        {
            var def = Research(id);
            if (_suggestedOrder.Contains(def))
            {
                throw new InvalidOperationException($"La recherche « {id} » est deux fois dans l'ordre conseillé.");
            }
            _suggestedOrder.Add(def);
        }
        // Les autres, dans l'ordre des définitions.
        foreach (var research in _researches)
        {
            if (!_suggestedOrder.Contains(research))
            {
                _suggestedOrder.Add(research);
            }
        }
        foreach (var research in _researches)
        {
            research.Required = new ResearchDef[research.RequiredIds.Length];
            for (int i = 0; i < research.Required.Length; i++)
            {
                var required = Research(research.RequiredIds[i]);
                // A prerequisite at the same stage is allowed; only a higher stage is rejected.
                if (required.Stage > research.Stage)
                {
                    throw new InvalidOperationException(
                        $"La recherche « {research.Id} » demande « {required.Id} », d'une étape plus haute.");
                }
                research.Required[i] = required;
            }
            research.Unlocks = new BuildingDef[research.UnlockedBuildingIds.Length];
            for (int i = 0; i < research.Unlocks.Length; i++)
            {
                var building = Building(research.UnlockedBuildingIds[i]);
                // Works across repeated Validate calls because UnlockResearch was cleared at the
                // start of this method.
                if (building.UnlockResearch != null)
                {
                    throw new InvalidOperationException(
                        $"Le bâtiment « {building.Id} » est débloqué par deux recherches (dont « {research.Id} »).");
                }
                building.UnlockResearch = research;
                research.Unlocks[i] = building;
            }
            research.AgeKeyBuildings = new BuildingDef[research.AgeKeyBuildingIds.Length];
            for (int i = 0; i < research.AgeKeyBuildings.Length; i++)
            {
                research.AgeKeyBuildings[i] = Building(research.AgeKeyBuildingIds[i]);
            }
            foreach (var cost in research.Cost)
            {
                // The negated comparison also rejects NaN, since NaN > 0 is false.
                if (!(cost.Amount > 0))
                {
                    throw new InvalidOperationException($"La recherche « {research.Id} » a un coût en matériaux nul.");
                }
                Resource(cost.ResourceId);
            }
        }
        foreach (var building in _buildings)
        {
            // At most one research per level beyond the first. Null entries are allowed and leave
            // a null gap in UpgradeResearches.
            if (building.UpgradeResearchIds.Length > building.MaxLevel - 1)
            {
                throw new InvalidOperationException(
                    $"Le bâtiment « {building.Id} » a plus de recherches de niveau que de niveaux.");
            }
            building.UpgradeResearches = new ResearchDef[building.UpgradeResearchIds.Length];
            for (int i = 0; i < building.UpgradeResearches.Length; i++)
            {
                if (building.UpgradeResearchIds[i] == null)
                {
                    continue;
                }
                var research = Research(building.UpgradeResearchIds[i]!);
                building.UpgradeResearches[i] = research;
                // Grows the research's UpgradedBuildings array by one and appends this building;
                // the reset at the top keeps repeated validations from adding duplicates.
                var grown = new BuildingDef[research.UpgradedBuildings.Length + 1];
                Array.Copy(research.UpgradedBuildings, grown, research.UpgradedBuildings.Length);
                grown[^1] = building;
                research.UpgradedBuildings = grown;
            }
        }
        // Le chemin des âges : une seule recherche fait entrer dans chaque âge, ses prérequis en sont les clés.
        var reachedAges = new HashSet<int>();
        foreach (var research in _researches)
        {
            // Every flag is cleared and every age checked before the next loop starts marking.
            research.IsKey = false;
            research.KeyAge = 0;
            if (research.AdvancesAge && !reachedAges.Add(research.TargetAge))
            {
                throw new InvalidOperationException($"Deux recherches font entrer dans l'âge {research.TargetAge}.");
            }
        }
        foreach (var research in _researches)
        {
            if (research.AdvancesAge)
            {
                MarkKey(research, research.TargetAge);
            }
        }
    }

    /// <summary>Marque une recherche et ses prérequis comme clés d'un âge ; une recherche déjà marquée pour un âge plus bas ou égal le reste.</summary>
    private static void MarkKey(ResearchDef research, int age)
    {
        // The lowest age wins. If A is a prerequisite of both the age-2 and age-3 entries, marking
        // age 3 first and then age 2 leaves A at 2; in the other order, the age-3 visit returns
        // here. Recursion ends because prerequisites never form a cycle.
        if (research.IsKey && research.KeyAge <= age)
        {
            return;
        }
        research.IsKey = true;
        research.KeyAge = age;
        foreach (var required in research.Required)
        {
            MarkKey(required, age);
        }
    }

    /// <summary>L'ordre conseillé des recherches, complété par <see cref="Validate"/>.</summary>
    public IReadOnlyList<ResearchDef> SuggestedResearchOrder => _suggestedOrder;

    /// <summary>L'entrée dans l'âge qui suit le premier ; <c>null</c> s'il n'y en a pas.</summary>
    public ResearchDef? AgeResearch => AgeResearchFrom(1);

    /// <summary>L'entrée dans l'âge suivant celui de <paramref name="age"/>, ou <c>null</c> s'il n'y en a pas.</summary>
    public ResearchDef? AgeResearchFrom(int age)
    {
        // Scans in definition order. Example: age 1 looks for the research whose TargetAge is 2;
        // Validate guarantees there is at most one.
        for (int i = 0; i < _researches.Count; i++)
        {
            if (_researches[i].AdvancesAge && _researches[i].TargetAge == age + 1)
            {
                return _researches[i];
            }
        }
        return null;
    }

    /// <summary>Le niveau de chaque bâtiment : par défaut <see cref="LevelNumber.Start"/>, puis le palier le débloque.</summary>
    private void AssignUnlockLevels()
    {
        foreach (var building in _buildings)
        {
            // Buildings that no level lists keep the start level.
            building.UnlockLevel = LevelNumber.Start;
        }
        var seen = new HashSet<string>();
        // The start level goes first, then levels in their rising Add order.
        UnlockAt(StartLevel, seen);
        foreach (var level in _levels)
        {
            UnlockAt(level, seen);
        }
    }

    private void UnlockAt(VillageLevelDef level, HashSet<string> seen)
    {
        foreach (var id in level.UnlockedBuildingIds)
        {
            // The id is recorded before it is looked up, so a duplicate throws even if the id is
            // unknown; an unknown id alone throws from Building.
            if (!seen.Add(id))
            {
                throw new InvalidOperationException(
                    $"Le bâtiment « {id} » est débloqué par deux niveaux (dont {level.Target}).");
            }
            Building(id).UnlockLevel = level.Target;
        }
    }

    private bool[] AcceptedBy(BuildingDef building)
    {
        // One flag per resource, indexed by ResourceDef.Index.
        var accepted = new bool[_resources.Count];
        if (building.IsStarterCrate)
        {
            return accepted; // le paquet de départ ne remplit pas le village
        }
        // Ce que le bâtiment garde ou produit.
        foreach (var id in building.StoredResourceIds)
        {
            accepted[Resource(id).Index] = true;
        }
        foreach (var id in building.HarvestNodeIds)
        {
            accepted[Node(id).Resource.Index] = true;
        }
        if (building.Craft != null)
        {
            // Only the craft output is accepted here; input and fuel are not marked by this
            // method.
            accepted[building.Craft.Output.Index] = true;
        }
        if (building.Crop != null)
        {
            foreach (var crop in building.Crop.Crops)
            {
                accepted[crop.Index] = true;
            }
        }
        if (building.Farm != null)
        {
            // Reads the field's crop ids rather than its resolved Crops, so it works even when the
            // field building appears later in _buildings and has not been resolved yet.
            accepted[Resource(building.Farm.Field.Crop!.CropResourceId).Index] = true;
            foreach (var id in building.Farm.Field.Crop!.AlternateCropResourceIds)
            {
                accepted[Resource(id).Index] = true;
            }
            foreach (var product in building.Farm.Pen.Herd!.Products)
            {
                accepted[Resource(product.ResourceId).Index] = true;
            }
        }
        if (building.Herd != null)
        {
            foreach (var product in building.Herd.Products)
            {
                accepted[Resource(product.ResourceId).Index] = true;
            }
        }
        return accepted;
    }

    private JobCategory CategoryOf(BuildingDef building)
    {
        // The first matching rule wins: for example, a builder base that also has a herd is
        // Builders, not Food.
        if (building.JobSlots == 0)
        {
            return JobCategory.None;
        }
        if (building.IsBuilderBase)
        {
            return JobCategory.Builders;
        }
        if (building.Farm != null || building.Herd != null || building.IsMarket)
        {
            return JobCategory.Food;
        }
        if (building.IsHaulerBase)
        {
            return JobCategory.Hauling;
        }
        // Only reached for buildings matching none of the rules above; one food-yielding node is
        // enough to make it Food.
        foreach (var nodeId in building.HarvestNodeIds)
        {
            if (Node(nodeId).Resource.IsFood)
            {
                return JobCategory.Food;
            }
        }
        return JobCategory.Materials;
    }

    private static void AddUnique<T>(Dictionary<string, T> byId, string id, T def)
    {
        // Duplicates throw ArgumentException. Each kind has its own dictionary, so a resource and
        // a building may share an id.
        if (byId.ContainsKey(id))
        {
            throw new ArgumentException($"Identifiant déjà défini : '{id}'.");
        }
        byId.Add(id, def);
    }

    private static T Get<T>(Dictionary<string, T> byId, string id, string kind)
    {
        if (byId.TryGetValue(id, out var def))
        {
            return def;
        }
        // The kind label names which dictionary missed, for example a building in the message
        // text.
        throw new KeyNotFoundException($"Définition de {kind} inconnue : '{id}'.");
    }
}
