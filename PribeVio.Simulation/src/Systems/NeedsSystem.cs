using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems;

// Satietatea, energia, frigul și plictiseala fiecărui Mimo la fiecare pas; activitatea curentă
// și mesele la depozitele cu mâncare.
internal static class NeedsSystem
{
    // Un pas al simulării e un minut.
    private const float HoursPerTick = 1f / 60f;

    public static void Tick(Village village)
    {
        SimulationSettings settings = village.Settings;
        float hour = village.Clock.HourOfDay;
        bool workTime = settings.IsWorkTime(hour);
        bool festivalActive = village.Festival.IsActive;
        bool mourning = village.Mourning.IsActive;
        bool winter = village.Season == Season.Winter;
        // Mesenii fiecărui depozit se numără din nou la fiecare pas al simulării.
        for (int i = 0; i < village.Storages.Count; i++)
            village.Storages[i].Diners = 0;
        for (int i = 0; i < village.Evtador.Count; i++)
        {
            Mimo mimo = village.Evtador[i];
            // Activitatea: sărbătoarea și doliul au întâietate, apoi somnul, arta și lucrul.
            if (festivalActive)
                mimo.Activity = MimoActivity.Celebrating;
            else if (mourning && mimo.DanceSlot >= 0)
                mimo.Activity = MimoActivity.Mourning;
            else if (village.IsNightFor(mimo, hour))
                mimo.Activity = MimoActivity.Sleeping;
            else if (ArtSystem.IsArtTime(settings, mimo, hour))
                mimo.Activity = MimoActivity.Performing;
            else if (workTime && mimo.IsAdult && mimo.Workplace != null)
                mimo.Activity = MimoActivity.Working;
            else
                mimo.Activity = MimoActivity.Idle;
            // În tutorial satietatea nu scade.
            bool tutorial = village.Tutorial.IsActive;
            if (!tutorial)
                mimo.Satiety = Math.Max(0f, mimo.Satiety - settings.SatietyDecayPerHour * HoursPerTick);
            bool sleepingOutside = false;
            if (mimo.Activity == MimoActivity.Sleeping)
            {
                sleepingOutside = !mimo.IsAt(mimo.Home);
                float restore = sleepingOutside ? settings.EnergyRestorePerHourOutside : settings.EnergyRestorePerHourAtHome;
                // Iarna afară e frig: energia se reface slab.
                if (winter && sleepingOutside)
                    restore *= settings.WinterOutsideRestFactor;
                // Aproape de băi, oamenii dorm mai bine.
                else if (!sleepingOutside && mimo.NearBaths)
                    restore *= 1f + settings.BathsRestBonus;
                // Energy, satiety, chill and boredom all stay within 0 to 1.
                mimo.Energy = Math.Min(1f, mimo.Energy + restore * HoursPerTick);
            }
            else
                mimo.Energy = Math.Max(0f, mimo.Energy - settings.EnergyDecayPerHour * HoursPerTick);
            if (mimo.Energy < mimo.LowestEnergyToday)
                mimo.LowestEnergyToday = mimo.Energy;
            // IsTired is only ever set here, never cleared. It needs both low energy now and
            // enough low-energy days.
            if (mimo.Energy < settings.TiredBelowEnergy && mimo.LowEnergyDays >= settings.TiredAfterLowEnergyDays)
                mimo.IsTired = true;
            // Friguri iarna: somn afară sau într-o casă neîncălzită azi.
            bool cold = winter && (sleepingOutside || (mimo.Activity == MimoActivity.Sleeping
                && !sleepingOutside && !(mimo.Home.HeatedDay == village.Clock.Day)));
            UpdateChill(settings, mimo, cold, HoursPerTick);
            if (!village.Tutorial.IsActive)
                UpdateBoredom(settings, mimo, workTime, winter, HoursPerTick);
            if (mimo.Satiety < settings.HungerIconBelowSatiety)
            {
                // The counter saturates instead of overflowing on very long hunger.
                if (mimo.StarvingMinutes < int.MaxValue)
                    mimo.StarvingMinutes++;
            }
            else
                mimo.StarvingMinutes = 0;
            // În tutorial se termină doar masa începută; altfel masa, apoi așteptarea mâncării.
            if (tutorial)
            {
                // In the tutorial no new meal starts. A meal in progress is finished, and an empty
                // one releases its place.
                if (mimo.MealTicksLeft == 0)
                    mimo.MealPlace = null;
                else
                    Meal(village, mimo);
                mimo.IsWaitingForFood = false;
                mimo.ShowsHungerIcon = false;
            }
            else
            {
                Meal(village, mimo);
                WaitForFood(village, mimo);
            }
        }
    }

