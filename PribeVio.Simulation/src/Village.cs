using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation;

public sealed partial class Village
{
    // A production chain never needs more than a few buildings ("berries -> charcoal -> tools");
    // this just keeps a world whose crafts cycle from looping forever.
    private const int MaxCraftChain = 8;

    // The player's job-order line-up, indexed by BuildingDef.Index — smaller is higher. Null until
    // first needed: then JobRanks fills in the catalogue order.
    private int[] _jobRanks;

    private bool _ownsSettings;

    // Gifts are hidden GiftSpacing tiles apart, falling back to GiftMinSpacing when no such spot is left.
    public const int GiftMinDistance = 7;
    public const int GiftMaxDistance = 22;
    public const int GiftSpacing = 12;
    public const int GiftMinSpacing = 6;

    private const int MaxGiftTriggers = 256;

    private System.DateTime? _giftClockStart;
    private string _lastGiftKey;

    /// <summary>The gift key a knowledge prize goes by.</summary>
    public const string KnowledgeGiftKey = "savoir";

    private const ulong NodeSizeStream = 5L;

    private NodeDef _treeDef;
    private bool _treeDefKnown;

    private bool[] _pausedProduction; // ResourceDef.Index → stopped; most villages have none

    private float _knowledge;
    private bool[] _researched;
    private int _researchedCount;
    private ResearchDef _currentResearch;
    private long _researchTicksDone;
    private long _researchDuration;
    private bool _hasStoneTools;
    private bool _hasWheel;
    private bool _hasMutualAid;
    private bool _hasTales;
    private bool _hasOxen;
    private int _balloonTrips;

    private const uint WalkSalt = 1381582897u;
    private const uint ScheduleSalt = 1381582898u;
    private const uint AppetiteSalt = 1381582899u;
    private const uint PauseSalt = 1381582900u;
    private const uint PauseStartSalt = 1381582901u;
    private const uint PauseLengthSalt = 1381582902u;

    public const int SeasonReportsKept = 4;
    private SeasonReport _currentSeason;
    private SeasonReport _lastYear;
    private bool _hasLastYear;

    private const float ShortageMinimumLossPerDay = 0.01f;
    public const int BalloonReadyLevel = 5;
    public const string TeamGiftPrefix = "equipe-";
    public const int WinterReserveSeasons = 3;
    private float[] _winterReserve;
    private int[] _winterShare;
    internal const int OldFloorShare = 20;

    private int _nextBuildingId;
    private int _nextMimoId;
    private int _nextHouseholdId;

    private float _blueIllumination;
    private float _redIllumination;

    private const float HarvestTimeShare = 0.5f;
    private const float OpenArcDegrees = 120f;
    private const float Epsilon = 0.0001f;

    private int[] _founderOrder;
    internal byte[] AnimalWaterDistance;
    internal byte[] AnimalForestDistance;

    // The first day of the current advice round: the season's start, or its middle from
    // AdviceMidSeasonDay on.
    public int AdviceRoundDay
    {
        get
        {
            // Example: with AdviceMidSeasonDay 10 and day 47 at DayOfSeason 7, the round began on
            // day 40. At DayOfSeason 13 on day 53 it began on day 50.
            int seasonStart = Clock.Day - DayOfSeason;
            return DayOfSeason < Settings.AdviceMidSeasonDay
                ? seasonStart
                : seasonStart + Settings.AdviceMidSeasonDay;
        }
    }

    // The day the next advice round starts.
    public int NextAdviceDay
    {
        get
        {
            int seasonStart = Clock.Day - DayOfSeason;
            // With AdviceMidSeasonDay 10 and SeasonLengthDays 20, day 47 at DayOfSeason 7 gives
            // 50, and day 53 gives 60.
            return DayOfSeason < Settings.AdviceMidSeasonDay
                ? seasonStart + Settings.AdviceMidSeasonDay
                : seasonStart + Settings.SeasonLengthDays;
        }
    }

    // True from AdviceMidSeasonDay on.
    public bool IsMidSeasonAdvice => DayOfSeason >= Settings.AdviceMidSeasonDay;

    /// <summary>
    /// What the village is anxious about, most pressing first. `into` is cleared and gets at most
    /// `max` lines — or a single all-well line when there is nothing to say. Returns the lines written.
    /// </summary>
    public int Advise(List<Advice> into, int max = 3)
    {
        into.Clear();
        var found = new List<Advice>();
        AddWinterAlerts(found);
        AddWinterReserves(found);
        AddWorkers(found);
        AddStoppedProduction(found);
        AddResearch(found);
        AddElders(found);
        AddMoods(found);
        // Highest priority first. List.Sort is not stable, so lines of equal priority come in no
        // set order.
        found.Sort((a, b) => Priority(b).CompareTo(Priority(a)));
        int limit = Math.Min(max, found.Count);
        for (int i = 0; i < limit; i++)
        {
            into.Add(found[i]);
        }

        // Nothing to worry about says so.
        if (into.Count == 0)
        {
            into.Add(new Advice { Kind = AdviceKind.AllWell });
        }

        return into.Count;
    }

