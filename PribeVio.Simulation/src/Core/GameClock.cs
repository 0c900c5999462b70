namespace PribeVio.Simulation.Core
{
    /// <summary>
    /// Simulation time in whole ticks.
    /// </summary>
    public sealed class GameClock
    {
        /// <summary>Ticks per game hour: one tick is a game minute.</summary>
        public const int TicksPerHour = 60;
        public const int HoursPerDay = 24;
        /// <summary>
        /// 60 × 24 = 1440 ticks per game day.
        /// </summary>
        public const int TicksPerDay = TicksPerHour * HoursPerDay;
        public const float HoursPerTick = 1f / TicksPerHour;

        public GameClock(long startTick = 0) => Tick = startTick;

        /// <summary>The number of ticks elapsed since the simulation started.</summary>
        public long Tick { get; private set; }

        /// <summary>Game days are <see cref="TicksPerDay"/> ticks, starting at day 0.</summary>
        public int Day => (int)(Tick / TicksPerDay);

        /// <summary>
        /// The minute within the day, 0..1439 for a non-negative tick.
        /// </summary>
        public int TickOfDay => (int)(Tick % TicksPerDay);

        /// <summary>Hour of the day as a fraction, e.g. 13.5 for half past one.</summary>
        public float HourOfDay => TickOfDay / (float)TicksPerHour;

        /// <summary>
        /// True once per day, at ticks 0, 1440, 2880, and so on.
        /// </summary>
        public bool IsStartOfDay => TickOfDay == 0;

        /// <summary>The first tick of each hour.</summary>
        public bool IsStartOfHour => Tick % TicksPerHour == 0;

        /// <summary>
        /// The day is widened before multiplying, so a large day cannot overflow int. A fractional
        /// minute is truncated: day 2 at hour 13.5 gives 2880 + 810 = 3690.
        /// </summary>
        public static long TicksAt(int day, float hour) => day * (long)TicksPerDay + (long)(hour * TicksPerHour);

        public void Advance() => Tick++;
    }
}