    // Așteptarea mâncării: cine e flămând și nu are unde mânca; iconița de foame apare după un timp.
    private static void WaitForFood(Village village, Mimo mimo)
    {
        bool busy = mimo.Activity == MimoActivity.Celebrating || mimo.Activity == MimoActivity.Mourning
            || village.Tutorial.IsActive;
        mimo.IsWaitingForFood = !busy && mimo.MealPlace == null && mimo.MealTicksLeft == 0
            && mimo.Satiety < System.Math.Min(village.EatBelow(mimo), village.Settings.HungerIconBelowSatiety);
        // The icon appears only after a sustained wait, measured in minutes of hunger.
        mimo.ShowsHungerIcon = mimo.IsWaitingForFood && mimo.StarvingMinutes >= village.Settings.HungerIconAfterMinutes;
        // Cine așteaptă acasă nu lucrează și nu cântă.
        if (mimo.WaitsAtHome
            && (mimo.Activity == MimoActivity.Working || mimo.Activity == MimoActivity.Performing))
            mimo.Activity = MimoActivity.Idle;
    }

    // Plictiseala: crește la lucrul în afara încăperii și la cei fără ocupație în timpul lucrului;
    // lucrul, arta și voluntariatul la foc o alină.
    private static void UpdateBoredom(SimulationSettings settings, Mimo mimo, bool workTime, bool winter, float dt)
    {
        // Outdoor work is tested before the general work case, so it raises boredom instead of
        // relieving it.
        if (mimo.Activity == MimoActivity.Working && mimo.Workplace != null && mimo.Workplace.IsOutOfRoom)
        {
            float rate = BoredomRate(settings, mimo, winter) * settings.OutOfRoomBoredomFactor;
            mimo.Boredom = Math.Min(1f, mimo.Boredom + rate * dt);
        }
        else if (mimo.Activity == MimoActivity.Working || mimo.Activity == MimoActivity.Performing
            || CampfireSystem.IsVolunteering(mimo))
            mimo.Boredom = Math.Max(0f, mimo.Boredom - settings.BoredomReliefPerHour * dt);
        else if (mimo.Activity == MimoActivity.Idle && workTime && Village.IsUnemployed(mimo))
            mimo.Boredom = Math.Min(1f, mimo.Boredom + BoredomRate(settings, mimo, winter) * dt);
    }

    // Ritmul plictiselii: factorul de cuplu pentru cine are gospodărie; foamea de iarnă îl înmulțește.
    private static float BoredomRate(SimulationSettings settings, Mimo mimo, bool winter)
    {
        // A Mimo with a household gets the couple factor. The winter-hunger factor then multiplies
        // on top of it.
        float rate = settings.BoredomPerHour * (mimo.Household != null ? settings.BoredomCoupleFactor : 1f);
        if (IsWinterHungry(settings, mimo, winter))
            rate *= settings.WinterHungerBoredomFactor;
        return rate;
    }

    // Iarnă și satietate sub prag.
    internal static bool IsWinterHungry(SimulationSettings settings, Mimo mimo, bool winter)
        => winter && mimo.Satiety < settings.WinterHungerBelowSatiety;

    // Frigul crește în nopțile reci și scade treptat în rest.
    private static void UpdateChill(SimulationSettings settings, Mimo mimo, bool coldNight, float dt)
    {
        if (coldNight)
            mimo.Chill = Math.Min(1f, mimo.Chill + settings.ChillPerHour * dt);
        else if (mimo.Chill > 0f)
            mimo.Chill = Math.Max(0f, mimo.Chill - settings.ChillReliefPerHour * dt);
    }