    /// <summary>
    /// The worries that must never wait: hunger, cold and mood through winter. Severity ≥2 only;
    /// outside winter there are none.
    /// </summary>
    public int WinterAlerts(List<Advice> into)
    {
        into.Clear();
        if (!IsWinter)
        {
            return 0;
        }

        AddWinterAlerts(into);
        AddMoods(into);
        // The loop walks backwards so RemoveAt skips nothing. Only hungry, cold, unhappy and bored
        // lines can reach severity 2.
        for (int i = into.Count - 1; i >= 0; i--)
        {
            if (into[i].Severity < 2)
            {
                into.RemoveAt(i);
            }
        }

        return into.Count;
    }

    // Severity leads; within a severity, the season decides which lines come first.
    private int Priority(Advice advice)
    {
        // Kind bonuses never exceed 60, so severity always decides first. A severity-1 WinterFood
        // line in winter scores 155, which still ranks under a severity-2 Unhappy line at 250.
        // Kinds not listed, such as AllWell, score their severity alone.
        int rank = advice.Severity * 100;
        bool winter = IsWinter;
        bool autumn = Season == Season.Autumn;
        switch (advice.Kind)
        {
            case AdviceKind.Hungry:
            case AdviceKind.Cold:
            {
                rank += 60;
                break;
            }

            case AdviceKind.Bored:
            case AdviceKind.Unhappy:
            {
                rank += winter ? 50 : 20;
                break;
            }

            case AdviceKind.WinterFood:
            case AdviceKind.WinterWood:
            {
                rank += winter || autumn ? 55 : 30;
                break;
            }

            case AdviceKind.Elders:
            {
                rank += winter ? 40 : 10;
                break;
            }

            case AdviceKind.WorkersShort:
            {
                rank += winter ? 15 : 45;
                break;
            }

            case AdviceKind.Overflow:
            case AdviceKind.WaitingForCarriers:
            {
                rank += winter ? 10 : 35;
                break;
            }

            case AdviceKind.NoResearch:
            {
                rank += winter ? 5 : 30;
                break;
            }

            case AdviceKind.JobsOpen:
            case AdviceKind.NextAge:
            case AdviceKind.Lonely:
            {
                rank += winter ? 5 : 15;
                break;
            }
        }

        return rank;
    }

    // Winter's emergencies: hungry folk and occupied houses left unheated today.
    private void AddWinterAlerts(List<Advice> into)
    {
        if (!IsWinter)
        {
            return;
        }

        var hungry = new Advice { Kind = AdviceKind.Hungry, Severity = 2 };
        for (int i = 0; i < _evtador.Count; i++)
        {
            Mimo mimo = _evtador[i];
            if (mimo.ShowsHungerIcon)
            {
                AddMimo(hungry, mimo);
            }
        }

        if (hungry.Count > 0)
        {
            into.Add(hungry);
        }

        var cold = new Advice { Kind = AdviceKind.Cold, Severity = 2 };
        for (int i = 0; i < _buildings.Count; i++)
        {
            Building house = _buildings[i];
            // Only finished, occupied houses not heated on today's Clock.Day count as cold.
            if (house.Def.HousingCapacity > 0 && !house.IsUnderConstruction && house.Residents.Count > 0
                && house.HeatedDay != Clock.Day)
            {
                cold.Count++;
                if (cold.BuildingId < 0)
                {
                    cold.BuildingId = house.Id;   // first cold house
                }
            }
        }

        if (cold.Count > 0)
        {
            into.Add(cold);
        }
    }

