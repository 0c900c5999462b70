using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The state of a mourning gathering: when it runs, and where each mourner stands on its rings.
    /// </summary>
    public sealed class Mourning
    {
        /// <summary>True while the dead are still being mourned.</summary>
        public bool IsActive { get; internal set; }
        /// <summary>The tick the mourning started.</summary>
        public long StartTick { get; internal set; }
        /// <summary>The tick the gathering ends.</summary>
        public long EndTick { get; internal set; }
        /// <summary>True once the gathering has ended while the mourning is still active.</summary>
        public bool IsReturningHome(long tick) { return IsActive && tick >= EndTick; }
        /// <summary>True while this villager holds a place at the gathering.</summary>
        public bool IsInMourning(Mimo mimo) { return IsActive && mimo.DanceSlot >= 0; }
        /// <summary>How many villagers take part.</summary>
        public int Count { get; internal set; }
        /// <summary>The radius of the outer circle.</summary>
        public float RingRadius { get; internal set; }
        /// <summary>How many mourners there are.</summary>
        public int MournerCount { get; internal set; }
        /// <summary>How many of the mourners stand on the outer circle; the rest stand inside it.</summary>
        public int CircleCount { get; internal set; }
        /// <summary>The innermost radius the inner mourners are spread from.</summary>
        public float InnerMinRadius { get; internal set; }
        /// <summary>The name of the mourning.</summary>
        public string Name { get; internal set; } = string.Empty;
        /// <summary>The rings of the gathering, one per gathering place.</summary>
        public System.Collections.Generic.List<GatheringRing> Branches { get; } = new System.Collections.Generic.List<GatheringRing>();
        /// <summary>The ring at the mourner's gathering place.</summary>
        public GatheringRing BranchOf(Mimo mimo) { return GatheringRing.Find(Branches, mimo.GatherPlace); }
        /// <summary>Is this mourner one of those standing on the outer circle?</summary>
        public bool IsOnCircle(Mimo mimo) { return IsActive && mimo.DanceSlot >= 0 && mimo.DanceSlot < (BranchOf(mimo)?.CircleCount ?? CircleCount); }
        /// <summary>
        /// Where this mourner stands, in polar form about the gathering's centre; false when this
        /// villager is not mourning. The outer circle sits at its ring's <see cref="GatheringRing.Radius"/>;
        /// the inner crowd is spread between the innermost radius and that one.
        /// </summary>
        public bool TryGetPlace(Mimo mimo, out float angleDegrees, out float radius)
        {
            angleDegrees = 0f;
            radius = 0f;
            // A negative dance slot means no place, so both outputs stay zero when false is
            // returned.
            if (!IsActive || mimo.DanceSlot < 0) return false;
            angleDegrees = mimo.DanceAngle;
            GatheringRing branch = BranchOf(mimo);
            // A mourner whose gathering place has no ring falls back to the gathering-wide radius
            // and counts.
            float ringRadius = branch?.Radius ?? RingRadius;
            int circleCount = branch?.CircleCount ?? CircleCount;
            // Slots below the circle count stand on the outer circle; the rest are numbered from
            // zero among the inner crowd.
            if (mimo.DanceSlot < circleCount)
            {
                radius = ringRadius;
                return true;
            }
            // The inner crowd size is the total minus the circle count. With 12 mourners and 8 on
            // the circle, slot 10 is inner place 2 of 4. The angle from this call is dropped
            // because the stored dance angle is used.
            Festival.InnerPlace(mimo.DanceSlot - circleCount, (branch?.Count ?? MournerCount) - circleCount, branch?.InnerMinRadius ?? InnerMinRadius, ringRadius, 0, out _, out radius);
            return true;
        }
    }
}
