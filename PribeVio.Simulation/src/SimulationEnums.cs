using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Declared order runs South, East, North, West; anything that turns by stepping the value
    /// depends on that order.
    /// </summary>
    public enum Facing { South, East, North, West }
    public enum MimoActivity { Idle, Working, Sleeping, Celebrating, Mourning, Performing }
    /// <summary>
    /// A finer label than MimoActivity: one activity such as Sleeping splits into several of these,
    /// Sleeping, SleepingHungry and SleepingOutside.
    /// </summary>
    public enum MimoDoing
    {
        Wandering, Bored, Sleeping, SleepingHungry, SleepingOutside, GoingToBed,
        GoingToEat, Eating, WaitingForFood, WorkingHungry, GoingToWork, WaitingAtWork,
        GoingToHarvest, Harvesting, Carrying, Depositing,
        GoingToPickUp, PickingUp, GoingToSite, Constructing, PlayingFlute, Painting,
        AtCampfire, Celebrating, Mourning
    }
    /// <summary>
    /// The step a villager is carrying out right now; None covers the moments between steps while
    /// he walks or thinks.
    /// </summary>
    public enum MimoAction
    {
        None,       // walking / thinking
        Walking,
        Harvesting, // chopping, mining — a node
        Depositing, // carrying, dropping into a building
        Eating,     // a bite, then the thought; no walk (starter meal)
        PickingUp,  // a waiting pile — construction start or move
        Constructing,
    }
    /// <summary>
    /// Members have no explicit values, so inserting one in the middle renumbers every member after
    /// it.
    /// </summary>
    public enum SimulationEventType
    {
        BuildingPlaced, BuildingCompleted, MimoBorn, ChildGrewUp, MigrantsArrived,
        MimoDeparted, FoodShortage,
        BecameFriends, BecameCouple, JoinedHousehold, FestivalStarted, HeartSent, JoinedTree,
        FestivalEnded, NoBirth, MourningStarted, MourningEnded, BuildingDemolished,
        TutorialStepDone, TutorialCompleted, TutorialHelp, BecameArtist, SeasonStarted,
        WinterSoon, LeftOutOfBoredom, LeftOutOfHunger, BuildingUpgraded, VillageLevelUp,
        CropsFrozen, DiedOfThirst, PathBuilt, ResearchStarted, ResearchCompleted,
        AgeAdvanced, BuildingRenovated, MemorialTrees,
        TradeDelivered, TeamGiftReceived,
        KnowledgeChanged, // kept out of the journal by the game
    }
    /// <summary>
    /// Declaration order is the order advice is told to the player, so placing a member decides
    /// what it outranks.
    /// </summary>
    public enum AdviceKind
    {
        // needs attention now — ordered as the game tells it to the player
        WinterFood, WinterWood, WorkersShort, JobsOpen, Overflow, WaitingForCarriers,
        NoResearch, // everyone idle and the knowledge pool could start a project
        NextAge, Elders, Lonely, Bored, Unhappy, Hungry, Cold, AllWell,
    }

    /// What moved the mood — named for the player, not the parameter.
    public enum MoodFactorKind
    {
        Home, Food, Rest, Variety, Social, Art, Beauty, Boredom, Cold,
        Campfire, Tales, Pottery, Baths, Inn
    }

    public enum MoodTrend { Stable, Rising, Falling }

    public enum ArtKind { None, Flute, Painting }
    public enum CropPhase { Fallow, Growing, Ripe, Resting }
    /// <summary>
    /// Bit flags, so one villager can hold several traits at once; None is zero, meaning no traits
    /// at all.
    /// </summary>
    [System.Flags]
    public enum MimoTraits
    {
        None = 0,
        Sociable = 1 << 0,
        Shy = 1 << 1,
        Hardworking = 1 << 2,
        Dreamer = 1 << 3,
        Affectionate = 1 << 4,
    }

    public enum FarmKind { None, Crops, Livestock }

    public enum LifeStage { Child, Adult }

    public enum AgeRequirementKind { Research, Building, Population, BalloonTrips }

    public enum LevelRequirementKind
    {
        Population, PrimaryResource, SecondaryResource, Buildings, FoodReserveDays,
    }

    /// What blocked a birth, in the order the conditions are asked: crowded beats unhappy
    /// beats loneliness. So "No home for another couple yet" on screen always means a couple
    /// would fit if there were a hut — the whole point of the message.
    public enum NoBirthReason { NoRoom, Unhappy, NoCouple, NoHomeForCouples }
    /// <summary>
    /// Declared in yearly order, so stepping to the next value and wrapping after Winter gives the
    /// next season.
    /// </summary>
    public enum Season { Spring, Summer, Autumn, Winter }
    /// <summary>
    /// Replaying is returned instead of acting while a replay is running.
    /// </summary>
    public enum StorageTypeResult
    {
        Ok, NotInVillage, NotTypedStorage, NoSuchSlot, NotStorable, AlreadyStored, NotEmpty,
        Replaying,
    }
    public enum StorageUpgradeResult
    {
        Ok, NotInVillage, NotUpgradable, UnderConstruction, AlreadyUpgrading, MaxLevel,
        NeedsResearch, NotEnoughResources, NoRoom, OutOfBuilderRange, Replaying,
    }

    public enum SettingKind
    {
        Integer, Decimal, Boolean, IntegerList, Crates, NatureTable, ProductionTable,
    }

    /// <summary>
    /// Bit flags naming which fields a player action carries; None means the action carries nothing
    /// beyond its kind.
    /// </summary>
    [System.Flags]
    internal enum PlayerActionFields
    {
        None = 0,
        Target = 1 << 0,
        Id = 1 << 1,
        A = 1 << 2,
        B = 1 << 3,
        Value = 1 << 4,
    }

    /// <summary>
    /// Stored as a byte with fixed values, so existing numbers must never change or be reused; 15
    /// is unused.
    /// </summary>
    public enum PlayerActionKind : byte
    {
        Place = 1,
        PlacePath = 2,
        RemovePath = 3,
        Demolish = 4,
        ClearArea = 5,
        AssignWorker = 6,
        UnassignWorker = 7,
        PaintZone = 8,
        AddZoneTile = 9,
        RemoveZoneTile = 10,
        ResetZone = 11,
        SetSpecialty = 12,
        SetStorageType = 13,
        UpgradeStorage = 14,
        AddPlot = 16,
        SetFarmKind = 17,
        StartResearch = 18,
        AdvanceAge = 19,
        SetProductionPaused = 20,
        SetWinterShare = 21,
        RaiseJobPriority = 22,
        LowerJobPriority = 23,
        AssignWorkerTo = 24,
        UnassignWorkerFrom = 25,
        SetAutoAssign = 26,
        SetNightShortening = 27,
        OpenGift = 28,
        GainKnowledgeFromTime = 29,
        SetFarmCrop = 30,
        CreateTradeOffer = 31,
        AcceptTradeOffer = 32,
        ConfirmTrade = 33,
        CancelTrade = 34,
        SendParcel = 35,
        ReceiveParcel = 36,
        ReceiveTeamGift = 37,
    }
}
