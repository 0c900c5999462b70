using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Systems;

/// <summary>
/// The once-a-day accounting pass: seasons, regrowth, tree spreading, fields, herds, goods,
/// school, ageing, departures, social life and arrivals, in that order.
/// </summary>
internal static class DailySystem
{
    /// <summary>The eight cells around a tile, used for saplings spreading into vacant forest.</summary>
    private static readonly int[] AroundX = [ 1, 1, 0, -1, -1, -1, 0, 1 ];
    /// <summary>
    /// Each index i pairs AroundX[i] with AroundY[i], so both arrays must keep the same length and
    /// order. TryFindSeedTile also sizes its scan from AroundX.Length.
    /// </summary>
    private static readonly int[] AroundY = [ 0, 1, 1, 1, 0, -1, -1, -1 ];

    public static void Run(Village village)
    {
        // The winter reserve is updated before the production days are closed and before anything
        // today consumes or produces.
        village.UpdateWinterReserve();

        village.CloseProductionDays();
        Seasons(village);
        village.StartKnowledgeDay();
        RegrowNodes(village);
        SpreadTrees(village);
        Fields(village);
        Herds(village);
        GoodsSystem.Daily(village);
        School(village);
        UpdateEvtador(village);
        ArtSystem.Daily(village);

        // While the tutorial is on, the streak counters are zeroed instead of advanced. Nobody
        // leaves from boredom, hunger or unhappiness, and nobody dies of thirst.
        bool tutorial = village.Tutorial.IsActive;

        if (tutorial)
        {
            ResetCounters(village);
        }
        else
        {
            BoredDepartures(village);
            HungryDepartures(village);
            Thirst(village);
        }

        // The social pass runs after the hunger and thirst removals, so it only sees the Evtador
        // still in the village, and it runs before the unhappiness check.
        SocialSystem.Daily(village);

        if (!tutorial)
        {
            Departures(village);
        }

        // Arrivals come last, so free housing has already been freed by today's departures.
        Arrivals(village);
    }

    private static void Seasons(Village village)
    {
        SimulationSettings settings = village.Settings;
        int day = village.Clock.Day;

        // Day 0 is skipped, so the first season of a new game raises no SeasonStarted event and
        // closes no report.
        if (day > 0 && settings.DayOfSeason(day) == 0)
        {
            village.CloseSeasonReport();
            village.Events.Add(new SimulationEvent(village.Clock.Tick, SimulationEventType.SeasonStarted, count: (int)settings.SeasonOf(day)));
        }

        // The warning fires once, a set number of days before winter begins.
        int untilWinter = settings.DaysUntilWinter(day);

        // The match is exact, so the warning fires on a single day only. A WinterWarningDays of 0
        // or less never fires.
        if (untilWinter > 0 && untilWinter == settings.WinterWarningDays)
        {
            village.Events.Add(new SimulationEvent(village.Clock.Tick, SimulationEventType.WinterSoon, count: untilWinter));
        }
    }

    /// <summary>
    /// Ages every node by a day. Killed animals are removed once depleted or after they have lain
    /// too long; exhaustible nodes are removed once depleted; everything else withers or regrows
    /// with the season.
    /// </summary>
    private static void RegrowNodes(Village village)
    {
        Season season = village.Season;
        bool seasonStarted = village.DayOfSeason == 0;
        IReadOnlyList<ResourceNode> nodes = village.Map.Nodes;

        for (int i = 0; i < nodes.Count; i++)
        {
            ResourceNode node = nodes[i];

            if (node.IsRemoved)
            {
                continue;
            }

            // IdleDays counts days since the node was last touched. Carcass removal and tree
            // spreading both read it, and SpreadTrees resets it to 0 after seeding.
            node.IdleDays++;

            if (node.IsKilled)
            {
                // A killed animal goes when it is used up or once it has lain longer than
                // AnimalCarcassDays. With a setting of 3 it is removed on the fourth idle day.
                if (node.IsDepleted || node.IdleDays > village.Settings.AnimalCarcassDays)
                {
                    village.RemoveNode(node);
                }

                continue;
            }

            if (node.Def.IsExhaustible)
            {
                if (node.IsDepleted)
                {
                    village.RemoveNode(node);
                }

                continue;
            }

            // Withering is only decided on the day a season begins; regrowth runs every day.
            if (seasonStarted && node.Def.IsDormantIn(season) && node.Def.WithersWhenDormant)
            {
                node.Wither();
                continue;
            }

            node.Regrow(season);
        }
    }

