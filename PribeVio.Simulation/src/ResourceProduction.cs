using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// One resource as it hangs together: what it gives per day (honest average over recent
    /// days), what its workers use per day, what's in the village right now (buildings plus
    /// bags still on the floor), how many buildings make it, and how many villagers stand
    /// watch — everything the Items panel shows in one line per resource.
    public struct ResourceProduction
    {
        public PribeVio.Simulation.Data.ResourceDef Resource;
        public float PerDay;         // produced — worker yields plus factory time-multiplied extras
        public float UsedPerDay;     // consumed — factories tick input/paid for at 1×
        public int DaysAveraged;
        /// <summary>
        /// InStock covers buildings plus bags on the floor; Carried is counted separately.
        /// </summary>
        public float InStock;
        public float Carried;
        public int Buildings;
        public int Workers;
    }
}
