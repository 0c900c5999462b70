using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    public sealed class Building
    {
        public Building(int id, BuildingDef def, GridPos origin)
        {
            Id = id;
            Def = def;
            Origin = origin;
            Width = def.Width;
            Height = def.Height;
            // Sized for the top level so the lists need not grow on an upgrade.
            _residents = new List<Mimo>(def.HousingAt(def.MaxLevel));
            _workers = new List<Mimo>(def.JobSlotsAt(def.MaxLevel));
            _delivered = new float[def.Cost.Length];
            _incoming = new float[def.Cost.Length];
            Animals = def.Herd?.Animals ?? 0;
            if (def.Farm != null)
            {
                _fields = new List<Building>(def.Farm.MaxPlots);
                _pens = new List<Building>(def.Farm.MaxPlots);
            }
        }

        // A construction site: starts with nothing delivered and no work done.
        internal Building(int id, BuildingDef def, GridPos origin, float deliveryShare, bool modern = false)
            : this(id, def, origin)
        {
            IsUnderConstruction = true;
            // Animals arrive only when construction finishes.
            Animals = 0;
            _deliveryShare = deliveryShare;
            IsModern = modern;
        }

        private bool _isModern;

        // Switching the model while the building is still being raised recomputes what the site needs in
        // total; an upgrade site keeps its own totals.
        public bool IsModern
        {
            get => _isModern;
            internal set
            {
                _isModern = value;
                // An upgrade's totals come from the upgrade amounts and do not depend on the
                // model, so they are left alone.
                if (IsUnderConstruction && UpgradeTargetLevel == 0)
                {
                    _requiredTotal = 0f;
                    for (int i = 0; i < _delivered.Length; i++)
                        _requiredTotal += Required(i);
                }
            }
        }

        private readonly List<Mimo> _residents;
        private readonly List<Mimo> _workers;
        private readonly List<GridPos> _zoneTiles = new List<GridPos>();
        // Per-tile lookup for the zone; null until a zone is created.
        private bool[] _inZone;
        private WorldMap _map;

        public int Id { get; }
        public BuildingDef Def { get; }
        public int Level { get; internal set; } = 1;

        public int AgeLook { get; internal set; } = 1;

        // Scales the construction minutes of a fresh site.
        internal float WorkFactor { get; set; } = 1f;

        // Workers of this building currently working somewhere else; they still hold their job slots.
        private readonly List<Mimo> _lentOut = new List<Mimo>();

        // How many closed days of production are kept.
        public const int ProductionDaysKept = 3;
        // Per day kept: what it made that day and with how many people on it.
        private readonly float[] _producedDays = new float[ProductionDaysKept];
        private readonly int[] _workersDays = new int[ProductionDaysKept];
        public float ProducedToday { get; internal set; }
        // How many days have been closed so far, up to ProductionDaysKept.
        public int MeasuredDays { get; internal set; }

        public int HeatedDay { get; internal set; } = -1;

        public float RenovationLeft { get; internal set; }
        public bool IsRenovating => RenovationLeft > 0f;

        public int UpgradeTargetLevel { get; private set; }
        public bool IsUpgrading => UpgradeTargetLevel > 0;
        public bool IsConstructionSite => IsUnderConstruction || UpgradeTargetLevel > 0;

        // Share of the progress bar that the delivered material makes up; the rest is the work.
        private float _deliveryShare;
        // Total material the current site needs.
        private float _requiredTotal;
        // Kept with an upgrade so its amounts can be derived again.
        private float _upgradeMinCostPerCapacity;

        public bool IsDemolished { get; private set; }

        public GridPos Origin { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public GridPos Center => new GridPos(Origin.X + Width / 2, Origin.Y + Height / 2);
        public GridPos EntryTile { get; internal set; }

        public bool IsUnderConstruction { get; private set; }

        // Amounts are derived from the definition on demand rather than stored per instance. An upgrade site
        // needs the upgrade amounts, a free building nothing.
        public float RequiredAmount(string resourceId)
        {
            int costIndex = CostIndex(resourceId);
            return costIndex < 0 ? 0f : Required(costIndex);
        }

        private float Required(int costIndex)
        {
            if (UpgradeTargetLevel > 0)
                return Def.UpgradeAmount(costIndex, UpgradeTargetLevel, _upgradeMinCostPerCapacity);

            return IsFree ? 0f : Def.CostAmount(costIndex, IsModern);
        }

        internal float RequiredWork =>
            UpgradeTargetLevel > 0 ? Def.UpgradeMinutes(UpgradeTargetLevel) : Def.ConstructionMinutes * WorkFactor;

        public float DeliveredAmount(string resourceId)
        {
            int costIndex = CostIndex(resourceId);
            if (costIndex < 0)
                return 0f;
            // A finished building reports its full cost as delivered, since the per-site amounts
            // are cleared once it is built.
            return IsConstructionSite ? _delivered[costIndex] : Def.CostAmount(costIndex, IsModern);
        }

        public float ConstructionWork { get; private set; }

        public bool IsFullyDelivered
        {
            get
            {
                for (int i = 0; i < _delivered.Length; i++)
                    if (_delivered[i] < Required(i) - 1e-4f)
                        return false;
                return true;
            }
        }

        // Whether this site needs any material at all.
        internal bool NeedsMaterials
        {
            get
            {
                for (int i = 0; i < _delivered.Length; i++)
                    if (Required(i) > 0f)
                        return true;
                return false;
            }
        }

        public bool IsWaitingForMaterials { get; internal set; }

        public float ConstructionProgress
        {
            get
            {
                if (!IsConstructionSite)
                    return 1f;

                float delivered = 0f;
                for (int i = 0; i < _delivered.Length; i++)
                    delivered += _delivered[i];

                float work = RequiredWork > 0f ? Math.Min(1f, ConstructionWork / RequiredWork) : 1f;
                // A site needing no material counts work alone, which also keeps the division
                // below from being by zero.
                if (_requiredTotal <= 0f)
                    return work;

                // Progress is a weighted mix: with a delivery share of 0.4, half the material and
                // a quarter of the work give 0.4 * 0.5 + 0.6 * 0.25 = 0.35.
                float material = delivered / _requiredTotal;
                return _deliveryShare * material + (1f - _deliveryShare) * work;
            }
        }

        // The people's labour alone: how much of the work is done.
        public float WorkProgress
        {
            get
            {
                if (!IsConstructionSite)
                    return 1f;
                return RequiredWork > 0f ? Math.Min(1f, ConstructionWork / RequiredWork) : 1f;
            }
        }

        /// <summary>
        /// Counts material on its way as covered, so carriers are not sent twice for the same
        /// amount.
        /// </summary>
        internal float Missing(int costIndex) =>
            Math.Max(0f, Required(costIndex) - _delivered[costIndex] - _incoming[costIndex]);

        internal float Delivered(int costIndex) => _delivered[costIndex];

        internal int CostIndex(string resourceId)
        {
            var cost = Def.Cost;
            for (int i = 0; i < cost.Length; i++)
                if (cost[i].ResourceId == resourceId)
                    return i;
            return -1;
        }

        internal int CostIndex(ResourceDef resource) => CostIndex(resource.Id);

        // Per cost entry: material delivered to this site, and material on its way to it.
        private readonly float[] _delivered;
        private readonly float[] _incoming;

        internal void AddIncoming(int costIndex, float amount) => _incoming[costIndex] += amount;

        internal void RemoveIncoming(int costIndex, float amount) =>
            _incoming[costIndex] = Math.Max(0f, _incoming[costIndex] - amount);

        internal float Deliver(int costIndex, float amount, float announced)
        {
            // The announced amount is cleared even when less than it arrives, so incoming never
            // stays counted for a finished trip.
            RemoveIncoming(costIndex, announced);
            // Only what is still short is accepted; the rest stays with the carrier, and the
            // caller gets the accepted amount back.
            float accepted = Math.Min(amount, Math.Max(0f, Required(costIndex) - _delivered[costIndex]));
            _delivered[costIndex] += accepted;
            return accepted;
        }

        internal float Incoming(int costIndex) => _incoming[costIndex];

        internal float DeliveryShare => _deliveryShare;

        internal void RestoreConstruction(float work, float[] delivered, float[] incoming, bool waitingForMaterials)
        {
            ConstructionWork = work;
            Array.Copy(delivered, _delivered, _delivered.Length);
            Array.Copy(incoming, _incoming, _incoming.Length);
            IsWaitingForMaterials = waitingForMaterials;
        }

        // Clears everything a demolished building held.
        internal void MarkDemolished()
        {
            IsDemolished = true;
            _residents.Clear();
            _workers.Clear();
            _lentOut.Clear();
            _zoneTiles.Clear();
            _inZone = null;
            // Delivered and incoming material is dropped, not returned anywhere.
            Array.Clear(_delivered, 0, _delivered.Length);
            Array.Clear(_incoming, 0, _incoming.Length);
            UpgradeTargetLevel = 0;
            Storage = null;
            PendingStorage = null;
            OutputReady = 0f;
            CropStock = 0f;
            Fuel = 0f;
            FuelIncoming = 0f;
            InputStock = 0f;
            InputIncoming = 0f;
            IsLit = false;
            Guests = 0;
            TakenSeats = 0;
        }

        internal void AddConstructionWork(float minutes) => ConstructionWork += minutes;

        /// <summary>
        /// Same tolerance as for deliveries, so accumulated minutes that round just short still
        /// finish the work.
        /// </summary>
        internal bool IsConstructionWorkDone => ConstructionWork >= RequiredWork - 1e-4f;

        // Turns this into a site raising it from `Level` to `Level + 1`.
        internal void BeginUpgrade(float deliveryShare, float minCostPerCapacity)
        {
            _upgradeMinCostPerCapacity = minCostPerCapacity;
            ResetSite(Level + 1, deliveryShare);
        }

        // A site rebuilt from save: its target level is already known, the kept cost comes back with it.
        internal void RestoreUpgrade(int targetLevel, float deliveryShare, float minCostPerCapacity)
        {
            _upgradeMinCostPerCapacity = minCostPerCapacity;
            ResetSite(targetLevel, deliveryShare);
        }

        private void ResetSite(int targetLevel, float deliveryShare)
        {
            UpgradeTargetLevel = targetLevel;
            _deliveryShare = deliveryShare;
            ConstructionWork = 0f;
            IsWaitingForMaterials = false;
            Array.Clear(_delivered, 0, _delivered.Length);
            Array.Clear(_incoming, 0, _incoming.Length);
            // The total is taken after the target level is set, since Required reads it.
            _requiredTotal = 0f;
            for (int i = 0; i < _delivered.Length; i++)
                _requiredTotal += Required(i);
        }

        internal void FinishUpgrade()
        {
            // Level takes the target before the target is cleared, as Required and the capacities
            // depend on both.
            Level = UpgradeTargetLevel;
            UpgradeTargetLevel = 0;
            IsWaitingForMaterials = false;
            ConstructionWork = 0f;
            Array.Clear(_delivered, 0, _delivered.Length);
            Array.Clear(_incoming, 0, _incoming.Length);
        }

        // Kept out of Storage until the building is up, so a half-built house does not count as a store.
        internal Storage PendingStorage { get; set; }

        internal void FinishConstruction()
        {
            IsUnderConstruction = false;
            IsWaitingForMaterials = false;
            // The storage becomes visible to the village only now, handing over what was set up
            // during construction.
            Storage = PendingStorage;
            PendingStorage = null;
            if (Def.Herd != null)
                Animals = Def.Herd.Animals;
        }

        public IReadOnlyList<Mimo> Residents => _residents;
        public IReadOnlyList<Mimo> Workers => _workers;
        // Workers of this building who are temporarily working somewhere else.
        public IReadOnlyList<Mimo> LentOut => _lentOut;

        internal void AddLent(Mimo mimo) => _lentOut.Add(mimo);
        internal void RemoveLent(Mimo mimo) => _lentOut.Remove(mimo);
        // Null while under construction.
        public Storage Storage { get; internal set; }
        // The storage being set up while the building is raised counts here too.
        public Storage AnyStorage => Storage ?? PendingStorage;
        public IReadOnlyList<GridPos> ZoneTiles => _zoneTiles;
        public bool HasZone => _inZone != null;

        // None while under construction.
        public int HousingCapacity => IsUnderConstruction ? 0 : Def.HousingAt(Level);
        public int JobSlots => IsUnderConstruction || JobsClosed ? 0 : Def.JobSlotsAt(Level);
        // Set while the building takes no workers.
        public bool JobsClosed { get; internal set; }
        public int AdultResidents
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _residents.Count; i++)
                    if (_residents[i].IsAdult)
                        count++;
                return count;
            }
        }

        public int ChildResidents => _residents.Count - AdultResidents;
        public int FreeHousing => HousingCapacity - AdultResidents;
        // Slots not held by own or lent-out workers; guests do not count against them.
        public int FreeJobs => JobSlots - OwnWorkerCount - _lentOut.Count;
        // Slots not held by anyone, guests included.
        public int OpenJobs => JobSlots - _workers.Count - _lentOut.Count;
        // Workers not lent from elsewhere.
        public int OwnWorkerCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _workers.Count; i++)
                    if (_workers[i].LentFrom == null)
                        count++;
                return count;
            }
        }

        // Workers from elsewhere in a slot of this building.
        public int GuestCount => _workers.Count - OwnWorkerCount;

        internal void RecordProduced(float amount) => ProducedToday += amount;

        // Closes the day: shifts the kept days and stores today's production with `workers` people on it.
        internal void CloseProductionDay(int workers)
        {
            // Shifts from the oldest end so no day is overwritten before it is moved; the oldest
            // day drops off.
            for (int i = ProductionDaysKept - 1; i > 0; i--)
            {
                _producedDays[i] = _producedDays[i - 1];
                _workersDays[i] = _workersDays[i - 1];
            }

            _producedDays[0] = ProducedToday;
            _workersDays[0] = workers;
            ProducedToday = 0f;
            if (MeasuredDays < ProductionDaysKept)
                MeasuredDays++;
        }

        internal float ProducedOnDay(int index) => _producedDays[index];
        internal int WorkersOnDay(int index) => _workersDays[index];

        internal void RestoreProductionDay(int index, float produced, int workers)
        {
            _producedDays[index] = produced;
            _workersDays[index] = workers;
        }

        // Average production and worker count over the measured days.
        public float AverageProducedPerDay(out float workers)
        {
            workers = 0f;
            if (MeasuredDays == 0)
                return 0f;
            float produced = 0f;
            // Only the closed days count, so a building measured for one day is not averaged over
            // empty slots.
            for (int i = 0; i < MeasuredDays; i++)
            {
                produced += _producedDays[i];
                workers += _workersDays[i];
            }

            workers /= MeasuredDays;
            return produced / MeasuredDays;
        }

        // A field: its crop stage, the work done on it, how many days it has been growing, and the
        // harvested stock waiting to be carried off.
        public CropPhase CropPhase { get; internal set; }
        public float FieldWork { get; internal set; }
        public int GrowthDays { get; internal set; }
        public float CropStock { get; internal set; }

        public float CropProgress
        {
            get
            {
                if (Def.Crop == null)
                    return 0f;
                if (CropPhase == CropPhase.Ripe)
                    return 1f;
                // A field that is not growing or ripe shows no progress; the ratio is capped at 1
                // if growth runs past the crop's days.
                return CropPhase != CropPhase.Growing ? 0f : Math.Min(1f, (float)GrowthDays / Def.Crop.GrowthDays);
            }
        }

        // What grows on this field now; an idle field shows what its farm's specialty would grow.
        public ResourceDef FieldCrop
        {
            get
            {
                if (Def.Crop == null)
                    return null;
                if (CropPhase == CropPhase.Growing || CropPhase == CropPhase.Ripe)
                    return Specialty ?? Def.Crop.Crop;
                ResourceDef assigned = Farm?.Specialty;
                // The farm's specialty is shown only when this field can grow it; otherwise the
                // crop's default.
                return assigned != null && Def.Crop.Grows(assigned) ? assigned : Def.Crop.Crop;
            }
        }

        public bool IsWatered => Def.Crop != null
                                 && CropPhase == CropPhase.Growing
                                 && FieldWork >= Def.Crop.WaterMinutesPerDay - 1e-4f;

        // The farm this plot belongs to, how it is run, and its plots.
        public Building Farm { get; internal set; }
        public FarmKind FarmKind { get; internal set; }

        private readonly List<Building> _fields;
        private readonly List<Building> _pens;

        public int PlotCount => (_fields?.Count ?? 0) + (_pens?.Count ?? 0);
        public IReadOnlyList<Building> Fields => _fields ?? (IReadOnlyList<Building>)Array.Empty<Building>();
        internal List<Building> FieldList => _fields;
        public IReadOnlyList<Building> Pens => _pens ?? (IReadOnlyList<Building>)Array.Empty<Building>();
        internal List<Building> PenList => _pens;

        public bool HasWater { get; internal set; }

        public int Animals { get; internal set; }
        public float OutputReady { get; internal set; }

        public bool IsCampfire => Def.Campfire != null && !IsUnderConstruction && !IsDemolished;
        public float Fuel { get; internal set; }
        public float FuelCapacity => Def.Campfire?.FuelCapacityAt(Level) ?? 0f;

        internal float FuelIncoming { get; set; }
        internal float MissingFuel => Math.Max(0f, FuelCapacity - Fuel - FuelIncoming);

        public bool HasInputStock => Def.Craft != null
                                     && Def.Craft.Input != null
                                     && !IsUnderConstruction
                                     && !IsDemolished;
        public float InputStock { get; internal set; }
        public float InputCapacity { get; internal set; }

        internal float InputIncoming { get; set; }
        internal float MissingInput => HasInputStock
            ? Math.Max(0f, InputCapacity - InputStock - InputIncoming)
            : 0f;

        public bool HasFuelStock => HasInputStock && Def.Craft.Fuel != null;
        public float FuelStock { get; internal set; }
        internal float FuelStockIncoming { get; set; }
        internal float MissingFuelStock => HasFuelStock
            ? Math.Max(0f, InputCapacity - FuelStock - FuelStockIncoming)
            : 0f;

        // The resource this building wants carried to it next; null when it wants none. With both input and
        // fuel, the fuel only when it is further from full than the input.
        internal ResourceDef SupplyResource
        {
            get
            {
                if (IsCampfire)
                    return Def.Campfire.Fuel;
                if (!HasInputStock)
                    return null;
                // Ties go to the input.
                return HasFuelStock && MissingFuelStock > MissingInput ? Def.Craft.Fuel : Def.Craft.Input;
            }
        }

        internal float MissingSupply => MissingSupplyOf(SupplyResource);

        // The capacity the supply fills; input and fuel share theirs.
        internal float SupplyCapacity => IsCampfire ? FuelCapacity : (HasInputStock ? InputCapacity : 0f);

        // Whether this building wants `resource` at all, regardless of how much it is short of.
        internal bool WantsSupply(ResourceDef resource) => resource != null && (IsCampfire
            ? resource == Def.Campfire.Fuel
            : HasInputStock && (resource == Def.Craft.Input || HasFuelStock && resource == Def.Craft.Fuel));

        // How much of `resource` this building is short of; zero unless it wants exactly that.
        internal float MissingSupplyOf(ResourceDef resource)
        {
            if (resource == null)
                return 0f;
            if (IsCampfire)
                return resource == Def.Campfire.Fuel ? MissingFuel : 0f;
            if (!HasInputStock)
                return 0f;
            if (resource == Def.Craft.Input)
                return MissingInput;
            return HasFuelStock && resource == Def.Craft.Fuel ? MissingFuelStock : 0f;
        }

        internal void AddSupplyIncoming(ResourceDef resource, float amount)
        {
            // A campfire counts everything as fuel incoming, whatever the resource passed in;
            // negative amounts cancel an announcement down to zero.
            if (Def.Campfire != null)
                FuelIncoming = Math.Max(0f, FuelIncoming + amount);
            else if (Def.Craft != null && Def.Craft.Fuel != null && resource == Def.Craft.Fuel)
                FuelStockIncoming = Math.Max(0f, FuelStockIncoming + amount);
            else if (Def.Craft != null && Def.Craft.Input != null)
                InputIncoming = Math.Max(0f, InputIncoming + amount);
        }

        internal float AcceptSupply(ResourceDef resource, float amount)
        {
            if (IsCampfire)
            {
                float usable = Math.Min(amount, Math.Max(0f, FuelCapacity - Fuel));
                Fuel += usable;
                return usable;
            }

            if (!HasInputStock)
                return 0f;
            if (HasFuelStock && resource == Def.Craft.Fuel)
            {
                // Fuel is held against the same capacity as the input.
                float usable = Math.Min(amount, Math.Max(0f, InputCapacity - FuelStock));
                FuelStock += usable;
                return usable;
            }

            if (resource != Def.Craft.Input)
                return 0f;
            float input = Math.Min(amount, Math.Max(0f, InputCapacity - InputStock));
            InputStock += input;
            return input;
        }

        public bool IsLit { get; internal set; }
        public int Seats => IsCampfire ? Def.Campfire.SeatsAt(Level) : 0;
        public int Guests { get; internal set; }
        public bool IsLackingResources { get; internal set; }
        public bool IsWaitingForRegrowth { get; internal set; }

        public bool IsOutOfRoom { get; internal set; }

        public bool IsWaitingForCarriers { get; internal set; }

        // A free building needs no material.
        public bool IsFree { get; internal set; }

        // A storage under construction holds nothing and takes nothing yet, so it does not count.
        public bool IsStorageFull => Storage != null && Storage.IsFull;

        // Seats currently taken at the fire.
        internal int TakenSeats;

        // ---- production layout ----------------------------------------------------------
        public int StockCellCount => Def.StockCellCount;

        // The tile holding stock cell number `index`: along the back row when the stock sits behind the
        // building, otherwise in columns at one end of it, as Layout decides.
        public GridPos StockCell(int index)
        {
            if (Def.StockBehind)
                return BackRowCell(index);

            Layout(out bool alongX, out bool stockAtHighEnd, out bool frontAtLow);
            int columns = Def.StockColumns;
            int depth = alongX ? Width : Height;
            int column = index % columns;
            int row = index / columns;
            // Cells fill from the far end inward: with the stock at the high end, column 0 is the
            // first column of the stock block; at the low end, column 0 is the innermost. For
            // example, depth 6 and 2 columns at the high end put column 0 at 4 and column 1 at 5.
            int along = stockAtHighEnd ? depth - columns + column : columns - 1 - column;
            // Only two rows across are laid out; row 1 sits at across 0 when the front is on the
            // high side, and any higher row would land outside the footprint.
            int across = frontAtLow ? row : 1 - row;
            return alongX ? Origin.Offset(along, across) : Origin.Offset(across, along);
        }

        // The footprint of the building without its stock cells.
        public void GetModelFootprint(out GridPos origin, out int width, out int height)
        {
            origin = Origin;
            width = Width;
            height = Height;

            if (Def.StockBehind)
            {
                GridPos entry = EntryTile;
                // An entry above or below the footprint takes the back row off the height; the
                // origin moves up only when the entry is on the high side, since the back row then
                // sits at the low edge.
                if (entry.Y < Origin.Y || entry.Y >= Origin.Y + Height)
                {
                    height--;
                    if (entry.Y >= Origin.Y + Height)
                        origin = origin.Offset(0, 1);
                }
                else
                {
                    // An entry beside the footprint takes a column off the width instead.
                    width--;
                    if (entry.X >= Origin.X + Width)
                        origin = origin.Offset(1, 0);
                }

                return;
            }

            int columns = Def.StockColumns;
            if (columns <= 0)
                return;

            Layout(out bool alongX, out bool stockAtHighEnd, out _);
            if (alongX)
            {
                width -= columns;
                if (!stockAtHighEnd)
                    origin = origin.Offset(columns, 0);
            }
            else
            {
                height -= columns;
                if (!stockAtHighEnd)
                    origin = origin.Offset(0, columns);
            }
        }

        // What the cell holds, as far as filling is concerned; null for an unused cell.
        public ResourceDef StockCellResource(int index) => StockCellResource(index, 0);

        // `half` tells which of the cells sharing one resource this is.
        public ResourceDef StockCellResource(int index, int half)
        {
            // A typed storage's cells show its types in the order the storage holds them.
            if (Def.IsTypedStorage)
            {
                Storage stored = AnyStorage;
                // Only the first half shows a type; cells past the storage's type count stay
                // empty.
                return stored != null && half == 0 && index < stored.TypeSlotCount ? stored.TypeAt(index) : null;
            }

            int resourceIndex = Def.StockResourceIndex(index, half);
            return resourceIndex < 0 ? null : Def.StockResources[resourceIndex];
        }

        public bool IsSplitStockCell(int index) => index < Def.SplitStockCells;

        /// <summary>
        /// Only cell 0 of a crafter with an input holds that input.
        /// </summary>
        public bool IsInputCell(int index) => Def.Craft != null && Def.Craft.Input != null && Def.StockCellCount > 0 && index == 0;

        // What the cell holds: its resource from the shared store, or — for a crafter's cell 0 — the raw
        // input kept outside it.
        public float StockCellAmount(int index) => StockCellAmount(index, 0);

        // Cells sharing one resource divide the stored amount between them, each filling up in turn.
        public float StockCellAmount(int index, int half)
        {
            if (half == 0 && IsInputCell(index))
                return InputStock;

            ResourceDef resource = StockCellResource(index, half);
            Storage storage = AnyStorage;
            if (resource == null || storage == null)
                return 0f;
            float stored = storage.Get(resource);

            int beforeCell = 0;
            // Only the first half of an untyped storage divides the amount; a second half or a
            // typed storage shows the whole stored amount.
            int share = half == 0 && !Def.IsTypedStorage ? Def.StockCellShare(index, out beforeCell) : 1;
            if (share <= 1)
                return stored;
            float capacity = StockCellCapacity(index, half);
            // Each cell sharing a resource takes its slice in turn: with capacity 10, a cell with
            // beforeCell 1 and 25 stored shows min(10, 25 - 10) = 10, and the next shows 5.
            return Math.Max(0f, Math.Min(capacity, stored - beforeCell * capacity));
        }

        public float StockCellCapacity(int index) => StockCellCapacity(index, 0);

        public float StockCellCapacity(int index, int half)
        {
            if (half == 0 && IsInputCell(index))
                return InputCapacity;

            Storage storage = AnyStorage;
            if (storage == null || StockCellResource(index, half) == null)
                return 0f;
            if (storage.IsTyped)
                return storage.CapacityPerType;

            int share = half == 0 ? Def.StockCellShare(index, out _) : 1;
            // With 2 cells sharing, a storage of capacity 40 gives each cell 20.
            return storage.Capacity / share;
        }

        // Stock behind the building: the row on the side opposite the entry.
        private GridPos BackRowCell(int index)
        {
            GridPos entry = EntryTile;
            if (entry.Y < Origin.Y)
                return Origin.Offset(index, Height - 1);
            if (entry.Y >= Origin.Y + Height)
                return Origin.Offset(Width - 1 - index, 0);
            if (entry.X < Origin.X)
                return Origin.Offset(Width - 1, Height - 1 - index);
            return Origin.Offset(0, index);
        }

        private void Layout(out bool alongX, out bool stockAtHighEnd, out bool frontAtLow)
        {
            // The stock fills along the building's wider dimension, at the end the entry is not beside.
            alongX = Width >= Height;
            GridPos entry = EntryTile;
            if (alongX)
            {
                bool south = entry.Y < Origin.Y;
                bool north = entry.Y >= Origin.Y + Height;
                // With the entry outside both long sides, the stock goes to the end away from it;
                // an entry on the low X end sends it to the high end.
                stockAtHighEnd = south || (!north && entry.X < Origin.X);
                frontAtLow = !north;
            }
            else
            {
                bool west = entry.X < Origin.X;
                bool east = entry.X >= Origin.X + Width;
                stockAtHighEnd = east || (!west && entry.Y < Origin.Y);
                frontAtLow = !east;
            }
        }

        // ---- residents and workers --------------------------------------------------------
        internal void AddResident(Mimo mimo) => _residents.Add(mimo);
        internal void RemoveResident(Mimo mimo) => _residents.Remove(mimo);
        internal void AddWorker(Mimo mimo) => _workers.Add(mimo);
        internal void RemoveWorker(Mimo mimo) => _workers.Remove(mimo);

        // ---- zone -------------------------------------------------------------------------
        public bool IsInZone(GridPos p) => _inZone != null && _map.InBounds(p) && _inZone[_map.IndexOf(p)];

        // Inicializa a zona-padrão: quadrado em torno do centro.
        internal void CreateDefaultZone(WorldMap map)
        {
            CreateEmptyZone(map);
            GridPos c = Center;
            int r = Def.WorkRadius;
            // A square of side 2 * WorkRadius + 1 around the center; tiles off the map are skipped
            // by AddZoneTile.
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    AddZoneTile(c.Offset(dx, dy));
        }

        // Starts the zone empty.
        internal void CreateEmptyZone(WorldMap map)
        {
            _map = map;
            _inZone = new bool[map.Width * map.Height];
        }

        // Adds `p` to the zone; false when there is no zone, or it was already in it or off the map.
        internal bool AddZoneTile(GridPos p)
        {
            // Duplicates are rejected here, so the tile list and the lookup always hold the same
            // set.
            if (_inZone == null || !_map.InBounds(p) || _inZone[_map.IndexOf(p)])
                return false;
            _inZone[_map.IndexOf(p)] = true;
            _zoneTiles.Add(p);
            return true;
        }

        // Empties the zone and lays out the default square again.
        internal void ResetZone()
        {
            // Only the tiles listed are cleared, so the lookup array is reused rather than
            // reallocated.
            for (int i = 0; i < _zoneTiles.Count; i++)
                _inZone[_map.IndexOf(_zoneTiles[i])] = false;
            _zoneTiles.Clear();

            GridPos c = Center;
            int r = Def.WorkRadius;
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    AddZoneTile(c.Offset(dx, dy));
        }

        internal bool RemoveZoneTile(GridPos p)
        {
            if (_inZone == null || !_map.InBounds(p) || !_inZone[_map.IndexOf(p)])
                return false;
            _inZone[_map.IndexOf(p)] = false;
            // The list removal is linear in the zone's size.
            _zoneTiles.Remove(p);
            return true;
        }

        // Total harvestable amount on the zone's tiles.
        internal float ZoneStock()
        {
            float total = 0f;
            for (int i = 0; i < _zoneTiles.Count; i++)
            {
                ResourceNode node = _map.GetNode(_zoneTiles[i]);
                if (node != null && Harvests(node.Def))
                    total += node.Amount;
            }
            return total;
        }

        // Whether this building harvests the node: its specialty must match, and the node must be one of the
        // definition's.
        public bool Harvests(NodeDef node)
        {
            // A building pinned to a specialty ignores nodes of any other resource even when the
            // definition lists them.
            if (Specialty != null && node.Resource != Specialty)
                return false;
            foreach (string id in Def.HarvestNodeIds)
                if (id == node.Id)
                    return true;
            return false;
        }

        // The one resource this building is pinned to, or none when any of the definition's will do.
        public ResourceDef Specialty { get; internal set; }
    }
}
