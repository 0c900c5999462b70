using System.Collections.Generic;

namespace PribeVio.Simulation.Systems;

/// <summary>
/// Runs when assignments need updating and hands out jobs and homes, and decides
/// who lives with whom.
/// </summary>
internal static class AssignmentSystem
{
    public static void Run(Village village)
    {
        // The flag is cleared before the work so that anything this run sets dirty again is kept
        // for the next run and not wiped.
        village.AssignmentsDirty = false;
        village.UpdateTemporaryJobs();

        IReadOnlyList<Mimo> evtador = village.Evtador;
        IReadOnlyList<Building> buildings = village.Buildings;

        // Villagers flagged for an automatic job get one attempt at it.
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            if (!mimo.WantsAutoJob)
            {
                continue;
            }

            // The flag is cleared even if the assignment fails, so each request gets exactly one
            // attempt.
            mimo.WantsAutoJob = false;
            village.TryAutoAssign(mimo);
        }

        // The homeless move into their preferred home, or else into the house with
        // room that is nearest their workplace (or the village centre).
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            if (mimo.Home != null)
            {
                continue;
            }

            Building? preferred = PreferredHome(mimo);
            if (preferred != null)
            {
                MoveIn(mimo, preferred);
                continue;
            }

            Building anchor = Anchor(village, mimo);
            Building? best = null;
            int bestDistance = int.MaxValue;
            // Ties keep the first building in list order because only a strictly smaller distance
            // replaces the best.
            for (int k = 0; k < buildings.Count; k++)
            {
                if (buildings[k].FreeHousing <= 0)
                {
                    continue;
                }

                int distance = Distance(buildings[k], anchor);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = buildings[k];
                }
            }

            if (best != null)
            {
                MoveIn(mimo, best);
            }
        }

        // Single adults leave overcrowded houses.
        MoveGrownUpsOut(village);

        // Households that live apart are brought back under one roof, and children
        // live in their parents' home.
        IReadOnlyList<Household> households = village.Households;
        for (int i = 0; i < households.Count; i++)
        {
            if (!households[i].LivesTogether)
            {
                ReuniteHousehold(village, households[i]);
            }
        }

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            Building? home = mimo.ParentHousehold?.Home;
            // Children are pulled into the parents' home even when it is full, as long as it is a
            // house at all; this can leave it overcrowded.
            if (!mimo.IsAdult && home != null && home.HousingCapacity > 0 && mimo.Home != home)
            {
                MoveIn(mimo, home);
            }
        }

        // Finally, singles move closer to work where the gain is worth it.
        MoveSinglesCloserToWork(village);
    }

    /// <summary>
    /// Moves single adults out of overcrowded houses into the house with room that
    /// is nearest their workplace (or the village centre).
    /// </summary>
    private static void MoveGrownUpsOut(Village village)
    {
        IReadOnlyList<Mimo> evtador = village.Evtador;
        IReadOnlyList<Building> buildings = village.Buildings;
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            // Negative free housing means overcrowded. Only single adults leave; household members
            // and children stay.
            if (!mimo.IsAdult || mimo.Home == null || mimo.Home.FreeHousing >= 0
                || mimo.Household != null)
            {
                continue;
            }

            // Only when another house has room; otherwise they stay where they are.
            Building anchor = Anchor(village, mimo);
            Building? better = null;
            int bestDistance = int.MaxValue;
            for (int k = 0; k < buildings.Count; k++)
            {
                if (buildings[k] == mimo.Home || buildings[k].FreeHousing <= 0)
                {
                    continue;
                }

                int distance = Distance(buildings[k], anchor);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    better = buildings[k];
                }
            }

            if (better != null)
            {
                MoveIn(mimo, better);
            }
        }
    }

    /// <summary>
    /// Singles who live far from their work move closer - but only closer by a
    /// walk worth making. The gain has to clear <see cref="SimulationSettings.HomeMoveMinGain"/>:
    /// nobody swaps a house across the village just to save one step to the same building.
    /// </summary>
    private static void MoveSinglesCloserToWork(Village village)
    {
        int minGain = village.Settings.HomeMoveMinGain;
        if (minGain <= 0)
            return;
        var evtador = village.Evtador;
        var buildings = village.Buildings;
        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            if (!CanMove(mimo))
                continue;
            // Distance counts 0 when either building is missing, but CanMove guarantees both home
            // and workplace here.
            int current = Distance(mimo.Home!, mimo.Workplace!);
            Building? better = null;
            // A candidate must be at least minGain nearer. Example: current 10, minGain 3 gives a
            // bound of 7; a house at 7 qualifies and then the bound drops to 6, so only a strictly
            // nearer house replaces it.
            int bestScore = current - minGain;
            for (int k = 0; k < buildings.Count; k++)
            {
                Building candidate = buildings[k];
                if (candidate == mimo.Home || candidate.FreeHousing <= 0)
                    continue;
                int distance = Distance(candidate, mimo.Workplace!);
                if (distance <= bestScore)
                {
                    bestScore = distance - 1;
                    better = candidate;
                }
            }

            if (better != null)
            {
                MoveIn(mimo, better);
                continue;
            }

            /*
                No free room, but a swap still helps. Two singles trade homes when
                their combined walk to work shrinks by at least minGain:
                newSum <= combinedBefore - minGain.
            */
            for (int p = 0; p < evtador.Count; p++)
            {
                Mimo other = evtador[p];
                // Housemates are skipped, since trading the same home changes nothing.
                if (other == mimo || !CanMove(other) || other.Home == mimo.Home)
                    continue;
                int combinedBefore = current + Distance(other.Home!, other.Workplace!);
                int newSum = Distance(other.Home!, mimo.Workplace!) + Distance(mimo.Home!, other.Workplace!);
                if (newSum > combinedBefore - minGain)
                    continue;
                Building oldHome = mimo.Home!;
                MoveIn(mimo, other.Home!);
                MoveIn(other, oldHome);
                // Only one swap per villager per run; after it, current holds the old distance, so
                // the loop stops before reusing a stale value.
                break;
            }
        }
    }

    private static bool CanMove(Mimo mimo)
    {
        return mimo.IsAdult && mimo.Household == null && mimo.Home != null
               && mimo.Workplace != null && mimo.Activity != MimoActivity.Sleeping;
    }

    private static Building Anchor(Village village, Mimo mimo)
    {
        return mimo.Workplace ?? village.Center;
    }

    private static int Distance(Building? a, Building? b)
    {
        if (a == null || b == null)
        {
            // A missing building counts as zero distance, so the anchor never excludes a
            // candidate.
            return 0;
        }

        return Village.Gap(a.Origin, a.Width, a.Height, b.Origin, b.Width, b.Height);
    }

    /// <summary>
    /// A child's parents' home, if it houses anyone at all; otherwise the home of
    /// any member of their household (their parents' household for a child) that
    /// still has a free bed.
    /// </summary>
    private static Building? PreferredHome(Mimo mimo)
    {
        if (!mimo.IsAdult)
        {
            Building? parents = mimo.ParentHousehold?.Home;
            if (parents != null && parents.HousingCapacity > 0)
            {
                return parents;
            }
        }

        // An adult looks only to their own household; a child without one falls back to the
        // parents' household.
        Household? household = mimo.Household
                               ?? (mimo.IsAdult ? null : mimo.ParentHousehold);
        if (household == null)
        {
            return null;
        }

        IReadOnlyList<Mimo> members = household.Members;
        for (int i = 0; i < members.Count; i++)
        {
            if (members[i].Home != null && members[i].Home!.FreeHousing > 0)
            {
                return members[i].Home;
            }
        }

        return null;
    }

    /// <summary>
    /// Brings a household back under one roof.
    ///
    /// First the members try to gather in the home of one of them; failing that,
    /// in the house with room for all of them that is nearest their workplaces;
    /// failing that, members trade places with single adults living in the home
    /// that already holds most of the household.
    /// </summary>
    private static void ReuniteHousehold(Village village, Household household)
    {
        IReadOnlyList<Mimo> members = household.Members;

        // 1. Gather in the home of a member that has room for everyone.
        for (int i = 0; i < members.Count; i++)
        {
            if (TryGatherIn(household, members[i].Home))
            {
                return;
            }
        }

        // 2. Find a house with room for everyone, closest to all their workplaces.
        IReadOnlyList<Building> buildings = village.Buildings;
        Building? spacious = null;
        int bestScore = int.MaxValue;
        for (int i = 0; i < buildings.Count; i++)
        {
            Building candidate = buildings[i];
            // Room is needed only for members not already living there, so a house holding part of
            // the household needs fewer free beds.
            if (candidate.HousingCapacity == 0
                // ReSharper disable once ComplexConditionExpression
                || candidate.FreeHousing < members.Count - MembersIn(household, candidate))
            {
                continue;
            }

            int score = 0;
            for (int j = 0; j < members.Count; j++)
            {
                score += Distance(candidate, Anchor(village, members[j]));
            }

            if (score < bestScore)
            {
                bestScore = score;
                spacious = candidate;
            }
        }

        if (spacious != null && TryGatherIn(household, spacious))
        {
            return;
        }

        // 3. Last resort: trade places with single adults in the home holding most members.
        Building? pole = null;
        // Starting at zero with a strict comparison means the first home reaching the highest
        // count wins.
        int most = 0;
        for (int i = 0; i < members.Count; i++)
        {
            int here = MembersIn(household, members[i].Home);
            if (members[i].Home != null && here > most)
            {
                most = here;
                pole = members[i].Home;
            }
        }

        if (pole == null)
        {
            return;
        }

        for (int i = 0; i < members.Count; i++)
        {
            Mimo mimo = members[i];
            // Members already in the pole home, or with no home to trade, are skipped; a trade
            // needs a home to give the guest.
            if (mimo.Home == pole || mimo.Home == null)
            {
                continue;
            }

            IReadOnlyList<Mimo> guests = pole.Residents;
            for (int j = 0; j < guests.Count; j++)
            {
                Mimo guest = guests[j];
                if (guest.Household == null && guest.IsAdult)
                {
                    // The guest moves out first so the pole home's bed is free before the member
                    // moves in. Each member trades with at most one guest.
                    MoveIn(guest, mimo.Home);
                    MoveIn(mimo, pole);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Moves every member not yet living in <paramref name="home"/> into it, if it
    /// has room for all of them; returns whether it did.
    /// </summary>
    private static bool TryGatherIn(Household household, Building? home)
    {
        if (home == null || home.HousingCapacity == 0)
        {
            return false;
        }

        IReadOnlyList<Mimo> members = household.Members;
        // ReSharper disable once ComplexConditionExpression
        if (home.FreeHousing < members.Count - MembersIn(household, home))
        {
            return false;
        }

        for (int i = 0; i < members.Count; i++)
        {
            if (members[i].Home != home)
            {
                MoveIn(members[i], home);
            }
        }
        return true;
    }

    private static int MembersIn(Household household, Building? home)
    {
        int count = 0;
        IReadOnlyList<Mimo> members = household.Members;
        for (int i = 0; i < members.Count; i++)
        {
            if (home != null && members[i].Home == home)
            {
                count++;
            }
        }
        return count;
    }

    private static void MoveIn(Mimo mimo, Building home)
    {
        // Moving into the home already held removes and re-adds the resident, which leaves the
        // count unchanged.
        mimo.Home?.RemoveResident(mimo);
        home.AddResident(mimo);
        mimo.Home = home;
    }
}