    /// <summary>
    /// A handful of the standing trees try to seed a new one each day, so a wood that has been
    /// thinned slowly closes back up again. Bounded on both sides - only so many a day, and a spot
    /// needs empty ground and not too many trees around it - so it cannot pack the forest solid.
    /// </summary>
    private static void SpreadTrees(Village village)
    {
        SimulationSettings settings = village.Settings;
        NodeDef? tree = village.TreeDef;
        IReadOnlyList<ResourceNode> nodes = village.Map.Nodes;
        int total = nodes.Count;

        if (tree == null || total == 0 || settings.TreeSpreadMaxPerDay <= 0)
        {
            return;
        }

        int planted = 0;
        // Start the scan at a different place each day, so planting is spread around the map
        // rather than always eating the start of the node list first.
        int offset = (int)((uint)(village.Clock.Day * 7919) % (uint)total);

        // Nodes planted during the scan are appended to the list but not visited, because total
        // was read before the loop.
        for (int step = 0; step < total && planted < settings.TreeSpreadMaxPerDay; step++)
        {
            ResourceNode node = nodes[(offset + step) % total];

            if (node.IsRemoved || node.Def != tree || node.IdleDays < settings.TreeSpreadDays)
            {
                continue;
            }

            ResourceNode? neighbour = IdleNeighbourTree(village, node);

            if (neighbour == null || !TryFindSeedTile(village, node, neighbour, out GridPos tile))
            {
                continue;
            }

            village.PlantTree(tile);
            // Both parents are reset, so the same pair cannot seed again until TreeSpreadDays have
            // passed once more.
            node.IdleDays = 0;
            neighbour.IdleDays = 0;
            planted++;
        }
    }

    /// <summary>An eight-cell neighbour with the same kind that has also gone a while unused.</summary>
    private static ResourceNode? IdleNeighbourTree(Village village, ResourceNode node)
    {
        WorldMap map = village.Map;

        for (int i = 0; i < AroundX.Length; i++)
        {
            GridPos at = node.Pos.Offset(AroundX[i], AroundY[i]);

            // Neighbours are checked in AroundX order, so the first qualifying tree wins. The tree
            // is not checked for removal; only GetNode is consulted.
            if (map.InBounds(at)
                && map.GetNode(at) is { } other
                && other.Def == node.Def
                && other.IdleDays >= village.Settings.TreeSpreadDays)
            {
                return other;
            }
        }

        return null;
    }

    private static bool TryFindSeedTile(Village village, ResourceNode a, ResourceNode b, out GridPos tile)
    {
        // Sixteen slots are scanned: 0-7 are the cells around a and 8-15 the cells around b. The
        // scan starts at a random slot and wraps, so neither parent is favoured.
        int start = village.Random.NextInt(AroundX.Length * 2);

        for (int i = 0; i < AroundX.Length * 2; i++)
        {
            int slot = (start + i) % (AroundX.Length * 2);
            ResourceNode anchor = slot < AroundX.Length ? a : b;
            int cell = slot % AroundX.Length;
            tile = anchor.Pos.Offset(AroundX[cell], AroundY[cell]);

            if (CanTreeGrowAt(village, tile))
            {
                return true;
            }
        }

        tile = default;
        return false;
    }

