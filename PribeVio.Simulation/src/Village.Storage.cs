/*
 * Holds one building's stock as amounts and reservations in arrays indexed by ResourceDef.Index,
 * with Total and ReservedTotal kept alongside. An untyped store has one shared Capacity and
 * accepts whatever its building def accepts. A typed store splits its capacity into shelves, each
 * with one resource and a limit of CapacityPerType, and ApplyLevel sets how many shelves are open
 * from the building level. Changing a shelf's resource starts with StartDrain and ends with
 * SettleDrain once the old stock is gone, or with StopDrain to cancel. Reservations mark stock
 * promised to someone: Available subtracts them, and Take releases any reservation larger than
 * what remains.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation {

    /// <summary>Storage inventory attached to a storage building.</summary>
    public sealed class Storage {
        private readonly GameDefinitions _definitions;
        private readonly float[] _amounts;
        private readonly float[] _reserved;

        /// <summary>
        /// The typed arrays are sized for the def's maximum slot count, so a level change only
        /// alters TypeSlotCount. For typed stores, ApplyLevel then replaces the capacity passed in.
        /// </summary>
        public Storage(Building building, GameDefinitions definitions, float capacity) {
            Building = building;
            _definitions = definitions;
            _amounts = new float[definitions.Resources.Count];
            _reserved = new float[definitions.Resources.Count];
            Capacity = capacity;
            if (building.Def.IsTypedStorage) {
                _types = new ResourceDef[building.Def.MaxTypeSlots];
                _next = new ResourceDef[building.Def.MaxTypeSlots];
                _draining = new bool[building.Def.MaxTypeSlots];
                ApplyLevel(building.Level);
            }
        }

        public Building Building { get; }

        // One shelf per slot: a mimo can only take what this shelf holds.
        private readonly ResourceDef[] _types;
        public bool IsTyped { get { return _types != null; } }
        public int TypeSlotCount { get; private set; }            // shelves open at this level
        public float CapacityPerType { get; private set; }        // one shelf's limit

        /// <summary>
        /// _types is null for untyped stores, so this is meant to be called only when IsTyped is
        /// true.
        /// </summary>
        public ResourceDef TypeAt(int slot) { return _types[slot]; }

        /// <summary>
        /// Only open shelves are searched, and a draining shelf does not count, so a resource whose
        /// shelf is being emptied gets no new room.
        /// </summary>
        public bool HasType(ResourceDef resource) {
            for (int s = 0; s < TypeSlotCount; s++)
                if (_types[s] == resource && !_draining[s]) return true;
            return false;
        }

        // A shelf being emptied takes on nothing new; what is on it keeps leaving.
        private readonly bool[] _draining;
        private readonly ResourceDef[] _next;
        public int DrainingCount { get; private set; }
        /// <summary>
        /// Returns false on untyped stores, where _draining is null.
        /// </summary>
        public bool IsDraining(int slot) { return _draining != null && _draining[slot]; }
        public ResourceDef NextTypeAt(int slot) { return _next[slot]; }
        public bool IsDraining(ResourceDef resource) {
            // DrainingCount lets the usual case, with no drain in progress, return without
            // scanning.
            if (DrainingCount == 0 || resource == null) return false;
            for (int s = 0; s < TypeSlotCount; s++)
                if (_draining[s] && _types[s] == resource) return true;
            return false;
        }

        // Two shelves never share a resource: the next one waits its turn.
        public bool HoldsType(ResourceDef resource, int slot) {
            // True when another shelf already holds the resource, or is draining toward it as its
            // next type. The slot being changed is excluded from the check.
            for (int s = 0; s < TypeSlotCount; s++)
                if (s != slot && (_types[s] == resource || (_draining[s] && _next[s] == resource))) return true;
            return false;
        }

        internal void StartDrain(int slot, ResourceDef next) {
            // The counter goes up only on a fresh drain, so a repeated call on the same slot just
            // replaces the queued resource.
            if (!_draining[slot]) DrainingCount++;
            _draining[slot] = true;
            _next[slot] = next;
        }

        internal void StopDrain(int slot) {
            if (_draining[slot]) DrainingCount--;
            _draining[slot] = false;
            _next[slot] = null;
        }

        /// <summary>
        /// Returns false while the old resource still has stock or reservations above 0.001.
        /// Otherwise any residue is dropped from Total, the queued resource takes over the shelf
        /// and the drain ends. A shelf with no old resource switches straight away.
        /// </summary>
        internal bool SettleDrain(int slot) {
            if (!_draining[slot]) return false;
            ResourceDef old = _types[slot];
            if (old != null) {
                int r = old.Index;
                if (_amounts[r] > 0.001f || _reserved[r] > 0.001f) return false;
                Total -= _amounts[r];    // it never held anything worth keeping
                _amounts[r] = 0f;
            }
            ResourceDef next = _next[slot];
            StopDrain(slot);
            _types[slot] = next;
            return true;
        }

        internal void ApplyLevel(int level) {
            StorageTier tier = Building.Def.TierAt(level);
            // For typed stores, Capacity is derived from the tier; for example, 3 shelves of 20
            // give 60. A lower level closes shelves but leaves their contents in the arrays.
            TypeSlotCount = tier.TypeSlots;
            CapacityPerType = tier.CapacityPerType;
            Capacity = tier.CapacityPerType * tier.TypeSlots;
        }

        internal void SetType(int slot, ResourceDef resource) { _types[slot] = resource; }

        /// <summary>Room left for this resource.</summary>
        public float FreeFor(ResourceDef resource) {
            // Untyped stores share one pool. Typed stores give room only on an active shelf for
            // the resource, measured against that shelf alone, since no two shelves share a
            // resource.
            if (_types == null) return Free;
            if (!HasType(resource)) return 0f;
            return Math.Max(0f, CapacityPerType - _amounts[resource.Index]);
        }

        public bool HasRoomFor(ResourceDef resource) {
            return FreeFor(resource) > 0.0001f && Accepts(resource);
        }

        public float Capacity { get; internal set; }
        public float Total { get; private set; }
        public float Free { get { return Math.Max(0f, Capacity - Total); } }
        public bool IsFull {
            get {
                // A typed store is full when no assigned, non-draining open shelf has room left.
                // Unassigned shelves do not count, so a store with no shelf assigned reports full.
                if (_types == null) return Free <= 0.0001f;
                for (int s = 0; s < TypeSlotCount; s++)
                    if (_types[s] != null && !_draining[s] && CapacityPerType - _amounts[_types[s].Index] > 0.0001f) return false;
                return true;
            }
        }
        public float ReservedTotal { get; private set; }

        public bool Accepts(ResourceDef resource) {
            if (_types == null) return Building.Def.Accepts(resource);
            return HasType(resource);
        }

        // A mimo brings back what it took out, whatever state the crate is in.
        internal bool TakesBack(ResourceDef resource) {
            // A starter crate takes back a resource it still holds some of, even when Accepts
            // returns false.
            return Accepts(resource) || (Building.Def.IsStarterCrate && _amounts[resource.Index] > 0f);
        }

        public float Get(ResourceDef resource) { return _amounts[resource.Index]; }
        public float Get(string resourceId) { return Get(_definitions.Resource(resourceId)); }
        public float Reserved(ResourceDef resource) { return _reserved[resource.Index]; }
        public float Reserved(string resourceId) { return Reserved(_definitions.Resource(resourceId)); }
        public float Available(ResourceDef resource) {
            return Math.Max(0f, _amounts[resource.Index] - _reserved[resource.Index]);
        }
        public float Available(string resourceId) { return Available(_definitions.Resource(resourceId)); }

        // The resource with the most available here.
        internal ResourceDef MostAvailable() {
            // Returns null when no resource has a positive available amount. On ties the earlier
            // resource wins.
            ResourceDef best = null;
            float bestAmount = 0f;
            IReadOnlyList<ResourceDef> resources = _definitions.Resources;
            for (int i = 0; i < resources.Count; i++) {
                float a = Available(resources[i]);
                if (a > bestAmount) { bestAmount = a; best = resources[i]; }
            }
            return best;
        }

        public float TotalFood {
            get {
                float total = 0f;
                IReadOnlyList<ResourceDef> food = _definitions.FoodResources;
                for (int i = 0; i < food.Count; i++) total += _amounts[food[i].Index];
                return total;
            }
        }
        public bool HasMeal {
            get {
                IReadOnlyList<ResourceDef> food = _definitions.FoodResources;
                for (int i = 0; i < food.Count; i++)
                    if (_amounts[food[i].Index] >= food[i].MealMinimum) return true;
                return false;
            }
        }
        public int MealCount {
            get {
                int meals = 0;
                IReadOnlyList<ResourceDef> food = _definitions.FoodResources;
                // Each food is floored separately. For example, 2.7 units at 2 meals per unit give
                // 5, and two foods worth 0.4 meals each give 0.
                for (int i = 0; i < food.Count; i++) meals += (int)(_amounts[food[i].Index] * food[i].MealsPerUnit);
                return meals;
            }
        }

        // Meals already promised from this store.
        internal int Diners { get; set; }

        /// <summary>Meals held that nobody has been promised yet.</summary>
        internal bool HasFreeMeal { get { return Diners < MealCount; } }

        internal float Add(ResourceDef resource, float amount) {
            if (amount < 0f) throw new ArgumentOutOfRangeException("amount");
            // Stores only what fits and returns that amount, so the caller keeps the rest. For
            // example, adding 10 with 4 free stores 4 and returns 4.
            float added = Math.Min(amount, FreeFor(resource));
            _amounts[resource.Index] += added; Total += added;
            return added;
        }
        internal float Add(string resourceId, float amount) { return Add(_definitions.Resource(resourceId), amount); }
        internal float Take(ResourceDef resource, float amount) {
            float taken = Math.Min(amount, _amounts[resource.Index]);
            _amounts[resource.Index] -= taken; Total -= taken;
            // Keeps the reservation no larger than the amount held. With 5 held and 4 reserved,
            // taking 3 leaves 2 held and releases 2 of the reservation.
            if (_reserved[resource.Index] > _amounts[resource.Index]) Unreserve(resource, _reserved[resource.Index] - _amounts[resource.Index]);
            return taken;
        }
        internal void Restore(ResourceDef resource, float amount, float reserved) {
            // Writes raw values without touching Total or ReservedTotal, so RestoreTotals must be
            // called to set those.
            _amounts[resource.Index] = amount; _reserved[resource.Index] = reserved;
        }
        internal void RestoreTotals(float total, float reservedTotal) { Total = total; ReservedTotal = reservedTotal; }
        internal void Reserve(ResourceDef resource, float amount) { _reserved[resource.Index] += amount; ReservedTotal += amount; }
        internal void Unreserve(ResourceDef resource, float amount) {
            // Releases at most what is reserved for the resource, and ReservedTotal is floored at
            // zero.
            float released = Math.Min(amount, _reserved[resource.Index]);
            _reserved[resource.Index] -= released; ReservedTotal = Math.Max(0f, ReservedTotal - released);
        }
    }
}
