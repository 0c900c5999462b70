using System;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems;

/// <summary>
/// Campfires and the evening gathering round them.
///
/// A campfire burns only during the evening gathering and only while it holds
/// fuel. In the evening every free villager takes the nearest free seat round a
/// campfire. Sitting there keeps their enjoyment full; it drains again over time.
/// Villagers without a workplace volunteer to haul supplies.
/// </summary>
internal static class CampfireSystem
{
    /// <summary>
    /// Floating tolerance used for fuel loads and supply fractions so rounding leftovers do not
    /// count as real amounts.
    /// </summary>
    private const float Epsilon = 0.0001f;

    private const float HoursPerTick = 1f / 60f;

    /// <summary>
    /// The offsets of the seats round a fire, nearest first. A seat number picks
    /// the n-th of these tiles that is walkable.
    /// </summary>
    private static ReadOnlySpan<sbyte> SeatX =>
        [-1, 1, 0, 0, -1, 1, -1, 1, -2, 2, 0, 0, -2, 2, -2, 2, -1, 1, -1, 1, -2, 2, -2, 2];

    /// <summary>See <see cref="SeatX"/>.</summary>
    private static ReadOnlySpan<sbyte> SeatY =>
        [0, 0, -1, 1, -1, 1, 1, -1, 0, 0, -2, 2, -1, 1, 1, -1, -2, 2, 2, -2, -2, 2, 2, -2];

    public static void Tick(Village village)
    {
        TickVolunteers(village);
        SimulationSettings settings = village.Settings;
        float hour = village.Clock.HourOfDay;
        bool evening = settings.IsEveningGathering(hour);
        float burn = settings.CampfireWoodPerHour * HoursPerTick;

        var buildings = village.Buildings;
        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            if (!building.IsCampfire)
            {
                continue;
            }

            // Seat and guest counts are rebuilt from scratch each tick from the villagers still
            // seated below.
            building.Guests = 0;
            building.TakenSeats = 0;

            // Lit only in the evening and only while it holds fuel.
            building.IsLit = evening && building.Fuel > 0f;
            if (building.IsLit)
            {
                building.Fuel = Math.Max(0f, building.Fuel - burn);
            }
        }

        // Enjoyment drains over time; seated guests keep their seats while they can.
        float decay = settings.CampfireEnjoymentDecayPerHour * HoursPerTick;
        var evtador = village.Evtador;
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            mimo.CampfireEnjoyment = Math.Max(0f, mimo.CampfireEnjoyment - decay);

