using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
	public sealed partial class Village
	{
		#region Lieux-dépôts

		/// <summary>
		/// Le lieu-dépôt le plus proche où un producteur peut vider ses mains: un lieu terminé,
		/// non plein, qui accepte ce qu'il produit.
		/// </summary>
		internal Building NearestDepotFor(BuildingDef producer, GridPos from)
		{
			// Scans every storage and keeps the first one at the smallest Chebyshev distance from
			// the entry tile, so ties go to the earlier storage in the list. Returns null when
			// none qualifies.
			Building best = null;
			int bestDistance = int.MaxValue;
			System.Collections.Generic.IReadOnlyList<ResourceDef> resources = Definitions.Resources;
			for (int i = 0; i < _storages.Count; i++)
			{
				Storage storage = _storages[i];
				if (storage.IsFull || !storage.Building.Def.IsDepot)
				{
					continue;
				}
				bool accepts = false;
				// A storage qualifies as soon as one resource is both accepted by the producer and
				// has room there; the loop stops at that first match.
				for (int r = 0; r < resources.Count && !accepts; r++)
				{
					accepts = producer.Accepts(resources[r]) && storage.HasRoomFor(resources[r]);
				}
				if (!accepts)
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

		/// <summary>
		/// Un lieu où caser un surplus d'une ressource gardée à un seul exemplaire: la case d'un
		/// type déjà posé et encore libre de + la portée commune.
		/// </summary>
		internal Building NearestSameTypeStorage(Building full, GridPos from)
		{
			// Le seuil de même type: un lieu nouveau démarre vide, il paraîtrait
			// plus proche que le tas des anciens pleins et aspirerait tout le surplus.
			Building best = null;
			// Only other, non-full storages of the same def qualify, and only when the gap between
			// the two footprints is at most SameTypeDepositRange. Distance is then measured from
			// the entry tile, as in NearestDepotFor.
			int bestDistance = int.MaxValue;
			for (int i = 0; i < _storages.Count; i++)
			{
				Storage storage = _storages[i];
				if (storage.IsFull || storage.Building == full || storage.Building.Def != full.Def)
				{
					continue;
				}
				if (Gap(full.Origin, full.Width, full.Height, storage.Building.Origin,
					storage.Building.Width, storage.Building.Height) > Settings.SameTypeDepositRange)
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

		#endregion

		#region Chantier

		/// <summary>Gives every store the capacity its level has in the current definitions; crates keep theirs.</summary>
		internal void ApplyStorageCapacities()
		{
			for (int i = 0; i < _buildings.Count; i++)
			{
				Building building = _buildings[i];
				Storage storage = building.AnyStorage;
				if (storage == null || building.Def.IsStarterCrate) continue;
				if (storage.IsTyped) storage.ApplyLevel(building.Level);
				else storage.Capacity = building.Def.StorageCapacityAt(building.Level);
			}
		}

		internal void CompleteConstruction(Building building)
		{
			// An upgrade is handled first and returns early, so the construction-only steps below
			// (age look, storage registration, farm relink) never run for it.
			if (building.IsUpgrading)
			{
				// L'amélioration finie: le bâtiment redémarre au niveau suivant et sa case de
				// stockage prend sa capacité de ce niveau-là. Les Evtador qui y travaillaient
				// reprennent d'eux-mêmes le travail au rythme neuf.
				building.FinishUpgrade();
				// Typed storages rescale through ApplyLevel; any other storage just takes the
				// capacity for the new level.
				if (building.Storage != null && building.Storage.IsTyped)
				{
					building.Storage.ApplyLevel(building.Level);
				}
				else if (building.Storage != null)
				{
					building.Storage.Capacity = building.Def.StorageCapacityAt(building.Level);
				}
				Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.BuildingUpgraded,
					building.Id, building.Def.Id, building.Level));
				return;
			}
			// Ignores a building that is neither upgrading nor under construction, so a second
			// call after completion adds no event and no duplicate storage.
			if (!building.IsUnderConstruction)
			{
				return;
			}
			building.FinishConstruction();
			// Paths finish through FinishPath and skip storage, jobs and events here.
			if (building.Def.PathKind != PathKind.None)
			{
				FinishPath(building);
				return;
			}
			ApplyAgeLook(building);
			if (building.Storage != null)
			{
				// The storage joins the list only now; Build kept it in PendingStorage while the
				// site was open.
				_storages.Add(building.Storage);
			}
			// La petite hutte qui la remplace close les métiers de la grande hutte, si un
			// bâtisseur y est encore affecté. La grande reste la maison de tous.
			if (building.Def.IsBuilderBase && Center != null && building != Center && !Center.JobsClosed)
			{
				CloseCenterJobs(building);
			}
			// A building with a water range can change which farms are linked, so the links are
			// rebuilt.
			if (building.Def.WaterRange > 0)
			{
				RelinkFarms();
			}
			AssignmentsDirty = true;
			Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.BuildingCompleted,
				building.Id, building.Def.Id, 1));
		}

		/// <summary>
		/// La grande hutte laisse la place: tous ses bâtisseurs partent vers la petite, et les
		/// métiers rentrent à ses chiffres. Une place prise à un artisan rentre dans son
		/// bâtiment seul s'il reste de la place, sinon chez les Evtador seuls.
		/// </summary>
		internal void CloseCenterJobs(Building builderHut)
		{
			// Loops on Count instead of an index because ChangeWorkplace removes each worker from
			// Center.Workers; a worker that fails to leave would make this loop never end.
			System.Collections.Generic.IReadOnlyList<Mimo> workers = Center.Workers;
			while (workers.Count > 0)
			{
				// La reprise du matériel dans le chargement est faite par ChangeWorkplace.
				ChangeWorkplace(workers[0], builderHut != null && builderHut.FreeJobs > 0 ? builderHut : null);
			}
			Center.JobsClosed = true;
		}

		/// <summary>
		/// La petite hutte a été détruite: la grande reprend ses métiers à ses chiffres, et les
		/// Evtador seuls qui n'ont rien y retrouvent une place de bâtisseur.
		/// </summary>
		internal void ReopenCenterJobsIfNoBuilderHut()
		{
			// Does nothing unless the center's jobs were closed and no completed builder hut
			// remains.
			if (Center == null || !Center.JobsClosed || HasCompletedBuilderHut)
			{
				return;
			}
			Center.JobsClosed = false;
			// Stops once the center runs out of free jobs; only adults with no workplace are
			// moved.
			for (int i = 0; i < _evtador.Count && Center.FreeJobs > 0; i++)
			{
				Mimo mimo = _evtador[i];
				if (mimo.IsAdult && mimo.Workplace == null)
				{
					ChangeWorkplace(mimo, Center);
				}
			}
			AssignmentsDirty = true;
		}

		internal static void ReleaseBuilderTask(Mimo mimo)
		{
			// Undoes every reservation the task made: the pickup reserve, the incoming amount
			// counted at the construction site, and a supply counted as incoming at the deposit
			// place.
			if (mimo.TaskResource != null)
			{
				if (mimo.PickupPlace != null)
				{
					mimo.PickupPlace.Storage.Unreserve(mimo.TaskResource, mimo.TaskAmount);
				}
				if (mimo.ConstructionSite != null && mimo.ConstructionSite.IsConstructionSite)
				{
					int index = mimo.ConstructionSite.CostIndex(mimo.TaskResource);
					if (index >= 0)
					{
						mimo.ConstructionSite.RemoveIncoming(index, mimo.TaskAmount);
					}
				}
				// Un réapprovisionnement réservé au lieu de destination: l'annuler
				// libère la place pour les convois.
				Building deposit = mimo.DepositPlace;
				// The deposit correction only applies when the task was not a construction
				// delivery, so a single amount is never taken back twice.
				if (deposit != null && mimo.ConstructionSite == null && deposit.WantsSupply(mimo.TaskResource))
				{
					deposit.AddSupplyIncoming(mimo.TaskResource, -mimo.TaskAmount);
				}
			}
			mimo.TaskResource = null;
			mimo.TaskAmount = 0f;
			mimo.PickupPlace = null;
			mimo.ConstructionSite = null;
		}

		internal void ChangeWorkplace(Mimo mimo, Building workplace)
		{
			if (mimo.Workplace == workplace)
			{
				return;
			}
			// Releases node and task reservations before the workplace changes, while the old
			// references are still set.
			ReleaseNode(mimo);
			ReleaseBuilderTask(mimo);
			// Le matériel qu'on porte ne change pas de bâtiment avec le bâtisseur: il y est
			// d'abord repris (la réserve est annulée), le reste de la charge part au tas le
			// plus proche â pied tant qu'il n'a pas quitté le village.
			if (workplace == null)
			{
				// Only a Mimo left without a workplace drops its load, and it does so before
				// Workplace is cleared so DropLoad can still offer the load to the old workplace's
				// storage.
				DropLoad(mimo);
			}
			mimo.DepositPlace = null;
			mimo.WorkStep = WorkStep.None;
			mimo.StepTicks = 0;
			mimo.HarvestProgress = 0f;
			mimo.Workplace?.RemoveWorker(mimo);
			workplace?.AddWorker(mimo);
			mimo.Workplace = workplace;
			// A negative OpenJobs means the new workplace is over its limit, so MakeRoomFor takes
			// over.
			if (workplace != null && workplace.OpenJobs < 0)
			{
				MakeRoomFor(workplace, mimo);
			}
		}

		private void DropLoad(Mimo mimo)
		{
			ResourceDef resource = mimo.CarriedResource;
			if (resource != null)
			{
				float amount = mimo.CarriedAmount;
				// D'abord le lieu où le Mimo travaillait (reprise du matériel abandonné), puis
				// le tas le plus proche; ce qui ne tient nulle part part tomber par terre.
				Storage depot = mimo.Workplace?.Storage;
				if (depot != null && depot.Accepts(resource))
				{
					// Add returns the amount it stored; only the rest is sent to StoreNearest.
					amount -= depot.Add(resource, amount);
				}
				StoreNearest(resource, amount, mimo.Tile);
			}
			mimo.CarriedResource = null;
			mimo.CarriedAmount = 0f;
		}

		internal static void ReleaseNode(Mimo mimo)
		{
			// Clears the reservation only if this Mimo holds it, so another Mimo's reservation
			// stays intact.
			if (mimo.TargetNode != null && mimo.TargetNode.ReservedBy == mimo)
			{
				mimo.TargetNode.ReservedBy = null;
			}
			mimo.TargetNode = null;
		}

		internal void ReportFoodShortage()
		{
			// At most one food shortage event per day, and none while any storage still holds a
			// meal.
			if (_lastFoodShortageDay == Clock.Day)
			{
				return;
			}
			for (int i = 0; i < _storages.Count; i++)
			{
				if (_storages[i].HasMeal)
				{
					return;
				}
			}
			_lastFoodShortageDay = Clock.Day;
			Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.FoodShortage));
		}
		#endregion

		#region Placement

		// Le placement peut être relâché en tant de points, mais pas à n'importe quel prix:
		// un axe qu'on bloque est condamné pour toutes les maisons, pas celle d'aujourd'hui.
		// On le teste donc sur place. Le plan incliné des natures est aplani pendant le test
		// depuis (les nœuds cachés en gardent le compte pour les restituer), si bien que le
		// joueur n'a plus à les retirer.

		private PlacementResult CheckFootprint(BuildingDef def, GridPos origin)
		{
			return CheckFootprint(def, origin, def.Width, def.Height);
		}

		private PlacementResult CheckFootprint(
			BuildingDef def,
			GridPos origin,
			int width,
			int height)
		{
			// Les bâtiments d'un seul exemplaire: on n'en pose pas un deuxième.
			if (def.IsUnique)
			{
				// A unique def is refused as soon as any building of that def exists, whether
				// finished or under construction.
				foreach (Building building in _buildings)
				{
					if (building.Def == def)
					{
						return PlacementResult.AlreadyBuilt;
					}
				}
			}
			// Plan incliné: on peut poser sur une colline douce, les natures gênantes
			// sont aplanies pendant le test comme pour les autres. A l'aplanissement de poser
			// la programmer à la tuile seulement, comme les autres natures aplanies.
			bool planedSite = def.PathKind == PathKind.None && !def.IsGround;
			for (int row = 0; row < height; row++)
			{
				for (int column = 0; column < width; column++)
				{
					// Checks stop at the first failing cell, so the result names only that cell's
					// problem.
					PlacementResult cell = CheckCell(origin.Offset(column, row), planedSite);
					if (cell != PlacementResult.Ok)
					{
						return cell;
					}
				}
			}
			// Un site réservé reste posable par le joueur: le hameau tombe plutôt que sa
			// planche soit balayée alors qu'il manque un morceau ailleurs.
			if (!def.ReservedSite.HasValue && OverlapsSite(origin, width, height))
			{
				return PlacementResult.OnReservedSite;
			}
			// An entrance must be found before connectivity is tested, because the test needs the
			// entry tile.
			if (!TryFindEntry(origin, width, height, out GridPos entry))
			{
				return PlacementResult.NoEntrance;
			}
			// A partir de la maison du clan, un bâtiment qui couperait une partie du village
			// est refusé: aucun mur, porte ou autre bâtiment n'en est dispensé.
			if (Center != null && !KeepsVillageConnected(origin, width, height, entry))
			{
				return PlacementResult.BlocksEntrance;
			}
			return PlacementResult.Ok;
		}

		/// <summary>
		/// Une nature qu'un bâtiment rase à sa pose: encombrante, qu'on peut dégager
		/// et qui ne se renouvelle pas sans fin.
		/// </summary>
		public static bool ClearedByBuilding(NodeDef def)
		{
			// Inexhaustible nodes are never cleared by a building, even when they block it.
			return def.BlocksBuilding && def.CanBeCleared && !def.IsInexhaustible;
		}

		/// <summary>
		/// Les natures un bâtiment rasera posé là, dans la même constitution que la
		/// pose réelle: même overlay, même axe, même rotation.
		/// </summary>
		public int CountClearedByBuilding(BuildingDef def, GridPos origin, Facing facing)
		{
			// Paths and ground pieces clear nothing, matching the clearing rule in Build.
			if (def == null || def.PathKind != PathKind.None || def.IsGround)
			{
				return 0;
			}
			Footprint(def, facing, out int width, out int height);
			int count = 0;
			for (int row = 0; row < height; row++)
			{
				for (int column = 0; column < width; column++)
				{
					GridPos p = origin.Offset(column, row);
					if (!Map.InBounds(p))
					{
						continue;
					}
					ResourceNode node = Map.GetNode(p);
					if (node != null && !node.IsRemoved && ClearedByBuilding(node.Def))
					{
						count++;
					}
				}
			}
			return count;
		}

		private PlacementResult CheckCell(GridPos p)
		{
			return CheckCell(p, false);
		}

		/// <summary>
		/// Une tuile n'accueille un bâtiment que proprement, et chemins, puits et drapeaux
		/// ne lui font pas exception. Les arbres cachés par le plan incliné sont laissés
		/// tels quels; seuls les rochers résistent, inconnus de l'aplanissement.
		/// </summary>
		private PlacementResult CheckCell(GridPos p, bool clearsNature)
		{
			if (!Map.InBounds(p))
			{
				return PlacementResult.OutOfBounds;
			}
			if (!Map.GetTerrain(p).IsBuildable())
			{
				return PlacementResult.BlockedTerrain;
			}
			// -1 marks a free tile in the building-id grid, the same value SetFootprint writes
			// back.
			if (Map.GetBuildingId(p) != -1)
			{
				return PlacementResult.Occupied;
			}
			if (Map.HasPath(p))
			{
				return PlacementResult.OnPath;
			}
			ResourceNode node = Map.GetNode(p);
			if (node != null && node.Def.BlocksBuilding
				&& (!clearsNature || !ClearedByBuilding(node.Def)))
			{
				return PlacementResult.BlockedByNode;
			}
			// A tile in front of any existing building's entry cannot be built on, so doors stay
			// free.
			for (int i = 0; i < _buildings.Count; i++)
			{
				if (_buildings[i].EntryTile == p)
				{
					return PlacementResult.BlocksEntrance;
				}
			}
			return PlacementResult.Ok;
		}

		/// <summary>
		/// Vrai tant que tout le village atteint encore le centre et au moins un côté du
		/// bâtiment. Les tuiles déjà construites sont intangibles: un Mimo ne peut pas
		/// passer au travers d'un mur. Les occupants posés à cheval sur deux côtés sont
		/// donc comparés à l'état d'avant la pose.
		/// </summary>
		private bool KeepsVillageConnected(GridPos origin, int width, int height, GridPos entry)
		{
			// The footprint is marked as occupied with a placeholder id only for the flood fill,
			// then reset to -1. This assumes the cells were free, which CheckCell has already
			// confirmed.
			SetFootprint(origin, width, height, int.MaxValue);
			Pathfinder.MarkReachable(Center.EntryTile);
			SetFootprint(origin, width, height, -1);

			// The new building's own entry and every existing entry must stay reachable from the
			// center.
			if (!Pathfinder.WasReached(entry))
			{
				return false;
			}
			for (int i = 0; i < _buildings.Count; i++)
			{
				if (!Pathfinder.WasReached(_buildings[i].EntryTile))
				{
					return false;
				}
			}

			_cutOffEvtador.Clear();
			for (int i = 0; i < _evtador.Count; i++)
			{
				// Evtador standing inside the footprint are skipped; Build moves them to the entry.
				if (!Covers(origin, width, height, _evtador[i].Tile) && !Pathfinder.WasReached(_evtador[i].Tile))
				{
					_cutOffEvtador.Add(_evtador[i]);
				}
			}
			if (_cutOffEvtador.Count == 0)
			{
				return true;
			}

			// Les Evtador posés à cheval conservent leurs deux côtés seulement si les deux
			// restent chacun dans la même partie de la porte.
			Pathfinder.MarkReachable(Center.EntryTile);
			for (int i = 0; i < _cutOffEvtador.Count; i++)
			{
				if (Pathfinder.WasReached(_cutOffEvtador[i].Tile))
				{
					return false;
				}
			}
			return true;
		}

		private void SetFootprint(GridPos origin, int width, int height, int buildingId)
		{
			for (int row = 0; row < height; row++)
			{
				for (int column = 0; column < width; column++)
				{
					Map.SetBuildingId(origin.Offset(column, row), buildingId);
				}
			}
		}

		private static bool Covers(GridPos origin, int width, int height, GridPos p)
		{
			// The origin is inclusive and origin plus size is exclusive: a 2x3 footprint at (4,5)
			// covers x 4..5 and y 5..7.
			return p.X >= origin.X && p.Y >= origin.Y &&
				p.X < origin.X + width && p.Y < origin.Y + height;
		}

		private bool TryFindEntry(GridPos origin, int width, int height, out GridPos entry)
		{
			return TryFindEntry(origin, width, height, -1, out entry);
		}

		private bool TryFindEntry(GridPos origin, int width, int height, int facing, out GridPos entry,
			int stockColumns = 0)
		{
			// La colonne du stock a sa porte aussi, mais seulement s'il reste ailleurs une
			// entree qui suffise a monter les bois: le cote a l'ombre sinon.
			if (stockColumns > 0
				&& TryFindEntryAnywhere(origin, width, height, facing, out entry, stockColumns))
			{
				return true;
			}
			return TryFindEntryAnywhere(origin, width, height, facing, out entry, 0);
		}

		private bool TryFindEntryAnywhere(GridPos origin, int width, int height, int facing, out GridPos entry,
			int stockColumns)
		{
			// Portage horizontal: les côtés longs, vers l'est ou l'ouest. Portage vertical:
			// les côtés courts, qui donnent sur l'ancien tracé.
			bool horizontal = width >= height;
			// The chosen door is the candidate closest to the center by squared distance. With no
			// center, the map center is used instead.
			GridPos center = Center != null ? Center.EntryTile : Map.Center;
			entry = default;
			int bestDistance = int.MaxValue;
			for (int side = 0; side < 4; side++)
			{
				// Seul le côté retenu par le joueur, s'il y en a un.
				if (facing >= 0 && side != SideOf((Facing)facing))
				{
					continue;
				}
				// Sides 0 and 1 run along the width (rows above and below); sides 2 and 3 run
				// along the height.
				int length = side < 2 ? width : height;
				bool alongHandling = horizontal == (side < 2);
				for (int i = 0; i < length; i++)
				{
					// La colonne du stock n'a pas de porte au sens physique: le chariot
					// entre les chevalets, pas entre les murs.
					if (stockColumns > 0 && alongHandling
						&& (side == 0 || side == 3 ? i >= length - stockColumns : i < stockColumns))
					{
						continue;
					}
					GridPos p;
					switch (side)
					{
						case 0: p = origin.Offset(i, -1); break;
						case 1: p = origin.Offset(i, height); break;
						case 2: p = origin.Offset(-1, i); break;
						default: p = origin.Offset(width, i); break;
					}
					if (!Pathfinder.IsWalkable(p))
					{
						continue;
					}
					// Une nature qui bloque la construction ne peut pas servir de porte.
					ResourceNode n = Map.GetNode(p);
					if (n != null && n.Def.BlocksBuilding)
					{
						continue;
					}
					int dx = p.X - center.X;
					int dy = p.Y - center.Y;
					int distance = dx * dx + dy * dy;
					if (distance < bestDistance)
					{
						bestDistance = distance;
						entry = p;
					}
				}
			}
			// Only true if at least one candidate was walkable and free of blocking nodes.
			return bestDistance != int.MaxValue;
		}

		private static int SideOf(Facing facing)
		{
			switch (facing)
			{
				case Facing.South: return 0;
				case Facing.North: return 1;
				case Facing.West: return 2;
				// Any facing other than South, North or West maps to side 3.
				default: return 3;
			}
		}
		#endregion

		#region Bâtiments et ressources

		private Building Build(BuildingDef def, GridPos origin, bool underConstruction)
		{
			return Build(def, origin, underConstruction, def.Width, def.Height);
		}

		private Building Build(BuildingDef def, GridPos origin, bool underConstruction,
			int width, int height, Building farm = null, int facing = -1)
		{
			int id = _nextBuildingId++;
			// Only a construction site gets the delivery share and the age flag (Age >= 2).
			Building building = underConstruction ? new Building(id, def, origin,
				Settings.ConstructionDeliveryShare, Age >= 2) : new Building(id, def, origin);
			building.WorkFactor = ConstructionWorkFactor(def);
			building.Width = width;
			building.Height = height;
			GridPos entry = origin;
			if (!def.IsGround)
			{
				// La porte vise le côté retenu par le joueur, sinon n'importe quel côté.
				if (!TryFindEntry(origin, width, height, facing, out entry, def.StockColumns))
				{
					TryFindEntry(origin, width, height, -1, out entry, def.StockColumns);
				}
			}
			building.InputCapacity = def.Craft?.Input != null
				? Settings.CraftInputCapacity : 0f;
			building.EntryTile = entry;

			for (int row = 0; row < height; row++)
			{
				for (int column = 0; column < width; column++)
				{
					GridPos p = origin.Offset(column, row);
					// Le plan incliné s'aplanit à la tuile: la terrasse garde sa pente entière.
					Map.SetBuildingId(p, id, def.IsGround);
					if (def.PathKind == PathKind.None)
					{
						Map.SetPath(p, false);
					}
					// Un bâtiment rase les natures encombrantes de son emplacement;
					// les rochers (inépuisables) sont épargnés.
					if (def.PathKind == PathKind.None && !def.IsGround)
					{
						ResourceNode cleared = Map.GetNode(p);
						if (cleared != null && !cleared.IsRemoved && ClearedByBuilding(cleared.Def))
						{
							// Clearing happens in the same pass that stamps the tiles, with the
							// same rule CountClearedByBuilding uses for its preview.
							RemoveNode(cleared);
						}
					}
				}
			}
			// Bumped once per placement so code caching map data can tell that the map changed.
			MapVersion++;
			if (_hiddenGifts.Count > 0)
			{
				// Un cadeau caché sur l'emplacement est déplacé.
				MoveGiftsCoveredBy(origin, width, height);
			}
			// Un Mimo sur l'emplacement est posé sur l'entrée.
			for (int i = 0; !def.IsGround && i < _evtador.Count; i++)
			{
				Mimo occupant = _evtador[i];
				// A Mimo standing on or stepping into the footprint is moved to the entry, and its
				// path is cleared.
				if (Covers(origin, width, height, occupant.Tile) || Covers(origin, width, height, occupant.NextTile))
				{
					occupant.Tile = occupant.NextTile = entry;
					occupant.StepProgress = 0f;
					occupant.Path.Clear();
					occupant.PathIndex = 0;
				}
			}
			if (def.StorageCapacity > 0f)
			{
				Storage storage = new Storage(building, Definitions, def.StorageCapacity);
				if (underConstruction)
				{
					building.PendingStorage = storage;
					// Pas de retrait à la fin du chantier: la liste ne grandit plus en régime permanent.
					if (_storages.Capacity < _storages.Count + ConstructionSiteCount + 1)
					{
						_storages.Capacity = _storages.Count + ConstructionSiteCount + 1;
					}
				}
				else
				{
					building.Storage = storage;
					_storages.Add(storage);
				}
			}
			// Les ressources à extraire tombent sur les natures près de leur maison: la zone
			// par défaut naît avec elle.
			if (def.HarvestNodeIds.Length != 0)
			{
				building.CreateDefaultZone(Map);
			}
			_buildings.Add(building);
			_buildingsById.Add(id, building);
			if (farm != null)
			{
				building.Farm = farm;
				building.Specialty = def.Herd != null ? farm.Specialty : null;
				if (def.Crop != null)
				{
					farm.FieldList.Add(building);
				}
				else
				{
					farm.PenList.Add(building);
				}
			}
			if (def.Farm != null)
			{
				RelinkFarms();
			}
			AssignmentsDirty = true;
			Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.BuildingPlaced, building.Id, def.Id));
			return building;
		}
		#endregion

		private static void Mix(ref ulong hash, long value)
		{
			// FNV-1a style step: each of the eight bytes, low byte first, is XORed in and then
			// multiplied by the 64-bit FNV prime.
			for (int i = 0; i < 8; i++)
			{
				hash ^= (byte)(value >> (i * 8));
				hash *= 1099511628211UL;
			}
		}

		private static readonly Comparison<ResourceNode> ByFill = CompareFill;
	}
}
