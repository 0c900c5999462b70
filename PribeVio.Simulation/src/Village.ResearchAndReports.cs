using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    public sealed partial class Village
    {
        /// <summary>
        /// A required building counts once it is finished and standing.
        /// Under construction or demolished does not count.
        /// </summary>
        public bool HasCompleted(BuildingDef def)
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                if (building.Def == def && !building.IsDemolished && !building.IsUnderConstruction)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first cost the village cannot pay in full right now from its storages.
        /// </summary>
        public ResourceDef MissingResearchResource(ResearchDef research, out float missing)
        {
            ResourceAmount[] cost = research.Cost;
            for (int i = 0; i < cost.Length; i++)
            {
                ResourceDef resource = Definitions.Resource(cost[i].ResourceId);
                float inStorage = AvailableInStorages(resource);
                if (inStorage < cost[i].Amount)
                {
                    missing = cost[i].Amount - inStorage;
                    return resource;
                }
            }

            missing = 0f;
            return null;
        }

        public int ResearchedCount { get { return _researchedCount; } }

        /// <summary>The research in progress, or null.</summary>
        public ResearchDef CurrentResearch { get { return _currentResearch; } }

        public bool IsResearched(ResearchDef research)
        {
            return research != null && Researched[research.Index];
        }

        /// <summary>False for an id the definitions do not know.</summary>
        public bool IsResearched(string researchId)
        {
            ResearchDef research;
            return Definitions.TryGetResearch(researchId, out research) && Researched[research.Index];
        }

        public bool HasPrerequisites(ResearchDef research)
        {
            for (int i = 0; i < research.Required.Length; i++)
            {
                if (!Researched[research.Required[i].Index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A building opened by one of the prerequisites that is not finished yet, or null; only
        /// while <see cref="SimulationSettings.ResearchNeedsBuildings"/> is on.
        /// </summary>
        public BuildingDef MissingRequiredBuilding(ResearchDef research)
        {
            if (!Settings.ResearchNeedsBuildings)
            {
                return null;
            }

            for (int i = 0; i < research.Required.Length; i++)
            {
                BuildingDef[] unlocks = research.Required[i].Unlocks;
                for (int j = 0; j < unlocks.Length; j++)
                {
                    if (IsRequiredToProgress(unlocks[j]) && !HasCompleted(unlocks[j]))
                    {
                        return unlocks[j];
                    }
                }
            }

            return null;
        }

        /// <summary>Whether the research rule waits for this building: fields, paths and crates are not waited for.</summary>
        public static bool IsRequiredToProgress(BuildingDef def)
        {
            return def.IsPlayerBuildable;
        }

        /// <summary>The knowledge price, raised by a share of the base for every research done.</summary>
        public float ResearchKnowledgeCost(ResearchDef research)
        {
            return research.KnowledgeCost * (1f + Settings.ResearchCostIncreasePerDone * _researchedCount);
        }

        /// <summary>Game minutes a research takes: its own hours, the age's days, or days by stage.</summary>
        public long ResearchDurationTicks(ResearchDef research)
        {
            float days = research.AdvancesAge ? Settings.ResearchDaysAge
                : Settings.ResearchDaysFirstStage + Settings.ResearchDaysPerStage * (research.Stage - 1);
            float minutes = research.DurationHours > 0f ? research.DurationHours * 60f : days * 1440f;
            return System.Math.Max(1L, (long)System.Math.Round(minutes));
        }

        /// <summary>The first research of the suggested order that is not done and can be started.</summary>
        public ResearchDef SuggestedResearch
        {
            get
            {
                IReadOnlyList<ResearchDef> order = Definitions.SuggestedResearchOrder;
                for (int i = 0; i < order.Count; i++)
                {
                    if (!Researched[order[i].Index] && HasPrerequisites(order[i]))
                    {
                        return order[i];
                    }
                }

                return null;
            }
        }

        public bool HasSkill(ResearchSkill skill)
        {
            switch (skill)
            {
                case ResearchSkill.StoneTools: return _hasStoneTools;
                case ResearchSkill.Tales: return _hasTales;
                case ResearchSkill.Wheel: return _hasWheel;
                case ResearchSkill.Oxen: return _hasOxen;
                case ResearchSkill.MutualAid: return _hasMutualAid;
                default: return true;
            }
        }

        public bool IsUnlockedByResearch(BuildingDef def)
        {
            return Settings.UnlockAllBuildings || def.UnlockResearch == null || Researched[def.UnlockResearch.Index];
        }

        /// <summary>Whether the village may place this building: its research and its level.</summary>
        public bool IsUnlockedByLevel(BuildingDef def)
        {
            return IsUnlockedByResearch(def) && Level >= def.UnlockLevel;
        }

        /// <summary>As <see cref="IsUnlockedByLevel"/>, and offered by the tutorial's current step.</summary>
        public bool IsUnlocked(BuildingDef def)
        {
            return IsUnlockedByLevel(def) && Tutorial.IsUnlocked(def);
        }

        public ResearchResult CanStartResearch(ResearchDef research)
        {
            if (research == null)
            {
                return ResearchResult.Unknown;
            }

            if (Researched[research.Index])
            {
                return ResearchResult.AlreadyDone;
            }

            if (_currentResearch != null)
            {
                return ResearchResult.Busy;
            }

            if (!Tutorial.AllowsResearch(research))
            {
                return ResearchResult.AfterTutorial;
            }

            if (!HasPrerequisites(research))
            {
                return ResearchResult.MissingPrerequisite;
            }

            // Some researches need a specific building.
            if (MissingRequiredBuilding(research) != null)
            {
                return ResearchResult.MissingBuilding;
            }

            if (_knowledge < ResearchKnowledgeCost(research))
            {
                return ResearchResult.NotEnoughKnowledge;
            }

            if (MissingResearchResource(research, out _) != null)
            {
                return ResearchResult.MissingMaterials;
            }

            return ResearchResult.Ok;
        }

        public ResearchResult TryStartResearch(ResearchDef research)
        {
            ResearchResult result = CanStartResearch(research);
            if (result != ResearchResult.Ok)
            {
                return result;
            }

            // CanStartResearch has already checked the knowledge and every material, so the
            // deductions below cannot overdraw the stores.
            float cost = ResearchKnowledgeCost(research);
            _knowledge -= cost;

            // The materials are spent now and recorded as an Offering.
            ResourceAmount[] resources = research.Cost;
            // A research with no material cost leaves no Offering behind.
            if (resources.Length > 0)
            {
                ResourceAmount[] spent = new ResourceAmount[resources.Length];
                for (int i = 0; i < resources.Length; i++)
                {
                    TakeFromStorages(Definitions.Resource(resources[i].ResourceId), resources[i].Amount);
                    spent[i] = resources[i];
                }

                _pendingOfferings.Add(new Offering(Offering.IdFor(research), Level, Clock.Tick,
                    spent, research.Id));
            }

            _currentResearch = research;
            _researchTicksDone = 0;
            _researchDuration = ResearchDurationTicks(research);
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.ResearchStarted,
                research.Index, research.Id, (int)cost));
            return ResearchResult.Ok;
        }

        internal void TickResearch()
        {
            if (_currentResearch == null)
            {
                return;
            }

            // The tick counter is raised before the comparison. With a duration of 3, the research
            // finishes on the third tick after it starts. A duration of 0 or 1 finishes on the
            // first tick.
            if (++_researchTicksDone < _researchDuration)
            {
                return;
            }

            // The current research is cleared before MarkResearched, so that a CanStartResearch
            // call made in reaction to completion does not see the village as busy.
            ResearchDef finished = _currentResearch;
            _currentResearch = null;
            _researchTicksDone = 0;
            _researchDuration = 0;
            MarkResearched(finished);
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.ResearchCompleted,
                finished.Index, finished.Id, _researchedCount));
        }

        /// <summary>
        /// Converts real time spent into knowledge. <paramref name="away"/> marks time
        /// spent away from the village, which has its own rate.
        /// </summary>
        public float GainKnowledgeFromTime(double realSeconds, bool away)
        {
            float perPoint = away
                ? Settings.KnowledgeSecondsPerPointAway
                : Settings.KnowledgeSecondsPerPointPlaying;

            // A zero or negative time, or a rate that is not set, gives no knowledge. This also
            // avoids dividing by zero.
            if (realSeconds <= 0 || perPoint <= 0f)
            {
                return 0f;
            }

            // Example: 300 real seconds at 60 seconds per point gives 5 points.
            float gained = (float)(realSeconds / perPoint);
            AddKnowledge(gained);
            return gained;
        }

        /// <summary>Real seconds needed to gather one point of knowledge.</summary>
        public float KnowledgeSecondsPerPoint
        {
            // The village thinks at the same pace whenever it is watched.
            get { return Settings.KnowledgeSecondsPerPointPlaying; }
        }

        /// <summary>Knowledge points ready to spend.</summary>
        public float Knowledge { get { return _knowledge; } }
        public float KnowledgeToday { get; private set; }
        public float KnowledgeYesterday { get; private set; }

        internal void AddKnowledge(float amount)
        {
            // AddKnowledge only ever adds, so KnowledgeToday never goes down within a day.
            if (amount <= 0f)
            {
                return;
            }

            _knowledge += amount;
            KnowledgeToday += amount;
        }

        /// <summary>Counts the knowledge of the new day against the last full one.</summary>
        internal void StartKnowledgeDay()
        {
            KnowledgeYesterday = KnowledgeToday;
            KnowledgeToday = 0f;
        }

        /// <summary>Grants a research without cost or thinking; prerequisites are granted with it.</summary>
        internal void GrantResearch(ResearchDef research)
        {
            // A research already done returns at once. This also stops a prerequisite shared by
            // several branches from being walked twice.
            if (research == null || Researched[research.Index])
            {
                return;
            }

            // Prerequisites too: a granted research must not leave its branch locked.
            for (int i = 0; i < research.Required.Length; i++)
            {
                GrantResearch(research.Required[i]);
            }

            MarkResearched(research);
        }

        private void MarkResearched(ResearchDef research)
        {
            // The guard keeps _researchedCount from counting the same research twice when it is
            // both granted and completed.
            if (Researched[research.Index])
            {
                return;
            }

            Researched[research.Index] = true;
            _researchedCount++;
            switch (research.Skill)
            {
                case ResearchSkill.StoneTools:
                    _hasStoneTools = true;
                    break;
                case ResearchSkill.Tales:
                    _hasTales = true;
                    break;
                case ResearchSkill.Wheel:
                    _hasWheel = true;
                    break;
                case ResearchSkill.Oxen:
                    _hasOxen = true;
                    break;
                case ResearchSkill.MutualAid:
                    _hasMutualAid = true;
                    // Mutual aid changes how jobs are assigned, so the assignments are marked to
                    // be worked out again.
                    AssignmentsDirty = true;
                    break;
            }
        }

        // Lazy, so a definition set loaded after construction still gets its slots.
        private bool[] Researched
        {
            get
            {
                // The array size follows the definition count when it is first read. Definitions
                // added after that get no slot.
                return _researched ?? (_researched = new bool[Definitions.Researches.Count]);
            }
        }

        /// <summary>
        /// What the village has to meet before it can advance to
        /// <see cref="NextAgeResearch"/>; empty while there is no age to advance to.
        /// A requirement already met is there too, with <see cref="AgeRequirement.Progress"/>
        /// equal to its <see cref="AgeRequirement.Needed"/>, so the whole list can be shown
        /// rather than only what is missing.
        /// </summary>
        public int AgeRequirements(List<AgeRequirement> into)
        {
            into.Clear();

            ResearchDef toAge = NextAgeResearch;
            if (toAge == null)
            {
                return 0;
            }

            // Each requirement is pass or fail with a needed value of 1, except balloon trips and
            // population, which show their real counts.
            into.Add(new AgeRequirement(AgeRequirementKind.Research, toAge, null, 1,
                Researched[toAge.Index] ? 1 : 0));
            BuildingDef[] keyBuildings = toAge.AgeKeyBuildings;
            for (int i = 0; i < keyBuildings.Length; i++)
            {
                into.Add(new AgeRequirement(AgeRequirementKind.Building, null, keyBuildings[i], 1,
                    CompletedCount(keyBuildings[i]) > 0 ? 1 : 0));
            }

            // The same age-3 rule as in CanAdvanceAge. Both places must change together.
            if (toAge.TargetAge >= 3)
            {
                into.Add(new AgeRequirement(AgeRequirementKind.BalloonTrips, null, null,
                    Settings.AdvancedAgeMinBalloonTrips, _balloonTrips));
            }

            into.Add(new AgeRequirement(AgeRequirementKind.Population, null, null,
                NextAgeMinPopulation, Population));
            return into.Count;
        }

        /// <summary>
        /// The research this age is raised with, or null once there is no further age.
        /// It also carries what the age calls for:
        /// <see cref="ResearchDef.AgeMinPopulation"/> and <see cref="ResearchDef.AgeKeyBuildings"/>.
        /// </summary>
        public ResearchDef NextAgeResearch
        {
            get { return Definitions.AgeResearchFrom(_age); }
        }

        /// <summary>How many villagers the next age calls for.</summary>
        public int NextAgeMinPopulation
        {
            // Ages 0 and 1 use the bronze threshold, and every later age uses the advanced
            // threshold.
            get { return _age < 2 ? Settings.BronzeAgeMinPopulation : Settings.AdvancedAgeMinPopulation; }
        }

        /// <summary>How many times a balloon has carried resources.</summary>
        public int BalloonTrips { get { return _balloonTrips; } internal set { _balloonTrips = value; } }

        /// <summary>True once the next age can be raised.</summary>
        /// <remarks>Research, the key buildings for the age and the villagers needed all have to
        /// be met; the advanced age also needs enough balloon trips.</remarks>
        public bool CanAdvanceAge
        {
            get
            {
                ResearchDef next = NextAgeResearch;
                // Checks here must stay in step with AgeRequirements, which shows the player the
                // same rules.
                if (next == null || !Researched[next.Index] || Population < NextAgeMinPopulation)
                {
                    return false;
                }

                // Resource carried by balloon is how the village pays for the advanced age.
                if (next.TargetAge >= 3 && _balloonTrips < Settings.AdvancedAgeMinBalloonTrips)
                {
                    return false;
                }

                BuildingDef[] keyBuildings = next.AgeKeyBuildings;
                for (int i = 0; i < keyBuildings.Length; i++)
                {
                    // CompletedCount skips buildings under construction but counts demolished
                    // ones.
                    if (CompletedCount(keyBuildings[i]) == 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>Raises the village's age if its requirements are met. Returns true on success.</summary>
        public bool TryAdvanceAge()
        {
            if (!CanAdvanceAge)
            {
                return false;
            }

            _age++;
            // Renovation starts only on the exact step into age 2. A RestoreAge past it does not
            // start it again.
            if (_age == 2)
            {
                // The stone shared paths become the village's; the buildings are renovated over
                // time.
                StartModernAge();
            }
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.AgeAdvanced, _age, Level.ToString(), _age));
            return true;
        }

        /// <summary>
        /// Moves the whole village to modern ways: every finished building takes its renovation
        /// time, and the dirt paths are laid again in stone.
        /// </summary>
        internal void StartModernAge()
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                // A building without renovation time keeps its look. A demolished one is skipped.
                if (building.IsDemolished || building.Def.ModernRenovationMinutes <= 0f)
                {
                    continue;
                }

                if (building.IsUnderConstruction)
                {
                    // A building still going up is given the modern look straight away, so it
                    // needs no renovation time when it is finished.
                    building.AgeLook = 2;
                }
                else
                {
                    building.RenovationLeft = building.Def.ModernRenovationMinutes;
                }
            }

            // A modern village's roads are stone.
            BuildingDef stone = PathDef(PathKind.Stone);
            // With no stone path defined, the buildings are still renovated but the paths stay
            // dirt, and MapVersion is not bumped.
            if (stone == null)
            {
                return;
            }

            for (int y = 0; y < Map.Height; y++)
            {
                for (int x = 0; x < Map.Width; x++)
                {
                    GridPos pos = new GridPos(x, y);
                    // A building's own tile keeps its floor; the path is drawn where there is ground.
                    if (Map.GetPathKind(pos) == PathKind.Dirt && Map.GetBuildingId(pos) == WorldMap.None)
                    {
                        Building path = Build(stone, pos, underConstruction: true);
                        if (path != null)
                        {
                            // The age brings the work, not the bill.
                            path.IsFree = true;
                        }
                    }
                }
            }

            // Bumped once after the whole sweep, so map watchers redraw a single time.
            MapVersion++;
        }

        /// <summary>
        /// What a path laid now is made of: dirt before the modern age, stone from then on.
        /// </summary>
        public PathKind DrawnPathKind
        {
            get { return _age >= 2 ? PathKind.Stone : PathKind.Dirt; }
        }

        /// <summary>Gives a building finished now the village's modern look once the modern age is reached.</summary>
        internal void ApplyAgeLook(Building building)
        {
            if (_age >= 2 && building.Def.ModernRenovationMinutes > 0f)
            {
                building.AgeLook = 2;
            }
        }

        private int CompletedCount(BuildingDef def)
        {
            int count = 0;
            for (int i = 0; i < _buildings.Count; i++)
            {
                if (_buildings[i].Def == def && !_buildings[i].IsUnderConstruction)
                {
                    count++;
                }
            }

            return count;
        }

        internal List<Building> MonumentList { get { return _monuments; } }

        /// <summary>A building is counted once it stands; one under construction is not open yet.</summary>
        internal void FindMonuments()
        {
            _monuments.Clear();
            _amenities.Clear();
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                // Only buildings under construction are skipped. Demolished ones are still looked
                // at.
                if (building.IsUnderConstruction)
                {
                    continue;
                }

                if (building.Def.BeautyRadius > 0)
                {
                    _monuments.Add(building);
                }

                if (IsAmenityOpen(building))
                {
                    _amenities.Add(building);
                }
            }
        }

        internal List<Building> AmenityList { get { return _amenities; } }

        /// <summary>
        /// An amenity is in use while it is built and has someone working in it; a bathhouse
        /// must also have been heated today.
        /// </summary>
        public bool IsAmenityOpen(Building building)
        {
            if (building == null || building.Def.Amenity == Amenity.None
                || building.IsUnderConstruction || building.Workers.Count == 0)
            {
                return false;
            }

            // An unheated bathhouse is not an open amenity until a villager has heated it today.
            return building.Def.Amenity != Amenity.Baths || building.HeatedDay == Clock.Day;
        }

        /// <summary>How many inns are open.</summary>
        public int OpenInnCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _buildings.Count; i++)
                {
                    if (_buildings[i].Def.Amenity == Amenity.Inn && IsAmenityOpen(_buildings[i]))
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// An adult villager with enough School Days is educated.
        /// </summary>
        public bool IsEducated(Mimo mimo)
        {
            return mimo != null && mimo.IsAdult && mimo.SchoolDays >= Settings.SchoolDaysToEducate;
        }

        /// <summary>
        /// How fast the building's work goes: 1 with none educated in it (or unworked), more
        /// with a larger share of educated workers.
        /// </summary>
        public float EducationWorkFactor(Building workplace)
        {
            if (workplace == null || workplace.Workers.Count == 0)
            {
                return 1f;
            }

            IReadOnlyList<Mimo> workers = workplace.Workers;
            int educated = 0;
            for (int i = 0; i < workers.Count; i++)
            {
                if (IsEducated(workers[i]))
                {
                    educated++;
                }
            }

            // Example: with a bonus of 0.5 and 2 of 4 workers educated, the factor is 1 + 0.5 × 2
            // / 4 = 1.25.
            return 1f + Settings.EducatedWorkBonus * educated / workers.Count;
        }

        /// <summary>Puts the village back where saved games had it.</summary>
        internal void RestoreKnowledge(float knowledge, float today, float yesterday)
        {
            _knowledge = knowledge;
            KnowledgeToday = today;
            KnowledgeYesterday = yesterday;
        }

        /// <summary>The village's age: 1, 2 once modern, 3 once advanced.</summary>
        public int Age { get { return _age; } }

        /// <summary>The level in age.0 form, as saves and offerings record it.</summary>
        public LevelNumber Level { get { return new LevelNumber(_age, 0); } }

        public string VillageLevel { get { return Level.ToString(); } }

        /// <summary>Sets the village's age as a saved game had it.</summary>
        internal void RestoreAge(int age)
        {
            _age = age;
        }

        /// <summary>Puts an unfinished research back where a saved game had it.</summary>
        internal void RestoreCurrentResearch(ResearchDef research, long ticksDone, long duration)
        {
            _currentResearch = research;
            _researchTicksDone = ticksDone;
            _researchDuration = duration;
        }

        /// <summary>What the current research has had done so far, and what it needs.</summary>
        internal long ResearchTicksDone { get { return _researchTicksDone; } }
        internal long ResearchDuration { get { return _researchDuration; } }

        /// <summary>Game minutes the current research still needs; 0 when idle.</summary>
        public long ResearchTicksLeft { get { return _researchDuration - _researchTicksDone; } }

        /// <summary>How far the current research is, 0 to 1; 0 when idle.</summary>
        public float ResearchProgress
        {
            get { return _researchDuration > 0 ? (float)_researchTicksDone / _researchDuration : 0f; }
        }

        // A per-villager personal value in [-1, 1], derived from the hash rather than random
        // numbers, so a personality stays the same every time it is read.
        private float Personal(Mimo mimo, uint salt)
        {
            return HashChance(mimo.Id, 0, salt) * 2f - 1f;
        }

        /// <summary>How quickly this villager walks.</summary>
        public float WalkFactor(Mimo mimo)
        {
            // Personal gives a value in [-1, 1], so the factor lies between 1 - spread and 1 +
            // spread before the child or elder factor is applied.
            float factor = 1f + Settings.WalkSpeedSpread * Personal(mimo, WalkSalt);
            if (!mimo.IsAdult)
            {
                factor *= Settings.ChildWalkFactor;
            }
            else if (mimo.AgeDays >= Settings.ElderAgeDays)
            {
                factor *= Settings.ElderWalkFactor;
            }

            return factor;
        }

        /// <summary>How far off the clock this villager's day runs, in hours.</summary>
        public float ScheduleOffsetHours(Mimo mimo)
        {
            return Settings.ScheduleSpreadHours * Personal(mimo, ScheduleSalt);
        }

        /// <summary>Whether it is night for this villager at a given village hour, their own clock counted.</summary>
        public bool IsNightFor(Mimo mimo, float hour)
        {
            // The hour is wrapped once back into [0, 24). This holds only while the schedule
            // spread is below 24 hours.
            return Settings.IsNight(Wrap(hour - ScheduleOffsetHours(mimo)));
        }

        /// <summary>
        /// Whether it is this villager's time for their commute or their work, on their own clock:
        /// the window starts with the personal offset, and ends later only for a positive offset.
        /// </summary>
        public bool IsCommuteOrWorkTimeFor(Mimo mimo, float hour)
        {
            float offset = ScheduleOffsetHours(mimo);
            float start = Settings.WorkStartHour - Settings.CommuteHours + offset;
            // A negative offset moves the start earlier but does not end the day earlier.
            float end = Settings.WorkEndHour + (offset > 0f ? offset : 0f);
            return hour >= start && hour < end;
        }

        /// <summary>The satiety below which this villager wants a feed now — differing appetites.</summary>
        public float EatBelow(Mimo mimo)
        {
            return Settings.EatBelowSatiety + Settings.AppetiteSpread * Personal(mimo, AppetiteSalt);
        }

        /// <summary>
        /// Whether a villager has stopped on the way to a destination for a while, deterministically
        /// by the hour and their id.
        /// </summary>
        public bool IsPausingOnTheWay(Mimo mimo)
        {
            float chance = Settings.WalkPauseChancePerHour;
            if (chance <= 0f)
            {
                return false;
            }

            long tick = Clock.Tick;
            // One tick is one minute here, so every hour of play draws a fresh chance for each
            // villager.
            int hour = (int)(tick / 60L);
            if (HashChance(mimo.Id, hour, PauseSalt) >= chance)
            {
                return false;
            }

            // The length is kept between 1 and 59 minutes, so the pause always fits inside its
            // hour.
            int min = System.Math.Max(1, Settings.WalkPauseMinMinutes);
            int max = System.Math.Max(min, System.Math.Min(59, Settings.WalkPauseMaxMinutes));
            // The draw can reach max + 1 when the hash comes out at 1, so the length is cut back
            // to max.
            int length = min + (int)(HashChance(mimo.Id, hour, PauseLengthSalt) * (max - min + 1));
            if (length > max)
            {
                length = max;
            }

            // The start leaves room for the full length before minute 60.
            int start = (int)(HashChance(mimo.Id, hour, PauseStartSalt) * (60 - length));
            int minute = (int)(tick % 60L);
            return minute >= start && minute < start + length;
        }

        private static float Wrap(float hour)
        {
            if (hour < 0f)
            {
                return hour + 24f;
            }

            return hour >= 24f ? hour - 24f : hour;
        }

        /// <summary>
        /// The village's chronicle for the season under way — what it brought and what it cost.
        /// </summary>
        public SeasonReport CurrentSeason
        {
            get { return _currentSeason ?? (_currentSeason = NewReport()); }
        }

        /// <summary>Seasons that have closed, oldest first; at most four are kept.</summary>
        public IReadOnlyList<SeasonReport> PastSeasons { get { return _pastSeasons; } }

        /// <summary>The last closed season, or null before the first turns.</summary>
        public SeasonReport LastSeason
        {
            get { return _pastSeasons.Count > 0 ? _pastSeasons[_pastSeasons.Count - 1] : null; }
        }

        /// <summary>The last closed year; null until one completes.</summary>
        public SeasonReport LastYear { get { return _hasLastYear ? _lastYear : null; } }

        private SeasonReport NewReport()
        {
            return new SeasonReport(Definitions.Resources.Count);
        }

        /// <summary>
        /// Brings the open season's growing figures up to where the village actually is: the
        /// days so far, the people in it, the stocks in hand.
        /// </summary>
        /// <remarks>
        /// What it gained and used is tallied as it happens, but the days, the people and the
        /// stocks are read off the village.
        /// </remarks>
        public void RefreshCurrentSeasonReport()
        {
            SeasonReport report = CurrentSeason;
            // The +1 counts today, which is still under way, unlike the closed count in
            // CloseSeasonReport.
            report.Days = Clock.Day - report.StartDay + 1;
            report.PopulationEnd = _evtador.Count;
            FillStocks(report.StockEnd);
        }

        private void FillStocks(float[] into)
        {
            IReadOnlyList<ResourceDef> resources = Definitions.Resources;
            for (int r = 0; r < resources.Count && r < into.Length; r++)
            {
                float total = 0f;
                for (int i = 0; i < _storages.Count; i++)
                {
                    total += _storages[i].Get(resources[r]);
                }

                into[r] = total;
            }
        }

        /// <summary>
        /// Opens a season's report at the day it begins, and counts its people and stocks at
        /// the opening.
        /// </summary>
        internal void StartSeasonReport()
        {
            // Keeps the past and free reports at four between them, so that closing a season
            // always finds a report to reuse.
            while (_pastSeasons.Count + _freeReports.Count < SeasonReportsKept)
            {
                _freeReports.Add(NewReport());
            }

            if (_lastYear == null)
            {
                _lastYear = NewReport();
            }

            SeasonReport report = CurrentSeason;
            report.Clear();
            report.Year = Year;
            report.Season = Season;
            report.StartDay = Clock.Day;
            report.PopulationStart = _evtador.Count;
            FillStocks(report.StockStart);

            // Every gain and every use from now is this season's.
            Production.Tally = report;
        }

        /// <summary>
        /// Closes the open season's report and steps to the next season. At most four seasons
        /// are kept; closing one while four are stored reuses the report of the season that
        /// has fallen away, so ending a year allocates nothing.
        /// </summary>
        internal void CloseSeasonReport()
        {
            SeasonReport report = CurrentSeason;
            // No +1 here, unlike RefreshCurrentSeasonReport. The season is closed on the day the
            // next one opens, so that day belongs to the next season. Example: a season that
            // started on day 10 and closes on day 25 counts 15 days.
            report.Days = Clock.Day - report.StartDay;
            report.PopulationEnd = _evtador.Count;
            FillStocks(report.StockEnd);

            SeasonReport filed;
            // Once four seasons are filed, the oldest report object is taken out and filled again.
            // Before that, one is taken from the free pool, which StartSeasonReport has kept
            // topped up.
            if (_pastSeasons.Count >= SeasonReportsKept)
            {
                filed = _pastSeasons[0];
                _pastSeasons.RemoveAt(0);
            }
            else
            {
                filed = _freeReports[_freeReports.Count - 1];
                _freeReports.RemoveAt(_freeReports.Count - 1);
            }

            // The open report is copied into the filed one rather than filed itself, because
            // StartSeasonReport clears and reuses CurrentSeason straight after.
            filed.CopyFrom(report);
            _pastSeasons.Add(filed);

            // The year total is built when winter closes. Only the four filed seasons are kept, so
            // a year's seasons must all still be on file at that moment.
            if (filed.Season == Season.Winter)
            {
                BuildYearReport(filed.Year);
            }

            // This must come after filing. It clears CurrentSeason and points Production.Tally at
            // it for the new season.
            StartSeasonReport();
        }

        /// <summary>
        /// Totals the filed seasons of the given year into the report of that year.
        /// </summary>
        private void BuildYearReport(int year)
        {
            // The one _lastYear object is cleared and refilled each year. It is never replaced.
            SeasonReport yearReport = _lastYear;
            _hasLastYear = true;
            yearReport.Clear();
            yearReport.Year = year;
            yearReport.IsYear = true;

            bool first = true;
            for (int i = 0; i < _pastSeasons.Count; i++)
            {
                SeasonReport s = _pastSeasons[i];
                if (s.Year != year)
                {
                    continue;
                }

                // The year opens with the stock and population of its first filed season and
                // closes with those of its last. Births, deaths, days, gains and uses are summed
                // over every season of the year.
                if (first)
                {
                    yearReport.StartDay = s.StartDay;
                    yearReport.PopulationStart = s.PopulationStart;
                    System.Array.Copy(s.StockStart, yearReport.StockStart, yearReport.StockStart.Length);
                    first = false;
                }

                yearReport.Days += s.Days;
                yearReport.Births += s.Births;
                yearReport.Deaths += s.Deaths;
                yearReport.Arrivals += s.Arrivals;
                yearReport.Departures += s.Departures;
                yearReport.PopulationEnd = s.PopulationEnd;
                System.Array.Copy(s.StockEnd, yearReport.StockEnd, yearReport.StockEnd.Length);
                for (int r = 0; r < yearReport.Gained.Length; r++)
                {
                    yearReport.Gained[r] += s.Gained[r];
                    yearReport.Used[r] += s.Used[r];
                }
            }
        }

        internal void CountBirth() { CurrentSeason.Births++; }
        internal void CountDeath() { CurrentSeason.Deaths++; }
        internal void CountArrivals(int count) { CurrentSeason.Arrivals += count; }
        internal void CountDeparture() { CurrentSeason.Departures++; }

        internal List<SeasonReport> PastSeasonList { get { return _pastSeasons; } }

        internal SeasonReport NewSeasonReport() { return NewReport(); }

        internal void RestoreSeasonReports(SeasonReport current, List<SeasonReport> past,
            SeasonReport lastYear)
        {
            _currentSeason = current;
            _pastSeasons.Clear();
            _pastSeasons.AddRange(past);
            _freeReports.Clear();
            // Refills the free pool so the four-report rule holds again after a load, whatever
            // number of past seasons was saved.
            while (_pastSeasons.Count + _freeReports.Count < SeasonReportsKept)
            {
                _freeReports.Add(NewReport());
            }

            _hasLastYear = lastYear != null;
            // A missing last year still gets a report object for BuildYearReport to fill.
            // _hasLastYear keeps LastYear null until a year has really closed.
            _lastYear = lastYear ?? NewReport();
            Production.Tally = current;
        }

        // Two seasons' worth of days.
        private float AnimalHuntDays
        {
            get { return 2f * System.Math.Max(1, Settings.SeasonLengthDays); }
        }

        /// <summary>
        /// How many villagers the village has counted at the end of each day since it began,
        /// oldest first; <see cref="PopulationHistoryStartDay"/> is the day the first count is for.
        /// </summary>
        public IReadOnlyList<int> PopulationHistory { get { return _populationHistory; } }

        /// <summary>The day <see cref="PopulationHistory"/>[0] belongs to.</summary>
        public int PopulationHistoryStartDay { get; private set; }

        /// <summary>
        /// Adds today's count to the village's population history.
        /// </summary>
        internal void RecordPopulation()
        {
            if (_populationHistory.Count == 0)
            {
                PopulationHistoryStartDay = Clock.Day;
            }

            _populationHistory.Add(_evtador.Count);
        }

        /// <summary>Puts the village's population history back where a saved game had it.</summary>
        internal void RestorePopulationHistory(int startDay, int[] counts)
        {
            _populationHistory.Clear();
            _populationHistory.AddRange(counts);
            PopulationHistoryStartDay = startDay;
        }

        /// <summary>What the village's fields, pens and food workplaces give out in one standard day, in <paramref name="season"/>.</summary>
        /// <remarks>
        /// <paramref name="food"/> limits the estimate to that food; null counts everything.
        /// </remarks>
        public float EstimatedFoodPerDay(ResourceDef food, Season season)
        {
            return Estimate(food, season, false);
        }

        /// <summary>
        /// What the village's fields, pens and food workplaces give out in nutrition in one
        /// standard day in <paramref name="season"/>.
        /// </summary>
        public float EstimatedNutritionPerDay(Season season)
        {
            return Estimate(null, season, true);
        }

        private float Estimate(ResourceDef food, Season season, bool nutrition)
        {
            float perDay = 0f;
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                if (building.IsUnderConstruction || building.Workers.Count == 0)
                {
                    continue;
                }

                if (building.Def.Farm != null)
                {
                    perDay += FarmEstimate(building, season, food, nutrition);
                }
                else if (building.Def.JobCategory == JobCategory.Food
                    && building.Def.HarvestNodeIds.Length > 0)
                {
                    perDay += ZoneEstimate(building, season, food, nutrition);
                }
            }

            return perDay;
        }

        /// <summary>
        /// What a harvesting building's staff gets out of its zone in a standard day: the supply,
        /// limited by how much the workers can harvest in their working time.
        /// </summary>
        private float ZoneEstimate(Building building, Season season, ResourceDef food, bool nutrition)
        {
            float supply = 0f;
            float harvested = 0f;
            int minutes = 0;
            IReadOnlyList<GridPos> zone = building.ZoneTiles;
            for (int i = 0; i < zone.Count; i++)
            {
                ResourceNode node = Map.GetNode(zone[i]);
                if (node == null || node.IsRemoved || !building.Harvests(node.Def))
                {
                    continue;
                }

                float supplied = NodeSupply(node, season);
                supply += supplied;
                if (food == null || node.Def.Resource == food)
                {
                    // The zone limit uses the supply of every node, but only the chosen food
                    // counts toward the result.
                    harvested += supplied * (nutrition ? node.Def.Resource.Nutrition : 1f);
                }

                // The slowest node in the zone sets the minutes for every harvest, which keeps the
                // estimate on the low side.
                minutes = System.Math.Max(minutes, node.HarvestMinutes);
            }

            if (minutes == 0 || supply <= 0f)
            {
                return 0f;
            }

            // Half of the working hours are counted as harvesting time. Example: work from 8 to 18
            // gives 300 minutes.
            float harvestMinutes = (Settings.WorkEndHour - Settings.WorkStartHour) * 60f * HarvestTimeShare;
            float able = building.Workers.Count * harvestMinutes / minutes;
            // Hands limit the yield. When the workers can take less than the zone supplies, the
            // harvest is scaled down by able over supply, and it never goes above the full supply.
            return harvested * System.Math.Min(1f, able / supply);
        }

        /// <summary>
        /// What a resource node supplies in a standard day of the given season, on average:
        /// a plant's regrowth, or for an animal its hunt and birth rate.
        /// </summary>
        private float NodeSupply(ResourceNode node, Season season)
        {
            if (!node.Def.IsMobile)
            {
                return node.RegrowthPerDay * node.Def.SeasonFactor(season);
            }

            if (node.IsKilled)
            {
                // A killed animal's remaining amount is spread over two seasons of hunting.
                return node.Amount / AnimalHuntDays;
            }

            if (node.IsYoung)
            {
                return 0f;
            }

            float[] seasons = Settings.AnimalBirthSeasons;
            float birth = Settings.AnimalBirthChancePerDay
                * ((seasons != null && (int)season < seasons.Length) ? seasons[(int)season] : 1f);
            // A living adult counts as a share of its herd hunted over two seasons, plus half its
            // birth chance. Example: a capacity of 10 over 60 hunt days with a birth chance of
            // 0.02 gives 10 × (1/60 + 0.01) ≈ 0.27 a day.
            return node.Capacity * (1f / AnimalHuntDays + birth * 0.5f);
        }

        /// <summary>What one building's hands give out in a standard day, in the given season.</summary>
        /// <remarks>
        /// The same estimate <see cref="EstimatedFoodPerDay"/> adds up over the village, for one
        /// place and one product. 0 for a building that gives out nothing, that <paramref name="resource"/>
        /// is not what it gives out, or that stands idle.
        /// </remarks>
        public float EstimatedHarvestPerDay(Building building, ResourceDef resource, Season season)
        {
            if (building == null || building.IsUnderConstruction || building.Workers.Count == 0)
            {
                return 0f;
            }

            if (building.Def.Farm != null)
            {
                return FarmEstimate(building, season, resource, false);
            }

            if (building.Def.HarvestNodeIds.Length > 0)
            {
                return ZoneEstimate(building, season, resource, false);
            }

            return 0f;
        }

        /// <summary>
        /// Whether the harvest a building is forecast to bring in shifts with the season: a
        /// farm, a building that goes out after living creatures, or one whose plants regrow
        /// at a different rate in some season than in spring.
        /// </summary>
        public bool HarvestVariesWithSeasons(BuildingDef def)
        {
            if (def == null)
            {
                return false;
            }

            if (def.Farm != null)
            {
                return true;
            }

            for (int i = 0; i < def.HarvestNodeIds.Length; i++)
            {
                NodeDef node = Definitions.Node(def.HarvestNodeIds[i]);
                if (node.IsMobile)
                {
                    return true;
                }

                if (node.RegrowthPerDay <= 0f)
                {
                    continue;
                }

                // Compares summer, autumn and winter against spring. Differences of 0.001 or less
                // are treated as equal.
                for (int season = 1; season < SimulationSettings.SeasonCount; season++)
                {
                    if (System.Math.Abs(node.SeasonFactor((Season)season)
                        - node.SeasonFactor(Season.Spring)) > 0.001f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// What a field puts out over one season. Nothing in winter, and in autumn the last
        /// growing days bring in nothing.
        /// </summary>
        public float FieldYieldPerSeason(Building farm, Season season)
        {
            CropSpec crop = farm == null || farm.Def.Farm == null || farm.Def.Farm.Field == null
                ? null : farm.Def.Farm.Field.Crop;
            if (crop == null || season == Season.Winter)
            {
                return 0f;
            }

            int days = System.Math.Max(1, Settings.SeasonLengthDays);
            if (season == Season.Autumn)
            {
                // In autumn, a crop sown in the last GrowthDays days cannot ripen. A growth time
                // longer than the season gives nothing.
                days = System.Math.Max(0, days - crop.GrowthDays);
            }

            // One harvest of Yield every GrowthDays + 1 days. Example: 30 days with Yield 4 and 5
            // growth days gives 30 × 4 / 6 = 20.
            return days * crop.Yield / (crop.GrowthDays + 1f);
        }

        /// <summary>
        /// What a farm's staff brings in in a standard day of the given season: the planted
        /// crop outside winter, and each pen's animals as far as the farm's hands can tend them.
        /// </summary>
        /// <remarks>
        /// The farm's hands are shared evenly between its fields and its pens.
        /// </remarks>
        private float FarmEstimate(Building farm, Season season, ResourceDef food, bool nutrition)
        {
            float perDay = 0f;
            List<Building> fields = farm.FieldList;
            CropSpec crop = farm.Def.Farm.Field.Crop;
            // The farm's chosen crop is used when there is one. The crop from the definition is
            // the fallback. Yield and growth time always come from the definition's crop.
            ResourceDef planted = FarmCrop(farm) ?? crop.Crop;
            if (season != Season.Winter && fields.Count > 0 && planted.IsFood
                && (food == null || planted == food))
            {
                perDay += fields.Count * crop.Yield / (crop.GrowthDays + 1f)
                    * (nutrition ? planted.Nutrition : 1f);
            }

            List<Building> pens = farm.PenList;
            if (pens.Count == 0)
            {
                return perDay;
            }

            float minutes = (Settings.WorkEndHour - Settings.WorkStartHour) * 60f * HarvestTimeShare;
            // Every field and pen takes an equal share of the farm's hands. The max with 1 guards
            // against dividing by zero.
            int tendable = System.Math.Max(1, fields.Count + pens.Count);
            for (int i = 0; i < pens.Count; i++)
            {
                Building pen = pens[i];
                HerdSpec herd = pen.Def.Herd;
                if (herd == null || pen.IsUnderConstruction)
                {
                    continue;
                }

                HerdProduct product = herd.ProductFor(pen.Specialty);
                if (food != null && product.Resource != food)
                {
                    continue;
                }

                // A pen gives out whatever is less: what its animals make, or what its share of
                // the hands can tend.
                float supply = System.Math.Min(pen.Animals * product.PerAnimalPerDay,
                    farm.Workers.Count * minutes / herd.MinutesPerOutput / tendable);
                if (!nutrition)
                {
                    perDay += supply;
                }
                else if (product.Resource.Category == ResourceCategory.Food)
                {
                    perDay += supply * product.Resource.Nutrition;
                }
            }

            return perDay;
        }

        /// <summary>
        /// Lists the resources that are running out, soonest first: each non-food resource on
        /// its own, and all food together counted in nutrition.
        /// </summary>
        public int ResourceShortages(List<ResourceShortage> into)
        {
            into.Clear();

            int days = Settings.ShortageAverageDays;

            float nutrition = 0f;
            float perDay = 0f;
            float used = 0f;
            IReadOnlyList<ResourceDef> resources = Definitions.Resources;
            for (int r = 0; r < resources.Count; r++)
            {
                ResourceDef resource = resources[r];
                float made = Production.AveragePerDay(resource, days, out _);
                float spent = Production.AverageUsedPerDay(resource, days, out _);
                float stock = Stockpile.Get(resource);

                if (resource.IsFood)
                {
                    // Food is counted by the nutrition each kind carries.
                    nutrition += stock * resource.Nutrition;
                    perDay += made * resource.Nutrition;
                    used += spent * resource.Nutrition;
                    continue;
                }

                AddShortage(into, resource, DaysUntilEmpty(stock, made, spent));
            }

            // The stretch over every kind of food at once.
            AddShortage(into, null, DaysUntilEmpty(nutrition, perDay, used));
            return into.Count;
        }

        /// <summary>
        /// How long a stock lasts at <paramref name="perDay"/> coming in against
        /// <paramref name="usedPerDay"/> going out; <see cref="float.MaxValue"/> where it is
        /// not going down.
        /// </summary>
        internal static float DaysUntilEmpty(float stock, float perDay, float usedPerDay)
        {
            // A stock is shown as running out only when use beats income by more than
            // ShortageMinimumLossPerDay. Anything flat or rising returns float.MaxValue, which is
            // never below the warning days, so AddShortage drops it.
            float lossPerDay = usedPerDay - perDay;
            if (lossPerDay <= ShortageMinimumLossPerDay)
            {
                return float.MaxValue;
            }

            // An empty or negative stock that is still losing counts as already out (0 days).
            // Example: a stock of 30 with 2 made and 5 used per day loses 3 a day, so it lasts 10
            // days.
            return stock > 0f ? stock / lossPerDay : 0f;
        }

        private void AddShortage(List<ResourceShortage> into, ResourceDef resource, float daysLeft)
        {
            if (daysLeft >= Settings.ShortageWarningDays)
            {
                return;
            }

            // Walks back from the end past every entry with more days left, so equal days keep
            // their order of arrival and the list stays sorted without a full sort.
            int i = into.Count;
            while (i > 0 && into[i - 1].DaysLeft > daysLeft)
            {
                i--;
            }

            into.Insert(i, new ResourceShortage(resource, daysLeft));
        }

        // The cleared radius around the life tree plus a margin.
        internal static int SiteMinCenterDistance(SimulationSettings settings)
        {
            // Five tiles are added beyond the rounded-up clear radius. Example: a radius of 6.2
            // gives 12.
            return (int)System.Math.Ceiling(settings.LifeTreeClearRadius) + 5;
        }

        /// <summary>
        /// Puts a reserved site in wherever a saved map lacks one, removing resource nodes in its
        /// way and keeping clear of building entries. Returns how many were placed.
        /// </summary>
        internal int PlaceMissingSites()
        {
            int placed = MapGenerator.PlaceReservedSites(Definitions, Map, Seed,
                SiteMinCenterDistance(Settings), RemoveNode, IsEntryTile);
            // The map version changes only when a site was actually placed.
            if (placed > 0)
            {
                MapVersion++;
            }

            return placed;
        }

        // Whether the tile is the entry of any building.
        private bool IsEntryTile(GridPos p)
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                if (_buildings[i].EntryTile == p)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>What stands on a reserved site (null while it is bare ground).</summary>
        public Building BuildingOnSite(ReservedSite site)
        {
            for (int y = site.Origin.Y; y < site.Origin.Y + site.Size; y++)
            {
                for (int x = site.Origin.X; x < site.Origin.X + site.Size; x++)
                {
                    GridPos p = new GridPos(x, y);
                    Building building;
                    // Returns the first building found on the site's tiles. Tiles that fall off
                    // the map are skipped.
                    if (Map.InBounds(p) && TryGetBuilding(Map.GetBuildingId(p), out building))
                    {
                        return building;
                    }
                }
            }

            return null;
        }

        /// <summary>The bare site of this kind that the request fits inside, if any.</summary>
        private ReservedSite FreeSiteHolding(SiteKind kind, GridPos origin, int width, int height)
        {
            IReadOnlyList<ReservedSite> sites = Map.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                if (sites[i].Kind != kind || !sites[i].Holds(origin, width, height))
                {
                    continue;
                }

                // A site that matches but already has a building on it is passed over, and the
                // search goes on to the next one.
                if (BuildingOnSite(sites[i]) == null)
                {
                    return sites[i];
                }
            }

            return null;
        }

        /// <summary>True when the footprint covers any part of a reserved site.</summary>
        private bool OverlapsSite(GridPos origin, int width, int height)
        {
            IReadOnlyList<ReservedSite> sites = Map.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                if (sites[i].Overlaps(origin, width, height))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
