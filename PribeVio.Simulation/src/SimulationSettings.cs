/*
 * Holds the tunable numbers of the simulation and derives schedule, calendar and festival answers
 * from them. The four day-schedule hours are stored as base values, and their public getters widen
 * the day evenly by half of NightShortening, while the Base* properties return the stored values
 * unchanged. The calendar helpers turn a day index into season, day of season and year, using
 * SeasonLengthDays with values below 1 treated as 1. The festival helpers combine a seven-day
 * weekday cycle with the festival hours. Clone makes a shallow copy, so the arrays and tables are
 * shared between copies.
 */
using PribeVio.Simulation.Data;
using System;

namespace PribeVio.Simulation
{
    public sealed class SimulationSettings
    {
        public const float MaxNightShortening = 4f;
        /// <summary>
        /// Divisor for the season cycle: SeasonOf, Next and DaysPerYear all wrap or multiply by it,
        /// so season indexes run from 0 to 3.
        /// </summary>
        public const int SeasonCount = 4;

        /// <summary>
        /// Raw schedule hours. The setters below write these fields directly, and the getters add
        /// the night shortening on top.
        /// </summary>
        private float _dawnHour = 6f;
        private float _duskHour = 21f;
        private float _workStartHour = 8f;
        private float _workEndHour = 18f;

        /// <summary>
        /// Hours taken off the night. Half of the value moves dawn and work start earlier, and the
        /// other half moves dusk and work end later. With 2, the defaults read as dawn 5, dusk 22,
        /// work 7 to 19.
        /// </summary>
        public float NightShortening { get; set; }

        private float HalfShortening
        {
            get { return NightShortening * 0.5f; }
        }

        /// <summary>
        /// Reading back does not return what was set when NightShortening is non-zero. Setting 6
        /// with a shortening of 2 reads back as 5.
        /// </summary>
        public float DawnHour
        {
            get { return _dawnHour - HalfShortening; }
            set { _dawnHour = value; }
        }

        public float DuskHour
        {
            get { return _duskHour + HalfShortening; }
            set { _duskHour = value; }
        }

        public float WorkStartHour
        {
            get { return _workStartHour - HalfShortening; }
            set { _workStartHour = value; }
        }

        public float WorkEndHour
        {
            get { return _workEndHour + HalfShortening; }
            set { _workEndHour = value; }
        }

        /// <summary>
        /// The stored hours, without the half-shortening shift that the getters above apply.
        /// </summary>
        public float BaseDawnHour { get { return _dawnHour; } }
        public float BaseDuskHour { get { return _duskHour; } }
        public float BaseWorkStartHour { get { return _workStartHour; } }
        public float BaseWorkEndHour { get { return _workEndHour; } }

        public bool UnlockAllBuildings { get; set; }
        public float ResearchCostIncreasePerDone { get; set; }
        /// <summary>
        /// When true, IsFestivalTime answers true for any day and hour. NextFestivalStartTick does
        /// not look at it.
        /// </summary>
        public bool EndlessFestival { get; set; }

        /// <summary>
        /// Half-open window from the end of work up to dusk: 18 to 21 with the defaults. The window
        /// is empty when work ends at or after dusk.
        /// </summary>
        public bool IsEveningGathering(float hour)
        {
            return hour >= WorkEndHour && hour < DuskHour;
        }

        /// <summary>
        /// Linear point inside the shifted work day. With the defaults, 8 + 0.75 × (18 − 8) gives
        /// 15.5.
        /// </summary>
        public float ArtistArtStartHour
        {
            get { return WorkStartHour + ArtistWorkShare * (WorkEndHour - WorkStartHour); }
        }

