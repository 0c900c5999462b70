/*
 * Runs the per-tick work of villagers assigned to production buildings: crafting workshops, farms
 * with fields and pens, markets that restock shelves from other storages, and storytellers. Tick
 * first refreshes each building's input buffer size, then drives each working character through a
 * step machine kept on the Mimo itself. Choose picks a job, the character walks, then picks up,
 * processes or deposits, and each finished step returns to WorkStep.None so the next tick chooses
 * again. A pickup reserves stock in the source storage when chosen, and the reservation is
 * released when the goods are taken or the task is stopped. HasWork tells whether a building
 * currently has anything for a worker to do, using the same checks Choose relies on.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems
{
    internal static class ProcessSystem
    {
        /// <summary>
        /// Tolerance for float comparisons: a check such as "x &gt;= 1f - Epsilon" treats 0.99995
        /// as a whole unit, and "x &lt;= Epsilon" treats a leftover of 0.00005 as nothing.
        /// </summary>
        private const float Epsilon = 0.0001f;

        /// <summary>
        /// Called once per simulation tick. The capacity loop comes first so that ChooseCraft,
        /// reached later in the same call, reads this tick's InputCapacity.
        /// </summary>
        public static void Tick(Village village)
        {
            IReadOnlyList<Building> buildings = village.Buildings;
            float inputCapacity = village.Settings.CraftInputCapacity;
            for (int i = 0; i < buildings.Count; i++)
            {
                // Only buildings whose craft takes an input get a buffer; every other building is
                // set to 0 each tick, so no earlier value survives.
                buildings[i].InputCapacity = buildings[i].Def.Craft != null && buildings[i].Def.Craft.Input != null
                    ? inputCapacity
                    : 0f;
            }

            // Characters are stepped in list order, each at most once per tick.
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building workplace = mimo.Workplace;
                // Workers of unfinished buildings are skipped with their task state left
                // untouched.
                if (workplace == null || workplace.IsUnderConstruction)
                {
                    continue;
                }
                // A storyteller needs no storage; any other process building without storage has
                // nothing to hold or draw from, so its workers are skipped.
                if (!workplace.Def.IsProcess || (workplace.Storage == null && !workplace.Def.TellsStories))
                {
                    continue;
                }

                // Only a character on a working shift works; at any other time a task
                // in progress is dropped.
                if (mimo.Activity != MimoActivity.Working)
                {
                    if (mimo.WorkStep != WorkStep.None)
                    {
                        // Stopping rather than pausing means the next shift begins from Choose
                        // with a fresh decision.
                        StopTask(mimo);
                    }
                    continue;
                }

                // Dining comes first: while a meal place is set, the work waits.
                if (mimo.MealPlace != null)
                {
                    // The task step is not reset, so the work resumes where it stopped once the
                    // meal place is cleared.
                    continue;
                }

                Step(village, mimo, workplace);
            }
        }

        /// <summary>
        /// Storytellers only need to be built and ignore the player's pause; every other kind also
        /// needs storage and must not be paused. Then the building kind decides which check
        /// applies.
        /// </summary>
        public static bool HasWork(Village village, Building building)
        {
            if (building.Def.TellsStories)
            {
                return !building.IsUnderConstruction;
            }
            if (building.IsUnderConstruction || building.Storage == null || village.IsPausedByPlayer(building))
            {
                return false;
            }
            if (building.Def.IsMarket)
            {
                // A market has work as soon as one shelf has something to fetch and a source in
                // range; the out values are discarded.
                for (int slot = 0; slot < building.Storage.TypeSlotCount; slot++)
                {
                    Building source;
                    float amount;
                    if (MarketWant(village, building, slot, out source, out amount) != null)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (building.Def.Farm != null)
            {
                return FarmHasWork(village, building);
            }
            // A crop building is a single field checked on its own, without the farm's water
            // condition that FarmHasWork applies.
            if (building.Def.Crop != null)
            {
                return NeedsHarvest(building) || NeedsSowing(village, building) || NeedsWater(building);
            }
            if (building.Def.Herd != null)
            {
                // A pen has work once at least one whole unit of output is ready.
                return building.OutputReady >= 1f - Epsilon;
            }
            // Any other kind has work only if it crafts and CanCraft passes.
            return building.Def.Craft != null && CanCraft(village, building);
        }

        /// <summary>
        /// Advances one character by one step of its task.
        /// </summary>
        private static void Step(Village village, Mimo mimo, Building workplace)
        {
            // A task is cancelled only when the unreachable destination is the current work
            // target; an unreachable destination that differs from it does not stop the task.
            if (mimo.WorkStep != WorkStep.None && mimo.Destination == mimo.WorkTarget
                && mimo.IsDestinationUnreachable)
            {
                StopTask(mimo);
                return;
            }
            switch (mimo.WorkStep)
            {
                case WorkStep.None:
                    Choose(village, mimo, workplace);
                    break;

                case WorkStep.GoingToInput:
                    if (mimo.IsAt(mimo.PickupPlace))
                    {
                        // Arrival only starts the pickup timer. Example: with PickupTicks 3 the
                        // counter goes 2, 1, 0 over the next three ticks and TakeInput runs on the
                        // third; a setting of 0 or less still costs one tick, since the decrement
                        // comes before the check.
                        mimo.WorkStep = WorkStep.TakingInput;
                        mimo.StepTicks = village.Settings.PickupTicks;
                    }
                    break;

                case WorkStep.TakingInput:
                    if (--mimo.StepTicks <= 0)
                    {
                        TakeInput(village, mimo);
                    }
                    break;

                case WorkStep.GoingToWork:
                    // The work building is looked up again each tick; for farms it is found by
                    // matching WorkTarget to a plot's entry tile, and null means no plot matches.
                    Building workBuilding = WorkBuilding(mimo, workplace);
                    if (workBuilding == null)
                    {
                        StopTask(mimo);
                    }
                    else if (mimo.IsAt(workBuilding))
                    {
                        // Arrive also processes on the arrival tick, so no tick passes idle
                        // between walking and working.
                        Arrive(village, mimo, workplace, workBuilding);
                    }
                    break;

                case WorkStep.Processing:
                    Process(village, mimo, workplace);
                    break;

                case WorkStep.GoingToStorage:
                    if (mimo.IsAt(mimo.DepositPlace))
                    {
                        // The deposit follows the same countdown as the pickup, using
                        // DepositTicks.
                        mimo.WorkStep = WorkStep.Depositing;
                        mimo.StepTicks = village.Settings.DepositTicks;
                    }
                    break;

                case WorkStep.Depositing:
                    if (--mimo.StepTicks <= 0)
                    {
                        Deposit(mimo);
                    }
                    break;
            }
        }

        /// <summary>
        /// Decides the next task for an idle character. A carried load is dealt with before the
        /// pause check, so unloading goes on while the workplace is paused, and only after that
        /// does the workplace kind pick the job.
        /// </summary>
        private static void Choose(Village village, Mimo mimo, Building workplace)
        {
            BuildingDef def = workplace.Def;
            ResourceDef carried = mimo.CarriedResource;
            if (mimo.CarriedAmount > Epsilon && carried != null)
            {
                // A market takes any load its storage accepts, shelving what the worker brought.
                if (def.IsMarket && workplace.Storage.Accepts(carried))
                {
                    GoDeposit(mimo, workplace);
                    return;
                }
                // A load the workplace neither uses nor makes goes to the nearest depot, or else
                // to a storage that takes it back. With neither, the character stays idle this
                // tick and tries again on the next.
                if (!IsOwnLoad(def, carried))
                {
                    Building dropoff = village.NearestDepot(carried, mimo.Tile, null) ?? village.NearestStorageTakingBack(carried, mimo.Tile, null);
                    if (dropoff != null)
                    {
                        GoDeposit(mimo, dropoff);
                    }
                    return;
                }
                if (def.Farm != null)
                {
                    // With no field or pen given, FarmDepositPlace can only return the farm's own
                    // storage, so a full farm leaves the character holding the load.
                    Building place = FarmDepositPlace(village, mimo, workplace, null, carried);
                    if (place != null)
                    {
                        GoDeposit(mimo, place);
                    }
                    return;
                }
            }
            // The player's pause holds every kind of work.
            if (village.IsPausedByPlayer(workplace))
            {
                return;
            }
            // A craft worker carrying its own input or fuel falls through to here, and ChooseCraft
            // sends it to the workshop to hand that supply over.
            if (def.Craft != null)
            {
                ChooseCraft(village, mimo, workplace);
            }
            else if (def.Farm != null)
            {
                ChooseFarm(village, mimo, workplace);
            }
            else if (def.TellsStories)
            {
                GoToWork(mimo, workplace);
            }
            else if (def.IsMarket)
            {
                ChooseMarket(village, mimo, workplace);
            }
        }

        // Returns the type one shelf asks for, the nearest source in range holding it, and how much
        // to fetch: what the shelf lacks, capped by free space, the source's usable stock and one carry.
        // Null when the shelf needs less than one unit or no source in range holds the type.
        private static ResourceDef MarketWant(Village village, Building market, int slot, out Building source, out float amount)
        {
            source = null;
            amount = 0f;
            Storage supply = market.Storage;
            // A character not on the staff list arrives with slot -1 and gets null here.
            if (slot < 0 || slot >= supply.TypeSlotCount)
            {
                return null;
            }
            ResourceDef resource = supply.TypeAt(slot);
            if (resource == null)
            {
                return null;
            }
            float capacity = supply.CapacityPerType;
            float holding = supply.Get(resource);
            // Example: a capacity of 20 per type, 12.5 held and 6 free for the type gives want =
            // min(7.5, 6) = 6.
            float want = Math.Min(capacity - holding, supply.FreeFor(resource));
            if (want < 1f - Epsilon)
            {
                return null;
            }
            IReadOnlyList<Storage> storages = village.Storages;
            int range = village.Settings.ResourceSourceRange;
            int best = int.MaxValue;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage storage = storages[i];
                Building building = storage.Building;
                // Neither this market nor any other market is used as a source, and a storage
                // qualifies only with at least one usable unit of the type.
                if (building == market || building.Def.IsMarket || village.Usable(storage, resource) < 1f)
                {
                    continue;
                }
                // Measured edge to edge, not by anchor.
                int distance = Village.Gap(market.Origin, market.Width, market.Height, building.Origin, building.Width, building.Height);
                if (distance > range)
                {
                    continue;
                }
                // A source already draining this type ranks ahead of any that isn't.
                int ranked = storage.IsDraining(resource) ? distance - 100000 : distance;
                if (ranked < best)
                {
                    best = ranked;
                    source = building;
                }
            }
            if (source == null)
            {
                return null;
            }
            // Continuing the example, a source with 10 usable and a carry capacity of 4 gives
            // amount = min(6, 10, 4) = 4.
            amount = Math.Min(Math.Min(want, village.Usable(source.Storage, resource)), village.Settings.CarryCapacity);
            return resource;
        }

        /// <summary>
        /// Each market worker restocks one shelf per trip.
        /// </summary>
        private static void ChooseMarket(Village village, Mimo mimo, Building market)
        {
            // The shelf a worker tends is given by their index in the market's worker list.
            int slot = -1;
            IReadOnlyList<Mimo> staff = market.Workers;
            for (int i = 0; i < staff.Count; i++)
            {
                if (ReferenceEquals(staff[i], mimo))
                {
                    slot = i;
                }
            }
            Building source;
            float amount;
            ResourceDef resource = MarketWant(village, market, slot, out source, out amount);
            // The market is flagged lacking only when nothing can be fetched for this worker's
            // shelf, and that shelf has a type set but holds less than one unit; a shelf that is
            // merely below capacity does not count.
            market.IsLackingResources = resource == null && slot >= 0 && slot < market.Storage.TypeSlotCount
                && market.Storage.TypeAt(slot) != null && market.Storage.Get(market.Storage.TypeAt(slot)) < 1f;
            // Example: an amount of 2.7 reserves 2 units, while 3.99995 reserves 4 because Epsilon
            // is added before flooring.
            if (resource != null && amount >= 1f - Epsilon)
            {
                GoPickUp(mimo, source, resource, (float)Math.Floor(amount + Epsilon)); // reserves whole units, the rest waits for the next round
            }
        }

        // The resources a workplace itself uses or makes. Anything else a worker is carrying is a foreign load to take back out.
        private static bool IsOwnLoad(BuildingDef def, ResourceDef resource)
        {
            if (def.Craft != null)
            {
                return resource == def.Craft.Input || resource == def.Craft.Output || (def.Craft.Fuel != null && resource == def.Craft.Fuel);
            }
            FarmSpec farm = def.Farm;
            // For farms a resource counts when the field's crop grows it or the pen's herd gives
            // it.
            return farm != null && (farm.Field.Crop.Grows(resource) || farm.Pen.Herd.Gives(resource));
        }

        /// <summary>
        /// Picks a craft worker's next step from the workshop's buffers and updates the building's
        /// status flags along the way. Crafts without input need only output room. Carried input or
        /// fuel goes straight to the workshop. Full buffers mean work. Otherwise the shortfall is
        /// fetched, unless a delivery is already coming.
        /// </summary>
        private static void ChooseCraft(Village village, Mimo mimo, Building workplace)
        {
            CraftSpec craft = workplace.Def.Craft;
            // IsOutOfRoom is set when storage can't fit one output; IsWaitingForCarriers needs
            // that as well as a depot for the output.
            workplace.IsOutOfRoom = workplace.Storage.Free < craft.OutputAmount - Epsilon;
            workplace.IsWaitingForCarriers = craft.Output != null && workplace.IsOutOfRoom
                && village.NearestDepot(craft.Output, workplace.EntryTile, null) != null;
            if (craft.Input == null)
            {
                workplace.IsLackingResources = workplace.Storage.Free < craft.OutputAmount - Epsilon;
                if (!workplace.IsLackingResources)
                {
                    GoToWork(mimo, workplace);
                }
                return;
            }

            // This check comes before the stock test, so a worker holding supply hands it over
            // even when the buffer already holds enough.
            if (mimo.CarriedResource == craft.Input || (craft.Fuel != null && mimo.CarriedResource == craft.Fuel))
            {
                if (mimo.CarriedAmount > Epsilon)
                {
                    workplace.IsLackingResources = false;
                    GoToWork(mimo, workplace);
                    return;
                }
            }

            bool inputFine = workplace.InputStock >= craft.InputAmount - Epsilon;
            bool fuelFine = craft.Fuel == null || workplace.FuelStock >= craft.FuelAmount - Epsilon;
            if (inputFine && fuelFine)
            {
                workplace.IsLackingResources = workplace.Storage.Free < craft.OutputAmount - Epsilon;
                if (!workplace.IsLackingResources)
                {
                    GoToWork(mimo, workplace);
                }
                return;
            }
            // With supply missing and no room for an output, nothing is fetched and the workshop
            // is marked lacking.
            if (workplace.Storage.Free < craft.OutputAmount - Epsilon)
            {
                workplace.IsLackingResources = true;
                return;
            }

            // Fetch the missing input first, then the missing fuel, unless a delivery of it is already on its way.
            ResourceDef need = inputFine ? craft.Fuel : craft.Input;
            float have = inputFine ? workplace.FuelStock : workplace.InputStock;
            float target = inputFine ? craft.FuelAmount : craft.InputAmount;
            // An incoming delivery of the missing item counts as covered, so the worker waits
            // instead of fetching a second load.
            if ((inputFine ? workplace.FuelStockIncoming : workplace.InputIncoming) > Epsilon)
            {
                workplace.IsLackingResources = false;
                return;
            }
            workplace.IsLackingResources = true;

            // Fetch the shortfall, or up to a full carry while the buffer has room, whichever is bigger;
            // when no store can spare that much, fall back to just the shortfall.
            float shortfall = target - have;
            // Example: InputAmount 3, InputStock 1, CarryCapacity 5 and InputCapacity 10 give a
            // shortfall of 2 and min(5, 9) = 5, so 5 is fetched; if no store can spare 5, the
            // retry asks for 2. Fuel fetches are bounded by the same InputCapacity, with FuelStock
            // as "have".
            float amount = Math.Max(shortfall, Math.Min(village.Settings.CarryCapacity, workplace.InputCapacity - have));
            float keepAside = KeepForSites(village, need);
            Building source = NearestStorageWith(village, need, amount, mimo, keepAside);
            if (source == null && amount > shortfall + Epsilon)
            {
                amount = shortfall;
                source = NearestStorageWith(village, need, amount, mimo, keepAside);
            }
            // With no source the workshop stays flagged lacking, and the worker tries again on a
            // later tick.
            if (source == null)
            {
                return;
            }
            workplace.IsLackingResources = false;
            GoPickUp(mimo, source, need, amount);
        }

        /// <summary>
        /// Priority goes from collecting at a pen with ready output, to harvesting, then watering,
        /// then sowing. Each picks the nearest candidate by Chebyshev distance from the character.
        /// </summary>
        private static void ChooseFarm(Village village, Mimo mimo, Building farm)
        {
            farm.IsLackingResources = false;
            // "IsOutOfRoom" clears once the farm's own storage has room again, "IsWaitingForCarriers" with it.
            if (farm.IsOutOfRoom && farm.Storage != null && farm.Storage.Free > Epsilon)
            {
                farm.IsOutOfRoom = false;
                farm.IsWaitingForCarriers = false;
            }
            // The ?? chain moves to the next task only when no building qualifies for the one
            // before it.
            Building target = NearestPenWithOutput(village, mimo, farm)
                ?? NearestField(village, mimo, farm, FieldTask.Harvest);
            if (target != null)
            {
                GoToWork(mimo, target);
                return;
            }
            target = NearestField(village, mimo, farm, FieldTask.Water)
                ?? NearestField(village, mimo, farm, FieldTask.Sow);
            if (target != null)
            {
                GoToWork(mimo, target);
                return;
            }
            // Nothing to do. A farm counts as lacking resources only when it has no finished plot to work.
            farm.IsLackingResources = !HasFinishedPlot(farm);
        }

        /// <summary>
        /// A built pen with animals counts whether or not the farm has water. A built field counts
        /// only when the farm has water, which is what NearestField requires before it sows or
        /// waters.
        /// </summary>
        private static bool HasFinishedPlot(Building farm)
        {
            List<Building> pens = farm.PenList;
            for (int i = 0; i < pens.Count; i++)
            {
                if (!pens[i].IsUnderConstruction && pens[i].Animals > 0)
                {
                    return true;
                }
            }
            if (!farm.HasWater)
            {
                return false;
            }
            List<Building> fields = farm.FieldList;
            for (int i = 0; i < fields.Count; i++)
            {
                if (!fields[i].IsUnderConstruction)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selects which eligibility test NearestField applies.
        /// </summary>
        private enum FieldTask
        {
            Harvest,
            Water,
            Sow,
        }

        /// <summary>
        /// Returns the nearest built field eligible for the task, or null; on a tie the earlier
        /// field in the list is kept.
        /// </summary>
        private static Building NearestField(Village village, Mimo mimo, Building farm, FieldTask task)
        {
            List<Building> fields = farm.FieldList;
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < fields.Count; i++)
            {
                Building field = fields[i];
                if (field.IsUnderConstruction)
                {
                    continue;
                }
                bool eligible;
                switch (task)
                {
                    case FieldTask.Harvest:
                        // A ripe field qualifies only if its harvest would have somewhere to go.
                        eligible = NeedsHarvest(field) && FarmDepositPlace(village, mimo, farm, field, field.FieldCrop) != null;
                        break;
                    case FieldTask.Water:
                        eligible = farm.HasWater && NeedsWater(field);
                        break;
                    default:
                        eligible = farm.HasWater && NeedsSowing(village, field);
                        break;
                }
                if (!eligible)
                {
                    continue;
                }
                // Chebyshev distance is the larger of the x and y gaps, so a diagonal step counts
                // as one.
                int distance = field.EntryTile.ChebyshevDistance(mimo.Tile);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = field;
                }
            }
            return best;
        }

        private static Building NearestPenWithOutput(Village village, Mimo mimo, Building farm)
        {
            List<Building> pens = farm.PenList;
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < pens.Count; i++)
            {
                Building pen = pens[i];
                // A pen qualifies with at least one whole unit ready and a place to deposit its
                // product.
                if (pen.IsUnderConstruction || pen.OutputReady < 1f - Epsilon
                    || FarmDepositPlace(village, mimo, farm, pen, PenProduct(pen)) == null)
                {
                    continue;
                }
                int distance = pen.EntryTile.ChebyshevDistance(mimo.Tile);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = pen;
                }
            }
            return best;
        }

        /// <summary>
        /// Gives the resource this pen yields: its herd's product for the pen's Specialty.
        /// </summary>
        internal static ResourceDef PenProduct(Building pen)
        {
            return pen.Def.Herd.ProductFor(pen.Specialty).Resource;
        }

        private static void TakeInput(Village village, Mimo mimo)
        {
            // Completes a pickup. The reservation made by GoPickUp is released first, and then
            // Take returns what was actually removed.
            Storage source = mimo.PickupPlace.Storage;
            ResourceDef resource = mimo.TaskResource;
            source.Unreserve(resource, mimo.TaskAmount);
            float taken = source.Take(resource, mimo.TaskAmount);
            mimo.PickupPlace = null;
            mimo.TaskResource = null;
            mimo.TaskAmount = 0f;
            mimo.WorkStep = WorkStep.None;

            // The task fields are cleared before this check, so an empty pickup just leaves the
            // character idle for Choose to retry.
            if (taken <= Epsilon)
            {
                return;
            }
            Building workplace = mimo.Workplace;
            // Workshops record their inputs as used in Craft, and market pickups restock shelves,
            // so only other pickups are recorded as used here.
            if (workplace == null || (!workplace.Def.IsMarket && workplace.Def.Craft == null))
            {
                village.Production.RecordUse(resource, taken);
            }
            // The amount is added to whatever is already carried, and CarriedResource is
            // overwritten with the picked type.
            mimo.CarriedResource = resource;
            mimo.CarriedAmount += taken;
        }

        private static void Arrive(Village village, Mimo mimo, Building workplace, Building target)
        {
            mimo.WorkStep = WorkStep.Processing;
            Process(village, mimo, workplace);
        }

        /// <summary>
        /// Runs one tick of work by building kind; it is called on each tick spent in Processing
        /// and once from Arrive.
        /// </summary>
        private static void Process(Village village, Mimo mimo, Building workplace)
        {
            Building workBuilding = WorkBuilding(mimo, workplace);
            if (workBuilding == null)
            {
                // No plot matches the work target any more, so the character goes back to Choose.
                mimo.WorkStep = WorkStep.None;
                return;
            }
            if (!mimo.IsAt(workBuilding))
            {
                return;
            }
            if (workplace.Def.Craft != null)
            {
                Craft(village, mimo, workplace, workplace.Def.Craft);
            }
            else if (workplace.Def.TellsStories)
            {
                // Nothing to process: the storyteller just stays at the workplace.
            }
            else if (workBuilding.Def.Crop != null)
            {
                Field(village, mimo, workplace, workBuilding, workBuilding.Def.Crop);
            }
            else if (workBuilding.Def.Herd != null)
            {
                Collect(village, mimo, workplace, workBuilding);
            }
            else
            {
                // A work building of no known kind ends the task.
                mimo.WorkStep = WorkStep.None;
            }
        }

        /// <summary>
        /// Non-farm work happens at the workplace itself. For a farm, the plot is found by matching
        /// WorkTarget to entry tiles with fields checked before pens, so a field and a pen sharing
        /// an entry tile resolve to the field.
        /// </summary>
        private static Building WorkBuilding(Mimo mimo, Building workplace)
        {
            if (workplace.Def.Farm == null)
            {
                return workplace;
            }
            List<Building> fields = workplace.FieldList;
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].EntryTile == mimo.WorkTarget)
                {
                    return fields[i];
                }
            }
            List<Building> pens = workplace.PenList;
            for (int i = 0; i < pens.Count; i++)
            {
                if (pens[i].EntryTile == mimo.WorkTarget)
                {
                    return pens[i];
                }
            }
            return null;
        }

        // Hands over any carried supply, then advances the progress towards one output; at
        // MinutesPerOutput the inputs and fuel are used up and the output goes into storage.
        private static void Craft(Village village, Mimo mimo, Building workplace, CraftSpec spec)
        {
            if (spec.Input != null && workplace.WantsSupply(mimo.CarriedResource) && mimo.CarriedAmount > Epsilon)
            {
                // Only the amount AcceptSupply returns leaves the carry; any rest stays with the
                // character.
                mimo.CarriedAmount -= workplace.AcceptSupply(mimo.CarriedResource, mimo.CarriedAmount);
                if (mimo.CarriedAmount <= Epsilon)
                {
                    mimo.CarriedAmount = 0f;
                    mimo.CarriedResource = null;
                }
            }
            // When the handed-over supply still falls short, the worker goes back to Choose to
            // fetch more.
            if ((spec.Input != null && workplace.InputStock < spec.InputAmount - Epsilon)
                || (spec.Fuel != null && workplace.FuelStock < spec.FuelAmount - Epsilon))
            {
                mimo.WorkStep = WorkStep.None;
                return;
            }
            // Progress lives on the character, not on the workshop. Example: MinutesPerOutput 30
            // at a pace of 12 per tick reaches 12, 24, then 36; the third tick makes one output
            // and keeps 6 toward the next.
            mimo.HarvestProgress += village.WorkPace(workplace);
            if (mimo.HarvestProgress < spec.MinutesPerOutput - Epsilon)
            {
                return;
            }
            if (workplace.Storage.Free < spec.OutputAmount - Epsilon)
            {
                // Holds the progress at completion, so the output lands as soon as there is room again.
                mimo.HarvestProgress = spec.MinutesPerOutput;
                mimo.WorkStep = WorkStep.None;
                return;
            }
            // Stocks are consumed only at the moment an output is made, and are clamped at zero.
            mimo.HarvestProgress -= spec.MinutesPerOutput;
            if (spec.Input != null)
            {
                workplace.InputStock = Math.Max(0f, workplace.InputStock - spec.InputAmount);
                village.Production.RecordUse(spec.Input, spec.InputAmount);
            }
            if (spec.Fuel != null)
            {
                workplace.FuelStock = Math.Max(0f, workplace.FuelStock - spec.FuelAmount);
                village.Production.RecordUse(spec.Fuel, spec.FuelAmount);
            }
            workplace.Storage.Add(spec.Output, spec.OutputAmount);
            village.RecordOutput(workplace, spec.Output, spec.OutputAmount);
            mimo.WorkStep = WorkStep.None; // next tick starts the next unit
        }

        // Field tasks go in order: sow a fallow plot when the season allows it and the farm has
        // water, water a thirsty growing crop, otherwise harvest a ripe one, one unit at a time.
        private static void Field(Village village, Mimo mimo, Building farm, Building field, CropSpec spec)
        {
            float pace = village.WorkPace(farm);
            // FieldWork counts sowing minutes. Once SowMinutes is reached the field starts growing
            // from day zero, and FieldWork is reset for the watering that follows.
            if (NeedsSowing(village, field) && farm.HasWater)
            {
                field.FieldWork += pace;
                if (field.FieldWork >= spec.SowMinutes - Epsilon)
                {
                    ResourceDef sowedCrop = field.FieldCrop;
                    // Specialty records the sown crop only when it differs from the spec's default
                    // crop; the default crop leaves it null.
                    field.Specialty = sowedCrop == spec.Crop ? null : sowedCrop;
                    field.CropPhase = CropPhase.Growing;
                    field.GrowthDays = 0;
                    field.FieldWork = 0f;
                    mimo.WorkStep = WorkStep.None;
                }
                return;
            }
            // Watering also adds to FieldWork. The step ends once the field no longer reports
            // needing water; until then the worker keeps watering on the next tick.
            if (NeedsWater(field) && farm.HasWater)
            {
                field.FieldWork += pace;
                if (!NeedsWater(field))
                {
                    mimo.WorkStep = WorkStep.None;
                }
                return;
            }
            ResourceDef resource = field.FieldCrop;
            if (!NeedsHarvest(field))
            {
                // Nothing to harvest here: take what is carried back out.
                DepositHarvest(village, mimo, farm, field, resource);
                return;
            }
            // Carrying a different resource: put that away first.
            if (mimo.CarriedAmount > Epsilon && mimo.CarriedResource != resource)
            {
                DepositHarvest(village, mimo, farm, field, mimo.CarriedResource);
                return;
            }
            // Example: with HarvestMinutesPerUnit 20, a multiplier of 1.5 and a pace of 10,
            // progress grows by 15 per tick and reaches 30 on the second tick, giving one unit and
            // keeping 10.
            mimo.HarvestProgress += village.HarvestMultiplier(resource) * pace;
            if (mimo.HarvestProgress < spec.HarvestMinutesPerUnit - Epsilon)
            {
                return;
            }
            mimo.HarvestProgress -= spec.HarvestMinutesPerUnit;
            // At most one unit is picked per completion, less when the field holds only a
            // fraction.
            float picked = Math.Min(1f, field.CropStock);
            field.CropStock -= picked;
            mimo.CarriedResource = resource;
            mimo.CarriedAmount += picked;
            village.RecordOutput(farm, resource, picked);
            // Emptying the field returns it to fallow, ready to be sown again.
            if (field.CropStock <= Epsilon)
            {
                field.CropStock = 0f;
                field.CropPhase = CropPhase.Fallow;
                field.GrowthDays = 0;
                field.FieldWork = 0f;
            }
            // The load goes out once a full carry is held or the field is no longer ripe, which
            // includes a field that has just been emptied.
            if (mimo.CarriedAmount >= village.Settings.CarryCapacity - Epsilon || field.CropPhase != CropPhase.Ripe)
            {
                DepositHarvest(village, mimo, farm, field, resource);
            }
        }

        // Collects the pen's product one unit at a time, taking it away once a full carry is held or the pen runs out.
        private static void Collect(Village village, Mimo mimo, Building farm, Building pen)
        {
            HerdSpec herd = pen.Def.Herd;
            ResourceDef resource = PenProduct(pen);
            // A different carried resource is taken away first, and collecting resumes on a later
            // trip.
            if (mimo.CarriedAmount > Epsilon && mimo.CarriedResource != resource)
            {
                DepositHarvest(village, mimo, farm, pen, mimo.CarriedResource);
                return;
            }
            if (pen.OutputReady < 1f - Epsilon)
            {
                DepositHarvest(village, mimo, farm, pen, resource);
                return;
            }
            mimo.HarvestProgress += village.WorkPace(farm);
            // Each unit costs that product's MinutesPerOutput of progress, carried over between
            // ticks like in Craft.
            int minutes = herd.ProductFor(resource).MinutesPerOutput;
            if (mimo.HarvestProgress < minutes - Epsilon)
            {
                return;
            }
            mimo.HarvestProgress -= minutes;
            // Exactly one whole unit moves from the pen to the carry per completion.
            pen.OutputReady -= 1f;
            mimo.CarriedResource = resource;
            mimo.CarriedAmount += 1f;
            village.RecordOutput(farm, resource, 1f);
            if (mimo.CarriedAmount >= village.Settings.CarryCapacity - Epsilon || pen.OutputReady < 1f - Epsilon)
            {
                DepositHarvest(village, mimo, farm, pen, resource);
            }
        }

        // Sends carried harvest to the building it came from if it has room, else to the farm, else to the nearest storage of the same type.
        private static void DepositHarvest(Village village, Mimo mimo, Building farm, Building near, ResourceDef resource)
        {
            // The step is reset first, so when no deposit place exists the next Choose takes up
            // the load again.
            mimo.WorkStep = WorkStep.None;
            if (mimo.CarriedAmount <= Epsilon || resource == null)
            {
                return;
            }
            Building deposit = FarmDepositPlace(village, mimo, farm, near, resource);
            // IsOutOfRoom marks a farm whose harvest had nowhere to go, and IsWaitingForCarriers
            // adds that a depot for the resource exists; ChooseFarm clears both once the farm's
            // storage has room.
            farm.IsOutOfRoom = deposit == null;
            farm.IsWaitingForCarriers = deposit == null && village.NearestDepot(resource, mimo.Tile, null) != null;
            if (deposit != null)
            {
                GoDeposit(mimo, deposit);
            }
        }

        private static Building FarmDepositPlace(Village village, Mimo mimo, Building farm, Building near, ResourceDef resource)
        {
            if (near != null && near.Storage != null && near.Storage.HasRoomFor(resource))
            {
                return near;
            }
            if (farm.Storage != null && farm.Storage.HasRoomFor(resource))
            {
                return farm;
            }
            // The last resort, another storage of the same type as the plot, is tried only when a
            // plot with storage was given.
            return near == null || near.Storage == null ? null : village.NearestSameTypeStorage(near, mimo.Tile);
        }

        private static void Deposit(Mimo mimo)
        {
            Building deposit = mimo.DepositPlace;
            if (mimo.CarriedResource != null && deposit != null && deposit.Storage != null)
            {
                // Add returns the amount stored. After a partial deposit the rest stays carried,
                // and the next Choose finds a new place for it.
                mimo.CarriedAmount -= deposit.Storage.Add(mimo.CarriedResource, mimo.CarriedAmount);
            }
            mimo.DepositPlace = null;
            if (mimo.CarriedAmount <= Epsilon)
            {
                mimo.CarriedAmount = 0f;
                mimo.CarriedResource = null;
            }
            mimo.WorkStep = WorkStep.None;
        }

        // A fallow field is worth sowing only while the crop can still finish growing before winter.
        internal static bool NeedsSowing(Village village, Building field)
        {
            return field.CropPhase == CropPhase.Fallow && CanSowNow(village, field.Def.Crop);
        }

        internal static bool CanSowNow(Village village, CropSpec spec)
        {
            if (village.Season == Season.Winter)
            {
                return false;
            }
            // A season length below 1 is treated as 1.
            int seasonLengthDays = village.Settings.SeasonLengthDays < 1 ? 1 : village.Settings.SeasonLengthDays;
            // Example: with Season value 1, 10-day seasons and DayOfSeason 4, (3 - 1) * 10 - 4 =
            // 16 days remain, so a crop with GrowthDays 15 can be sown and one with 16 cannot.
            return (3 - (int)village.Season) * seasonLengthDays - village.DayOfSeason > spec.GrowthDays;
        }

        private static bool NeedsWater(Building field)
        {
            return field.CropPhase == CropPhase.Growing && !field.IsWatered;
        }

        private static bool NeedsHarvest(Building field)
        {
            // A ripe field whose stock is below Epsilon does not count as needing a harvest.
            return field.CropPhase == CropPhase.Ripe && field.CropStock >= Epsilon;
        }

        private static bool FarmHasWork(Village village, Building farm)
        {
            List<Building> fields = farm.FieldList;
            for (int i = 0; i < fields.Count; i++)
            {
                Building field = fields[i];
                if (field.IsUnderConstruction)
                {
                    continue;
                }
                // Unlike NearestField, this check counts a harvest even when no deposit place has
                // room.
                if (NeedsHarvest(field) || (farm.HasWater && (NeedsWater(field) || NeedsSowing(village, field))))
                {
                    return true;
                }
            }
            List<Building> pens = farm.PenList;
            for (int i = 0; i < pens.Count; i++)
            {
                if (!pens[i].IsUnderConstruction && pens[i].OutputReady >= 1f - Epsilon)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CanCraft(Village village, Building workshop)
        {
            CraftSpec craft = workshop.Def.Craft;
            if (workshop.Storage.Free < craft.OutputAmount - Epsilon)
            {
                return false;
            }
            if (craft.Input != null)
            {
                // Example: InputAmount 4, InputStock 1, nothing incoming, 5 usable in the village
                // and 3 kept for sites leaves 2 against a shortfall of 3, so nothing can be
                // crafted.
                if (workshop.InputStock < craft.InputAmount - Epsilon
                    && workshop.InputIncoming <= Epsilon
                    && AvailableInVillage(village, craft.Input) - KeepForSites(village, craft.Input) < craft.InputAmount - workshop.InputStock - Epsilon)
                {
                    return false;
                }
            }
            if (craft.Fuel != null && workshop.FuelStock < craft.FuelAmount - Epsilon
                && workshop.FuelStockIncoming <= Epsilon
                && AvailableInVillage(village, craft.Fuel) - KeepForSites(village, craft.Fuel) < craft.FuelAmount - workshop.FuelStock - Epsilon)
            {
                return false;
            }
            return true;
        }

        // The amount of a resource to hold back for construction sites that need it; nothing while no site does.
        private static float KeepForSites(Village village, ResourceDef resource)
        {
            if (!village.SitesNeed(resource))
            {
                return 0f;
            }
            return village.Settings.CraftKeepInputInVillage;
        }

        // The total usable amount of a resource across every storage in the village.
        private static float AvailableInVillage(Village village, ResourceDef resource)
        {
            float total = 0f;
            IReadOnlyList<Storage> storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                total += village.Usable(storages[i], resource);
            }
            return total;
        }

        // The nearest storage that can spare "amount", or null when holding back "keep" would leave too little in the village.
        private static Building NearestStorageWith(Village village, ResourceDef resource, float amount, Mimo mimo, float keep)
        {
            // The village-wide check runs only when something is kept aside; in addition, each
            // candidate storage must hold the full amount by itself.
            if (keep > 0f && AvailableInVillage(village, resource) - keep < amount - Epsilon)
            {
                return null;
            }
            IReadOnlyList<Storage> storages = village.Storages;
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < storages.Count; i++)
            {
                if (village.Usable(storages[i], resource) < amount - Epsilon)
                {
                    continue;
                }
                int distance = storages[i].Building.EntryTile.ChebyshevDistance(mimo.Tile);
                if (storages[i].IsDraining(resource))
                {
                    distance -= 100000; // a storage already draining this resource ranks ahead of any that isn't
                }
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = storages[i].Building;
                }
            }
            return best;
        }

        private static void GoPickUp(Mimo mimo, Building source, ResourceDef resource, float amount)
        {
            // The reservation is held until TakeInput releases it or StopTask cancels the task.
            source.Storage.Reserve(resource, amount);
            mimo.TaskResource = resource;
            mimo.TaskAmount = amount;
            mimo.PickupPlace = source;
            mimo.WorkTarget = source.EntryTile;
            mimo.WorkStep = WorkStep.GoingToInput;
        }

        private static void GoToWork(Mimo mimo, Building target)
        {
            // The target is the workplace or, for farms, a field or pen; WorkBuilding finds it
            // again later from WorkTarget.
            mimo.WorkTarget = target.EntryTile;
            mimo.WorkStep = WorkStep.GoingToWork;
        }

        private static void GoDeposit(Mimo mimo, Building place)
        {
            // A deposit reserves nothing; on arrival, Deposit adds whatever the target storage
            // accepts.
            mimo.DepositPlace = place;
            mimo.WorkTarget = place.EntryTile;
            mimo.WorkStep = WorkStep.GoingToStorage;
        }

        // Drops the current task. What is carried stays with the character.
        private static void StopTask(Mimo mimo)
        {
            // ReleaseBuilderTask releases the pickup reservation; carried goods stay with the
            // character for the next Choose to handle.
            Village.ReleaseBuilderTask(mimo);
            // DepositPlace is cleared here because a deposit task has no reservation to release.
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
            mimo.StepTicks = 0;
        }
    }
}
