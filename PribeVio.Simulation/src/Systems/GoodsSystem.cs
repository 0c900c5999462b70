/*
 * Uses up everyday goods once a day. Daily picks the wear and heating passes by season; each pass
 * scans evtador or buildings, finds a storage holding the good, takes it out and records the use
 * with village production. Wear passes move a mimo's until-day forward for cloth, pottery or
 * tools, so that mimo is skipped until the wear days run out. Heating passes stamp a building's
 * HeatedDay, drawing fuel through Burn, which empties the nearest storages one after another until
 * the demand is met, trying market storages first.
 */
using System;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// The everyday goods the village uses up. Each morning, in autumn and winter, evtador
    /// whose clothes are worn take new cloth from the nearest market stall; in winter,
    /// lived-in homes burn wood, or charcoal already in the market. All year, worn pottery
    /// and tools are replaced and staffed baths are heated with charcoal.
    /// </summary>
    internal static class GoodsSystem
    {
        /// <summary>
        /// Float tolerance, so rounding leftovers are not counted as stock still needed or still
        /// available.
        /// </summary>
        private const float Epsilon = 0.0001f;

        public static void Daily(Village village)
        {
            ResourceDef wood = village.Definitions.Resource("wood");
            // Charcoal may be missing from the definitions; a null charcoal turns off bath heating
            // and leaves homes on wood alone.
            village.Definitions.TryGetResource("charcoal", out ResourceDef charcoal);

            if (village.Season == Season.Autumn || village.Season == Season.Winter)
                WearClothes(village);
            if (village.Season == Season.Winter)
                HeatHouses(village, wood, charcoal);
            WearPottery(village);
            WearTools(village);
            // Baths are heated after homes, so in winter homes get the first claim on market
            // charcoal.
            HeatBaths(village, charcoal);
        }

        /// <summary>
        /// Staffed baths are heated every day with charcoal; without enough, they stay cold.
        /// </summary>
        private static void HeatBaths(Village village, ResourceDef charcoal)
        {
            if (charcoal == null) return;
            int day = village.Clock.Day;

            float needed = village.Settings.BathsCharcoalPerDay;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building baths = buildings[i];
                if (baths.Def.Amenity != Amenity.Baths || baths.IsUnderConstruction) continue;
                if (baths.Workers.Count == 0) continue;

                // A zero daily need heats the bath for free, without touching any storage.
                if (needed <= Epsilon) { baths.HeatedDay = day; continue; }
                // All or nothing: if usable charcoal across every storage is short, nothing is
                // taken. With a need of 2 and only 1.5 in stock, the bath stays cold and the 1.5
                // stays where it is.
                if (Available(village, charcoal, false) < needed - Epsilon) continue;

                Burn(village, charcoal, needed, baths, false);
                baths.HeatedDay = day;
            }
        }

        /// <summary>
        /// A worker whose tools are worn out gets new ones &mdash; fetched from the
        /// storage nearest the workplace that has one to spare.
        /// </summary>
        private static void WearTools(Village village)
        {
            // Tools are optional, so without a bronze_tools definition the pass does nothing.
            if (!village.Definitions.TryGetResource("bronze_tools", out ResourceDef tools)) return;

            int day = village.Clock.Day;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building work = mimo.Workplace;
                // Skipped: evtador with no workplace, tools still good on this day, or a workplace
                // whose definition needs no tools.
                if (work == null || mimo.HasToolsOn(day) || !Village.UsesTools(work.Def)) continue;

                Building stall = NearestWith(village, tools, work);
                if (stall == null) continue;

                village.Production.RecordUse(tools, stall.Storage.Take(tools, 1f));
                // Example: replaced on day 10 with ToolWearDays 30, the tools last until day 40.
                mimo.ToolsUntilDay = day + village.Settings.ToolWearDays;
            }
        }

        private static Building NearestWith(Village village, ResourceDef resource, Building near)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            var storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage stall = storages[i];
                // At least one whole unit must be usable; 0.9999 rather than 1 lets a float stock
                // of nearly 1 still count.
                if (village.Usable(stall, resource) < 0.9999f) continue;

                Building building = stall.Building;
                // Distance is the gap between the two building footprints, not between their entry
                // tiles.
                int distance = Village.Gap(
                    near.Origin, near.Width, near.Height,
                    building.Origin, building.Width, building.Height);
                if (distance < bestDistance) { bestDistance = distance; best = building; }
            }
            return best;
        }

        /// <summary>
        /// Every mimo whose pot is past its day gets a new one &mdash; from the market stall
        /// nearest their home with spare, going without until there is one.
        /// </summary>
        private static void WearPottery(Village village)
        {
            ResourceDef pottery = village.Definitions.Resource("pottery");

            int today = village.Clock.Day;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                // The pot is still good strictly before PotteryUntilDay; on that day itself a new
                // one is taken.
                if (today < mimo.PotteryUntilDay) continue;

                // Distance runs from the home origin, or from the mimo's own tile when it has no
                // home.
                Building stall = NearestMarketWith(village, pottery,
                    mimo.Home != null ? mimo.Home.Origin : mimo.Tile);
                if (stall == null) continue;   // no pottery anywhere: without until it comes

                village.Production.RecordUse(pottery, stall.Storage.Take(pottery, 1f));
                mimo.PotteryUntilDay = today + village.Settings.PotteryWearDays;
            }
        }

        /// <summary>
        /// Every mimo whose clothes are past their day gets new cloth from the market stall
        /// nearest their home that has it. A mimo with none goes unclad until it comes.
        /// </summary>
        private static void WearClothes(Village village)
        {
            ResourceDef cloth = village.Definitions.Resource("cloth");

            int today = village.Clock.Day;
            var evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                if (mimo.IsDressedOn(today)) continue;

                Building stall = NearestMarketWith(village, cloth,
                    mimo.Home != null ? mimo.Home.Origin : mimo.Tile);
                if (stall == null) continue;   // no cloth anywhere: unclad until it comes

                village.Production.RecordUse(cloth, stall.Storage.Take(cloth, 1f));
                // If no stall has cloth, ClothUntilDay is left unchanged, so the mimo tries again
                // on the next day that runs this pass.
                mimo.ClothUntilDay = today + village.Settings.ClothWearDays;
            }
        }

        private static Building NearestMarketWith(
            Village village, ResourceDef resource, GridPos from)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            var storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage stall = storages[i];
                if (!stall.Building.Def.IsMarket) continue;
                // Unlike the tool search, this checks Available rather than village.Usable, and it
                // only looks at market storages.
                if (stall.Available(resource) < 0.9999f) continue;

                // Chebyshev distance from the stall's entry tile; on a tie the storage found
                // earlier is kept.
                int distance = stall.Building.EntryTile.ChebyshevDistance(from);
                if (distance < bestDistance) { bestDistance = distance; best = stall.Building; }
            }
            return best;
        }

        private static void HeatHouses(
            Village village, ResourceDef wood, ResourceDef charcoal)
        {
            int day = village.Clock.Day;
            float perCharcoal = village.Settings.CharcoalHeatingWood;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building house = buildings[i];
                if (house.Def.HousingCapacity == 0 || house.IsUnderConstruction) continue;
                if (house.Residents.Count == 0) continue;

                // The need is in wood units; charcoal is converted into wood using
                // CharcoalHeatingWood.
                float needed = village.HeatingWoodFor(house);
                if (needed <= Epsilon) { house.HeatedDay = day; continue; }

                // Market charcoal counted as wood. Example: 3 charcoal at 2 wood each gives 6. A
                // factor near zero counts no charcoal, which also keeps the later division by
                // perCharcoal from running.
                float charcoalInStalls = charcoal != null && perCharcoal > Epsilon
                    ? Available(village, charcoal, true) * perCharcoal : 0f;
                // All or nothing: if wood from any storage plus market charcoal cannot cover the
                // need, the house stays cold and no fuel is burned.
                if (Available(village, wood, false) + charcoalInStalls < needed - Epsilon)
                    continue;

                // Charcoal is burned first. Example: a need of 8 wood at 2 wood per charcoal asks
                // for 4 charcoal; with 3 burned, 6 is covered and 2 wood remain.
                if (charcoalInStalls > Epsilon)
                    needed -= Burn(village, charcoal, needed / perCharcoal, house, true)
                        * perCharcoal;
                // The wood remainder may come from any storage; if charcoal covered everything,
                // Burn's loop does not run.
                Burn(village, wood, needed, house, false);
                house.HeatedDay = day;
            }
        }

        private static float Burn(
            Village village, ResourceDef fuel,
            float amount, Building house, bool marketOnly)
        {
            float burned = 0f;
            // Each pass empties the nearest usable stock, preferring market storages and, unless
            // marketOnly, falling back to any storage. It stops once the amount is met within
            // Epsilon or no storage has fuel left, and it returns what was actually burned, which
            // can be less than asked.
            while (amount - burned > Epsilon)
            {
                Building stall = NearestWithFuel(village, fuel, house, true)
                    ?? (marketOnly ? null : NearestWithFuel(village, fuel, house, false));
                if (stall == null) break;

                // It takes no more than the storage's usable stock, so every pass either finishes
                // the job or drains that storage.
                float taken = stall.Storage.Take(fuel,
                    Math.Min(amount - burned, village.Usable(stall.Storage, fuel)));
                village.Production.RecordUse(fuel, taken);
                burned += taken;
            }
            return burned;
        }

        /// <summary>
        /// Total usable stock over all storages, or over market storages only.
        /// </summary>
        private static float Available(Village village, ResourceDef resource, bool marketOnly)
        {
            float available = 0f;
            var storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
                if (!marketOnly || storages[i].Building.Def.IsMarket)
                    available += village.Usable(storages[i], resource);
            return available;
        }

        private static Building NearestWithFuel(
            Village village, ResourceDef fuel, Building house, bool marketOnly)
        {
            Building best = null;
            int bestDistance = int.MaxValue;
            var storages = village.Storages;
            for (int i = 0; i < storages.Count; i++)
            {
                Storage stall = storages[i];
                Building building = stall.Building;
                // A storage counts only with more than Epsilon usable; distance is the footprint
                // gap, and the earlier storage wins a tie.
                if (village.Usable(stall, fuel) <= Epsilon) continue;
                if (marketOnly && !building.Def.IsMarket) continue;

                int distance = Village.Gap(
                    house.Origin, house.Width, house.Height,
                    building.Origin, building.Width, building.Height);
                if (distance < bestDistance) { bestDistance = distance; best = building; }
            }
            return best;
        }
    }
}
