/*
 * Writes a plain-text snapshot of the village into a caller-supplied StringBuilder. The output is
 * a header line with clock, season, population and food reserve, then a stock line with the
 * stockpile amounts and the meals summed over every storage. After that comes one "alerte" line
 * for each building with at least one problem, and one line for each mimo. Numbers are formatted
 * with the invariant culture, so decimals use a dot whatever the machine's locale. The method only
 * reads village state and the result of MimoQueries.GetDoing; it changes nothing.
 */
using System;
using System.Text;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation {

    /// <summary>Textual snapshot of the village state.</summary>
    public static class TechnicalLog {
        /// <summary>
        /// Shared by every ToString call below, so the output does not depend on the current thread
        /// culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Appends village summary, notable buildings, and evtador.</summary>
        public static void AppendSnapshot(Village village, StringBuilder into) {
            GameClock clock = village.Clock;
            // The hour is truncated to an int and padded to two digits, so 7.9 prints "07h". A
            // food reserve above 999 days prints as unlimited instead of a number. The tutorial
            // step is appended only while the tutorial is active.
            into.Append("=== jour ").Append(clock.Day).Append(' ').Append(((int)clock.HourOfDay).ToString("00", Invariant)).Append('h')
                .Append(" | tick ").Append(clock.Tick)
                .Append(" | ").Append(village.Season)
                .Append(" | evtador ").Append(village.Population)
                .Append(" | réserve ").Append(village.FoodReserveDays > 999f ? "illimitée" : village.FoodReserveDays.ToString("0.0", Invariant) + " j")
                .Append(village.Tutorial.IsActive ? " | tutoriel " + village.Tutorial.CurrentStep : string.Empty)
                .Append('\n');
            into.Append("stocks |");
            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            for (int i = 0; i < resources.Count; i++) {
                float amount = village.Stockpile.Get(resources[i]);
                // Amounts under 0.05 are skipped, so near-empty leftovers do not appear in the
                // stock line.
                if (amount >= 0.05f) into.Append(' ').Append(resources[i].Id).Append(' ').Append(amount.ToString("0.#", Invariant));
            }
            // Repas comptés sur tous les entrepôts.
            int meals = 0, diners = 0;
            IReadOnlyList<Storage> stores = village.Storages;
            // Meals held and meals already promised (Diners) are totalled across all storages, so
            // the line shows the village-wide balance rather than one store's.
            for (int i = 0; i < stores.Count; i++) { meals += stores[i].MealCount; diners += stores[i].Diners; }
            into.Append(" | repas ").Append(meals).Append(" (promis ").Append(diners).Append(")")
                .Append('\n');

            // Bâtiments notables : plein, à court, pas chauffé ou sans puits.
            IReadOnlyList<Building> buildings = village.Buildings;
            bool winter = village.Season == Season.Winter;
            for (int b = 0; b < buildings.Count; b++) {
                Building building = buildings[b];
                // A house counts as cold only in winter, only when it has residents, and only when
                // its HeatedDay is not today's day number.
                bool cold = winter && building.Def.HousingCapacity > 0 && building.Residents.Count > 0 && building.HeatedDay != clock.Day;
                // A crop farm raises this alert only once it has fields; farms of another kind, or
                // farms without fields, never do.
                bool dry = building.Def.Farm != null && building.FarmKind == FarmKind.Crops && building.Fields.Count > 0 && !building.HasWater;
                // Buildings with none of the four problems produce no line.
                if (!building.IsOutOfRoom && !building.IsLackingResources && !cold && !dry) continue;
                into.Append("alerte | ").Append(building.Def.Id).Append('#').Append(building.Id)
                    .Append(" @").Append(building.Origin.X).Append(',').Append(building.Origin.Y);
                if (building.IsOutOfRoom) into.Append(building.IsWaitingForCarriers ? " | plein (attend les employés de l'entrepôt)" : " | plein");
                if (building.IsLackingResources) into.Append(" | à court");
                if (cold) into.Append(" | pas chauffée");
                if (dry) into.Append(" | sans puits");
                // Storage fill is added for any flagged building that has a storage, for example "
                // | stock 12.5/40".
                if (building.Storage != null) into.Append(" | stock ").Append(building.Storage.Total.ToString("0.#", Invariant)).Append('/').Append(building.Storage.Capacity.ToString("0", Invariant));
                into.Append(" | travailleurs ").Append(building.Workers.Count).Append('\n');
            }
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int m = 0; m < evtador.Count; m++) {
                Mimo mimo = evtador[m];
                Building at;
                ResourceDef extra;
                // GetDoing also fills in the building the mimo is at and an extra resource. Either
                // can be null, and both are checked before use below.
                MimoDoing doing = MimoQueries.GetDoing(village, mimo, out at, out extra);
                into.Append("mimo | ").Append(mimo.Name).Append('#').Append(mimo.Id)
                    .Append(" | ").Append(mimo.IsAdult ? "adulte" : "enfant")
                    .Append(" | ").Append(mimo.Activity).Append('/').Append(doing)
                    .Append(" | case ").Append(mimo.Tile.X).Append(',').Append(mimo.Tile.Y);
                if (mimo.IsMoving) into.Append(" -> ").Append(mimo.Destination.X).Append(',').Append(mimo.Destination.Y).Append(mimo.IsDestinationUnreachable ? " (inaccessible)" : string.Empty);
                into.Append(" | sat ").Append(mimo.Satiety.ToString("0.00", Invariant))
                    .Append(" | énergie ").Append(mimo.Energy.ToString("0.00", Invariant))
                    .Append(" | humeur ").Append(mimo.Happiness.ToString("0.00", Invariant));
                if (mimo.Workplace != null) into.Append(" | travail ").Append(mimo.Workplace.Def.Id).Append('#').Append(mimo.Workplace.Id);
                // The place is printed only when it differs from the workplace already printed.
                if (at != null && at != mimo.Workplace) into.Append(" | lieu ").Append(at.Def.Id).Append('#').Append(at.Id);
                // A load actually being carried takes precedence over the extra resource from
                // GetDoing, so at most one of the two is printed.
                if (mimo.CarriedAmount > 0f && mimo.CarriedResource != null) into.Append(" | porte ").Append(mimo.CarriedResource.Id).Append(' ').Append(mimo.CarriedAmount.ToString("0.#", Invariant));
                else if (extra != null) into.Append(" | ressource ").Append(extra.Id);
                if (mimo.IsWaitingForFood) into.Append(" | ATTEND À MANGER");
                if (mimo.IsShivering) into.Append(" | a froid");
                // Low-energy days are shown only when the mimo is not already flagged as tired.
                if (mimo.IsTired) into.Append(" | FATIGUÉ"); else if (mimo.LowEnergyDays > 0) into.Append(" | jours épuisés ").Append(mimo.LowEnergyDays);
                if (mimo.IsBored) into.Append(" | s'ennuie ").Append(mimo.Boredom.ToString("0.00", Invariant));
                into.Append('\n');
            }
        }
    }
}
