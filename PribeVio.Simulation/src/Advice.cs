using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation {
    /// <summary>One piece of advice about the village.</summary>
    public sealed class Advice {
        public AdviceKind Kind { get; internal set; }
        public int Severity { get; internal set; }
        /// <summary>How many of them.</summary>
        public int Count { get; internal set; }
        public float Value { get; internal set; }
        public float Target { get; internal set; }
        public ResourceDef Resource { get; internal set; }
        /// <summary>
        /// -1 means the advice refers to no building.
        /// </summary>
        public int BuildingId { get; internal set; } = -1;
        /// <summary>
        /// Advice that involves several evtador lists them here; Count may be larger than the list.
        /// </summary>
        public List<Mimo> Evtador { get; } = new List<Mimo>(4);
    }
}