    // From autumn on: whether the stored food and the woodpile last through the winter ahead.
    // Charcoal counts as wood at Settings.CharcoalHeatingWood, and the wood still coming in is
    // taken off the nightly burn.
    private void AddWinterReserves(List<Advice> into)
    {
        if (Season != Season.Autumn && !IsWinter)
        {
            return;
        }

        int days = WinterDaysAhead;

        float have = WinterFoodDays;
        if (have < days)
        {
            // Below 60% of the days ahead counts as severity 2. With 20 days ahead, 11 days of
            // food is severity 2 and 15 days is severity 1.
            int severity = have < days * 0.6f ? 2 : 1;
            into.Add(new Advice { Kind = AdviceKind.WinterFood, Severity = severity, Value = have, Target = days });
        }
        float need = HeatingWoodPerNight;
        ResourceDef wood = Definitions.Resource("wood");
        float stocked = StockedInStorages(wood);
        if (Definitions.TryGetResource("charcoal", out ResourceDef coal))
        {
            // Each unit of charcoal stands for CharcoalHeatingWood units of wood. With that at 2,
            // 10 charcoal adds 20.
            stocked += StockedInStorages(coal) * Settings.CharcoalHeatingWood;
        }

        float incoming = Production.AveragePerDay(wood, 7, out _);
        float shortfall = need - incoming;
        // Shortfall is the nightly need less the wood still coming in. When it is at or below
        // ShortageMinimumLossPerDay the store never runs out, which also avoids dividing by zero
        // or a negative. Example: need 10, incoming 4, 90 stocked gives 90 / 6 = 15 nights.
        float nightsLeft = shortfall > ShortageMinimumLossPerDay ? stocked / shortfall : float.MaxValue;
        if (nightsLeft < days)
        {
            int severity = nightsLeft < days * 0.6f ? 2 : 1;
            into.Add(new Advice
            {
                Kind = AdviceKind.WinterWood,
                Severity = severity,
                Value = nightsLeft,
                Target = days
            });
        }
    }

    // Open job slots outside the center, once there are enough of them to mention.
    private void AddWorkers(List<Advice> into)
    {
        int openSlots = 0;
        for (int i = 0; i < _buildings.Count; i++)
        {
            Building building = _buildings[i];
            if (building != Center && !building.IsUnderConstruction)
            {
                // Negative open jobs are floored to zero so a full building cannot cancel
                // another's openings.
                openSlots += Math.Max(0, building.OpenJobs);
            }
        }

        if (openSlots < Settings.AdviceMinOpenJobs)
        {
            return;
        }

        // Once nobody could move in either, the ask is for more folk, not more jobs filled.
        bool housingFull = FreeHousing - ChildPopulation <= 0;
        into.Add(new Advice
        {
            Kind = housingFull ? AdviceKind.WorkersShort : AdviceKind.JobsOpen,
            Severity = 1,
            Count = openSlots,
            Value = _evtador.Count,
            Target = HousingCapacity
        });
    }

    private void AddStoppedProduction(List<Advice> into)
    {
        Advice overflow = null;
        Advice waiting = null;
        for (int i = 0; i < _buildings.Count; i++)
        {
            Building building = _buildings[i];
            if (building.IsUnderConstruction)
            {
                continue;
            }

            if (building.IsWaitingForCarriers)
            {
                // The line points at the first waiting building and counts all of them. A waiting
                // building is never checked for overflow.
                waiting ??= new Advice { Kind = AdviceKind.WaitingForCarriers, Severity = 1, BuildingId = building.Id };
                waiting.Count++;
            }
            else if (building.IsOutOfRoom && overflow == null)
            {
                overflow = new Advice { Kind = AdviceKind.Overflow, Severity = 1, BuildingId = building.Id, Count = 1 };
                overflow.Resource = OverflowingResource(building);
                IReadOnlyList<Mimo> workers = building.Workers;
                for (int j = 0; j < workers.Count; j++)
                {
                    AddMimo(overflow, workers[j]);
                }

                // AddMimo raised Count once per worker. Reset it so Count stays one building, and
                // only the first full building is reported.
                overflow.Count = 1;
            }
        }

        if (overflow != null)
        {
            into.Add(overflow);
        }

        if (waiting != null)
        {
            into.Add(waiting);
        }
    }

    // The resource the building's storage holds the most of; null when it holds nothing.
    private ResourceDef OverflowingResource(Building building)
    {
        Storage stock = building.Storage;
        if (stock == null)
        {
            return null;
        }

        ResourceDef best = null;
        float fullest = 0f;
        IReadOnlyList<ResourceDef> resources = Definitions.Resources;
        for (int i = 0; i < resources.Count; i++)
        {
            float amount = stock.Get(resources[i]);
            // Starting from zero, an empty storage gives null. On a tie the resource earlier in
            // the catalogue wins.
            if (amount > fullest)
            {
                fullest = amount;
                best = resources[i];
            }
        }

        return best;
    }

    private void AddResearch(List<Advice> into)
    {
        if (Tutorial.IsActive)
        {
            return;
        }

        if (_currentResearch == null)
        {
            // Nothing researched while something is in reach.
            for (int i = 0; i < Definitions.Researches.Count; i++)
            {
                // One NoResearch line, however many researches are in reach.
                if (!IsResearched(Definitions.Researches[i]) && HasPrerequisites(Definitions.Researches[i]))
                {
                    into.Add(new Advice { Kind = AdviceKind.NoResearch, Severity = 1 });
                    break;
                }
            }
        }

        // How many of the next age's requirements are still unmet.
        var requirements = new List<AgeRequirement>();
        int nextAge = AgeRequirements(requirements);
        int remaining = 0;
        for (int i = 0; i < requirements.Count; i++)
        {
            if (!requirements[i].IsMet)
            {
                remaining++;
            }
        }

        // Only when AgeRequirements gives a positive next age.
        if (nextAge > 0 && remaining > 0)
        {
            into.Add(new Advice { Kind = AdviceKind.NextAge, Severity = 0, Count = remaining, Target = nextAge, Value = Age + 1 });
        }
    }