    // Masa: continuarea porției aflate în curs, apoi masa la cel mai apropiat depozit cu mâncare
    // când satietatea coboară sub prag; se mănâncă variat până se ajunge la pragul de sațietate.
    private static void Meal(Village village, Mimo mimo)
    {
        if (mimo.MealTicksLeft > 0)
        {
            // The counter is decremented before the test, so the place is released on the same
            // tick the last meal tick runs out. A meal of MealTicks = 3 frees MealPlace on the
            // third call.
            if (--mimo.MealTicksLeft == 0)
                mimo.MealPlace = null;
            return;
        }
        if (mimo.Activity == MimoActivity.Celebrating || mimo.Activity == MimoActivity.Mourning)
        {
            mimo.MealPlace = null;
            return;
        }
        if (mimo.MealPlace != null)
        {
            Storage storage = mimo.MealPlace.Storage;
            if (storage.HasFreeMeal)
            {
                // Counting this Mimo as a diner reserves the seat for this tick. The count is
                // undone only if it actually ate.
                storage.Diners++;
                if (mimo.IsAt(mimo.MealPlace) && EatAt(village, mimo, storage))
                    storage.Diners--;
            }
            else
                ChooseMealPlace(village, mimo);     // nu mai e loc la masă aici; se caută alt depozit
            // A Mimo that had a place but found no free meal anywhere counts as a food shortage.
            if (mimo.MealPlace == null)
                village.ReportFoodShortage();
        }
        else if (mimo.Activity != MimoActivity.Sleeping && mimo.Satiety < village.EatBelow(mimo))
        {
            ChooseMealPlace(village, mimo);
            if (mimo.MealPlace == null)
                village.ReportFoodShortage();
        }
    }

    private static void ChooseMealPlace(Village village, Mimo mimo)
    {
        mimo.MealPlace = village.NearestFoodStorage(mimo.Tile);
        if (mimo.MealPlace != null)
            mimo.MealPlace.Storage.Diners++;
    }

    private static bool EatAt(Village village, Mimo mimo, Storage storage)
    {
        bool ate = false;
        // Eating repeats, one food at a time, until satiety reaches SatietyAfterMeal or no food
        // passes the meal minimum.
        while (mimo.Satiety < village.Settings.SatietyAfterMeal)
        {
            ResourceDef food = ChooseFood(village, mimo, storage);
            if (food == null)
                break;
            // Unele alimente se mănâncă în fracții: cât e nevoie până la sațietate, cât permite depozitul.
            float quantity = food.EatenInParts
                ? Math.Min(Math.Min(1f, (1f - mimo.Satiety) / food.Nutrition), village.Usable(storage, food))
                : 1f;
            float taken = storage.Take(food, quantity);
            // If Take yields nothing, the loop stops here. Otherwise the same food would be chosen
            // again without end.
            if (taken <= 0f)
                break;
            village.Production.RecordUse(food, taken);
            mimo.Satiety = Math.Min(1f, mimo.Satiety + food.Nutrition * taken);
            // Food groups are tracked as bits, so each FoodGroup value must fit in an int shift (0
            // to 31).
            mimo.FoodGroupsToday |= 1 << (int)food.FoodGroup;
            ate = true;
        }
        if (ate)
            mimo.MealTicksLeft = village.Settings.MealTicks;
        else
            mimo.MealPlace = null;      // nimic peste prag de mâncat aici
        return ate;
    }

    // Alimentul ales: cel mai abundent dintr-o grupă nemâncată azi, altfel cel mai abundent în general,
    // doar dintre cele peste minimul mesei.
    private static ResourceDef ChooseFood(Village village, Mimo mimo, Storage storage)
    {
        IReadOnlyList<ResourceDef> foods = village.Definitions.FoodResources;
        ResourceDef preferred = null, other = null;
        for (int i = 0; i < foods.Count; i++)
        {
            ResourceDef food = foods[i];
            float stock = storage.Get(food);
            // Both the raw stock and the usable amount must reach the meal minimum, or the food is
            // skipped.
            if (stock < food.MealMinimum || village.Usable(storage, food) < food.MealMinimum)
                continue;
            // Only a strictly larger stock replaces the choice, so on a tie the food earlier in
            // FoodResources wins.
            if (other == null || stock > storage.Get(other))
                other = food;
            if ((mimo.FoodGroupsToday & (1 << (int)food.FoodGroup)) == 0
                && (preferred == null || stock > storage.Get(preferred)))
                preferred = food;
        }
        // A food from a group not yet eaten today wins, even if another food is more plentiful.
        return preferred ?? other;
    }
}
