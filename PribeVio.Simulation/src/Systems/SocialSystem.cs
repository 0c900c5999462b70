using System.Collections.Generic;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Evtador build the village's social life: time together breeds affection,
    /// affection breeds friendship, grown people become a couple and start a
    /// home, and single adults drift into the households of those close to
    /// them.
    /// </summary>
    internal static class SocialSystem
    {
        /// <summary>Where a pair of Evtador get to be together.</summary>
        internal enum Place { None, Home, Work, Wander, Festival }

        /// <summary>
        /// Runs only on ticks that are a multiple of SocialIntervalTicks, so each pass credits the
        /// whole interval at once. A zero interval would divide by zero here.
        /// </summary>
        public static void Tick(Village village)
        {
            SimulationSettings settings = village.Settings;
            if (village.Clock.Tick % settings.SocialIntervalTicks != 0)
            {
                return;
            }

            // A tick counts as one in-game minute, so 30 ticks between passes credit half an hour
            // of time together.
            float hours = settings.SocialIntervalTicks * (1f / 60f);
            IReadOnlyList<Mimo> evtador = village.Evtador;
            // Each unordered pair is visited once, because j starts past i, so no bond gains twice
            // in one pass.
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo a = evtador[i];
                for (int j = i + 1; j < evtador.Count; j++)
                {
                    Mimo b = evtador[j];
                    Place place = SharedPlace(settings, a, b);
                    if (place == Place.None)
                    {
                        continue;
                    }

                    // Each person's own trait brings their gain up or down.
                    float factor = 0.5f * (TraitFactor(a, place) + TraitFactor(b, place));
                    float amount = RatePerHour(settings, place) * hours * factor;
                    ChangeAffinity(village, a, b, amount);
                }
            }
        }

        /// <summary>Daily upkeep: bonds and homes. Runs once per in-game day.</summary>
        public static void Daily(Village village)
        {
            SimulationSettings settings = village.Settings;
            // Everyone slowly forgets what they did not share.
            IReadOnlyList<Mimo> evtador = village.Evtador;
            // Decay applies only while affinity is above zero, so one day's decay can push a bond
            // below zero once but never keeps driving it further down.
            for (int i = 0; i < evtador.Count; i++)
            {
                for (int j = i + 1; j < evtador.Count; j++)
                {
                    if (village.Relationships.Affinity(evtador[i], evtador[j]) > 0f)
                    {
                        ChangeAffinity(village, evtador[i], evtador[j], -settings.AffinityDecayPerDay);
                    }
                }
            }

            // Couples form before singles join households, so a Mimo who pairs up today is no
            // longer single when households are checked.
            FormCouples(village);
            JoinHouseholds(village);
        }

        /// <summary>Two adults who like each other become a couple and start a home.</summary>
        private static void FormCouples(Village village)
        {
            SimulationSettings settings = village.Settings;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo a = evtador[i];
                // IsSingleAdult is read again for each i, so someone paired earlier in this loop
                // is skipped as a later a.
                if (!IsSingleAdult(a))
                {
                    continue;
                }

                for (int j = i + 1; j < evtador.Count; j++)
                {
                    Mimo b = evtador[j];
                    if (!IsSingleAdult(b)
                        || !village.Relationships.AreFriends(a, b)
                        || village.Relationships.AreFamily(a, b)
                        || village.Relationships.Affinity(a, b) < settings.CoupleThreshold)
                    {
                        continue;
                    }

                    float chance = settings.CoupleChancePerDay;
                    if (a.HasTrait(MimoTraits.Affectionate) || b.HasTrait(MimoTraits.Affectionate))
                    {
                        // Either partner being Affectionate doubles the daily chance, so a 5%
                        // chance becomes 10%.
                        chance *= 2f;
                    }

                    if (!village.SocialRandom.Chance(chance))
                    {
                        continue;
                    }

                    Household home = village.FormHousehold(a, b);
                    village.Events.Add(new SimulationEvent(
                        village.Clock.Tick, SimulationEventType.BecameCouple, a.Id, a.Name, 1, b.Id, b.Name, home.Id));
                    // Once a has a partner, later Evtador are not tried with a that day.
                    break;
                }
            }
        }

        /// <summary>
        /// Single adults with no home yet fall in with a household of friends
        /// when they are close to every member and there is room for them.
        /// </summary>
        private static void JoinHouseholds(Village village)
        {
            SimulationSettings settings = village.Settings;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            IReadOnlyList<Household> households = village.Households;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo single = evtador[i];
                if (!IsSingleAdult(single))
                {
                    continue;
                }

                for (int h = 0; h < households.Count; h++)
                {
                    Household household = households[h];
                    // A household is full at four members, and the new member must already be
                    // close to everyone in it.
                    if (household.Members.Count >= Household.MaxMembers || !IsCloseToAll(village, single, household))
                    {
                        continue;
                    }

                    float chance = settings.HouseholdJoinChancePerDay;
                    if (single.HasTrait(MimoTraits.Affectionate))
                    {
                        chance *= 2f;
                    }

                    if (!village.SocialRandom.Chance(chance))
                    {
                        continue;
                    }

                    // JoinedHousehold records the member count after joining, so this event always
                    // reports the new size.
                    village.JoinHousehold(household, single);
                    village.Events.Add(new SimulationEvent(
                        village.Clock.Tick, SimulationEventType.JoinedHousehold, single.Id, single.Name, household.Members.Count, -1, null, household.Id));
                    // One household per single per day; once joined, the single is no longer a
                    // single adult.
                    break;
                }
            }
        }

        /// <summary>True when the single Mimo is a friend of every member, and not family of any of them.</summary>
        internal static bool IsCloseToAll(Village village, Mimo mimo, Household household)
        {
            Relationships relations = village.Relationships;
            IReadOnlyList<Mimo> members = household.Members;
            for (int i = 0; i < members.Count; i++)
            {
                // An empty household passes this test, since there is no member to fail.
                if (!relations.AreFriends(mimo, members[i])
                    || relations.AreFamily(mimo, members[i])
                    || relations.Affinity(mimo, members[i]) < village.Settings.HouseholdJoinThreshold)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSingleAdult(Mimo mimo)
        {
            return mimo.IsAdult && mimo.Household == null;
        }

        /// <summary>
        /// The checks run in order of priority, so a pair who qualify for several places count only
        /// for the first: festival, then home, then work, then wander.
        /// </summary>
        private static Place SharedPlace(SimulationSettings settings, Mimo a, Mimo b)
        {
            // Celebrating together at the same gathering counts as a festival for both.
            if (a.Activity == MimoActivity.Celebrating && b.Activity == MimoActivity.Celebrating
                && a.HasArrived && b.HasArrived && a.GatherPlace == b.GatherPlace)
            {
                return Place.Festival;
            }

            // The first test rules out two homeless Evtador matching on a shared null home.
            if (a.Home != null && a.Home == b.Home && a.IsAt(a.Home) && b.IsAt(b.Home))
            {
                return Place.Home;
            }

            if (a.Activity == MimoActivity.Working && b.Activity == MimoActivity.Working
                && a.Workplace != null && a.Workplace == b.Workplace
                && a.Tile.ChebyshevDistance(b.Tile) <= settings.MeetRadius)
            {
                return Place.Work;
            }

            if (IsOutAndAbout(a) && IsOutAndAbout(b) && a.Tile.ChebyshevDistance(b.Tile) <= settings.MeetRadius)
            {
                return Place.Wander;
            }

            return Place.None;
        }

        private static bool IsOutAndAbout(Mimo mimo)
        {
            return mimo.Activity == MimoActivity.Idle || mimo.Activity == MimoActivity.Performing;
        }

        private static float RatePerHour(SimulationSettings settings, Place place)
        {
            switch (place)
            {
                case Place.Home: return settings.AffinityHomePerHour;
                case Place.Work: return settings.AffinityWorkPerHour;
                case Place.Festival: return settings.AffinityFestivalPerHour;
                default: return settings.AffinityWanderPerHour;
            }
        }

        /// <summary>How a single Mimo's traits speed up or slow down a bond in a shared place.</summary>
        internal static float TraitFactor(Mimo mimo, Place place)
        {
            float factor = 1f;
            if (mimo.HasTrait(MimoTraits.Sociable) && place != Place.Home)
            {
                factor += 0.4f;
            }

            if (mimo.HasTrait(MimoTraits.Shy))
            {
                factor += place == Place.Home ? 0.3f : -0.4f;
            }

            if (mimo.HasTrait(MimoTraits.Hardworking) && place == Place.Work)
            {
                factor += 0.4f;
            }

            if (mimo.HasTrait(MimoTraits.Dreamer) && place == Place.Wander)
            {
                factor += 0.4f;
            }

            if (mimo.HasTrait(MimoTraits.Affectionate) && place == Place.Home)
            {
                factor += 0.3f;
            }

            return factor;
        }

        /// <summary>Changes how good two Evtador feel about each other, and turns it into or away from friendship.</summary>
        internal static void ChangeAffinity(Village village, Mimo a, Mimo b, float delta)
        {
            SimulationSettings settings = village.Settings;
            Relationships relations = village.Relationships;
            // Affinity has no cap or floor here; only the friendship thresholds react to it.
            float affinity = relations.Affinity(a, b) + delta;
            relations.SetAffinity(a, b, affinity);

            bool friends = relations.AreFriends(a, b);
            // Becoming a friend and losing a friend use separate thresholds, so a bond near one
            // limit does not flip back and forth each pass.
            if (!friends && affinity >= settings.FriendThreshold)
            {
                relations.SetFriends(a, b, true);
                // FriendCount moves only when the friendship flag flips, which keeps it in step
                // with the flag for each pair.
                a.FriendCount++;
                b.FriendCount++;
                village.Events.Add(new SimulationEvent(
                    village.Clock.Tick, SimulationEventType.BecameFriends, a.Id, a.Name, 1, b.Id, b.Name, -1));
            }
            else if (friends && affinity < settings.FriendLossThreshold)
            {
                relations.SetFriends(a, b, false);
                a.FriendCount--;
                b.FriendCount--;
            }
        }
    }
}
