using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The village: grid, buildings, evtador, construction, production.
    /// </summary>
    public sealed partial class Village
    {
        public PlacementResult TryPlace(string buildingId, GridPos origin, Facing facing, out Building? building)
            => TryPlace(buildingId, origin, IsTurned(buildingId, facing), (int)facing, out building);

        public bool PreviewEntry(string buildingId, GridPos origin, Facing facing, out GridPos entry)
        {
            entry = origin;
            if (!Definitions.TryGetBuilding(buildingId, out var def)) return false;
            // Ground cover has no entry, so it reports the origin itself.
            if (def.IsGround) return true;
            Footprint(def, IsTurned(def, facing), out int width, out int height);
            // Tries the requested side first. Side -1 then lets any side serve, so a preview still
            // shows an entry when the facing side is blocked.
            return TryFindEntry(origin, width, height, (int)facing, out entry, def.StockColumns)
                || TryFindEntry(origin, width, height, -1, out entry, def.StockColumns);
        }

        private PlacementResult TryPlace(string buildingId, GridPos origin, bool rotated, int side,
            out Building? building)
        {
            building = null;
            // All the placement checks happen in CanPlace. Whether the building is free is read
            // before Build adds it, because afterwards the new building would count as already
            // standing.
            var result = CanPlace(buildingId, origin, rotated, out _);
            if (result != PlacementResult.Ok) return result;

            var def = Definitions.Building(buildingId);
            bool free = IsFreeToBuild(def);
            Footprint(def, rotated, out int width, out int height);
            building = Build(def, origin, true, width, height, null, side);
            building.IsFree = free;
            return PlacementResult.Ok;
        }

        /// <summary>Whether a building of this kind comes free: its first one, while none stands yet.</summary>
        public bool IsFreeToBuild(BuildingDef? def)
        {
            if (def == null || !def.FirstIsFree) return false;
            for (int i = 0; i < _buildings.Count; i++)
            {
                // Compares definition identity. One standing building of this kind, even one still
                // a site, uses up the free first build.
                if (ReferenceEquals(_buildings[i].Def, def)) return false;
            }
            return true;
        }

        // --- Paths ------------------------------------------------------------------------------------

        public PlacementResult TryPlacePath(GridPos p) => TryPlacePath(p, DrawnPathKind);

        public PlacementResult TryPlacePath(GridPos p, PathKind kind)
            => PlacePath(p, kind, apply: true, out _);

        public PlacementResult CanPlacePath(GridPos p, PathKind kind, out ResourceDef? missingResource)
            => PlacePath(p, kind, apply: false, out missingResource);

        /// <summary>
        /// What keeps a tile from taking a path (<paramref name="forPath"/>) or a building.
        /// <see cref="PlacementResult.Ok"/> when nothing does, or when a building or path is already there.
        /// </summary>
        public PlacementResult TileBlock(GridPos p, bool forPath)
        {
            if (!Map.InBounds(p)) return PlacementResult.OutOfBounds;
            // Occupied tiles report Ok on purpose. This check only says what blocks an empty tile.
            if (Map.GetBuildingId(p) != -1 || Map.HasPath(p)) return PlacementResult.Ok;

            if (IsOnFestivalGround(p, 1, 1)) return PlacementResult.TooCloseToTree;

            var terrain = Map.GetTerrain(p);
            if (!(forPath ? terrain.IsWalkable() : terrain.IsBuildable()))
                return PlacementResult.BlockedTerrain;

            var node = Map.GetNode(p);
            if (node is { IsRemoved: false })
            {
                // A path needs a node that can be cleared. A building is blocked only by a node
                // that blocks building and that the building itself does not clear.
                if (forPath ? !node.Def.CanBeCleared
                    : node.Def.BlocksBuilding && !ClearedByBuilding(node.Def))
                {
                    return PlacementResult.BlockedByNode;
                }
            }

            if (!IsInBuilderRange(p, 1, 1)) return PlacementResult.OutOfBuilderRange;
            return PlacementResult.Ok;
        }

        private PlacementResult PlacePath(GridPos p, PathKind kind, bool apply, out ResourceDef? missingResource)
        {
            missingResource = null;
            var def = PathDef(kind);
            if (def == null) return PlacementResult.UnknownBuilding;
            if (!IsUnlockedByLevel(def)) return PlacementResult.NotUnlocked;
            if (!Map.InBounds(p)) return PlacementResult.OutOfBounds;
            if (IsOnFestivalGround(p, 1, 1)) return PlacementResult.TooCloseToTree;

            var terrain = Map.GetTerrain(p);
            if (!terrain.IsWalkable()) return PlacementResult.BlockedTerrain;
            // Path kinds are ordered by grade, so a tile paved at this grade or a higher one needs
            // no work. The Ok here places nothing.
            if (Map.GetPathKind(p) >= kind) return PlacementResult.Ok; // already paved at least this far

            // A path site already on the tile: fine if it lays at least this grade.
            if (TryGetBuilding(Map.GetBuildingId(p), out var existing))
            {
                // A path site that lays a lower grade blocks a higher one. It does not upgrade in
                // place.
                return existing.Def.PathKind < kind ? PlacementResult.Occupied : PlacementResult.Ok;
            }

            var node = Map.GetNode(p);
            if (node is { IsRemoved: false } && !node.Def.CanBeCleared)
                return PlacementResult.BlockedByNode;
            if (!IsInBuilderRange(p, 1, 1)) return PlacementResult.OutOfBuilderRange;

            missingResource = MissingNearbyResource(def, p, 1, 1);
            if (missingResource != null) return PlacementResult.NoResourceNearby;

            // Stone paving is only taken on while the stores still cover a tile beyond what the
            // stone sites already waiting need.
            if (kind == PathKind.Stone && PavingBudget < PavesPerTile(def) - Epsilon)
            {
                missingResource = PavingStone(def);
                return PlacementResult.NotEnoughResources;
            }

            if (apply) Build(def, p, true, 1, 1, null, -1);
            return PlacementResult.Ok;
        }

        /// <summary>Paving stone in the stores not yet owed to stone path sites (never negative).</summary>
        public float PavingBudget
        {
            get
            {
                var def = PathDef(PathKind.Stone);
                var resource = PavingStone(def);
                if (resource == null) return 0f;

                // Starts from everything available for stone in the stores. Every stone site still
                // waiting is then charged for what it lacks, so that two sites cannot both count
                // on the same stone.
                float budget = AvailableInStorages(resource);
                for (int i = 0; i < _buildings.Count; i++)
                {
                    var building = _buildings[i];
                    if (!building.IsUnderConstruction || def == null
                        || !ReferenceEquals(building.Def, def) || building.IsDemolished)
                    {
                        continue;
                    }
                    int index = building.CostIndex(resource);
                    // Takes away only what is still missing. What was already delivered has left
                    // the stores and is no longer in the available amount.
                    if (index >= 0) budget -= building.Missing(index);
                }
                // Clamped at zero, because sites that are waiting can owe more than the stores
                // hold.
                return Math.Max(0f, budget);
            }
        }

        private ResourceDef? PavingStone(BuildingDef? def)
            => def == null || def.Cost.Length == 0 ? null : Definitions.Resource(def.Cost[0].ResourceId);

        private float PavesPerTile(BuildingDef? def)
            => def == null || def.Cost.Length == 0 ? 0f : CostAmount(def, 0);

        /// <summary>How many more tiles the stone can pave.</summary>
        public int PavableTiles
        {
            get
            {
                float per = PavesPerTile(PathDef(PathKind.Stone));
                // Adding the tolerance before flooring keeps something like 2.9999 from counting
                // as 2 tiles. When a tile costs nothing, the count has no limit. With a budget of
                // 10 and 2.5 per tile, the result is 4.
                return per <= 0f ? int.MaxValue : (int)Math.Floor(PavingBudget / per + Epsilon);
            }
        }

        public BuildingDef? PathDef(PathKind kind)
        {
            var defs = Definitions.Buildings;
            for (int i = 0; i < defs.Count; i++)
            {
                if (defs[i].PathKind == kind && kind != PathKind.None) return defs[i];
            }
            return null;
        }

        public bool TryRemovePath(GridPos p)
        {
            if (!Map.InBounds(p)) return false;
            // A path still under construction is removed through demolition so that the stone
            // delivered to it goes back to the stores.
            if (TryGetBuilding(Map.GetBuildingId(p), out var building) && building.Def.PathKind != PathKind.None)
                return TryDemolish(building) == DemolishResult.Ok;
            if (!Map.HasPath(p)) return false;
            Map.SetPath(p, PathKind.None);
            MapVersion++;
            return true;
        }

        private void FinishPath(Building site)
        {
            var p = site.Origin;
            // The site is taken down first so the tile is free for the path. This runs quietly, so
            // a finished path never reports itself as a demolition.
            Demolish(site, announce: false);
            var node = Map.GetNode(p);
            if (node is { IsRemoved: false } && !node.Def.IsMobile) RemoveNode(node);
            // Never lowers the path grade. A better path already on the tile stays.
            if (Map.GetPathKind(p) < site.Def.PathKind) Map.SetPath(p, site.Def.PathKind);
            MapVersion++;
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.PathBuilt, site.Id, site.Def.Id, 1, -1, null, -1));
        }

        /// <summary>
        /// How much longer than its base work a building takes to raise, from the stage of the
        /// research that unlocks it. Paths and buildings without such research take their base work.
        /// </summary>
        public float ConstructionWorkFactor(BuildingDef def)
        {
            // Only buildings unlocked by research take longer; paths and buildings with no unlock
            // research always use a factor of 1.
            if (def.PathKind != PathKind.None || def.UnlockResearch == null) return 1f;
            // Stage 1 adds nothing, and each stage after it adds one step of
            // ConstructionTimePerLevel. With a step of 0.25, stage 3 gives 1 + 0.25 × 2 = 1.5
            // times the base work.
            return 1f + Settings.ConstructionTimePerLevel * Math.Max(0, def.UnlockResearch.Stage - 1);
        }

        /// <summary>
        /// What the next capacity tier of a building costs, or <c>null</c> once there is no next one.
        /// </summary>
        public ResourceAmount[]? StorageUpgradeCost(Building? building)
        {
            if (building == null || !building.Def.IsUpgradable) return null;
            // While an upgrade is running, the cost shown is for the tier being built, not for the
            // tier after it.
            int level = building.IsUpgrading ? building.UpgradeTargetLevel : building.Level + 1;
            return level > building.Def.MaxLevel
                ? null : building.Def.UpgradeCost(level, Settings.UpgradeMinCostPerCapacity);
        }

        public StorageUpgradeResult CanUpgradeStorage(Building? building)
            => CheckUpgrade(building, out _, out _, out _);

        /// <summary>
        /// Whether one slot of a typed storage can be set to <paramref name="resource"/>: the building
        /// must accept it and no other slot may hold it already.
        /// </summary>
        public StorageTypeResult CanSetStorageType(Building? building, int slot, ResourceDef? resource)
        {
            if (building == null || !_buildingsById.TryGetValue(building.Id, out var live)
                || !ReferenceEquals(live, building))
            {
                return StorageTypeResult.NotInVillage;
            }
            var storage = building.AnyStorage;
            if (storage == null || !storage.IsTyped) return StorageTypeResult.NotTypedStorage;
            if (slot < 0 || slot >= storage.TypeSlotCount) return StorageTypeResult.NoSuchSlot;

            var current = storage.TypeAt(slot);
            // Choosing the current type again is always allowed, even when the building would no
            // longer accept it, so that a running drain can be stopped.
            if (ReferenceEquals(resource, current)) return StorageTypeResult.Ok;
            if (resource != null && !building.Def.Accepts(resource)) return StorageTypeResult.NotStorable;
            // Already kept behind one of the other slots.
            if (resource != null && storage.HoldsType(resource, slot))
                return StorageTypeResult.AlreadyStored;
            return StorageTypeResult.Ok;
        }

        /// <summary>
        /// Sets what one slot of a building's typed storage holds. A slot that still holds or expects
        /// its old resource drains first; choosing the current type again stops a drain.
        /// </summary>
        public StorageTypeResult TrySetStorageType(Building? building, int slot, ResourceDef? resource)
        {
            var result = CanSetStorageType(building, slot, resource);
            if (result != StorageTypeResult.Ok) return result;

            var storage = building!.AnyStorage!;
            var current = storage.TypeAt(slot);
            if (ReferenceEquals(resource, current))
            {
                storage.StopDrain(slot);
            }
            else if (current != null && (storage.Get(current) > Epsilon || storage.Reserved(current) > Epsilon))
            {
                // Nothing is changed at once. The old resource keeps its slot until the stock and
                // reservations are gone, and SettleStorageDrains then switches it.
                storage.StartDrain(slot, resource);
            }
            else
            {
                storage.StopDrain(slot);
                storage.SetType(slot, resource);
            }
            return result;
        }

        /// <summary>Settles every draining slot, in placed storages and in pending ones.</summary>
        internal void SettleStorageDrains()
        {
            for (int i = 0; i < _storages.Count; i++)
            {
                var storage = _storages[i];
                if (storage.DrainingCount == 0) continue;
                for (int slot = 0; slot < storage.TypeSlotCount; slot++) storage.SettleDrain(slot);
            }
            for (int i = 0; i < _buildings.Count; i++)
            {
                var storage = _buildings[i].PendingStorage;
                // Pending storages belong to buildings and are not in _storages, so they are
                // walked on their own.
                if (storage == null || storage.DrainingCount == 0) continue;
                for (int slot = 0; slot < storage.TypeSlotCount; slot++) storage.SettleDrain(slot);
            }
        }

        public StorageUpgradeResult TryUpgradeStorage(Building? building)
        {
            var result = CheckUpgrade(building, out var cell, out int growWidth, out int growHeight);
            if (result != StorageUpgradeResult.Ok) return result;

            // A growth width above zero means CheckUpgrade found a whole new rectangle for a typed
            // store. Otherwise a store that grows one cell per level gains a single cell.
            if (growWidth > 0)
            {
                GrowFootprintTo(building!, cell, growWidth, growHeight);
            }
            else if (building!.Def.GrowsWhenUpgraded && !building.Def.IsTypedStorage
                && building.Width * building.Height < building.Level + 1)
            {
                GrowFootprint(building, cell);
            }
            building!.BeginUpgrade(Settings.ConstructionDeliveryShare, Settings.UpgradeMinCostPerCapacity);
            return StorageUpgradeResult.Ok;
        }

        /// <summary>
        /// Every reason the upgrade could not start, and — for one that needs room — where it fits.
        /// </summary>
        private StorageUpgradeResult CheckUpgrade(Building? building,
            out GridPos cell, out int growWidth, out int growHeight)
        {
            cell = default;
            growWidth = growHeight = 0;

            if (building == null
                || !_buildingsById.TryGetValue(building.Id, out var live)
                || !ReferenceEquals(live, building)) return StorageUpgradeResult.NotInVillage;
            if (!building.Def.IsUpgradable) return StorageUpgradeResult.NotUpgradable;
            if (building.IsUnderConstruction) return StorageUpgradeResult.UnderConstruction;
            if (building.IsUpgrading) return StorageUpgradeResult.AlreadyUpgrading;
            if (building.Level >= building.Def.MaxLevel) return StorageUpgradeResult.MaxLevel;

            var research = building.Def.UpgradeResearch(building.Level + 1);
            if (research != null && !Settings.UnlockAllBuildings && !Researched[research.Index])
            {
                return StorageUpgradeResult.NeedsResearch;
            }
            if (!IsInBuilderRange(building.Origin, building.Width, building.Height))
            {
                return StorageUpgradeResult.OutOfBuilderRange;
            }

            // What the next tier needs must be in the stores up front, so a building never takes
            // the materials and then finds it cannot finish.
            var cost = building.Def.Cost;
            int targetLevel = building.Level + 1;

            for (int i = 0; i < cost.Length; i++)
            {
                var resource = Definitions.Resource(cost[i].ResourceId);
                float needed = building.Def.UpgradeAmount(i, targetLevel, Settings.UpgradeMinCostPerCapacity);
                float available = 0f;
                // Stops adding once the need is covered. Only the yes-or-no answer matters, so the
                // exact total is not needed.
                for (int s = 0; s < _storages.Count && available < needed; s++)
                    available += _storages[s].Available(resource);
                if (available < needed - Epsilon) return StorageUpgradeResult.NotEnoughResources;
            }

            if (building.Def.IsTypedStorage)
            {
                var tier = building.Def.TierAt(targetLevel);
                // A typed store grows by the cells of its tier rather than by levels.
                if (building.Width * building.Height >= tier.Cells) return StorageUpgradeResult.Ok;
                if (!TryFindGrowthRect(building, tier, out cell, out growWidth, out growHeight))
                    return StorageUpgradeResult.NoRoom;
                return StorageUpgradeResult.Ok;
            }

            if (!building.Def.GrowsWhenUpgraded) return StorageUpgradeResult.Ok;
            if (building.Width * building.Height >= targetLevel) return StorageUpgradeResult.Ok;
            if (!TryFindGrowthCell(building, out cell)) return StorageUpgradeResult.NoRoom;
            return StorageUpgradeResult.Ok;
        }

        /// <summary>
        /// A free cell beside a one-cell-wide side of the footprint that keeps the village connected.
        /// </summary>
        private bool TryFindGrowthCell(Building building, out GridPos cell)
        {
            var origin = building.Origin;
            // Past the right, bottom, left and top edge, in that order.
            for (int side = 0; side < 4; side++)
            {
                cell = side switch
                {
                    0 => new GridPos(origin.X + building.Width, origin.Y),
                    1 => new GridPos(origin.X, origin.Y + building.Height),
                    2 => new GridPos(origin.X - 1, origin.Y),
                    _ => new GridPos(origin.X, origin.Y - 1),
                };
                // Growth past the right or left needs a footprint one cell tall, and growth past
                // the top or bottom needs one a cell wide, so that adding one cell keeps the
                // footprint a rectangle.
                if (side is 0 or 2 ? building.Height != 1 : building.Width != 1) continue;
                if (CheckCell(cell) != PlacementResult.Ok) continue;
                if (!KeepsVillageConnected(cell, 1, 1, building.EntryTile)) continue;
                return true;
            }
            cell = default;
            return false;
        }

        /// <summary>
        /// A footprint of the tier's size, either way round, that still covers the current one, whose
        /// new cells are free and that keeps the village connected. The tier's own shape is tried first.
        /// </summary>
        private bool TryFindGrowthRect(Building building, StorageTier tier,
            out GridPos origin, out int width, out int height)
        {
            var current = building.Origin;
            for (int shape = 0; shape < 2; shape++)
            {
                width = shape == 0 ? tier.Width : tier.Height;
                height = shape == 0 ? tier.Height : tier.Width;
                // The new rectangle must be able to contain the old footprint in this orientation.
                if (width < building.Width || height < building.Height) continue;
                if (shape == 1 && tier.Width == tier.Height) continue; // the same shape both ways
                // Slides the new rectangle over every offset that still covers the current
                // footprint. A 3×2 tier over a 2×2 building tries dx 0 and 1.
                for (int dy = 0; dy <= height - building.Height; dy++)
                {
                    for (int dx = 0; dx <= width - building.Width; dx++)
                    {
                        origin = new GridPos(current.X - dx, current.Y - dy);
                        if (!GrowthCellsFree(building, origin, width, height)) continue;
                        if (!KeepsVillageConnectedGrown(building, origin, width, height)) continue;
                        return true;
                    }
                }
            }
            origin = default;
            width = height = 0;
            return false;
        }

        /// <summary>
        /// Whether every cell of the new footprint that the building does not already cover is free.
        /// </summary>
        private bool GrowthCellsFree(Building building, GridPos origin, int width, int height)
        {
            for (int dy = 0; dy < height; dy++)
            {
                for (int dx = 0; dx < width; dx++)
                {
                    var cell = origin.Offset(dx, dy);
                    if (Covers(building.Origin, building.Width, building.Height, cell)) continue;
                    if (CheckCell(cell) != PlacementResult.Ok) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether the grown footprint keeps the village connected; the building's current footprint
        /// is set again afterwards.
        /// </summary>
        private bool KeepsVillageConnectedGrown(Building building, GridPos origin, int width, int height)
        {
            // This checks connectivity against a footprint that changes the map. The footprint is
            // restored afterwards whatever the answer, so a rejected try leaves no trace.
            bool keeps = KeepsVillageConnected(origin, width, height, building.EntryTile);
            SetFootprint(building.Origin, building.Width, building.Height, building.Id);
            return keeps;
        }

        /// <summary>
        /// Grows the footprint by one column or row toward the cell it was found room for.
        /// </summary>
        private void GrowFootprint(Building building, GridPos cell)
        {
            var origin = building.Origin;
            int width = building.Width;
            int height = building.Height;
            // A cell outside the current columns means the growth is sideways, so the width grows.
            // Otherwise the height grows. The new origin takes the smaller of the two corners,
            // which covers growth to the left or top.
            if (cell.X < origin.X || cell.X >= origin.X + width) width++;
            else height++;
            GrowFootprintTo(building, new GridPos(Math.Min(origin.X, cell.X), Math.Min(origin.Y, cell.Y)), width, height);
        }

        private void GrowFootprintTo(Building building, GridPos origin, int width, int height)
        {
            SetFootprint(origin, width, height, building.Id);
            building.Origin = origin;
            building.Width = width;
            building.Height = height;
            MapVersion++;

            // A mimo standing on a cell that is now indoors is moved out to the entry tile.
            for (int m = 0; m < _evtador.Count; m++)
            {
                var mimo = _evtador[m];
                // NextTile is checked too, because a mimo halfway through a step would otherwise
                // walk into the walls. Its path is cleared so it plans again from the entry.
                if (Covers(origin, width, height, mimo.Tile) || Covers(origin, width, height, mimo.NextTile))
                {
                    mimo.Tile = mimo.NextTile = building.EntryTile;
                    mimo.StepProgress = 0f;
                    mimo.Path.Clear();
                    mimo.PathIndex = 0;
                }
            }
        }

        // --- Demolition ------------------------------------------------------------------------------

        /// <summary>Demolishes a building, handing its goods back to the warehouses.</summary>
        public DemolishResult TryDemolish(Building? building)
        {
            if (building == null
                || !_buildingsById.TryGetValue(building.Id, out var live)
                || !ReferenceEquals(live, building)) return DemolishResult.NotInVillage;
            // The village centre and starter crates are never removed this way. Empty starter
            // crates go only through RemoveEmptyStarterCrates.
            if (ReferenceEquals(building, Center)) return DemolishResult.VillageCenter;
            if (building.Def.IsStarterCrate) return DemolishResult.StarterCrate;

            var storage = building.Storage;

            // Everything the building gives back, summed by resource: what sits in its store,
            // what was delivered to its site, what its processor holds, and what its workers carry.
            var goods = new float[Definitions.Resources.Count];
            if (storage != null)
            {
                for (int i = 0; i < goods.Length; i++) goods[i] += storage.Get(Definitions.Resources[i]);
            }
            // Only sites give back what was delivered. A finished building has already spent it.
            for (int c = 0; building.IsConstructionSite && c < building.Def.Cost.Length; c++)
            {
                goods[Definitions.Resource(building.Def.Cost[c].ResourceId).Index]
                    += building.Delivered(c);
            }
            if (building.HasInputStock) goods[building.Def.Craft!.Input.Index] += building.InputStock;
            if (building.HasFuelStock) goods[building.Def.Craft!.Fuel.Index] += building.FuelStock;
            var workers = building.Workers;
            for (int i = 0; i < workers.Count; i++)
            {
                if (workers[i].CarriedResource != null)
                    goods[workers[i].CarriedResource!.Index] += workers[i].CarriedAmount;
            }

            // Refused unless the other storages can take all of it back.
            if (!HasRoomFor(goods, except: storage))
                return DemolishResult.NotEnoughStorage;

            Demolish(building);
            return DemolishResult.Ok;
        }

        /// <summary>
        /// Whether the village's other storages can take back <paramref name="goods"/> in full. A typed
        /// store takes no more of a resource than it has room for that resource.
        /// </summary>
        private bool HasRoomFor(float[] goods, Storage? except)
        {
            var free = new float[_storages.Count];
            for (int i = 0; i < free.Length; i++)
                free[i] = ReferenceEquals(_storages[i], except) ? 0f : _storages[i].Free;

            for (int i = 0; i < goods.Length; i++)
            {
                float remaining = goods[i];
                var resource = Definitions.Resources[i];
                for (int s = 0; s < free.Length && remaining > Epsilon; s++)
                {
                    if (!_storages[s].TakesBack(resource)) continue;
                    float taken = Math.Min(remaining,
                        _storages[s].IsTyped ? Math.Min(free[s], _storages[s].FreeFor(resource)) : free[s]);
                    free[s] -= taken;
                    remaining -= taken;
                }
                if (remaining > Epsilon) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes starter crates that hold nothing and have nothing reserved.
        /// </summary>
        internal void RemoveEmptyStarterCrates()
        {
            // Walks backwards because Demolish removes entries from _buildings.
            for (int i = _buildings.Count - 1; i >= 0; i--)
            {
                var building = _buildings[i];
                var storage = building.Storage;
                if (building.Def.IsStarterCrate && storage != null
                    && storage.Total <= Epsilon && storage.ReservedTotal <= Epsilon)
                {
                    Demolish(building);
                }
            }
        }

        /// <summary>
        /// Takes a legacy building out of the village: its goods hand back like a demolition, but no
        /// event is reported.
        /// </summary>
        internal void RemoveLegacyBuilding(Building building) => Demolish(building, announce: false);

        /// <summary>Farm plots removed while loading an older village.</summary>
        public int LegacyFarmPlotsRemoved { get; internal set; }

        private void Demolish(Building building, bool announce = true)
        {
            var storage = building.Storage;
            // Its storage is taken off the list first so that none of its own goods get stored
            // back into it.
            if (storage != null) _storages.Remove(storage);

            var entry = building.EntryTile;

            // Whoever depended on this building loses it.
            for (int i = 0; i < _evtador.Count; i++)
            {
                var mimo = _evtador[i];
                if (ReferenceEquals(mimo.Workplace, building))
                {
                    ReleaseNode(mimo);
                    ReleaseBuilderTask(mimo);
                    if (mimo.CarriedResource != null)
                        StoreNearest(mimo.CarriedResource, mimo.CarriedAmount, entry);
                    mimo.CarriedResource = null;
                    mimo.CarriedAmount = 0f;
                    StopWork(mimo);
                    // A worker on loan goes back to the building it was lent from.
                    mimo.Workplace = null;
                    var lent = mimo.LentFrom;
                    if (lent != null)
                    {
                        ForgetLoan(mimo);
                        lent.AddWorker(mimo);
                        mimo.Workplace = lent;
                    }
                }
                // Checked after the workplace release above, where a loan back to this building
                // was already ended. A mimo that was only lent away from here drops the loan and
                // keeps its current job.
                if (ReferenceEquals(mimo.LentFrom, building))
                {
                    // The building it was lent from is gone: the loan ends.
                    ForgetLoan(mimo);
                }
                else if (ReferenceEquals(mimo.DepositPlace, building)
                         || ReferenceEquals(mimo.PickupPlace, building)
                         || ReferenceEquals(mimo.ConstructionSite, building))
                {
                    // Carrying for this building, or putting it up: the job ends.
                    ReleaseBuilderTask(mimo);
                    StopWork(mimo);
                }
                if (ReferenceEquals(mimo.Home, building)) mimo.Home = null;
                if (ReferenceEquals(mimo.MealPlace, building)) mimo.MealPlace = null;
            }

            if (storage != null)
            {
                // Its store goes to the nearest storages with room.
                foreach (var r in Definitions.Resources)
                {
                    float amount = storage.Get(r);
                    StoreNearest(r, amount, entry);
                }
            }

            // A construction site returns what was delivered to it.
            for (int i = 0; building.IsConstructionSite && i < building.Def.Cost.Length; i++)
                StoreNearest(Definitions.Resource(building.Def.Cost[i].ResourceId),
                    building.Delivered(i), entry);

            // So does what a processor has received but not yet spent.
            if (building.HasInputStock && building.InputStock > 0f)
                StoreNearest(building.Def.Craft!.Input, building.InputStock, entry);
            if (building.HasFuelStock && building.FuelStock > 0f)
                StoreNearest(building.Def.Craft!.Fuel, building.FuelStock, entry);

            var def = building.Def;
            for (int dy = 0; dy < building.Height; dy++)
            {
                for (int dx = 0; dx < building.Width; dx++)
                    Map.SetBuildingId(building.Origin.Offset(dx, dy), -1, false);
            }
            MapVersion++;

            _buildings.Remove(building);
            _buildingsById.Remove(building.Id);
            building.MarkDemolished();
            building.Farm = null;
            // A farm takes its fields and pens down with it. The list is copied because those
            // demolitions change the farm's lists. A plot already gone is skipped so that nothing
            // is demolished twice.
            if (def.Farm != null && building.PlotCount > 0)
            {
                var fieldsAndPens = new List<Building>(building.FieldList);
                fieldsAndPens.AddRange(building.PenList);
                for (int i = 0; i < fieldsAndPens.Count; i++)
                    if (!fieldsAndPens[i].IsDemolished) Demolish(fieldsAndPens[i], announce);
            }
            // Farm links and water coverage depend on which farms, plots and water sources exist,
            // so they are rebuilt.
            if (def.Farm != null || def.IsFarmPlot || def.WaterRange > 0) RelinkFarms();
            if (def.IsBuilderBase) ReopenCenterJobsIfNoBuilderHut();
            AssignmentsDirty = true;
            if (announce)
                Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.BuildingDemolished, building.Id, def.Id, 1, -1, null, -1));
        }

        /// <summary>Hands goods back to the village.</summary>
        internal void StoreReturned(ResourceDef resource, float amount, GridPos from)
            => StoreNearest(resource, amount, from);

        /// <summary>Room for a resource in the stores that take it, the ones <see cref="AddToStorages"/> fills.</summary>
        internal float FreeInStorages(ResourceDef resource)
        {
            float free = 0f;
            for (int i = 0; i < _storages.Count; i++)
            {
                if (_storages[i].TakesBack(resource)) free += _storages[i].FreeFor(resource);
            }
            return free;
        }

        /// <summary>Puts goods in the stores nearest the centre; what finds no room is lost.</summary>
        internal void AddToStorages(ResourceDef resource, float amount)
            => StoreNearest(resource, amount, Center.EntryTile);

        private void StoreNearest(ResourceDef resource, float amount, GridPos from)
        {
            while (amount > Epsilon)
            {
                Storage? best = null;
                int bestDistance = int.MaxValue;
                for (int i = 0; i < _storages.Count; i++)
                {
                    var storage = _storages[i];
                    // Stores that are full for this resource, or that do not take it back, are
                    // passed over. Nearness counts as the Chebyshev distance from the store's
                    // entry.
                    if (storage.FreeFor(resource) <= Epsilon || !storage.TakesBack(resource)) continue;
                    int distance = storage.Building.EntryTile.ChebyshevDistance(from);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = storage;
                    }
                }
                if (best == null) return; // no room — already checked above, defensive only
                // Add returns what it actually took, so a store that is nearly full leaves the
                // rest for the next loop to place. When no store has room, whatever is left is
                // dropped.
                amount -= best.Add(resource, amount);
            }
        }

        /// <summary>Ends the mimo's current delivery and work step.</summary>
        private static void StopWork(Mimo mimo)
        {
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
            mimo.StepTicks = 0;
        }

        // --- Harvest availability and placement searches ---------------------------------------------

        /// <summary>Whether a crop could be sown right now.</summary>
        public bool CanSowNow(CropSpec spec) => ProcessSystem.CanSowNow(this, spec);

        /// <summary>The nearest origin where the building fits, searching outward from <paramref name="near"/>.</summary>
        public bool TryFindPlacement(string buildingId, GridPos near, int maxRadius, out GridPos origin)
            => TryFindPlacement(buildingId, near, maxRadius, buildRules: true, out origin);

        private bool TryFindPlacement(string buildingId, GridPos near, int maxRadius, bool buildRules,
            out GridPos origin)
        {
            var def = Definitions.Building(buildingId);
            // Searches in rings of growing Chebyshev radius, so the first fit found is one of the
            // nearest. Ring 0 is near itself.
            for (int ring = 0; ring <= maxRadius; ring++)
            {
                for (int dy = -ring; dy <= ring; dy++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        // Skips the inner cells, which earlier rings have already tried.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        var candidate = near.Offset(dx, dy);
                        // Without the build rules the footprint must still fit off the festival
                        // ground, a starter crate off the festival ring, and no ground cover is placed.
                        bool free = buildRules
                            ? CheckBuildRules(def, candidate, out _) == PlacementResult.Ok
                            : CheckFootprint(def, candidate) == PlacementResult.Ok
                              && !IsOnFestivalGround(candidate, def.Width, def.Height)
                              && (!def.IsStarterCrate || !OnFestivalRing(candidate, def.Width, def.Height))
                              && !def.IsGround;
                        if (free)
                        {
                            origin = candidate;
                            return true;
                        }
                    }
                }
            }
            origin = default;
            return false;
        }

        // --- Queries ---------------------------------------------------------------------------------

        public ResourceProduction ProductionOf(ResourceDef resource, int averageDays = 7)
        {
            var result = new ResourceProduction
            {
                Resource = resource,
                PerDay = Production.AveragePerDay(resource, averageDays, out int daysAveraged),
                UsedPerDay = Production.AverageUsedPerDay(resource, averageDays, out _),
                DaysAveraged = daysAveraged,
                InStock = Stockpile.Get(resource)
            };
            // Goods being carried are counted apart from the stock.
            for (int i = 0; i < _evtador.Count; i++)
            {
                if (ReferenceEquals(_evtador[i].CarriedResource, resource))
                    result.Carried += _evtador[i].CarriedAmount;
            }
            for (int i = 0; i < _buildings.Count; i++)
            {
                var building = _buildings[i];
                if (building.IsUnderConstruction || !Produces(building, resource)) continue;
                result.Buildings++;
                // A building without a specialty that makes more than this resource counts only
                // the workers currently harvesting it.
                bool onlyCurrentHarvesters = building.Specialty == null && !ProducesOnly(building.Def, resource);
                var workers = building.Workers;
                for (int m = 0; m < workers.Count; m++)
                {
                    if (!onlyCurrentHarvesters || CurrentHarvest(workers[m]) == resource) result.Workers++;
                }
            }
            return result;
        }

        /// <summary>
        /// Whether the building can produce this resource at all — by processing, growing,
        /// raising or gathering.
        /// </summary>
        public bool Produces(BuildingDef def, ResourceDef resource)
            => (def.Craft != null && def.Craft.Output == resource)
                || (def.Crop != null && def.Crop.Grows(resource))
                || (def.Herd != null && def.Herd.Gives(resource))
                || (def.Farm is { } farm && (farm.Field.Crop.Grows(resource) || farm.Pen.Herd.Gives(resource)))
                || Array.Exists(def.HarvestNodeIds, node => Definitions.Node(node).Resource == resource);

        public bool HasWork(Building building) => ProcessSystem.HasWork(this, building);
    }
}
