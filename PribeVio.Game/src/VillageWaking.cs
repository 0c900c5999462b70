using System;
using System.Diagnostics;
using System.Threading;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.Content;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Réveille un village hors du thread Unity : le chargement et le rattrapage du
    /// temps d'absence tournent en arrière-plan, la boucle principale ne lit que le
    /// résultat. Un fichier réécrit pendant ce temps entraîne le recalcul ; un calcul
    /// déjà lancé avec un fichier inchangé est, au contraire, réutilisé.
    /// </summary>
    public static class VillageWaking
    {
        // Ticks simulés entre deux publications de l'avancement et deux vérifications
        // d'abandon.
        private const int TicksPerBatch = 64;
        /// <summary>
        /// The result of a wake-up handed to the caller; Loaded false means Problem holds the
        /// reason.
        /// </summary>
        public sealed class Woken
        {
            public bool Loaded;
            public Village Village;
            public SaveSummary Summary;
            public string Problem;
            public AbsenceReport Report;
            public double CatchUpSeconds;
        }
        /// <summary>État visible : 0 à 1 du rattrapage, secondes restantes estimées.</summary>
        public struct Progress
        {
            public float Fraction;
            public float SecondsLeft;
            public long Ticks;
            public double AwaySeconds;
        }
        private sealed class Job
        {
            public SaveSlot Slot;
            public DateTime FileTimeUtc;
            public double TicksPerSecond;
            public Thread Thread;
            public volatile bool Stop;
            public volatile bool CaughtUp;
            /// <summary>
            /// Abandon ends the loop at once; Stop ends it only once the catch-up has reached its
            /// target.
            /// </summary>
            public volatile bool Abandon; // L'écran est quitté : on n'attend pas la fin du calcul.
            public volatile bool Finished;
            public bool Loaded;
            public Village Village;
            public SaveSummary Summary;
            public string Problem;
            public AbsenceReport Report;
            /// <summary>
            /// Written only by the worker thread; Take reads it after Join.
            /// </summary>
            public long Done;
            public Exception Error;
            // Progression publiée pour l'écran de chargement, lue depuis le thread Unity.
            public volatile int ViewDone, ViewTarget;
            public volatile float ViewSeconds;
            public double CatchUpSeconds;
            public long CatchUpTicks;
        }
        private static Job _job;
        public static void Prepare(SaveSlot slot, double ticksPerSecond)
        {
            if (slot == null || !slot.Exists) return;
            var fileTime = slot.LastWriteUtc;
            // A job for the same slot is kept and reused unless a newer file was written since. An
            // older time only means the job set a damaged main file aside; restarting would lose
            // its notice.
            if (_job != null && _job.Slot.Id == slot.Id && _job.FileTimeUtc >= fileTime) return;
            Discard();
            var job = new Job { Slot = slot, FileTimeUtc = fileTime, TicksPerSecond = ticksPerSecond };
            job.Thread = new Thread(() => Run(job)) { IsBackground = true, Name = "Réveil du village" };
            // The job is published before the thread starts, so Discard or Take can reach it
            // straight away.
            _job = job; // Le village reste privé au thread jusqu'au Join de Take.
            job.Thread.Start();
        }
        public static bool IsReady(SaveSlot slot)
        {
            var job = _job;
            return job != null && slot != null && job.Slot.Id == slot.Id
                   && job.FileTimeUtc >= slot.LastWriteUtc && (job.CaughtUp || job.Finished);
        }
        public static Woken Take(SaveSlot slot, double ticksPerSecond)
        {
            if (slot == null || !slot.Exists) return null;
            if (!IsReady(slot))
                UnityEngine.Debug.Log("Réveil du village " + slot.Id + " : pas prêt, on attend la fin du calcul.");
            // Starts a job if none matches, which can happen when the file changed, then waits for
            // it to finish.
            Prepare(slot, ticksPerSecond);
            var job = _job;
            _job = null;
            // Stop lets the thread finish any catch-up still running; Join can therefore block
            // until it reaches its target.
            job.Stop = true;
            job.Thread.Join();
            if (job.CatchUpTicks > 0)
                UnityEngine.Debug.Log($"Réveil du village {slot.Id} : {AbsenceReport.DescribeDuration(job.CatchUpTicks)} d'absence calculés en {job.CatchUpSeconds:0.0} s.");
            if (job.Error != null)
            {
                UnityEngine.Debug.LogError($"Réveil du village {slot.Id} impossible, il reprend sans rattrapage : {job.Error}");
                return null;
            }
            var woken = new Woken { Loaded = job.Loaded, Village = job.Village, Summary = job.Summary,
                                    Problem = job.Problem, CatchUpSeconds = job.CatchUpSeconds };
            if (job.Loaded && job.Report != null)
            {
                // Closing the report reads the village, which is only possible once the thread has
                // ended.
                job.Report.End(job.Village, job.Done); // Le thread est arrêté : le rapport se clôt ici.
                woken.Report = job.Report;
            }
            return woken;
        }
        /// <summary>Abandonne le réveil en cours : son thread s'arrête sans que
        /// personne n'attende sa fin.</summary>
        public static void Discard()
        {
            var job = _job;
            _job = null;
            if (job != null) job.Abandon = true;
        }
        /// <summary>L'avancement du rattrapage, pour l'écran de chargement.</summary>
        public static bool TryGetProgress(SaveSlot slot, out Progress progress)
        {
            progress = default;
            var job = _job;
            if (job == null || slot == null || job.Slot.Id != slot.Id) return false;
            int done = job.ViewDone, target = job.ViewTarget;
            float seconds = job.ViewSeconds;
            var summary = job.Summary;
            // Nothing is reported before the first batch is published, which also keeps the rate
            // from being a division by zero.
            if (done <= 0 || target <= 0 || seconds <= 0 || summary == null) return false;
            float rate = done / seconds;
            progress.Fraction = Mathf.Clamp01((float)done / target);
            progress.SecondsLeft = Mathf.Max(0f, (target - done) / rate);
            progress.Ticks = target;
            progress.AwaySeconds = summary.RealTimeSince(DateTime.UtcNow).TotalSeconds;
            return true;
        }
        private static void Run(Job job)
        {
            try
            {
                var content = StoneAgeContent.Create();
                var baseSettings = new SimulationSettings();
                job.Loaded = job.Slot.TryLoad(content, baseSettings, out var village, out var summary, out var problem);
                job.Village = village; job.Summary = summary; job.Problem = problem;
                // A paused village or a failed load counts as caught up with no ticks simulated.
                if (!job.Loaded || summary.IsPaused) { job.CaughtUp = true; return; }
                var watch = Stopwatch.StartNew();
                var simulation = new VillageSimulation(village);
                job.Report = AbsenceReport.Begin(village);
                // Offline time is capped at MaxOfflineDays days of game time, e.g. 7 days gives
                // 10,080 ticks.
                long cap = village.Settings.MaxOfflineDays * 1440L; // 1440 ticks par jour de jeu
                while (!job.Abandon)
                {
                    long target = Math.Min(
                        (long)(summary.RealTimeSince(DateTime.UtcNow).TotalSeconds * job.TicksPerSecond), cap);
                    if (job.Done < target)
                    {
                        long batch = Math.Min(TicksPerBatch, target - job.Done);
                        for (long tick = 0; tick < batch; tick++) simulation.Tick();
                        job.Done += batch;
                        // Clamped to int so the progress values can be volatile; only the display
                        // is affected past about 2.1 billion ticks.
                        job.ViewTarget = (int)Math.Min(target, int.MaxValue);
                        job.ViewDone = (int)Math.Min(job.Done, int.MaxValue);
                        job.ViewSeconds = (float)watch.Elapsed.TotalSeconds;
                        continue;
                    }
                    // The first time the target is reached, the time and ticks spent catching up
                    // are recorded once.
                    if (!job.CaughtUp) { job.CatchUpSeconds = watch.Elapsed.TotalSeconds; job.CatchUpTicks = job.Done; job.CaughtUp = true; }
                    if (job.Stop) break;
                    // Once caught up, the thread waits in 100 ms steps and keeps following real
                    // time until Take stops it.
                    Thread.Sleep(100);
                }
            }
            catch (Exception exception) { job.Error = exception; }
            finally { job.Finished = true; }
        }
        // Les champs statiques peuvent survivre d'une session de jeu à l'autre : le
        // réveil en cours est abandonné au démarrage et à la sortie.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Discard();
            // Removing first keeps repeated resets from registering the handler twice.
            Application.quitting -= Discard;
            Application.quitting += Discard;
        }
    }
}