        /// <summary>
        /// Treats the ronde as a circle whose circumference is dancers × spacing, with the dancer
        /// count capped at RondeCircleMax (itself at least 1). The radius is that circumference
        /// over 2π, never below RondeMinRadius. With the defaults, 10 dancers give 10 / 6.28 ≈
        /// 1.59, so the result is 3. A count of zero or less also gives the minimum radius.
        /// </summary>
        public float RondeRadiusFor(int dancers)
        {
            return Math.Max(RondeMinRadius,
                Math.Min(dancers, Math.Max(1, RondeCircleMax)) * RondeSpacing / (2f * (float)Math.PI));
        }

        /// <summary>
        /// Radius of the largest possible ronde plus a margin: 3 + 1.5 = 4.5 with the defaults.
        /// </summary>
        public float LifeTreeClearRadius
        {
            get { return RondeRadiusFor(RondeCircleMax) + LifeTreeClearanceMargin; }
        }

        /// <summary>
        /// MemberwiseClone copies fields one level deep. Value settings are independent in the
        /// copy, but StarterCrates, AnimalBirthSeasons, FestivalWeekdays, Nature and ProductionGrid
        /// still point at the same objects until a property is given a new instance.
        /// SettingsOverrides.Check applies overrides to such a copy before validating it.
        /// </summary>
        public SimulationSettings Clone()
        {
            return (SimulationSettings)MemberwiseClone();
        }

        /// <summary>Retourne vrai la nuit (avant le lever ou à partir de la tombée du soir).</summary>
        public bool IsNight(float hour)
        {
            // Exact complement of the daylight span [DawnHour, DuskHour). With the defaults, hours
            // before 6 or from 21 onward are night.
            return hour < DawnHour || hour >= DuskHour;
        }

        /// <summary>
        /// Énergie au réveil le plus bas possible chez soi : ce que l'on perd sur les heures
        /// de jour, retranché du plein. 0 si la nuit à la maison ne suffit pas à le regagner.
        /// </summary>
        public float LowestEnergyAtHome()
        {
            // Night length is whatever is left of 24 hours once the daylight span is removed, so
            // 24 − nightHours on the next line equals DuskHour − DawnHour. Defaults: night is 24 −
            // 15 = 9 hours, and the day loss is 15 × 0.04 = 0.6.
            float nightHours = 24f - (DuskHour - DawnHour);
            float dayLoss = (24f - nightHours) * EnergyDecayPerHour;
            // The small tolerance stops float rounding from sending an exact break-even night to
            // 0. With the defaults, the night restores 9 × 0.15 = 1.35, which is enough, so the
            // method returns 1 − 0.6 = 0.4.
            if (nightHours * EnergyRestorePerHourAtHome + 0.0001f < dayLoss) return 0f;
            return Math.Max(0f, 1f - dayLoss);
        }

        /// <summary>Une saison dure autant de jours que le réglage le dit (au moins 1).</summary>
        private int SeasonDays
        {
            // The clamp keeps the calendar divisions below from dividing by zero when the setting
            // is 0 or negative.
            get { return SeasonLengthDays >= 1 ? SeasonLengthDays : 1; }
        }

        public int DaysPerYear
        {
            // 4 × 17 = 68 days with the defaults.
            get { return SeasonCount * SeasonDays; }
        }

        public Season SeasonOf(int day)
        {
            // Integer division gives the count of whole seasons elapsed, and the modulo wraps it
            // into the year. Day 40 gives 40 / 17 = 2, which is index 2. Day 70 gives 4, which
            // wraps to 0.
            return (Season)(day / SeasonDays % SeasonCount);
        }

        public int DayOfSeason(int day)
        {
            // Zero-based day within the current season: day 40 gives 40 % 17 = 6.
            return day % SeasonDays;
        }

        public int YearOf(int day)
        {
            // Zero-based year: day 40 is year 0, and day 70 is year 1 with 68-day years.
            return day / DaysPerYear;
        }

        public int DaysUntilWinter(int day)
        {
            // Zero during the winter season itself. Otherwise the result counts to the start of
            // season index 3 of the current year.
            if (SeasonOf(day) == Season.Winter) return 0;
            // Day 40 gives 51 − 40 = 11. Day 70 is day 2 of its year, so it gives 51 − 2 = 49.
            return 3 * SeasonDays - day % DaysPerYear;
        }

