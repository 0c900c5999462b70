using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Read-only questions about a villager's state: sheet, current doing, mood, relationships and traits.
    /// </summary>
    public static class MimoQueries
    {
        /// <summary>The size of mood change that counts as a trend.</summary>
        public const float TrendThreshold = 0.02f;

        /// <summary>
        /// A mood contribution too small to matter; smaller boosts and drags are left out.
        /// </summary>
        public const float NegligibleMood = 0.005f;

        // ---------------------------------------------------------------- the facts about one villager

        /// <summary>
        /// What the game knows about the villager.
        /// </summary>
        public static MimoSheet GetSheet(Village village, Mimo mimo)
        {
            return new MimoSheet(village, mimo);
        }

        // ---------------------------------------------------------------- what they are doing

        /// <summary>
        /// What the villager is doing, said the way the game would say it. Public occasions come first,
        /// then meals, sleep, waiting for food at home, performing, work, the campfire, and finally
        /// boredom or wandering.
        /// </summary>
        /// <param name="village">The village the villager lives in.</param>
        /// <param name="mimo">The villager.</param>
        /// <param name="place">The place being walked to or used; null when there is none.</param>
        /// <param name="resource">The resource carried or gathered; null when there is none.</param>
        public static MimoDoing GetDoing(Village village, Mimo mimo, out Building place, out ResourceDef resource)
        {
            place = null;
            // The cargo is reported whenever there is one, whatever the trip.
            resource = mimo.CarriedAmount > 0f ? mimo.CarriedResource : null;

            // Public occasions answer first.
            switch (mimo.Activity)
            {
                case MimoActivity.Celebrating: return MimoDoing.Celebrating;
                case MimoActivity.Mourning: return MimoDoing.Mourning;
            }

            // A meal and the walk to it are said before anything else.
            if (mimo.MealTicksLeft > 0 || mimo.MealPlace != null)
            {
                // The meal place is reported even while the meal is still running, so it may be
                // the table being eaten at.
                place = mimo.MealPlace;
                // Ticks left mean the meal has started; a place with no ticks left means the
                // villager is still on the way.
                return mimo.MealTicksLeft > 0 ? MimoDoing.Eating : MimoDoing.GoingToEat;
            }

            if (mimo.Activity == MimoActivity.Sleeping)
            {
                place = mimo.Home;
                // A villager without a home can never count as home, so they sleep outside once
                // they stop moving.
                bool home = mimo.Home != null && mimo.IsAt(mimo.Home);
                // Moving is checked before the home test, so a sleeper still walking is going to
                // bed whether or not a home exists.
                if (mimo.IsMoving) return MimoDoing.GoingToBed;
                if (!home) return MimoDoing.SleepingOutside;
                return mimo.IsWaitingForFood ? MimoDoing.SleepingHungry : MimoDoing.Sleeping;
            }
            // This comes after sleep, so a sleeper waiting for food is reported as sleeping hungry
            // rather than waiting.
            if (mimo.WaitsAtHome)
            {
                place = mimo.Home;
                return MimoDoing.WaitingForFood;
            }

            if (mimo.Activity == MimoActivity.Performing) return mimo.Art == ArtKind.Painting ? MimoDoing.Painting : MimoDoing.PlayingFlute;

            // A job in hand decides it.
            if (mimo.Activity == MimoActivity.Working || mimo.HasWorkTask)
            {
                // The first place set wins, so a construction site outranks a deposit, a pickup
                // and the workplace.
                place = mimo.ConstructionSite ?? mimo.DepositPlace ?? mimo.PickupPlace ?? mimo.Workplace;
                switch (mimo.Action)
                {
                    case MimoAction.Harvesting:
                        // The node's resource replaces any carried cargo while harvesting.
                        if (mimo.TargetNode != null) resource = mimo.TargetNode.Def.Resource;
                        return mimo.IsWaitingForFood ? MimoDoing.WorkingHungry : MimoDoing.Harvesting;
                    case MimoAction.Constructing: return MimoDoing.Constructing;
                    case MimoAction.Depositing: return MimoDoing.Depositing;
                    case MimoAction.PickingUp: return MimoDoing.PickingUp;
                    default:
                        // Hunger outranks moving, so a hungry villager heading to work is reported
                        // as working hungry.
                        if (mimo.IsWaitingForFood) return MimoDoing.WorkingHungry;
                        if (mimo.IsMoving)
                        {
                            // These tests mirror the order used for place above, so the reported
                            // place and doing agree.
                            if (mimo.ConstructionSite != null) return MimoDoing.GoingToSite;
                            if (mimo.DepositPlace != null) return MimoDoing.Carrying;
                            if (mimo.PickupPlace != null) return MimoDoing.GoingToPickUp;
                            if (mimo.TargetNode != null)
                            {
                                resource = mimo.TargetNode.Def.Resource;
                                return MimoDoing.GoingToHarvest;
                            }
                            // Place is reset to the workplace here, overriding whichever place the
                            // ?? chain picked.
                            place = mimo.Workplace;
                            return MimoDoing.GoingToWork;
                        }
                        place = mimo.Workplace;
                        return MimoDoing.WaitingAtWork;
                }
            }

            // Either being at the campfire or having one assigned is enough; the place may be null
            // when only the first holds.
            if (mimo.IsAtCampfire || mimo.Campfire != null)
            {
                place = mimo.Campfire;
                return MimoDoing.AtCampfire;
            }

            // The remainder: boredom, waiting for food, or wandering.
            if (mimo.IsBored) return MimoDoing.Bored;
            // Outside work, hunger is still reported as working hungry, since this method has no
            // separate idle-hungry doing.
            if (mimo.IsWaitingForFood) return MimoDoing.WorkingHungry;
            return MimoDoing.Wandering;
        }

        // ---------------------------------------------------------------- the mood and what moves it

        /// <summary>
        /// Where the mood stands right now, broken down factor by factor.
        /// </summary>
        public static MoodBreakdown GetMood(Village village, Mimo mimo)
        {
            return MoodBreakdown.Of(village.Settings, mimo);
        }

        /// <summary>
        /// The factors that raise the villager's mood, strongest first, negligible ones left out.
        /// Clears <paramref name="boosts"/> and fills it; returns how many there are.
        /// </summary>
        public static int GetMoodBoosts(Village village, Mimo mimo, List<MoodFactor> boosts)
        {
            // The caller's list is reused and cleared first, so results from an earlier call never
            // remain.
            boosts.Clear();
            MoodBreakdown breakdown = MoodBreakdown.Of(village.Settings, mimo);
            foreach (MoodFactorKind kind in AllFactors)
            {
                MoodFactor factor = breakdown.Factor(village.Settings, kind);
                // Only contributions strictly above 0.005 are kept; exactly 0.005 is left out.
                if (factor.Contribution > NegligibleMood) InsertSorted(boosts, factor, false);
            }
            return boosts.Count;
        }

        /// <summary>
        /// The factors that fall short for the villager, deepest shortfall first, negligible ones left out.
        /// Clears <paramref name="drags"/> and fills it; returns how many there are.
        /// </summary>
        public static int GetMoodDrags(Village village, Mimo mimo, List<MoodFactor> drags)
        {
            drags.Clear();
            MoodBreakdown breakdown = MoodBreakdown.Of(village.Settings, mimo);
            foreach (MoodFactorKind kind in AllFactors)
            {
                MoodFactor factor = breakdown.Factor(village.Settings, kind);
                // A factor can appear both as a boost and as a drag when both its contribution and
                // shortfall exceed the threshold.
                if (factor.Shortfall > NegligibleMood) InsertSorted(drags, factor, true);
            }
            return drags.Count;
        }

        /// <summary>The order the factors are read off.</summary>
        private static readonly MoodFactorKind[] AllFactors =
        {
            MoodFactorKind.Home, MoodFactorKind.Food, MoodFactorKind.Rest, MoodFactorKind.Variety, MoodFactorKind.Social,
            MoodFactorKind.Art, MoodFactorKind.Beauty, MoodFactorKind.Boredom, MoodFactorKind.Cold, MoodFactorKind.Campfire,
            MoodFactorKind.Tales, MoodFactorKind.Pottery, MoodFactorKind.Baths, MoodFactorKind.Inn
        };

        /// <summary>
        /// Inserts into the list, strongest first — by contribution for a boost, by shortfall for a drag;
        /// equal values keep their insertion order.
        /// </summary>
        private static void InsertSorted(List<MoodFactor> factors, MoodFactor factor, bool byShortfall)
        {
            // The same key that orders the list also filtered the factor in the caller.
            float key = byShortfall ? factor.Shortfall : factor.Contribution;
            // The scan walks back from the end past strictly smaller keys, so an equal key lands
            // after the ones already placed. With keys 0.3, 0.1, adding 0.1 gives 0.3, 0.1,
            // 0.1(new).
            int slot = factors.Count;
            while (slot > 0 && (byShortfall ? factors[slot - 1].Shortfall : factors[slot - 1].Contribution) < key) slot--;
            factors.Insert(slot, factor);
        }

        // ---------------------------------------------------------------- the bonds and the house

        /// <summary>
        /// The villager's friends, highest affinity first, at most <paramref name="max"/>.
        /// <paramref name="friends"/> is cleared and filled; returns how many there are. Ties keep the
        /// village's roster order.
        /// </summary>
        public static int GetClosestFriends(Village village, Mimo mimo, List<Friendship> friends, int max = int.MaxValue)
        {
            friends.Clear();
            // This guard also stops friends[max - 1] from being read with a negative index.
            if (max <= 0) return 0;
            Relationships relationships = village.Relationships;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo other = evtador[i];
                if (!relationships.AreFriends(mimo, other)) continue;
                float affinity = relationships.Affinity(mimo, other);
                // When the list is full, a newcomer must strictly beat the weakest kept friend; a
                // tie keeps the earlier one in roster order.
                if (friends.Count == max && affinity <= friends[max - 1].Affinity) continue;
                // The weakest entry is dropped before inserting, so the count never exceeds max.
                if (friends.Count == max) friends.RemoveAt(max - 1);
                int slot = friends.Count;
                while (slot > 0 && friends[slot - 1].Affinity < affinity) slot--;
                friends.Insert(slot, new Friendship(other, affinity));
            }
            return friends.Count;
        }

        /// <summary>
        /// The other members of the villager's household. Clears <paramref name="partners"/> and fills
        /// it; returns how many there are, or none if the villager has no household.
        /// </summary>
        public static int GetPartners(Mimo mimo, List<Mimo> partners)
        {
            partners.Clear();
            Household household = mimo.Household;
            if (household == null) return 0;
            IReadOnlyList<Mimo> members = household.Members;
            // The villager is skipped by reference, so every other member counts as a partner.
            for (int i = 0; i < members.Count; i++) if (members[i] != mimo) partners.Add(members[i]);
            return partners.Count;
        }

        /// <summary>
        /// The villagers who grew up in this household, eldest first; equal ages keep the village's
        /// roster order. Clears <paramref name="children"/> and fills it; returns how many there are.
        /// </summary>
        public static int GetChildrenRaised(Village village, Household household, List<Mimo> children)
        {
            children.Clear();
            // A null household has no children rather than matching villagers whose parent
            // household is null.
            if (household == null) return 0;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo candidate = evtador[i];
                // Only the recorded parent household counts; being in the household now does not
                // matter.
                if (candidate.ParentHousehold != household) continue;
                int slot = children.Count;
                while (slot > 0 && children[slot - 1].AgeDays < candidate.AgeDays) slot--;
                children.Insert(slot, candidate);
            }
            return children.Count;
        }

        /// <summary>
        /// The children of a villager's household, oldest first — see <see cref="GetChildrenRaised(Village, Household, List{Mimo})"/>.
        /// </summary>
        public static int GetChildrenRaised(Village village, Mimo mimo, List<Mimo> children)
        {
            // A villager with no household gets an empty list through the null check in the
            // overload.
            return GetChildrenRaised(village, mimo.Household, children);
        }

        /// <summary>
        /// The traits the villager has, in a fixed order. Clears <paramref name="traits"/>
        /// and fills it; returns how many there are.
        /// </summary>
        public static int GetTraits(Mimo mimo, List<MimoTraits> traits)
        {
            traits.Clear();
            // Traits come out in the order of AllTraits, not the order the villager gained them.
            foreach (MimoTraits trait in AllTraits) if (mimo.HasTrait(trait)) traits.Add(trait);
            return traits.Count;
        }

        /// <summary>The order the traits are read off.</summary>
        private static readonly MimoTraits[] AllTraits =
        {
            MimoTraits.Sociable, MimoTraits.Shy, MimoTraits.Hardworking, MimoTraits.Dreamer, MimoTraits.Affectionate
        };
    }
}
