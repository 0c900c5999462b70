using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.Systems;

/// <summary>
/// The celebration. While it is festival time the villagers gather in rings around their
/// gathering places and dance; dancing members of a household send hearts. When it ends, births
/// are decided.
/// </summary>
/// <remarks>
/// Each dancer gets a slot: the first slots sit evenly on the outer circle of the ring, and any
/// further dancers are placed inside it. Every slot is turned into a walkable tile near its
/// position on the ring.
/// </remarks>
internal static class FestivalSystem
{
    public static void Tick(Village village)
    {
        Festival festival = village.Festival;
        GameClock clock = village.Clock;
        // Starting and ending depend only on the clock, so a festival that is cut off still ends
        // on the first tick outside festival time.
        bool wanted = village.Settings.IsFestivalTime(clock.Day, clock.HourOfDay);

        if (wanted && !festival.IsActive)
        {
            Start(village);
        }
        else if (!wanted && festival.IsActive)
        {
            End(village);
        }

        if (festival.IsActive)
        {
            // Dancing also runs on the tick the festival starts, but not on the tick it ends.
            Dance(village);
        }
    }

    private static void Start(Village village)
    {
        Festival festival = village.Festival;
        SimulationSettings settings = village.Settings;
        IReadOnlyList<Mimo> evtador = village.Evtador;

        festival.IsActive = true;
        festival.Number++;
        festival.StartTick = village.Clock.Tick;
        festival.RotationDegrees = 0f;
        festival.HeartsSent = 0;

        // The ring is sized for however many Evtador take part.
        int dancers = GatheringPlaces.Choose(village, festival.Branches);

        festival.DancerCount = dancers;
        festival.RondeRadius = settings.RondeRadiusFor(dancers);
        // LayoutTree reads DancerCount, so the count must be set before the call.
        LayoutTree(village);

        // Slots are handed out household by household, then to Evtador without a household, so
        // family members tend to get neighbouring places. NextSlot decides how the shared counter
        // advances for each branch.
        int slot = 0;
        IReadOnlyList<Household> households = village.Households;

        for (int h = 0; h < households.Count; h++)
        {
            households[h].HeartsSent = 0;
            IReadOnlyList<Mimo> members = households[h].Members;

            for (int m = 0; m < members.Count; m++)
            {
                TakePlace(village, members[m], GatheringPlaces.NextSlot(members[m], festival.Branches, ref slot));
            }
        }

        for (int i = 0; i < evtador.Count; i++)
        {
            if (evtador[i].Household == null)
            {
                TakePlace(village, evtador[i], GatheringPlaces.NextSlot(evtador[i], festival.Branches, ref slot));
            }
        }

        village.Events.Add(new SimulationEvent(
            village.Clock.Tick, SimulationEventType.FestivalStarted, count: evtador.Count));
    }

    /// <summary>
    /// Rebuilds the gathering branches while the festival runs (or clears them otherwise), then
    /// lays out the ring around the centre again.
    /// </summary>
    internal static void Layout(Village village)
    {
        if (village.Festival.IsActive)
        {
            GatheringPlaces.Rebuild(village, village.Festival.Branches);
        }
        else
        {
            village.Festival.Branches.Clear();
        }

        LayoutTree(village);
    }

    private static void LayoutTree(Village village)
    {
        Festival festival = village.Festival;
        Building? center = village.Center;

        // The number of outer-circle slots is capped by both the dancer count and RondeCircleMax,
        // and is at least 1 on the settings side. With 0 dancers CircleCount is 0.
        festival.CircleCount = Math.Min(festival.DancerCount, Math.Max(1, village.Settings.RondeCircleMax));
        festival.InnerMinRadius = center != null ? Festival.InnerMinRadiusFor(center.Def.Width, center.Def.Height) : 1f;
    }