            Building? campfire = mimo.Campfire;
            if (campfire != null)
            {
                // Seats are bits of an int, so seat numbers must stay below 32; the 24 offsets
                // keep walkable seats within that.
                int bit = 1 << mimo.CampfireSeat;
                // A seat already claimed this tick by someone earlier in the list drops the later
                // sitter, resolving duplicates in list order.
                if (!evening || !campfire.IsCampfire || mimo.CampfireSeat >= campfire.Seats
                    || (campfire.TakenSeats & bit) != 0 || !IsFree(mimo))
                {
                    // The evening is over, the seat is gone or taken, or they are busy.
                    mimo.Campfire = null;
                    continue;
                }

                campfire.TakenSeats |= bit;
                campfire.Guests++;
            }
        }

        if (!evening)
        {
            return;
        }

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            if (mimo.Campfire == null && IsFree(mimo))
            {
                TrySeat(village, mimo);
            }

            // Sitting at the fire keeps enjoyment full. The fire counts as lit if it
            // is lit now, or was lit while they have been sitting there without a break.
            if (!mimo.IsAtCampfire)
                continue;
            // Enjoyment at or near full means it was reset last tick, i.e. the villager sat here
            // without a break; 1.5 times the decay leaves slack for float rounding.
            bool satWithoutBreak = mimo.CampfireEnjoyment
                                   >= 1f - 1.5f * decay;
            mimo.CampfireWasLit = mimo.Campfire.IsLit
                                  || (satWithoutBreak && mimo.CampfireWasLit);
            mimo.CampfireEnjoyment = 1f;
        }
    }

    private static bool IsFree(Mimo mimo)
    {
        // ReSharper disable once ComplexConditionExpression
        return mimo.Activity == MimoActivity.Idle && !mimo.HasWorkTask && !mimo.WaitsAtHome;
    }

    // ---------------------------------------------------------------- volunteers

    /// <summary>
    /// Grown-ups with no workplace volunteer for odd jobs. A task in hand goes on
    /// while they are idle, not at a meal and not waiting at home, and is dropped as
    /// soon as they are doing anything else. Without a task, a free volunteer
    /// delivers what they carry, or, when bored, fetches a new load from storage.
    /// </summary>
    private static void TickVolunteers(Village village)
    {
        var evtador = village.Evtador;
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            if (mimo.Workplace != null || !mimo.IsAdult)
            {
                continue;
            }

            if (mimo.HasWorkTask)
            {
                // Any activity other than idle cancels the volunteer task outright rather than
                // pausing it.
                if (mimo.Activity != MimoActivity.Idle)
                {
                    ConstructionSystem.StopTask(mimo);
                    continue;
                }
                // A meal or waiting at home pauses the task without dropping it.
                if (mimo.MealPlace != null || mimo.WaitsAtHome)
                {
                    continue;
                }

                ConstructionSystem.Step(village, mimo);
                continue;
            }

            if (mimo.Activity != MimoActivity.Idle || mimo.MealPlace != null
                || mimo.Campfire != null || mimo.WaitsAtHome)
            {
                continue;
            }

            // Carrying: deliver first.
            // ReSharper disable once ComplexConditionExpression
            if (mimo.CarriedAmount > Epsilon)
            {
                ConstructionSystem.DeliverLoad(village, mimo, toSites: false);
                continue;
            }

            // Otherwise a bored volunteer fetches a load from storage.
            if (mimo.IsBored)
            {
                ConstructionSystem.TryResupply(village, mimo,
                    village.Settings.CarryCapacity, campfiresOnly: true);
            }
        }
    }

    /// <summary>
    /// Whether the villager has no workplace and is busy with a volunteer task.
    /// </summary>
    internal static bool IsVolunteering(Mimo mimo)
    {
        return mimo.Workplace == null && mimo.HasWorkTask;
    }

    // ------------------------------------------------------------------ seating

    /// <summary>
    /// Puts a free villager on the first free seat of the nearest campfire that
    /// still has one, and records the tile they sit on.
    /// </summary>
    private static void TrySeat(Village village, Mimo mimo)
    {
        var buildings = village.Buildings;
        Building? best = null;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            if (!building.IsCampfire || building.Guests >= building.Seats)
            {
                continue;
            }

            int distance = building.Origin.ChebyshevDistance(mimo.Tile);
            // ReSharper disable once ComplexConditionExpression
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = building;
            }
        }

        if (best == null)
        {
            return;
        }

        // The first seat round this fire that is still free.
        int seat = 0;
        // Guests below Seats was checked, but seats taken beyond Seats could still be flagged; the
        // first clear bit is taken.
        while ((best.TakenSeats & (1 << seat)) != 0)
        {
            seat++;
        }

        best.TakenSeats |= 1 << seat;
        best.Guests++;
        mimo.Campfire = best;
        mimo.CampfireSeat = seat;
        mimo.CampfireSpot = SeatTile(village, best, seat);
    }

    /// <summary>
    /// The tile a seat is sat from: the seat-th walkable tile among the seat
    /// offsets round the fire, or the fire's entry tile if there are not that many.
    /// </summary>
    internal static GridPos SeatTile(Village village, Building fire, int seat)
    {
        int chosen = 0;
        ReadOnlySpan<sbyte> xs = SeatX;
        ReadOnlySpan<sbyte> ys = SeatY;
        for (int d = 0; d < xs.Length; d++)
        {
            GridPos tile = fire.Origin.Offset(xs[d], ys[d]);
            if (!village.Pathfinder.IsWalkable(tile))
            {
                continue;
            }

            // Unwalkable offsets are skipped, so seat n is the n-th walkable offset, not a fixed
            // tile.
            if (chosen++ == seat)
            {
                return tile;
            }
        }

        // With too few walkable tiles several seats share the entry tile.
        return fire.EntryTile;
    }

    // ------------------------------------------------------------------ supplies


    /// <summary>
    /// The supply building within the hauler's range that lacks the largest share
    /// of its supply and can take at least <paramref name="minLoad"/> (or is missing
    /// its whole capacity). Campfires come first, then buildings by job priority;
    /// a building other than a campfire is only chosen while the village's storages
    /// hold enough of its input beyond what the village keeps.
    /// </summary>
    internal static Building? EmptiestSupplyTarget(Village village, float minLoad,
        Building haulerBase, bool campfiresOnly)
    {
        var buildings = village.Buildings;
        Building? best = null;
        float bestMissing = 0f;
        int bestPriority = int.MaxValue;
        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            if (building.SupplyResource == null)
            {
                continue;
            }
            if (campfiresOnly && !building.IsCampfire)
            {
                continue;
            }

            if (!village.IsInHaulerRange(haulerBase, building))
            {
                continue;
            }

            float capacity = building.SupplyCapacity;
            float missing = building.MissingSupply;
            // A building qualifies if missing at least the load, or its whole capacity when that
            // is smaller than the load. Example: capacity 4, load 10: missing 4 qualifies.
            if (capacity <= Epsilon
                || missing < Math.Min(minLoad, capacity) - Epsilon)
            {
                continue;
            }

            // ReSharper disable once ComplexConditionExpression
            if (!building.IsCampfire
                && village.AvailableInStorages(building.SupplyResource)
                   - village.Settings.CraftKeepInputInVillage < 0.9999f)
            {
                continue;
            }

            // Campfires rank before everything else.
            int priority = building.IsCampfire ? -1 : village.JobPriority(building.Def);
            // A lower number is a higher priority; campfires use -1 so they beat any job priority.
            if (priority > bestPriority)
            {
                continue;
            }

            float fraction = missing / capacity;
            // ReSharper disable once ComplexConditionExpression
            if (priority < bestPriority || fraction > bestMissing + Epsilon)
            {
                bestPriority = priority;
                bestMissing = fraction;
                best = building;
            }
        }

        return best;
    }

    /// <summary>
    /// The building nearest to <paramref name="from"/>, within the hauler's range,
    /// that wants the given resource and is still short of it.
    /// </summary>
    internal static Building? NearestSupplyWanting(Village village, ResourceDef resource,
        GridPos from, Building haulerBase)
    {
        var buildings = village.Buildings;
        Building? best = null;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < buildings.Count; i++)
        {
            Building building = buildings[i];
            if (!building.WantsSupply(resource) || building.MissingSupplyOf(resource) <= Epsilon)
            {
                continue;
            }

            if (!village.IsInHaulerRange(haulerBase, building))
            {
                continue;
            }

            int distance = building.EntryTile.ChebyshevDistance(from);
            // Ties keep the earlier building in list order.
            if (distance >= bestDistance)
                continue;
            bestDistance = distance;
            best = building;
        }

        return best;
    }
}
