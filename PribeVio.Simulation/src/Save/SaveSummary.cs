using System;

namespace PribeVio.Simulation.Save
{
    /// <summary>
    /// The headline details of a save file, read on their own so a menu can list
    /// saves without rebuilding every village in them.
    /// </summary>
    public sealed class SaveSummary
    {
        internal SaveSummary(
            int formatVersion,
            string villageName,
            long tick,
            int population,
            DateTime? savedAtUtc,
            bool isPaused = false)
        {
            FormatVersion = formatVersion;
            VillageName = villageName;
            Tick = tick;
            Population = population;
            SavedAtUtc = savedAtUtc;
            IsPaused = isPaused;
        }

        public int FormatVersion { get; }

        public string VillageName { get; }

        public long Tick { get; }

        /// <summary>The number of whole in-game days elapsed.</summary>
        public int Day => (int)(Tick / Core.GameClock.TicksPerDay);

        /// <summary>
        /// Tick 3000 gives 1560 minutes left over, which is 26 hours past the day start before the
        /// modulo; the result is 120 minutes in, so 2.0 hours.
        /// </summary>
        public float HourOfDay => (int)(Tick % Core.GameClock.TicksPerDay) / 60f;

        public int Population { get; }

        /// <summary>The village was saved while paused.</summary>
        public bool IsPaused { get; }

        /// <summary>When the save was written, if it was recorded.</summary>
        public DateTime? SavedAtUtc { get; }

        /// <summary>
        /// How long the world sat unlived between the save and <paramref name="nowUtc"/>,
        /// in real time. Zero for a save with no recorded time or a clock that ran
        /// backwards.
        /// </summary>
        public TimeSpan RealTimeSince(DateTime nowUtc)
        {
            if (SavedAtUtc == null)
            {
                return TimeSpan.Zero;
            }

            // The current time is converted to UTC first so it compares with the stored UTC time.
            TimeSpan elapsed = VillageSerializer.ToUtc(nowUtc) - SavedAtUtc.Value;
            // Negative spans are clamped to zero, so a clock set backwards never reports negative
            // time.
            return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
        }
    }
}
