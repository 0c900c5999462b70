/*
 * Builds, once per process in the static constructor, an ordered catalog of named simulation
 * settings. Each row is bound to one member of SimulationSettings by two lambdas: one turns the
 * current value into invariant text, and the other parses text, checks it against the row's bounds
 * and writes it only when valid, returning null or a French message. The helpers Int, Dec, Bool,
 * IntList, Crates and BirthSeason build those lambdas and pass each definition to Add, which
 * records it in display order and by key; Group sets the group name taken by every row after it.
 * All and Find read the finished catalog. Validate checks a whole SimulationSettings for rules
 * across settings that a single row's bounds cannot express, and, when game definitions are given,
 * also the production grid and the starter crate resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The simulation numbers a curious player can read and change, one per row, named in plain
    /// words and sorted into groups.
    ///
    /// Every entry reads and writes a field of SimulationSettings, and refuses a value outside
    /// its min..max.
    /// </summary>
    public static class SettingsCatalog
    {
        /// <summary>
        /// Display order of every row. It follows the order of the registration calls in the static
        /// constructor, so rows sharing a group name stay together only where their calls are
        /// adjacent. Static field initializers run before the static constructor body, so this list
        /// and ByKey already exist when the first Add runs, even though the constructor appears
        /// earlier in the text.
        /// </summary>
        private static readonly List<SettingDef> Entries = new List<SettingDef>();
        /// <summary>
        /// Key index used by Find. The ordinal comparer makes lookups case-sensitive: "StartHour"
        /// is found and "starthour" is not. Add goes through Dictionary.Add, which throws on a key
        /// already present, so registering the same key twice makes the static constructor fail and
        /// leaves the whole class unusable.
        /// </summary>
        private static readonly Dictionary<string, SettingDef> ByKey = new Dictionary<string, SettingDef>(StringComparer.Ordinal);

        /// <summary>Every setting, in the order it is shown — grouped.</summary>
        public static IReadOnlyList<SettingDef> All
        {
            // Returns the list itself, typed as read-only. It holds every row the static
            // constructor registered, including the two table rows that are added directly through
            // Add rather than through a typed helper.
            get { return Entries; }
        }

        /// <summary>The definition of one setting, or null if there is none by that key.</summary>
        public static SettingDef Find(string key)
        {
            SettingDef def;
            // A null key short-circuits to null before TryGetValue runs, because
            // Dictionary.TryGetValue throws ArgumentNullException on a null key. A key that is
            // unknown, or spelled with different letter case, also yields null.
            return key != null && ByKey.TryGetValue(key, out def) ? def : null;
        }

        /// <summary>
        /// Runs once, before the first use of the class. Group sets the group name that each
        /// following helper call copies into its row, so moving a row above or below a Group call
        /// moves it into another group. The call order here is exactly the order of All, and each
        /// key must be unique or Add throws and the type fails to initialize.
        /// </summary>
        static SettingsCatalog()
        {
            // The hours in this group are only bounded one by one here. Validate adds the rules
            // between them: dawn before dusk, work start before work end, and an earliest
            // departure (work start minus commute minus schedule spread) that is still at or after
            // midnight.
            Group("Journée");
            // The upper bound is 23.99 rather than the 24.0 used by the other hours in this group,
            // so this value can never reach 24.
            Dec("StartHour", "Heure du premier matin d'un nouveau village", 0.0, 23.99,
                s => s.StartHour, (s, v) => s.StartHour = v);
            // This row and the dusk and work-hour rows below read the Base-prefixed member but
            // write the unprefixed one. The text Format shows therefore comes from BaseDawnHour,
            // while a parsed value goes through DawnHour, and Validate compares the unprefixed
            // DawnHour and DuskHour.
            Dec("DawnHour", "Lever du jour (heure)", 0.0, 24.0,
                s => s.BaseDawnHour, (s, v) => s.DawnHour = v);
            Dec("DuskHour", "Tombée de la nuit (heure)", 0.0, 24.0,
                s => s.BaseDuskHour, (s, v) => s.DuskHour = v);
            Dec("WorkStartHour", "Début du travail (heure)", 0.0, 24.0,
                s => s.BaseWorkStartHour, (s, v) => s.WorkStartHour = v);
            Dec("WorkEndHour", "Fin du travail (heure)", 0.0, 24.0,
                s => s.BaseWorkEndHour, (s, v) => s.WorkEndHour = v);
            // Validate subtracts this from WorkStartHour. With work at 7 and a commute of 1.5,
            // workers leave at 5.5 and the check passes. A work start of 1 with a commute of 2
            // gives -1, which is reported, even though each value is inside its own row's bounds.
            Dec("CommuteHours", "Départ des travailleurs avant l'heure, en heures", 0.0, 6.0,
                s => s.CommuteHours, (s, v) => s.CommuteHours = v);

            // The newcomer age pair below is tied together in Validate: the minimum must not
            // exceed the maximum, and the maximum must stay below LifespanMinDays. The founder age
            // pair has no such rule in Validate; only each row's 0 to 1000 bound applies to it.
            Group("Début de partie");
            Int("StartingEvtador", "Evtador au départ", 1, 30,
                s => s.StartingEvtador, (s, v) => s.StartingEvtador = v);
            // Integer row with an inclusive range of 0 to 100. Text such as "5" is parsed with the
            // invariant culture, and any decimal point is refused by Int.
            Int("HomeMoveMinGain", "Un mimo seul déménage près de son travail si le trajet raccourcit d'au moins (cases ; 0 : jamais)", 0, 100,
                s => s.HomeMoveMinGain, (s, v) => s.HomeMoveMinGain = v);
            // The value is a jagged array, one ResourceAmount array per crate, written as text
            // like "wood=40, stone=10 | food=20". Crates enforces the 0.01 to 10000 bound on each
            // amount and the MaxCrates limits on counts. Resource ids are not checked here;
            // Validate checks them only when it receives GameDefinitions.
            Crates("StarterCrates", "Caisses de départ devant l'Arbre de vie", 0.01, 10000.0,
                s => s.StarterCrates, (s, v) => s.StarterCrates = v);
            // Each row alone accepts 0 to 1000, so a minimum of 300 with a maximum of 200 is
            // written without complaint. Validate is what reports that pair, and also a maximum
            // that is not below LifespanMinDays.
            Int("NewcomerMinAgeDays", "Âge minimal des migrants (jours)", 0, 1000,
                s => s.NewcomerMinAgeDays, (s, v) => s.NewcomerMinAgeDays = v);
            Int("NewcomerMaxAgeDays", "Âge maximal des migrants (jours)", 0, 1000,
                s => s.NewcomerMaxAgeDays, (s, v) => s.NewcomerMaxAgeDays = v);
            Int("FounderMinAgeDays", "Âge du plus jeune fondateur (jours)", 0, 1000,
                s => s.FounderMinAgeDays, (s, v) => s.FounderMinAgeDays = v);
            Int("FounderMaxAgeDays", "Âge du plus âgé des fondateurs (jours)", 0, 1000,
                s => s.FounderMaxAgeDays, (s, v) => s.FounderMaxAgeDays = v);

            // Terrain costs and speed factors here are Dec rows. They accept either a point or a
            // comma as the decimal separator, so "0.5" and "0,5" both store 0.5, and they always
            // display with a point.
            Group("Déplacements");
            Dec("WalkTilesPerTick", "Vitesse de marche (cases par minute sur l'herbe)", 0.01, 5.0,
                s => s.WalkTilesPerTick, (s, v) => s.WalkTilesPerTick = v);
            Dec("GrassCost", "Coût d'une case d'herbe (plus bas : plus rapide)", 0.05, 20.0,
                s => s.GrassCost, (s, v) => s.GrassCost = v);
            Dec("ForestCost", "Coût d'une case de forêt", 0.05, 20.0,
                s => s.ForestCost, (s, v) => s.ForestCost = v);
            Dec("PathCost", "Coût d'une case de chemin de terre", 0.05, 20.0,
                s => s.PathCost, (s, v) => s.PathCost = v);
            Dec("StonePathCost", "Coût d'une case de chemin de pierre", 0.05, 20.0,
                s => s.StonePathCost, (s, v) => s.StonePathCost = v);
            Dec("OffPathRouteFactor", "Préférence pour les chemins (coût d'itinéraire hors chemin, 1 : aucune)", 1.0, 10.0,
                s => s.OffPathRouteFactor, (s, v) => s.OffPathRouteFactor = v);
            // Integer radius in tiles. The value 0 is inside the accepted range of 0 to 50.
            Int("WanderRadius", "Rayon de flânerie autour du centre (cases)", 0, 50,
                s => s.WanderRadius, (s, v) => s.WanderRadius = v);
            Int("IdleWanderRadius", "Rayon de vagabondage d'un sans-emploi (cases)", 0, 50,
                s => s.IdleWanderRadius, (s, v) => s.IdleWanderRadius = v);
            Dec("WalkSpeedSpread", "Écart de vitesse de marche d'un mimo à l'autre (0,15 : de 85 % à 115 %)", 0.0, 0.9,
                s => s.WalkSpeedSpread, (s, v) => s.WalkSpeedSpread = v);
            Dec("ChildWalkFactor", "Vitesse de marche d'un enfant (facteur)", 0.1, 3.0,
                s => s.ChildWalkFactor, (s, v) => s.ChildWalkFactor = v);
            Dec("ElderWalkFactor", "Vitesse de marche d'un ancien (facteur)", 0.1, 3.0,
                s => s.ElderWalkFactor, (s, v) => s.ElderWalkFactor = v);
            Int("ElderAgeDays", "Âge (jours) à partir duquel un mimo marche comme un ancien", 0, 1000,
                s => s.ElderAgeDays, (s, v) => s.ElderAgeDays = v);
            // Validate also subtracts this spread from the earliest departure. For example, 7
            // minus a 1.5 commute minus a 3 spread gives 2.5, which passes; with work at 4, the
            // same values give -0.5, which is reported as the earliest riser leaving before
            // midnight.
            Dec("ScheduleSpreadHours", "Écart d'horaire d'un mimo à l'autre : départ au travail, coucher, lever (heures, ±)", 0.0, 3.0,
                s => s.ScheduleSpreadHours, (s, v) => s.ScheduleSpreadHours = v);
            Dec("WalkPauseChancePerHour", "Chance par heure qu'un mimo qui marche s'arrête en chemin", 0.0, 1.0,
                s => s.WalkPauseChancePerHour, (s, v) => s.WalkPauseChancePerHour = v);
            // Both pause rows accept 1 to 59 on their own. Setting the shortest pause to 30 while
            // the longest is 20 is written here and reported only by Validate, which requires the
            // minimum to be no greater than the maximum.
            Int("WalkPauseMinMinutes", "Durée la plus courte d'un arrêt en chemin (minutes)", 1, 59,
                s => s.WalkPauseMinMinutes, (s, v) => s.WalkPauseMinMinutes = v);
            Int("WalkPauseMaxMinutes", "Durée la plus longue d'un arrêt en chemin (minutes)", 1, 59,
                s => s.WalkPauseMaxMinutes, (s, v) => s.WalkPauseMaxMinutes = v);
            Dec("IdleWalkSpeedFactor", "Vitesse d'un sans-emploi qui vagabonde (facteur)", 0.05, 2.0,
                s => s.IdleWalkSpeedFactor, (s, v) => s.IdleWalkSpeedFactor = v);
            Int("IdleWanderPauseFactor", "Pauses d'un sans-emploi qui vagabonde (facteur)", 1, 10,
                s => s.IdleWanderPauseFactor, (s, v) => s.IdleWanderPauseFactor = v);
            // This pair follows the same pattern as the walk pauses: each row takes 0 to 600, and
            // Validate reports a minimum above the maximum. Equal values, for example both 0,
            // pass.
            Int("WanderPauseMinTicks", "Pause de flânerie minimale (minutes)", 0, 600,
                s => s.WanderPauseMinTicks, (s, v) => s.WanderPauseMinTicks = v);
            Int("WanderPauseMaxTicks", "Pause de flânerie maximale (minutes)", 0, 600,
                s => s.WanderPauseMaxTicks, (s, v) => s.WanderPauseMaxTicks = v);

            // These two rows are integers with a lower bound of 1, so a distance or size factor of
            // 0 is refused at parse time.
            Group("Zones de travail");
            Int("ZoneMaxDistance", "Distance maximale entre un bâtiment et sa zone (cases)", 1, 60,
                s => s.ZoneMaxDistance, (s, v) => s.ZoneMaxDistance = v);
            Int("ZoneMaxSizeFactor", "Taille maximale d'une zone (multiple de la zone par défaut)", 1, 10,
                s => s.ZoneMaxSizeFactor, (s, v) => s.ZoneMaxSizeFactor = v);

            // Ranges in this group go up to 256 tiles for the two distance rows and up to 20
            // builders per site. All of them are checked by Int, which accepts whole numbers only.
            Group("Construction");
            Int("BuilderRange", "Portée des bâtisseurs autour d'une cabane des bâtisseurs terminée (de l'Arbre de vie s'il n'y en a pas), en cases", 1, 256,
                s => s.BuilderRange, (s, v) => s.BuilderRange = v);
            Int("MaxBuildersPerSite", "Bâtisseurs au plus sur un même chantier", 1, 20,
                s => s.MaxBuildersPerSite, (s, v) => s.MaxBuildersPerSite = v);
            // A decimal factor from 0 to 5. The value 0 is inside the range, and Dec accepts it
            // written as "0", "0.0" or "0,0".
            Dec("ConstructionTimePerLevel", "Temps de chantier en plus par étape de la recherche qui débloque le bâtiment (0,1 = 10 % par étape)", 0.0, 5.0,
                s => s.ConstructionTimePerLevel, (s, v) => s.ConstructionTimePerLevel = v);
            Dec("ConstructionWorkPerTick", "Travail d'un bâtisseur sur un chantier, par minute de jeu (1 = vitesse d'origine, 0,5 = deux fois plus lent)", 0.05, 10.0,
                s => s.ConstructionWorkPerTick, (s, v) => s.ConstructionWorkPerTick = v);
            Dec("UpgradeMinCostPerCapacity", "Coût minimal de l'amélioration d'un stockage, en multiple de sa capacité actuelle", 0.0, 20.0,
                s => s.UpgradeMinCostPerCapacity, (s, v) => s.UpgradeMinCostPerCapacity = v);
            Int("ResourceSourceRange", "Chaque matériau d'un chantier doit être produit ou rangé à cette distance au plus (cases)", 1, 256,
                s => s.ResourceSourceRange, (s, v) => s.ResourceSourceRange = v);

            // Rows in this group mix Int and Dec. The share rows are bounded to 0 to 1, and the
            // capacity factors start at 1.0, so neither factor can be set below one worker's load.
            Group("Production et transport");
            Dec("CarryCapacity", "Unités portées en une fois par un travailleur", 0.1, 50.0,
                s => s.CarryCapacity, (s, v) => s.CarryCapacity = v);
            Int("DepositTicks", "Temps pour déposer une charge (minutes)", 0, 120,
                s => s.DepositTicks, (s, v) => s.DepositTicks = v);
            Int("PickupTicks", "Temps pour prendre une charge (minutes)", 0, 120,
                s => s.PickupTicks, (s, v) => s.PickupTicks = v);
            Dec("ConstructionDeliveryShare", "Part des livraisons dans l'avancement d'un chantier (0 à 1)", 0.0, 1.0,
                s => s.ConstructionDeliveryShare, (s, v) => s.ConstructionDeliveryShare = v);
            Dec("SurplusAboveFill", "Les bâtisseurs vident une cabane au-delà de cette part de son stockage", 0.0, 1.0,
                s => s.SurplusAboveFill, (s, v) => s.SurplusAboveFill = v);
            Dec("HaulerCapacityFactor", "Charge d'un employé d'entrepôt avec La roue (multiple de la charge d'un travailleur)", 1.0, 20.0,
                s => s.HaulerCapacityFactor, (s, v) => s.HaulerCapacityFactor = v);
            Dec("OxCartCapacityFactor", "Charge d'un employé d'entrepôt avec Les bœufs (multiple de la charge d'un travailleur)", 1.0, 30.0,
                s => s.OxCartCapacityFactor, (s, v) => s.OxCartCapacityFactor = v);
            Dec("WheelWalkFactor", "Vitesse d'un employé d'entrepôt avec La roue (facteur)", 0.1, 5.0,
                s => s.WheelWalkFactor, (s, v) => s.WheelWalkFactor = v);
            Dec("HaulerSurplusAboveFill", "Les transporteurs vident une cabane au-delà de cette part", 0.0, 1.0,
                s => s.HaulerSurplusAboveFill, (s, v) => s.HaulerSurplusAboveFill = v);
            Dec("HaulerMinLoad", "Charge minimale d'un transporteur pour partir (unités)", 0.0, 100.0,
                s => s.HaulerMinLoad, (s, v) => s.HaulerMinLoad = v);
            Int("SameTypeDepositRange", "Un récolteur à la cabane pleine range dans une cabane du même type à cette distance au plus (cases)", 0, 256,
                s => s.SameTypeDepositRange, (s, v) => s.SameTypeDepositRange = v);
            Int("HaulerRange", "Rayon d'action des employés d'un entrepôt, pour prendre et déposer (cases)", 1, 256,
                s => s.HaulerRange, (s, v) => s.HaulerRange = v);
            // The lower bound is 0.01 rather than 0, so a gap of exactly zero is refused when it
            // is typed in.
            Dec("HaulerBalanceMinFillGap", "Équilibrage : écart minimal de remplissage entre deux stockages (0 à 1)", 0.01, 1.0,
                s => s.HaulerBalanceMinFillGap, (s, v) => s.HaulerBalanceMinFillGap = v);
            Dec("HaulerBalanceMinLoads", "Équilibrage : l'écart doit valoir au moins ce nombre de charrettes pleines", 1.0, 20.0,
                s => s.HaulerBalanceMinLoads, (s, v) => s.HaulerBalanceMinLoads = v);
            // The upper bound is 100000 minutes. That fits easily in an int, so Int's int.TryParse
            // never overflows inside this range; larger text is refused either by the parse or by
            // the bound.
            Int("HungerIconAfterMinutes", "Minutes sous ce seuil avant que l'icône de faim apparaisse (1 440 : un jour)", 0, 100000,
                s => s.HungerIconAfterMinutes, (s, v) => s.HungerIconAfterMinutes = v);
            Dec("HungerIconBelowSatiety", "Sous cette satiété, sans repas, le mimo a l'icône de faim et attend devant sa maison", 0.0, 1.0,
                s => s.HungerIconBelowSatiety, (s, v) => s.HungerIconBelowSatiety = v);
            Int("MealTicks", "Durée d'un repas (minutes)", 1, 240,
                s => s.MealTicks, (s, v) => s.MealTicks = v);
            Dec("CraftKeepInputInVillage", "Un artisan laisse au moins ce stock de sa matière au village, si un chantier en attend", 0.0, 1000.0,
                s => s.CraftKeepInputInVillage, (s, v) => s.CraftKeepInputInVillage = v);
            Dec("CraftInputCapacity", "Taille du stock d'entrée d'un atelier (bois de l'ébéniste…)", 1.0, 200.0,
                s => s.CraftInputCapacity, (s, v) => s.CraftInputCapacity = v);
            Dec("HerdOutputBufferDays", "Lait gardé par le troupeau avant de se perdre (jours)", 0.0, 30.0,
                s => s.HerdOutputBufferDays, (s, v) => s.HerdOutputBufferDays = v);
            Dec("AutoJobFoodFirstDays", "Affectation automatique : la nourriture d'abord sous ces jours de réserve", 0.0, 30.0,
                s => s.AutoJobFoodFirstDays, (s, v) => s.AutoJobFoodFirstDays = v);

            // EatBelowSatiety, AppetiteSpread and SatietyAfterMeal are tied in Validate. With
            // 0.45, 0.05 and 0.9, the check 0.45 + 0.05 = 0.5 < 0.9 passes. Raising the spread to
            // 0.5 gives 0.95, which is not below 0.9 and is reported.
            Group("Besoins vitaux");
            Dec("SatietyDecayPerHour", "Faim : satiété perdue par heure", 0.0, 1.0,
                s => s.SatietyDecayPerHour, (s, v) => s.SatietyDecayPerHour = v);
            Dec("EatBelowSatiety", "Un mimo va manger sous cette satiété", 0.0, 1.0,
                s => s.EatBelowSatiety, (s, v) => s.EatBelowSatiety = v);
            // The bound stops at 0.5, but Validate still requires EatBelowSatiety plus this spread
            // to stay strictly below SatietyAfterMeal. A spread inside its own range can therefore
            // still be reported.
            Dec("AppetiteSpread", "Écart d'appétit d'un mimo à l'autre autour de ce seuil (0,05 : de 40 % à 50 %)", 0.0, 0.5,
                s => s.AppetiteSpread, (s, v) => s.AppetiteSpread = v);
            Dec("SatietyAfterMeal", "Satiété après un repas", 0.0, 1.0,
                s => s.SatietyAfterMeal, (s, v) => s.SatietyAfterMeal = v);
            Dec("EnergyDecayPerHour", "Fatigue : énergie perdue par heure", 0.0, 1.0,
                s => s.EnergyDecayPerHour, (s, v) => s.EnergyDecayPerHour = v);
            Dec("EnergyRestorePerHourAtHome", "Énergie regagnée par heure de sommeil chez soi", 0.0, 1.0,
                s => s.EnergyRestorePerHourAtHome, (s, v) => s.EnergyRestorePerHourAtHome = v);
            Dec("EnergyRestorePerHourOutside", "Énergie regagnée par heure de sommeil dehors", 0.0, 1.0,
                s => s.EnergyRestorePerHourOutside, (s, v) => s.EnergyRestorePerHourOutside = v);
            // The tired and rested thresholds are bounded separately to 0 to 1, and Validate has
            // no rule between them.
            Dec("TiredBelowEnergy", "Jour épuisé : l'énergie passe sous ce seuil", 0.0, 1.0,
                s => s.TiredBelowEnergy, (s, v) => s.TiredBelowEnergy = v);
            Dec("RestedFromEnergy", "Jour reposé (remet d'aplomb) : l'énergie reste au-dessus de ce seuil", 0.0, 1.0,
                s => s.RestedFromEnergy, (s, v) => s.RestedFromEnergy = v);
            Int("TiredAfterLowEnergyDays", "Fatigué au-delà de ces jours épuisés d'affilée", 0, 100,
                s => s.TiredAfterLowEnergyDays, (s, v) => s.TiredAfterLowEnergyDays = v);
            Dec("TiredWalkSpeedFactor", "Vitesse de marche d'un mimo fatigué (facteur)", 0.05, 1.0,
                s => s.TiredWalkSpeedFactor, (s, v) => s.TiredWalkSpeedFactor = v);
            Dec("TiredWorkSlowdown", "Production en moins quand tous les travailleurs sont fatigués", 0.0, 0.9,
                s => s.TiredWorkSlowdown, (s, v) => s.TiredWorkSlowdown = v);
            Dec("HungryBelowSatiety", "Affamé (compté à minuit) sous cette satiété", 0.0, 1.0,
                s => s.HungryBelowSatiety, (s, v) => s.HungryBelowSatiety = v);
            // The lower bound is 1, so the number of days before departure is never set to 0
            // through this row. The same bound holds for the thirst row below.
            Int("HungryDaysBeforeDeparture", "Jours affamé d'affilée avant de partir", 1, 100,
                s => s.HungryDaysBeforeDeparture, (s, v) => s.HungryDaysBeforeDeparture = v);
            Int("ThirstDaysBeforeDeath", "Jours sans eau (sans puits) que supporte un mimo", 1, 100,
                s => s.ThirstDaysBeforeDeath, (s, v) => s.ThirstDaysBeforeDeath = v);

            // Every weight in this group is a Dec row bounded independently, mostly 0 to 1. No
            // check adds the weights up or limits their sum.
            Group("Bonheur");
            Dec("HappinessBase", "Bonheur de base", 0.0, 1.0,
                s => s.HappinessBase, (s, v) => s.HappinessBase = v);
            Dec("HappinessHomeWeight", "Poids de la maison", 0.0, 1.0,
                s => s.HappinessHomeWeight, (s, v) => s.HappinessHomeWeight = v);
            Dec("HappinessFoodWeight", "Poids de la nourriture", 0.0, 1.0,
                s => s.HappinessFoodWeight, (s, v) => s.HappinessFoodWeight = v);
            Dec("HappinessRestWeight", "Poids du repos", 0.0, 1.0,
                s => s.HappinessRestWeight, (s, v) => s.HappinessRestWeight = v);
            Dec("HappinessVarietyWeight", "Poids de la variété des repas", 0.0, 1.0,
                s => s.HappinessVarietyWeight, (s, v) => s.HappinessVarietyWeight = v);
            Dec("HappinessSocialWeight", "Poids de la vie sociale", 0.0, 1.0,
                s => s.HappinessSocialWeight, (s, v) => s.HappinessSocialWeight = v);
            Dec("HappinessArtWeight", "Bonheur en plus près des artistes", 0.0, 1.0,
                s => s.HappinessArtWeight, (s, v) => s.HappinessArtWeight = v);
            Dec("HappinessWattleWinterWeight", "Bonheur en plus l'hiver dans une maison de torchis", 0.0, 1.0,
                s => s.HappinessWattleWinterWeight, (s, v) => s.HappinessWattleWinterWeight = v);
            Dec("HeatingWoodPerMimo", "Bois brûlé par habitant et par nuit d'hiver pour chauffer sa maison", 0.0, 10.0,
                s => s.HeatingWoodPerMimo, (s, v) => s.HeatingWoodPerMimo = v);
            Int("ClothWearDays", "Jours que tiennent les vêtements faits du tissu pris au marché", 1, 100,
                s => s.ClothWearDays, (s, v) => s.ClothWearDays = v);
            Dec("HeatingClothSaving", "Part du bois de chauffage économisée pour un mimo habillé", 0.0, 1.0,
                s => s.HeatingClothSaving, (s, v) => s.HeatingClothSaving = v);
            Dec("HappinessComfortPerLevel", "Bonheur en plus par niveau d'une maison au-delà du premier", 0.0, 1.0,
                s => s.HappinessComfortPerLevel, (s, v) => s.HappinessComfortPerLevel = v);
            // The three trade levels each have their own offers, load and return-day rows. The
            // rows are bounded independently, so a higher level can be given fewer offers or a
            // smaller load than a lower one.
            Int("TradeOffersLevel1", "Commerce : offres ouvertes avec un comptoir de niveau 1", 0, 50,
                s => s.TradeOffersLevel1, (s, v) => s.TradeOffersLevel1 = v);
            Int("TradeOffersLevel2", "Commerce : offres ouvertes avec un comptoir de niveau 2", 0, 50,
                s => s.TradeOffersLevel2, (s, v) => s.TradeOffersLevel2 = v);
            Int("TradeOffersLevel3", "Commerce : offres ouvertes avec un comptoir de niveau 3", 0, 50,
                s => s.TradeOffersLevel3, (s, v) => s.TradeOffersLevel3 = v);
            Dec("TradeLoadLevel1", "Commerce : charge d'une montgolfière (comptoir de niveau 1)", 1.0, 1000.0,
                s => s.TradeLoadLevel1, (s, v) => s.TradeLoadLevel1 = v);
            Dec("TradeLoadLevel2", "Commerce : charge d'une montgolfière (comptoir de niveau 2)", 1.0, 1000.0,
                s => s.TradeLoadLevel2, (s, v) => s.TradeLoadLevel2 = v);
            Dec("TradeLoadLevel3", "Commerce : charge d'une montgolfière (comptoir de niveau 3)", 1.0, 1000.0,
                s => s.TradeLoadLevel3, (s, v) => s.TradeLoadLevel3 = v);
            Int("TradeReturnDaysLevel1", "Commerce : jours avant le retour de la montgolfière (comptoir de niveau 1)", 0, 100,
                s => s.TradeReturnDaysLevel1, (s, v) => s.TradeReturnDaysLevel1 = v);
            Int("TradeReturnDaysLevel2", "Commerce : jours avant le retour de la montgolfière (comptoir de niveau 2)", 0, 100,
                s => s.TradeReturnDaysLevel2, (s, v) => s.TradeReturnDaysLevel2 = v);
            Int("TradeReturnDaysLevel3", "Commerce : jours avant le retour de la montgolfière (comptoir de niveau 3)", 0, 100,
                s => s.TradeReturnDaysLevel3, (s, v) => s.TradeReturnDaysLevel3 = v);
            Dec("TradeCarryLoad", "Commerce : ce que le marchand porte en un voyage (chargement, déchargement)", 1.0, 100.0,
                s => s.TradeCarryLoad, (s, v) => s.TradeCarryLoad = v);
            // The lower bound is 60 rather than 0, so this limit is always at least one hour.
            Int("TradeCarryMaxMinutes", "Commerce : minutes au plus pour charger ou décharger à la main", 60, 10000,
                s => s.TradeCarryMaxMinutes, (s, v) => s.TradeCarryMaxMinutes = v);
            // A decimal number of days from 0 to 60. A comma decimal such as "1,5" is accepted and
            // stored as 1.5.
            Dec("ParcelTravelDays", "Colis entre mes villages : jours de voyage jusqu'au village qui le reçoit", 0.0, 60.0,
                s => s.ParcelTravelDays, (s, v) => s.ParcelTravelDays = v);
            Dec("TradeWinterDelayFactor", "Commerce : voyage plus long l'hiver (facteur)", 1.0, 5.0,
                s => s.TradeWinterDelayFactor, (s, v) => s.TradeWinterDelayFactor = v);
            Int("TradeLoadingMinutes", "Commerce : minutes pour charger la montgolfière avant le départ", 0, 1440,
                s => s.TradeLoadingMinutes, (s, v) => s.TradeLoadingMinutes = v);
            Int("TradeLandingMinutes", "Commerce : minutes pour poser et décharger la montgolfière", 0, 1440,
                s => s.TradeLandingMinutes, (s, v) => s.TradeLandingMinutes = v);
            Int("SchoolPupilsPerTeacher", "Enfants dans la classe d'un maître d'école", 1, 50,
                s => s.SchoolPupilsPerTeacher, (s, v) => s.SchoolPupilsPerTeacher = v);
            Dec("SchoolKnowledgePerPupil", "Savoir rapporté par élève et par jour d'école", 0.0, 10.0,
                s => s.SchoolKnowledgePerPupil, (s, v) => s.SchoolKnowledgePerPupil = v);
            Int("SchoolDaysToEducate", "Jours d'école qui font d'un enfant un adulte instruit", 1, 100,
                s => s.SchoolDaysToEducate, (s, v) => s.SchoolDaysToEducate = v);
            Dec("EducatedWorkBonus", "Vitesse de travail en plus quand tous les travailleurs sont instruits", 0.0, 2.0,
                s => s.EducatedWorkBonus, (s, v) => s.EducatedWorkBonus = v);
            Dec("BathsCharcoalPerDay", "Charbon de bois brûlé par jour pour chauffer les bains", 0.0, 20.0,
                s => s.BathsCharcoalPerDay, (s, v) => s.BathsCharcoalPerDay = v);
            Dec("BathsRestBonus", "Sommeil plus réparateur près de bains chauffés", 0.0, 2.0,
                s => s.BathsRestBonus, (s, v) => s.BathsRestBonus = v);
            Dec("HappinessBathsWeight", "Bonheur en plus près de bains chauffés", 0.0, 1.0,
                s => s.HappinessBathsWeight, (s, v) => s.HappinessBathsWeight = v);
            Dec("InnArrivalBonus", "Chance d'arrivée de nouveaux evtador en plus par auberge tenue", 0.0, 5.0,
                s => s.InnArrivalBonus, (s, v) => s.InnArrivalBonus = v);
            Dec("HappinessInnWeight", "Bonheur en plus près d'une auberge tenue", 0.0, 1.0,
                s => s.HappinessInnWeight, (s, v) => s.HappinessInnWeight = v);
            Int("ToolWearDays", "Jours que tiennent les outils de bronze d'un travailleur", 1, 200,
                s => s.ToolWearDays, (s, v) => s.ToolWearDays = v);
            Dec("ToolsWorkBonus", "Vitesse de travail en plus quand tous les travailleurs ont des outils de bronze", 0.0, 2.0,
                s => s.ToolsWorkBonus, (s, v) => s.ToolsWorkBonus = v);
            Dec("CharcoalHeatingWood", "Bois que remplace un charbon de bois pour chauffer une maison", 0.1, 20.0,
                s => s.CharcoalHeatingWood, (s, v) => s.CharcoalHeatingWood = v);
            Dec("HeatingWattleSaving", "Part du bois de chauffage économisée dans une maison de torchis", 0.0, 1.0,
                s => s.HeatingWattleSaving, (s, v) => s.HeatingWattleSaving = v);
            Int("PotteryWearDays", "Jours que dure une poterie prise au marché", 1, 100,
                s => s.PotteryWearDays, (s, v) => s.PotteryWearDays = v);
            Dec("HappinessPotteryWeight", "Bonheur en plus pour qui a une poterie", 0.0, 1.0,
                s => s.HappinessPotteryWeight, (s, v) => s.HappinessPotteryWeight = v);
            Dec("HappinessBeautyWeight", "Bonheur en plus pour qui habite près d'un cercle de pierres", 0.0, 1.0,
                s => s.HappinessBeautyWeight, (s, v) => s.HappinessBeautyWeight = v);
            Dec("HappinessStorytellerWeight", "Bonheur en plus pour tout le village grâce aux conteurs", 0.0, 1.0,
                s => s.HappinessStorytellerWeight, (s, v) => s.HappinessStorytellerWeight = v);
            // The lower bound is 1, so zero storytellers' worth of Evtador cannot be entered.
            Int("EvtadorPerStoryteller", "Evtador tenus de bonne humeur par un conteur", 1, 1000,
                s => s.EvtadorPerStoryteller, (s, v) => s.EvtadorPerStoryteller = v);
            Dec("HappinessTalesWeight", "Bonheur en plus pour tout le village avec « Contes de veillée »", 0.0, 1.0,
                s => s.HappinessTalesWeight, (s, v) => s.HappinessTalesWeight = v);
            Dec("HappinessBoredomPenalty", "Bonheur perdu par un mimo qui s'ennuie tout à fait", 0.0, 1.0,
                s => s.HappinessBoredomPenalty, (s, v) => s.HappinessBoredomPenalty = v);
            Dec("HappinessColdPenalty", "Bonheur perdu par un mimo transi de froid", 0.0, 1.0,
                s => s.HappinessColdPenalty, (s, v) => s.HappinessColdPenalty = v);
            Dec("HappinessResponsePerHour", "Vitesse à laquelle le bonheur rejoint sa cible (par heure)", 0.0, 10.0,
                s => s.HappinessResponsePerHour, (s, v) => s.HappinessResponsePerHour = v);
            Dec("SocialFriendsShare", "Part des amis dans la vie sociale (le reste : le foyer)", 0.0, 1.0,
                s => s.SocialFriendsShare, (s, v) => s.SocialFriendsShare = v);
            Int("FriendsForFullSocial", "Amis qui remplissent toute la part « amis »", 1, 20,
                s => s.FriendsForFullSocial, (s, v) => s.FriendsForFullSocial = v);

            // The rates here are decimal values per hour with upper bounds of 2 or 5.
            // BoredDaysBeforeDeparture starts at 1, so a zero-day limit is refused.
            Group("Ennui");
            Dec("BoredomPerHour", "Ennui gagné par heure par un adulte seul sans emploi", 0.0, 5.0,
                s => s.BoredomPerHour, (s, v) => s.BoredomPerHour = v);
            Dec("BoredomCoupleFactor", "En couple, l'ennui monte moins vite (facteur)", 0.0, 2.0,
                s => s.BoredomCoupleFactor, (s, v) => s.BoredomCoupleFactor = v);
            Dec("OutOfRoomBoredomFactor", "Ennui d'un travailleur dont la production est arrêtée faute de place (facteur de celui d'un sans-emploi)", 0.0, 2.0,
                s => s.OutOfRoomBoredomFactor, (s, v) => s.OutOfRoomBoredomFactor = v);
            Dec("BoredomReliefPerHour", "Ennui perdu par heure de travail", 0.0, 5.0,
                s => s.BoredomReliefPerHour, (s, v) => s.BoredomReliefPerHour = v);
            Int("BoredDaysBeforeDeparture", "Jours d'ennui d'affilée avant de partir", 1, 100,
                s => s.BoredDaysBeforeDeparture, (s, v) => s.BoredDaysBeforeDeparture = v);

            // The chance rows are bounded to 0 to 1. The two radius rows are integers, and
            // ArtRadius accepts 0 while ArtStageRadius starts at 1.
            Group("Artistes");
            Dec("ArtistBirthChance", "Chance de naître (ou d'arriver) artiste", 0.0, 1.0,
                s => s.ArtistBirthChance, (s, v) => s.ArtistBirthChance = v);
            Dec("ArtistFromBoredomThreshold", "Ennui à partir duquel un sans-emploi peut devenir artiste", 0.0, 1.0,
                s => s.ArtistFromBoredomThreshold, (s, v) => s.ArtistFromBoredomThreshold = v);
            Dec("ArtistFromBoredomChancePerDay", "… avec cette chance par nuit", 0.0, 1.0,
                s => s.ArtistFromBoredomChancePerDay, (s, v) => s.ArtistFromBoredomChancePerDay = v);
            Dec("ArtistWorkShare", "Part de la journée de travail d'un artiste qui a un métier", 0.0, 1.0,
                s => s.ArtistWorkShare, (s, v) => s.ArtistWorkShare = v);
            Int("ArtStageRadius", "Distance de l'Arbre où s'installent les artistes (cases)", 1, 30,
                s => s.ArtStageRadius, (s, v) => s.ArtStageRadius = v);
            Int("ArtRadius", "Portée d'un artiste (cases)", 0, 30,
                s => s.ArtRadius, (s, v) => s.ArtRadius = v);
            Dec("ArtEnjoymentDecayPerHour", "Plaisir de l'art perdu par heure loin des artistes", 0.0, 10.0,
                s => s.ArtEnjoymentDecayPerHour, (s, v) => s.ArtEnjoymentDecayPerHour = v);
            Dec("ArtBoredomReliefPerHour", "Ennui perdu par heure près d'un artiste", 0.0, 10.0,
                s => s.ArtBoredomReliefPerHour, (s, v) => s.ArtBoredomReliefPerHour = v);

            // The enjoyment weights for a lit and an unlit fire are independent rows. No rule
            // requires one to exceed the other.
            Group("Feu de camp");
            Dec("CampfireWoodPerHour", "Bois brûlé par heure de veillée", 0.0, 10.0,
                s => s.CampfireWoodPerHour, (s, v) => s.CampfireWoodPerHour = v);
            Dec("HappinessCampfireLitWeight", "Bonheur en plus après une veillée au feu allumé", 0.0, 1.0,
                s => s.HappinessCampfireLitWeight, (s, v) => s.HappinessCampfireLitWeight = v);
            Dec("HappinessCampfireUnlitWeight", "Bonheur en plus après une veillée au feu éteint", 0.0, 1.0,
                s => s.HappinessCampfireUnlitWeight, (s, v) => s.HappinessCampfireUnlitWeight = v);
            Dec("CampfireEnjoymentDecayPerHour", "Plaisir de la veillée perdu par heure", 0.0, 10.0,
                s => s.CampfireEnjoymentDecayPerHour, (s, v) => s.CampfireEnjoymentDecayPerHour = v);
            Dec("CampfireVolunteerSpeedFactor", "Vitesse d'un sans-emploi qui porte du bois au feu (facteur)", 0.05, 2.0,
                s => s.CampfireVolunteerSpeedFactor, (s, v) => s.CampfireVolunteerSpeedFactor = v);

            // Both real-time rates have a lower bound of 1 second, so a point per 0 seconds cannot
            // be entered. The offline rate allows ten times the upper bound of the playing rate.
            Group("Savoir et recherches");
            Dec("KnowledgeSecondsPerPointPlaying", "Secondes réelles par point de savoir, jeu ouvert", 1.0, 100000.0,
                s => s.KnowledgeSecondsPerPointPlaying, (s, v) => s.KnowledgeSecondsPerPointPlaying = v);
            Dec("KnowledgeSecondsPerPointAway", "Secondes réelles par point de savoir, joueur absent", 1.0, 1000000.0,
                s => s.KnowledgeSecondsPerPointAway, (s, v) => s.KnowledgeSecondsPerPointAway = v);
            Dec("ResearchCostIncreasePerDone", "Coût en savoir en plus par recherche faite (0,1 = 10 %)", 0.0, 10.0,
                s => s.ResearchCostIncreasePerDone, (s, v) => s.ResearchCostIncreasePerDone = v);
            Dec("ResearchDaysFirstStage", "Durée d'une recherche de la première étape (jours de jeu)", 0.0, 100.0,
                s => s.ResearchDaysFirstStage, (s, v) => s.ResearchDaysFirstStage = v);
            Dec("ResearchDaysPerStage", "Jours de recherche en plus par étape suivante", 0.0, 100.0,
                s => s.ResearchDaysPerStage, (s, v) => s.ResearchDaysPerStage = v);
            Dec("ResearchDaysAge", "Durée de la fonte du bronze (jours de jeu)", 0.0, 100.0,
                s => s.ResearchDaysAge, (s, v) => s.ResearchDaysAge = v);
            // A Bool row. Its text is exactly "true" or "false" when shown, and bool.TryParse
            // decides what is accepted when it is set.
            Bool("ResearchNeedsBuildings", "Recherches : il faut avoir construit chaque bâtiment ouvert par les recherches qu'elles demandent",
                s => s.ResearchNeedsBuildings, (s, v) => s.ResearchNeedsBuildings = v);
            Dec("StoneToolsHarvestBonus", "« Outils taillés » : récolte du bois et de la pierre en plus (0,15 = 15 %)", 0.0, 10.0,
                s => s.StoneToolsHarvestBonus, (s, v) => s.StoneToolsHarvestBonus = v);
            // Integer from 1 to 16, checked only against these bounds and not against
            // SeasonLengthDays.
            Int("AdviceMidSeasonDay", "Conseils de Nopa : jour du second bilan de la saison (à partir de 0)", 1, 16,
                s => s.AdviceMidSeasonDay, (s, v) => s.AdviceMidSeasonDay = v);
            Int("AdviceMinOpenJobs", "Conseils de Nopa : postes vides à partir desquels en parler", 1, 50,
                s => s.AdviceMinOpenJobs, (s, v) => s.AdviceMinOpenJobs = v);
            Int("AdviceMinElders", "Conseils de Nopa : aînés en fin de vie à partir desquels en parler", 1, 50,
                s => s.AdviceMinElders, (s, v) => s.AdviceMinElders = v);
            Int("AdviceMinLonely", "Conseils de Nopa : evtador sans ami à partir desquels en parler", 1, 50,
                s => s.AdviceMinLonely, (s, v) => s.AdviceMinLonely = v);
            Int("BronzeAgeMinPopulation", "Evtador pour passer à l'âge 2", 0, 1000,
                s => s.BronzeAgeMinPopulation, (s, v) => s.BronzeAgeMinPopulation = v);
            Int("AdvancedAgeMinPopulation", "Evtador pour passer à l'âge Avancé (âge 3)", 0, 1000,
                s => s.AdvancedAgeMinPopulation, (s, v) => s.AdvancedAgeMinPopulation = v);
            Int("AdvancedAgeMinBalloonTrips", "Voyages de montgolfière réussis pour passer à l'âge Avancé", 0, 100,
                s => s.AdvancedAgeMinBalloonTrips, (s, v) => s.AdvancedAgeMinBalloonTrips = v);

            // The three affinity thresholds are each bounded to 0 to 100. Validate only relates
            // FriendLossThreshold to FriendThreshold; CoupleThreshold and HouseholdJoinThreshold
            // have no rule against the others.
            Group("Vie sociale");
            Int("SocialIntervalTicks", "Calcul de l'affinité toutes les N minutes", 1, 120,
                s => s.SocialIntervalTicks, (s, v) => s.SocialIntervalTicks = v);
            Dec("AffinityHomePerHour", "Affinité gagnée par heure sous le même toit", 0.0, 20.0,
                s => s.AffinityHomePerHour, (s, v) => s.AffinityHomePerHour = v);
            Dec("AffinityWorkPerHour", "Affinité gagnée par heure de travail ensemble", 0.0, 20.0,
                s => s.AffinityWorkPerHour, (s, v) => s.AffinityWorkPerHour = v);
            Dec("AffinityWanderPerHour", "Affinité gagnée par heure de flânerie ensemble", 0.0, 20.0,
                s => s.AffinityWanderPerHour, (s, v) => s.AffinityWanderPerHour = v);
            Dec("AffinityFestivalPerHour", "Affinité gagnée par heure de danse à la fête", 0.0, 50.0,
                s => s.AffinityFestivalPerHour, (s, v) => s.AffinityFestivalPerHour = v);
            Int("MeetRadius", "Distance où deux flâneurs se tiennent compagnie (cases)", 0, 20,
                s => s.MeetRadius, (s, v) => s.MeetRadius = v);
            Dec("AffinityDecayPerDay", "Affinité perdue par jour", 0.0, 100.0,
                s => s.AffinityDecayPerDay, (s, v) => s.AffinityDecayPerDay = v);
            // Validate requires FriendLossThreshold to be no greater than this value. With 60 here
            // and 40 for the loss, the pair passes; with 40 here and 60 for the loss, it is
            // reported.
            Dec("FriendThreshold", "Affinité pour devenir amis (0 à 100)", 0.0, 100.0,
                s => s.FriendThreshold, (s, v) => s.FriendThreshold = v);
            Dec("FriendLossThreshold", "Une amitié se perd sous cette affinité", 0.0, 100.0,
                s => s.FriendLossThreshold, (s, v) => s.FriendLossThreshold = v);
            Dec("CoupleThreshold", "Affinité pour former un couple", 0.0, 100.0,
                s => s.CoupleThreshold, (s, v) => s.CoupleThreshold = v);
            Dec("CoupleChancePerDay", "Chance par jour de former un couple", 0.0, 1.0,
                s => s.CoupleChancePerDay, (s, v) => s.CoupleChancePerDay = v);
            Dec("MigrantGroupAffinity", "Affinité de départ entre migrants arrivés ensemble", 0.0, 100.0,
                s => s.MigrantGroupAffinity, (s, v) => s.MigrantGroupAffinity = v);
            Dec("FamilyAffinity", "Affinité de départ d'un nouveau-né avec son foyer", 0.0, 100.0,
                s => s.FamilyAffinity, (s, v) => s.FamilyAffinity = v);
            Dec("HouseholdJoinThreshold", "Affinité avec chaque membre pour entrer dans un foyer", 0.0, 100.0,
                s => s.HouseholdJoinThreshold, (s, v) => s.HouseholdJoinThreshold = v);
            Dec("HouseholdJoinChancePerDay", "Chance par jour d'entrer dans un foyer", 0.0, 1.0,
                s => s.HouseholdJoinChancePerDay, (s, v) => s.HouseholdJoinChancePerDay = v);

            // ChildhoodDays and the newcomer maximum age must both be strictly below
            // LifespanMinDays, and LifespanMinDays must not exceed LifespanMaxDays. All three
            // rules are enforced in Validate, not by these rows.
            Group("Âges et fin de vie");
            Int("ChildhoodDays", "Durée de l'enfance (jours)", 0, 500,
                s => s.ChildhoodDays, (s, v) => s.ChildhoodDays = v);
            // The lower bound is 1, while ChildhoodDays can be 0. The pair 0 and 1 therefore
            // satisfies Validate's rule that childhood ends before the minimum lifespan.
            Int("LifespanMinDays", "Durée de vie minimale (jours)", 1, 2000,
                s => s.LifespanMinDays, (s, v) => s.LifespanMinDays = v);
            Int("LifespanMaxDays", "Durée de vie maximale (jours)", 1, 2000,
                s => s.LifespanMaxDays, (s, v) => s.LifespanMaxDays = v);
            Dec("DeathHour", "Heure où les anciens rejoignent l'Arbre", 0.0, 24.0,
                s => s.DeathHour, (s, v) => s.DeathHour = v);
            Int("MourningMinutes", "Durée du temps de respect (minutes)", 0, 1440,
                s => s.MourningMinutes, (s, v) => s.MourningMinutes = v);
            Int("MourningReturnMaxMinutes", "Retour au plus tard après le recueillement (minutes)", 0, 1440,
                s => s.MourningReturnMaxMinutes, (s, v) => s.MourningReturnMaxMinutes = v);

            // Validate requires MoonHarvestMin to be no greater than MoonHarvestMax. Equal
            // factors, for example both 1, pass and mean the moon makes no difference between
            // these two rows.
            Group("Récolte et lunes");
            Dec("MoonHarvestMin", "Récolte sous une lune nouvelle (facteur)", 0.0, 5.0,
                s => s.MoonHarvestMin, (s, v) => s.MoonHarvestMin = v);
            Dec("MoonHarvestMax", "Récolte sous une lune pleine (facteur)", 0.0, 5.0,
                s => s.MoonHarvestMax, (s, v) => s.MoonHarvestMax = v);
            Dec("PrimaryHarvestFactor", "Récolte de la ressource primaire du biome (facteur)", 0.0, 5.0,
                s => s.PrimaryHarvestFactor, (s, v) => s.PrimaryHarvestFactor = v);
            Dec("SecondaryHarvestFactor", "Récolte de la ressource secondaire du biome (facteur)", 0.0, 5.0,
                s => s.SecondaryHarvestFactor, (s, v) => s.SecondaryHarvestFactor = v);

            Group("Nature et ressources");
            // Added directly rather than through a helper, because the value is a whole
            // NatureTable read from and written to text. The 0.0 bounds are passed to SettingDef,
            // but the parse lambda below never looks at them.
            Add(new SettingDef("Nature", _group,
                "Ressources naturelles : ce que chacune porte au plus, sa repousse par jour, le temps de récolte d'une unité par un mimo",
                SettingKind.NatureTable, 0.0, 0.0,
                s => s.Nature.Format(),
                (s, text) =>
                {
                    NatureTable table;
                    // TryParse returns null on success, the same rule every row's parse lambda
                    // follows. The table is only assigned inside the null branch, so text that
                    // fails to parse leaves the previous Nature table untouched and returns the
                    // message.
                    string error = NatureTable.TryParse(text, out table);
                    if (error == null)
                    {
                        s.Nature = table;
                    }
                    return error;
                }));

            Group("Production");
            // Built the same way as the Nature row, but with a ProductionTable. Beyond what
            // TryParse checks, this grid is checked again by Validate through
            // ProductionGrid.Problems, and only when GameDefinitions are passed.
            Add(new SettingDef("ProductionGrid", _group,
                "Production : la fournée de chaque atelier (durée, matière prise, produit rendu), la satiété de chaque aliment, la récolte d'un champ",
                SettingKind.ProductionTable, 0.0, 0.0,
                s => s.ProductionGrid.Format(),
                (s, text) =>
                {
                    ProductionTable table;
                    // As with Nature, a parse error returns the message and keeps the existing
                    // grid; only a null error replaces ProductionGrid.
                    string error = ProductionTable.TryParse(text, out table);
                    if (error == null)
                    {
                        s.ProductionGrid = table;
                    }
                    return error;
                }));
            // A decimal factor from 0 to 5, belonging to the "Production" group set just above.
            Dec("UpgradedHarvestBonus", "Récolte en plus par niveau d'une cueillette ou d'une chasse améliorée (0,5 : ×1,5 au niveau 2)", 0.0, 5.0,
                s => s.UpgradedHarvestBonus, (s, v) => s.UpgradedHarvestBonus = v);

            // This group name is used a second time. The rows that follow form a second run with
            // that name in All, placed after the Production rows, because entries keep call order
            // rather than being gathered by group.
            Group("Nature et ressources");
            Int("TreeSpreadDays", "Jours sans récolte de deux arbres voisins avant qu'un arbre naisse à côté", 1, 365,
                s => s.TreeSpreadDays, (s, v) => s.TreeSpreadDays = v);
            // The upper bound of 25 equals the number of tiles in the 5 × 5 square named in the
            // label.
            Int("TreeSpreadMaxNearby", "Pas de naissance d'arbre au-delà de ce nombre d'arbres dans le carré de 5 × 5 cases", 0, 25,
                s => s.TreeSpreadMaxNearby, (s, v) => s.TreeSpreadMaxNearby = v);
            Int("TreeSpreadMaxPerDay", "Arbres nés au plus par jour", 0, 100,
                s => s.TreeSpreadMaxPerDay, (s, v) => s.TreeSpreadMaxPerDay = v);
            Int("MemorialTreesPlanted", "Arbres plantés en souvenir de chaque mimo qui rejoint l'Arbre de vie (zones des bûcherons)", 0, 50,
                s => s.MemorialTreesPlanted, (s, v) => s.MemorialTreesPlanted = v);
            Int("MemorialTreesGrown", "Jeunes arbres qui regrandissent en souvenir de chaque mimo qui rejoint l'Arbre de vie", 0, 50,
                s => s.MemorialTreesGrown, (s, v) => s.MemorialTreesGrown = v);
            Int("MemorialTreesRadius", "Sans bûcheron, les arbres du souvenir poussent à cette distance de l'Arbre de vie (cases)", 1, 64,
                s => s.MemorialTreesRadius, (s, v) => s.MemorialTreesRadius = v);
            Int("AnimalStepMinutes", "Un animal peut faire un pas toutes les (minutes)", 1, 1440,
                s => s.AnimalStepMinutes, (s, v) => s.AnimalStepMinutes = v);
            Dec("AnimalStepChance", "Chance qu'un animal fasse un pas à chaque occasion", 0.0, 1.0,
                s => s.AnimalStepChance, (s, v) => s.AnimalStepChance = v);
            Int("AnimalGrowDays", "Jours pour qu'un petit animal devienne grand (il ne se chasse pas avant)", 0, 365,
                s => s.AnimalGrowDays, (s, v) => s.AnimalGrowDays = v);
            Dec("AnimalBirthChancePerDay", "Chance par jour qu'un animal adulte, avec un compagnon proche, ait un petit", 0.0, 1.0,
                s => s.AnimalBirthChancePerDay, (s, v) => s.AnimalBirthChancePerDay = v);
            // These four rows have no field of their own. Each one reads and writes one slot of
            // the AnimalBirthSeasons array, chosen by the Season value passed here, through
            // BirthSeason.
            BirthSeason("AnimalBirthSpringFactor", "Naissances des bêtes au printemps (facteur)", Season.Spring);
            BirthSeason("AnimalBirthSummerFactor", "Naissances des bêtes l'été (facteur)", Season.Summer);
            BirthSeason("AnimalBirthAutumnFactor", "Naissances des bêtes à l'automne (facteur)", Season.Autumn);
            BirthSeason("AnimalBirthWinterFactor", "Naissances des bêtes l'hiver (facteur)", Season.Winter);
            Int("AnimalHerdRadius", "Distance du compagnon et du troupeau d'un animal (cases)", 1, 20,
                s => s.AnimalHerdRadius, (s, v) => s.AnimalHerdRadius = v);
            Int("AnimalHerdMax", "Pas de petit au-delà de ce nombre d'animaux de l'espèce autour du parent", 1, 50,
                s => s.AnimalHerdMax, (s, v) => s.AnimalHerdMax = v);
            Dec("AnimalSeasonPull", "Chance qu'un pas d'animal aille vers l'eau l'été, vers les bois l'hiver", 0.0, 1.0,
                s => s.AnimalSeasonPull, (s, v) => s.AnimalSeasonPull = v);
            Int("AnimalWaterRange", "L'été, distance de l'eau où un animal s'arrête d'y aller (cases)", 0, 20,
                s => s.AnimalWaterRange, (s, v) => s.AnimalWaterRange = v);
            Int("AnimalCarcassDays", "Jours où une bête tuée reste si personne n'emporte sa viande", 0, 30,
                s => s.AnimalCarcassDays, (s, v) => s.AnimalCarcassDays = v);
            Dec("AnimalMaxPerLandTile", "Plafond des animaux sur la carte, par case d'herbe ou de forêt", 0.0, 1.0,
                s => s.AnimalMaxPerLandTile, (s, v) => s.AnimalMaxPerLandTile = v);

            // SeasonLengthDays starts at 1. WinterWarningDays can reach 30, and nothing checks it
            // against the season length.
            Group("Saisons et hiver");
            Int("SeasonLengthDays", "Durée d'une saison (jours)", 1, 100,
                s => s.SeasonLengthDays, (s, v) => s.SeasonLengthDays = v);
            Int("WinterWarningDays", "Le journal annonce l'hiver tant de jours avant", 0, 30,
                s => s.WinterWarningDays, (s, v) => s.WinterWarningDays = v);
            Dec("ChillPerHour", "Froid pris par heure à dormir dehors en hiver", 0.0, 1.0,
                s => s.ChillPerHour, (s, v) => s.ChillPerHour = v);
            Dec("ChillReliefPerHour", "Froid qui s'en va par heure le reste du temps", 0.0, 1.0,
                s => s.ChillReliefPerHour, (s, v) => s.ChillReliefPerHour = v);
            Dec("WinterOutsideRestFactor", "Repos d'une nuit dehors en hiver (facteur)", 0.0, 1.0,
                s => s.WinterOutsideRestFactor, (s, v) => s.WinterOutsideRestFactor = v);
            Dec("WinterHungerBelowSatiety", "En hiver, faim sous cette satiété", 0.0, 1.0,
                s => s.WinterHungerBelowSatiety, (s, v) => s.WinterHungerBelowSatiety = v);
            // Both winter hunger factors start at 1.0, so through these rows they can only keep or
            // speed up the effect, never slow it.
            Dec("WinterHungerBoredomFactor", "Faim en hiver : l'ennui monte plus vite (facteur)", 1.0, 10.0,
                s => s.WinterHungerBoredomFactor, (s, v) => s.WinterHungerBoredomFactor = v);
            Dec("WinterHungerGloomFactor", "Faim en hiver : le bonheur baisse plus vite (facteur)", 1.0, 10.0,
                s => s.WinterHungerGloomFactor, (s, v) => s.WinterHungerGloomFactor = v);

            Group("Fête de l'Arbre de vie");
            // IntList refuses values outside 0 to 6 and refuses duplicates, but it accepts an
            // empty text as an empty array. Validate then reports that at least one festival day
            // is needed.
            IntList("FestivalWeekdays", "Jours de fête dans la semaine (0 = lundi … 6 = dimanche)", 0, 6,
                s => s.FestivalWeekdays, (s, v) => s.FestivalWeekdays = v);
            // Validate requires the start hour to be strictly before the end hour. A festival from
            // 22 to 2 is therefore reported, even though each hour is inside 0 to 24.
            Dec("FestivalStartHour", "Début de la fête (heure)", 0.0, 24.0,
                s => s.FestivalStartHour, (s, v) => s.FestivalStartHour = v);
            Dec("FestivalEndHour", "Fin de la fête (heure)", 0.0, 24.0,
                s => s.FestivalEndHour, (s, v) => s.FestivalEndHour = v);
            Dec("RondeSpacing", "Écart entre deux danseurs de la ronde (cases)", 0.2, 5.0,
                s => s.RondeSpacing, (s, v) => s.RondeSpacing = v);
            Dec("RondeMinRadius", "Rayon minimal de la ronde (cases)", 1.0, 30.0,
                s => s.RondeMinRadius, (s, v) => s.RondeMinRadius = v);
            // The lower bound is 3 dancers on the circle.
            Int("RondeCircleMax", "Danseurs au plus sur le cercle de la ronde (les autres dansent dedans)", 3, 60,
                s => s.RondeCircleMax, (s, v) => s.RondeCircleMax = v);
            Dec("LifeTreeClearanceMargin", "Place libre entre la ronde et les bâtiments (cases)", 0.0, 10.0,
                s => s.LifeTreeClearanceMargin, (s, v) => s.LifeTreeClearanceMargin = v);
            Dec("RondeDegreesPerTick", "Rotation de la ronde (degrés par minute)", 0.0, 45.0,
                s => s.RondeDegreesPerTick, (s, v) => s.RondeDegreesPerTick = v);
            // Validate requires HeartMinIntervalTicks to be no greater than this value. For
            // example, 30 and 120 pass, while 120 and 30 are reported.
            Dec("HeartMaxIntervalTicks", "Un cœur toutes les N minutes de danse, foyer triste", 1.0, 600.0,
                s => s.HeartMaxIntervalTicks, (s, v) => s.HeartMaxIntervalTicks = v);
            Dec("HeartMinIntervalTicks", "Un cœur toutes les N minutes de danse, foyer comblé", 1.0, 600.0,
                s => s.HeartMinIntervalTicks, (s, v) => s.HeartMinIntervalTicks = v);

            // The thresholds and chances here are all bounded to 0 to 1. Nothing relates the
            // small-village threshold to the general one.
            Group("Naissances");
            Dec("BirthHappinessThreshold", "Bonheur moyen du village pour au moins une naissance", 0.0, 1.0,
                s => s.BirthHappinessThreshold, (s, v) => s.BirthHappinessThreshold = v);
            Dec("HappyHouseholdThreshold", "Bonheur d'un foyer pour un enfant de plus", 0.0, 1.0,
                s => s.HappyHouseholdThreshold, (s, v) => s.HappyHouseholdThreshold = v);
            Dec("HappyHouseholdBirthChance", "Chance d'un enfant de plus pour un foyer heureux", 0.0, 1.0,
                s => s.HappyHouseholdBirthChance, (s, v) => s.HappyHouseholdBirthChance = v);
            Int("GuaranteedBirthFestivals", "Premières fêtes qui donnent un enfant à coup sûr", 0, 100,
                s => s.GuaranteedBirthFestivals, (s, v) => s.GuaranteedBirthFestivals = v);
            Int("SmallVillagePopulation", "Un village est « petit » sous cette population", 0, 100,
                s => s.SmallVillagePopulation, (s, v) => s.SmallVillagePopulation = v);
            Dec("SmallVillageBirthHappinessThreshold", "Bonheur suffisant pour une naissance dans un petit village", 0.0, 1.0,
                s => s.SmallVillageBirthHappinessThreshold, (s, v) => s.SmallVillageBirthHappinessThreshold = v);

            Group("Migrations");
            Dec("ArrivalHappinessThreshold", "Bonheur moyen pour attirer des migrants", 0.0, 1.0,
                s => s.ArrivalHappinessThreshold, (s, v) => s.ArrivalHappinessThreshold = v);
            Dec("ArrivalChancePerDay", "Chance par jour d'une arrivée", 0.0, 1.0,
                s => s.ArrivalChancePerDay, (s, v) => s.ArrivalChancePerDay = v);
            // The range is 0 to 20.
            Int("MaxArrivalGroup", "Migrants au plus par arrivée", 0, 20,
                s => s.MaxArrivalGroup, (s, v) => s.MaxArrivalGroup = v);
            Dec("DepartureHappinessThreshold", "Un mimo malheureux sous ce bonheur finit par partir", 0.0, 1.0,
                s => s.DepartureHappinessThreshold, (s, v) => s.DepartureHappinessThreshold = v);
            Int("UnhappyDaysBeforeDeparture", "Jours malheureux d'affilée avant de partir", 1, 100,
                s => s.UnhappyDaysBeforeDeparture, (s, v) => s.UnhappyDaysBeforeDeparture = v);
            // Integer from 0 to 365 days. The value 0 is inside the range.
            Int("MaxOfflineDays", "Plafond de la progression hors-ligne (jours)", 0, 365,
                s => s.MaxOfflineDays, (s, v) => s.MaxOfflineDays = v);

            Group("Aide des premiers pas");
            // A Bool row. The delay, cooldown and maximum rows below are integer or decimal rows
            // with their own ranges, whatever this value is.
            Bool("TutorialHelp", "La communauté aide le tutoriel (caisse, migrants)",
                s => s.TutorialHelp, (s, v) => s.TutorialHelp = v);
            Int("TutorialHelpDelayHours", "Heures de manque avant l'aide", 0, 72,
                s => s.TutorialHelpDelayHours, (s, v) => s.TutorialHelpDelayHours = v);
            Int("TutorialHelpCooldownHours", "Heures au moins entre deux aides", 0, 240,
                s => s.TutorialHelpCooldownHours, (s, v) => s.TutorialHelpCooldownHours = v);
            Dec("TutorialHelpCrateMax", "Unités au plus dans une caisse d'aide", 0.0, 500.0,
                s => s.TutorialHelpCrateMax, (s, v) => s.TutorialHelpCrateMax = v);
            Int("TutorialHelpMigrantsMax", "Migrants au plus par aide", 0, 20,
                s => s.TutorialHelpMigrantsMax, (s, v) => s.TutorialHelpMigrantsMax = v);

            Group("Alertes");
            Dec("ShortageWarningDays", "Une ressource « s'épuise » si elle sera vide avant ce nombre de jours", 0.0, 30.0,
                s => s.ShortageWarningDays, (s, v) => s.ShortageWarningDays = v);
            // The range is 1 to 13 days, so an average over zero days cannot be entered.
            Int("ShortageAverageDays", "Jours de moyenne pour le rythme d'une ressource qui s'épuise", 1, 13,
                s => s.ShortageAverageDays, (s, v) => s.ShortageAverageDays = v);

            Group("Essais");
            // The last two rows are Bool rows in the "Essais" group. Their text is "true" or
            // "false", as for every Bool row.
            Bool("UnlockAllBuildings", "Tous les bâtiments posables dès le début (sans attendre le niveau)",
                s => s.UnlockAllBuildings, (s, v) => s.UnlockAllBuildings = v);
            Bool("ReserveFestivalGround", "Place de la fête libre autour de l'Arbre de vie (aucun bâtiment)",
                s => s.ReserveFestivalGround, (s, v) => s.ReserveFestivalGround = v);
        }

        // ---- the rules the lines above do not say -------------------------------------------------

        /// <summary>The most crates the player can give, and the most resources in one crate.</summary>
        private const int MaxCrates = 10;

        /// <summary>
        /// Every problem with a set of settings, across and within settings — a day whose work
        /// starts after its evening, a village that could starve the day it starts, a child
        /// already grown. Empty when the set is one the game can run.
        ///
        /// The production grid and the resources of the starter crates are only checked when
        /// the definitions are given.
        /// </summary>
        public static List<string> Validate(SimulationSettings s, GameDefinitions definitions)
        {
            // Only the settings are required. A null definitions argument just skips the checks
            // that need game data.
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            // Every rule adds its own message instead of stopping at the first failure, so one
            // call lists all problems, in the order the checks run below.
            var problems = new List<string>();

            // A local function that captures problems. Each call adds its message only when the
            // condition is false.
            void Require(bool ok, string problem)
            {
                if (!ok)
                {
                    problems.Add(problem);
                }
            }

            // Compares the unprefixed DawnHour and DuskHour, strictly. Equal hours, such as 6 and
            // 6, are reported.
            Require(s.DawnHour < s.DuskHour, "Le lever du jour doit venir avant la tombée de la nuit.");
            Require(s.WorkStartHour < s.WorkEndHour, "Le travail doit commencer avant de finir.");
            // The earliest departure without the schedule spread. For example, work at 6 with a
            // 2-hour commute gives 4, which passes; work at 1 with a 2-hour commute gives -1,
            // which is reported.
            Require(s.WorkStartHour - s.CommuteHours >= 0f,
                "Les travailleurs ne peuvent pas partir avant minuit : avancez le début du travail ou raccourcissez le trajet.");
            Require(s.FestivalStartHour < s.FestivalEndHour, "La fête doit commencer avant de finir.");
            // A null array and a zero-length array both fail. The zero-length case is what IntList
            // produces from empty text.
            Require(s.FestivalWeekdays != null && s.FestivalWeekdays.Length > 0,
                "Il faut au moins un jour de fête dans la semaine.");
            Require(s.WanderPauseMinTicks <= s.WanderPauseMaxTicks,
                "La pause de flânerie minimale dépasse la maximale.");
            Require(s.NewcomerMinAgeDays <= s.NewcomerMaxAgeDays,
                "L'âge minimal des migrants dépasse leur âge maximal.");
            Require(s.LifespanMinDays <= s.LifespanMaxDays, "La durée de vie minimale dépasse la maximale.");
            // A strict comparison. A newcomer maximum age of 100 with a minimum lifespan of 100 is
            // reported.
            Require(s.NewcomerMaxAgeDays < s.LifespanMinDays,
                "Les migrants doivent arriver plus jeunes que la durée de vie minimale.");
            Require(s.ChildhoodDays < s.LifespanMinDays, "L'enfance doit finir avant la durée de vie minimale.");
            Require(s.MoonHarvestMin <= s.MoonHarvestMax,
                "La récolte sous la lune nouvelle dépasse celle sous la lune pleine.");
            Require(s.FriendLossThreshold <= s.FriendThreshold,
                "Le seuil où l'amitié se perd dépasse celui où elle naît.");
            Require(s.HeartMinIntervalTicks <= s.HeartMaxIntervalTicks,
                "L'intervalle des cœurs du foyer comblé dépasse celui du foyer triste.");
            // Whenever AppetiteSpread is 0 or more, as its row's range ensures, a failure here
            // also fails the next check, so both messages appear together.
            Require(s.EatBelowSatiety < s.SatietyAfterMeal,
                "Un repas doit rassasier au-delà du seuil où l'on va manger.");
            // The hungriest Evtador's threshold is EatBelowSatiety plus the spread. For example,
            // 0.45 + 0.05 = 0.5 must be below SatietyAfterMeal, so 0.9 passes and 0.5 is reported.
            Require(s.EatBelowSatiety + s.AppetiteSpread < s.SatietyAfterMeal,
                "Le plus gourmand doit aussi être rassasié par un repas : réduisez l'écart d'appétit.");
            Require(s.WalkPauseMinMinutes <= s.WalkPauseMaxMinutes,
                "Un arrêt en chemin : la durée la plus courte ne peut dépasser la plus longue.");
            // Subtracts the spread on top of the commute. Whenever the spread is 0 or more, a
            // failure of the earlier commute-only check also fails this one, so both messages are
            // listed.
            Require(s.WorkStartHour - s.CommuteHours - s.ScheduleSpreadHours >= 0f,
                "Le plus matinal ne peut partir avant minuit : réduisez l'écart d'horaire.");

            // Skipped entirely when either the definitions or the grid is null. A null grid adds
            // no message of its own.
            if (definitions != null && s.ProductionGrid != null)
            {
                problems.AddRange(s.ProductionGrid.Problems(definitions));
            }

            // A null crate array is reported whether or not definitions are given. An empty array,
            // produced from empty text, adds no message.
            if (s.StarterCrates == null)
            {
                problems.Add("Les caisses de départ manquent.");
            }
            else if (definitions != null)
            {
                // Each crate and each item in it is checked against the definitions. Messages
                // number crates from 1, so the third crate reads "Caisse 3", and every unknown
                // occurrence adds its own message.
                for (int c = 0; c < s.StarterCrates.Length; c++)
                {
                    ResourceAmount[] crate = s.StarterCrates[c];
                    for (int i = 0; i < crate.Length; i++)
                    {
                        ResourceDef resource;
                        if (!definitions.TryGetResource(crate[i].ResourceId, out resource))
                        {
                            problems.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "Caisse {0} : ressource inconnue « {1} ».",
                                c + 1,
                                crate[i].ResourceId));
                        }
                    }
                }
            }

            // An empty list means every check above passed for these settings.
            return problems;
        }

        // ---- the definitions themselves ------------------------------------------------------------

        private static string _group;

        /// <summary>
        /// Sets the shared static group name. Each helper reads _group when it builds its
        /// SettingDef, not inside the lambdas, so a later Group call never relabels rows that were
        /// already added.
        /// </summary>
        private static void Group(string name)
        {
            _group = name;
        }

        /// <summary>
        /// Appends to the display list first, then to the key index. A duplicate key throws at the
        /// dictionary step, after the row is already in Entries, which aborts the static
        /// constructor.
        /// </summary>
        private static void Add(SettingDef def)
        {
            Entries.Add(def);
            ByKey.Add(def.Key, def);
        }

        /// <summary>
        /// Creates an Integer row. min and max are captured by the parse lambda, so each row keeps
        /// its own bounds.
        /// </summary>
        private static void Int(string key, string label, int min, int max,
            Func<SimulationSettings, int> get, Action<SimulationSettings, int> set)
        {
            // The format lambda uses the invariant culture, so a value like 1440 is shown as
            // "1440", without any group separator.
            Add(new SettingDef(key, _group, label, SettingKind.Integer, min, max,
                s => get(s).ToString(CultureInfo.InvariantCulture),
                (s, text) =>
                {
                    int value;
                    // NumberStyles.Integer allows surrounding whitespace and a leading sign, but
                    // no decimal point or thousands separator. " 12 " is read as 12, while "12.0"
                    // and "1 000" are refused with the "not a whole number" message.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        return "« " + text + " » n'est pas un nombre entier.";
                    }
                    // The bounds are inclusive. For a 1 to 30 row, 30 is stored, while 31 returns
                    // "31 est hors des bornes (1 à 30)."
                    if (value < min || value > max)
                    {
                        return string.Format(CultureInfo.InvariantCulture,
                            "{0} est hors des bornes ({1} à {2}).", value, min, max);
                    }
                    set(s, value);
                    // Null signals success. set runs only after both checks, so refused text never
                    // changes the settings.
                    return null;
                }));
        }

        private static void BirthSeason(string key, string label, Season season)
        {
            // The Season value cast to an int selects the slot, and both lambdas below use the
            // same index.
            int index = (int)season;
            // A Dec row bounded 0 to 10. The getter falls back to 1 when the array is null or too
            // short to hold this slot, so a missing entry displays as a factor of 1.
            Dec(key, label, 0.0, 10.0,
                s => s.AnimalBirthSeasons != null && index < s.AnimalBirthSeasons.Length
                    ? s.AnimalBirthSeasons[index] : 1f,
                (s, v) =>
                {
                    // Builds a fresh four-slot array instead of writing into the existing one.
                    // Present values are copied, and missing ones become 1; only this row's slot
                    // then takes the new value before the array is assigned. For example, with a
                    // null array, setting summer to 2 leaves the other three slots at 1.
                    var seasons = new float[4];
                    for (int i = 0; i < seasons.Length; i++)
                    {
                        seasons[i] = s.AnimalBirthSeasons != null && i < s.AnimalBirthSeasons.Length
                            ? s.AnimalBirthSeasons[i] : 1f;
                    }
                    seasons[index] = v;
                    s.AnimalBirthSeasons = seasons;
                });
        }

        /// <summary>
        /// Creates a Decimal row. The bounds are doubles, while the member is a float, so both the
        /// value and its displayed text go through FormatFloat and TryParseFloat.
        /// </summary>
        private static void Dec(string key, string label, double min, double max,
            Func<SimulationSettings, float> get, Action<SimulationSettings, float> set)
        {
            Add(new SettingDef(key, _group, label, SettingKind.Decimal, min, max,
                s => FormatFloat(get(s)),
                (s, text) =>
                {
                    float value;
                    // TryParseFloat accepts a comma or a point as the decimal separator and
                    // refuses NaN and infinities, so the bounds check below only ever sees a
                    // finite number.
                    if (!TryParseFloat(text, out value))
                    {
                        return "« " + text + " » n'est pas un nombre.";
                    }
                    // Out-of-range values return a message in which the value and both bounds are
                    // formatted the same way as displayed values. The settings stay unchanged.
                    if (value < min || value > max)
                    {
                        return FormatFloat(value) + " est hors des bornes (" + FormatFloat((float)min) + " à " + FormatFloat((float)max) + ").";
                    }
                    set(s, value);
                    // Null signals success. The member was written just above, after both the
                    // parse check and the bounds check.
                    return null;
                }));
        }

        /// <summary>
        /// Creates a Boolean row. The 0 and 1 given as bounds are passed to SettingDef, but the
        /// parse lambda does not use them.
        /// </summary>
        private static void Bool(string key, string label, Func<SimulationSettings, bool> get, Action<SimulationSettings, bool> set)
        {
            Add(new SettingDef(key, _group, label, SettingKind.Boolean, 0, 1,
                s => get(s) ? "true" : "false",
                (s, text) =>
                {
                    bool value;
                    // bool.TryParse ignores letter case and surrounding whitespace, so "True" and
                    // " false " are accepted, while "1" or "oui" return the error message.
                    if (!bool.TryParse(text, out value))
                    {
                        return "« " + text + " » n'est ni true ni false.";
                    }
                    set(s, value);
                    return null;
                }));
        }

        /// <summary>
        /// Creates a list-of-integers row. Each element is checked against min and max, and
        /// elements must be distinct.
        /// </summary>
        private static void IntList(string key, string label, int min, int max,
            Func<SimulationSettings, int[]> get, Action<SimulationSettings, int[]> set)
        {
            // The display text joins the values with ", ", so {5, 6} shows as "5, 6". The parser
            // trims each piece, so that text reads back to the same array.
            Add(new SettingDef(key, _group, label, SettingKind.IntegerList, min, max,
                s => string.Join(", ", get(s)),
                (s, text) =>
                {
                    // Empty text is special-cased because "".Split(',') yields one empty piece,
                    // which would fail the integer parse. The special case turns it into an empty
                    // array instead, leaving Validate to judge whether empty is allowed.
                    string[] pieces = text.Length == 0 ? new string[0] : text.Split(',');
                    var values = new int[pieces.Length];
                    for (int i = 0; i < pieces.Length; i++)
                    {
                        int value;
                        if (!int.TryParse(pieces[i].Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out value))
                        {
                            return "« " + pieces[i].Trim() + " » n'est pas un nombre entier.";
                        }
                        if (value < min || value > max)
                        {
                            return string.Format(CultureInfo.InvariantCulture,
                                "{0} est hors des bornes ({1} à {2}).", value, min, max);
                        }
                        // Compares with the values already accepted from earlier pieces. "5, 6, 5"
                        // is refused at the third piece with "5 est donné deux fois."
                        for (int j = 0; j < i; j++)
                        {
                            if (values[j] == value)
                            {
                                return string.Format(CultureInfo.InvariantCulture,
                                    "{0} est donné deux fois.", value);
                            }
                        }
                        // The array fills in input order and is assigned only after every piece
                        // passes, so a single bad piece leaves the previous list unchanged.
                        values[i] = value;
                    }
                    set(s, values);
                    return null;
                }));
        }

        /// <summary>
        /// Creates the row for the starter crates. min and max bound every single amount, while
        /// MaxCrates limits both the number of crates and the number of resources per crate.
        /// </summary>
        private static void Crates(string key, string label, double min, double max,
            Func<SimulationSettings, ResourceAmount[][]> get, Action<SimulationSettings, ResourceAmount[][]> set)
        {
            Add(new SettingDef(key, _group, label, SettingKind.Crates, min, max,
                s => FormatCrates(get(s)),
                (s, text) =>
                {
                    // Empty text becomes zero crates. Otherwise '|' separates crates, and a
                    // trailing or doubled bar creates an empty piece that fails the id=amount
                    // check below.
                    string[] pieces = text.Length == 0 ? new string[0] : text.Split('|');
                    // Checked before any parsing, so eleven '|'-separated pieces are refused even
                    // when each of them is well formed.
                    if (pieces.Length > MaxCrates)
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0} caisses au plus.", MaxCrates);
                    }
                    var crates = new ResourceAmount[pieces.Length][];
                    for (int c = 0; c < pieces.Length; c++)
                    {
                        // A comma separates resources inside a crate, so an amount here cannot use
                        // a decimal comma. "wood=0,5" splits into "wood=0" and "5", and the second
                        // piece fails the id=amount check, even though TryParseFloat would accept
                        // "0,5".
                        string[] items = pieces[c].Split(',');
                        if (items.Length > MaxCrates)
                        {
                            return string.Format(CultureInfo.InvariantCulture, "Caisse {0} : {1} ressources au plus.", c + 1, MaxCrates);
                        }
                        crates[c] = new ResourceAmount[items.Length];
                        for (int i = 0; i < items.Length; i++)
                        {
                            // Exactly one '=' is needed, with a non-empty id before it and a
                            // number after it. "wood", "=5", "wood=1=2" and "wood=x" all return
                            // the format message, which gives "wood=40" as the model.
                            string[] halves = items[i].Split('=');
                            string id = halves[0].Trim();
                            float amount;
                            if (halves.Length != 2 || id.Length == 0 || !TryParseFloat(halves[1].Trim(), out amount))
                            {
                                return string.Format(CultureInfo.InvariantCulture,
                                    "Caisse {0} : « {1} » devrait s'écrire ressource=quantité (wood=40).",
                                    c + 1, items[i].Trim());
                            }
                            // Each amount is bounded separately. With the catalog's 0.01 to 10000,
                            // "wood=0" is refused, and the message names the crate number and the
                            // resource.
                            if (amount < min || amount > max)
                            {
                                return string.Format(CultureInfo.InvariantCulture,
                                    "Caisse {0} : {1} {2} est hors des bornes ({3} à {4}).",
                                    c + 1, FormatFloat(amount), id, FormatFloat((float)min), FormatFloat((float)max));
                            }
                            // The same id twice in one crate is refused, compared as exact
                            // strings. The same id in two different crates is allowed.
                            for (int j = 0; j < i; j++)
                            {
                                if (crates[c][j].ResourceId == id)
                                {
                                    return string.Format(CultureInfo.InvariantCulture,
                                        "Caisse {0} : {1} est donné deux fois.", c + 1, id);
                                }
                            }
                            // Stored only after the format, bounds and duplicate checks pass.
                            // Nothing here checks that the id names a real resource; that check is
                            // in Validate.
                            crates[c][i] = new ResourceAmount(id, amount);
                        }
                    }
                    set(s, crates);
                    // Null signals success. set ran just above, after every crate parsed, so any
                    // failure leaves the previous crates untouched.
                    return null;
                }));
        }

        private static string FormatCrates(ResourceAmount[][] crates)
        {
            // Produces the text form that the Crates parser reads. Two crates, {wood 40, stone 10}
            // and {food 20}, become "wood=40, stone=10 | food=20", and the parser trims the spaces
            // around the separators when reading it back.
            var text = new StringBuilder();
            for (int c = 0; c < crates.Length; c++)
            {
                if (c > 0)
                {
                    text.Append(" | ");
                }
                for (int i = 0; i < crates[c].Length; i++)
                {
                    if (i > 0)
                    {
                        text.Append(", ");
                    }
                    text.Append(crates[c][i].ResourceId).Append('=').Append(FormatFloat(crates[c][i].Amount));
                }
            }
            return text.ToString();
        }

        private static string FormatFloat(float value)
        {
            // The "R" format with the invariant culture writes the shortest text that parses back
            // to the same float, with a point as the decimal separator. For example, 0.5f becomes
            // "0.5".
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool TryParseFloat(string text, out float value)
        {
            // Replacing ',' with '.' lets the French decimal comma work: "0,5" and "0.5" both give
            // 0.5. NumberStyles.Float allows a sign, an exponent and surrounding whitespace, but
            // no group separators. NaN is rejected because comparisons with NaN are all false, so
            // a NaN would slip past both bounds checks; infinities are rejected as well.
            return float.TryParse(text.Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value)
                   && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
