using System;
using System.Text;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation {

    /// <summary>Textual snapshot of the village state.</summary>
    public static class TechnicalLog {
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Appends village summary, notable buildings, and evtador.</summary>
        public static void AppendSnapshot(Village village, StringBuilder into) {
            GameClock c = village.Clock;
            // Invariant culture keeps decimal points stable whatever the machine's locale is.
            into.Append("=== jour ").Append(c.Day).Append(' ').Append(((int)c.HourOfDay).ToString("00", Invariant)).Append('h')
                .Append(" | tick ").Append(c.Tick)
                .Append(" | ").Append(village.Season)
                .Append(" | evtador ").Append(village.Population)
                .Append(" | réserve ").Append(village.FoodReserveDays > 999f ? "illimitée" : village.FoodReserveDays.ToString("0.0", Invariant) + " j")
                .Append(village.Tutorial.IsActive ? " | tutoriel " + village.Tutorial.CurrentStep : string.Empty)
                .Append('\n');
            into.Append("stocks |");
            IReadOnlyList<ResourceDef> resources = village.Definitions.Resources;
            for (int i = 0; i < resources.Count; i++) {
                float a = village.Stockpile.Get(resources[i]);
                // Hides stocks under 0.05, which would otherwise print as 0 with the "0.#" format.
                if (a >= 0.05f) into.Append(' ').Append(resources[i].Id).Append(' ').Append(a.ToString("0.#", Invariant));
            }
            // Repas comptés sur tous les entrepôts.
            int meals = 0, diners = 0;
            IReadOnlyList<Storage> stores = village.Storages;
            for (int i = 0; i < stores.Count; i++) { meals += stores[i].MealCount; diners += stores[i].Diners; }
            into.Append(" | repas ").Append(meals).Append(" (promis ").Append(diners).Append(")")
                .Append('\n');

            // Bâtiments notables : plein, à court, pas chauffé ou sans puits.
            IReadOnlyList<Building> bl = village.Buildings;
            bool winter = village.Season == Season.Winter;
            for (int b = 0; b < bl.Count; b++) {
                Building bd = bl[b];
                // A house counts as cold in winter only when occupied and not heated on the
                // current day.
                bool cold = winter && bd.Def.HousingCapacity > 0 && bd.Residents.Count > 0 && bd.HeatedDay != c.Day;
                // Only crop farms that already have fields are flagged for lacking water.
                bool dry = bd.Def.Farm != null && bd.FarmKind == FarmKind.Crops && bd.Fields.Count > 0 && !bd.HasWater;
                // Buildings with none of the four problems are left out of the dump.
                if (!bd.IsOutOfRoom && !bd.IsLackingResources && !cold && !dry) continue;
                into.Append("alerte | ").Append(bd.Def.Id).Append('#').Append(bd.Id)
                    .Append(" @").Append(bd.Origin.X).Append(',').Append(bd.Origin.Y);
                if (bd.IsOutOfRoom) into.Append(bd.IsWaitingForCarriers ? " | plein (attend les employés de l'entrepôt)" : " | plein");
                if (bd.IsLackingResources) into.Append(" | à court");
                if (cold) into.Append(" | pas chauffée");
                if (dry) into.Append(" | sans puits");
                if (bd.Storage != null) into.Append(" | stock ").Append(bd.Storage.Total.ToString("0.#", Invariant)).Append('/').Append(bd.Storage.Capacity.ToString("0", Invariant));
                into.Append(" | travailleurs ").Append(bd.Workers.Count).Append('\n');
            }
            IReadOnlyList<Mimo> ml = village.Evtador;
            for (int m = 0; m < ml.Count; m++) {
                Mimo mm = ml[m];
                Building at;
                ResourceDef extra;
                // GetDoing also reports the building the mimo is at and a related resource through
                // the out parameters.
                MimoDoing doing = MimoQueries.GetDoing(village, mm, out at, out extra);
                into.Append("mimo | ").Append(mm.Name).Append('#').Append(mm.Id)
                    .Append(" | ").Append(mm.IsAdult ? "adulte" : "enfant")
                    .Append(" | ").Append(mm.Activity).Append('/').Append(doing)
                    .Append(" | case ").Append(mm.Tile.X).Append(',').Append(mm.Tile.Y);
                if (mm.IsMoving) into.Append(" -> ").Append(mm.Destination.X).Append(',').Append(mm.Destination.Y).Append(mm.IsDestinationUnreachable ? " (inaccessible)" : string.Empty);
                into.Append(" | sat ").Append(mm.Satiety.ToString("0.00", Invariant))
                    .Append(" | énergie ").Append(mm.Energy.ToString("0.00", Invariant))
                    .Append(" | humeur ").Append(mm.Happiness.ToString("0.00", Invariant));
                if (mm.Workplace != null) into.Append(" | travail ").Append(mm.Workplace.Def.Id).Append('#').Append(mm.Workplace.Id);
                if (at != null && at != mm.Workplace) into.Append(" | lieu ").Append(at.Def.Id).Append('#').Append(at.Id);
                // A carried load is shown in preference to the resource from GetDoing; both never
                // print together.
                if (mm.CarriedAmount > 0f && mm.CarriedResource != null) into.Append(" | porte ").Append(mm.CarriedResource.Id).Append(' ').Append(mm.CarriedAmount.ToString("0.#", Invariant));
                else if (extra != null) into.Append(" | ressource ").Append(extra.Id);
                if (mm.IsWaitingForFood) into.Append(" | ATTEND À MANGER");
                if (mm.IsShivering) into.Append(" | a froid");
                if (mm.IsTired) into.Append(" | FATIGUÉ"); else if (mm.LowEnergyDays > 0) into.Append(" | jours épuisés ").Append(mm.LowEnergyDays);
                if (mm.IsBored) into.Append(" | s'ennuie ").Append(mm.Boredom.ToString("0.00", Invariant));
                into.Append('\n');
            }
        }
    }
}