        public static Season Next(Season season)
        {
            // Wraps the last season back to index 0.
            return (Season)(((int)season + 1) % SeasonCount);
        }

        public bool IsFestivalDay(int day)
        {
            // Festivals follow a seven-day week that is independent of season and year length.
            // With {2, 6}, days 2, 6, 9, 13 and so on are festival days. Values outside 0 to 6
            // never match.
            int weekday = day % 7;
            foreach (int festivalDay in FestivalWeekdays)
            {
                if (festivalDay == weekday) return true;
            }
            return false;
        }

        public bool IsFestivalTime(int day, float hour)
        {
            // The && binds tighter than the ||, so an endless festival overrides both the day and
            // the hour checks. Otherwise the hour must fall within [FestivalStartHour,
            // FestivalEndHour).
            return EndlessFestival || IsFestivalDay(day) && hour >= FestivalStartHour && hour < FestivalEndHour;
        }

        public long NextFestivalStartTick(long tick)
        {
            // Treats 1440 ticks as one day and starts scanning from the day that contains the
            // tick. FestivalWeekdays must hold at least one value from 0 to 6 for a day to be
            // found.
            int day = (int)(tick / 1440L);
            while (true)
            {
                // The condition uses the festival's end, not its start, so a festival already
                // under way counts. The returned start can then be earlier than the given tick.
                if (IsFestivalDay(day) && Core.GameClock.TicksAt(day, FestivalEndHour) > tick)
                    return Core.GameClock.TicksAt(day, FestivalStartHour);
                day++;
            }
        }

        public bool IsWorkTime(float hour)
        {
            // Half-open, using the shifted hours: 8 to 18 with the defaults.
            return hour >= WorkStartHour && hour < WorkEndHour;
        }

        public bool IsCommuteOrWorkTime(float hour)
        {
            // Same end as work time, but it opens CommuteHours earlier, giving 7 to 18 with the
            // defaults.
            return hour >= WorkStartHour - CommuteHours && hour < WorkEndHour;
        }

        public float StartHour { get; set; } = 7f;
        public int StartingEvtador { get; set; } = 5;
        public string CenterBuildingId { get; set; } = "village_center";
        public string StarterCrateBuildingId { get; set; } = "starter_crate";

        /// <summary>
        /// One inner array per crate, listing what that crate holds. The defaults make three
        /// crates.
        /// </summary>
        public ResourceAmount[][] StarterCrates { get; set; } = new ResourceAmount[][]
        {
            new ResourceAmount[] { new ResourceAmount("wood", 72f) },
            new ResourceAmount[] { new ResourceAmount("stone", 10f) },
            new ResourceAmount[] { new ResourceAmount("berries", 40f), new ResourceAmount("meat", 20f) },
        };

