/*
 * Holds one villager's state, nearly all of it set through internal setters by simulation code in
 * the same assembly, while flags such as IsBored, IsMoving, HasArrived and Action are worked out
 * from those fields on every read. MoodBreakdown.Of turns a mimo and the settings into one
 * contribution per mood effect, and Target is their sum with a floor at zero. MoodFactor pairs one
 * contribution with the settings weight it is measured against. MimoSheet takes one snapshot of a
 * mimo for the inspector and sets a trend by comparing happiness with that target.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>A villager: its needs, mood, home, job, friends and movement on the grid.</summary>
    public sealed class Mimo
    {
        /// <summary>
        /// Both limits are inclusive: IsBored and IsShivering compare with &gt;=, so a Boredom or
        /// Chill of exactly 0.3 already counts.
        /// </summary>
        public const float BoredThreshold = 0.3f;
        public const float ShiverThreshold = 0.3f;

        /// <summary>
        /// Tiles kept for performing, sitting at a campfire and dancing. IsPerforming and
        /// IsAtCampfire only hold when Tile equals ArtSpot or CampfireSpot, so arriving at any
        /// other tile does not count.
        /// </summary>
        internal GridPos ArtSpot;
        internal bool HasArtSpot;
        internal int CampfireSeat;
        internal GridPos CampfireSpot;
        internal GridPos DanceTile;
        internal float HeartProgress;
        /// <summary>
        /// Drives Action, HasWorkTask and IsCarting; WorkStep.None means no task is under way.
        /// </summary>
        internal WorkStep WorkStep;
        internal GridPos WorkTarget;
        internal int StepTicks;
        internal float HarvestProgress;
        internal int MealTicksLeft;
        internal ResourceDef TaskResource;
        internal float TaskAmount;
        /// <summary>
        /// Index of the next pending tile in Path. IsMoving stays true while it is below
        /// Path.Count, and RemainingPathCount is the gap between the two.
        /// </summary>
        internal int PathIndex;
        internal bool IsWandering;
        internal int WanderPauseTicks;

        public float Satiety { get; internal set; } = 0.8f;

        public float Energy { get; internal set; } = 0.8f;

        /// <summary>Happiness, in 0..1.</summary>
        public float Happiness { get; internal set; } = 0.5f;

        public float LowestEnergyToday { get; internal set; } = 1f;

        /// <summary>The mimo's place in its festival ring, -1 when it has none.</summary>
        public int DanceSlot { get; internal set; } = -1;

        internal int SocialSlot = -1;
        internal readonly List<GridPos> Path = new List<GridPos>(128);
        internal int PathMapVersion = -1;

        /// <summary>
        /// Only the identity and age are set here, so every other member starts at its declared
        /// default: Satiety and Energy 0.8, Happiness 0.5, DanceSlot -1, and no home or workplace.
        /// </summary>
        public Mimo(int id, string name, int ageDays, LifeStage stage)
        {
            Id = id;
            Name = name;
            AgeDays = ageDays;
            Stage = stage;
        }

        public int Id { get; }

        public string Name { get; }

        public LifeStage Stage { get; internal set; }

        public bool IsAdult => Stage == LifeStage.Adult;

        internal bool WantsAutoJob { get; set; }

        public int AgeDays { get; internal set; }

        public int LowEnergyDays { get; internal set; }

        public bool IsTired { get; internal set; }

        public Building Home { get; internal set; }

        /// <summary>The mimo's job-role building, null when out of work.</summary>
        public Building Workplace { get; internal set; }

        /// <summary>The building a temporary worker was lent from.</summary>
        public Building LentFrom { get; internal set; }

        public bool IsTemporaryWorker => LentFrom != null;

        public MimoActivity Activity { get; internal set; }

        public int FoodGroupsToday { get; internal set; }

        public int FoodGroupsYesterday { get; internal set; }

        public int UnhappyDays { get; internal set; }

        public float Boredom { get; internal set; }

        public int BoredDays { get; internal set; }

        public int HungryDays { get; internal set; }

        public int ThirstyDays { get; internal set; }

        /// <summary>
        /// All four conditions must hold, so a child, a worker or a busy mimo is never bored. For
        /// example, an idle adult with no workplace and Boredom 0.3 is bored, but with Boredom 0.29
        /// it is not.
        /// </summary>
        public bool IsBored => IsAdult && Workplace == null && Boredom >= BoredThreshold && Activity == MimoActivity.Idle;

        public float Chill { get; internal set; }

        public bool HasWarmHome { get; internal set; }

        public int HomeLevel { get; internal set; }

        public bool NearBaths { get; internal set; }

        public bool NearInn { get; internal set; }

        public int SchoolDays { get; internal set; }

        public int PotteryUntilDay { get; internal set; }

        public int ClothUntilDay { get; internal set; }

        /// <summary>
        /// The until-day is exclusive. With ClothUntilDay 10 the mimo is dressed through day 9 and
        /// not on day 10; the default of 0 means it is not dressed on any day from 0 on.
        /// </summary>
        public bool IsDressedOn(int day)
        {
            return day < ClothUntilDay;
        }

        public int ToolsUntilDay { get; internal set; }

        /// <summary>
        /// Same exclusive bound as clothing: tools count only for days before ToolsUntilDay.
        /// </summary>
        public bool HasToolsOn(int day)
        {
            return day < ToolsUntilDay;
        }

        public bool HasPottery { get; internal set; }

        public bool LivesNearMonument { get; internal set; }

        public float TalesMood { get; internal set; }

        public bool IsShivering => Chill >= ShiverThreshold;

        public ArtKind Art { get; internal set; }

        public bool IsArtist => Art != ArtKind.None;

        /// <summary>
        /// Needs the Performing activity, a stop on the destination, and that tile being the art
        /// spot; a performer still walking there does not count.
        /// </summary>
        public bool IsPerforming => Activity == MimoActivity.Performing && HasArrived && Tile == ArtSpot;

        public float ArtEnjoyment { get; internal set; }

        public Building Campfire { get; internal set; }

        public bool IsAtCampfire => Campfire != null && HasArrived && Tile == CampfireSpot;

        public float CampfireEnjoyment { get; internal set; }

        public bool CampfireWasLit { get; internal set; }

        public MimoTraits Traits { get; internal set; }

        /// <summary>
        /// A mask test. If the argument combines several flags, the result is true as soon as any
        /// one of them is set.
        /// </summary>
        public bool HasTrait(MimoTraits trait)
        {
            return (Traits & trait) != 0;
        }

        public int FriendCount { get; internal set; }

        public Household Household { get; internal set; }

        public Household ParentHousehold { get; internal set; }

        /// <summary>The gathering building whose festival ring the mimo dances in.</summary>
        public Building GatherPlace { get; internal set; }

        public float DanceAngle { get; internal set; }

        public bool IsDancing { get; internal set; }

        public ResourceDef CarriedResource { get; internal set; }

        public float CarriedAmount { get; internal set; }

        public ResourceNode TargetNode { get; internal set; }

        public Building DepositPlace { get; internal set; }

        public Building PickupPlace { get; internal set; }

        public Building ConstructionSite { get; internal set; }

        public bool IsHauler => Workplace != null && Workplace.Def.IsHaulerBase;

        /// <summary>
        /// A hauler counts as carting while it holds any amount or has any work step under way,
        /// even before it picks anything up.
        /// </summary>
        public bool IsCarting => IsHauler && (CarriedAmount > 0f || WorkStep != WorkStep.None);

        public Building MealPlace { get; internal set; }

        public bool IsWaitingForFood { get; internal set; }

        public int StarvingMinutes { get; internal set; }

        public bool ShowsHungerIcon { get; internal set; }

        /// <summary>
        /// A mimo employed at a food building waits for food at work instead, so only the others
        /// wait at home.
        /// </summary>
        public bool WaitsAtHome => IsWaitingForFood && !WorksAtFood;

        public bool WorksAtFood => IsAdult && Workplace != null && Workplace.Def.JobCategory == JobCategory.Food;

        /// <summary>The coarse display action, unified for animation.</summary>
        public MimoAction Action
        {
            // The checks run in priority order. Walking beats everything, so a mimo with meal
            // ticks left that is still moving shows Walking, and Harvesting and Processing both
            // show as Harvesting.
            get
            {
                if (IsMoving)
                {
                    return MimoAction.Walking;
                }

                if (MealTicksLeft > 0)
                {
                    return MimoAction.Eating;
                }

                if (WorkStep == WorkStep.Harvesting || WorkStep == WorkStep.Processing)
                {
                    return MimoAction.Harvesting;
                }

                if (WorkStep == WorkStep.Depositing)
                {
                    return MimoAction.Depositing;
                }

                if (WorkStep == WorkStep.PickingUp)
                {
                    return MimoAction.PickingUp;
                }

                if (WorkStep == WorkStep.Constructing)
                {
                    return MimoAction.Constructing;
                }

                return MimoAction.None;
            }
        }

        internal bool HasWorkTask => WorkStep != WorkStep.None;

        public GridPos Tile { get; internal set; }

        public GridPos NextTile { get; internal set; }

        public float StepProgress { get; internal set; }

        public GridPos Destination { get; internal set; }

        public bool IsDestinationUnreachable { get; internal set; }

        /// <summary>
        /// True both between two tiles (NextTile differs from Tile) and while path steps remain, so
        /// a mimo counts as moving until it finishes its last step.
        /// </summary>
        public bool IsMoving => NextTile != Tile || PathIndex < Path.Count;

        /// <summary>
        /// A mimo that stopped short of its destination, for example when the destination is
        /// unreachable, is stationary but has not arrived.
        /// </summary>
        public bool HasArrived => !IsMoving && Tile == Destination;

        public int RemainingPathCount => Path.Count - PathIndex;

        /// <summary>
        /// The index counts from the current PathIndex, so 0 is the next pending tile; it must be
        /// below RemainingPathCount to stay inside Path.
        /// </summary>
        public GridPos RemainingPathTile(int index)
        {
            return Path[PathIndex + index];
        }

        /// <summary>
        /// Accepts null and returns false; otherwise it needs the mimo to have arrived, with its
        /// tile on the building's entry tile.
        /// </summary>
        internal bool IsAt(Building building)
        {
            return building != null && HasArrived && Tile == building.EntryTile;
        }
    }

    /// <summary>How a mimo's mood target breaks down, effect by effect.</summary>
    public struct MoodBreakdown
    {
        public float Base;
        public float Home;
        public float Food;
        public float Rest;
        public float Variety;
        public float Social;
        public float Art;
        public float Beauty;
        public float Boredom;
        public float Cold;
        public float Campfire;
        public float Tales;
        public float Pottery;
        public float Baths;
        public float Inn;

        /// <summary>
        /// Penalties such as Boredom and Cold are stored as negative numbers. The sum has a floor
        /// at 0 but no ceiling, so it can go above 1.
        /// </summary>
        public float Target => Math.Max(0f, Base + Home + Food + Rest + Variety + Social + Art + Beauty + Boredom + Cold + Campfire + Tales + Pottery + Baths + Inn);

        /// <summary>What every known effect does to a mimo, each on its own on top of the plain base.</summary>
        public static MoodBreakdown Of(SimulationSettings settings, Mimo mimo)
        {
            // Home adds three parts: having a home, a warm home, and one comfort step for each
            // level above 1. HomeLevel 3 gives two steps; levels 0 and 1 give none. Food and Rest
            // reach full weight at 0.3, so a Satiety of 0.15 gives half the food weight.
            MoodBreakdown factors = new MoodBreakdown
            {
                Base = settings.HappinessBase,
                Home = (mimo.Home != null ? settings.HappinessHomeWeight : 0f)
                    + (mimo.HasWarmHome ? settings.HappinessWattleWinterWeight : 0f)
                    + (settings.HappinessComfortPerLevel * Math.Max(0, mimo.HomeLevel - 1)),
                Beauty = mimo.LivesNearMonument ? settings.HappinessBeautyWeight : 0f,
                Food = settings.HappinessFoodWeight * Clamp01(mimo.Satiety / 0.3f),
                Rest = settings.HappinessRestWeight * Clamp01(mimo.Energy / 0.3f)
            };

            // Food groups are bits, and today's and yesterday's groups are merged so a group eaten
            // on both days counts once. One kind gives 0, two give a third of the weight, and four
            // or more give all of it.
            int foodKinds = CountBits(mimo.FoodGroupsToday | mimo.FoodGroupsYesterday);
            factors.Variety = settings.HappinessVarietyWeight * Clamp01((foodKinds - 1) / 3f);

            // The family counts on its own even alone: one with no friend yet still takes part in family moments
            float circle = Clamp01(mimo.FriendCount / (float)settings.FriendsForFullSocial);
            // Example: with SocialFriendsShare 0.6, FriendsForFullSocial 4, two friends and a
            // household, this gives 0.6 × 0.5 + 0.4 × 1 = 0.7.
            float social = (settings.SocialFriendsShare * circle)
                + ((1f - settings.SocialFriendsShare) * (mimo.Household != null ? 1f : 0f));
            factors.Social = settings.HappinessSocialWeight * social;
            factors.Art = settings.HappinessArtWeight * mimo.ArtEnjoyment;
            // Negated so that Target subtracts these penalties.
            factors.Boredom = -(settings.HappinessBoredomPenalty * mimo.Boredom);
            factors.Cold = -(settings.HappinessColdPenalty * mimo.Chill);
            // Enjoyment is weighted differently depending on whether the campfire was lit.
            float campfireGain = mimo.CampfireWasLit ? settings.HappinessCampfireLitWeight : settings.HappinessCampfireUnlitWeight;
            factors.Campfire = campfireGain * mimo.CampfireEnjoyment;
            factors.Tales = mimo.TalesMood;
            factors.Pottery = mimo.HasPottery ? settings.HappinessPotteryWeight : 0f;
            factors.Baths = mimo.NearBaths ? settings.HappinessBathsWeight : 0f;
            factors.Inn = mimo.NearInn ? settings.HappinessInnWeight : 0f;
            return factors;
        }

        /// <summary>One effect's own contribution, whatever it is — for code that walks the lists.</summary>
        public float Get(MoodFactorKind kind)
        {
            // Any kind not listed here, including one added later, returns 0.
            switch (kind)
            {
                case MoodFactorKind.Home: return Home;
                case MoodFactorKind.Food: return Food;
                case MoodFactorKind.Rest: return Rest;
                case MoodFactorKind.Variety: return Variety;
                case MoodFactorKind.Social: return Social;
                case MoodFactorKind.Art: return Art;
                case MoodFactorKind.Beauty: return Beauty;
                case MoodFactorKind.Boredom: return Boredom;
                case MoodFactorKind.Cold: return Cold;
                case MoodFactorKind.Campfire: return Campfire;
                case MoodFactorKind.Tales: return Tales;
                case MoodFactorKind.Pottery: return Pottery;
                case MoodFactorKind.Baths: return Baths;
                case MoodFactorKind.Inn: return Inn;
                default: return 0f;
            }
        }

        /// <summary>The most an effect can ever give: its weight in the settings. 0 means nothing sets it apart.</summary>
        public static float PotentialOf(SimulationSettings settings, MoodFactorKind kind)
        {
            // Boredom and Cold fall to the default 0, so their Shortfall is their penalty turned
            // positive. Campfire is measured against the lit weight, and Tales against the
            // storyteller and tales weights added together. Home is measured only against the home
            // weight, while its contribution can also include the warm-home and comfort parts, so
            // its Shortfall can be negative.
            switch (kind)
            {
                case MoodFactorKind.Home: return settings.HappinessHomeWeight;
                case MoodFactorKind.Food: return settings.HappinessFoodWeight;
                case MoodFactorKind.Rest: return settings.HappinessRestWeight;
                case MoodFactorKind.Variety: return settings.HappinessVarietyWeight;
                case MoodFactorKind.Social: return settings.HappinessSocialWeight;
                case MoodFactorKind.Art: return settings.HappinessArtWeight;
                case MoodFactorKind.Beauty: return settings.HappinessBeautyWeight;
                case MoodFactorKind.Campfire: return settings.HappinessCampfireLitWeight;
                case MoodFactorKind.Tales: return settings.HappinessStorytellerWeight + settings.HappinessTalesWeight;
                case MoodFactorKind.Pottery: return settings.HappinessPotteryWeight;
                case MoodFactorKind.Baths: return settings.HappinessBathsWeight;
                case MoodFactorKind.Inn: return settings.HappinessInnWeight;
                default: return 0f;
            }
        }

        /// <summary>One effect's own numbers: what it gives and how much it could give.</summary>
        public MoodFactor Factor(SimulationSettings settings, MoodFactorKind kind)
        {
            // Combines the stored contribution with the settings weight for the same kind.
            return new MoodFactor(kind, Get(kind), PotentialOf(settings, kind));
        }

        private static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }

        private static int CountBits(int value)
        {
            // Each pass clears the lowest set bit, so the loop runs once per set bit: 0b1011 takes
            // three passes and returns 3.
            int count = 0;
            while (value != 0)
            {
                value &= value - 1;
                count++;
            }

            return count;
        }
    }

    /// <summary>
    /// One effect on a mimo's mood: what it gives it right now, and the most it could ever give — the
    /// difference between the two is what that effect costs today, whatever its weight is. Read it from
    /// <see cref="MoodBreakdown.Factor"/>.
    /// </summary>
    public readonly struct MoodFactor
    {
        public MoodFactor(MoodFactorKind kind, float contribution, float potential)
        {
            Kind = kind;
            Contribution = contribution;
            Potential = potential;
        }

        /// <summary>Which effect this is.</summary>
        public MoodFactorKind Kind { get; }

        /// <summary>What it gives this mimo right now — negative for a penalty.</summary>
        public float Contribution { get; }

        /// <summary>The most it could ever give: its weight in the settings. 0 means nothing sets it apart.</summary>
        public float Potential { get; }

        /// <summary>How far from its potential it sits: what the mimo loses on that account.</summary>
        public float Shortfall => Potential - Contribution;
    }

    /// <summary>
    /// A mimo's record of one friendship: who, and how strongly (0..1).
    /// </summary>
    public readonly struct Friendship
    {
        public Friendship(Mimo friend, float affinity)
        {
            Friend = friend;
            Affinity = affinity;
        }

        public Mimo Friend { get; }

        public float Affinity { get; }
    }

    /// <summary>
    /// Everything a mimo knows about itself, read in one go by the inspector.
    /// </summary>
    public readonly struct MimoSheet
    {
        /// <summary>
        /// Mood, DaysUntilAdult and Trend are fixed when the sheet is built, while the other
        /// members read the mimo live. Example: with ChildhoodDays 20, a child aged 12 days has 8
        /// days left, and one past 20 days has 0. The ±0.02 band keeps small gaps Stable: a gap of
        /// 0.03 is Rising and −0.01 is Stable.
        /// </summary>
        internal MimoSheet(Village village, Mimo mimo)
        {
            SimulationSettings settings = village.Settings;
            Mimo = mimo;
            Mood = MoodBreakdown.Of(settings, mimo);
            DaysUntilAdult = mimo.IsAdult
                ? 0
                : Math.Max(0, settings.ChildhoodDays - mimo.AgeDays);
            float gap = Mood.Target - mimo.Happiness;
            Trend = gap > 0.02f ? MoodTrend.Rising : gap < -0.02f ? MoodTrend.Falling : MoodTrend.Stable;
        }

        public Mimo Mimo { get; }

        public string Name => Mimo.Name;

        public int AgeDays => Mimo.AgeDays;

        public LifeStage Stage => Mimo.Stage;

        public int DaysUntilAdult { get; }

        public MimoTraits Traits => Mimo.Traits;

        public ArtKind Art => Mimo.Art;

        /// <summary>Happiness, in 0..1.</summary>
        public float Happiness => Mimo.Happiness;

        /// <summary>What shapes that happiness, and where it is heading.</summary>
        public MoodBreakdown Mood { get; }

        /// <summary>Which way happiness is heading.</summary>
        public MoodTrend Trend { get; }

        /// <summary>The mimo's job-role building, null when out of work.</summary>
        public Building Workplace => Mimo.Workplace;

        /// <summary>
        /// Reports JobCategory.None when there is no workplace.
        /// </summary>
        public JobCategory Job => Mimo.Workplace?.Def.JobCategory ?? JobCategory.None;

        public bool IsBuilder => Mimo.Workplace != null && Mimo.Workplace.Def.IsBuilderBase;

        public bool IsUnemployed => Village.IsUnemployed(Mimo);

        public Building Home => Mimo.Home;

        public Household Household => Mimo.Household;

        public Household ParentHousehold => Mimo.ParentHousehold;

        public int FriendCount => Mimo.FriendCount;
    }
}
