/*
 * Tracks the tutorial's fixed sequence of steps as bits in DoneMask. The current step, visibility,
 * the unlocked building, allowed research and journal progress are all derived from that mask and
 * from live village counts. Update marks the current step done once Progress reaches TargetOf, and
 * switches the tutorial off when every step in Order counts as done. Help measures the workers and
 * goods the current step still lacks and waits until that shortage has lasted a set time. It then
 * drops a capped crate and/or adds migrants, and holds back again for a cooldown.
 * ShortageSinceTick and LastHelpTick carry this timing between calls, with -1 meaning unset.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation {

    /// <summary>Tutorial sequence state evaluated from normal village counters.</summary>
    public sealed class Tutorial {
        private readonly Village _village;
        /// <summary>
        /// Tick when the current shortage was first seen, or -1 when there is none. It is cleared
        /// whenever help is given or the need goes away.
        /// </summary>
        internal long ShortageSinceTick { get; set; } = -1;
        /// <summary>
        /// Tick of the last help actually given, or -1 before any. Help uses it for the cooldown
        /// check.
        /// </summary>
        internal long LastHelpTick { get; set; } = -1;
        internal Tutorial(Village village) { _village = village; }

        public bool IsActive { get; internal set; }
        /// <summary>
        /// One bit per step, at 1 &lt;&lt; (int)step. Update sets these bits and IsDone reads them.
        /// </summary>
        internal int DoneMask { get; set; }

        // bits of the steps whose completion also counts the double huts as done
        private const int LaterThanDoubleHuts = 52;

        /// <summary>
        /// Apart from its own bit, Path counts as done as soon as any other step's bit is set.
        /// DoubleHuts counts as done once any bit in LaterThanDoubleHuts is set, so completing
        /// those steps also covers it.
        /// </summary>
        public bool IsDone(TutorialStep step) {
            int bit = 1 << (int)step;
            if ((DoneMask & bit) != 0) return true;
            if (step == TutorialStep.Path) return (DoneMask & ~bit) != 0;
            return step == TutorialStep.DoubleHuts && (DoneMask & LaterThanDoubleHuts) != 0;
        }
        /// <summary>
        /// Order determines CurrentStep and IsComplete. A step becomes current only when every step
        /// before it counts as done.
        /// </summary>
        public static readonly TutorialStep[] Order = new TutorialStep[] { TutorialStep.Path, TutorialStep.Gatherer, TutorialStep.BuilderHut, TutorialStep.Huts, TutorialStep.DoubleHuts, TutorialStep.Woodcutter, TutorialStep.Quarry, TutorialStep.Well, TutorialStep.Campfire, TutorialStep.Warehouse };

        public const int StepCount = 10;
        public const int PathTarget = 4;

        /// <summary>
        /// Steps whose progress is the number of such buildings standing.
        /// The others count the workers of their best-staffed building.
        /// </summary>
        public static bool CountsBuildings(TutorialStep step) {
            switch (step) { case TutorialStep.Huts: case TutorialStep.DoubleHuts: case TutorialStep.Well: case TutorialStep.Campfire: case TutorialStep.Warehouse: return true; default: return false; }
        }
        /// <summary>
        /// Only the hut steps ask for several buildings to be placed. Every other step asks for
        /// one, even when its Target is higher, because those targets count workers or, for Well,
        /// Campfire and Warehouse, are 1.
        /// </summary>
        public int ToPlace(TutorialStep step) {
            switch (step) { case TutorialStep.Huts: case TutorialStep.DoubleHuts: return TargetOf(step); default: return 1; }
        }
        /// <summary>
        /// Rounds half the evtador beyond three up and adds one, floored at 2: 8 starting evtador give
        /// 4.
        /// </summary>
        public static int DoubleHutsFor(int startingEvtador) { return Math.Max(2, (startingEvtador - 3 + 1) / 2 + 1); }

        /// <summary>Target for this scenario; only DoubleHuts depends on it.</summary>
        public int TargetOf(TutorialStep step) {
            return step == TutorialStep.DoubleHuts ? DoubleHutsFor(_village.Settings.StartingEvtador) : Target(step);
        }
        /// <summary>
        /// True only when every step in Order counts as done, including the implied Path and
        /// DoubleHuts cases handled in IsDone.
        /// </summary>
        public bool IsComplete { get { for (int i = 0; i < Order.Length; i++) if (!IsDone(Order[i])) return false; return true; } }

        public TutorialStep CurrentStep {
            get {
                // Returns the first step that does not count as done. Once all are done, it
                // returns the last step, so callers always get a real step.
                for (int i = 0; i < Order.Length; i++) if (!IsDone(Order[i])) return Order[i];
                return Order[Order.Length - 1];
            }
        }

        /// <summary>Steps already done or underway; the others stay hidden while playing.</summary>
        public bool IsVisible(TutorialStep step) { return !IsActive || IsDone(step) || step == CurrentStep; }

        /// <summary>Only the building the current step needs is offered while the tutorial runs.</summary>
        public bool IsUnlocked(BuildingDef def) {
            if (!IsActive) return true;
            // During the Path step BuildingOf returns null, so this comparison matches only a def
            // whose Id is null.
            return BuildingOf(CurrentStep) == def.Id;
        }

        /// <summary>The one research the warehouse step is about; everything else waits.</summary>
        public bool AllowsResearch(ResearchDef research) {
            return !IsActive || (CurrentStep == TutorialStep.Warehouse && research.Id == "preservation");
        }

        /// <summary>
        /// Maps each step to the building id whose count or staffing measures it. Path has no
        /// building and returns null, and any other value falls through to "well".
        /// </summary>
        public static string BuildingOf(TutorialStep step) {
            switch (step) {
                case TutorialStep.Path: return null;
                case TutorialStep.BuilderHut: return "builder_hut";
                case TutorialStep.Huts: return "hut_single";
                case TutorialStep.DoubleHuts: return "hut_double";
                case TutorialStep.Campfire: return "campfire";
                case TutorialStep.Woodcutter: return "woodcutter";
                case TutorialStep.Gatherer: return "gatherer_hut";
                case TutorialStep.Quarry: return "stone_gatherer";
                case TutorialStep.Well: return "well";
                case TutorialStep.Warehouse: return "warehouse";
            }
            return "well";
        }
        /// <summary>
        /// TargetOf bypasses this table for DoubleHuts and uses the scenario value from
        /// DoubleHutsFor instead.
        /// </summary>
        public static int Target(TutorialStep step) {
            switch (step) { case TutorialStep.BuilderHut: return 2; case TutorialStep.Huts: return 3; case TutorialStep.DoubleHuts: return 2; case TutorialStep.Woodcutter: return 2; case TutorialStep.Gatherer: return 2; case TutorialStep.Path: return PathTarget; default: return 1; }
        }

        /// <summary>Current progress toward a step's target (for the journal).</summary>
        public int Progress(TutorialStep step) {
            // A finished step reports its full target, even if buildings or workers were lost
            // afterwards.
            if (IsDone(step)) return TargetOf(step);
            if (step == TutorialStep.Path) {
                // finished sides of the festival ring
                int sides = 0;
                // Path progress is the number of finished festival-ring sides, out of four, which
                // matches PathTarget.
                for (int s = 0; s < 4; s++) if (_village.IsFestivalRingSideDone(s)) sides++;
                return sides;
            }
            string id = BuildingOf(step);
            IReadOnlyList<Building> list = _village.Buildings;
            int best = 0;
            for (int i = 0; i < list.Count; i++) {
                Building b = list[i];
                // Buildings still under construction never count toward progress.
                if (b.Def.Id != id || b.IsUnderConstruction) continue;
                // Building steps count every finished building with the id. Staffing steps take
                // the highest worker count in any single building, so two woodcutters with 1 and 2
                // workers give 2, not 3.
                if (CountsBuildings(step)) best++;
                else if (b.Workers.Count > best) best = b.Workers.Count;
            }
            return best;
        }
        public bool IsPlaced(TutorialStep step) {
            IReadOnlyList<Building> list = _village.Buildings;
            if (step == TutorialStep.Path) {
                // Path counts as placed once the map has any path, or once any building whose def
                // lays paths exists.
                if (_village.Map.PathCount > 0) return true;
                // a building that lays its own paths counts too
                for (int i = 0; i < list.Count; i++) if (list[i].Def.PathKind != PathKind.None) return true;
                return false;
            }
            string id = BuildingOf(step);
            // Any building with the id counts as placed, including one still under construction.
            for (int i = 0; i < list.Count; i++) if (list[i].Def.Id == id) return true;
            return false;
        }

        /// <summary>Evtador still missing for the current step's staffing target.</summary>
        public int MissingWorkers() {
            TutorialStep step = CurrentStep;
            // Building-count steps and Path need no workers, so only staffing steps can report a
            // shortfall.
            if (!IsActive || IsDone(step) || CountsBuildings(step) || step == TutorialStep.Path) return 0;
            int missing = TargetOf(step) - Progress(step);
            // For the Quarry step, builders count as available as well as the unemployed. For
            // example, a target of 1 with progress 0, no unemployed and no builders leaves 1
            // missing.
            int available = _village.UnemployedCount + (step == TutorialStep.Quarry ? _village.BuilderCount : 0);
            return Math.Max(0, missing - available);
        }

        /// <summary>
        /// Per-resource shortfall indexed by ResourceDef.Index and refilled by ComputeMissing. The
        /// array is reused between calls and reallocated only when the resource count changes.
        /// </summary>
        private float[] _missing;

        /// <summary>Still to gather for what the current step needs.</summary>
        public float MissingResource(ResourceDef resource) {
            if (!IsActive || IsDone(CurrentStep)) return 0f;
            // The whole array is recomputed on every query, so each answer reflects the live
            // stockpile and loads.
            ComputeMissing();
            return _missing[resource.Index];
        }

        // Stockpile + carriers can cover it; resources in buildings cannot.
        private bool ComputeMissing() {
            GameDefinitions definitions = _village.Definitions;
            IReadOnlyList<ResourceDef> resources = definitions.Resources;
            if (_missing == null || _missing.Length != resources.Count) _missing = new float[resources.Count];
            Array.Clear(_missing, 0, _missing.Length);
            TutorialStep step = CurrentStep;
            // Path needs no goods, so the array stays all zero and no shortage is reported.
            if (step == TutorialStep.Path) return false;
            BuildingDef def = definitions.Building(BuildingOf(step));
            IReadOnlyList<Building> buildings = _village.Buildings;
            int built = 0;
            // The current step needs another building of its kind: its own
            // blueprint's remainder, then the rest ahead.
            for (int i = 0; i < buildings.Count; i++) {
                Building b = buildings[i];
                if (b.Def != def) continue;
                // built counts every building of this kind, finished or not. Only unfinished ones
                // add their undelivered remainder.
                built++;
                if (!b.IsUnderConstruction) continue;
                for (int c = 0; c < def.Cost.Length; c++) {
                    string rid = def.Cost[c].ResourceId;
                    // Adds what is still to deliver; for example, 10 wood required with 6
                    // delivered adds 4.
                    _missing[definitions.Resource(rid).Index] += b.RequiredAmount(rid) - b.DeliveredAmount(rid);
                }
            }
            // Each building still to place adds its full cost. With three huts to place and one
            // already standing or started, two full costs are added.
            int more = Math.Max(0, ToPlace(step) - built);
            for (int c = 0; c < def.Cost.Length; c++) _missing[definitions.Resource(def.Cost[c].ResourceId).Index] += more * def.Cost[c].Amount;
            ResearchDef research = def.UnlockResearch;
            // The unlocking research's cost is added only when that research is neither finished
            // nor currently under way.
            if (research != null && !_village.IsResearched(research) && _village.CurrentResearch != research) {
                for (int c = 0; c < research.Cost.Length; c++) _missing[definitions.Resource(research.Cost[c].ResourceId).Index] += research.Cost[c].Amount;
            }
            Stockpile stockpile = _village.Stockpile;
            IReadOnlyList<Mimo> carriers = _village.Evtador;
            bool any = false;
            for (int i = 0; i < resources.Count; i++) {
                if (_missing[i] <= 0f) continue;
                float held = stockpile.Get(resources[i]);
                // Loads carried by evtador count toward what is held, as well as the stockpile.
                for (int m = 0; m < carriers.Count; m++) if (carriers[m].CarriedResource == resources[i]) held += carriers[m].CarriedAmount;
                // The shortfall is floored at zero, so a surplus of one resource never offsets a
                // lack of another.
                _missing[i] = Math.Max(0f, _missing[i] - held);
                // Remainders of 0.01 or less are ignored, so float rounding does not keep help
                // pending.
                any |= _missing[i] > 0.01f;
            }
            return any;
        }

        // ---- help: after a delay of shortage, a bounded supply -----------------

        private readonly List<ResourceAmount> _crate = new List<ResourceAmount>();

        /// <summary>Measures what is missing; once the shortage has lasted, helps at most once per cooldown.</summary>
        internal void Help() {
            SimulationSettings settings = _village.Settings;
            // When the tutorial is inactive, help is disabled or the current step is already done,
            // any pending shortage timer is cleared.
            if (!IsActive || !settings.TutorialHelp || IsDone(CurrentStep)) { ShortageSinceTick = -1; return; }
            int missingWorkers = MissingWorkers();
            bool needsGoods = ComputeMissing();
            long now = _village.Clock.Tick;
            // With no need at all the timer is also cleared, so the next shortage starts its delay
            // from zero.
            if (missingWorkers == 0 && !needsGoods) { ShortageSinceTick = -1; return; }
            if (ShortageSinceTick < 0) ShortageSinceTick = now;
            // The delay and cooldown settings are in hours and are converted at 60 ticks per hour.
            if (now - ShortageSinceTick < settings.TutorialHelpDelayHours * 60L) return;
            // A negative LastHelpTick means help has never been given, so the cooldown does not
            // apply.
            if (LastHelpTick >= 0 && now - LastHelpTick < settings.TutorialHelpCooldownHours * 60L) return;

            bool delivered = false;
            if (needsGoods) {
                _crate.Clear();
                // The crate holds at most TutorialHelpCrateMax units in total, filled in resource
                // order. For example, with 3.2 wood and 5 stone missing and a maximum of 6, wood
                // gets 4 (rounded up) and stone gets the remaining 2.
                float left = settings.TutorialHelpCrateMax;
                IReadOnlyList<ResourceDef> resources = _village.Definitions.Resources;
                for (int i = 0; i < resources.Count && left > 0f; i++) {
                    if (_missing[i] <= 0.01f) continue;
                    float amount = Math.Min((float)Math.Ceiling(_missing[i]), left);
                    _crate.Add(new ResourceAmount(resources[i].Id, amount));
                    left -= amount;
                }
                // Goods count as delivered only if the village actually placed the crate.
                delivered = _crate.Count > 0 && _village.PlaceStarterCrate(_crate) != null;
            }
            // Migrants arrive whether or not a crate was placed, capped by
            // TutorialHelpMigrantsMax.
            int arrived = Math.Min(missingWorkers, settings.TutorialHelpMigrantsMax);
            for (int i = 0; i < arrived; i++) _village.AddMimo(_village.DrawNewcomerAge());
            if (arrived > 0) _village.BondNewcomers(arrived);
            // If nothing was given, both timers stay as they are and the next call tries again.
            if (!delivered && arrived == 0) return;
            LastHelpTick = now; ShortageSinceTick = -1;
            TutorialHelpKind kind = delivered && arrived > 0 ? TutorialHelpKind.MigrantsWithCrate
                : delivered ? TutorialHelpKind.Crate : TutorialHelpKind.Migrants;
            _village.Events.Add(new SimulationEvent(now, SimulationEventType.TutorialHelp, arrived, null, (int)kind));
        }

        internal void Update() {
            if (!IsActive) return;
            TutorialStep step = CurrentStep;
            // Only the current step can be completed in each call. A later step whose target is
            // already met completes on a following call, once it has become current.
            if (!IsDone(step) && Progress(step) >= TargetOf(step)) {
                DoneMask |= 1 << (int)step;
                _village.Events.Add(new SimulationEvent(_village.Clock.Tick, SimulationEventType.TutorialStepDone, -1, null, (int)step));
            }
            // Completion sets IsActive to false, which makes later calls return early, so
            // TutorialCompleted is raised once.
            if (IsComplete) {
                IsActive = false;
                _village.Events.Add(new SimulationEvent(_village.Clock.Tick, SimulationEventType.TutorialCompleted, -1, null, 1));
            }
        }
    }
}
