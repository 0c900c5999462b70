using System.Collections.Generic;

namespace PribeVio.Simulation
{
    /// <summary>
    /// What happened during the current simulated tick, for the player's UI.
    /// </summary>
    public sealed class SimulationEventLog
    {
        /// <summary>
        /// Preallocated so that a busy tick does not need to grow the list; Clear keeps this
        /// capacity.
        /// </summary>
        private readonly List<SimulationEvent> _pending = new List<SimulationEvent>(256);

        public IReadOnlyList<SimulationEvent> Pending
        {
            get { return _pending; }
        }

        internal void Add(SimulationEvent e)
        {
            // Events are kept in the order they were added.
            _pending.Add(e);
        }

        /// <summary>
        /// Must be called between ticks, otherwise events from earlier ticks stay visible in
        /// Pending.
        /// </summary>
        public void Clear() { _pending.Clear(); }
    }
}
