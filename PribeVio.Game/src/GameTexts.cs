/*
 * Turns simulation results, definitions and settings into the French strings the player reads, for
 * labels, fiches, hints and event messages. String ids resolve through the ResearchNames and Names
 * tables, which fall back to the raw id, while Descriptions gives null for an id it lacks. Enum
 * results map through switch expressions or statements, most of them with a catch-all text for
 * unlisted values. The larger builders (ResearchUnlocks, ResearchBlocked, LifeRules, Describe)
 * assemble sentences from the smaller helpers and read numbers from SimulationSettings, so
 * changing a setting changes the wording without editing the text. The class holds no mutable
 * state, only read-only tables, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Game
{
    /// <summary>
    /// Player-facing text: the game is in French.
    /// </summary>
    public static class GameTexts
    {
        /// <summary>
        /// Maps a trading post upgrade level to its stage label: levels 1 to 5 are the balloon
        /// assembly steps, and 6 and 7 are the commerce levels. Any other value, including 0 or a
        /// negative, falls to "Niveau {level}", so the label is never empty.
        /// </summary>
        public static string TradingPostStage(int level)
        {
            return level switch
            {
                1 => "La plateforme",
                2 => "Le panier",
                3 => "Le cordage",
                4 => "La voile",
                5 => "L'allumage",
                6 => "Commerce niveau 2",
                7 => "Commerce niveau 3",
                _ => $"Niveau {level}",
            };
        }

        /// <summary>
        /// Level 1 has no help text. It falls to the empty string along with every level outside 2
        /// to 7, so a caller should test for empty text rather than for null before showing it.
        /// </summary>
        public static string TradingPostStageHelp(int level)
        {
            return level switch
            {
                2 => "Le panier : la nacelle d'osier et de planches, où voyageront les marchandises.",
                3 => "Le cordage : les cordes qui relient le panier à la voile, et l'amarrent à la plateforme.",
                4 => "La voile : la grande enveloppe de tissu, posée à plat sur la plateforme.",
                5 => "L'allumage : le brûleur de bronze et son charbon ; l'air chaud gonfle la voile, la montgolfière se dresse, prête à l'envol.",
                6 => "Commerce niveau 2 : plus d'échanges à la fois, une montgolfière plus chargée, des voyages plus courts.",
                7 => "Commerce niveau 3 : encore plus d'échanges, de charge, et des voyages encore plus courts.",
                _ => string.Empty,
            };
        }

        /// <summary>What the harvesting huts' upgrade says.</summary>
        private const string HarvestUpgrade =
            " « Améliorer » (50 pierres, 25 planches) : au niveau 2, chaque récolte rapporte 1,5 au lieu de 1.";

        /// <summary>
        /// Appended to the three house descriptions in Descriptions. The leading space lets it read
        /// as a following sentence once concatenated, as with HarvestUpgrade.
        /// </summary>
        private const string HouseLevels =
            " À l'âge moderne, elle monte au niveau 2 (briques et planches), puis au niveau 3 après « Le verre » " +
            "(briques, pavés, planches et verre) : une place et un peu de confort en plus à chaque niveau. " +
            "Une flèche verte au-dessus d'elle dit quand tout est prêt.";

        /// <summary>The names of the ages, for the bar's label.</summary>
        public static string AgeName(int age)
        {
            // The relational pattern `< Age.Modern` catches every age below modern. Equality picks
            // modern, and every value above modern falls to the advanced name. Example: Age.Modern
            // - 1 gives "l'âge de la Découverte", and any age past Advanced still reads as
            // advanced.
            return age switch
            {
                < Age.Modern => "l'âge de la Découverte",
                Age.Modern => "l'âge moderne",
                _ => "l'âge Avancé",
            };
        }

        /// <summary>The names of the ages, capitalized: the title and the message.</summary>
        public static string AgeTitle(int age)
        {
            // Same three-way split as AgeName, but with capital letters and no article, for titles
            // and messages.
            return age switch
            {
                < Age.Modern => "Âge de la Découverte",
                Age.Modern => "Âge moderne",
                _ => "Âge avancé",
            };
        }

        /// <summary>The name of the current age, for the age bar at the top.</summary>
        public static string AgeShortName(int age)
        {
            // Same split again, in the bar's short form: the first age is a bare noun, and the
            // later two keep a lowercase "âge".
            return age switch
            {
                < Age.Modern => "Découverte",
                Age.Modern => "âge moderne",
                _ => "âge Avancé",
            };
        }

        /// <summary>
        /// Maps research ids to the names shown in the knowledge tree. Several keys also exist in
        /// Names with other wording: "market" is "Le marché" here but "Marché (2)" there, and
        /// "clay", "pottery", "bronze", "charcoal" and "glass" are research names here but
        /// resources there. A lookup therefore has to go through the table that matches what the id
        /// refers to. Ids missing here are shown raw by ResearchName.
        /// </summary>
        private static readonly Dictionary<string, string> ResearchNames = new Dictionary<string, string>
        {
            ["carpentry"] = "Charpente",
            ["hunting"] = "Chasse",
            ["preservation"] = "Stockage & Conservation",
            ["stone_tools"] = "Outils taillés",
            ["clay"] = "Camp d'argile",
            ["tales"] = "Contes de veillée",
            ["wattle"] = "Torchis",
            ["agriculture"] = "Agriculture",
            ["smoking"] = "Fumage",
            ["woodworking"] = "Travail du bois",
            ["pottery"] = "Poterie",
            ["storytellers"] = "Les conteurs",
            ["husbandry"] = "Domestication",
            ["market"] = "Le marché",
            ["market_4"] = "Marché (4)",
            ["market_6"] = "Marché (6)",
            ["smelting"] = "Feu maîtrisé",
            ["wheel"] = "La roue",
            ["mutual_aid"] = "L'entraide",
            ["rites"] = "Les rites",
            ["weaving"] = "Tissage",
            ["prospecting"] = "Prospection",
            ["paving"] = "Pavage",
            ["bronze"] = "Âge moderne",
            ["brickmaking"] = "La briquerie",
            ["woodcutter_level2"] = "Camp de bûcheron niveau 2",
            ["stone_gatherer_level2"] = "Mine de pierre niveau 2",
            ["warehouse_level2"] = "Entrepôt niveau 3",
            ["warehouse_level3"] = "Entrepôt niveau 4",
            ["oxen"] = "Les bœufs",
            ["charcoal"] = "Le charbon de bois",
            ["forge"] = "La forge",
            ["glass"] = "Le verre",
            ["mill"] = "Le moulin",
            ["ropemaking"] = "La corderie",
            ["school"] = "L'école",
            ["baths"] = "Les bains",
            ["inn"] = "L'auberge",
            ["fountain"] = "La fontaine",
            ["trading_post"] = "Le comptoir",
            ["hot_air"] = "L'air chaud",
            ["astronomy"] = "L'astronomie",
            ["advanced_age"] = "Âge avancé",
        };

        /// <summary>The name players see for a researchable, capitalized.</summary>
        public static string ResearchName(string id)
        {
            // An unknown id comes back unchanged, so a new research shows its id until it gets an
            // entry. Unlike Name, there is no null guard, and Dictionary.TryGetValue throws
            // ArgumentNullException on a null key.
            return ResearchNames.TryGetValue(id, out string name) ? name : id;
        }

        /// <inheritdoc cref="ResearchName(string)" />
        public static string ResearchName(ResearchDef research)
        {
            // A null research yields the empty string instead of throwing. Otherwise this looks up
            // the research's Id through the string overload.
            return research != null ? ResearchName(research.Id) : string.Empty;
        }

        /// <summary>
        /// What a research is good for, when it teaches a skill rather than a building: the line shown
        /// in its fiche under the description.
        /// </summary>
        public static string Skill(ResearchSkill skill, SimulationSettings settings)
        {
            // Only the matching arm of the switch expression is evaluated, so settings is read
            // only for the Oxen, Tales and StoneTools lines. Any other skill, ResearchSkill.None
            // included, returns null. Example for Oxen: CarryCapacity 10, OxCartCapacityFactor 2.5
            // and HaulerCapacityFactor 1.5 give "25 à la fois (au lieu de 15)", because the "0"
            // format rounds each product to a whole number. For Tales, a weight of 0.125 becomes
            // 12.5 and Number writes it as "12,5".
            return skill switch
            {
                ResearchSkill.Oxen =>
                    $"Savoir-faire : les employés des entrepôts ont une charrette tirée par des bœufs : {settings.CarryCapacity * settings.OxCartCapacityFactor:0} " +
                    $"à la fois (au lieu de {settings.CarryCapacity * settings.HaulerCapacityFactor:0}).",
                ResearchSkill.MutualAid =>
                    "Savoir-faire : les travailleurs d'un bâtiment en pause, d'une ferme de cultures l'hiver ou de bâtisseurs sans chantier vont aider aux postes libres, " +
                    "par priorité des emplois (case jaune), et reviennent dès qu'il reprend.",
                ResearchSkill.Tales =>
                    $"Savoir-faire : les histoires gardent la bonne humeur de tout le village (+{Number(settings.HappinessTalesWeight * 100f)} % de bonheur).",
                ResearchSkill.StoneTools =>
                    $"Savoir-faire : +{Number(settings.StoneToolsHarvestBonus * 100f)} % de récolte du bois et de la pierre.",
                _ => null,
            };
        }

        /// <summary>What a just-finished research lets the village do.</summary>
        public static string ResearchUnlocks(ResearchDef research, SimulationSettings settings)
        {
            // The advanced-age test must come before the general AdvancesAge test below. Otherwise
            // a research that opens the advanced age would get the modern-age sentence. Any
            // age-advancing research whose TargetAge is below Advanced takes the second branch.
            if (research.AdvancesAge && research.TargetAge >= Age.Advanced)
            {
                // The trip count and the population come from settings, so tuning those thresholds
                // updates this sentence.
                return $"Ouvre l'âge Avancé, avec un observatoire terminé, {settings.AdvancedAgeMinBalloonTrips} voyages de montgolfière " +
                       $"réussis (le commerce doit avoir servi) et {settings.AdvancedAgeMinPopulation} evtador. Viendra ensuite la plateforme " +
                       "d'expédition.";
            }

            if (research.AdvancesAge)
            {
                // Here only the population comes from settings. The material amounts and the list
                // of key buildings are written into the text itself.
                return "Ouvre l'âge moderne (30 briques, 30 pavés, 5 bronzes), avec une mine, un four de fonte et un cercle de pierres " +
                       $"terminés, et {settings.BronzeAgeMinPopulation} evtador. Les chemins deviennent pavés et les bâtisseurs rénovent les maisons, " +
                       "sans rien payer de plus.";
            }

            // A research that teaches a skill is described by its Skill line alone. Any buildings
            // or upgrades it might also carry are not mentioned, and a skill with no case in Skill
            // yields null here.
            if (research.Skill != ResearchSkill.None)
            {
                return Skill(research.Skill, settings);
            }

            // built stays null when the research unlocks nothing. The later returns use that null
            // to decide whether to put the unlock sentence in front of the upgrade sentence.
            string built = research.Unlocks.Length == 0
                ? null
                : $"Débloque : {BuildingList(research)}.";

            // What it steps up instead: a research that levels an existing building up.
            if (research.UpgradedBuildings.Length == 0)
            {
                // When a research neither unlocks nor upgrades anything, the result is null, and
                // the caller shows no unlock line.
                return built;
            }

            // The balloon is a chain of its own: one sentence for the whole steps.
            foreach (BuildingDef step in research.UpgradedBuildings)
            {
                // The first trading post found ends the method with the balloon sentence, so any
                // other building upgraded by the same research is left out of the text.
                if (step.IsTradingPost)
                {
                    string assembled = "Ouvre la montgolfière du comptoir : les bâtisseurs y montent le panier, le cordage, la voile, puis font l'allumage (« Améliorer » dans sa fiche). Prête à l'envol, elle ouvre le marché inter-villages.";
                    // The unlock sentence and the balloon sentence are joined with a single space.
                    return built != null ? $"{built} {assembled}" : assembled;
                }
            }

            // levels[i] is the level that this research opens on the i-th upgraded building, and
            // same records whether every building reaches the same level.
            int count = research.UpgradedBuildings.Length;
            var levels = new int[count];
            var same = true;
            for (var i = 0; i < count; i++)
            {
                BuildingDef def = research.UpgradedBuildings[i];
                // The default is level 2: if the research is not found in the building's
                // UpgradeResearches, it is treated as the first upgrade.
                levels[i] = 2;
                // The index of this research in the building's upgrade chain gives the level it
                // opens: index 0 leads to level 2, index 1 to level 3, and so on. Example: with
                // UpgradeResearches = [A, B], research B sets the level to 1 + 2 = 3. If the
                // research appears twice, the later index wins because the loop does not stop at
                // the first match.
                for (var j = 0; j < def.UpgradeResearches.Length; j++)
                {
                    if (def.UpgradeResearches[j] == research)
                    {
                        levels[i] = j + 2;
                    }
                }

                // At i = 0 the building compares with itself, so same starts true. It becomes
                // false as soon as one building's level differs from the first building's level,
                // and it stays false after that.
                same &= levels[i] == levels[0];
            }

            var parts = new string[count];
            for (var i = 0; i < count; i++)
            {
                BuildingDef def = research.UpgradedBuildings[i];
                int level = levels[i];
                // The gain is chosen by priority: a housing count if the building has housing per
                // level, otherwise a job slot count, otherwise the per-type capacity of a typed
                // storage. A building with none of these just gets "mieux". Every count is read at
                // the target level through HousingAt, JobSlotsAt or TierAt.
                string gain = def.HousingPerLevel > 0 ? $"{def.HousingAt(level)} places" :
                    def.JobSlotsPerLevel > 0 ? $"{def.JobSlotsAt(level)} postes" :
                    def.IsTypedStorage ? $"{def.TierAt(level).CapacityPerType:0} de chaque ressource" : "mieux";
                // When all levels match, the level is stated once in the lead phrase, so each part
                // carries only the name and the gain. When they differ, each part states its own
                // level. Names are lowercased to sit inside the sentence.
                parts[i] = same ? $"{Name(def.Id).ToLowerInvariant()} ({gain})" : $"{Name(def.Id).ToLowerInvariant()} (niveau {level}, {gain})";
            }
            // Example: two houses that both reach level 2, with HousingAt(2) giving 2 and 3,
            // produce "Ouvre le niveau 2, avec des briques : petite maison (2 places), maison
            // double (3 places)." Buildings reaching levels 2 and 3 produce "Ouvre un niveau de
            // plus : … (niveau 2, …), … (niveau 3, …)." Only the level-2 lead mentions bricks.
            string text = (same
                              ? (levels[0] == 2 ? "Ouvre le niveau 2, avec des briques : " : $"Ouvre le niveau {levels[0]} : ")
                              : "Ouvre un niveau de plus : ")
                          + string.Join(", ", parts) + ".";

            // When the research also unlocks buildings, the upgrade sentence follows the unlock
            // sentence after one space.
            return built != null ? $"{built} {text}" : text;
        }

        /// <summary>
        /// Lowercases the display name of each building the research unlocks and joins them with
        /// commas, in the order of Unlocks. Empty Unlocks gives the empty string. ResearchUnlocks
        /// puts this list inside a sentence, and Describe capitalizes its first letter back when
        /// the list opens a sentence.
        /// </summary>
        public static string BuildingList(ResearchDef research)
        {
            var names = new string[research.Unlocks.Length];
            for (var i = 0; i < names.Length; i++)
            {
                names[i] = Name(research.Unlocks[i].Id).ToLowerInvariant();
            }

            return string.Join(", ", names);
        }

        /// <summary>A research's materials, as "20 pierres · 20 savoirs · 30 cristaux" for its fiche; null when it costs nothing.</summary>
        public static string ResearchMaterials(ResearchDef research)
        {
            // Returns null rather than an empty string, so the fiche can hide the materials line
            // for a free research.
            if (research.Cost.Length == 0)
            {
                return null;
            }

            var parts = new string[research.Cost.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                // The "0" format rounds each amount to a whole number. The resource name comes
                // from Name, lowercased, and is not run through Unit.
                parts[i] = $"{research.Cost[i].Amount:0} {Name(research.Cost[i].ResourceId).ToLowerInvariant()}";
            }

            return string.Join(" · ", parts);
        }

        /// <summary>A research's duration, for its badge and its fiche: at least one minute, then minutes, hours, days.</summary>
        public static string Duration(long minutes)
        {
            // Anything under an hour is shown in minutes, clamped to at least 1, so 0 or a
            // negative value reads "1 min". Example: 45 gives "45 min".
            if (minutes < 60)
            {
                return $"{Math.Max(1, minutes)} min";
            }

            // Example: 135 minutes gives hours 2 and rest 15, which shows "2 h 15". 125 minutes
            // shows "2 h 05", because the ":00" format pads the minutes.
            var hours = minutes / 60;
            var rest = minutes % 60;
            // From 24 hours up, the minutes are dropped and only days and hours remain. Example:
            // 1500 minutes is 25 hours, shown as "1 j 1 h". 1440 minutes shows just "1 j".
            if (hours >= 24)
            {
                var days = hours / 24;
                hours %= 24;
                return hours == 0 ? $"{days} j" : $"{days} j {hours} h";
            }

            // An exact number of hours drops the minutes part, so 120 minutes shows "2 h".
            return rest == 0 ? $"{hours} h" : $"{hours} h {rest:00}";
        }

        /// <summary>
        /// What is missing to start this research.
        /// Null when it can be started now.
        /// </summary>
        public static string ResearchBlocked(Village village, ResearchDef research, ResearchResult result)
        {
            // Turns the result of an attempt to start a research into the line shown to the
            // player. village is only read for the Busy, prerequisite, building, knowledge and
            // materials cases.
            switch (result)
            {
                case ResearchResult.Ok:
                    return null;
                case ResearchResult.AlreadyDone:
                    return "Déjà recherchée.";
                case ResearchResult.AfterTutorial:
                    return "Pas pendant les premiers pas : seule « Stockage & Conservation » se recherche, à l'étape de l'entrepôt. Toutes les autres viendront ensuite.";
                case ResearchResult.Busy:
                    // The remaining ticks are passed to Duration, which formats its argument as
                    // minutes.
                    return $"Une recherche à la fois : {ResearchName(village.CurrentResearch)} se termine dans {Duration(village.ResearchTicksLeft)}.";
                case ResearchResult.MissingPrerequisite:
                    {
                        // Lists only the prerequisites the village has not yet researched, in the
                        // order of Required. If none is missing, the list is empty and the
                        // sentence ends right after the colon.
                        var missing = new List<string>();
                        foreach (ResearchDef required in research.Required)
                        {
                            if (!village.IsResearched(required))
                            {
                                missing.Add(ResearchName(required));
                            }
                        }

                        return $"Il faut d'abord rechercher : {string.Join(", ", missing)}.";
                    }
                case ResearchResult.MissingBuilding:
                    {
                        var missing = new List<string>();
                        // For each prerequisite, this looks through the buildings it unlocks. A
                        // building is kept when it is known to the definitions, is flagged by
                        // Village.IsRequiredToProgress and has not been completed. Ids missing
                        // from the definitions are skipped by TryGetBuilding.
                        foreach (ResearchDef requirement in research.Required)
                        {
                            foreach (string buildingId in requirement.UnlockedBuildingIds)
                            {
                                if (village.Definitions.TryGetBuilding(buildingId, out BuildingDef unlocked)
                                    && Village.IsRequiredToProgress(unlocked)
                                    && !village.HasCompleted(unlocked)
                                    && !missing.Contains(Name(buildingId)))
                                {
                                    missing.Add(Name(buildingId));
                                }
                            }
                        }

                        return $"Il faut d'abord construire : {string.Join(", ", missing)}. Une recherche qui ouvre un bâtiment ne mène plus loin qu'une fois ce bâtiment construit.";
                    }
                case ResearchResult.NotEnoughKnowledge:
                    {
                        // The knowledge shortfall is rounded up: a cost of 12.3 with 10 knowledge
                        // leaves 2.3, which shows as 3. Math.Max keeps the count at 1 or more,
                        // even when the difference rounds to 0 or below.
                        var missing = (int)Math.Ceiling(
                            village.ResearchKnowledgeCost(research) - village.Knowledge);
                        // The firefly gathering interval is formatted by Period from
                        // KnowledgeSecondsPerPoint, in seconds or minutes.
                        return $"Il faut encore {Math.Max(1, missing)} points de savoir : les lucioles de l'Arbre en rassemblent un toutes les {Period(village.KnowledgeSecondsPerPoint)} quand tu joues.";
                    }
                case ResearchResult.MissingMaterials:
                    {
                        // The missing resource and its shortfall come from the village. A null
                        // resource falls back to the word "matériaux", and Harvester(null) reaches
                        // that switch's default advice.
                        ResourceDef resource =
                            village.MissingResearchResource(research, out float shortfall);
                        // The shortfall is rounded up and then kept at 1 or more, so 0.2 missing
                        // reads "Il manque 1 …".
                        int missing = (int)Math.Ceiling(shortfall);
                        string name = resource != null
                            ? Name(resource.Id).ToLowerInvariant()
                            : "matériaux";
                        return
                            $"Il manque {Math.Max(1, missing)} {name} libres dans les stockages ({Harvester(resource?.Id)}).";
                    }
                default:
                    // Covers any result value without a case of its own.
                    return "Recherche inconnue.";
            }
        }

        /// <summary>
        /// The research that opens this still-blocked building, for the building's own fiche.
        /// Null when there is none or the building is already unlocked.
        /// </summary>
        public static string ToResearch(Village village, BuildingDef def)
        {
            // Returns the research line only when the building has an unlock research and the
            // village has not yet unlocked it through research. In every other case it returns
            // null.
            ResearchDef research = def.UnlockResearch;
            return research != null && !village.IsUnlockedByResearch(def)
                ? $"À rechercher : {ResearchName(research)}"
                : null;
        }

        /// <summary>Why a building cannot be placed, when it is still blocked.</summary>
        public static string NotUnlocked(Village village, BuildingDef def)
        {
            // A null def, or a building for which ToResearch gives null, gets the first-steps
            // sentence. Since ToResearch also returns null for a building already unlocked, that
            // building gets the same text.
            string why = def != null ? ToResearch(village, def) : null;
            return why == null
                ? "Pas encore débloqué : il vient après les premiers pas."
                : $"Pas encore débloqué. {why} (touche l'Arbre de vie ou l'étoile du savoir en haut).";
        }

        /// <summary>A duration in seconds, for the research fiche.</summary>
        public static string Period(float seconds)
        {
            // The seconds are rounded to a whole number first. Math.Round rounds a midpoint to the
            // even neighbour, so 2.5 becomes 2. Under 60 seconds the value is shown as seconds, so
            // 59.6 rounds to 60 and reads "1 min". Example: 90 gives "1 min 30", and 65 gives "1
            // min 05".
            var rounded = (int)Math.Round(seconds);
            if (rounded < 60)
            {
                return $"{rounded} s";
            }

            return rounded % 60 == 0 ? $"{rounded / 60} min" : $"{rounded / 60} min {rounded % 60:00}";
        }

        /// <summary>A number as written in French: one decimal at most, with a comma.</summary>
        private static string Number(float value)
        {
            // Formatting with the invariant culture always yields a dot as the decimal point,
            // which is then swapped for the French comma. Example: 12.5 gives "12,5", and 15 gives
            // "15", because "#" drops a zero decimal.
            return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>What an artist is, in French.</summary>
        public static string ArtName(ArtKind art)
        {
            // Returns null for any art kind without a French name.
            return art switch
            {
                ArtKind.Painting => "peintre",
                ArtKind.Flute => "barde",
                _ => null,
            };
        }

        /// <summary>
        /// Display names for resources and buildings together, keyed by definition id. Name looks
        /// ids up here and shows an unknown id raw. The values are capitalized, and callers
        /// lowercase them when they sit inside a sentence.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["wood"] = "Bois",
            ["stone"] = "Pierre",
            ["berries"] = "Baies",
            ["mushrooms"] = "Champignons",
            ["roots"] = "Racines",
            ["meat"] = "Viande",
            ["planks"] = "Planches",
            ["vegetables"] = "Légumes",
            ["milk"] = "Lait",
            ["wool"] = "Laine",
            ["cut_stone"] = "Pavés",
            ["village_center"] = "Centre du village",
            ["hut_single"] = "Petite maison",
            ["hut_double"] = "Maison double",
            ["longhouse"] = "Grande hutte",
            ["gatherer_hut"] = "Cabane de cueillette",
            ["hunting_lodge"] = "Pavillon de chasse",
            ["woodcutter"] = "Bûcheron",
            ["stone_gatherer"] = "Mine de pierre",
            ["warehouse"] = "Entrepôt",
            ["starter_crate"] = "Caisse de départ",
            ["gift_crate"] = "Caisse cadeau",
            ["builder_hut"] = "Cabane des bâtisseurs",
            ["carpenter"] = "Ébéniste",
            ["farm"] = "Ferme",
            ["field"] = "Champ",
            ["well"] = "Puits",
            ["pen"] = "Enclos",
            ["campfire"] = "Feu de camp",
            ["path"] = "Chemin",
            ["stone_path"] = "Chemin de pierre",
            ["stonecutter"] = "Tailleur de pierre",
            ["clay"] = "Argile",
            ["pottery"] = "Poteries",
            ["smoked_meat"] = "Viande fumée",
            ["ore"] = "Minerai",
            ["bronze"] = "Bronze",
            ["cloth"] = "Tissu",
            ["brick"] = "Briques",
            ["brickworks"] = "Briquerie",
            ["clay_pit"] = "Camp d'argile",
            ["potter"] = "Four du potier",
            ["market"] = "Marché (2)",
            ["market_4"] = "Marché (4)",
            ["market_6"] = "Marché (6)",
            ["storyteller_circle"] = "Cercle des conteurs",
            ["wattle_house"] = "Maison de torchis",
            ["smokehouse"] = "Fumoir",
            ["stone_circle"] = "Cercle de pierres",
            ["smelter"] = "Four de fonte",
            ["mine"] = "Mine de cuivre et d'étain",
            ["weaver"] = "Atelier de tissage",
            ["charcoal"] = "Charbon de bois",
            ["charcoal_kiln"] = "Charbonnière",
            ["bronze_tools"] = "Outils de bronze",
            ["forge"] = "Forge",
            ["sand"] = "Sable",
            ["glass"] = "Verre",
            ["sand_bank"] = "Banc de sable",
            ["sand_pit"] = "Sablière",
            ["glassworks"] = "Verrerie",
            ["wheat"] = "Blé",
            ["flour"] = "Farine",
            ["bread"] = "Pain",
            ["mill"] = "Moulin",
            ["bakery"] = "Boulangerie",
            ["flax"] = "Lin",
            ["rope"] = "Cordes",
            ["ropery"] = "Corderie",
            ["school"] = "École",
            ["baths"] = "Bains",
            ["inn"] = "Auberge",
            ["fountain"] = "Fontaine",
            ["observatory"] = "Observatoire",
            ["trading_post"] = "Comptoir d'échange",
            ["launch_pad"] = "Aire d'envol",
            ["clay_bank"] = "Berge argileuse",
        };

        /// <summary>
        /// Long fiche texts keyed by building id. The numbers written in them (costs, ratios,
        /// ranges, counts of reserved sites) are plain text and do not follow settings or
        /// definitions. The house entries end with HouseLevels, and the gatherer and hunting lodge
        /// entries end with HarvestUpgrade.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            ["hut_single"] =
                "Une petite maison pour un mimo seul : vite montée, peu chère." + HouseLevels,
            ["hut_double"] =
                "Une maison pour deux evtador, en couple ou non. Un couple qui y vit peut accueillir un enfant de l'Arbre : les enfants ne prennent pas de place." + HouseLevels,
            ["longhouse"] =
                "Une grande hutte commune : jusqu'à 6 evtador, seuls ou en foyer." + HouseLevels,
            ["gatherer_hut"] =
                "Ses cueilleurs ramassent les baies, les champignons et les racines de sa zone." + HarvestUpgrade,
            ["hunting_lodge"] =
                "Ses chasseurs suivent le gibier autour du pavillon : de la viande, bien nourrissante." + HarvestUpgrade,
            ["woodcutter"] = "Ses bûcherons abattent les arbres et ramassent les branchages de sa zone.",
            ["stone_gatherer"] =
                "Se pose seulement sur un des 5 emplacements réservés de la carte (les piquets gris). Ses mineurs taillent les gros rochers qui l'entourent : ils ne s'épuisent jamais. La roche des montagnes, elle, ne se taille pas.",
            ["gift_crate"] =
                "Le gain d'un cadeau caché, que les entrepôts n'avaient pas la place de ranger. Les employés des entrepôts (ou les bâtisseurs sans chantier) la portent à un entrepôt qui range sa ressource et a de la place ; vide, elle disparaît.",
            ["warehouse"] =
                "Range 6 ressources différentes, 50 de chacune : touche-le, puis choisis ses types avec les « + » (nourriture, matériaux ou objets). Tant qu'un emplacement est libre, rien n'y entre. Son employé vide les cabanes vers les entrepôts, à 20 cases autour. Le premier entrepôt est offert. « Améliorer » (50 pierres, 25 planches) : 125 de chacune ; puis 200 et 275 avec des briques, après les recherches de l'entrepôt.",
            ["builder_hut"] =
                "Ses bâtisseurs apportent les matériaux aux chantiers à leur portée, puis les construisent. On ne bâtit qu'autour d'une cabane terminée : en poser une plus loin agrandit le village.",
            ["carpenter"] = "L'ébéniste taille des planches dans le bois, à la main.",
            ["farm"] = "Choisis son type, cultures ou élevage, puis pose depuis sa fiche jusqu'à 12 cases de champ ou d'enclos autour d'elle : ses fermiers y sèment, arrosent et récoltent, ou soignent les bêtes. Il faut un puits à portée pour les cultures.",
            ["field"] =
                "Une case de champ, posée depuis la fiche de sa ferme : des légumes (tomates, courgettes…), du blé après la recherche « Le moulin » ou du lin après « La corderie », au choix de la ferme. Sans puits à portée, rien ne pousse.",
            ["school"] =
                "Le maître y fait la classe aux enfants du village : le village y gagne du savoir, et un enfant qui a assez d'école devient un adulte instruit, qui travaille plus vite.",
            ["baths"] =
                "Chauffés au charbon de bois (2 par jour), avec un employé : les evtador qui habitent près d'eux dorment mieux et sont plus heureux.",
            ["inn"] =
                "Un lieu de rencontre tenu par ses aubergistes : les evtador qui habitent près d'elle sont plus heureux, et de nouveaux evtador arrivent plus souvent au village.",
            ["trading_post"] =
                "Une plateforme pavée, en matériaux nobles, où se monte la montgolfière du village : le panier, le cordage, la voile, puis l'allumage (après « L'air chaud »). Prête à l'envol, avec son marchand, elle ouvre le marché inter-villages : tu troques avec les villages du serveur et d'autres joueurs. Agrandis ensuite le commerce pour plus d'échanges, des montgolfières plus chargées et des voyages plus courts.",
            ["launch_pad"] =
                "L'aire d'envol et sa montgolfière (tissu, cordes, planches, bronze) : chargée de ce que tu donnes, elle décolle et disparaît dans le ciel, puis revient se poser avec ce que tu as reçu. Une montgolfière fait un échange à la fois.",
            ["observatory"] =
                "Une tour de pavés coiffée d'une coupole de verre, et sa lunette de bronze tournée vers les étoiles et les deux lunes. Un monument, beau à voir comme le cercle de pierres, et le bâtiment clé de l'âge Avancé.",
            ["fountain"] =
                "Une fontaine de pierre et sa statue : les evtador qui habitent à 10 cases au plus la trouvent belle, comme un cercle de pierres.",
            ["ropery"] =
                "Le cordier tord le lin des champs à la main : 2 lins donnent 1 corde. Les cordes serviront à la montgolfière.",
            ["mill"] =
                "Le meunier moud le blé des champs au vent : 1 blé donne 1 farine, sans combustible. La farine va à la boulangerie.",
            ["bakery"] =
                "Le boulanger cuit la farine au feu du charbon de bois : 2 farines et 1 charbon donnent 2 pains. Un pain nourrit un mimo deux jours (il en mange une part à chaque repas) et c'est une famille d'aliment à lui : les evtador aiment varier.",
            ["well"] = "L'eau du village : sans puits, les evtador meurent au bout de quelques jours. Il arrose aussi les fermes à portée.",
            ["pen"] = "Une case d'enclos et sa bête, posée depuis la fiche de sa ferme : du lait, de la viande ou de la laine, au choix de la ferme.",
            ["stonecutter"] = "Son tailleur de pierre taille des pavés dans la pierre, à la main : il en faut pour les chemins de pierre.",
            ["stone_path"] =
                "Un chemin pavé, où l'on marche 1,5 fois plus vite que dans l'herbe (un chemin de terre : 1,2 fois). Trace-le comme un chemin ; chaque case demande 1 pavé du tailleur de pierre, et les bâtisseurs le posent.",
            ["clay_pit"] =
                "Ses travailleurs récoltent l'argile sur les berges argileuses, ces taches ocre au bord de l'eau, autour du camp. Une berge vidée se remplit lentement (rien l'hiver). L'argile se range à l'entrepôt.",
            ["potter"] =
                "Le potier façonne des poteries avec l'argile et les cuit au charbon de bois : 2 argiles et 1 charbon donnent 2 poteries. Il en faut pour le marché et le four de fonte.",
            ["brickworks"] =
                "Le briquetier moule l'argile et cuit les briques dans son four, au charbon de bois : 2 argiles et 1 charbon donnent 1 brique. Le briquetier va chercher lui-même l'argile et le charbon. Les briques font passer les bâtiments au niveau 2.",
            ["market"] =
                "Deux étals : choisis dans sa fiche ce qu'ils vendent (aliments, bois ou charbon de chauffage, poteries, tissu). Chacun de ses deux marchands garnit le sien, 15 au plus, avec ce qu'il prend dans les entrepôts alentour. Les evtador y mangent et y prennent bois, poteries et tissu.",
            ["market_4"] =
                "Un marché de quatre étals, quatre marchands : choisis dans sa fiche les quatre ressources qu'il vend.",
            ["market_6"] =
                "Un grand marché de six étals, six marchands : choisis dans sa fiche les six ressources qu'il vend.",
            ["storyteller_circle"] =
                "Le conteur y raconte les histoires du village pendant sa journée de travail : ses histoires gardent la bonne humeur de tout le village (un conteur pour 20 evtador).",
            ["wattle_house"] = "Une maison de branches tressées et de terre : 4 places, et l'hiver, un foyer bien chaud qui rend ses habitants plus heureux.",
            ["smokehouse"] =
                "Le fumoir fume la viande : 2 viandes donnent 2 viandes fumées, qui nourrissent bien plus et se gardent à l'entrepôt.",
            ["stone_circle"] =
                "Un monument de pierres levées. Les evtador qui habitent à 12 cases au plus en sont plus heureux. Ceux qui vivent plus près de lui que de l'Arbre y dansent les jours de fête, en y semant des pétales, et s'y recueillent quand un mimo rejoint l'Arbre. Il faut un cercle de pierres pour passer à l'âge moderne.",
            ["smelter"] =
                "Le fondeur mêle le cuivre et l'étain du minerai, au feu du charbon de bois : 3 minerais et 1 charbon donnent 1 bronze. Le bronze sert au passage à l'âge moderne, et il faut un four de fonte pour y passer.",
            ["mine"] =
                "Se pose seulement sur un des 2 emplacements réservés au minerai (les piquets cuivrés, à côté des filons). Chaque mineur en extrait du minerai de cuivre et d'étain, sans jamais l'épuiser. Il faut une mine pour passer à l'âge moderne.",
            ["weaver"] =
                "Le tisserand tisse la laine : 2 laines donnent 1 tissu. Le tissu servira aux vêtements d'hiver et au commerce.",
            ["sand_pit"] =
                "Ses travailleurs récoltent le sable sur les bancs de sable, ces taches claires au bord de l'eau, autour d'elle. Un banc ne s'épuise jamais. Le sable se range à l'entrepôt.",
            ["glassworks"] =
                "Le verrier fond le sable au feu du charbon de bois : 2 sables et 1 charbon donnent 1 verre. Il va chercher lui-même le sable et le charbon. Le verre se range à l'entrepôt ; il servira aux fenêtres des maisons et à l'observatoire.",
            ["forge"] =
                "Le forgeron bat le bronze au feu du charbon de bois : 1 bronze et 1 charbon donnent 2 outils de bronze. Chaque nuit, un travailleur qui récolte, fabrique ou cultive et dont les outils sont usés en prend un à l'entrepôt ou au marché le plus proche de son travail ; ils lui servent une saison, et son bâtiment travaille plus vite (jusqu'à 15 % quand tous ses travailleurs en ont).",
            ["charcoal_kiln"] =
                "Le charbonnier cuit lentement le bois sous la terre : 2 bois donnent 2 charbons de bois. Les fours (potier, briquerie, four de fonte) cuisent au charbon. Vendu au marché, il chauffe aussi les maisons l'hiver, avant le bois : 1 charbon comme 3 bois. Celui des entrepôts reste aux fours.",
            ["campfire"] =
                "Le soir, des evtador viennent s'asseoir autour (3, puis 5 et 8 en l'améliorant) : ils en sont plus heureux. Il brûle un peu de bois chaque soir, qu'un mimo sans emploi qui s'ennuie ou un employé d'entrepôt lui apporte. Éteint, il réjouit bien moins.",
        };

        /// <summary>
        /// Names of nature by size, indexed by variant: 0 small, 1 standard, 2 large.
        /// </summary>
        private static readonly string[] TreeSizes = { "Petit arbre", "Arbre", "Grand arbre" };
        /// <summary>
        /// Same size indexing as TreeSizes. NodeTitle clamps the variant to 0–2 before indexing any
        /// of these arrays.
        /// </summary>
        private static readonly string[] StoneSizes = { "Petite pierre", "Pierre", "Grosse pierre" };
        private static readonly string[] RockSizes = { "Petit rocher", "Rocher", "Grand rocher" };
        /// <summary>
        /// Variants 0 and 1 share one name, so a small and a standard boulder read alike.
        /// </summary>
        private static readonly string[] BoulderSizes = { "Gros rocher", "Gros rocher", "Très gros rocher" };
        /// <summary>
        /// Indexed by variant like the size arrays. NodeTitle picks from this array or from
        /// YoungGameNames, the young names at the same index, depending on IsYoung.
        /// </summary>
        private static readonly string[] GameNames = { "Lama", "Cheval", "Zèbre" };
        private static readonly string[] YoungGameNames = { "Petit lama", "Poulain", "Petit zèbre" };

        /// <summary>The name of a resource in-game.</summary>
        public static string Name(string id)
        {
            // A null id gives the empty string, which is why Cost, ClearSummary and Unit can pass
            // ids straight through.
            if (id == null)
            {
                return string.Empty;
            }

            // An unknown id is returned unchanged, so a new resource or building shows its id
            // until it gets an entry.
            return Names.TryGetValue(id, out string name) ? name : id;
        }

        public static string Description(string id)
        {
            // Unlike Name, a missing id gives null rather than the id, so the fiche can leave out
            // the description. A null id throws here, because there is no guard.
            return Descriptions.TryGetValue(id, out string text) ? text : null;
        }

        /// <summary>Why a storage upgrade was refused, in French.</summary>
        public static string StorageUpgrade(StorageUpgradeResult result)
        {
            // Any value without an arm, including one that is not a refusal, falls to the "does
            // not expand" text.
            return result switch
            {
                StorageUpgradeResult.UnderConstruction => "Il faut d'abord finir de le construire.",
                StorageUpgradeResult.AlreadyUpgrading => "Les bâtisseurs l'agrandissent déjà.",
                StorageUpgradeResult.MaxLevel => "Il est déjà au niveau maximal.",
                StorageUpgradeResult.NeedsResearch => "Il faut d'abord la recherche de ce niveau.",
                StorageUpgradeResult.NotEnoughResources => "Pas assez de matériaux dans les stockages.",
                StorageUpgradeResult.NoRoom => "Pas assez de cases libres autour pour l'agrandir.",
                StorageUpgradeResult.OutOfBuilderRange => "Trop loin des bâtisseurs : il faut une cabane des bâtisseurs terminée plus près.",
                _ => "Ce bâtiment ne s'agrandit pas.",
            };
        }

        /// <summary>Why a storage type could not be changed here, in French.</summary>
        public static string StorageType(StorageTypeResult result)
        {
            // Any other value falls to the generic "Impossible ici." text.
            return result switch
            {
                StorageTypeResult.NotEmpty => "Il faut d'abord qu'on le vide.",
                StorageTypeResult.AlreadyStored => "Un autre emplacement le range déjà.",
                StorageTypeResult.NotStorable => "Cet entrepôt ne range pas cette ressource.",
                _ => "Impossible ici.",
            };
        }

        /// <summary>
        /// The rules of life, shown from the tutorial's last message and from the settings:
        /// what keeps the village and the evtador alive and happy.
        /// </summary>
        public static string LifeRules(Village village)
        {
            // Builds the full rules-of-life text from current settings and the village's season
            // state. Each number the player reads comes from s, so the text follows changes in
            // tuning.
            SimulationSettings s = village.Settings;
            string goal = "Un village heureux qui grandit : des evtador nourris, logés, occupés. L'arbre du savoir (l'arbre et sa bulle dorée, en haut) " +
                          $"ouvre de nouveaux bâtiments, jusqu'à l'âge moderne : la recherche « Âge moderne », ses bâtiments clés et {s.BronzeAgeMinPopulation} evtador.";
            // In winter the line counts the days left in the season. Otherwise it counts the days
            // until winter and gives the season length.
            string winter = village.IsWinter
                ? $"L'hiver est là, encore {village.DaysLeftInSeason} jours."
                : $"L'hiver arrive dans {village.DaysUntilWinter} jours, et dure {s.SeasonLengthDays} jours.";

            // Each section starts with a Heading line and ends with a blank line. The <color> and
            // <b> tags render as styling only in a Unity text component with rich text enabled.
            return
                "Les premiers pas sont faits : désormais, c'est toi qui mènes le village, et la vie des evtador suit son cours.\n\n" +
                Heading("Ton objectif") +
                $"{goal}\n\n" +
                Heading("L'hiver") +
                $"{winter} La nature ne donne presque plus rien : les champs ne poussent pas, baies et champignons repoussent à peine, les bêtes se font rares. Touche l'anneau des saisons, autour de la mini-carte, pour tout voir saison par saison.\n\n" +
                Heading("La nourriture") +
                "Remplis tes entrepôts avant l'hiver : cueillette, chasse, champs, viande fumée, enclos (le lait et la viande viennent toute l'année). Le flocon de la barre du haut dit quelle part de l'hiver elles tiendront. " +
                $"Un adulte affamé {s.HungryDaysBeforeDeparture} nuits d'affilée part chercher à manger ailleurs, avec son foyer.\n\n" +
                Heading("Le bois") +
                $"Chaque nuit d'hiver, chaque maison brûle {s.HeatingWoodPerMimo:0.#} bois par habitant (pris au marché ou à l'entrepôt). " +
                $"Mets de côté environ {s.HeatingWoodPerMimo * s.SeasonLengthDays:0} bois par mimo pour tout l'hiver, en plus de celui des chantiers : " +
                $"sans bois, la maison n'est pas chauffée et ses habitants ont froid. Il en faut moins pour un mimo habillé (en " +
                $"automne et en hiver, il prend du tissu au marché : {s.HeatingClothSaving * 100f:0} % de bois en moins) et dans " +
                $"une maison de torchis, mieux isolée ({s.HeatingWattleSaving * 100f:0} % de moins). Le charbon de bois vendu au " +
                $"marché chauffe aussi : les maisons le brûlent avant le bois, et 1 charbon chauffe comme {s.CharcoalHeatingWood:0.#} bois " +
                "(celui des entrepôts reste aux fours). Le flocon de la barre du haut compte aussi les nuits que tiendront ton bois et le charbon de tes marchés.\n\n" +
                Heading("Et aussi") +
                $"• Un mimo sans travail s'ennuie : au bout de {s.BoredDaysBeforeDeparture} jours d'ennui d'affilée, il quitte le village.\n" +
                "• Une portion de nourriture est promise à un seul mimo. Sans repas libre, un mimo affamé " +
                $"(sous {UnityEngine.Mathf.RoundToInt(s.HungerIconBelowSatiety * 100f)} %) attend devant sa maison au lieu de travailler ; " +
                "cueilleurs, chasseurs et fermiers, eux, continuent.\n" +
                $"• Au marché, chaque mimo prend une poterie tous les {s.PotteryWearDays} jours : de la belle vaisselle le rend plus heureux.\n" +
                $"• Un mimo malheureux {s.UnhappyDaysBeforeDeparture} jours d'affilée part en voyage.\n" +
                $"• L'eau est nécessaire à la vie : sans puits au village, un mimo meurt au-delà de {s.ThirstDaysBeforeDeath} jours.\n" +
                "• Au bout de sa vie, chacun rejoint l'Arbre de vie.";
        }

        /// <summary>A title line inside the rules of life, in gold.</summary>
        private static string Heading(string text)
        {
            // The text is wrapped in gold bold tags and followed by a newline, so the section text
            // begins on its own line.
            return $"<color=#ffd973><b>{text}</b></color>\n";
        }

        /// <summary>What a mimo is doing, in a few French words.</summary>
        public static string Doing(MimoDoing doing, Building place, ResourceDef resource)
        {
            // The place and resource names are lowercased once, or left null when absent. Each
            // case then uses only what it needs and switches to a plainer phrase when its name is
            // null.
            string placeName = place != null ? Name(place.Def.Id).ToLowerInvariant() : null;
            string resourceName = resource != null ? Name(resource.Id).ToLowerInvariant() : null;

            switch (doing)
            {
                case MimoDoing.Sleeping:
                    return "dort chez lui.";
                case MimoDoing.SleepingHungry:
                    return "dort chez lui, le ventre vide : il mangera dès qu'un repas se libère.";
                case MimoDoing.SleepingOutside:
                    return "dort dehors, faute de maison.";
                case MimoDoing.GoingToBed:
                    return "rentre se coucher.";
                case MimoDoing.GoingToEat:
                    return placeName == null ? "va manger." : $"va manger ({placeName}).";
                case MimoDoing.Eating:
                    return "mange.";
                case MimoDoing.WaitingForFood:
                    // The hunger marker is colored with rich-text tags, as are the section
                    // headings in LifeRules.
                    return "<color=#c0392b><b>a faim</b></color> : plus aucun repas libre au village, il attend à manger devant sa maison au lieu de travailler.";
                case MimoDoing.WorkingHungry:
                    return "<color=#c0392b><b>a faim</b></color>, mais continue de travailler : il fait vivre le village en nourriture.";
                case MimoDoing.GoingToWork:
                    return placeName == null ? "part au travail." : $"part au travail ({placeName}).";
                case MimoDoing.WaitingAtWork:
                    return placeName == null ? "à son poste." : $"à son poste ({placeName}).";
                case MimoDoing.GoingToHarvest:
                    return resourceName == null ? "va récolter." : $"va récolter ({resourceName}).";
                case MimoDoing.Harvesting:
                    return resourceName == null ? "travaille." : $"récolte ({resourceName}).";
                case MimoDoing.Carrying:
                    // The resource name decides the form here, and the place name is inserted in
                    // either case.
                    return resourceName == null ? "rapporte sa récolte." : $"porte {resourceName} ({placeName}).";
                case MimoDoing.Depositing:
                    return placeName == null ? "range sa charge." : $"range sa charge ({placeName}).";
                case MimoDoing.GoingToPickUp:
                    return placeName == null ? "va chercher des matériaux." : $"va chercher des matériaux ({placeName}).";
                case MimoDoing.PickingUp:
                    return "prend une charge.";
                case MimoDoing.GoingToSite:
                    // Only the place decides the form. Without a resource, the sentence says "des
                    // matériaux".
                    return placeName == null ? "va au chantier." : $"porte {resourceName ?? "des matériaux"} au chantier ({placeName}).";
                case MimoDoing.Constructing:
                    return placeName == null ? "construit." : $"construit ({placeName}).";
                case MimoDoing.PlayingFlute:
                    return "joue de la flûte pour le village.";
                case MimoDoing.Painting:
                    return "peint, dehors dans le village.";
                case MimoDoing.AtCampfire:
                    return "passe la veillée au feu de camp.";
                case MimoDoing.Celebrating:
                    return "fait la fête à l'Arbre de vie.";
                case MimoDoing.Mourning:
                    return "se recueille au pied de l'Arbre de vie.";
                case MimoDoing.Bored:
                    return "s'ennuie : il n'a pas de travail.";
                default:
                    // Any state without a case of its own reads as strolling in the village.
                    return "flâne dans le village.";
            }
        }

        /// <summary>The name of a season, in French.</summary>
        public static string SeasonName(Season season)
        {
            // Winter is the default arm, so it also covers any value that is not one of the first
            // three seasons.
            return season switch
            {
                Season.Spring => "Printemps",
                Season.Summer => "Été",
                Season.Autumn => "Automne",
                _ => "Hiver",
            };
        }

        /// <summary>Why a zone could not be painted, in French.</summary>
        public static string ZonePaint(ZonePaintResult result)
        {
            // Returns null for any result without a message, so the caller can show nothing.
            return result switch
            {
                ZonePaintResult.NoZone => "Ce bâtiment n'a pas de zone.",
                ZonePaintResult.OutOfMap => "Hors de la carte.",
                ZonePaintResult.NotLand => "Seule la terre se peint : ni l'eau, ni le bord du monde.",
                ZonePaintResult.TooFar => "Trop loin de la cabane : ses travailleurs ne vont pas si loin.",
                ZonePaintResult.ZoneFull => "La zone a atteint sa taille maximale : efface d'abord ailleurs.",
                ZonePaintResult.AlreadyInZone => "Ces cases sont déjà dans la zone.",
                ZonePaintResult.NotInZone => "Ces cases ne sont pas dans la zone.",
                ZonePaintResult.LastTile => "Une zone garde au moins une case.",
                _ => null,
            };
        }

        /// <summary>A personality trait, in French.</summary>
        public static string Trait(MimoTraits trait)
        {
            // Matches single trait values only. Any other value returns null.
            return trait switch
            {
                MimoTraits.Sociable => "sociable",
                MimoTraits.Shy => "timide",
                MimoTraits.Hardworking => "travailleur",
                MimoTraits.Dreamer => "rêveur",
                MimoTraits.Affectionate => "affectueux",
                _ => null,
            };
        }

        /// <summary>A mood factor, in French, for the Evtador tab.</summary>
        public static string MoodBoost(MoodFactorKind kind)
        {
            // Boredom and Cold have no entry here, and Beauty has none in MoodDrag. Any kind
            // without an entry shows its enum name through ToString.
            return kind switch
            {
                MoodFactorKind.Home => "Sa maison",
                MoodFactorKind.Food => "Le ventre plein",
                MoodFactorKind.Rest => "Bien reposé",
                MoodFactorKind.Variety => "Des repas variés",
                MoodFactorKind.Social => "Ses amis et son foyer",
                MoodFactorKind.Art => "La musique et la peinture",
                MoodFactorKind.Beauty => "Un beau monument près de chez soi",
                MoodFactorKind.Campfire => "La veillée au coin du feu",
                MoodFactorKind.Tales => "Les contes du village",
                MoodFactorKind.Pottery => "De la belle vaisselle",
                MoodFactorKind.Baths => "Des bains chauds près de chez soi",
                MoodFactorKind.Inn => "Une auberge près de chez soi",
                _ => kind.ToString(),
            };
        }

        /// <inheritdoc cref="MoodBoost" />
        public static string MoodDrag(MoodFactorKind kind)
        {
            // The negative wording of each mood factor. Kinds without an entry fall back to the
            // enum name, as in MoodBoost.
            return kind switch
            {
                MoodFactorKind.Home => "Pas de maison",
                MoodFactorKind.Food => "La faim",
                MoodFactorKind.Rest => "La fatigue",
                MoodFactorKind.Variety => "Toujours le même repas",
                MoodFactorKind.Social => "Peu d'amis, pas de foyer",
                MoodFactorKind.Art => "Pas d'art ces temps-ci",
                MoodFactorKind.Campfire => "Pas de veillée au feu",
                MoodFactorKind.Tales => "Pas assez de conteurs",
                MoodFactorKind.Pottery => "Pas de poterie (au marché)",
                MoodFactorKind.Baths => "Pas de bains chauds près de chez soi",
                MoodFactorKind.Inn => "Pas d'auberge près de chez soi",
                MoodFactorKind.Boredom => "L'ennui, sans emploi",
                MoodFactorKind.Cold => "Le froid de l'hiver",
                _ => kind.ToString(),
            };
        }

        /// <summary>What a building costs, as shown on its button and on the site.</summary>
        public static string Cost(BuildingDef def, Village village = null)
        {
            // One part per cost entry, in the order of def.Cost.
            var parts = new List<string>(def.Cost.Length);
            for (var i = 0; i < def.Cost.Length; i++)
            {
                // The village's own amount, when there is a village: a zero cost is left out.
                float amount = village != null ? village.CostAmount(def, i) : def.Cost[i].Amount;
                if (amount > 0f)
                {
                    // Names keep their capital here and are not run through Unit. Example: wood 15
                    // and stone 10 give "Bois 15 · Pierre 10". The "0" format rounds each amount.
                    parts.Add($"{Name(def.Cost[i].ResourceId)} {amount:0}");
                }
            }

            // When every amount is zero or below, or the cost list is empty, the button reads
            // "Gratuit".
            return parts.Count == 0 ? "Gratuit" : string.Join(" · ", parts);
        }

        /// <summary>
        /// What one clearing removed, as in the message: "Caisse de départ, 2 cases de sentier, 3 arbres".
        /// Buildings with their name, then paths, then nature one kind at a time.
        /// </summary>
        public static string ClearSummary(ClearSummary summary)
        {
            // Parts go in a fixed order: the buildings by name, then the path tile count, then one
            // part per nature kind. The nature parts follow the enumeration order of
            // summary.Nature.
            var parts = new List<string>();
            for (var i = 0; i < summary.Buildings.Count; i++)
            {
                parts.Add(Name(summary.Buildings[i].Def.Id));
            }

            if (summary.Paths > 0)
            {
                // Example: 1 path tile reads "1 case de sentier", and 2 or more take the plural.
                parts.Add(Plural(summary.Paths, "case de sentier", "cases de sentier"));
            }

            foreach (KeyValuePair<string, int> entry in summary.Nature)
            {
                parts.Add(NatureCount(entry.Key, entry.Value));
            }

            // Returns null when nothing was removed, so the caller can skip the message.
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }

        /// <summary>
        /// What a resource node shows: its name by size, then what it holds.
        /// </summary>
        public static string NodeLabel(ResourceNode node, Village village)
        {
            // The checks run in order and the first one that matches returns. Young mobile nodes
            // come first, then the three fixed node ids (boulder, ore vein, bedrock), and only
            // then the amount-based labels.
            string title = NodeTitle(node);
            if (node.Def.IsMobile && node.IsYoung)
            {
                return $"{title} · trop petit pour la chasse";
            }

            if (node.Def.Id == "boulder")
            {
                return $"{title} · inépuisable, pour la mine de pierre";
            }

            if (node.Def.Id == "ore_vein")
            {
                return $"{title} · pour la mine de cuivre et d'étain";
            }

            if (node.Def.Id == "bedrock")
            {
                return title;
            }

            // 0.001 is taken off before rounding up, so float noise just above a whole number does
            // not add one. Example: 3.0004 shows 3, 2.4 shows 3, and 0 shows 0.
            var amount = UnityEngine.Mathf.CeilToInt(node.Amount - 0.001f);
            // A node without a resource passes the empty id. Unit then falls to Name(""), which
            // finds no entry and returns the empty string, so no unit word is shown.
            string unit = Unit(node.Def.Resource?.Id ?? "", amount);

            if (node.IsKilled && village != null)
            {
                // A hunted animal: how long it stays before it is gone.
                int nights = village.CarcassNightsLeft(node);
                // Any count of 1 or less, including 0 or a negative, reads "disparaît cette nuit".
                string when = nights <= 1 ? "disparaît cette nuit" : $"disparaît dans {nights} jours";
                return $"{title} · {amount} {unit} · {when} sans chasseur";
            }

            // Only nodes that regrow in place show their capacity.
            bool regrows = node.RegrowthPerDay > 0f && !node.IsKilled && !node.Def.IsMobile;
            return regrows
                ? $"{title} · {amount} / {node.Capacity:0} {unit}"
                : $"{title} · {amount} {unit}";
        }

        private static string NodeTitle(ResourceNode node)
        {
            // The clamp keeps the index inside the three-entry size arrays, even for a variant out
            // of range.
            int variant = UnityEngine.Mathf.Clamp(node.Variant, 0, 2);
            switch (node.Def.Id)
            {
                case "tree":
                    return TreeSizes[variant];
                case "stone":
                    return StoneSizes[variant];
                case "rock":
                    return RockSizes[variant];
                case "game":
                    // The young check comes first, so a young animal never takes the "(chassé)"
                    // suffix.
                    if (node.IsYoung)
                    {
                        return YoungGameNames[variant];
                    }

                    return node.IsKilled ? $"{GameNames[variant]} (chassé)" : GameNames[variant];
                case "brushwood":
                    return "Broussailles";
                case "berry_bush":
                    return "Buisson de baies";
                case "mushroom_patch":
                    return "Champignons";
                case "root_patch":
                    return "Racines";
                case "clay_bank":
                    return "Berge argileuse";
                case "sand_bank":
                    return "Banc de sable";
                case "bedrock":
                    return "Paroi rocheuse";
                case "boulder":
                    return BoulderSizes[variant];
                case "ore_vein":
                    return "Filon de minerai";
                default:
                    // Any other node id shows its display name from Names, or the raw id if it has
                    // none.
                    return Name(node.Def.Id);
            }
        }

        /// <summary>What a resource amount looks like: "3 bois", "1 baie".</summary>
        public static string Amount(string resourceId, int count)
        {
            // Combines the count with the unit from Unit. Example: ("berries", 1) gives "1 baie",
            // and ("berries", 3) gives "3 baies".
            return $"{count} {Unit(resourceId, count)}";
        }

        /// <summary>The prize of a gift, e.g. "75 bois" or "25 savoir" for knowledge.</summary>
        public static string GiftPrize(Village village, GiftPrize prize)
        {
            // The amount is rounded to the nearest whole number. Knowledge is not pluralized, so
            // 25 knowledge reads "25 savoir".
            int amount = UnityEngine.Mathf.RoundToInt(prize.Amount);
            if (prize.Kind == GiftPrizeKind.Knowledge)
            {
                return $"{amount} savoir";
            }

            ResourceDef resource = village.GiftResource(prize);
            // Prefers the resource that the village resolves for the prize, and otherwise uses the
            // prize's own resource id.
            return Amount(resource != null ? resource.Id : prize.ResourceId, amount);
        }

        /// <summary>The unit of a resource amount, in French: "baie" or "baies".</summary>
        public static string Unit(string resourceId, int count)
        {
            // The plural applies only when count > 1, so 0 and 1 stay singular. Words that never
            // change (bois, argile, minerai, sable, verre, blé, farine, lin) ignore it.
            bool plural = count > 1;
            switch (resourceId)
            {
                case "wood":
                    return "bois";
                case "stone":
                    return plural ? "pierres" : "pierre";
                case "berries":
                    return plural ? "baies" : "baie";
                case "mushrooms":
                    return plural ? "champignons" : "champignon";
                case "roots":
                    return plural ? "racines" : "racine";
                case "meat":
                    return plural ? "viandes" : "viande";
                case "clay":
                    return "argile";
                case "ore":
                    return "minerai";
                case "brick":
                    return plural ? "briques" : "brique";
                case "charcoal":
                    return plural ? "charbons" : "charbon";
                case "bronze_tools":
                    return plural ? "outils de bronze" : "outil de bronze";
                case "sand":
                    return "sable";
                case "glass":
                    return "verre";
                case "wheat":
                    return "blé";
                case "flour":
                    return "farine";
                case "bread":
                    return plural ? "pains" : "pain";
                case "flax":
                    return "lin";
                case "rope":
                    return plural ? "cordes" : "corde";
                default:
                    // Any other resource gets its lowercased display name with no plural handling.
                    // A null id gives the empty string through Name.
                    return Name(resourceId).ToLowerInvariant();
            }
        }

        /// <summary>"3 arbres, 2 broussailles" for the message that lists what a clearing gives.</summary>
        private static string NatureCount(string nodeId, int count)
        {
            // Returns the count with a French noun for the kinds of nature a clearing can remove.
            // Any other node id shows as the count followed by the raw id.
            switch (nodeId)
            {
                case "tree": return Plural(count, "arbre", "arbres");
                case "brushwood": return Plural(count, "broussaille", "broussailles");
                case "berry_bush": return Plural(count, "buisson de baies", "buissons de baies");
                case "mushroom_patch": return Plural(count, "coin à champignons", "coins à champignons");
                case "root_patch": return Plural(count, "touffe de racines", "touffes de racines");
                case "stone": return Plural(count, "pierre", "pierres");
                case "clay_bank": return Plural(count, "berge argileuse", "berges argileuses");
                case "sand_bank": return Plural(count, "banc de sable", "bancs de sable");
                default: return $"{count} {nodeId}";
            }
        }

        private static string Plural(int count, string one, string many)
        {
            // count > 1 selects the plural form, so 0 and 1 take the singular.
            return $"{count} {(count > 1 ? many : one)}";
        }

        private static string Capitalize(string text)
        {
            // Uppercases only the first character and leaves null or empty text unchanged.
            // Describe uses it to restore a capital letter on the lowercased building list.
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public static string Placement(PlacementResult result)
        {
            // One short message per placement result. BlockedTerrain and NotBuildable share a
            // text, and a value without a case shows its enum name.
            switch (result)
            {
                case PlacementResult.Ok:
                    return "Emplacement libre";
                case PlacementResult.OutOfBounds:
                    return "Hors de la carte";
                case PlacementResult.BlockedTerrain:
                case PlacementResult.NotBuildable:
                    return "Impossible sur l'eau ou la roche";
                case PlacementResult.BlockedByNode:
                    return "Une ressource occupe la place";
                case PlacementResult.Occupied:
                    return "Déjà occupé";
                case PlacementResult.NotEnoughResources:
                    return "Pas assez de ressources";
                case PlacementResult.AlreadyBuilt:
                    return "Déjà construit";
                case PlacementResult.BlocksEntrance:
                    return "Bloquerait l'entrée d'un bâtiment (les flèches orange) ou enfermerait un mimo";
                case PlacementResult.NoEntrance:
                    return "Aucun accès possible à ce bâtiment : il faut une case libre devant sa porte (la flèche dorée). Tourne-le (flèche bleue) ou éloigne-le des bâtiments et des rochers";
                case PlacementResult.OnPath:
                    return "Impossible sur un sentier";
                case PlacementResult.UnknownBuilding:
                    return "Ne se construit pas";
                case PlacementResult.NotUnlocked:
                    return "Pas encore débloqué : il faut d'abord le rechercher (touche l'Arbre de vie)";
                case PlacementResult.NoRockNearby:
                    return "La mine se pose contre la roche";
                case PlacementResult.NotOnReservedSite:
                    return "Une mine se pose sur un emplacement réservé libre (les piquets au sol)";
                case PlacementResult.OnReservedSite:
                    return "Emplacement réservé à une mine (les piquets au sol)";
                case PlacementResult.NoFarmNearby:
                    return "À poser contre la ferme ou contre une de ses cases";
                case PlacementResult.FarmFull:
                    return "La ferme a déjà toutes ses cases";
                case PlacementResult.FarmKindNotChosen:
                    return "Choisis d'abord le type de la ferme : cultures ou élevage";
                case PlacementResult.OutOfBuilderRange:
                    return "Hors de portée des bâtisseurs";
                case PlacementResult.NoResourceNearby:
                    return "Un matériau manque à proximité";
                case PlacementResult.TooCloseToTree:
                    return "Trop près de l'Arbre de vie : la place reste libre pour la fête";
                default:
                    return result.ToString();
            }
        }

        /// <summary>The placement message, with what is actually missing: the source resource named.</summary>
        public static string Placement(PlacementResult result, ResourceDef missing, SimulationSettings settings)
        {
            // Adds numbers from settings to the two results that need a distance. Any other
            // result, or NoResourceNearby without a known missing resource, falls back to the
            // plain Placement message.
            switch (result)
            {
                case PlacementResult.OutOfBuilderRange:
                    return $"Hors de portée des bâtisseurs : il faut une cabane des bâtisseurs terminée à {settings.BuilderRange} cases au plus " +
                           "(l'Arbre de vie tant qu'il n'y en a aucune).";
                case PlacementResult.NoResourceNearby when missing != null:
                    return $"Pas de {Name(missing.Id).ToLowerInvariant()} à moins de {settings.ResourceSourceRange} " +
                           "cases : il faut un bâtiment terminé qui en produit, ou un stockage qui en range, plus près.";
                default:
                    return Placement(result);
            }
        }

        /// <summary>Why a site could not be placed, said about the farm itself (no other tile was fit).</summary>
        public static string NoPlotTile(Building farm, PlacementResult result, ResourceDef missing, SimulationSettings settings)
        {
            // The noun depends on the farm's kind. Any kind other than Crops is called "enclos".
            string plot = farm.FarmKind == FarmKind.Crops ? "champ" : "enclos";
            switch (result)
            {
                case PlacementResult.OutOfBuilderRange:
                    return $"Aucun {plot} possible : il faut une cabane des bâtisseurs terminée à {settings.BuilderRange} cases au plus.";
                case PlacementResult.Occupied:
                    // When no tile is fit, Occupied is worded about the free space around the farm
                    // and its tiles. Any other result goes through the general Placement overload.
                    return "Aucune place libre contre la ferme ni contre ses cases : rase les arbres, les pierres ou les sentiers autour.";
                case PlacementResult.NoResourceNearby when missing != null:
                    return $"Aucun {plot} possible : pas de {Name(missing.Id).ToLowerInvariant()} à moins de {settings.ResourceSourceRange} " +
                           "cases. Il faut un bâtiment terminé qui en produit (l'ébéniste pour les planches), ou un stockage qui en range.";
                default:
                    return Placement(result, missing, settings);
            }
        }

        /// <summary>The title of a tutorial step, for its milestone message.</summary>
        public static string TutorialStepTitle(TutorialStep step)
        {
            // Well has no case of its own and comes from the default, along with any unlisted
            // step.
            switch (step)
            {
                case TutorialStep.Path:
                    return "Le tour de la place";
                case TutorialStep.BuilderHut: return "Cabane des bâtisseurs";
                case TutorialStep.Huts: return "Petites maisons";
                case TutorialStep.DoubleHuts: return "Maisons doubles";
                case TutorialStep.Campfire: return "Feu de camp";
                case TutorialStep.Woodcutter: return "Bûcheron";
                case TutorialStep.Gatherer: return "Cueillette";
                case TutorialStep.Quarry: return "Mine de pierre";
                case TutorialStep.Warehouse: return "Entrepôt (recherche « Stockage & Conservation »)";
                default: return "Puits";
            }
        }

        /// <summary>
        /// French typography: non-breaking spaces before « : ; ! ? » and inside the guillemets.
        /// </summary>
        public static string Typo(string text)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text!;
            }
            text = text.Replace(" :", "\u00A0:").Replace(" ;", "\u00A0;");
            text = text.Replace(" !", "\u00A0!").Replace(" ?", "\u00A0?");
            // The closing guillemet takes a non-breaking space before it, and the opening one
            // after it.
            text = text.Replace(" »", "\u00A0»").Replace("« ", "«\u00A0");
            return text;
        }

        /// <summary>A tutorial step's progress, as "2/3 bâtisseurs".</summary>
        public static string TutorialProgress(TutorialStep step, int progress, int target)
        {
            // The unit word depends on what the step counts: path sides, builders, a miner, or
            // just the numbers. The default takes the plural "travailleurs" when target > 1.
            switch (step)
            {
                case TutorialStep.Path:
                    return $"{progress}/{target} côtés";
                case TutorialStep.BuilderHut:
                    return $"{progress}/{target} bâtisseurs";
                case TutorialStep.Huts:
                case TutorialStep.Well:
                case TutorialStep.DoubleHuts:
                case TutorialStep.Campfire:
                case TutorialStep.Warehouse:
                    return $"{progress}/{target}";
                case TutorialStep.Quarry:
                    return $"{progress}/{target} mineur";
                default:
                    return target > 1 ? $"{progress}/{target} travailleurs" : $"{progress}/{target} travailleur";
            }
        }

        /// <summary>
        /// Picks the hint for a tutorial step, depending on whether its building has been placed.
        /// target is inserted into the Huts and DoubleHuts texts.
        /// </summary>
        public static string TutorialHint(TutorialStep step, bool placed, int target = 2, int unemployed = 0)
        {
            // A placed quarry with at least one unemployed mimo gets the staffing hint. A placed
            // quarry with none unemployed reaches the default of the second switch, which explains
            // how to free a builder.
            if (placed && step == TutorialStep.Quarry && unemployed > 0)
            {
                return "Touche la mine de pierre pour ouvrir sa fiche, puis « + » pour y envoyer un mimo sans emploi (ou « Les emplois », la hache en haut). « Zone » montre les rochers qu'il taille.";
            }

            // Before placement, each step explains how to place its building. Well has no arm, so
            // it uses the default text of this switch.
            if (!placed)
            {
                return step switch
                {
                    TutorialStep.Path =>
                        "Trace un sentier tout autour de la place de la fête. Touche l'outil « Chemin » (le sentier, dans la barre de construction), puis le coin doré qui palpite, juste en dehors de la place : c'est le départ. Touche ensuite chaque coin doré, l'un après l'autre, jusqu'à revenir au premier. Un mimo marche plus vite sur un sentier que dans l'herbe.",
                    TutorialStep.BuilderHut =>
                        "Ouvre l'onglet « Village » de la barre de construction, fais glisser « Cabane des bâtisseurs » jusqu'à sa place sur la carte, puis valide avec la coche verte. Les bâtisseurs de l'Arbre prennent le bois dans les caisses.",
                    TutorialStep.Huts =>
                        "Ouvre l'onglet « Habitat », fais glisser « Petite maison » sur la carte, là où tu veux la poser, et valide. Il en faut 3 : chaque mimo aimera avoir un toit. Les places de logement se comptent en haut, à côté des evtador : c'est le nombre après le « / ».",
                    TutorialStep.Campfire =>
                        "Ouvre l'onglet « Confort », fais glisser « Feu de camp » sur la carte, près des maisons, et valide (15 bois, 10 pierres). Le soir, de 18 h à 21 h, les evtador qui ne travaillent pas viennent s'asseoir autour : la veillée les rend plus heureux. Il en accueille 3 (5, puis 8 en l'améliorant). Allumé, il brûle un peu de bois : les employés de l'entrepôt (le dernier des premiers pas) le remplissent ; éteint, la veillée fait tout de même un peu plaisir.",
                    TutorialStep.DoubleHuts =>
                        $"Ouvre l'onglet « Habitat », fais glisser « Maison double » sur la carte et valide. Il en faut {target}, de quoi loger tout le village et un premier enfant. Chaque logement a ses places : la petite maison abrite 1 mimo, la maison double 2, la grande hutte jusqu'à 6. Les evtador d'un même foyer (2 à 4 adultes) aiment vivre sous le même toit : une maison double loge un foyer de deux, une grande hutte un foyer entier. Les evtador logés sont plus heureux, et pour accueillir un enfant de l'Arbre, il faut une maison.",
                    TutorialStep.Woodcutter =>
                        "Ouvre l'onglet « Industrie », fais glisser « Bûcheron » sur la carte, près des arbres, et valide : un bâtiment ne travaille qu'autour de lui, dans sa zone.",
                    TutorialStep.Gatherer =>
                        "Ouvre l'onglet « Alimentation », fais glisser « Cabane de cueillette » sur la carte, près des buissons de baies, et valide : elle ne cueille qu'autour d'elle. La nourriture des caisses ne dure que quelques jours : c'est la première chose à faire. Astuce : pose-la contre un sentier, ou traces-en un jusqu'à elle ; rien d'obligé, mais les evtador y marchent plus vite.",
                    TutorialStep.Quarry =>
                        "Ouvre l'onglet « Industrie », touche « Mine de pierre » puis « Construire » : elle se pose seule sur l'emplacement réservé le plus proche du village (les piquets gris, entourés de gros rochers). Valide : ses mineurs taillent ces rochers, qui ne s'épuisent jamais. Une mine de pierre ne se pose que sur un emplacement réservé ; la carte en compte 5.",
                    TutorialStep.Warehouse =>
                        "L'entrepôt range la nourriture et les matériaux du village, mais il faut d'abord le rechercher. Touche l'Arbre de vie, ou l'arbre en haut, pour ouvrir l'arbre du savoir : choisis « Stockage & Conservation » et touche « Rechercher » (5 bois et 5 pierres, sans point de savoir). Les lucioles de l'Arbre font le reste en 3 heures. Ensuite, onglet « Village » : fais glisser « Entrepôt » sur la carte et valide. Le premier est offert.",
                    _ =>
                        "Ouvre l'onglet « Village », fais glisser « Puits » sur la carte et valide (5 bois, 10 pierres) : l'eau est nécessaire à la vie. Sans puits, les evtador meurent au bout de quelques jours."
                };
            }

            // After placement, the hints explain what happens next and how to staff or set up the
            // finished building.
            return step switch
            {
                TutorialStep.Path =>
                    "Continue le tour : touche le coin doré qui palpite, le sentier va tout droit jusqu'à lui. Puis le suivant, jusqu'à revenir au premier coin. La place de la fête, au milieu, reste libre : ni sentier, ni bâtiment.",
                TutorialStep.BuilderHut =>
                    "Les bâtisseurs construisent. Une fois finie, la cabane reprend les 2 bâtisseurs de l'Arbre.",
                TutorialStep.Huts =>
                    $"Pose-les toutes : il en faut {target}. Les bâtisseurs les montent une à une. Chaque petite maison finie ajoute sa place au nombre après le « / », à côté des evtador en haut.",
                TutorialStep.Campfire =>
                    "Les bâtisseurs montent le feu de camp. Une fois fini, regarde le soir venu : les evtador libres s'y retrouvent pour la veillée. Pendant ce temps, les lucioles de l'Arbre rassemblent du savoir : avec lui, touche l'Arbre de vie pour rechercher de nouveaux bâtiments.",
                TutorialStep.DoubleHuts =>
                    "Les bâtisseurs montent les maisons doubles. Chacune ajoute 2 places au nombre après le « / ». Petite maison (1 place), maison double (2), grande hutte (jusqu'à 6) : choisis selon la taille des foyers.",
                TutorialStep.Woodcutter =>
                    "Une fois le bûcheron construit, touche-le pour ouvrir sa fiche. Touche « + » pour y envoyer un mimo sans emploi (il en faut 2). Touche « Zone » pour voir où il coupe, puis ajuste ou valide la zone : il ne travaille qu'autour de son bâtiment.",
                TutorialStep.Gatherer =>
                    "Une fois la cueillette construite, touche-la pour ouvrir sa fiche, puis « + » deux fois pour y envoyer 2 evtador. « Zone » montre les buissons où il cueille : ajuste ou valide la zone.",
                TutorialStep.Well =>
                    "Les bâtisseurs creusent le puits avec le bois et la pierre récoltés. Une fois fini, le village a de l'eau.",
                TutorialStep.Warehouse =>
                    "Les bâtisseurs montent l'entrepôt. Une fois fini, touche-le : envoie-lui un employé avec le « + » du haut, puis choisis ses 6 types (baies, bois, pierre…) avec ceux du dessous. C'est lui qui vide les cabanes pleines vers l'entrepôt : c'est la réserve de l'hiver.",
                _ =>
                    "Plus personne n'est sans emploi : touche la cabane des bâtisseurs, retire un bâtisseur avec la croix, puis touche la mine de pierre pour ouvrir sa fiche et « + ». « Zone » montre les rochers qu'il taille."
            };
        }

        /// <summary>One requirement for the next age, as the Age panel lists it.</summary>
        public static string AgeRequirement(AgeRequirement requirement)
        {
            // One line per requirement kind. Any kind other than research, building or balloon
            // trips is shown as the population count.
            switch (requirement.Kind)
            {
                case AgeRequirementKind.Research:
                    return $"Recherche : {ResearchName(requirement.Research)}";
                case AgeRequirementKind.Building:
                    // Only "mine" gets the feminine "terminée", since every other building name is
                    // treated as masculine.
                    return $"{Name(requirement.Building.Id)} terminé{(requirement.Building.Id == "mine" ? "e" : "")}";
                case AgeRequirementKind.BalloonTrips:
                    return $"Voyages de montgolfière  ·  {requirement.Current}/{requirement.Required}";
                default:
                    return $"Evtador  ·  {requirement.Current}/{requirement.Required}";
            }
        }

        /// <summary>
        /// Advice on what to add to produce more of a resource. A null or unlisted id falls to the
        /// general "plus de récolteurs".
        /// </summary>
        private static string Harvester(string resourceId)
        {
            switch (resourceId)
            {
                case "wood":
                    return "des bûcherons en plus";
                case "stone":
                    return "des mineurs en plus";
                case "planks":
                    return "un ébéniste de plus";
                case "cut_stone":
                    return "un tailleur de pierre de plus";
                case "clay":
                    return "un camp d'argile près de l'eau";
                case "pottery":
                    return "un potier de plus";
                case "brick":
                    return "une briquerie de plus";
                case "charcoal":
                    return "une charbonnière de plus";
                case "bronze_tools":
                    return "une forge de plus";
                case "sand":
                    return "une sablière près de l'eau";
                case "glass":
                    return "une verrerie de plus";
                case "wheat":
                    return "des champs de blé en plus";
                case "flour":
                    return "un moulin de plus";
                case "bread":
                    return "une boulangerie de plus";
                case "flax":
                    return "des champs de lin en plus";
                case "rope":
                    return "une corderie de plus";
                case "ore":
                    return "un mineur de plus";
                default:
                    return "plus de récolteurs";
            }
        }

        /// <summary>
        /// A shortage message: which stock runs out, how soon, and what to do about it.
        /// "Nourriture : plus rien en stock dans 2 jours. Ajoute des cueilleurs ou des chasseurs."
        /// </summary>
        public static string Shortage(ResourceShortage shortage)
        {
            // Food is named as a whole. For any other shortage, Resource is read for its name, so
            // it must be set.
            string what = shortage.IsFood ? "Nourriture" : Name(shortage.Resource.Id);
            // Days are turned into hours to choose the wording. Example: 0.03 days is 0.72 h,
            // which reads "plus rien en stock". 0.5 days reads "dans 12 h". 2.25 days stays in
            // days, with at most one decimal.
            float hours = shortage.DaysLeft * 24f;
            string when = hours < 1f
                ? "plus rien en stock"
                : hours < 24f ? $"plus rien en stock dans {(int)hours} h" : $"plus rien en stock dans {shortage.DaysLeft:0.#} jours";
            // The advice for materials goes through Harvester, using the same phrases as the
            // materials case of ResearchBlocked.
            string advice = shortage.IsFood
                ? "Ajoute des cueilleurs ou des chasseurs."
                : $"On en utilise plus qu'on n'en récolte : {Harvester(shortage.Resource.Id)}.";
            return $"{what} : {when}. {advice}";
        }

        /// <summary>
        /// Turns one simulation event into its log line. SubjectName holds a definition id for
        /// building and research events, or a mimo's name for life events. Count carries a number
        /// or an enum value cast to int, depending on the type.
        /// </summary>
        public static string Describe(SimulationEvent e, GameDefinitions definitions, SimulationSettings settings)
        {
            switch (e.Type)
            {
                case SimulationEventType.BuildingPlaced:
                    // Three special ids get their own sentence. Any other placed building is
                    // announced as a new site.
                    if (e.SubjectName == "village_center")
                    {
                        return "Les migrants fondent le village autour de l'Arbre de vie.";
                    }

                    if (e.SubjectName == "starter_crate")
                    {
                        return "Une caisse de provisions est posée devant l'Arbre de vie.";
                    }

                    if (e.SubjectName == "gift_crate")
                    {
                        return "Une caisse cadeau est posée devant l'Arbre de vie : les employés des entrepôts ou les bâtisseurs la porteront à l'entrepôt.";
                    }

                    return "Chantier posé : " + Name(e.SubjectName);

                case SimulationEventType.BuildingCompleted:
                    return "Construction terminée : " + Name(e.SubjectName);

                case SimulationEventType.MimoBorn:
                    return $"L'Arbre de vie a offert un bébé : {e.SubjectName} !";

                case SimulationEventType.ChildGrewUp:
                    return $"{e.SubjectName} est maintenant adulte.";

                case SimulationEventType.MigrantsArrived:
                    return e.Count <= 1 ? "Un migrant arrive au village." : $"{e.Count} migrants arrivent au village.";

                case SimulationEventType.MimoDeparted:
                    return $"{e.SubjectName} était malheureux depuis trop longtemps : départ du village.";

                case SimulationEventType.LeftOutOfBoredom:
                    return $"{e.SubjectName} s'ennuyait depuis trop longtemps : départ pour chercher sa place ailleurs.";

                case SimulationEventType.FoodShortage:
                    return "Les réserves de nourriture sont vides !";

                case SimulationEventType.BecameFriends:
                    return $"{e.SubjectName} et {e.OtherName} sont devenus amis.";

                case SimulationEventType.BecameCouple:
                    return $"{e.SubjectName} et {e.OtherName} forment un couple !";

                case SimulationEventType.JoinedHousehold:
                    return $"{e.SubjectName} rejoint un foyer de {e.Count} evtador.";

                case SimulationEventType.FestivalStarted:
                    return $"Fête de l'Arbre de vie : {e.Count} evtador viennent danser !";

                case SimulationEventType.FestivalEnded:
                    if (e.Count == 0)
                    {
                        return "Fin de la fête. L'Arbre n'a pas donné d'enfant cette fois.";
                    }

                    return e.Count == 1
                        ? "Fin de la fête : l'Arbre a donné un enfant !"
                        : $"Fin de la fête : l'Arbre a donné {e.Count} enfants !";

                case SimulationEventType.HeartSent:
                    return $"{e.SubjectName} envoie un cœur doré à l'Arbre.";

                case SimulationEventType.JoinedTree:
                    return $"{e.SubjectName} rejoint l'Arbre de vie, dans une lumière dorée.";

                case SimulationEventType.MourningStarted:
                    return $"Temps de respect pour {e.SubjectName} : tout le village se recueille au pied de l'Arbre.";

                case SimulationEventType.MemorialTrees:
                    return $"En souvenir de {e.SubjectName}, {e.Count} arbre{(e.Count > 1 ? "s" : "")} {(e.Count > 1 ? "poussent" : "pousse")} près des bûcherons.";

                case SimulationEventType.MourningEnded:
                    return "Fin du recueillement : chacun rentre chez soi ôter son chapeau noir, puis reprend sa vie.";

                case SimulationEventType.BuildingDemolished:
                    if (e.SubjectName == "starter_crate")
                    {
                        return "Une caisse de départ est vide : elle disparaît.";
                    }

                    if (e.SubjectName == "gift_crate")
                    {
                        return "La caisse cadeau est vide : elle disparaît.";
                    }

                    return "Bâtiment rasé : " + Name(e.SubjectName);

                case SimulationEventType.TutorialStepDone:
                    // Count holds the finished tutorial step as an int, cast back to TutorialStep.
                    return $"Tutoriel : {TutorialStepTitle((TutorialStep)e.Count)}, c'est fait !";

                case SimulationEventType.TutorialCompleted:
                    return "Tutoriel terminé : le village est lancé. À toi de jouer !";

                case SimulationEventType.SeasonStarted:
                    // Count holds the season as an int. The default arm covers winter and any
                    // other value.
                    return (Season)e.Count switch
                    {
                        Season.Spring => "Le printemps est là : la nature repousse.",
                        Season.Summer => "L'été commence : les baies abondent.",
                        Season.Autumn => "L'automne arrive : champignons et racines. Pense aux réserves pour l'hiver.",
                        _ => "L'hiver est là : la nature dort. Gardez les evtador au chaud et nourris."
                    };

                case SimulationEventType.WinterSoon:
                    return e.Count > 1
                        ? $"L'hiver arrive dans {e.Count} jours : les réserves sont-elles prêtes ?"
                        : "L'hiver arrive demain : les réserves sont-elles prêtes ?";

                case SimulationEventType.LeftOutOfHunger:
                    return e.Count > 1
                        ? $"{e.SubjectName} avait faim depuis trop longtemps : son foyer part chercher à manger ailleurs ({e.Count} evtador)."
                        : $"{e.SubjectName} avait faim depuis trop longtemps : départ pour chercher à manger ailleurs.";

                case SimulationEventType.CropsFrozen:
                    return e.Count <= 0
                        ? "Le gel a détruit des champs qui poussaient encore : sème plus tôt au printemps."
                        : $"Le gel a détruit ce qui restait dans les champs d'une ferme : {e.Count} légumes perdus. Récolte plus tôt l'an prochain !";

                case SimulationEventType.TutorialHelp:
                    return (TutorialHelpKind)e.Count switch
                    {
                        TutorialHelpKind.Migrants => "Ooh, des migrants viennent vous apporter leur aide !",
                        TutorialHelpKind.Crate => "La communauté vous fournit son aide : une caisse tombe du ciel près de l'Arbre de vie.",
                        _ => "Des migrants arrivent avec une caisse de ressources pour vous aider !"
                    };

                case SimulationEventType.BuildingUpgraded:
                    return $"Agrandissement terminé : {Name(e.SubjectName)}, niveau {e.Count}.";

                case SimulationEventType.ResearchStarted:
                    // The extra sentence appears only when the research is known and has material
                    // costs.
                    bool offered = definitions.TryGetResearch(e.SubjectName, out ResearchDef research) && research.Cost.Length > 0;
                    return $"Les evtador se mettent à chercher : {ResearchName(e.SubjectName)}." + (offered ? " Ce qui a été offert monte vers les étoiles." : "");

                case SimulationEventType.ResearchCompleted:
                {
                    string researched = ResearchName(e.SubjectName);
                    // A research id missing from the definitions still gets a completion line,
                    // built from its display name or raw id.
                    if (!definitions.TryGetResearch(e.SubjectName, out ResearchDef unlocked))
                    {
                        return $"Recherche terminée : {researched} !";
                    }
                    // The age check comes first, so an age-advancing research never lists
                    // buildings or a skill here.
                    if (unlocked.AdvancesAge)
                    {
                        return $"Recherche terminée : {researched} ! Pour passer à {AgeName(unlocked.TargetAge)}, touche l'annonce au milieu de l'écran (ou l'Arbre de vie) quand tout est prêt.";
                    }
                    if (unlocked.Unlocks.Length > 0)
                    {
                        string list = BuildingList(unlocked);
                        string verb = unlocked.Unlocks.Length > 1 ? "peuvent" : "peut";
                        // BuildingList lowercases each name, so Capitalize restores the capital at
                        // the start of the sentence. The verb agrees with the count: "peut" for
                        // one building, "peuvent" for more.
                        return $"Recherche terminée : {researched} ! {Capitalize(list)} {verb} se construire.";
                    }
                    // Otherwise the message adds the Skill line, which is null for a skill without
                    // text, leaving only the completion part.
                    return $"Recherche terminée : {researched} ! {Skill(unlocked.Skill, settings)}";
                }

                case SimulationEventType.AgeAdvanced:
                    // Any Count at or above Age.Advanced gives the advanced-age message. Every
                    // lower value gives the modern-age one.
                    return e.Count >= Age.Advanced
                        ? "Le village entre dans l'âge Avancé ! Les evtador dansent autour de l'Arbre de vie, sous le regard de l'observatoire."
                        : "Le village entre dans l'âge moderne ! Les evtador dansent autour de l'Arbre de vie ; les bâtisseurs vont paver les chemins et rénover les maisons.";

                case SimulationEventType.BuildingRenovated:
                    return $"Rénovation terminée : {Name(e.SubjectName)}, à la mode de l'âge moderne.";

                case SimulationEventType.DiedOfThirst:
                    return $"{e.SubjectName} n'avait plus d'eau depuis {e.Count} jours. Il faut un puits au village !";

                case SimulationEventType.BecameArtist:
                    // A Count of 1 means a flute player, and any other value a painter.
                    return e.Count == 1
                        ? "À force d'ennui, " + e.SubjectName + " a taillé une flûte : le village a un nouveau barde !"
                        : "À force d'ennui, " + e.SubjectName + " a pris des pinceaux : le village a un nouveau peintre !";

                case SimulationEventType.NoBirth:
                    // Count carries the reason as an int. Any value other than the three listed
                    // gives the message about couples without a house.
                    switch ((NoBirthReason)e.Count)
                    {
                        case NoBirthReason.NoRoom:
                            return "L'Arbre n'a pas pu confier d'enfant : il ne reste pas de place au village pour lui quand il sera grand. Construis des maisons pour loger les evtador et accueillir des enfants.";
                        case NoBirthReason.Unhappy:
                            // OtherId carries the village's mood as a percentage. The 70 %
                            // threshold is written in the text.
                            return $"L'Arbre attend un village plus heureux pour donner un enfant (humeur moyenne {e.OtherId} %, il faut 70 %). Maisons, repas variés et amis y aident.";
                        case NoBirthReason.NoCouple:
                            return "L'Arbre confie les enfants aux couples, et aucun n'est encore formé : laisse aux evtador le temps de se lier, en vivant et travaillant ensemble.";
                        default:
                            return "Les couples n'ont pas encore de maison : construis-leur une maison pour qu'ils accueillent un enfant.";
                    }

                case SimulationEventType.TeamGiftReceived:
                    // The unit follows the resource id in SubjectName and the count. An OtherId of
                    // 1 means the gift went into a crate, and any other value means it was stored
                    // in the warehouses.
                    return $"Cadeau de l'équipe PribeVio : {e.Count} {Unit(e.SubjectName, e.Count)}"
                        + (e.OtherId == 1
                            ? ", dans une caisse cadeau devant l'Arbre de vie."
                            : ", rangés dans les entrepôts.");

                default:
                    // Any event type without a case shows its enum name.
                    return e.Type.ToString();
            }
        }
    }
}