    // Adults whose lifespan runs out before the season ends.
    private void AddElders(List<Advice> into)
    {
        int left = DaysLeftInSeason;
        var line = new Advice { Kind = AdviceKind.Elders, Severity = 1, Value = left };
        for (int i = 0; i < _evtador.Count; i++)
        {
            // A lifespan ending exactly on the season's last day counts.
            if (_evtador[i].IsAdult && LifespanOf(_evtador[i]) - _evtador[i].AgeDays <= left)
            {
                AddMimo(line, _evtador[i]);
            }
        }

        if (line.Count >= Settings.AdviceMinElders)
        {
            into.Add(line);
        }
    }

    // Each villager counts once: unhappy before bored before lonely.
    private void AddMoods(List<Advice> into)
    {
        var unhappy = new Advice { Kind = AdviceKind.Unhappy, Severity = 2 };
        var bored = new Advice { Kind = AdviceKind.Bored, Severity = 2 };
        var lonely = new Advice { Kind = AdviceKind.Lonely, Severity = 0 };
        for (int i = 0; i < _evtador.Count; i++)
        {
            Mimo mimo = _evtador[i];
            // The else-if chain puts each villager in one line only.
            if (mimo.UnhappyDays > 0 || mimo.Happiness < Settings.DepartureHappinessThreshold)
            {
                AddMimo(unhappy, mimo);
            }
            else if (mimo.BoredDays > 0 && mimo.IsBored)
            {
                AddMimo(bored, mimo);
            }
            else if (mimo.IsAdult && mimo.FriendCount == 0)
            {
                AddMimo(lonely, mimo);
            }
        }

        if (unhappy.Count > 0)
        {
            into.Add(unhappy);
        }

        if (bored.Count > 0)
        {
            into.Add(bored);
        }

        // Lonely villagers need AdviceMinLonely to be mentioned; unhappy and bored ones are
        // reported from the first.
        if (lonely.Count >= Settings.AdviceMinLonely)
        {
            into.Add(lonely);
        }
    }

    private static void AddMimo(Advice advice, Mimo mimo)
    {
        advice.Count++;
        // At most four villagers are named, while Count keeps the full total.
        if (advice.Evtador.Count < 4)
        {
            advice.Evtador.Add(mimo);
        }
    }

    // Follows a resource down its craft inputs to the raw resource its family starts from.
    public ResourceDef FamilyRoot(ResourceDef resource)
    {
        ResourceDef root = resource;
        // The step cap ends a cycle longer than a self-loop; the resource reached at the cap is
        // returned.
        for (int depth = 0; depth < MaxCraftChain && root != null; depth++)
        {
            ResourceDef input = CraftInputOf(root);
            if (input == null || input == root)   // no input, or a self-loop
            {
                return root;
            }

            root = input;
        }

        return root;
    }

    private ResourceDef CraftInputOf(ResourceDef output)
    {
        IReadOnlyList<BuildingDef> buildings = Definitions.Buildings;
        for (int i = 0; i < buildings.Count; i++)
        {
            // The first definition in catalogue order that crafts the output supplies its input.
            CraftSpec spec = buildings[i].Craft;
            if (spec != null && spec.Output == output && spec.Input != null)
            {
                return spec.Input;
            }
        }

        return null;
    }

    /// <summary>
    /// The day balance of a product family: produced minus used over averageDays, summed over
    /// every non-food resource whose family root is <paramref name="root"/>.
    /// </summary>
    public float FamilyBalancePerDay(ResourceDef root, int averageDays = 7)
    {
        float balance = 0f;
        IReadOnlyList<ResourceDef> resources = Definitions.Resources;
        for (int i = 0; i < resources.Count; i++)
        {
            ResourceDef resource = resources[i];
            // Food is left out; FoodBalancePerDay covers it.
            if (resource.Category != ResourceCategory.Food && FamilyRoot(resource) == root)
            {
                balance += BalanceOf(resource, averageDays);
            }
        }

        return balance;
    }

    /// <summary>
    /// The food's day balance — every food resource, produced minus used, averaged over averageDays.
    /// </summary>
    public float FoodBalancePerDay(int averageDays = 7)
    {
        float balance = 0f;
        IReadOnlyList<ResourceDef> foods = Definitions.FoodResources;
        for (int i = 0; i < foods.Count; i++)
        {
            balance += BalanceOf(foods[i], averageDays);
        }

        return balance;
    }