    /// <summary>
    /// Forest, or bare ground, with nothing on it, no building, no path, not cleared, no site next
    /// to it, not a building's entry, and not already crowded with trees - the radius test keeps
    /// new trees from packing an area solid.
    /// </summary>
    internal static bool CanTreeGrowAt(Village village, GridPos p)
    {
        WorldMap map = village.Map;

        if (!map.InBounds(p))
        {
            return false;
        }

        Terrain terrain = map.GetTerrain(p);

        if (terrain != Terrain.Grass && terrain != Terrain.Forest)
        {
            return false;
        }

        if (map.GetNode(p) != null || map.GetBuildingId(p) != -1 || map.HasPath(p) || map.IsCleared(p))
        {
            return false;
        }

        if (map.GetSiteAround(p, 1) != null)
        {
            return false;
        }

        IReadOnlyList<Building> buildings = village.Buildings;

        for (int i = 0; i < buildings.Count; i++)
        {
            if (buildings[i].EntryTile == p)
            {
                return false;
            }
        }

        int nearby = 0;
        NodeDef? tree = village.TreeDef;

        // The 5x5 square includes p itself, but p is already known to hold no node, so only the 24
        // cells around it can count.
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                GridPos around = p.Offset(dx, dy);

                if (map.InBounds(around)
                    && map.GetNode(around) is { } other
                    && other.Def == tree)
                {
                    nearby++;
                }
            }
        }

        // The new tree is allowed only while the crowd is strictly below TreeSpreadMaxNearby. A
        // setting of 0 or less therefore blocks all spreading.
        return nearby < village.Settings.TreeSpreadMaxNearby;
    }

    /// <summary>
    /// Daily crop growth on every watered, sown field. The first day of winter freezes whatever is
    /// standing or ripe, and a resting field goes fallow again.
    /// </summary>
    private static void Fields(Village village)
    {
        bool frost = village.Season == Season.Winter && village.DayOfSeason == 0;

        // On the first day of winter, the fields of every farm lose what they carried.
        IReadOnlyList<Building> buildings = village.Buildings;

        // On any day other than the first of winter, frost is false and this loop does not run.
        for (int i = 0; frost && i < buildings.Count; i++)
        {
            Building building = buildings[i];

            if (building.Def.Farm != null)
            {
                bool touched = false;
                float lost = 0f;
                List<Building> farmFields = building.FieldList;

                for (int jf = 0; jf < farmFields.Count; jf++)
                {
                    // Fields still under construction keep their state through the frost.
                    if (!farmFields[jf].IsUnderConstruction && Freeze(farmFields[jf], ref lost))
                    {
                        touched = true;
                    }
                }

                if (touched)
                {
                    village.Events.Add(new SimulationEvent(
                        village.Clock.Tick, SimulationEventType.CropsFrozen, building.Id, building.Def.Id, (int)lost));
                }
            }
        }

        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            CropSpec? crop = building.Def.Crop;

            if (crop == null || building.IsUnderConstruction)
            {
                continue;
            }

            float lost = 0f;

            if (frost && Freeze(building, ref lost))
            {
                village.Events.Add(new SimulationEvent(
                    village.Clock.Tick, SimulationEventType.CropsFrozen, building.Id, building.Def.Id, (int)lost));

                continue;
            }

            if (building.CropPhase == CropPhase.Growing)
            {
                if (building.IsWatered)
                {
                    // Growth advances only on watered days, and the day count is clamped at
                    // crop.GrowthDays when the field ripens. Ripening sets CropStock to the full
                    // yield.
                    int growthDays = ++building.GrowthDays;

                    if (growthDays >= crop.GrowthDays)
                    {
                        building.GrowthDays = crop.GrowthDays;
                        building.CropPhase = CropPhase.Ripe;
                        building.CropStock = crop.Yield;
                    }
                }

                // Work banked on a growing field does not carry over to the next day.
                building.FieldWork = 0f;
            }
            else if (building.CropPhase == CropPhase.Resting)
            {
                // Resting lasts exactly one daily pass before the field can be sown again.
                building.CropPhase = CropPhase.Fallow;
                building.FieldWork = 0f;
            }
            else if (building.CropPhase == CropPhase.Fallow && !ProcessSystem.CanSowNow(village, crop))
            {
                // The soil banks no labour toward a crop that cannot be sown yet.
                building.FieldWork = 0f;
            }
        }
    }

    /// <summary>Kills whatever a sown field was carrying when the cold sets in.</summary>
    private static bool Freeze(Building field, ref float lost)
    {
        if (field.CropPhase != CropPhase.Growing && field.CropPhase != CropPhase.Ripe)
        {
            return false;
        }

        if (field.CropPhase == CropPhase.Ripe)
        {
            lost += field.CropStock;
        }

        field.CropPhase = CropPhase.Fallow;
        field.CropStock = 0f;
        field.GrowthDays = 0;
        field.FieldWork = 0f;

        return true;
    }

    private static void Herds(Village village)
    {
        // Each herd adds a day's output, capped at a few days' worth. See SimulationSettings.HerdOutputBufferDays.
        SimulationSettings settings = village.Settings;
        IReadOnlyList<Building> buildings = village.Buildings;

        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            HerdSpec? herd = building.Def.Herd;

            if (herd == null || building.IsUnderConstruction || building.Animals == 0)
            {
                continue;
            }

            float rate = herd.ProductFor(building.Specialty).PerAnimalPerDay;
            // The cap scales with the current animal count. If animals are lost, the stored output
            // is cut down to the new cap on the next pass.
            float cap = building.Animals * rate * settings.HerdOutputBufferDays;
            building.OutputReady = Math.Min(cap, building.OutputReady + building.Animals * rate);
        }
    }

    private static void UpdateEvtador(Village village)
    {
        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];

            // Today's food groups become yesterday's.
            mimo.FoodGroupsYesterday = mimo.FoodGroupsToday;
            mimo.FoodGroupsToday = 0;

            // The day's lowest energy either adds a low-energy day or, once rested, clears the streak.
            SimulationSettings settings = village.Settings;

            if (mimo.LowestEnergyToday < settings.TiredBelowEnergy)
            {
                // The guard keeps a very long low-energy streak from wrapping around to a negative
                // value.
                if (mimo.LowEnergyDays < int.MaxValue)
                {
                    mimo.LowEnergyDays++;
                }
            }
            else if (mimo.LowestEnergyToday >= settings.RestedFromEnergy)
            {
                mimo.LowEnergyDays = 0;
                mimo.IsTired = false;
            }

            // Today's low-water mark restarts from the current energy; other systems presumably
            // lower it during the day.
            mimo.LowestEnergyToday = mimo.Energy;
            mimo.AgeDays++;

            if (mimo.Stage == LifeStage.Child && mimo.AgeDays >= village.Settings.ChildhoodDays)
            {
                mimo.Stage = LifeStage.Adult;
                // The hunger streak is restarted on the day a child grows up. The hunger rule
                // counts only adults, so childhood days never carry over.
                mimo.HungryDays = 0;
                mimo.WantsAutoJob = village.AutoAssignNewEvtador;
                village.AssignmentsDirty = true;

                village.Events.Add(new SimulationEvent(
                    village.Clock.Tick, SimulationEventType.ChildGrewUp, mimo.Id, mimo.Name, count: 1));
            }
        }
    }

    /// <summary>
    /// Counts the days a Mimo has been unemployed and bored; once the count reaches
    /// <see cref="SimulationSettings.BoredDaysBeforeDeparture"/> the Mimo leaves the village.
    /// </summary>
    private static void BoredDepartures(Village village)
    {
        SimulationSettings settings = village.Settings;
        IReadOnlyList<Mimo> evtador = village.Evtador;

        // The loop goes backwards because RemoveMimo shrinks the list while it is being walked.
        for (int i = evtador.Count - 1; i >= 0; i--)
        {
            Mimo mimo = evtador[i];

            // Leaving takes an unbroken run of bored, unemployed days. One employed or less bored
            // day resets the count to 0.
            mimo.BoredDays = Village.IsUnemployed(mimo) && mimo.Boredom >= 0.3f
                ? mimo.BoredDays + 1
                : 0;

            if (mimo.BoredDays < settings.BoredDaysBeforeDeparture)
            {
                continue;
            }

            village.RemoveMimo(mimo);
            village.Events.Add(new SimulationEvent(
                village.Clock.Tick, SimulationEventType.LeftOutOfBoredom, mimo.Id, mimo.Name, count: 1));
        }
    }

    /// <summary>
    /// Adults who have been hungry for too many days leave, taking their household and its
    /// children with them. See SimulationSettings.HungryDaysBeforeDeparture.
    /// </summary>
    private static void HungryDepartures(Village village)
    {
        SimulationSettings settings = village.Settings;
        IReadOnlyList<Mimo> evtador = village.Evtador;
        List<Mimo> leaving = village.LeavingScratch;

        // An adult below the hunger bar today adds a hungry day; anyone else starts over.
        for (int i = 0; i < evtador.Count; i++)
        {
            evtador[i].HungryDays = evtador[i].IsAdult && evtador[i].Satiety < settings.HungryBelowSatiety
                ? evtador[i].HungryDays + 1
                : 0;
        }

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];

            // The Contains check stops a Mimo already taken along with a household from starting a
            // second departure event.
            if (!mimo.IsAdult || mimo.HungryDays < settings.HungryDaysBeforeDeparture || leaving.Contains(mimo))
            {
                continue;
            }

            // The event amount counts everyone this Mimo takes along: themself, household members
            // not yet leaving, and underage children of the household. Two starving spouses give
            // one event covering both.
            int before = leaving.Count;
            leaving.Add(mimo);
            Household? household = mimo.Household;

            if (household != null)
            {
                IReadOnlyList<Mimo> members = household.Members;

                for (int m = 0; m < members.Count; m++)
                {
                    if (!leaving.Contains(members[m]))
                    {
                        leaving.Add(members[m]);
                    }
                }

                for (int m = 0; m < evtador.Count; m++)
                {
                    if (evtador[m].ParentHousehold == household && !evtador[m].IsAdult && !leaving.Contains(evtador[m]))
                    {
                        leaving.Add(evtador[m]);
                    }
                }
            }

            village.Events.Add(new SimulationEvent(
                village.Clock.Tick, SimulationEventType.LeftOutOfHunger, mimo.Id, mimo.Name, count: leaving.Count - before));
        }

        // Removal waits until every hungry adult has been gathered, so the counting loops above
        // never run over a list that is changing. LeavingScratch is shared and must be left empty.
        for (int i = 0; i < leaving.Count; i++)
        {
            village.RemoveMimo(leaving[i]);
        }

        leaving.Clear();
    }

    private static void ResetCounters(Village village)
    {
        // Tutorial mode: nobody leaves or dies while the lesson runs.
        foreach (Mimo mimo in village.Evtador)
        {
            mimo.BoredDays = 0;
            mimo.HungryDays = 0;
            mimo.ThirstyDays = 0;
            mimo.UnhappyDays = 0;
        }
    }

    /// <summary>
    /// Today's water check: without water every Mimo adds a thirsty day, and one who has gone
    /// thirsty longer than <see cref="SimulationSettings.ThirstDaysBeforeDeath"/> dies. Water
    /// clears the count.
    /// </summary>
    private static void Thirst(Village village)
    {
        bool hasWater = village.HasWater;
        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = evtador.Count - 1; i >= 0; i--)
        {
            Mimo mimo = evtador[i];

            mimo.ThirstyDays = hasWater ? 0 : mimo.ThirstyDays + 1;

            // Death comes only once the count is strictly above ThirstDaysBeforeDeath. With a
            // setting of 3, the Mimo dies on the fourth dry day.
            if (mimo.ThirstyDays <= village.Settings.ThirstDaysBeforeDeath)
            {
                continue;
            }

            village.Events.Add(new SimulationEvent(
                village.Clock.Tick, SimulationEventType.DiedOfThirst, mimo.Id, mimo.Name, count: mimo.ThirstyDays));

            // Here the event is added before the removal-like call, which is the reverse of the
            // departure methods.
            village.JoinTree(mimo);
        }
    }

    /// <summary>
    /// Evtador whose happiness has stayed below the departure threshold for
    /// <see cref="SimulationSettings.UnhappyDaysBeforeDeparture"/> days leave the village, each on
    /// their own. A day at or above the threshold resets the count.
    /// </summary>
    private static void Departures(Village village)
    {
        SimulationSettings settings = village.Settings;
        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = evtador.Count - 1; i >= 0; i--)
        {
            Mimo mimo = evtador[i];

            mimo.UnhappyDays = mimo.Happiness < settings.DepartureHappinessThreshold ? mimo.UnhappyDays + 1 : 0;

            if (mimo.UnhappyDays < settings.UnhappyDaysBeforeDeparture)
            {
                continue;
            }

            village.RemoveMimo(mimo);
            village.Events.Add(new SimulationEvent(
                village.Clock.Tick, SimulationEventType.MimoDeparted, mimo.Id, mimo.Name, count: 1));
            // Only unhappy departures are counted here. Bored and hungry departures do not call
            // CountDeparture.
            village.CountDeparture();
        }
    }

    private static void School(Village village)
    {
        SimulationSettings settings = village.Settings;

        // Every finished teaching building holds a fixed number of pupils per teacher working there.
        int pupils = 0;
        IReadOnlyList<Building> buildings = village.Buildings;

        for (int i = 0; i < buildings.Count; i++)
        {
            if (buildings[i].Def.TeachesChildren && !buildings[i].IsUnderConstruction)
            {
                pupils += buildings[i].Workers.Count * settings.SchoolPupilsPerTeacher;
            }
        }

        if (pupils <= 0)
        {
            return;
        }

        IReadOnlyList<Mimo> evtador = village.Evtador;
        int attended = 0;
        List<Mimo> served = new List<Mimo>();

        // Children with the fewest school days first.
        for (int stage = 0; attended < pupils && stage <= settings.SchoolDaysToEducate * 4; stage++)
        {
            for (int i = 0; i < evtador.Count && attended < pupils; i++)
            {
                Mimo mimo = evtador[i];

                if (mimo.IsAdult || mimo.SchoolDays != stage)
                {
                    continue;
                }

                // The count is raised only after all stages have run, so a child served at this
                // stage does not match the next stage in the same run, and attends at most once a day.
                served.Add(mimo);
                attended++;
            }
        }

        for (int i = 0; i < served.Count; i++)
        {
            served[i].SchoolDays++;
        }

        if (attended > 0)
        {
            // Knowledge depends on the seats that were filled, not on the seats on offer. With 2
            // teachers, 5 pupils each and 3 children, only 3 pupils earn knowledge.
            village.AddKnowledge(attended * settings.SchoolKnowledgePerPupil);
        }
    }

    private static void Arrivals(Village village)
    {
        SimulationSettings settings = village.Settings;
        // Room for newcomers is the free housing left after the children already here.
        int room = village.FreeHousing - village.ChildPopulation;

        if (room <= 0)
        {
            return;
        }

        // Nobody new moves into a lost village.
        if (village.IsLost)
        {
            return;
        }

        // Newcomers only come to a village that is happy enough.
        bool happyEnough = village.AverageHappiness >= settings.ArrivalHappinessThreshold;
        // Each open inn raises the daily chance by InnArrivalBonus, and the result is capped at
        // certainty. For example, 0.1 * (1 + 0.5*2) = 0.2.
        float chance = Math.Min(1f, settings.ArrivalChancePerDay * (1f + settings.InnArrivalBonus * village.OpenInnCount));

        if (!happyEnough || !village.Random.Chance(chance))
        {
            return;
        }

        // NextInt(1, max+1) is taken here to give a group of 1 to MaxArrivalGroup, then trimmed to
        // the room available.
        int count = Math.Min(room, village.Random.NextInt(1, settings.MaxArrivalGroup + 1));

        for (int i = 0; i < count; i++)
        {
            village.AddMimo(village.DrawNewcomerAge());
        }

        village.BondNewcomers(count);
        village.Events.Add(new SimulationEvent(
            village.Clock.Tick, SimulationEventType.MigrantsArrived, count: count));
        village.CountArrivals(count);
    }
}
