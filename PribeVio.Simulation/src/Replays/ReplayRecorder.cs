using System;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Replays
{
    /// <summary>Une partie en cours d'enregistrement : reliée au village en direct — <see cref="Village.Actions"/> le prévient de chaque action, et une empreinte est prise au début de chaque jour. <see cref="Finish"/> rend le <see cref="Replay"/>.</summary>
    public sealed class ReplayRecorder
    {
        private readonly Village _village;
        private readonly Replay _replay = new Replay();
        private bool _finished;
        private int _lastFamineDay = -1;

        private ReplayRecorder(Village village) => _village = village;

        public Village Village => _village;
        public bool IsRecording => !_finished;
        /// <summary>Les actions enregistrées jusque-là.</summary>
        public int ActionCount => _replay.Actions.Count;

        /// <param name="village">Le village, à sa fondation — une partie s'enregistre <b>depuis le départ</b> : un village déjà mené, une partie déjà en écriture ou lue ne sont pas acceptés.</param>
        /// <param name="botName">Le code du bot joué, pour l'afficher dans le choix des replays ; vide ou null pour une partie à la main.</param>
        /// <param name="gameVersion">Le <c>Major.Minor.Patch</c> du jeu qui joue la partie ; vide à défaut.</param>
        public static ReplayRecorder Start(Village village, string botName, int botVersion, string gameVersion = null)
        {
            if (village == null) throw new ArgumentNullException(nameof(village));
            if (village.Actions.Recorder != null) throw new InvalidOperationException("Ce village s'enregistre déjà.");
            if (village.Actions.IsReadOnly) throw new InvalidOperationException("Un replay en lecture ne s'enregistre pas.");
            // The founding tick is day 0 at the start hour; recording from any other tick would
            // break replay, because the player rebuilds the village at StartTick.
            long fondation = GameClock.TicksAt(0, village.Settings.StartHour);
            if (village.Clock.Tick != fondation)
                throw new InvalidOperationException(
                    $"Une partie s'enregistre depuis la fondation du village (tick {fondation}), pas en cours de route (tick {village.Clock.Tick}).");

            var recorder = new ReplayRecorder(village);
            ReplayInfo info = recorder._replay.Info;
            info.BotName = botName ?? string.Empty;
            info.BotVersion = botVersion;
            info.GameVersion = gameVersion ?? string.Empty;
            info.VillageName = village.Name ?? string.Empty;
            info.Seed = village.Seed;
            info.Biome = village.Biome;
            info.StartTick = village.Clock.Tick;
            // Only the values that differ from new SimulationSettings() are kept, compared as
            // formatted text, so the replay stays small and follows the current defaults for
            // everything else.
            recorder._replay.Settings = SettingsDifferingFromCode(village);
            // This seeds the peak population and the famine state from the founding.
            recorder.UpdateSummary();
            village.Actions.Recorder = recorder;
            return recorder;
        }

        /// <summary>Clôt l'enregistrement (la position de l'horloge fait foi) et rend la partie prête à sauvegarder. Une seule fois ; après, l'enregistreur ne prend plus rien.</summary>
        public Replay Finish(DateTime recordedAtUtc = default)
        {
            if (_finished) throw new InvalidOperationException("L'enregistrement est déjà terminé.");
            _finished = true;
            // The recorder is detached only if it is still this one, so a recorder attached later
            // is not removed.
            if (_village.Actions.Recorder == this) _village.Actions.Recorder = null;

            ReplayInfo info = _replay.Info;
            info.EndTick = _village.Clock.Tick;
            // default(DateTime) means the time was not given, and it is stored as null; otherwise
            // the value is converted to UTC.
            info.RecordedAtUtc = recordedAtUtc == default ? (DateTime?) null : VillageSerializer.ToUtc(recordedAtUtc);
            UpdateSummary();
            ReplaySummary summary = info.Summary;
            summary.Population = _village.Population;
            summary.Level = _village.VillageLevel;
            summary.FinishedBuildings = FinishedBuildings(_village);
            summary.ActionCount = _replay.Actions.Count;
            summary.FinalStateHash = _village.ComputeStateHash();
            return _replay;
        }

        /// <summary>Ajoute une action jouée, tant que l'enregistrement n'est pas terminé.</summary>
        internal void Record(in PlayerAction action)
        {
            if (!_finished) _replay.Actions.Add(action);
        }

        internal void DayStarted()
        {
            if (_finished) return;
            _replay.Checkpoints.Add(new ReplayCheckpoint(_village.Clock.Day, _village.ComputeStateHash()));
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            ReplaySummary summary = _replay.Info.Summary;
            int lastShortage = _village.LastFoodShortageDay;
            // A famine counts once per distinct shortage day: the summary is updated at each day
            // start, and the same LastFoodShortageDay must not be counted twice.
            if (lastShortage >= 0 && lastShortage != _lastFamineDay)
            {
                summary.FamineDays++;
                _lastFamineDay = lastShortage;
            }
            if (_village.Population > summary.PeakPopulation) summary.PeakPopulation = _village.Population;
        }

        /// <summary>Les réglages du village qui diffèrent de ceux que le code donne par défaut (<see cref="SettingsOverrides"/>).</summary>
        private static SettingsOverrides SettingsDifferingFromCode(Village village)
        {
            var defaults = new SimulationSettings();
            var overrides = new SettingsOverrides {Version = village.Rules.Version};
            for (int i = 0; i < SettingsCatalog.All.Count; i++)
            {
                SettingDef def = SettingsCatalog.All[i];
                string value = def.Format(village.Settings);
                if (value != def.Format(defaults)) overrides.Set(def.Key, value);
            }
            return overrides;
        }

        /// <summary>Les bâtiments construits, le centre non compté, le coffre de départ non plus (on ne le construit pas).</summary>
        internal static int FinishedBuildings(Village village)
        {
            int count = 0;
            var list = village.Buildings;
            for (int i = 0; i < list.Count; i++)
                if (!list[i].IsUnderConstruction && !list[i].Def.IsStarterCrate && list[i] != village.Center) count++;
            return count;
        }
    }
}