    private float BalanceOf(ResourceDef resource, int averageDays)
    {
        float perDay = Production.AveragePerDay(resource, averageDays, out _);
        float usedPerDay = Production.AverageUsedPerDay(resource, averageDays, out _);
        return perDay - usedPerDay;
    }

    /// <summary>
    /// How much of the winter ahead the stores cover, 0 to 1: the shorter of the food and the
    /// firewood, over the days ahead. 1 when no winter lies ahead.
    /// </summary>
    public float WinterReadiness
    {
        get
        {
            int ahead = WinterDaysAhead;
            if (ahead <= 0)
            {
                return 1f;
            }

            // The scarcer store decides. With 30 days ahead, 45 days of food and 18 nights of wood
            // give 0.6.
            float covered = Math.Min(WinterFoodDays, WinterWoodNights);
            return Math.Max(0f, Math.Min(1f, covered / ahead));
        }
    }

    // ---- The player's job order ------------------------------------------------------------------
    // One rank per building definition; a free villager looks for work in this order.
    private int[] JobRanks
    {
        get
        {
            if (_jobRanks == null)
            {
                // Nothing reordered yet: catalogue order.
                _jobRanks = new int[Definitions.Buildings.Count];
                for (int i = 0; i < _jobRanks.Length; i++)
                {
                    _jobRanks[i] = i;
                }
            }

            return _jobRanks;
        }
    }

    // The ranks are per definition, not per building.
    public int JobPriority(BuildingDef def) => JobRanks[def.Index];

    /// <summary>Up one place among the job lines (swaps with whichever ranks just above);
    /// false when already first.</summary>
    public bool RaiseJobPriority(BuildingDef def) => SwapWithNeighbour(def, -1);

    /// <summary>Down one place among the job lines; false when already last.</summary>
    public bool LowerJobPriority(BuildingDef def) => SwapWithNeighbour(def, 1);

    // The nearest job line above (direction < 0) or below, swap ranks with it. No neighbour that
    // way changes nothing and returns false.
    private bool SwapWithNeighbour(BuildingDef def, int direction)
    {
        int[] ranks = JobRanks;
        int own = ranks[def.Index];
        BuildingDef neighbour = null;
        IReadOnlyList<BuildingDef> catalogue = Definitions.Buildings;
        for (int i = 0; i < catalogue.Count; i++)
        {
            BuildingDef candidate = catalogue[i];
            int rank = ranks[candidate.Index];
            // Definitions without a job line are skipped, so a move jumps over them. With ranks A0
            // B1 C2 and no line for B, raising C swaps it with A, giving C0 B1 A2.
            if (candidate == def || !HasJobLine(candidate))
            {
                continue;
            }

            if (direction < 0 ? rank > own : rank < own)
            {
                continue;   // on the wrong side
            }

            if (neighbour == null || (direction < 0 ? rank > ranks[neighbour.Index] : rank < ranks[neighbour.Index]))
            {
                neighbour = candidate;
            }
        }

        if (neighbour == null)
        {
            return false;
        }

        // A swap keeps the ranks a permutation. Ranks therefore stay unique, and rank never equals
        // own for another definition.
        ranks[def.Index] = ranks[neighbour.Index];
        ranks[neighbour.Index] = own;
        return true;
    }

