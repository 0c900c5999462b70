using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Replays
{
    /// <summary>Rejoue une partie enregistrée : refonde le village à partir du même tick de départ, applique les actions aux mêmes ticks, puis fait tourner la simulation jusqu'à la fin. Le résultat est celui de la partie — sauf si une version du code a changé un calcul entre-temps, ce que <see cref="DesyncDay"/> signale.</summary>
    public sealed class ReplayPlayer
    {
        private int _nextAction;
        private int _nextCheckpoint;

        public ReplayPlayer(Replay replay, GameDefinitions definitions)
            : this(replay, definitions, new SimulationSettings())
        {
        }

        /// <param name="definitions">Le contenu dans la même version que la partie (<see cref="ReplayInfo.GameVersion"/>) — un identifiant qu'il ne connaît pas fait refuser le replay.</param>
        /// <param name="baseSettings">Les réglages du code sous les écarts enregistrés.</param>
        /// <exception cref="SaveFormatException">La partie n'est pas rejouable ici : identifiant inconnu du contenu, fondation impossible.</exception>
        public ReplayPlayer(Replay replay, GameDefinitions definitions, SimulationSettings baseSettings)
        {
            Replay = replay ?? throw new ArgumentNullException(nameof(replay));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (baseSettings == null) throw new ArgumentNullException(nameof(baseSettings));

            CheckContent(replay, definitions);
            ReplayInfo info = replay.Info;
            Village village;
            try
            {
                // The base settings are cloned, so the overrides applied at founding never change
                // the caller's object.
                village = Village.CreateNew(definitions, baseSettings.Clone(),
                    new MapSettings {Seed = info.Seed, DominantBiome = info.Biome}, replay.Settings);
            }
            catch (ArgumentException e)
            {
                throw new SaveFormatException(
                    "Cette partie enregistrée ne se rejoue pas avec cette version du jeu : " + e.Message, e);
            }
            // If the clock of the rebuilt village does not land on the recorded start tick, every
            // action delta would be shifted, so the replay is refused here.
            if (village.Clock.Tick != info.StartTick)
                throw new SaveFormatException(
                    $"Cette partie enregistrée commence au tick {info.StartTick}, le village refondé au tick {village.Clock.Tick}.");

            village.Name = info.VillageName;
            // This blocks any recorder from attaching to the village while it replays.
            village.Actions.IsReadOnly = true; // un replay en lecture ne s'enregistre pas
            Village = village;
            Simulation = new VillageSimulation(village);
            // Actions dated at the founding tick run before the first Tick, just as they were
            // played before the clock moved.
            ApplyDueActions();
            // A game of zero ticks ends at once, and its final hash is still compared.
            if (info.EndTick <= info.StartTick) Finish();
        }

        public Replay Replay { get; }
        public Village Village { get; }
        public VillageSimulation Simulation { get; }
        public long StartTick => Replay.Info.StartTick;
        public long EndTick => Replay.Info.EndTick;
        /// <summary>Le nombre de ticks déjà joués depuis le départ du village.</summary>
        public long ElapsedTicks => Village.Clock.Tick - StartTick;
        /// <summary>De 0 (fondation) à 1 (fin de la partie) — tenu pour 1 quand la partie dure 0 tick.</summary>
        public float Progress => Replay.Info.DurationTicks > 0
            ? Math.Min(1f, (float) ElapsedTicks / Replay.Info.DurationTicks)
            : 1f;
        public bool IsFinished { get; private set; }
        /// <summary>Les actions déjà jouées.</summary>
        public int ActionsApplied => _nextAction;
        /// <summary>Les empreintes déjà passées.</summary>
        public int CheckpointsVerified => _nextCheckpoint;
        /// <summary>Le jour où l'état du rejeu a cessé de suivre celui de la partie — la première empreinte qui ne correspond pas — ou -1.</summary>
        public int DesyncDay { get; private set; } = -1;
        public bool IsInSync => DesyncDay < 0;

        public void Tick()
        {
            if (IsFinished) return;
            // The hash is checked before the tick so it matches the one recorded at dawn, before
            // that day's actions and work change the state.
            VerifyDay(); // à l'aube, avant que le jour avance
            Simulation.Tick();
            // Actions are applied after the tick, so an action recorded at tick T runs once the
            // clock has reached T, in the same order as when it was recorded.
            ApplyDueActions();
            if (Village.Clock.Tick >= EndTick) Finish();
        }

        public void RunTicks(long count)
        {
            for (long i = 0; i < count && !IsFinished; i++) Tick();
        }

        /// <summary>Joue les ticks jusqu'à l'instant voulu (ou la fin de la partie).</summary>
        public void RunUntil(long tick)
        {
            while (!IsFinished && Village.Clock.Tick < tick) Tick();
        }

        public void RunToEnd()
        {
            while (!IsFinished) Tick();
        }

        /// <summary>Les actions dont l'heure est venue.</summary>
        private void ApplyDueActions()
        {
            List<PlayerAction> actions = Replay.Actions;
            long tick = Village.Clock.Tick;
            while (_nextAction < actions.Count && actions[_nextAction].Tick <= tick)
            {
                Village.Actions.Apply(actions[_nextAction]);
                _nextAction++;
            }
        }

        private void VerifyDay()
        {
            GameClock clock = Village.Clock;
            if (!clock.IsStartOfDay) return;
            List<ReplayCheckpoint> checkpoints = Replay.Checkpoints;
            // Checkpoints for days before the current one are skipped, so a jump in the clock does
            // not stall the cursor on an old entry.
            while (_nextCheckpoint < checkpoints.Count && checkpoints[_nextCheckpoint].Day < clock.Day)
                _nextCheckpoint++; // les empreintes déjà dépassées sont sautées
            if (_nextCheckpoint >= checkpoints.Count || checkpoints[_nextCheckpoint].Day != clock.Day) return;
            // Only the first mismatch is kept; later days keep advancing the cursor without
            // overwriting DesyncDay.
            if (DesyncDay < 0 && Village.ComputeStateHash() != checkpoints[_nextCheckpoint].Hash) DesyncDay = clock.Day;
            _nextCheckpoint++;
        }

        private void Finish()
        {
            IsFinished = true;
            // When no daily checkpoint has drifted, the final hash can still catch drift during
            // the last partial day.
            if (DesyncDay < 0 && Village.ComputeStateHash() != Replay.Info.Summary.FinalStateHash)
                DesyncDay = Village.Clock.Day;
        }

        /// <summary>Refuse une partie du futur ou d'ailleurs : un identifiant qui n'existe pas dans ce jeu est signalé avant que le rejeu ne commence.</summary>
        private static void CheckContent(Replay replay, GameDefinitions definitions)
        {
            List<PlayerAction> actions = replay.Actions;
            for (int i = 0; i < actions.Count; i++)
            {
                PlayerAction action = actions[i];
                // An action with no identifier has nothing to look up in the content, so it is not
                // checked.
                if (action.Id == null) continue;
                bool known;
                switch (action.Kind)
                {
                    case PlayerActionKind.Place:
                    case PlayerActionKind.RaiseJobPriority:
                    case PlayerActionKind.LowerJobPriority:
                    case PlayerActionKind.AssignWorkerTo:
                    case PlayerActionKind.UnassignWorkerFrom:
                        known = definitions.TryGetBuilding(action.Id, out _);
                        break;
                    case PlayerActionKind.StartResearch:
                        known = definitions.TryGetResearch(action.Id, out _);
                        break;
                    case PlayerActionKind.OpenGift:
                        known = GiftWheel.TryParse(action.Id, definitions, out _, out _);
                        break;
                    case PlayerActionKind.CreateTradeOffer:
                    case PlayerActionKind.AcceptTradeOffer:
                        // The identifier has at least four fields separated by ':'; fields 0 and 2
                        // are resources, and an empty field is allowed.
                        string[] legs = action.Id.Split(':');
                        known = legs.Length >= 4
                            && (legs[0].Length == 0 || definitions.TryGetResource(legs[0], out _))
                            && (legs[2].Length == 0 || definitions.TryGetResource(legs[2], out _));
                        break;
                    case PlayerActionKind.ConfirmTrade:
                        known = true;
                        break;
                    case PlayerActionKind.ReceiveTeamGift:
                        string[] gift = action.Id.Split(':');
                        // The identifier must be exactly "resource:other".
                        known = gift.Length == 2 && definitions.TryGetResource(gift[0], out _);
                        break;
                    case PlayerActionKind.SendParcel:
                    case PlayerActionKind.ReceiveParcel:
                        string[] parcel = action.Id.Split(':');
                        known = parcel.Length >= 3 && definitions.TryGetResource(parcel[0], out _);
                        break;
                    default:
                        // Kinds not listed here carry a resource identifier by default, so a new
                        // kind with another sort of identifier has to be added above.
                        known = definitions.TryGetResource(action.Id, out _);
                        break;
                }
                if (!known)
                    throw new SaveFormatException($"Cette partie enregistrée utilise « {action.Id} », que cette version du jeu ne connaît pas.");
            }
        }
    }
}