    private static void TakePlace(Village village, Mimo mimo, int slot)
    {
        Festival festival = village.Festival;
        GatheringRing? branch = festival.BranchOf(mimo);
        int circles = branch?.CircleCount ?? festival.CircleCount;
        int dancers = branch?.Count ?? festival.DancerCount;
        float outerRadius = branch?.Radius ?? festival.RondeRadius;

        mimo.DanceSlot = slot;

        float radius = outerRadius;

        // The first `circles` slots are spaced evenly on the outer ring. For example, with 8
        // circles slot 2 sits at 90 degrees. Later slots are placed inside the ring by InnerPlace,
        // seeded with the festival number.
        if (slot < circles)
        {
            mimo.DanceAngle = 360f * slot / circles;
        }
        else
        {
            Festival.InnerPlace(
                slot - circles,
                dancers - circles,
                branch?.InnerMinRadius ?? festival.InnerMinRadius,
                outerRadius,
                festival.Number,
                out float angle,
                out radius);

            mimo.DanceAngle = angle;
        }

        // The Center fallback can be null when the Mimo has no branch. Without a place to
        // gather around, the Mimo takes no part in the dance.
        Building? place = branch?.Place ?? village.Center;

        if (place == null)
        {
            mimo.DanceSlot = -1;
            mimo.IsDancing = false;
            return;
        }

        mimo.DanceTile = RondeTile(village, place, mimo.DanceAngle, radius);
        mimo.IsDancing = false;
        // Multiplying by 0.37 staggers the starting heart progress, so dancers do not all send
        // hearts on the same tick. For example, slot 3 starts at 0.11.
        mimo.HeartProgress = slot * 0.37f % 1f;
    }

    private static void Dance(Village village)
    {
        Festival festival = village.Festival;
        SimulationSettings settings = village.Settings;
        long sinceStart = village.Clock.Tick - festival.StartTick;

        // The rotation is worked out from the elapsed ticks instead of being built up step by
        // step, so it is the same after any number of ticks and never drifts.
        festival.RotationDegrees = sinceStart * settings.RondeDegreesPerTick % 360f;

        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];

            if (mimo.DanceSlot < 0)
            {
                continue;
            }

            // A Mimo dances only while standing on its assigned tile. Walking there does not
            // advance hearts.
            mimo.IsDancing = mimo.HasArrived && mimo.Tile == mimo.DanceTile;

            Household? household = mimo.Household;

            if (!mimo.IsDancing || household == null)
            {
                continue;
            }

            // The heart interval shortens linearly from the maximum at happiness 0 to the
            // minimum at happiness 1.
            float happiness = Math.Clamp(household.Happiness, 0f, 1f);
            // This interpolates from max to min. With max 600, min 200 and happiness 0.75, the
            // interval is 300 ticks. An interval of 0 would make the step infinite.
            float interval = settings.HeartMaxIntervalTicks
                + (settings.HeartMinIntervalTicks - settings.HeartMaxIntervalTicks) * happiness;

            mimo.HeartProgress += 1f / interval;

            if (mimo.HeartProgress < 1f)
            {
                continue;
            }