    private bool HasJobLine(BuildingDef def)
    {
        if (def.JobSlots <= 0)
        {
            return false;   // nobody works there, so there is no line to move
        }

        for (int i = 0; i < _buildings.Count; i++)
        {
            Building building = _buildings[i];
            if (building.Def == def && building != Center && !building.IsUnderConstruction && !building.IsDemolished)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The job lines, first wins first (boards and the save).</summary>
    internal void JobPriorityOrder(List<BuildingDef> into)
    {
        into.Clear();
        IReadOnlyList<BuildingDef> catalogue = Definitions.Buildings;
        for (int i = 0; i < catalogue.Count; i++)
        {
            into.Add(catalogue[i]);
        }

        int[] ranks = JobRanks;
        // Ranks are unique, so this sort has no ties and the order is fully determined.
        into.Sort((a, b) => ranks[a.Index].CompareTo(ranks[b.Index]));
    }

    // Any order, in full — from a save. Definitions the order doesn't name keep catalogue order,
    // under the stated order.
    internal void SetJobPriorityOrder(IReadOnlyList<BuildingDef> order)
    {
        var ranks = new int[Definitions.Buildings.Count];
        for (int i = 0; i < ranks.Length; i++)
        {
            ranks[i] = -1;
        }

        int next = 0;
        for (int i = 0; i < order.Count; i++)
        {
            // Nulls and repeats are skipped; a definition's first appearance sets its rank. For
            // four definitions and the order [2, 0, 2], def 2 gets 0, def 0 gets 1, then def 1 and
            // def 3 get 2 and 3.
            if (order[i] != null && ranks[order[i].Index] < 0)
            {
                ranks[order[i].Index] = next++;
            }
        }

        for (int i = 0; i < ranks.Length; i++)
        {
            if (ranks[i] < 0)
            {
                ranks[i] = next++;
            }
        }

        _jobRanks = ranks;
    }

    public float NightShortening
    {
        get => Settings.NightShortening;
        set
        {
            // Clamped to 0 to 4. An unchanged value returns before any copy is made.
            float clamped = value < 0f ? 0f : value > SimulationSettings.MaxNightShortening ? SimulationSettings.MaxNightShortening : value;
            if (clamped == Settings.NightShortening)
            {
                return;   // unchanged: nothing to copy
            }

            // Copy on first change. Until then Settings is the shared table, and afterwards every
            // change goes to this village's own copy.
            if (!_ownsSettings)
            {
                Settings = Settings.Clone();   // never the shared definition table
                _ownsSettings = true;
            }

            Settings.NightShortening = clamped;
        }
    }

    public void PreviewClear(GridPos a, GridPos b, ClearSummary summary) => Survey(a, b, summary, apply: false);
    public void ClearArea(GridPos a, GridPos b, ClearSummary summary) => Survey(a, b, summary, apply: true);

    /// <summary>
    /// Survey builds the summary the dialog describes — paths, nature as def id → count, kept
    /// tiles and the buildings in the way. With apply it also clears the ground, removes the
    /// paths and nature, and demolishes those buildings; refused ones move from Buildings to
    /// summary.Refused.
    /// </summary>
    private void Survey(GridPos a, GridPos b, ClearSummary summary, bool apply)
    {
        summary.Clear();
        // Corners may come in any order and are clamped to the map. An area wholly off the map
        // gives empty ranges and an empty summary.
        int minX = Math.Max(0, Math.Min(a.X, b.X));
        int maxX = Math.Min(Map.Width - 1, Math.Max(a.X, b.X));
        int minY = Math.Max(0, Math.Min(a.Y, b.Y));
        int maxY = Math.Min(Map.Height - 1, Math.Max(a.Y, b.Y));
        bool natureRemoved = false;
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                var tile = new GridPos(x, y);
                // The ground is cleared on every grass or forest tile, including tiles under
                // buildings.
                if (apply)
                {
                    Terrain terrain = Map.GetTerrain(tile);
                    if (terrain == Terrain.Grass || terrain == Terrain.Forest)
                    {
                        Map.SetCleared(tile, true);
                    }
                }

                if (TryGetBuilding(Map.GetBuildingId(tile), out Building building))
                {
                    if (building == Center || building.Def.IsStarterCrate)
                    {
                        // Counted once, on its first tile inside the area.
                        if (tile == FirstTileInArea(building, minX, minY))
                        {
                            summary.Kept++;
                        }
                    }
                    else if (!summary.Buildings.Contains(building))
                    {
                        summary.Buildings.Add(building);
                    }
                }
                else
                {
                    // Paths and nature are only counted and removed on tiles without a building.
                    if (Map.HasPath(tile))
                    {
                        summary.Paths++;
                        if (apply)
                        {
                            TryRemovePath(tile);
                        }
                    }

                    ResourceNode node = Map.GetNode(tile);
                    if (node != null && !node.IsRemoved && node.Def.BlocksBuilding)
                    {
                        if (!node.Def.CanBeCleared)
                        {
                            summary.Kept++;
                        }
                        else
                        {
                            summary.Nature.TryGetValue(node.Def.Id, out int count);
                            summary.Nature[node.Def.Id] = count + 1;
                            if (apply)
                            {
                                RemoveNode(node);
                                natureRemoved = true;
                            }
                        }
                    }
                }
            }
        }

        // MapVersion moves once per pass and only when nature was removed. A preview never sets
        // natureRemoved.
        if (natureRemoved)
        {
            MapVersion++;
        }

        if (!apply)
        {
            return;
        }

        // The loop walks backwards so RemoveAt keeps the unvisited indices. Insert(0) keeps
        // Refused in the order Buildings had.
        for (int i = summary.Buildings.Count - 1; i >= 0; i--)
        {
            Building building = summary.Buildings[i];
            // Demolition comes after the whole tile pass, so the scan's building lookups see the
            // map unchanged.
            if (TryDemolish(building) != DemolishResult.Ok)
            {
                summary.Buildings.RemoveAt(i);
                summary.Refused.Insert(0, building);
            }
        }
    }

    /// <summary>
    /// This takes Origin as the footprint's low corner. A building at (3, 4) in an area from (5, 2)
    /// is counted on (5, 4).
    /// </summary>
    private static GridPos FirstTileInArea(Building building, int minX, int minY) =>
        new GridPos(Math.Max(building.Origin.X, minX), Math.Max(building.Origin.Y, minY));

