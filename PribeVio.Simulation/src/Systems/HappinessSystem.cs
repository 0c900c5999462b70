using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Happiness isn't a reading of the moment — it's where life has been heading,
    /// drifting toward today's score a little each tick. A fine value, a bad night, or a
    /// joyful journey barely moves it; weeks like that move it a lot.
    /// </summary>
    internal static class HappinessSystem
    {
        public static void Tick(Village village)
        {
            SimulationSettings settings = village.Settings;
            // Response per hour is spread over 60 ticks and capped at 1 so a step can never
            // overshoot the target.
            float perTick = System.Math.Min(1f, settings.HappinessResponsePerHour
                * (1f / 60f));

            // Hunger in winter uses a stronger pull, also capped at 1 so happiness lands on the
            // target at most.
            float winterDrift = System.Math.Min(
                1f, perTick * settings.WinterHungerGloomFactor);
            bool winter = village.Season == Season.Winter;

            List<Building> monuments = village.MonumentList;
            // Monuments are refreshed before the loop so every mimo this tick sees the same list.
            village.FindMonuments();

            var evtador = village.Evtador;
            // Tales mood is the same for every mimo, so it is computed once per tick.
            float tales = TalesMood(village);
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building home = mimo.Home;
                mimo.HasWarmHome = winter && home != null && home.Def.WarmInWinter;
                mimo.HomeLevel = home != null ? home.Level : 0;
                mimo.HasPottery = village.Clock.Day < mimo.PotteryUntilDay;
                mimo.LivesNearMonument = home != null && IsNearMonument(home, monuments);
                NearAmenities(mimo, home, village.AmenityList);
                mimo.TalesMood = tales;

                float target = Target(settings, mimo);
                // Faster drift applies only downward: a winter-hungry mimo falls faster but
                // recovers at the normal rate.
                bool starving = target < mimo.Happiness && NeedsSystem.IsWinterHungry(settings, mimo, winter);
                mimo.Happiness += (target - mimo.Happiness) * (starving ? winterDrift : perTick);
            }
        }

        /// <summary>
        /// The mood the village's tales give: the researched skill's weight, plus the
        /// storytellers' weight scaled by how much of the population they reach.
        /// </summary>
        internal static float TalesMood(Village village)
        {
            SimulationSettings settings = village.Settings;
            float mood = village.HasSkill(ResearchSkill.Tales) ? settings.HappinessTalesWeight : 0f;
            int population = village.Population;
            // With no population the storyteller share would divide by zero, so only the skill's
            // weight is returned.
            if (population <= 0) return mood;

            int storytellers = 0;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (building.Def.TellsStories && !building.IsUnderConstruction)
                    storytellers += building.Workers.Count;
            }
            // Reach is capped at 1; e.g. 2 storytellers at 10 evtador each over 40 people reach 0.5.
            // EvtadorPerStoryteller below 1 counts as 1.
            float reach = System.Math.Min(1f, (float)storytellers
                * System.Math.Max(1, settings.EvtadorPerStoryteller) / population);
            return mood + settings.HappinessStorytellerWeight * reach;
        }

        private static bool IsNearMonument(Building home, List<Building> monuments)
        {
            for (int m = 0; m < monuments.Count; m++)
            {
                Building monument = monuments[m];
                if (Village.Gap(home.Origin, home.Width, home.Height,
                    monument.Origin, monument.Width, monument.Height)
                    <= monument.Def.BeautyRadius)
                    return true;
            }
            return false;
        }

        private static void NearAmenities(Mimo mimo, Building home, List<Building> amenities)
        {
            // Reset every tick so a mimo who moved or lost a home loses stale amenity flags.
            mimo.NearBaths = false;
            mimo.NearInn = false;
            if (home == null) return;

            for (int a = 0; a < amenities.Count; a++)
            {
                Building amenity = amenities[a];
                if (Village.Gap(home.Origin, home.Width, home.Height,
                    amenity.Origin, amenity.Width, amenity.Height)
                    > amenity.Def.AmenityRadius)
                    continue;

                if (amenity.Def.Amenity == Amenity.Baths) mimo.NearBaths = true;
                else if (amenity.Def.Amenity == Amenity.Inn) mimo.NearInn = true;
            }
        }

        public static float Target(SimulationSettings settings, Mimo mimo)
        {
            return MoodBreakdown.Of(settings, mimo).Target;
        }
    }
}