        public float WalkTilesPerTick { get; set; } = 0.4f;
        public float GrassCost { get; set; } = 1f;
        public float ForestCost { get; set; } = 1.6f;
        public float PathCost { get; set; } = 0.8333333f;
        public float StonePathCost { get; set; } = 0.6666667f;
        public float OffPathRouteFactor { get; set; } = 1.6f;
        /// <summary>
        /// Also read by IsCommuteOrWorkTime, to open the commute window before work starts.
        /// </summary>
        public float CommuteHours { get; set; } = 1f;
        public float WalkSpeedSpread { get; set; } = 0.15f;
        public float ChildWalkFactor { get; set; } = 1.1f;
        public float ElderWalkFactor { get; set; } = 0.85f;
        public int ElderAgeDays { get; set; } = 65;
        public float ScheduleSpreadHours { get; set; } = 0.5f;
        public float AppetiteSpread { get; set; } = 0.05f;
        public float WalkPauseChancePerHour { get; set; } = 0.2f;
        public int WalkPauseMinMinutes { get; set; } = 3;
        public int WalkPauseMaxMinutes { get; set; } = 8;
        public int WanderRadius { get; set; } = 4;
        public int IdleWanderRadius { get; set; } = 8;
        public float IdleWalkSpeedFactor { get; set; } = 0.5f;
        public int IdleWanderPauseFactor { get; set; } = 2;
        public int WanderPauseMinTicks { get; set; } = 20;
        public int WanderPauseMaxTicks { get; set; } = 90;
        public int ZoneMaxDistance { get; set; } = 15;
        public int ZoneMaxSizeFactor { get; set; } = 2;
        public float CarryCapacity { get; set; } = 2f;
        public int DepositTicks { get; set; } = 3;
        public float ConstructionDeliveryShare { get; set; } = 0.7f;
        public int PickupTicks { get; set; } = 3;
        public float UpgradeMinCostPerCapacity { get; set; } = 1.25f;
        public int BuilderRange { get; set; } = 25;
        public float ConstructionWorkPerTick { get; set; } = 0.5f;
        public int MaxBuildersPerSite { get; set; } = 4;
        public float ConstructionTimePerLevel { get; set; } = 0.1f;
        public int ResourceSourceRange { get; set; } = 25;
        public float SurplusAboveFill { get; set; } = 0.5f;
        public float HaulerCapacityFactor { get; set; } = 3f;
        public float WheelWalkFactor { get; set; } = 1.25f;
        public float OxCartCapacityFactor { get; set; } = 5f;
        public float HaulerSurplusAboveFill { get; set; } = 0.25f;
        public float HaulerMinLoad { get; set; } = 1f;
        public int HaulerRange { get; set; } = 20;
        public int SameTypeDepositRange { get; set; } = 10;
        public float HaulerBalanceMinFillGap { get; set; } = 0.2f;
        public float HaulerBalanceMinLoads { get; set; } = 1f;
        public bool ReserveFestivalGround { get; set; } = true;
        public float ShortageWarningDays { get; set; } = 2f;
        public int ShortageAverageDays { get; set; } = 2;
        public int MealTicks { get; set; } = 15;
        public float SatietyDecayPerHour { get; set; } = 0.04f;
        public float EatBelowSatiety { get; set; } = 0.45f;
        public float HungerIconBelowSatiety { get; set; } = 0.15f;
        public int HungerIconAfterMinutes { get; set; } = 1440;
        public float SatietyAfterMeal { get; set; } = 0.9f;
        /// <summary>
        /// Used together with EnergyRestorePerHourAtHome by LowestEnergyAtHome, and scaled there by
        /// the daylight hours.
        /// </summary>
        public float EnergyDecayPerHour { get; set; } = 0.04f;
        public float EnergyRestorePerHourAtHome { get; set; } = 0.15f;
        public float EnergyRestorePerHourOutside { get; set; } = 0.08f;
        public float TiredBelowEnergy { get; set; } = 0.2f;
        public float RestedFromEnergy { get; set; } = 0.2f;
        public int TiredAfterLowEnergyDays { get; set; } = 2;
        public float TiredWalkSpeedFactor { get; set; } = 0.8f;
        public float TiredWorkSlowdown { get; set; } = 0.25f;
        public float HappinessBase { get; set; } = 0.05f;
        public float HappinessHomeWeight { get; set; } = 0.35f;
        public float HappinessFoodWeight { get; set; } = 0.2f;
        public float HappinessRestWeight { get; set; } = 0.1f;
        public float HappinessVarietyWeight { get; set; } = 0.15f;
        public float HappinessSocialWeight { get; set; } = 0.15f;
        public float HappinessBoredomPenalty { get; set; } = 0.15f;
        public float BoredomPerHour { get; set; } = 0.15f;
        public float BoredomCoupleFactor { get; set; } = 0.5f;
        public float OutOfRoomBoredomFactor { get; set; } = 0.5f;
        public float BoredomReliefPerHour { get; set; } = 0.3f;
        public int BoredDaysBeforeDeparture { get; set; } = 10;
        public float HungryBelowSatiety { get; set; } = 0.25f;
        public int HungryDaysBeforeDeparture { get; set; } = 5;
        public int ThirstDaysBeforeDeath { get; set; } = 5;
        public float ArtistBirthChance { get; set; } = 0.12f;
        public float ArtistFromBoredomThreshold { get; set; } = 0.8f;
        public float ArtistFromBoredomChancePerDay { get; set; } = 0.2f;
        /// <summary>
        /// Fraction of the shifted work day after which ArtistArtStartHour falls. A value of 0
        /// gives work start, and 1 gives work end.
        /// </summary>
        public float ArtistWorkShare { get; set; } = 0.75f;
        public int ArtStageRadius { get; set; } = 6;
        public int ArtRadius { get; set; } = 4;
        public float ArtEnjoymentDecayPerHour { get; set; } = 0.3f;
        public float ArtBoredomReliefPerHour { get; set; } = 0.2f;
        public float HappinessArtWeight { get; set; } = 0.1f;
        public float HappinessWattleWinterWeight { get; set; } = 0.05f;
        public float HeatingWoodPerMimo { get; set; } = 1f;
        public int PotteryWearDays { get; set; } = 5;
        public int ClothWearDays { get; set; } = 17;
        public float HeatingClothSaving { get; set; } = 0.25f;
        public float HeatingWattleSaving { get; set; } = 0.25f;
        public float CharcoalHeatingWood { get; set; } = 3f;
        public float HappinessComfortPerLevel { get; set; } = 0.03f;
        public int TradeOffersLevel1 { get; set; } = 2;
        public int TradeOffersLevel2 { get; set; } = 4;
        public int TradeOffersLevel3 { get; set; } = 6;
        public float TradeLoadLevel1 { get; set; } = 20f;
        public float TradeLoadLevel2 { get; set; } = 40f;
        public float TradeLoadLevel3 { get; set; } = 60f;
        public int TradeReturnDaysLevel1 { get; set; } = 6;
        public int TradeReturnDaysLevel2 { get; set; } = 5;
        public int TradeReturnDaysLevel3 { get; set; } = 4;
        public float TradeCarryLoad { get; set; } = 10f;
        public int TradeCarryMaxMinutes { get; set; } = 1440;
        public float ParcelTravelDays { get; set; } = 3f;
        public float TradeWinterDelayFactor { get; set; } = 1.5f;
        public int TradeLoadingMinutes { get; set; } = 120;
        public int TradeLandingMinutes { get; set; } = 60;
        public int SchoolPupilsPerTeacher { get; set; } = 8;
        public float SchoolKnowledgePerPupil { get; set; } = 0.5f;
        public int SchoolDaysToEducate { get; set; } = 5;
        public float EducatedWorkBonus { get; set; } = 0.1f;
        public float BathsCharcoalPerDay { get; set; } = 2f;
        public float BathsRestBonus { get; set; } = 0.25f;
        public float HappinessBathsWeight { get; set; } = 0.03f;
        public float InnArrivalBonus { get; set; } = 0.5f;
        public float HappinessInnWeight { get; set; } = 0.03f;
        public int ToolWearDays { get; set; } = 17;
        public float ToolsWorkBonus { get; set; } = 0.15f;
        public float UpgradedHarvestBonus { get; set; } = 0.75f;
        public float HappinessPotteryWeight { get; set; } = 0.05f;
        public float HappinessBeautyWeight { get; set; } = 0.05f;
        public float HappinessStorytellerWeight { get; set; } = 0.05f;
        public int EvtadorPerStoryteller { get; set; } = 20;
        public float HappinessTalesWeight { get; set; } = 0.03f;
        public float CampfireWoodPerHour { get; set; } = 0.25f;
        public float HappinessCampfireLitWeight { get; set; } = 0.1f;
        public float HappinessCampfireUnlitWeight { get; set; } = 0.01f;
        public float CampfireEnjoymentDecayPerHour { get; set; } = 0.04f;
        public float CampfireVolunteerSpeedFactor { get; set; } = 0.65f;
        public float KnowledgeSecondsPerPointPlaying { get; set; } = 90f;
        public float KnowledgeSecondsPerPointAway { get; set; } = 900f;
        public float ResearchDaysFirstStage { get; set; } = 3f;
        public float ResearchDaysPerStage { get; set; } = 1f;
        public float ResearchDaysAge { get; set; } = 8f;
        public float StoneToolsHarvestBonus { get; set; } = 0.15f;
        public bool ResearchNeedsBuildings { get; set; } = true;
        public int BronzeAgeMinPopulation { get; set; } = 30;
        public int AdviceMidSeasonDay { get; set; } = 8;
        public int AdviceMinOpenJobs { get; set; } = 3;
        public int AdviceMinElders { get; set; } = 3;
        public int AdviceMinLonely { get; set; } = 3;
        public int AdvancedAgeMinPopulation { get; set; } = 60;
        public int AdvancedAgeMinBalloonTrips { get; set; } = 5;
        public float SocialFriendsShare { get; set; } = 0.6f;
        public int FriendsForFullSocial { get; set; } = 3;
        public float HappinessResponsePerHour { get; set; } = 0.25f;
        public int SocialIntervalTicks { get; set; } = 10;
        public float AffinityHomePerHour { get; set; } = 0.4f;
        public float AffinityWorkPerHour { get; set; } = 0.4f;
        public float AffinityWanderPerHour { get; set; } = 0.3f;
        public float AffinityFestivalPerHour { get; set; } = 2f;
        public int MeetRadius { get; set; } = 2;
        public float AffinityDecayPerDay { get; set; } = 1f;
        public float FriendThreshold { get; set; } = 40f;
        public float FriendLossThreshold { get; set; } = 30f;
        public float CoupleThreshold { get; set; } = 80f;
        public float CoupleChancePerDay { get; set; } = 0.15f;
        public float MigrantGroupAffinity { get; set; } = 20f;
        public float FamilyAffinity { get; set; } = 35f;
        public float HouseholdJoinThreshold { get; set; } = 85f;
        public float HouseholdJoinChancePerDay { get; set; } = 0.1f;
        public int ChildhoodDays { get; set; } = 10;
        public int LifespanMinDays { get; set; } = 80;
        public int LifespanMaxDays { get; set; } = 95;
        public float DeathHour { get; set; } = 9f;
        public int MourningMinutes { get; set; } = 120;
        public int MourningReturnMaxMinutes { get; set; } = 120;
        public int NewcomerMinAgeDays { get; set; } = 15;
        public int NewcomerMaxAgeDays { get; set; } = 45;
        public int FounderMaxAgeDays { get; set; } = 45;
        public int FounderMinAgeDays { get; set; } = 15;
        public float MoonHarvestMin { get; set; } = 0.75f;
        public float MoonHarvestMax { get; set; } = 1.25f;
        public float PrimaryHarvestFactor { get; set; } = 1.25f;
        public float SecondaryHarvestFactor { get; set; } = 0.85f;
        /// <summary>
        /// Reference-type settings: a Clone shares these instances with the original.
        /// </summary>
        public NatureTable Nature { get; set; } = new NatureTable();
        public ProductionTable ProductionGrid { get; set; } = new ProductionTable();
        public int TreeSpreadDays { get; set; } = 20;
        public int TreeSpreadMaxNearby { get; set; } = 4;
        public int TreeSpreadMaxPerDay { get; set; } = 2;
        public int MemorialTreesPlanted { get; set; } = 3;
        public int MemorialTreesGrown { get; set; } = 5;
        public int MemorialTreesRadius { get; set; } = 10;
        public int AnimalStepMinutes { get; set; } = 30;
        public float AnimalStepChance { get; set; } = 0.35f;
        public int AnimalGrowDays { get; set; } = 10;
        public float AnimalBirthChancePerDay { get; set; } = 0.08f;
        /// <summary>
        /// Four factors, one per season index, matching SeasonCount.
        /// </summary>
        public float[] AnimalBirthSeasons { get; set; } = new float[] { 1.5f, 0.75f, 1.5f, 0.3f };
        public float AnimalSeasonPull { get; set; } = 0.6f;
        public int AnimalWaterRange { get; set; } = 2;
        public int AnimalCarcassDays { get; set; } = 3;
        public int AnimalHerdRadius { get; set; } = 4;
        public int AnimalHerdMax { get; set; } = 5;
        public float AnimalMaxPerLandTile { get; set; } = 0.02f;
        /// <summary>
        /// Read through SeasonDays, so values below 1 behave as 1.
        /// </summary>
        public int SeasonLengthDays { get; set; } = 17;
        public bool TutorialHelp { get; set; } = true;
        public int HomeMoveMinGain { get; set; } = 4;
        public int TutorialHelpDelayHours { get; set; } = 3;
        public int TutorialHelpCooldownHours { get; set; } = 12;
        public float TutorialHelpCrateMax { get; set; } = 15f;
        public int TutorialHelpMigrantsMax { get; set; } = 3;
        /// <summary>
        /// Compared with day % 7 by IsFestivalDay, so only values from 0 to 6 can ever match.
        /// </summary>
        public int[] FestivalWeekdays { get; set; } = new int[] { 2, 6 };
        public int WinterWarningDays { get; set; } = 2;
        public float ChillPerHour { get; set; } = 0.1f;
        public float ChillReliefPerHour { get; set; } = 0.05f;
        public float WinterOutsideRestFactor { get; set; } = 0.5f;
        public float HappinessColdPenalty { get; set; } = 0.2f;
        public float WinterHungerBelowSatiety { get; set; } = 0.25f;
        public float WinterHungerBoredomFactor { get; set; } = 2f;
        public float WinterHungerGloomFactor { get; set; } = 2f;
        public float CraftKeepInputInVillage { get; set; } = 10f;
        public float CraftInputCapacity { get; set; } = 10f;
        public float HerdOutputBufferDays { get; set; } = 2f;
        public float AutoJobFoodFirstDays { get; set; } = 3f;
        /// <summary>
        /// The festival window is half-open: FestivalEndHour itself is no longer festival time.
        /// </summary>
        public float FestivalStartHour { get; set; } = 19f;
        public float FestivalEndHour { get; set; } = 22f;
        public float RondeSpacing { get; set; } = 1f;
        public float RondeMinRadius { get; set; } = 3f;
        /// <summary>
        /// Caps the dancer count in RondeRadiusFor, and sets the size of the largest ronde used by
        /// LifeTreeClearRadius.
        /// </summary>
        public int RondeCircleMax { get; set; } = 10;
        public float LifeTreeClearanceMargin { get; set; } = 1.5f;
        public float RondeDegreesPerTick { get; set; } = 2f;
        public float HeartMaxIntervalTicks { get; set; } = 30f;
        public float HeartMinIntervalTicks { get; set; } = 8f;
        public float BirthHappinessThreshold { get; set; } = 0.7f;
        public float HappyHouseholdThreshold { get; set; } = 0.7f;
        public float HappyHouseholdBirthChance { get; set; } = 0.5f;
        public int GuaranteedBirthFestivals { get; set; } = 2;
        public int SmallVillagePopulation { get; set; } = 8;
        public float SmallVillageBirthHappinessThreshold { get; set; } = 0.6f;
        public float ArrivalHappinessThreshold { get; set; } = 0.55f;
        public float ArrivalChancePerDay { get; set; } = 0.35f;
        public int MaxArrivalGroup { get; set; } = 3;
        public float DepartureHappinessThreshold { get; set; } = 0.3f;
        public int UnhappyDaysBeforeDeparture { get; set; } = 3;
        public int MaxOfflineDays { get; set; } = 7;
    }
}