            // Taking away 1 instead of resetting to 0 keeps the leftover progress, so at most one
            // heart is sent per tick.
            mimo.HeartProgress -= 1f;
            household.HeartsSent++;
            festival.HeartsSent++;
            village.Events.Add(new SimulationEvent(
                village.Clock.Tick,
                SimulationEventType.HeartSent,
                mimo.Id,
                mimo.Name,
                count: 1,
                otherId: -1,
                otherName: null,
                householdId: household.Id));
        }
    }

    private static void End(Village village)
    {
        Festival festival = village.Festival;

        festival.IsActive = false;

        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = 0; i < evtador.Count; i++)
        {
            evtador[i].DanceSlot = -1;
            evtador[i].IsDancing = false;
            evtador[i].GatherPlace = null;
        }

        festival.Branches.Clear();
        festival.LastElders = 0;

        // Births are decided after the dance state is cleared. Births uses the household
        // HeartsSent only indirectly, if at all.
        int births = Births(village);

        festival.LastBirths = births;
        village.Events.Add(new SimulationEvent(village.Clock.Tick, SimulationEventType.FestivalEnded, count: births));

        // The no-birth explanation is only raised for an inhabited village. The second amount is
        // average happiness as a whole percent.
        if (births == 0 && village.Population > 0)
        {
            village.Events.Add(new SimulationEvent(
                village.Clock.Tick,
                SimulationEventType.NoBirth,
                count: (int)WhyNoBirth(village),
                otherId: (int)MathF.Round(village.AverageHappiness * 100f)));
        }
    }

    /// <returns>How many Evtador were born this festival.</returns>
    private static int Births(Village village)
    {
        SimulationSettings settings = village.Settings;
        int births = 0;
        // The first festivals always allow a birth.
        bool guaranteed = village.Festival.Number <= settings.GuaranteedBirthFestivals;
        bool relief = SmallVillageRelief(village);

        // A happy enough village has a child in the household with room; failing that, a
        // guaranteed or small village may have one in any home with a free bed.
        if (village.Population > 0
            && (guaranteed || village.AverageHappiness >= BirthHappiness(village)))
        {
            if (HouseholdWithRoom(village, null) is { } receiving)
            {
                Birth(village, receiving);
                births++;
            }
            else if ((guaranteed || relief)
                && HomeWithRoom(village) is { } home)
            {
                BirthInVillage(village, home);
                births++;
            }
        }

        IReadOnlyList<Household> families = village.Households;

        for (int i = 0; i < families.Count; i++)
        {
            Household household = families[i];

            if (household.Happiness < settings.HappyHouseholdThreshold
                || !village.Random.Chance(settings.HappyHouseholdBirthChance))
            {
                continue;
            }

            Household? receiving = HouseholdWithRoom(village, household);

            if (receiving == null)
            {
                // Room is a village-wide limit. Once HouseholdWithRoom fails it fails for every
                // later household, so the loop stops.
                break;
            }

            Birth(village, receiving);
            births++;
        }

        return births;
    }

    /// <summary>
    /// True for a village below <see cref="SimulationSettings.SmallVillagePopulation"/> whose
    /// Evtador are all adults, in spring or summer. Such a village gets an easier birth threshold.
    /// </summary>
    private static bool SmallVillageRelief(Village village)
    {
        if (village.Population >= village.Settings.SmallVillagePopulation)
        {
            return false;
        }

        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = 0; i < evtador.Count; i++)
        {
            if (!evtador[i].IsAdult)
            {
                return false;
            }
        }

        // Children of any age rule the relief out, and so do autumn and winter.
        return village.Season == Season.Spring || village.Season == Season.Summer;
    }

    private static float BirthHappiness(Village village)
    {
        return SmallVillageRelief(village)
            ? village.Settings.SmallVillageBirthHappinessThreshold
            : village.Settings.BirthHappinessThreshold;
    }

    /// <summary>
    /// The household that would raise a newborn: <paramref name="preferred"/> when it has a
    /// finished home, otherwise the happiest household that has one. Null when no household has
    /// a home, or when there is no room in the village for another child - see
    /// <see cref="RoomToGrowUp"/>.
    /// </summary>
    private static Household? HouseholdWithRoom(Village village, Household? preferred)
    {
        if (!RoomToGrowUp(village))
        {
            return null;
        }

        // Households whose home is unfinished are skipped. Ties in happiness go to the earliest
        // household in the list.
        if (preferred != null && HasRoom(preferred))
        {
            return preferred;
        }

        Household? best = null;
        IReadOnlyList<Household> families = village.Households;

        for (int i = 0; i < families.Count; i++)
        {
            if (!HasRoom(families[i]))
            {
                continue;
            }

            if (best == null || families[i].Happiness > best.Happiness)
            {
                best = families[i];
            }
        }

        return best;
    }

    private static bool HasRoom(Household household)
    {
        return household.Home != null && !household.Home.IsUnderConstruction;
    }

    /// <summary>
    /// The village has more free housing than children already here, so a newborn has a bed.
    /// </summary>
    private static bool RoomToGrowUp(Village village)
    {
        // The comparison is strict: with 3 free beds and 3 children, no further birth is allowed.
        return village.FreeHousing > village.ChildPopulation;
    }

    /// <summary>The first finished building with a free bed, while the village has room for another child.</summary>
    private static Building? HomeWithRoom(Village village)
    {
        if (!RoomToGrowUp(village))
        {
            return null;
        }

        IReadOnlyList<Building> buildings = village.Buildings;

        for (int i = 0; i < buildings.Count; i++)
        {
            if (!buildings[i].IsUnderConstruction && buildings[i].FreeHousing > 0)
            {
                return buildings[i];
            }
        }

        return null;
    }

    /// <summary>Why a festival ended without a birth. See <see cref="NoBirthReason"/>.</summary>
    internal static NoBirthReason WhyNoBirth(Village village)
    {
        bool guaranteed = village.Festival.Number <= village.Settings.GuaranteedBirthFestivals;

        // The reasons are checked in the same order Births gates on them, room first and then
        // happiness.
        if (HomeWithRoom(village) == null)
        {
            return NoBirthReason.NoRoom;
        }

        if (!guaranteed && village.AverageHappiness < BirthHappiness(village))
        {
            return NoBirthReason.Unhappy;
        }

        return village.Households.Count == 0 ? NoBirthReason.NoCouple : NoBirthReason.NoHomeForCouples;
    }

    private static void BirthInVillage(Village village, Building home)
    {
        // This child has no ParentHousehold, so only affinity with the home's residents is set,
        // not family ties.
        Mimo child = village.AddMimo(0);

        child.Happiness = 0.7f;
        child.Home = home;
        home.AddResident(child);

        IReadOnlyList<Mimo> residents = home.Residents;

        for (int i = 0; i < residents.Count; i++)
        {
            if (!ReferenceEquals(residents[i], child))
            {
                village.Relationships.SetAffinity(child, residents[i], village.Settings.FamilyAffinity);
            }
        }

        village.Events.Add(new SimulationEvent(village.Clock.Tick, SimulationEventType.MimoBorn, child.Id, child.Name, count: 1));
        village.CountBirth();
    }

    private static void Birth(Village village, Household household)
    {
        Mimo child = village.AddMimo(0);

        child.Happiness = 0.7f;
        child.ParentHousehold = household;
        child.Home = household.Home;
        // Births only calls this after HasRoom, so Home is known to be non-null and finished here.
        household.Home.AddResident(child);

        foreach (Mimo parent in household.Members)
        {
            village.Relationships.SetAffinity(child, parent, village.Settings.FamilyAffinity);
            village.Relationships.SetFamily(child, parent);
        }

        // Older children from the same family are siblings as well.
        IReadOnlyList<Mimo> evtador = village.Evtador;

        for (int i = 0; i < evtador.Count; i++)
        {
            // The check skips the newborn because it already has this ParentHousehold.
            if (ReferenceEquals(evtador[i].ParentHousehold, household) && !ReferenceEquals(evtador[i], child))
            {
                village.Relationships.SetFamily(child, evtador[i]);
            }
        }

        village.Events.Add(new SimulationEvent(
            village.Clock.Tick, SimulationEventType.MimoBorn, child.Id, child.Name, count: 1, otherId: -1, otherName: null, householdId: household.Id));

        village.CountBirth();
    }

    /// <summary>
    /// The walkable tile for a position on the ring - the cell the position falls on when it is
    /// walkable, otherwise the closest walkable cell within two tiles of it, falling back to the
    /// centre's own entry.
    /// </summary>
    internal static GridPos RondeTile(Village village, Building center, float angleDegrees, float radius)
    {
        float radians = angleDegrees * MathF.PI / 180f;
        // The angle is measured from the centre building's footprint midpoint. Floor maps the
        // point to the cell containing it, including negative coordinates.
        float x = center.Origin.X + center.Def.Width * 0.5f + radius * MathF.Cos(radians);
        float y = center.Origin.Y + center.Def.Height * 0.5f + radius * MathF.Sin(radians);
        GridPos onTile = new((int)MathF.Floor(x), (int)MathF.Floor(y));

        if (village.Pathfinder.IsWalkable(onTile))
        {
            return onTile;
        }

        // Closest walkable tile to the exact position, squared distance so no square root is
        // needed: the tile's own centre against the ring's, tie-broken by the tile order the
        // search happens to visit (scanning dy then dx, strictly smaller only).
        GridPos nearest = center.EntryTile;
        float nearestSquared = float.MaxValue;

        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dx = -2; dx <= 2; dx++)
            {
                GridPos candidate = onTile.Offset(dx, dy);

                if (!village.Pathfinder.IsWalkable(candidate))
                {
                    continue;
                }

                float ox = candidate.X + 0.5f - x;
                float oy = candidate.Y + 0.5f - y;
                float squared = ox * ox + oy * oy;

                if (squared < nearestSquared)
                {
                    nearestSquared = squared;
                    nearest = candidate;
                }
            }
        }

        return nearest;
    }
}
