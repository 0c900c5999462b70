/*
 * Runs the work of Evtador employed at builder and hauler bases as a per-Mimo state machine kept
 * in WorkStep. Tick advances each eligible working Mimo once per tick, and Step dispatches on its
 * step. From None, ChooseTask picks and books a task; the Mimo then walks to PickupPlace, takes
 * goods, carries them to DepositPlace and hands them over, or walks to a site and adds work there.
 * Booking reserves goods at the source and records incoming amounts at sites and supply targets,
 * and the Mimo's TaskResource, TaskAmount, PickupPlace, DepositPlace and ConstructionSite hold
 * that booking until PickUp and Deposit settle it. Incoming sums these fields over all Evtador, so
 * room and fill figures include goods already under way.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems
{
    internal static class ConstructionSystem
    {
        /// <summary>
        /// Tolerance for float amounts, fills and gaps; any amount at or below it counts as
        /// nothing.
        /// </summary>
        private const float Epsilon = 0.0001f;

        // Subtracted from a draining storage's distance, so it wins over any nearer storage.
        internal const int DrainingPriority = 100000;

        public static void Tick(Village village)
        {
            // Drain state is settled before any Mimo steps, so every Mimo in this tick reads the
            // same draining flags in TryEvacuateDraining and NearestStorageWith.
            village.SettleStorageDrains();
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                // Only Evtador whose workplace is a finished builder or hauler base take part;
                // anyone else is skipped here even if a task is still set.
                if (mimo.Workplace == null)
                    continue;
                if (!mimo.Workplace.Def.IsBuilderBase && !mimo.Workplace.Def.IsHaulerBase)
                    continue;
                if (mimo.Workplace.IsUnderConstruction)
                    continue;
                // A Mimo that has left the Working activity drops its task through StopTask, so
                // its reservations and bookings are handed back rather than kept while it is away.
                if (mimo.Activity != MimoActivity.Working)
                {
                    if (mimo.WorkStep != WorkStep.None)
                        StopTask(mimo);
                    continue;
                }
                // A Mimo who has stopped to eat doesn't work at the same time.
                if (mimo.MealPlace != null)
                    continue;
                Step(village, mimo);
            }
        }

        internal static void Step(Village village, Mimo mimo)
        {
            // Abandons the task when pathing reports the current work target unreachable; WorkStep
            // becomes None and the next tick chooses a different task.
            if (mimo.WorkStep != WorkStep.None && mimo.Destination == mimo.WorkTarget && mimo.IsDestinationUnreachable)
            {
                StopTask(mimo);
                return;
            }

            switch (mimo.WorkStep)
            {
                case WorkStep.None:
                    ChooseTask(village, mimo);
                    return;
                case WorkStep.GoingToPickup:
                    // Arrival starts a countdown rather than acting at once, so picking up takes
                    // PickupTicks ticks after arriving.
                    if (mimo.IsAt(mimo.PickupPlace))
                    {
                        mimo.WorkStep = WorkStep.PickingUp;
                        mimo.StepTicks = village.Settings.PickupTicks;
                    }
                    return;
                case WorkStep.PickingUp:
                    // Pre-decrement: with PickupTicks = 3 the counter reads 2 and then 1 and
                    // returns, and the third tick reaches 0 and picks up. A setting of 1 or less
                    // picks up on the first tick.
                    if (--mimo.StepTicks > 0)
                        return;
                    PickUp(mimo);
                    return;
                case WorkStep.GoingToStorage:
                    // Arrival at DepositPlace starts a DepositTicks countdown that runs in the
                    // same way as the pickup one.
                    if (mimo.IsAt(mimo.DepositPlace))
                    {
                        mimo.WorkStep = WorkStep.Depositing;
                        mimo.StepTicks = village.Settings.DepositTicks;
                    }
                    return;
                case WorkStep.Depositing:
                    if (--mimo.StepTicks > 0)
                        return;
                    Deposit(village, mimo);
                    return;
                case WorkStep.GoingToSite:
                    // A site that finished building or renovating while the Mimo was walking ends
                    // the task before it arrives.
                    if (!mimo.ConstructionSite.IsConstructionSite && !mimo.ConstructionSite.IsRenovating)
                    {
                        StopTask(mimo);
                        return;
                    }
                    if (mimo.IsAt(mimo.ConstructionSite))
                    {
                        // Construction starts on the arrival tick itself, not on the following
                        // one.
                        mimo.WorkStep = WorkStep.Constructing;
                        Construct(village, mimo);
                    }
                    return;
                case WorkStep.Constructing:
                    Construct(village, mimo);
                    return;
            }
        }

        // A carried load is delivered first. Haulers then serve draining storages, gift crates,
        // production surplus and depot balancing in that order. Builders work on sites (first
        // pass: fully delivered sites still needing materials, second pass: any site), then on
        // renovations, then unpack gift crates.
        private static void ChooseTask(Village village, Mimo mimo)
        {
            bool isHauler = mimo.Workplace.Def.IsHaulerBase;
            // Goods still in hand are handled before anything else, because StopTask does not
            // clear CarriedAmount. Only builders may take them to sites.
            if (mimo.CarriedAmount > Epsilon)
            {
                DeliverLoad(village, mimo, toSites: !isHauler);
                return;
            }

            if (isHauler)
            {
                // The cart size is computed once and shared by evacuation, gift crates and
                // balancing; TryHaulSurplus works out its own.
                float cart = HaulerLoad(village);
                // Short-circuiting means each later option runs only when every earlier one booked
                // nothing. Balancing is the last resort.
                if (!TryEvacuateDraining(village, mimo, cart) && !TryEmptyGiftCrate(village, mimo, cart) &&
                    !TryHaulSurplus(village, mimo, hauler: true))
                    TryBalanceStorages(village, mimo, cart);
                return;
            }

            IReadOnlyList<Building> buildings = village.Buildings;
            // Pass 0 considers only sites that are fully delivered and still report
            // NeedsMaterials. Pass 1 takes any construction site in list order, so a site skipped
            // in pass 0 can still be taken in pass 1.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < buildings.Count; i++)
                {
                    Building site = buildings[i];
                    if (!site.IsConstructionSite)
                        continue;
                    if (pass != 1 && !(site.IsFullyDelivered && site.NeedsMaterials))
                        continue;
                    // Reach is checked first, because TryWorkOn books reservations as soon as it
                    // succeeds.
                    if (village.CanBuilderReach(mimo.Workplace, site) && TryWorkOn(village, mimo, site))
                        return;
                }
            }

            // Then renovations, up to the per-site builder cap.
            for (int i = 0; i < buildings.Count; i++)
            {
                Building repair = buildings[i];
                // Renovations need no materials, so the builder walks straight to the entry tile
                // without a pickup.
                if (!repair.IsRenovating || repair.IsDemolished || !village.CanBuilderReach(mimo.Workplace, repair))
                    continue;
                if (BuildersAt(village, repair) >= village.Settings.MaxBuildersPerSite)
                    continue;
                mimo.ConstructionSite = repair;
                mimo.WorkTarget = repair.EntryTile;
                mimo.WorkStep = WorkStep.GoingToSite;
                return;
            }

            // With nothing else to do, a builder unpacks gift crates.
            TryEmptyGiftCrate(village, mimo, village.Settings.CarryCapacity);
        }

        // Moves part of a gift crate in range to a depot with room for it.
        private static bool TryEmptyGiftCrate(Village village, Mimo mimo, float capacity)
        {
            Building workplace = mimo.Workplace;
            IReadOnlyList<Storage> storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage source = storages[i];
                // Gift crates are recognised only by this definition id.
                if (source.Building.Def.Id != "gift_crate")
                    continue;
                // Range is measured from the workplace, for builders as well as haulers.
                if (!village.IsInHaulerRange(workplace, source.Building))
                    continue;
                // Only the resource with the most available goods is tried at each crate; when it
                // can't go anywhere the next crate is tried.
                ResourceDef resource = source.MostAvailable();
                if (resource == null)
                    continue;
                // A hauler only unloads into its own depot; a builder uses the nearest depot, with
                // the workplace passed along.
                Building depot = workplace.Def.IsHaulerBase ? OwnDepotFor(village, workplace, resource) : village.NearestDepot(resource, source.Building.EntryTile, workplace);
                if (depot == null)
                    continue;
                // The amount is the smallest of capacity, crate stock and depot room: capacity 10,
                // 4 available and 25 room gives 4.
                float amount = Math.Min(capacity, Math.Min(source.Available(resource), RoomFor(village, depot, resource)));
                if (amount <= Epsilon)
                    continue;
                // The reservation keeps other Evtador from taking the same goods before this one
                // arrives.
                source.Reserve(resource, amount);
                mimo.TaskResource = resource;
                mimo.TaskAmount = amount;
                mimo.PickupPlace = source.Building;
                mimo.ConstructionSite = null;
                mimo.DepositPlace = depot;
                mimo.WorkTarget = source.Building.EntryTile;
                mimo.WorkStep = WorkStep.GoingToPickup;
                return true;
            }
            // Returns false when no crate yields a load. ChooseTask ignores this for builders, who
            // then simply idle until the next tick.
            return false;
        }

        // Empties the nearest draining storage in range: into the hauler's own depot, or, when
        // the hauler's own depot is the one draining, into the nearest other depot.
        private static bool TryEvacuateDraining(Village village, Mimo mimo, float cart)
        {
            Building workplace = mimo.Workplace;
            IReadOnlyList<Storage> storages = village.Storages;
            Storage bestSource = null;
            ResourceDef bestResource = null;
            Building bestDepot = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage source = storages[i];
                if (source.DrainingCount == 0 || !village.IsInHaulerRange(workplace, source.Building))
                    continue;
                int distance = source.Building.EntryTile.ChebyshevDistance(mimo.Tile);
                // Storages no closer than the best so far are skipped, so on equal distance the
                // earlier one in the list wins.
                if (distance >= bestDistance)
                    continue;
                // Only the first draining slot that has goods and a destination is used; the break
                // ends the slot search for this storage.
                for (int slot = 0; slot < source.TypeSlotCount; slot++)
                {
                    ResourceDef resource = source.IsDraining(slot) ? source.TypeAt(slot) : null;
                    if (resource == null || source.Available(resource) <= Epsilon)
                        continue;
                    // From another building the load goes to the hauler's own depot. When the
                    // workplace itself drains, the nearest other depot is used instead. When the
                    // own depot has no room for another building's goods, that slot is skipped.
                    Building depot = source.Building != workplace ? OwnDepotFor(village, workplace, resource) : null;
                    if (depot == null && source.Building == workplace)
                        depot = village.NearestDepot(resource, source.Building.EntryTile, workplace);
                    // Excluding the source as destination stops goods from being moved back into
                    // the storage they came from.
                    if (depot == null || depot == source.Building || RoomFor(village, depot, resource) <= Epsilon)
                        continue;
                    bestSource = source;
                    bestResource = resource;
                    bestDepot = depot;
                    // bestDistance only shrinks once a usable slot is found, so a near storage
                    // with nothing movable does not block farther ones.
                    bestDistance = distance;
                    break;
                }
            }
            if (bestSource == null)
                return false;

            // Room was already checked above Epsilon, so the amount is positive and at most one
            // cart.
            float amount = Math.Min(cart, Math.Min(bestSource.Available(bestResource), RoomFor(village, bestDepot, bestResource)));
            bestSource.Reserve(bestResource, amount);
            mimo.TaskResource = bestResource;
            mimo.TaskAmount = amount;
            mimo.PickupPlace = bestSource.Building;
            mimo.ConstructionSite = null;
            mimo.DepositPlace = bestDepot;
            mimo.WorkTarget = bestSource.Building.EntryTile;
            mimo.WorkStep = WorkStep.GoingToPickup;
            return true;
        }

        // Brings a cart load to the hauler's depot from the fullest depot in range, choosing the
        // resource with the largest fill gap. Exact ties break on the lowest building id.
        internal static bool TryBalanceStorages(Village village, Mimo mimo, float cart)
        {
            SimulationSettings settings = village.Settings;
            Building workplace = mimo.Workplace;
            // Only the hauler's own depot can receive; balancing always pulls toward it.
            Storage receiver = workplace?.Storage;
            if (receiver == null || !workplace.Def.IsDepot)
                return false;

            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            IReadOnlyList<Storage> all = village.Storages;
            Storage bestSource = null;
            ResourceDef bestResource = null;
            float bestGap = 0f;
            // Resources are taken in definition order. Because a later gap must beat the best by
            // more than Epsilon, the earlier resource wins near-ties.
            for (int i = 0; i < resources.Count; i++)
            {
                ResourceDef resource = resources[i];
                if (!IsBalanced(receiver, resource))
                    continue;
                float receiverFill = BalanceFill(village, receiver, resource);
                Storage sender = null;
                float senderFill = 0f;
                for (int j = 0; j < all.Count; j++)
                {
                    Storage candidate = all[j];
                    if (candidate == receiver || !IsBalanced(candidate, resource) || !village.IsInHaulerRange(workplace, candidate.Building))
                        continue;
                    float fill = BalanceFill(village, candidate, resource);
                    // The fullest store in range becomes the sender. Fills within Epsilon of each
                    // other count as equal, and the lower building id then wins.
                    if (sender == null || fill > senderFill + Epsilon || (fill > senderFill - Epsilon && candidate.Building.Id < sender.Building.Id))
                    {
                        sender = candidate;
                        senderFill = fill;
                    }
                }
                if (sender == null)
                    continue;
                // Fills include goods already on their way. A receiver fuller than every sender
                // gives a negative gap, which fails the next check.
                float gap = senderFill - receiverFill;
                if (gap < settings.HaulerBalanceMinFillGap - Epsilon || gap <= bestGap + Epsilon)
                    continue;
                float senderCapacity = BalanceCapacity(sender, resource), receiverCapacity = BalanceCapacity(receiver, resource);
                // Skip when the amount that would even the two out is below the minimum number of loads.
                if (gap * senderCapacity * receiverCapacity / (senderCapacity + receiverCapacity) < settings.HaulerBalanceMinLoads * cart - Epsilon)
                    continue;
                // The sender must hold a full cart, since the task always moves exactly one cart.
                if (sender.Available(resource) < cart - Epsilon)
                    continue;
                // The receiver's free room, less what is already coming for that resource (or for
                // everything in an untyped store), must also fit a full cart.
                if (receiver.FreeFor(resource) - Incoming(village, receiver, receiver.IsTyped ? resource : null) < cart - Epsilon)
                    continue;
                bestGap = gap;
                bestSource = sender;
                bestResource = resource;
            }
            if (bestSource == null)
                return false;

            bestSource.Reserve(bestResource, cart);
            mimo.TaskResource = bestResource;
            mimo.TaskAmount = cart;
            mimo.PickupPlace = bestSource.Building;
            mimo.ConstructionSite = null;
            mimo.DepositPlace = workplace;
            mimo.WorkTarget = bestSource.Building.EntryTile;
            mimo.WorkStep = WorkStep.GoingToPickup;
            return true;
        }

        // Carry capacity scaled by the best researched cart.
        internal static float HaulerLoad(Village village)
            => village.Settings.CarryCapacity * (village.HasSkill(ResearchSkill.Oxen) ? village.Settings.OxCartCapacityFactor : village.HasSkill(ResearchSkill.Wheel) ? village.Settings.HaulerCapacityFactor : 1f);

        private static bool TryWorkOn(Village village, Mimo mimo, Building site)
        {
            // A fully delivered site needs labour, not goods, so the builder goes to build if the
            // per-site cap allows.
            if (site.IsFullyDelivered)
            {
                if (BuildersAt(village, site) >= village.Settings.MaxBuildersPerSite)
                    return false;
                mimo.ConstructionSite = site;
                mimo.WorkTarget = site.EntryTile;
                mimo.WorkStep = WorkStep.GoingToSite;
                return true;
            }

            bool anyMissing = false;
            ResourceAmount[] cost = site.Def.Cost;
            // Cost entries are tried in order, and the first missing one that has a storage
            // holding it is fetched.
            for (int needIndex = 0; needIndex < cost.Length; needIndex++)
            {
                float want = site.Missing(needIndex);
                if (want <= Epsilon)
                    continue;
                anyMissing = true;
                ResourceDef resource = village.Definitions.Resource(cost[needIndex].ResourceId);
                Building source = NearestStorageWith(village, resource, mimo);
                if (source == null)
                    continue;
                // Builders fetch at most CarryCapacity, capped by what the site still wants and
                // what the storage can give.
                float amount = Math.Min(village.Settings.CarryCapacity, Math.Min(want, village.Usable(source.Storage, resource)));
                source.Storage.Reserve(resource, amount);
                // Booking the amount as incoming lets other builders see less missing and fetch
                // something else.
                site.AddIncoming(needIndex, amount);
                site.IsWaitingForMaterials = false;
                mimo.TaskResource = resource;
                mimo.TaskAmount = amount;
                mimo.PickupPlace = source;
                mimo.ConstructionSite = site;
                mimo.DepositPlace = site;
                mimo.WorkTarget = source.EntryTile;
                mimo.WorkStep = WorkStep.GoingToPickup;
                return true;
            }
            // The waiting flag is set only when goods are missing but no storage offers them. When
            // every need is already booked, the flag is left alone and the next site is tried.
            if (anyMissing)
                site.IsWaitingForMaterials = true;
            return false;
        }

        // Evtador on their way to or working at this site.
        private static int BuildersAt(Village village, Building site)
        {
            // Only Evtador walking to or working at the site count; those fetching materials for
            // it do not, nor does the Mimo asking, whose step is still None.
            int count = 0;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo other = evtador[i];
                if (other.ConstructionSite == site && (other.WorkStep == WorkStep.GoingToSite || other.WorkStep == WorkStep.Constructing))
                    count++;
            }
            return count;
        }

        internal static Building NearestStorageWith(Village village, ResourceDef resource, Mimo mimo)
        {
            IReadOnlyList<Storage> storages = village.Storages;
            Building haulerBase = HaulerBase(mimo);
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < storages.Count; i++)
            {
                if (village.Usable(storages[i], resource) <= Epsilon)
                    continue;
                if (!village.IsInHaulerRange(haulerBase, storages[i].Building))
                    continue;
                // Distance is measured from where the Mimo stands, not from its base.
                int distance = storages[i].Building.EntryTile.ChebyshevDistance(mimo.Tile);
                // A storage draining this resource is taken before any nearer one.
                if (storages[i].IsDraining(resource))
                    distance -= DrainingPriority;
                // Strict comparison keeps the earlier storage on equal distance.
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = storages[i].Building;
                }
            }
            return best;
        }

        // Carries what a production site holds above the kept fill to a depot with room.
        private static bool TryHaulSurplus(Village village, Mimo mimo, bool hauler)
        {
            Building workplace = mimo.Workplace;
            SimulationSettings settings = village.Settings;
            // keptFill is the fraction of a production site's capacity left in place; haulers and
            // others use separate settings.
            float keptFill = hauler ? settings.HaulerSurplusAboveFill : settings.SurplusAboveFill;
            float cart = hauler ? HaulerLoad(village) : settings.CarryCapacity;
            // Haulers skip trips below HaulerMinLoad; anyone else accepts any load above Epsilon.
            float minLoad = hauler ? settings.HaulerMinLoad : Epsilon;

            IReadOnlyList<Storage> storages = village.Storages;
            Storage bestSource = null;
            Building bestDepot = null;
            float bestSurplus = 0f;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage source = storages[i];
                if (!source.Building.Def.IsProductionSite || !village.IsInHaulerRange(workplace, source.Building))
                    continue;
                float surplus = Surplus(source, keptFill);
                // bestSurplus starts at zero, so only sites with positive surplus are candidates,
                // and a site must beat the best by more than Epsilon.
                if (surplus <= bestSurplus + Epsilon)
                    continue;
                ResourceDef candidateResource = source.MostAvailable();
                // A hauler brings it to its own depot; anyone else to the nearest depot.
                Building depot = candidateResource == null ? null : hauler ? OwnDepotFor(village, workplace, candidateResource) : village.NearestDepot(candidateResource, source.Building.EntryTile, workplace);
                if (depot == null)
                    continue;
                bestSurplus = surplus;
                bestSource = source;
                bestDepot = depot;
            }
            if (bestSource == null)
                return false;

            ResourceDef resource = bestSource.MostAvailable();
            // Surplus is over all goods in the site, while the trip moves one resource: Total 80,
            // 10 reserved, keptFill 0.5 and capacity 100 give a surplus of 20, capped to cart 15
            // and to that resource's stock.
            float amount = Math.Min(cart, Math.Min(bestSurplus, bestSource.Available(resource)));
            amount = Math.Min(amount, RoomFor(village, bestDepot, resource));
            // A short load returns false, which lets ChooseTask fall through to balancing.
            if (amount < minLoad)
                return false;

            bestSource.Reserve(resource, amount);
            mimo.TaskResource = resource;
            mimo.TaskAmount = amount;
            mimo.PickupPlace = bestSource.Building;
            mimo.ConstructionSite = null;
            mimo.DepositPlace = bestDepot;
            mimo.WorkTarget = bestSource.Building.EntryTile;
            mimo.WorkStep = WorkStep.GoingToPickup;
            return true;
        }

        // The hauler's own depot, if it is built and has room for the resource.
        private static Building OwnDepotFor(Village village, Building own, ResourceDef resource)
        {
            // HasRoomFor alone is not enough; RoomFor also subtracts goods already heading there.
            if (own == null || own.Storage == null || !own.Def.IsDepot || own.IsUnderConstruction || !own.Storage.HasRoomFor(resource))
                return null;
            return RoomFor(village, own, resource) <= Epsilon ? null : own;
        }

        // Free room less what's already on its way there.
        private static float RoomFor(Village village, Building depot, ResourceDef resource)
        {
            Storage storage = depot.Storage;
            // A typed store counts only incoming of this resource, while an untyped one counts all
            // incoming, because every resource shares its capacity.
            return storage.FreeFor(resource) - Incoming(village, storage, storage.IsTyped ? resource : null);
        }

        /// <summary>
        /// Markets never take part in balancing, in either direction.
        /// </summary>
        private static bool IsBalanced(Storage storage, ResourceDef resource) =>
            storage.Building.Def.IsDepot && !storage.Building.Def.IsMarket && storage.Accepts(resource);

        // The capacity that holds this resource: per type for a typed store, the whole otherwise.
        private static float BalanceCapacity(Storage storage, ResourceDef resource)
            => storage.IsTyped ? storage.CapacityPerType : storage.Capacity;

        // How full this store is and what's on its way there, as a fraction of what holds this
        // resource.
        private static float BalanceFill(Village village, Storage storage, ResourceDef resource)
        {
            float capacity = BalanceCapacity(storage, resource);
            // A store with no capacity for the resource reads as full (1).
            if (capacity <= Epsilon)
                return 1f;
            // Reserved goods are already promised elsewhere, so they don't count toward fill. For
            // example, a typed store with CapacityPerType 50, 20 stored, 5 reserved and 10
            // incoming gives (15 + 10) / 50 = 0.5.
            float stored = storage.IsTyped ? storage.Get(resource) - storage.Reserved(resource) : storage.Total - storage.ReservedTotal;
            return (stored + Incoming(village, storage, storage.IsTyped ? resource : null)) / capacity;
        }

        private static float Incoming(Village village, Storage storage, ResourceDef resource)
        {
            float incoming = 0f;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                // Trips to a construction site are booked at the site through AddIncoming, so they
                // are left out here.
                if (mimo.DepositPlace != storage.Building || mimo.ConstructionSite != null)
                    continue;
                // Before pickup the booked TaskAmount counts; once PickupPlace is cleared the
                // amount actually carried counts. A null resource means every resource.
                if (mimo.PickupPlace != null)
                {
                    if (resource == null || mimo.TaskResource == resource)
                        incoming += mimo.TaskAmount;
                }
                else if (mimo.CarriedResource != null && (resource == null || mimo.CarriedResource == resource))
                {
                    incoming += mimo.CarriedAmount;
                }
            }
            return incoming;
        }

        // Brings fuel or input from the nearest storage to the emptiest supply target.
        internal static bool TryResupply(Village village, Mimo mimo, float capacity, bool campfiresOnly)
        {
            SimulationSettings settings = village.Settings;
            // The target is chosen by CampfireSystem; passing the hauler base (null for
            // non-haulers) carries the range rule into that choice.
            Building target = CampfireSystem.EmptiestSupplyTarget(village, settings.HaulerMinLoad, HaulerBase(mimo), campfiresOnly);
            if (target == null)
                return false;
            ResourceDef resource = target.SupplyResource;
            Building source = NearestStorageWith(village, resource, mimo);
            if (source == null)
                return false;
            // The load is capped by capacity, the target's shortfall and what the source can give.
            float amount = Math.Min(capacity, Math.Min(target.MissingSupply, village.Usable(source.Storage, resource)));
            // A workplace leaves a reserve in the village and takes at least one craft's worth.
            if (!target.IsCampfire)
            {
                // A workplace also leaves CraftKeepInputInVillage in storage, which can push the
                // amount negative; the Epsilon check below then rejects it.
                float available = village.AvailableInStorages(resource) - settings.CraftKeepInputInVillage;
                amount = Math.Min(amount, available);
                float wanted = resource == target.Def.Craft.Fuel ? target.Def.Craft.FuelAmount : target.Def.Craft.InputAmount;
                // With FuelAmount 4 and a shortfall of 10, a possible 3 is rejected. With a
                // shortfall of 2, a load of 2 is accepted.
                if (amount < Math.Min(wanted, target.MissingSupply) - Epsilon)
                    return false;
            }
            if (amount <= Epsilon)
                return false;
            source.Storage.Reserve(resource, amount);
            // The booking keeps other Evtador from supplying the same shortfall.
            target.AddSupplyIncoming(resource, amount);
            mimo.TaskResource = resource;
            mimo.TaskAmount = amount;
            mimo.PickupPlace = source;
            mimo.ConstructionSite = null;
            mimo.DepositPlace = target;
            mimo.WorkTarget = source.EntryTile;
            mimo.WorkStep = WorkStep.GoingToPickup;
            return true;
        }

        private static float Surplus(Storage storage, float keptFill) =>
            storage.Total - storage.ReservedTotal - keptFill * storage.Capacity;

        private static void PickUp(Mimo mimo)
        {
            Storage storage = mimo.PickupPlace.Storage;
            ResourceDef resource = mimo.TaskResource;
            // The whole reservation is released before taking, so none of it lingers when the
            // store holds less than booked.
            storage.Unreserve(resource, mimo.TaskAmount);
            float taken = storage.Take(resource, mimo.TaskAmount);
            mimo.PickupPlace = null;

            Building site = mimo.ConstructionSite;
            if (site != null)
            {
                // The part not obtained is taken off the site's incoming booking, so other
                // builders can fetch it.
                site.RemoveIncoming(site.CostIndex(resource), mimo.TaskAmount - taken);
                // With ConstructionSite cleared, Deposit later skips the site branch and the goods
                // go to DepositPlace's supply or storage instead.
                if (!site.IsConstructionSite)
                    mimo.ConstructionSite = null; // the site closed
            }
            Building depositTo = mimo.DepositPlace;
            // The shortfall is likewise returned to the supply target's booking.
            if (depositTo != null && site == null && depositTo.WantsSupply(resource))
                depositTo.AddSupplyIncoming(resource, -(mimo.TaskAmount - taken));
            // TaskAmount now matches the real load, which Deposit uses to clear bookings.
            mimo.TaskAmount = taken;
            if (taken <= Epsilon)
            {
                // An empty pickup ends the task without walking to DepositPlace.
                StopTask(mimo);
                return;
            }
            mimo.CarriedResource = resource;
            mimo.CarriedAmount += taken;
            mimo.WorkTarget = mimo.DepositPlace.EntryTile;
            mimo.WorkStep = WorkStep.GoingToStorage;
        }

        private static void Deposit(Village village, Mimo mimo)
        {
            Building depositTo = mimo.DepositPlace;
            Building site = mimo.ConstructionSite;
            if (site != null && site == depositTo && site.IsConstructionSite)
            {
                // Deliver receives both what is carried and what was booked, and returns what the
                // site accepted; that part counts as used production.
                float delivered = site.Deliver(site.CostIndex(mimo.CarriedResource), mimo.CarriedAmount, mimo.TaskAmount);
                mimo.CarriedAmount -= delivered;
                village.Production.RecordUse(mimo.CarriedResource, delivered);
            }
            else if (depositTo.WantsSupply(mimo.CarriedResource))
            {
                // The booking is cleared by TaskAmount whether or not the target accepts all of
                // it.
                depositTo.AddSupplyIncoming(mimo.CarriedResource, -mimo.TaskAmount);
                float added = depositTo.AcceptSupply(mimo.CarriedResource, mimo.CarriedAmount);
                mimo.CarriedAmount -= added;
                // Only campfire supply counts as use here; workplace input is recorded elsewhere
                // or not at all.
                if (depositTo.IsCampfire)
                    village.Production.RecordUse(mimo.CarriedResource, added);
            }
            else if (depositTo.Storage != null)
            {
                mimo.CarriedAmount -= depositTo.Storage.Add(mimo.CarriedResource, mimo.CarriedAmount);
            }
            // Tiny remainders are zeroed. A larger remainder stays in hand, and ChooseTask's first
            // branch delivers it on the next tick.
            if (mimo.CarriedAmount <= Epsilon)
            {
                mimo.CarriedAmount = 0f;
                mimo.CarriedResource = null;
            }
            mimo.TaskResource = null;
            mimo.TaskAmount = 0f;
            mimo.ConstructionSite = null;
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
        }

        // A carried load goes to a reachable site that still lacks it (when toSites is set).
        // A hauler then brings it to its own depot, or else to the nearest depot or storage
        // taking it back. Anyone else feeds a supply target wanting it, or else the nearest
        // depot or storage taking it back.
        internal static void DeliverLoad(Village village, Mimo mimo, bool toSites)
        {
            ResourceDef resource = mimo.CarriedResource;
            IReadOnlyList<Building> buildings = village.Buildings;
            for (int i = 0; toSites && i < buildings.Count; i++)
            {
                Building site = buildings[i];
                if (!site.IsConstructionSite || !village.CanBuilderReach(mimo.Workplace, site))
                    continue;
                int needIndex = site.CostIndex(resource);
                if (needIndex < 0)
                    continue;
                float missing = site.Missing(needIndex);
                if (missing <= Epsilon)
                    continue;
                // At most the site's shortfall is booked. Any rest stays carried and is delivered
                // after this trip.
                float amount = Math.Min(missing, mimo.CarriedAmount);
                site.AddIncoming(needIndex, amount);
                mimo.TaskResource = resource;
                mimo.TaskAmount = amount;
                mimo.ConstructionSite = site;
                GoDeposit(mimo, site);
                return;
            }
            Building own = HaulerBase(mimo);
            if (own != null)
            {
                // The own depot is used if HasRoomFor allows, without subtracting incoming.
                // Otherwise the nearest depot, then the nearest storage taking the resource back.
                Building depot = own.Storage != null && own.Storage.HasRoomFor(resource) ? own : village.NearestDepot(resource, mimo.Tile, own) ?? village.NearestStorageTakingBack(resource, mimo.Tile, own);
                // With nowhere to go, the hauler keeps carrying and WorkStep stays None, so it
                // tries again next tick.
                if (depot != null)
                    GoDeposit(mimo, depot);
                // Haulers return here, so the supply search below only ever runs for non-haulers.
                return;
            }
            // Builders (toSites set) never feed supply targets here.
            Building supply = toSites ? null : CampfireSystem.NearestSupplyWanting(village, resource, mimo.Tile, own);
            if (supply != null)
            {
                float amount = Math.Min(supply.MissingSupplyOf(resource), mimo.CarriedAmount);
                supply.AddSupplyIncoming(resource, amount);
                mimo.TaskResource = resource;
                mimo.TaskAmount = amount;
                mimo.ConstructionSite = null;
                GoDeposit(mimo, supply);
                return;
            }
            // Neither TaskResource nor TaskAmount is set for these trips; with PickupPlace left
            // null, Incoming counts them by CarriedAmount.
            Building deposit = village.NearestDepot(resource, mimo.Tile, own) ?? village.NearestStorageTakingBack(resource, mimo.Tile, own);
            if (deposit != null)
                GoDeposit(mimo, deposit);
        }

        private static Building HaulerBase(Mimo mimo) =>
            mimo.Workplace != null && mimo.Workplace.Def.IsHaulerBase ? mimo.Workplace : null;

        private static void GoDeposit(Mimo mimo, Building place)
        {
            mimo.DepositPlace = place;
            // The pickup steps are skipped and the Mimo walks straight to the deposit with what it
            // carries.
            mimo.WorkTarget = place.EntryTile;
            mimo.WorkStep = WorkStep.GoingToStorage;
        }

        private static void Construct(Village village, Mimo mimo)
        {
            Building building = mimo.ConstructionSite;
            if (building.IsConstructionSite)
            {
                // When the work completes, CompleteConstruction presumably ends the site state, so
                // the final check stops this builder on the same tick.
                building.AddConstructionWork(village.Settings.ConstructionWorkPerTick);
                if (building.IsConstructionWorkDone)
                    village.CompleteConstruction(building);
            }
            else if (building.IsRenovating)
            {
                // Each builder at a renovation subtracts its own work per tick, so several
                // builders finish sooner.
                building.RenovationLeft -= village.Settings.ConstructionWorkPerTick;
                if (building.RenovationLeft <= 0f)
                {
                    building.RenovationLeft = 0f;
                    // The 2 stands for the restored look, as the inline note says.
                    building.AgeLook = 2; // restored
                    village.Events.Add(new SimulationEvent(village.Clock.Tick, SimulationEventType.BuildingRenovated, building.Id, building.Def.Id, 1));
                }
            }
            // Any builder still walking to or at the site stops on its next Step through the
            // checks in Step and here.
            if (!building.IsConstructionSite && !building.IsRenovating)
                StopTask(mimo);
        }

        internal static void StopTask(Mimo mimo)
        {
            // Carried goods are left in hand, and ChooseTask delivers them first once the Mimo
            // works again.
            Village.ReleaseBuilderTask(mimo);
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
            // Resetting StepTicks means a later pickup or deposit starts a fresh countdown.
            mimo.StepTicks = 0;
        }
    }
}