    /// <summary>When the gift clock started; null until StartGiftClock is first called.</summary>
    public DateTime? GiftClockStart => _giftClockStart;

    public void StartGiftClock(DateTime now)
    {
        // Only the first call sets the start; later calls keep it.
        _giftClockStart ??= now;
    }

    public string LastGiftKey => _lastGiftKey;

    /// <summary>A period's awarding moment as a fraction, drawn from its own gift stream.</summary>
    public float GiftMomentFraction(int period) => GiftRandom(300_000 + period).NextFloat();

    public long LastKnowledgeGiftTick => _lastKnowledgeGiftTick;

    /// <summary>
    /// True within `days` of the last knowledge gift. Zero or fewer days never rest, and neither
    /// does a village that never opened one.
    /// </summary>
    public bool IsKnowledgeGiftResting(int days) =>
        days > 0 && _lastKnowledgeGiftTick >= 0 && Clock.Tick - _lastKnowledgeGiftTick < days * 1440L;

    /// <summary>
    /// The wheel a village is offered: knowledge prizes dropped while the rest lasts, and resource
    /// prizes without a fallback dropped while their resource isn't unlocked. A wheel that would
    /// keep nothing is offered as it is.
    /// </summary>
    public GiftWheel GiftWheelFor(GiftWheel wheel, int cooldownDays)
    {
        if (wheel == null)
        {
            return null;
        }

        bool resting = IsKnowledgeGiftResting(cooldownDays);
        var kept = new List<GiftPrize>();
        IReadOnlyList<GiftPrize> prizes = wheel.Prizes;
        for (int i = 0; i < prizes.Count; i++)
        {
            GiftPrize prize = prizes[i];
            // A knowledge prize drops only while resting. A resource prize drops only when it has
            // no fallback and its resource is unknown or not unlocked.
            bool drop = prize.Kind == GiftPrizeKind.Knowledge
                ? resting
                : prize.FallbackId == null && (!Definitions.TryGetResource(prize.ResourceId, out ResourceDef resource) || !IsResourceUnlocked(resource));
            if (!drop)
            {
                kept.Add(prize);
            }
        }

        // When nothing was dropped, the same wheel instance is returned.
        if (kept.Count == prizes.Count)
        {
            return wheel;
        }

        GiftWheel without = GiftWheel.Of(kept);
        // No wheel from GiftWheel.Of: outside the rest period the wheel is offered unchanged.
        if (without == null)
        {
            // Nothing left: while resting, at least take the knowledge prizes off.
            if (!resting)
            {
                return wheel;
            }

            without = wheel.WithoutKnowledge() ?? wheel;
        }

        return without;
    }

    /// <summary>Gifts still hidden on the map.</summary>
    public IReadOnlyList<HiddenGift> HiddenGifts => _hiddenGifts;

    /// <summary>
    /// Triggers that already hid gifts, oldest first; one trigger hides gifts only once. The list
    /// keeps at most MaxGiftTriggers entries.
    /// </summary>
    public IReadOnlyList<string> GiftTriggers => _giftTriggers;

    public IReadOnlyList<GiftClaim> PendingGiftClaims => _pendingGiftClaims;

    /// <summary>Gifts opened so far.</summary>
    public int GiftsOpened { get; private set; }

    public bool HasGiftTrigger(string triggerId)
    {
        for (int i = 0; i < _giftTriggers.Count; i++)
        {
            if (_giftTriggers[i] == triggerId)
            {
                return true;
            }
        }

        return false;
    }

    public int HideGifts(string triggerId, int count, int maxHidden)
    {
        // A null, empty or already used trigger hides nothing and is not noted.
        if (string.IsNullOrEmpty(triggerId) || HasGiftTrigger(triggerId))
        {
            return 0;
        }

        // The trigger is spent before any spot is searched, so it stays used even when no gift
        // could be placed.
        NoteGiftTrigger(triggerId);
        int hidden = 0;
        // maxHidden caps the gifts on the map in total, not per call.
        int free = Math.Max(0, maxHidden - _hiddenGifts.Count);
        int wanted = Math.Min(Math.Max(0, count), free);
        for (int i = 0; i < wanted; i++)
        {
            // Each attempt starts a fresh stream seeded by the next gift id, first at GiftSpacing
            // and then at GiftMinSpacing. _nextGiftId only advances on a successful hide.
            if (!TryFindGiftSpot(GiftRandom(_nextGiftId), -1, GiftSpacing, out GridPos tile) &&
                !TryFindGiftSpot(GiftRandom(_nextGiftId), -1, GiftMinSpacing, out tile))
            {
                // With no spot left even at the smaller spacing, the remaining gifts are not
                // hidden.
                break;
            }

            _hiddenGifts.Add(new HiddenGift(_nextGiftId++, tile, triggerId, Clock.Tick));
            hidden++;
        }

        return hidden;
    }

