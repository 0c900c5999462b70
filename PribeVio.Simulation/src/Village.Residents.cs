/*
 * Answers what each building produces or harvests, keeps the village-wide per-resource pause
 * flags, sets crops, specialties and harvest zones, fingerprints the simulation state for replays,
 * and adds, places and removes Evtador and their households. Every production question goes
 * through Produces: ProducedResources runs it over Definitions.Resources into a caller's list, and
 * the pause helpers reuse the shared _producedScratch list for that. Pause flags live in
 * _pausedProduction, indexed by ResourceDef.Index and created on first write. AddMimo, RemoveMimo
 * and the household methods keep _evtador, _namesInUse, Relationships and _households in step, and
 * each sets AssignmentsDirty. The storage lookups at the end return the matching storage building
 * nearest by Chebyshev distance.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>Une partie en cours.</summary>
    public sealed partial class Village
    {
        /// <summary>
        /// Ce que produit un bâtiment — sa spécialité s'il l'a choisie, sinon tout ce qu'il donne (réglable).
        /// Un four de potier ne produit pas de bois, un bûcher ne produit que du bois.
        /// </summary>
        public bool Produces(Building building, ResourceDef resource)
        {
            // The cases are tried in a fixed order: herd pens, then farms, then crop fields, then
            // the general rule. A pen produces only the product its herd gives for the current
            // specialty.
            if (building.Def.Herd != null)
            {
                return building.Def.Herd.ProductFor(building.Specialty).Resource == resource;
            }

            if (building.Def.Farm is FarmSpec farm)
            {
                // A crops farm produces what FarmCrop reports. A livestock farm produces its pen
                // herd's product for the specialty. Any other FarmKind produces nothing.
                return building.FarmKind == FarmKind.Crops
                    ? FarmCrop(building) == resource
                    : building.FarmKind == FarmKind.Livestock
                        && farm.Pen.Herd.ProductFor(building.Specialty).Resource == resource;
            }

            if (building.Def.Crop != null)
            {
                // A crop field produces only its FieldCrop, whatever its specialty says.
                return building.FieldCrop == resource;
            }

            // With no specialty, the answer comes from the overload that takes the definition.
            // With a specialty, the building produces exactly that one resource.
            return building.Specialty == null ? Produces(building.Def, resource) : building.Specialty == resource;
        }

        /// <summary>Fills <paramref name="into"/> with every resource this building produces; returns the count.</summary>
        public int ProducedResources(Building building, List<ResourceDef> into)
        {
            // Clearing first means the list holds only this building's products, in the order of
            // Definitions.Resources.
            into.Clear();
            IReadOnlyList<ResourceDef> resources = Definitions.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                if (Produces(building, resources[i]))
                {
                    into.Add(resources[i]);
                }
            }

            // For example, a building whose specialty is set produces one resource, so this
            // returns 1.
            return into.Count;
        }

        /// <summary>
        /// This is the live array, not a copy. It stays null until the first call to
        /// SetProductionPaused.
        /// </summary>
        internal bool[] PausedProductionArray => _pausedProduction;

        /// <summary>Whether the player stopped making this resource, village-wide.</summary>
        public bool IsProductionPaused(ResourceDef resource)
        {
            // A missing array, a null resource, or an index beyond the array all read as not
            // paused, so callers never need to create the array just to ask.
            return _pausedProduction != null && resource != null && resource.Index < _pausedProduction.Length
                && _pausedProduction[resource.Index];
        }

        public void SetProductionPaused(ResourceDef resource, bool paused)
        {
            if (_pausedProduction == null)
            {
                // The array is created here, sized to the resource count at that moment, so
                // reading never has to allocate it.
                _pausedProduction = new bool[Definitions.Resources.Count];
            }

            // The flag belongs to the resource, not to a building, so it affects every building
            // that produces this resource.
            _pausedProduction[resource.Index] = paused;
        }

        /// <summary>True when the building produces something and every resource it produces is paused.</summary>
        public bool IsPausedByPlayer(Building building)
        {
            // This fills the shared _producedScratch list. A building that produces nothing is
            // never reported as paused.
            if (ProducedResources(building, _producedScratch) == 0)
            {
                return false;
            }

            // A single product that is not paused is enough to return false. For example, a
            // building making two resources with only one paused still counts as running.
            for (int i = 0; i < _producedScratch.Count; i++)
            {
                if (!IsProductionPaused(_producedScratch[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Pauses or resumes every resource the building produces.</summary>
        public void SetPausedByPlayer(Building building, bool paused)
        {
            // The count is ignored here. A building with no products leaves the list empty, so
            // nothing changes.
            ProducedResources(building, _producedScratch);
            for (int i = 0; i < _producedScratch.Count; i++)
            {
                // Each flag is village-wide, so pausing or resuming through one building also
                // pauses or resumes those resources for every other building that makes them.
                SetProductionPaused(_producedScratch[i], paused);
            }
        }

        /// <summary>
        /// Ce que ce bâtiment a semé — sa culture si elle est à jour, sinon la culture que son champ défriche.
        /// </summary>
        public ResourceDef FarmCrop(Building farm)
        {
            // Anything that is not a crops farm has no sown crop and gets null.
            if (farm == null || farm.Def.Farm == null || farm.FarmKind != FarmKind.Crops)
            {
                return null;
            }

            CropSpec spec = farm.Def.Farm.Field.Crop;
            // The stored Specialty counts only while the field's CropSpec still grows it.
            // Otherwise the farm sows the spec's default crop, which is also what a null Specialty
            // means.
            return farm.Specialty != null && spec.Grows(farm.Specialty) ? farm.Specialty : spec.Crop;
        }

        /// <summary>Vrai si la culture est semable *pour ce type de champ* ; une culture de parcelle n'est jamais disponible depuis un champ.</summary>
        public bool IsCropUnlocked(CropSpec spec, ResourceDef crop)
        {
            // A crop the spec cannot grow is refused before any research is checked.
            if (spec == null || !spec.Grows(crop))
            {
                return false;
            }

            string gate = spec.ResearchFor(crop);
            // The spec's default crop is always allowed. Any other crop needs either no research
            // gate or a gate that is already researched.
            return crop == spec.Crop || gate == null || IsResearched(gate);
        }

        /// <summary>Ce que le champ défriche dès que la plaine se libère. Refusé si l'étape associée n'est pas acquise.</summary>
        public bool TrySetFarmCrop(Building farm, ResourceDef crop)
        {
            // Demolished farms and farms not set to crops are refused before the crop is looked
            // at.
            if (farm == null || farm.IsDemolished || farm.Def.Farm == null || farm.FarmKind != FarmKind.Crops)
            {
                return false;
            }

            CropSpec spec = farm.Def.Farm.Field.Crop;
            if (!IsCropUnlocked(spec, crop))
            {
                return false;
            }

            // The default crop is stored as null, so FarmCrop falls back to spec.Crop for it. Any
            // other allowed crop is stored as the specialty.
            farm.Specialty = crop == spec.Crop ? null : crop;
            return true;
        }

        /// <summary>
        /// Les ressources qu'un lieu sait récolter — les produits de son troupeau s'il en a un, sinon celles de ses gisements.
        /// </summary>
        public void HarvestedResources(BuildingDef def, List<ResourceDef> into)
        {
            // The list is cleared on every call, so it reflects only this definition.
            into.Clear();
            // The herd comes from the definition itself, or else from the farm's pen. Its products
            // are listed in herd order, without checking for duplicates.
            if ((def.Herd ?? def.Farm?.Pen.Herd) is HerdSpec herd)
            {
                foreach (HerdProduct product in herd.Products)
                {
                    into.Add(product.Resource);
                }

                return;
            }

            // Without a herd, the resources of the harvest nodes are listed once each, in node
            // order. For example, nodes whose resources are A, A, B give [A, B].
            foreach (string id in def.HarvestNodeIds)
            {
                ResourceDef resource = Definitions.Node(id).Resource;
                if (!into.Contains(resource))
                {
                    into.Add(resource);
                }
            }
        }

        /// <summary>Vrai si le bâtiment a plusieurs ressources au choix.</summary>
        public bool CanSpecialize(Building building)
        {
            // A missing or demolished building never offers a choice.
            if (building == null || building.IsDemolished)
            {
                return false;
            }

            if (building.Def.Farm is FarmSpec farm)
            {
                // Farms are checked before the construction test, so a livestock farm can choose
                // among its pen herd's products (it needs more than one) even while under
                // construction. A crops farm never can.
                return building.FarmKind == FarmKind.Livestock && farm.Pen.Herd.Products.Length > 1;
            }

            // Buildings under construction and farm plots offer no choice of harvest.
            if (building.IsUnderConstruction || building.Def.IsFarmPlot)
            {
                return false;
            }

            string[] ids = building.Def.HarvestNodeIds;
            // Each node is compared with the first one. Any node with a different resource means
            // there is a choice. With zero or one node the loop does not run, and the result is
            // false.
            for (int i = 1; i < ids.Length; i++)
            {
                if (Definitions.Node(ids[i]).Resource != Definitions.Node(ids[0]).Resource)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Ce que le bâtiment produit (ou null pour tout) ; libère les ouvriers dont le gisement ne convient plus.</summary>
        public bool TrySetSpecialty(Building building, ResourceDef resource)
        {
            // A null resource means "produce everything" and is always allowed. Any other resource
            // must be one the definition produces.
            if (!CanSpecialize(building) || (resource != null && !Produces(building.Def, resource)))
            {
                return false;
            }

            // For a farm, the choice is copied to every pen. No worker is released, because pens
            // have no nodes to give up.
            if (building.Def.Farm != null)
            {
                // Le troupeau d'une étable bascule en bloc — toutes ses soues suivent.
                if (resource != null && !building.Def.Farm.Pen.Herd.Gives(resource))
                {
                    return false;
                }

                building.Specialty = resource;
                // The loop walks a copy of PenList.
                foreach (Building pen in new List<Building>(building.PenList))
                {
                    HerdSpec herd = pen.Def.Herd;
                    // Output that has already built up is thrown away only when the herd product
                    // actually changes. Switching between specialties that give the same product
                    // keeps OutputReady.
                    if (herd.ProductFor(resource) != herd.ProductFor(pen.Specialty))
                    {
                        pen.OutputReady = 0f;
                    }

                    // Every pen ends up with the same specialty as its farm.
                    pen.Specialty = resource;
                }

                return true;
            }

            building.Specialty = resource;
            // For other buildings, each worker whose target node the building no longer harvests
            // gives up that node.
            foreach (Mimo worker in building.Workers)
            {
                if (worker.TargetNode != null && !building.Harvests(worker.TargetNode.Def))
                {
                    ReleaseNode(worker);
                    // Only walking to the node or harvesting is reset to None, so that worker
                    // looks for new work. Workers in any other step keep it.
                    if (worker.WorkStep == WorkStep.GoingToNode || worker.WorkStep == WorkStep.Harvesting)
                    {
                        worker.WorkStep = WorkStep.None;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True when every harvest node of the definition yields this resource. It is also true for
        /// a definition with no nodes.
        /// </summary>
        private bool ProducesOnly(BuildingDef def, ResourceDef resource)
        {
            foreach (string id in def.HarvestNodeIds)
            {
                if (Definitions.Node(id).Resource != resource)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Ce que le Mimo récolte : la ressource de son gisement visé, sinon ce qu'il porte.</summary>
        private static ResourceDef CurrentHarvest(Mimo mimo)
        {
            // A Mimo with no target node reports the resource it carries, which may be null.
            return mimo.TargetNode == null ? mimo.CarriedResource : mimo.TargetNode.Def.Resource;
        }

        /// <summary>Empreinte de tout ce qui a varié pendant la simulation — celle qui fait foi pour rejouer.</summary>
        public ulong ComputeStateHash()
        {
            // The order of the Mix calls is part of the fingerprint: moving, adding or removing
            // any call changes every hash, so hashes recorded earlier no longer match. Floats are
            // mixed by their exact bit pattern, and null references are mixed as -1.
            ulong hash = 14695981039346656037UL; // FNV-1a
            Mix(ref hash, Clock.Tick);
            // When mourning is not active, -1 is mixed, so any EndTick left over does not affect
            // the hash.
            Mix(ref hash, Mourning.IsActive ? Mourning.EndTick : -1L);
            Mix(ref hash, Tutorial.ShortageSinceTick);
            Mix(ref hash, Tutorial.LastHelpTick);
            Mix(ref hash, _nextGiftId);
            Mix(ref hash, _lastKnowledgeGiftTick);
            for (int i = 0; _winterReserve != null && i < _winterReserve.Length; i++)
            {
                // Reserves are scaled by 1000 and truncated, so only three decimals count. For
                // example, 2.3456 is mixed as 2345.
                Mix(ref hash, (long)(_winterReserve[i] * 1000f));
            }

            for (int i = 0; _winterShare != null && i < _winterShare.Length; i++)
            {
                Mix(ref hash, _winterShare[i]);
            }

            for (int i = 0; _pausedProduction != null && i < _pausedProduction.Length; i++)
            {
                // i + 1 is used instead of 1, so which resource is paused matters, and a paused
                // resource at index 0 differs from an unpaused one.
                Mix(ref hash, _pausedProduction[i] ? i + 1 : 0);
            }

            for (int i = 0; i < _hiddenGifts.Count; i++)
            {
                Mix(ref hash, _hiddenGifts[i].Tile.X);
                Mix(ref hash, _hiddenGifts[i].Tile.Y);
            }

            // Only the number of gift triggers is mixed, not what they contain.
            Mix(ref hash, _giftTriggers.Count);

            IReadOnlyList<ResourceDef> resources = Definitions.Resources;
            // Every storage is mixed with every resource, in list order, so the order of storages
            // is part of the fingerprint.
            for (int i = 0; i < _storages.Count; i++)
            {
                for (int r = 0; r < resources.Count; r++)
                {
                    Mix(ref hash, BitConverter.SingleToInt32Bits(_storages[i].Get(resources[r])));
                }
            }

            // Every field of each Mimo is mixed in _evtador order, so the order of that list
            // affects the hash as well.
            foreach (Mimo mimo in _evtador)
            {
                Mix(ref hash, mimo.Id);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.Satiety));
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.Energy));
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.Happiness));
                Mix(ref hash, mimo.Home?.Id ?? -1);
                Mix(ref hash, mimo.Workplace?.Id ?? -1);
                Mix(ref hash, mimo.LentFrom?.Id ?? -1);
                Mix(ref hash, mimo.Tile.X);
                Mix(ref hash, mimo.Tile.Y);
                Mix(ref hash, mimo.NextTile.X);
                Mix(ref hash, mimo.NextTile.Y);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.StepProgress));
                Mix(ref hash, (int)mimo.Traits);
                Mix(ref hash, mimo.CarriedResource?.Index ?? -1);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.CarriedAmount));
                Mix(ref hash, (int)mimo.WorkStep);
                Mix(ref hash, mimo.TargetNode?.Id ?? -1);
                Mix(ref hash, mimo.StepTicks);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.HarvestProgress));
                Mix(ref hash, mimo.MealTicksLeft);
                Mix(ref hash, mimo.Household?.Id ?? -1);
                Mix(ref hash, mimo.ParentHousehold?.Id ?? -1);
                Mix(ref hash, mimo.FriendCount);
                Mix(ref hash, mimo.AgeDays);
                Mix(ref hash, (int)mimo.Stage);
                Mix(ref hash, mimo.DanceSlot);
                Mix(ref hash, mimo.GatherPlace?.Id ?? -1);
                Mix(ref hash, mimo.IsDancing ? 1 : 0);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.HeartProgress));
                Mix(ref hash, mimo.PickupPlace?.Id ?? -1);
                Mix(ref hash, mimo.DepositPlace?.Id ?? -1);
                Mix(ref hash, mimo.ConstructionSite?.Id ?? -1);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.TaskAmount));
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.Boredom));
                Mix(ref hash, mimo.BoredDays);
                Mix(ref hash, mimo.HungryDays);
                Mix(ref hash, mimo.StarvingMinutes);
                Mix(ref hash, mimo.LowEnergyDays);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.LowestEnergyToday));
                Mix(ref hash, mimo.IsTired ? 1 : 0);
                Mix(ref hash, mimo.PotteryUntilDay);
                Mix(ref hash, mimo.ClothUntilDay);
                Mix(ref hash, mimo.ThirstyDays);
                Mix(ref hash, (int)mimo.Art);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.ArtEnjoyment));
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.Chill));
                Mix(ref hash, mimo.Campfire?.Id ?? -1);
                Mix(ref hash, mimo.CampfireSeat);
                Mix(ref hash, BitConverter.SingleToInt32Bits(mimo.CampfireEnjoyment));
                Mix(ref hash, mimo.CampfireWasLit ? 1 : 0);
            }

            foreach (Building building in _buildings)
            {
                Mix(ref hash, building.Id);
                Mix(ref hash, building.IsUnderConstruction ? 1 : 0);
                Mix(ref hash, building.JobsClosed ? 1 : 0);
                Mix(ref hash, building.Level);
                Mix(ref hash, building.AgeLook);
                Mix(ref hash, building.IsModern ? 1 : 0);
                Mix(ref hash, (long)(building.RenovationLeft * 1000f));
                Mix(ref hash, building.UpgradeTargetLevel);
                // The origin is flattened to y * Width + x. The size is packed as Width * 4096 +
                // Height, which keeps sizes apart while Height stays below 4096.
                Mix(ref hash, building.Origin.Y * Map.Width + building.Origin.X);
                Mix(ref hash, building.Width * 4096 + building.Height);
                if (building.Storage != null)
                {
                    Mix(ref hash, BitConverter.SingleToInt32Bits(building.Storage.Capacity));
                }

                Storage storage = building.AnyStorage;
                // Only typed storages have slots to mix. An empty slot is mixed as -1.
                for (int s = 0; storage != null && storage.IsTyped && s < storage.TypeSlotCount; s++)
                {
                    Mix(ref hash, storage.TypeAt(s)?.Index ?? -1);
                }
                Mix(ref hash, building.Specialty?.Index ?? -1);

                IReadOnlyList<GridPos> zone = building.ZoneTiles;
                for (int i = 0; i < zone.Count; i++)
                {
                    // Zone tiles are mixed in list order, each as its flattened map index.
                    Mix(ref hash, zone[i].Y * Map.Width + zone[i].X);
                }
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.ConstructionWork));
                Mix(ref hash, (int)building.CropPhase);
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.FieldWork));
                Mix(ref hash, building.GrowthDays);
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.CropStock));
                Mix(ref hash, building.Animals);
                Mix(ref hash, building.HeatedDay);
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.OutputReady));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.Fuel));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.FuelIncoming));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.InputStock));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.InputIncoming));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.FuelStock));
                Mix(ref hash, BitConverter.SingleToInt32Bits(building.FuelStockIncoming));
                Mix(ref hash, building.IsLit ? 1 : 0);
                // Each delivered amount is mixed, one for every entry of the definition's cost.
                for (int i = 0; i < building.Def.Cost.Length; i++)
                {
                    Mix(ref hash, BitConverter.SingleToInt32Bits(building.Delivered(i)));
                }
            }

            // The tutorial mask counts only while the tutorial is active.
            Mix(ref hash, Tutorial.IsActive ? Tutorial.DoneMask : -1);
            Mix(ref hash, _age);
            for (int i = 0; i < _pendingOfferings.Count; i++)
            {
                // A level is packed as Major * 1000 + Minor. For example, 2.5 becomes 2005.
                Mix(ref hash, _pendingOfferings[i].Level.Major * 1000 + _pendingOfferings[i].Level.Minor);
                Mix(ref hash, _pendingOfferings[i].Tick);
            }
            Mix(ref hash, BitConverter.SingleToInt32Bits(_knowledge));
            Mix(ref hash, _researchedCount);
            for (int i = 0; i < Definitions.Researches.Count; i++)
            {
                // Researched research is mixed as i + 1, so the position of each research matters,
                // as with the pause flags.
                Mix(ref hash, Researched[i] ? i + 1 : 0);
            }

            Mix(ref hash, _currentResearch?.Index ?? -1);
            Mix(ref hash, _researchTicksDone);
            Mix(ref hash, Festival.Number);
            Mix(ref hash, Festival.HeartsSent);
            Mix(ref hash, _memories.Count);
            for (int i = 0; i < _households.Count; i++)
            {
                // A household is packed as Id * 8 + member count.
                Mix(ref hash, _households[i].Id * 8 + _households[i].Members.Count);
            }

            // Each unordered pair is mixed once. The cost grows with the square of the population:
            // 100 Evtador give 4950 affinities.
            for (int i = 0; i < _evtador.Count; i++)
            {
                for (int j = i + 1; j < _evtador.Count; j++)
                {
                    Mix(ref hash, BitConverter.SingleToInt32Bits(Relationships.Affinity(_evtador[i], _evtador[j])));
                }
            }

            IReadOnlyList<ResourceNode> nodes = Map.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                ResourceNode node = nodes[i];
                // A removed node is mixed as -1 in place of its position.
                Mix(ref hash, node.IsRemoved ? -1 : node.Pos.Y * Map.Width + node.Pos.X);
                Mix(ref hash, BitConverter.SingleToInt32Bits(node.Amount));
                Mix(ref hash, BitConverter.SingleToInt32Bits(node.Capacity));
                Mix(ref hash, node.IdleDays);
                Mix(ref hash, node.GrowthDaysLeft);
                Mix(ref hash, node.IsKilled ? 1 : 0);
            }

            // The whole map is scanned row by row. Each path tile adds its flattened index.
            for (int y = 0; y < Map.Height; y++)
            {
                for (int x = 0; x < Map.Width; x++)
                {
                    if (Map.HasPath(new GridPos(x, y)))
                    {
                        Mix(ref hash, y * Map.Width + x);
                    }
                }
            }

            for (int i = 0; i < _trades.Count; i++)
            {
                TradeShipment trade = _trades[i];
                Mix(ref hash, trade.Id);
                Mix(ref hash, (int)trade.State);
                Mix(ref hash, (int)trade.Kind);
                // The balloon trip count is mixed once for each trade in the list.
                Mix(ref hash, _balloonTrips);
                Mix(ref hash, BitConverter.SingleToInt32Bits(trade.Picked));
                Mix(ref hash, BitConverter.SingleToInt32Bits(trade.Carried));
                Mix(ref hash, trade.PadId);
                Mix(ref hash, (int)trade.ReturnTick);
                Mix(ref hash, BitConverter.SingleToInt32Bits(trade.GiveAmount));
                Mix(ref hash, BitConverter.SingleToInt32Bits(trade.WantAmount));
            }

            return hash;
        }

        /// <summary>
        /// These accessors hand internal callers the live collections and counters themselves.
        /// </summary>
        internal List<Building> BuildingList => _buildings;
        internal List<Storage> StorageList => _storages;
        internal List<Mimo> MimoList => _evtador;
        internal List<Household> HouseholdList => _households;
        internal List<string> MemoryList => _memories;
        internal HashSet<string> NamesInUse => _namesInUse;
        internal int NextBuildingId { get => _nextBuildingId; set => _nextBuildingId = value; }

        // Ajoute un bâtiment relu depuis la sauvegarde : pas de construction, il existe avec tout son état.
        internal bool AddLoadedBuilding(Building building)
        {
            // A duplicate id is refused and leaves both collections untouched. Otherwise the
            // dictionary and the list are updated together, so they stay in step.
            if (_buildingsById.ContainsKey(building.Id))
            {
                return false;
            }

            _buildingsById.Add(building.Id, building);
            _buildings.Add(building);
            return true;
        }
        internal int NextMimoId { get => _nextMimoId; set => _nextMimoId = value; }
        internal int NextHouseholdId { get => _nextHouseholdId; set => _nextHouseholdId = value; }
        internal int LastFoodShortageDay { get => _lastFoodShortageDay; set => _lastFoodShortageDay = value; }

        // --- Recrutement hors écran -------------------------------------------

        /// <summary>
        /// Âge d'un fondateur : les âges sont répartis régulièrement entre le minimum et le maximum, dans un ordre mélangé.
        /// </summary>
        internal int FounderAge(int index, int count)
        {
            // Only index 0 builds and shuffles the order. Later calls reuse _founderOrder, so
            // founders must be asked for starting at index 0, with the same count, and with
            // indexes below it.
            if (index == 0)
            {
                _founderOrder = new int[count];
                for (int i = 0; i < count; i++)
                {
                    _founderOrder[i] = i;
                }

                // This is a backward Fisher–Yates shuffle. The swap position comes from HashChance
                // for each position, not from Random.
                for (int i = count - 1; i > 0; i--)
                {
                    // Math.Min keeps j no larger than i, even if the product reaches i + 1.
                    int j = Math.Min(i, (int)(HashChance(i, 2, 0x464F3EA4u) * (i + 1)));
                    int t = _founderOrder[i];
                    _founderOrder[i] = _founderOrder[j];
                    _founderOrder[j] = t;
                }
            }

            // min/max : des réglages donnés dans l'ordre inverse restent valables.
            int min = Math.Min(Settings.FounderMinAgeDays, Settings.FounderMaxAgeDays);
            int max = Math.Max(Settings.FounderMinAgeDays, Settings.FounderMaxAgeDays);
            // For example, with count 5, min 100 and max 200, a founder whose shuffled slot is 3
            // gets t01 = 0.75 and age 175. A lone founder gets the midpoint, 150.
            float t01 = count <= 1 ? 0.5f : (float)_founderOrder[index] / (count - 1);
            return min + (int)Math.Round((max - min) * t01);
        }

        internal int DrawNewcomerAge() => Random.NextInt(Settings.NewcomerMinAgeDays, Settings.NewcomerMaxAgeDays + 1);

        internal Mimo AddMimo(int ageDays)
        {
            // The generator is given the names in use, so it can avoid handing out a name that is
            // already taken.
            string name = MimoNameGenerator.Next(Random, _namesInUse);
            // Ages below childhood start as children; the auto job flag is set only for adults.
            LifeStage stage = ageDays < Settings.ChildhoodDays ? LifeStage.Child : LifeStage.Adult;
            // The id is post-incremented, so _nextMimoId - 1 below is this Mimo's own id. Its
            // starting spot therefore depends on its id.
            var mimo = new Mimo(_nextMimoId++, name, ageDays, stage)
            {
                NextTile = SpotNearCenter(_nextMimoId - 1),
                Destination = SpotNearCenter(_nextMimoId - 1),
                Traits = DrawTraits(SocialRandom)
            };
            // Tile is set equal to NextTile, so the Mimo starts standing on one tile rather than
            // between two.
            mimo.Tile = mimo.NextTile;
            // Le don artistique se décide à la naissance par un hachage de l'identifiant, pas aux dés.
            if (HashChance(mimo.Id, 0, 0x4E414953u) < Settings.ArtistBirthChance)
            {
                // A second hash with a different slot splits artists about evenly between flute
                // and painting.
                mimo.Art = HashChance(mimo.Id, 1, 0x4E414953u) < 0.5f ? ArtKind.Flute : ArtKind.Painting;
            }

            // Registering with Relationships comes before the Mimo is added to _evtador.
            Relationships.Register(mimo);
            _evtador.Add(mimo);
            _namesInUse.Add(name);
            // Only adults, and only while AutoAssignNewEvtador is on, ask for a job automatically.
            // Children never do here.
            mimo.WantsAutoJob = AutoAssignNewEvtador && stage == LifeStage.Adult;
            AssignmentsDirty = true;
            return mimo;
        }

        internal void JoinTree(Mimo mimo)
        {
            // RemoveMimo frees the name, and it is added back right after, so a name that has
            // joined the tree stays reserved.
            RemoveMimo(mimo);
            _memories.Add(mimo.Name);
            _namesInUse.Add(mimo.Name);
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.JoinedTree, mimo.Id, mimo.Name, mimo.AgeDays, -1, null, -1));
            PlantMemorialTrees(mimo.Name);
            CountDeath();
        }

        internal void RemoveMimo(Mimo mimo)
        {
            // Node claims, builder tasks and carried loads are released while Home and Workplace
            // are still set. Those links are cleared only afterwards.
            ReleaseNode(mimo);
            ReleaseBuilderTask(mimo);
            DropLoad(mimo);
            mimo.Home?.RemoveResident(mimo);
            mimo.Workplace?.RemoveWorker(mimo);
            ForgetLoan(mimo);
            mimo.Home = null;
            mimo.Workplace = null;
            // The Mimo leaves _evtador before the friend loop, so it never decrements its own
            // count.
            _evtador.Remove(mimo);
            if (mimo.Household != null)
            {
                LeaveHousehold(mimo);
            }

            // This must run before Unregister, because AreFriends needs the Mimo's relationships
            // to still exist.
            for (int i = 0; i < _evtador.Count; i++)
            {
                if (Relationships.AreFriends(mimo, _evtador[i]))
                {
                    _evtador[i].FriendCount--;
                }
            }

            mimo.FriendCount = 0;
            Relationships.Unregister(mimo);
            _namesInUse.Remove(mimo.Name);
            AssignmentsDirty = true;
        }

        internal GridPos SpotNearCenter(int mimoId)
        {
            // Ring autour du foyer central — ils doivent se mixer, pas faire la queue.
            GridPos origin = Center.EntryTile;
            // Pass 0 leaves this at 0 while it counts. After that pass it holds the number of
            // walkable tiles.
            int walkable = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                // The first pass only counts walkable tiles around the centre, and the second
                // picks the one at mimoId modulo that count, so Evtador spread over the ring in id
                // order. With 7 walkable tiles, ids 3 and 10 both get the fourth tile.
                int target = pass == 0 ? -1 : mimoId % walkable;
                int index = 0;
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        // The scan covers the 5 by 5 square around the entry tile, row by row, so
                        // the same map always gives the same order.
                        GridPos tile = origin.Offset(dx, dy);
                        if (!Pathfinder.IsWalkable(tile))
                        {
                            continue;
                        }

                        if (index++ == target)
                        {
                            return tile;
                        }
                    }
                }

                // With no walkable tile, the origin is returned, which also avoids taking the id
                // modulo zero in the second pass.
                walkable = index;
                if (walkable == 0)
                {
                    return origin;
                }
            }

            return origin;
        }

        /// <summary>Le campement d'un Mimo sans cabane : à l'air libre contre le foyer de la famille, pas un point au hasard du village.</summary>
        internal GridPos OutdoorSleepSpot(Mimo mimo)
        {
            // A Mimo with no household, or with an inactive one, sleeps at its own ring spot.
            Household household = mimo.Household;
            if (household == null || !household.IsActive)
            {
                return SpotNearCenter(mimo.Id);
            }

            IReadOnlyList<Mimo> members = household.Members;
            // The first member's ring spot anchors the whole household, so the family camps
            // together.
            GridPos householdSpot = SpotNearCenter(members[0].Id);
            int index = 0;
            // If the Mimo is not among the members, index stays 0 and the Mimo shares the anchor
            // tile.
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] == mimo)
                {
                    index = i;
                }
            }

            // Members are placed two to a row: index 0 goes to (0,0), 1 to (1,0), 2 to (0,1) and 3
            // to (1,1). A tile that cannot be walked on falls back to the anchor.
            GridPos spot = householdSpot.Offset(index % 2, index / 2);
            return Pathfinder.IsWalkable(spot) ? spot : householdSpot;
        }

        internal Household FormHousehold(Mimo a, Mimo b)
        {
            // Ids come from a counter that only increases here, so they are never reused while it
            // is left alone.
            var household = new Household(_nextHouseholdId++);
            household.Add(a);
            household.Add(b);
            _households.Add(household);
            AssignmentsDirty = true;
            return household;
        }

        internal void JoinHousehold(Household household, Mimo mimo)
        {
            // Les enfants de ce foyer deviennent sa famille.
            for (int i = 0; i < _evtador.Count; i++)
            {
                // Children who belong to this household become family of the new member. The new
                // member is skipped if it is itself such a child.
                if (_evtador[i].ParentHousehold == household && _evtador[i] != mimo)
                {
                    Relationships.SetFamily(_evtador[i], mimo);
                }
            }

            household.Add(mimo);
            AssignmentsDirty = true;
        }

        internal void LeaveHousehold(Mimo mimo)
        {
            // This assumes mimo.Household is not null. RemoveMimo checks that before calling.
            Household household = mimo.Household;
            household.Remove(mimo);
            if (household.Members.Count < 2)
            {
                // À moins de deux, le foyer n'existe plus — le dernier Mimo ne reste pas marié à rien.
                while (household.Members.Count > 0)
                {
                    // Every remaining member is removed, and the household leaves the list. This
                    // is why households in _households always have at least two members.
                    household.Remove(household.Members[0]);
                }

                _households.Remove(household);
            }

            AssignmentsDirty = true;
        }

        internal void BondNewcomers(int count)
        {
            // Assumes the newcomers are the last count Evtador in the list; every pair among them,
            // and with any after them, gets the group affinity.
            for (int i = Math.Max(0, _evtador.Count - count); i < _evtador.Count; i++)
            {
                for (int j = i + 1; j < _evtador.Count; j++)
                {
                    Relationships.SetAffinity(_evtador[i], _evtador[j], Settings.MigrantGroupAffinity);
                }
            }
        }

        /// <summary>Deux traits distincts à la naissance, jamais sociable et timide à la fois.</summary>
        private static MimoTraits DrawTraits(DeterministicRandom random)
        {
            // Each draw is one single-bit flag from the first five bits, so the result always has
            // exactly two different bits set.
            var first = (MimoTraits)(1 << random.NextInt(5));
            MimoTraits second;
            MimoTraits pair;
            do
            {
                second = (MimoTraits)(1 << random.NextInt(5));
                pair = first | second;
            } while (second == first || pair == (MimoTraits.Sociable | MimoTraits.Shy));

            return pair;
        }

        /// <summary>Ajoute une case au secteur. Refus si la source est inconnue, la case hors carte/terre/trop loin/secteur plein.</summary>
        public bool TryAddZoneTile(Building building, GridPos p) => building.AddZoneTile(p);

        /// <summary>Retire une case du secteur. Refus si la source est inconnue ou la case pas dans le secteur.</summary>
        public bool TryRemoveZoneTile(Building building, GridPos p) => building.RemoveZoneTile(p);

        /// <summary>Taille « naturelle » du secteur, celle que donne une construction toute fraîche.</summary>
        public static int DefaultZoneSize(Building building)
        {
            // A square reaching WorkRadius on each side: a radius of 3 gives a side of 7, and 49
            // tiles.
            int side = (2 * building.Def.WorkRadius) + 1;
            return side * side;
        }

        /// <summary>La taille maximale d'un secteur — la naturelle multipliée par le facteur des réglages.</summary>
        public int MaxZoneSize(Building building)
        {
            return DefaultZoneSize(building) * Settings.ZoneMaxSizeFactor;
        }

        /// <summary>Le résultat d'une pose dans un secteur, sans changer quoi que ce soit. La raison qui manque, s'il y en a une.</summary>
        public ZonePaintResult CanPaintZone(Building building, GridPos p, bool add)
        {
            // The checks run in a fixed order, and the first one that fails is the reason
            // returned.
            if (building == null || building.IsDemolished || !building.HasZone)
            {
                return ZonePaintResult.NoZone;
            }

            if (!Map.InBounds(p))
            {
                return ZonePaintResult.OutOfMap;
            }

            if (add)
            {
                if (building.IsInZone(p))
                {
                    return ZonePaintResult.AlreadyInZone;
                }

                Terrain terrain = Map.GetTerrain(p);
                if (terrain == Terrain.Water || terrain == Terrain.Void)
                {
                    return ZonePaintResult.NotLand;
                }

                // The distance is Chebyshev, so the allowed area is a square around the building's
                // centre.
                if (p.ChebyshevDistance(building.Center) > Settings.ZoneMaxDistance)
                {
                    return ZonePaintResult.TooFar;
                }

                // The full check applies only when adding, against the current tile count.
                return building.ZoneTiles.Count >= MaxZoneSize(building) ? ZonePaintResult.ZoneFull : ZonePaintResult.Ok;
            }

            if (!building.IsInZone(p))
            {
                return ZonePaintResult.NotInZone;
            }

            // Removing is refused when only one tile is left, so a zone never becomes empty.
            return building.ZoneTiles.Count <= 1 ? ZonePaintResult.LastTile : ZonePaintResult.Ok;
        }

        /// <summary>
        /// Pose en rectangle plein les cases qui acceptent — celles d'un autre terrain (eau, vide) passent à
        /// côté, sans bloquer le reste. Retourne le nombre de cases réellement posées.
        /// </summary>
        public int TryPaintZoneRect(Building building, GridPos corner1, GridPos corner2, bool add)
        {
            // The corners can be given in any order. The rectangle is then clamped to the map.
            int minX = Math.Min(corner1.X, corner2.X);
            int maxX = Math.Max(corner1.X, corner2.X);
            int minY = Math.Min(corner1.Y, corner2.Y);
            int maxY = Math.Max(corner1.Y, corner2.Y);
            minX = Math.Max(minX, 0);
            int minYc = Math.Max(minY, 0);
            maxX = Math.Min(maxX, Map.Width - 1);
            maxY = Math.Min(maxY, Map.Height - 1);
            int applied = 0;
            for (int y = minYc; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    var p = new GridPos(x, y);
                    // Each tile is checked on its own, so water or tiles too far away are skipped
                    // without stopping the rest. Because the tile count rises as tiles are added,
                    // ZoneFull cuts a large rectangle short, and LastTile stops a removal at one
                    // tile.
                    if (CanPaintZone(building, p, add) != ZonePaintResult.Ok)
                    {
                        continue;
                    }

                    // Only changes the building actually made are counted.
                    if (add ? building.AddZoneTile(p) : building.RemoveZoneTile(p))
                    {
                        applied++;
                    }
                }
            }

            return applied;
        }

        /// <summary>Refait le secteur à sa taille naturelle, centré sur le bâtiment.</summary>
        public bool ResetZone(Building building)
        {
            if (building == null || building.IsDemolished || !building.HasZone)
            {
                return false;
            }

            // The building rebuilds its own zone. This method only refuses cases where there is no
            // zone to reset.
            building.ResetZone();
            return true;
        }

        /// <summary>
        /// Remplit, pour chaque ressource récoltée, le nombre de gisements mûrs du secteur et leur quantité.
        /// Retourne le nombre de cases.
        /// </summary>
        public int ZoneSummary(Building building, List<ZoneResourceSummary> into)
        {
            // The list is cleared before the checks, so a refused building leaves it empty and
            // returns 0.
            into.Clear();
            if (building == null || building.IsDemolished || !building.HasZone)
            {
                return 0;
            }

            // Garde les types récoltés, dans l'ordre des gisements.
            string[] ids = building.Def.HarvestNodeIds;
            // One zeroed entry is made for each distinct resource the nodes give. With a specialty
            // set, only that resource gets an entry.
            for (int i = 0; i < ids.Length; i++)
            {
                ResourceDef resource = Definitions.Node(ids[i]).Resource;
                if (building.Specialty != null && resource != building.Specialty)
                {
                    continue;
                }

                bool seen = false;
                for (int j = 0; j < into.Count && !seen; j++)
                {
                    seen = into[j].Resource == resource;
                }

                if (!seen)
                {
                    into.Add(new ZoneResourceSummary(resource, 0, 0f));
                }
            }

            IReadOnlyList<GridPos> tiles = building.ZoneTiles;
            for (int i = 0; i < tiles.Count; i++)
            {
                ResourceNode node = Map.GetNode(tiles[i]);
                // Empty, young, or unharvestable nodes are left out, so only ripe nodes are
                // counted.
                if (node == null || node.IsDepleted || node.IsYoung || !building.Harvests(node.Def))
                {
                    continue;
                }

                // The ripe node adds one to its resource's count and adds its amount to that
                // resource's total.
                for (int j = 0; j < into.Count; j++)
                {
                    if (into[j].Resource != node.Def.Resource)
                    {
                        continue;
                    }

                    into[j] = new ZoneResourceSummary(into[j].Resource, into[j].NodeCount + 1, into[j].Amount + node.Amount);
                    break;
                }
            }

            // The return value is the number of zone tiles, not the number of nodes counted.
            return tiles.Count;
        }

        /// <summary>Variante qui alloue le résumé pour l'appelant.</summary>
        public ZoneSummaryInfo ZoneSummary(Building building)
        {
            var resources = new List<ZoneResourceSummary>();
            // A new list is made on each call, so the summary belongs to the caller.
            return new ZoneSummaryInfo(ZoneSummary(building, resources), resources);
        }

        /// <summary>
        /// Only storages with a usable meal count. Distance is measured from the entry tile, and
        /// the strict &lt; keeps the first of equally close storages in _storages order. The result
        /// is null when there is none.
        /// </summary>
        internal Building NearestFoodStorage(GridPos from)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < _storages.Count; i++)
            {
                Storage storage = _storages[i];
                if (!HasUsableMeal(storage))
                {
                    continue;
                }

                int distance = storage.Building.EntryTile.ChebyshevDistance(from);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = storage.Building;
                }
            }

            return best;
        }

        internal Building NearestDepot(ResourceDef resource, GridPos from, Building haulerBase = null)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < _storages.Count; i++)
            {
                Storage storage = _storages[i];
                // Only depots with room for the resource and within the hauler's range count. Ties
                // and an empty result work as in NearestFoodStorage.
                if (!storage.Building.Def.IsDepot || !storage.HasRoomFor(resource) || !IsInHaulerRange(haulerBase, storage.Building))
                {
                    continue;
                }

                int distance = storage.Building.EntryTile.ChebyshevDistance(from);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = storage.Building;
                }
            }

            return best;
        }

        internal Building NearestStorageTakingBack(ResourceDef resource, GridPos from, Building haulerBase = null)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            for (int i = 0; i < _storages.Count; i++)
            {
                Storage storage = _storages[i];
                // A storage counts only if it has more than Epsilon free for the resource, takes
                // the resource back, and is within the hauler's range.
                if (storage.FreeFor(resource) <= Epsilon || !storage.TakesBack(resource) || !IsInHaulerRange(haulerBase, storage.Building))
                {
                    continue;
                }

                int distance = storage.Building.EntryTile.ChebyshevDistance(from);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = storage.Building;
                }
            }

            return best;
        }
    }
}
