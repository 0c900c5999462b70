/*
 * Draws the building panel's sections for village life, farms, seasonal yields, hunting, the
 * campfire, specialties and storage slots, using Unity's immediate-mode GUI. Each method reads the
 * village through _game.Village and most act on the shared _inspected building. Buttons do not
 * change buildings directly: they hand requests to village calls such as TrySetFarmKind,
 * SetFarmCrop, TrySetSpecialty or Actions.SetFarmCrop, or store a request in a field
 * (_plotsRequested). State that carries across frames lives in fields: _typeSlotFor and
 * _typeSlotOpen remember which storage slot chooser is open, and _harvested is a reused list that
 * HarvestedResources fills before each loop. Whenever a row of buttons changes GUI.enabled, it
 * sets it back to true afterwards so later controls are not greyed out.
 */
using System;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    public sealed partial class BuildController : MonoBehaviour
    {
        // La vie du village dans le panneau du bâtiment : classe ; bains ; auberge.
        // De quoi voir ce qu'un bâtiment APPORTE.
        void DrawVillageLife(BuildingDef def)
        {
            var v = _game.Village;
            var s = v.Settings;
            // A teaching building takes the school branch and returns early, so it never shows the
            // amenity text below, even if it also has an amenity.
            if (def.TeachesChildren)
            {
                // Children are all non-adults. Educated counts only adults that IsEducated
                // accepts, so uneducated adults appear in neither number.
                int children = 0, educated = 0;
                foreach (var m in v.Evtador)
                {
                    if (!m.IsAdult) children++; else if (v.IsEducated(m)) educated++;
                }
                // Seats grow with staff: for example, 2 teachers × 5 pupils per teacher gives 10
                // places, and with 7 children the label reads 7 pupils out of 10 places.
                int places = _inspected.Workers.Count * s.SchoolPupilsPerTeacher;

                // With no worker, places is 0, so the label shows the missing-teacher warning
                // instead of a "0 out of 0" count.
                GUILayout.Label(_inspected.Workers.Count == 0
                        ? "<color=#c0392b><b>Pas de maître</b></color> : embauche quelqu'un pour ouvrir la classe."
                        : $"<b>Classe</b> : {Mathf.Min(places, children)} élève{(Mathf.Min(places, children) > 1 ? "s" : "")} sur {places} places, "
                          + $"{children} enfant{(children > 1 ? "s" : "")} au village.", _sheetText);
                // Fractional settings are shown as rounded percentages, so a bonus of 0.15
                // displays as "+15 %".
                GUILayout.Label($"Chaque jour, un maître fait la classe à {s.SchoolPupilsPerTeacher} enfants (ceux qui ont le moins d'école "
                                + $"d'abord) : {s.SchoolKnowledgePerPupil:0.#} point de savoir par élève. Après {s.SchoolDaysToEducate} jours d'école, "
                                + $"un enfant devient un adulte instruit, qui fait travailler son bâtiment plus vite (+{Mathf.RoundToInt(s.EducatedWorkBonus * 100)} %). "
                                + $"Adultes instruits : {educated}.", _sheetSmall);
                return;
            }

            // The open state is read once and shared by the baths and inn branches. A building
            // with neither amenity draws nothing past this point.
            bool open = v.IsAmenityOpen(_inspected);
            if (def.Amenity == Amenity.Baths)
            {
                // The closed reasons are tested in order: open first, then missing staff. Any
                // other closed case is explained as missing charcoal overnight.
                GUILayout.Label(open ? "<b>Ouverts</b> : chauffés aujourd'hui."
                    : _inspected.Workers.Count == 0 ? "<color=#c0392b><b>Fermés</b></color> : il faut un employé."
                    : $"<color=#c0392b><b>Fermés</b></color> : il manquait du charbon de bois cette nuit ({s.BathsCharcoalPerDay:0.#} par jour).",
                    _sheetText);
                GUILayout.Label($"Chaque nuit, les bains brûlent {s.BathsCharcoalPerDay:0.#} charbons de bois. Chauffés, ils font mieux "
                                + $"dormir (+{Mathf.RoundToInt(s.BathsRestBonus * 100)} %) et rendent un peu plus heureux "
                                + $"(+{Mathf.RoundToInt(s.HappinessBathsWeight * 100)} %) les evtador qui habitent à {def.AmenityRadius} cases au plus.",
                                _sheetSmall);
            }
            else if (def.Amenity == Amenity.Inn)
            {
                // The inn gives only one closed reason, a missing innkeeper.
                GUILayout.Label(open ? "<b>Ouverte</b>." : "<color=#c0392b><b>Fermée</b></color> : il faut un aubergiste.", _sheetText);
                GUILayout.Label($"Un lieu de rencontre : les evtador qui habitent à {def.AmenityRadius} cases au plus en sont plus heureux "
                                + $"(+{Mathf.RoundToInt(s.HappinessInnWeight * 100)} %), et chaque auberge ouverte fait venir de nouveaux evtador plus "
                                + $"souvent (+{Mathf.RoundToInt(s.InnArrivalBonus * 100)} %).", _sheetSmall);
            }
        }

        // Ferme : la culture de ses champs, et celles qui restent à débloquer.
        void DrawFarmCrop(Building farm)
        {
            var v = _game.Village;
            // The list of crops and their research come from the farm's definition, while the crop
            // currently chosen comes from the village's state for this farm.
            var crop = farm.Def.Farm.Field.Crop;
            var current = v.FarmCrop(farm);
            GUILayout.Label("<b>Culture</b>", _sheetText);
            GUILayout.BeginHorizontal();
            var locked = new StringBuilder();
            // Locked crops still get a button, greyed out through GUI.enabled. Each one is also
            // added to a "coming soon" list, with its name in lowercase and the research that
            // unlocks it.
            foreach (var c in crop.Crops)
            {
                bool unlocked = v.IsCropUnlocked(crop, c);
                if (!unlocked)
                    locked.Append(locked.Length > 0 ? " ; " : string.Empty)
                          .Append(GameTexts.Name(c.Id).ToLowerInvariant() + " après « " + GameTexts.ResearchName(crop.ResearchFor(c)) + " »");
                // GUI.enabled is set per button, so only unlocked crops can be clicked.
                GUI.enabled = unlocked;
                if (GUILayout.Button(GameTexts.Name(c.Id), c == current ? _sheetChosen : _sheetButton, GUILayout.Height(32f)))
                    v.Actions.SetFarmCrop(farm, c);
            }
            // This resets GUI.enabled so that a locked last crop does not grey out the labels that
            // follow.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // The "coming soon" sentence is added only when at least one crop is still locked.
            GUILayout.Label("Pour tous les champs de la ferme. Un champ qui pousse garde sa culture jusqu'à la récolte ; le semis suivant prend la nouvelle."
                + (locked.Length > 0 ? $" À venir : {locked}." : string.Empty), _sheetSmall);
        }

        // Ferme : son type et ses cases, dans le panneau du bâtiment.
        void DrawFarm()
        {
            var v = _game.Village;
            var farm = _inspected;
            var spec = farm.Def.Farm;
            // A farm counts as built once it has any plot. From then on its kind can no longer
            // change.
            bool built = farm.PlotCount > 0;

            GUILayout.Label("<b>Type de ferme</b>", _sheetText);
            GUILayout.BeginHorizontal();
            // With plots placed, only the button for the current kind stays enabled. With no
            // plots, both kinds can be picked.
            GUI.enabled = !built || farm.FarmKind == FarmKind.Crops;
            if (GUILayout.Button("Cultures", farm.FarmKind == FarmKind.Crops ? _sheetChosen : _sheetButton, GUILayout.Height(32f)))
                v.TrySetFarmKind(farm, FarmKind.Crops);
            GUI.enabled = !built || farm.FarmKind == FarmKind.Livestock;
            if (GUILayout.Button("Élevage", farm.FarmKind == FarmKind.Livestock ? _sheetChosen : _sheetButton, GUILayout.Height(32f)))
                v.TrySetFarmKind(farm, FarmKind.Livestock);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            // A farm with no kind yet shows only the prompt and returns, so no plot or crop
            // details appear.
            if (farm.FarmKind == FarmKind.None)
            {
                GUILayout.Label($"Une ferme cultive des champs ou élève des bêtes : choisis, puis pose ses cases (jusqu'à {spec.MaxPlots}).", _sheetSmall);
                return;
            }

            bool fields = farm.FarmKind == FarmKind.Crops;
            GUILayout.Label($"<b>{(fields ? "Champs" : "Enclos")}</b> {farm.PlotCount}/{spec.MaxPlots} cases", _sheetText);
            if (fields)
            {
                // Fields that are neither ripe nor growing are counted as fallow by subtraction.
                // For example, 6 fields with 2 growing and 1 ripe show 3 fallow.
                int ripe = 0, sown = 0;
                foreach (var field in farm.Fields)
                {
                    if (field.CropPhase == CropPhase.Ripe) ripe++;
                    else if (field.CropPhase == CropPhase.Growing) sown++;
                }
                DrawFarmCrop(farm);
                // The phase summary is skipped while the farm has no field yet.
                if (farm.Fields.Count > 0)
                    GUILayout.Label($"{sown} en pousse, {ripe} mûrs, {farm.Fields.Count - sown - ripe} en jachère.", _sheetSmall);
                // Without water the warning uses the larger text style and names the required
                // range from WellRange().
                if (farm.HasWater)
                    GUILayout.Label("Un puits est à portée : ses fermiers sèment et arrosent.", _sheetSmall);
                else
                    GUILayout.Label("<color=#c0392b><b>Il manque un puits</b></color> : sans eau, ses fermiers ne peuvent ni semer ni arroser. "
                                    + $"Construis un puits à {WellRange()} cases au plus de la ferme.", _sheetText);
                DrawFieldSeasons(farm);
            }
            else
            {
                int animals = 0;
                // The animal total is the sum over all pens of this farm.
                foreach (var pen in farm.Pens) animals += pen.Animals;
                GUILayout.Label($"<b>Bêtes</b> {animals}", _sheetText);
                GUILayout.Label("Les bêtes broutent dans leur enclos, sans rien manger des réserves : elles donnent autant <b>toute l'année, hiver compris</b>.", _sheetSmall);
            }
            // The add button appears only below MaxPlots. Pressing it does not place plots; it
            // stores this farm in _plotsRequested.
            if (farm.PlotCount < spec.MaxPlots && GUILayout.Button(fields ? "Ajouter des champs" : "Ajouter des enclos", _sheetChosen, GUILayout.Height(32f)))
                _plotsRequested = farm;
            // This reminds the player why the kind buttons above are greyed out.
            if (built) GUILayout.Label("Pour changer de type, rase d'abord ses cases.", _sheetSmall);
        }

        // En tête du panneau : explique POURQUOI une usine s'arrête. Il y a deux cas, et ils ne se
        // règlent pas du même côté.
        string OutOfRoomText(Building building)
        {
            // This picks the resource with the largest stored amount. Because the comparison is
            // strict, a tie keeps the one that comes first in the definitions list.
            ResourceDef blocked = null;
            var resources = _game.Village.Definitions.Resources;
            // A building without storage skips the loop, so blocked stays null.
            for (int i = 0; building.Storage != null && i < resources.Count; i++)
                if (building.Storage.Get(resources[i]) > 0)
                    if (blocked == null || building.Storage.Get(resources[i]) > building.Storage.Get(blocked)) blocked = resources[i];

            // With nothing found, the text falls back to a generic "its production" instead of
            // naming a resource.
            string what = blocked != null ? GameTexts.Name(blocked.Id).ToLowerInvariant() : "sa production";
            // Le stock est plein, mais l'entrepôt attend peut-être un employé pour le vider : régler
            // un emplacement n'y répond pas.
            var why = building.IsWaitingForCarriers
                ? $"Le stock est plein : il attend qu'un <b>employé d'entrepôt</b> vienne le vider. "
                  + $"Donne des employés à un entrepôt à {_game.Village.Settings.HaulerRange} cases au plus, ou construis-en un plus près."
                : "Le stock est plein et aucun entrepôt ne range " + what + ", ou n'a plus de place. "
                  + "Règle un emplacement d'entrepôt sur « " + what + " », ou construis un entrepôt de plus"
                  + (blocked != null && blocked.Category == ResourceCategory.Food ? ", ou attends que le village mange." : ".");
            // The message always ends with the note that idle workers get bored while production
            // is stopped.
            return $"<color=#c0392b><b>Production arrêtée</b></color>. " + why
                   + " En attendant, ses travailleurs s'ennuient (moins qu'un sans-emploi) : ne produis pas plus que ce que tu peux ranger.";
        }

        // Ferme : un champ ne rend pas le même pain selon la saison. Quatre nombres côte à côte, un
        // par saison — celle qu'on est en gras.
        void DrawFieldSeasons(Building farm)
        {
            var v = _game.Village;
            var crop = farm.Def.Farm.Field.Crop;
            string unit = GameTexts.Name(crop.CropResourceId).ToLowerInvariant();

            var readings = new StringBuilder();
            float total = 0;
            // Seasons are walked as 0 to 3 and cast to Season, and the same index reads
            // SeasonNames, so both must keep the same order.
            for (int season = 0; season < 4; season++)
            {
                // The total is the sum of one plot's four seasonal yields, which is an estimate
                // for a whole year.
                float rate = v.FieldYieldPerSeason(farm, (Season)season);
                total += rate;
                if (season > 0) readings.Append(" · ");
                var text = SeasonNames[season] + " " + rate.ToString("0");
                // The current season's reading is wrapped in bold rich-text tags.
                readings.Append(season == (int)v.Season ? "<b>" + text + "</b>" : text);
            }

            GUILayout.Label("<b>Récolte d'une case</b>, à peu près : " + readings + " " + unit + ".", _sheetText);
            // Le total n'a de sens qu'avec les cases : une ferme de deux cases ne rend pas ce qu'UNE case rend.
            var acrossPlots = farm.Fields.Count > 1
                ? " Pour ses " + farm.Fields.Count + " cases : environ " + (total * farm.Fields.Count).ToString("0") + " " + unit + " par an."
                : "";
            // Growth days and yield per cycle come from the crop definition, not from the seasonal
            // estimate above.
            GUILayout.Label($"Un cycle : le semis, {crop.GrowthDays} jours de pousse arrosés, puis {crop.Yield:0} {unit} à récolter.{acrossPlots}", _sheetSmall);
            // The notes are checked in order: winter comes first, then a season too late to sow,
            // and otherwise a general reminder to stock up before winter.
            if (v.Season == Season.Winter)
                GUILayout.Label("<b>C'est l'hiver : rien ne pousse.</b> Le gel a pris ce qui poussait encore ; les cases restent en jachère jusqu'au printemps.", _sheetSmall);
            else if (!v.CanSowNow(crop))
                GUILayout.Label("<b>On ne sème plus</b> : la récolte n'aurait pas le temps de mûrir avant l'hiver. Les cases attendent le printemps.", _sheetSmall);
            else GUILayout.Label("L'hiver, rien ne pousse : récolte et range assez de légumes à l'entrepôt avant.", _sheetSmall);
        }

        // Ce qu'un bâtiment de récolte ramasse par jour, saison par saison — celle qu'on est en gras.
        void DrawSeasons()
        {
            var v = _game.Village;
            GUILayout.Label("<b>Selon la saison</b>, par jour, à peu près (avec ses travailleurs et sa zone d'aujourd'hui) :", _sheetText);
            // Without workers the estimate would be zero everywhere, so this returns before
            // filling _harvested.
            if (_inspected.Workers.Count == 0)
            {
                GUILayout.Label("Sans travailleur, rien n'est récolté.", _sheetSmall);
                return;
            }
            // HarvestedResources refills the shared _harvested list with what this building's
            // definition can gather.
            v.HarvestedResources(_inspected.Def, _harvested);
            bool anyHarvest = false;
            for (int i = 0; i < _harvested.Count; i++)
            {
                var resource = _harvested[i];
                var readings = new StringBuilder();
                // Best tracks the highest daily amount across the four seasons. It is used to hide
                // resources that yield nothing all year.
                float best = 0f;
                for (int season = 0; season < 4; season++)
                {
                    float perDay = v.EstimatedHarvestPerDay(_inspected, resource, (Season)season);
                    best = Mathf.Max(best, perDay);
                    if (season > 0) readings.Append(" · ");
                    var text = SeasonNames[season] + " " + perDay.ToString("0.#");
                    readings.Append(season == (int)v.Season ? "<b>" + text + "</b>" : text);
                }
                // A resource is dropped only if all four seasons are zero. Readings of 0, 1.2, 0.4
                // and 0 are still shown.
                if (best <= 0f) continue;
                anyHarvest = true;
                GUILayout.Label(GameTexts.Name(resource.Id) + " : " + readings, _sheetSmall);
            }
            // The fallback line appears only when every resource was skipped.
            if (!anyHarvest)
                GUILayout.Label("Rien à récolter dans sa zone en ce moment : agrandis-la avec « Zone ».", _sheetSmall);
        }

        // Chasseurs : les règles de la chasse.
        void DrawHuntingRules()
        {
            // These rules are plain text, and only their numbers come from settings.
            var s = _game.Village.Settings;
            GUILayout.Label("<b>La chasse</b>", _sheetText);
            GUILayout.Label("• Chaque chasseur tue une bête, puis la vide jusqu'au bout avant d'en tuer une autre. Touche une bête pour voir sa viande.", _sheetSmall);
            GUILayout.Label($"• Une bête tuée que plus personne ne vient vider disparaît après {s.AnimalCarcassDays} jours ; "
                            + "son dernier jour, elle pâlit et s'élève comme un fantôme.", _sheetSmall);
            GUILayout.Label($"• Les petits ne se chassent pas : il leur faut {s.AnimalGrowDays} jours pour grandir.", _sheetSmall);
            GUILayout.Label($"• Une bête adulte a des petits s'il y a un autre adulte de son espèce à {s.AnimalHerdRadius} cases ou "
                            + "moins, surtout au printemps et à l'automne. Chasse le dernier, et le troupeau ne reviendra pas.", _sheetSmall);
        }

        // La veillée : le feu, son bois, ses places et l'humeur qu'il donne.
        void DrawCampfire()
        {
            var building = _inspected;
            var settings = _game.Village.Settings;
            // Fuel keeps one decimal while capacity is rounded to a whole number.
            GUILayout.Label($"<b>Bois</b> {building.Fuel:0.#}/{building.FuelCapacity:0}   <b>Autour du feu</b> {building.Guests}/{building.Seats}", _sheetText);
            // The time window is used only when the fire is unlit but has fuel.
            var when = $"de {settings.WorkEndHour:0} h à {settings.DuskHour:0} h";
            GUILayout.Label($"<b>Humeur</b> de ceux qui veillent : +{settings.HappinessCampfireLitWeight * 100f:0.#} % feu allumé, "
                            + $"+{settings.HappinessCampfireUnlitWeight * 100f:0.#} % feu éteint", _sheetText);
            // The states are checked in order: burning, unlit with wood in stock, then empty.
            GUILayout.Label(building.IsLit ? "Il brûle : la veillée réchauffe les cœurs." :
                            building.Fuel > 0 ? "Il s'allumera ce soir, " + when + "." :
                            "Éteint : un mimo sans emploi qui s'ennuie ira lui chercher du bois (lentement), ou un employé d'entrepôt.", _sheetSmall);
        }

        // Ce qu'un bûcheron, un chasseur, un pêcheur ou un chercheur de fruits ramassera, ou ce que donne un troupeau.
        void DrawSpecialty()
        {
            var v = _game.Village;
            v.HarvestedResources(_inspected.Def, _harvested);
            // Herds and farms are both treated as livestock. They lose the "All" option and show a
            // single product.
            bool herd = _inspected.Def.Herd != null || _inspected.Def.Farm != null;
            // When a herd has no specialty set, its first harvestable resource is shown as
            // selected so that exactly one icon is highlighted.
            var specialty = herd && _inspected.Specialty == null && _harvested.Count > 0 ? _harvested[0] : _inspected.Specialty;
            GUILayout.Label(herd ? "<b>Ce que donnent les bêtes</b>" : "<b>Spécialité</b>", _sheetText);
            GUILayout.BeginHorizontal();
            // "All" is offered only to gatherers and passes null to TrySetSpecialty to clear the
            // specialty.
            if (!herd && GUILayout.Button("Tout", specialty == null ? _sheetChosen : _sheetButton, GUILayout.Height(34f), GUILayout.Width(ToolColumnWidth)))
                v.TrySetSpecialty(_inspected, null);
            for (int i = 0; i < _harvested.Count; i++)
            {
                var resource = _harvested[i]; var icon = _icons.Get(resource.Id);
                // Each resource button shows its icon when one exists, with the name as a tooltip.
                // Without an icon it shows the name as text.
                if (GUILayout.Button(icon != null ? new GUIContent(icon, GameTexts.Name(resource.Id)) : new GUIContent(GameTexts.Name(resource.Id)),
                        specialty == resource ? _sheetIconChosen : _sheetIcon, GUILayout.Height(34f), GUILayout.Width(48f)))
                    v.TrySetSpecialty(_inspected, resource);
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            // The closing sentence differs three ways: for a herd product, for a gatherer that
            // collects everything, and for a gatherer limited to one resource.
            GUILayout.Label(herd
                ? "Le troupeau donne : " + GameTexts.Name(specialty.Id).ToLowerInvariant() + ". Changer de produit perd ce qui n'a pas été ramassé."
                : specialty == null ? "Ses travailleurs récoltent de tout."
                : "Ses travailleurs ne récoltent que : " + GameTexts.Name(specialty.Id).ToLowerInvariant() + ".", _sheetSmall);
        }

        // Les cases d'un entrepôt, une par type : l'icône de ce que la case range (ou un « + » libre),
        // teintée de rouge quand elle se vide. Sous la rangée, la case ouverte propose ses choix,
        // puis une barre par type rangé jusqu'à la capacité D'UN TYPE.
        // Un marché ne range rien : ses cases sont ce qu'il VEND.
        void DrawStorageTypes(Storage storage, float inner)
        {
            var v = _game.Village;
            var choices = _inspected.Def.StoredResourceIds;
            // Inspecting a different building closes any open slot chooser, so a slot index never
            // carries over from one storage to another.
            if (_typeSlotFor != _inspected) { _typeSlotFor = _inspected; _typeSlotOpen = -1; }
            int slots = storage.TypeSlotCount;
            // If the slot count has dropped below the open index, the chooser is closed.
            if (_typeSlotOpen >= slots) _typeSlotOpen = -1;
            bool market = _inspected.Def.IsMarket;
            GUILayout.Label(market ? $"<b>Ce qu'il vend</b>  {storage.Total:0}/{storage.Capacity:0}"
                                   : $"<b>Ce qu'il range</b>  {storage.Total:0}/{storage.Capacity:0}", _sheetText);
            GUILayout.Label(market
                ? $"{slots} étals, {storage.CapacityPerType:0} de chacun : touche un « + » pour choisir ce que vend un étal. Le premier "
                  + $"marchand garnit le premier étal, le deuxième le deuxième…"
                : $"{slots} type{(slots > 1 ? "s" : "")}, {storage.CapacityPerType:0} de chacun : touche un « + » pour choisir "
                  + $"une ressource, une icône pour la changer.", _sheetSmall);

            // Cells are square and at most 48 px wide. They share the width left after 4 px gaps
            // on each side: inner 300 with 5 slots gives 55.2, capped to 48. Max(1, slots)
            // prevents a division by zero.
            float slotSide = Mathf.Min(48f, (inner - 4f * (slots + 1)) / Mathf.Max(1, slots));
            GUILayout.BeginHorizontal();
            for (int i = 0; i < slots; i++)
            {
                var resource = storage.TypeAt(i);
                var icon = resource != null ? _icons.Get(resource.Id) : null;
                var cell = resource == null ? new GUIContent("+")
                         : icon != null ? new GUIContent(icon) : new GUIContent(GameTexts.Name(resource.Id));
                var style = i == _typeSlotOpen ? _sheetIconChosen : (resource == null ? _sheetPlus : _sheetIcon);
                // The background colour is saved and restored around the button so the red tint
                // covers only the draining cell.
                var previousColor = GUI.backgroundColor;
                if (storage.IsDraining(i)) GUI.backgroundColor = DrainingTint;
                bool pressed = GUILayout.Button(cell, style, GUILayout.Width(slotSide), GUILayout.Height(slotSide));
                GUI.backgroundColor = previousColor;
                if (pressed)
                {
                    // Clicking the open slot again closes it, and clicking another slot switches
                    // to that one.
                    _typeSlotOpen = i == _typeSlotOpen ? -1 : i;
                    // ExitGUI ends this GUI pass right after the state change, so the chooser row
                    // that now appears does not upset the layout already computed for this frame.
                    GUIUtility.ExitGUI();
                }
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();

            // The chooser for the open slot is drawn between the row of cells and the stock bars.
            if (_typeSlotOpen >= 0) DrawTypeChoices(storage, _typeSlotOpen, choices);

            // Une barre par case : ce qu'elle retient contre la capacité d'un type, avec son icône
            // et son compte.
            bool anyStored = false;
            // Only slots that have a resource get a bar. Empty "+" slots are skipped.
            for (int i = 0; i < slots; i++)
            {
                var resource = storage.TypeAt(i);
                if (resource == null) continue;
                anyStored = true;
                float amount = storage.Get(resource);
                bool draining = storage.IsDraining(i);
                // Each bar takes a fixed 28 px high row that spans the inner width.
                var row = GUILayoutUtility.GetRect(inner, 28f, GUILayout.Width(inner));
                var icon = _icons.Get(resource.Id);
                if (icon != null) GUI.DrawTexture(new Rect(row.x, row.y, 28f, 28f), icon, ScaleMode.ScaleToFit);
                // The bar leaves 34 px for the icon and 52 px for the count. With an inner width
                // of 300 it is 214 px wide.
                var barRect = new Rect(row.x + 34f, row.y + 8f, row.width - 34f - 52f, 12f);
                // A zero capacity per type gives an empty bar instead of a division by zero.
                // Clamp01 keeps any overfill inside the bar.
                float ratio = storage.CapacityPerType > 0f ? Mathf.Clamp01(amount / storage.CapacityPerType) : 0f;
                FillRect(barRect, StockBarBack);
                // A draining slot, or one at least 99.9 % full, uses the "full" colour. The
                // tolerance lets a float that lands just under capacity still read as full.
                FillRect(new Rect(barRect.x, barRect.y, barRect.width * ratio, barRect.height), draining || ratio >= 0.999f ? StockBarFull : StockBarFill);
                GUI.Label(new Rect(barRect.xMax, row.y, 52f, 28f), amount.ToString("0"), _sheetCount);
                if (draining)
                {
                    // Le texte montre ce que la case rangera une fois vide, ou « ? » si rien n'est choisi.
                    var next = storage.NextTypeAt(i);
                    GUILayout.Label("<color=#c0392b><b>" + GameTexts.Name(resource.Id) + " : se vide</b></color>, puis rangera "
                                    + (next != null ? GameTexts.Name(next.Id).ToLowerInvariant() : "rien (« ? »)") + ". Les employés des entrepôts proches, les artisans, les marchés et les bâtisseurs viennent la prendre d'abord ; plus rien n'y entre.", _sheetSmall);
                }
                else GUILayout.Label(GameTexts.Name(resource.Id), _sheetSmall);
            }
            // The empty-storage note wording depends on whether the building is a market or an
            // ordinary store.
            if (!anyStored)
                GUILayout.Label(market ? "Aucune ressource choisie : ses marchands attendent." : "Aucune ressource choisie : il ne range rien pour l'instant.", _sheetSmall);
        }
    }
}