    internal void NoteGiftTrigger(string triggerId)
    {
        _giftTriggers.Add(triggerId);
        // Only the newest MaxGiftTriggers are kept. A trigger pushed out is no longer found by
        // HasGiftTrigger, so it can hide gifts again.
        if (_giftTriggers.Count > MaxGiftTriggers)
        {
            _giftTriggers.RemoveAt(0);
        }
    }

    public HiddenGift GiftAt(GridPos tile)
    {
        for (int i = 0; i < _hiddenGifts.Count; i++)
        {
            if (_hiddenGifts[i].Tile == tile)
            {
                return _hiddenGifts[i];
            }
        }

        return null;
    }

    /// <summary>The prize this gift awards — one draw from its own stream, skipping the last gift's prize when anything else is on the wheel.</summary>
    public int GiftPrizeIndex(HiddenGift gift, GiftWheel wheel)
    {
        // The seed depends only on the gift's id, so the same gift, wheel and last key always give
        // the same prize.
        DeterministicRandom random = GiftRandom(gift.Id + 100_000);
        IReadOnlyList<GiftPrize> prizes = wheel.Prizes;
        float total = 0f;
        for (int i = 0; i < prizes.Count; i++)
        {
            if (!RepeatsLastGift(prizes[i]))
            {
                total += prizes[i].Weight;
            }
        }

        // While _lastGiftKey is null no prize repeats, so total is the full weight. Total is zero
        // or less when every weighted prize repeats the last one.
        if (_lastGiftKey == null || total <= 0f)
        {
            return wheel.Draw(random);   // first gift, or a wheel with nothing else on it: no change
        }

        // Weighted roll over the prizes that don't repeat the last gift. With weights 3, 1, 2 and
        // the middle one repeating, total is 5; a roll of 3.5 leaves 0.5 after the first, skips
        // the second, and goes below zero on the third, so index 2 wins.
        float roll = random.NextFloat() * total;
        int lastEligible = -1;
        for (int i = 0; i < prizes.Count; i++)
        {
            if (RepeatsLastGift(prizes[i]))
            {
                continue;
            }

            lastEligible = i;
            roll -= prizes[i].Weight;
            if (roll < 0f)
            {
                return i;
            }
        }

        // lastEligible is set on every eligible prize, so it ends on the last eligible one. That
        // prize takes a roll left at zero or above by float rounding.
        return lastEligible;   // float slack at the top of the weights
    }

    private bool RepeatsLastGift(GiftPrize prize) => _lastGiftKey != null && _lastGiftKey == GiftKey(prize);

    /// <summary>
    /// Resource prizes are keyed by the resolved resource, so a fallback counts as its own key. An
    /// unresolved prize gives a null key and never repeats.
    /// </summary>
    private string GiftKey(GiftPrize prize) => prize.Kind == GiftPrizeKind.Knowledge
        ? KnowledgeGiftKey
        : GiftResource(prize)?.Id;

    /// <summary>A prize's resource resolved against the current definitions.</summary>
    public ResourceDef GiftResource(GiftPrize prize)
    {
        if (prize.Kind != GiftPrizeKind.Resource || !Definitions.TryGetResource(prize.ResourceId, out ResourceDef resource))
        {
            return null;
        }

        // While the prize's resource isn't unlocked yet, its fallback stands in, when it has one.
        if (IsResourceUnlocked(resource) || prize.FallbackId == null || !Definitions.TryGetResource(prize.FallbackId, out ResourceDef fallback))
        {
            return resource;
        }

        return fallback;
    }

    /// <summary>
    /// False only when the building grows the resource as a crop that isn't unlocked yet.
    /// </summary>
    private bool CropKnown(BuildingDef def, ResourceDef resource)
    {
        // The crop comes from the building's own Crop, else from its farm field.
        CropSpec spec = def.Crop ?? def.Farm?.Field.Crop;
        return spec == null || !spec.Grows(resource) || IsCropUnlocked(spec, resource);
    }

    /// <summary>
    /// The village already holds some of it, or a buildable, researched building can produce it.
    /// </summary>
    public bool IsResourceUnlocked(ResourceDef resource)
    {
        // Any stock at all counts as unlocked, even without a building able to make it.
        if (StockedInStorages(resource) > 0)
        {
            return true;
        }

        IReadOnlyList<BuildingDef> buildings = Definitions.Buildings;
        for (int i = 0; i < buildings.Count; i++)
        {
            if (buildings[i].IsPlayerBuildable && IsUnlockedByResearch(buildings[i])
                && Produces(buildings[i], resource) && CropKnown(buildings[i], resource))
            {
                return true;
            }
        }

        return false;
    }
}
