using System;
using System.Collections.Generic;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The festival dance, in worldwide time. A meadow gathering dancing in round dances, one ring per
    /// gathering; the festival clock is global and every ring starts together. One festival at a time.
    /// </summary>
    public sealed class Festival
    {
        public bool IsActive { get; internal set; }

        public int Number { get; internal set; }

        public long StartTick { get; internal set; }

        /// <summary>Total dancers over every ring.</summary>
        public int DancerCount { get; internal set; }

        /// <summary>The radius used when a mimo's ring is unknown; each ring turns round its own centre.</summary>
        public float RondeRadius { get; internal set; }

        /// <summary>One turn of the round dances, so far this festival.</summary>
        public float RotationDegrees { get; internal set; }

        /// <summary>Hearts sent so far this festival.</summary>
        public int HeartsSent { get; internal set; }

        /// <summary>Newborns over the festival's rings.</summary>
        public int LastBirths { get; internal set; }

        /// <summary>Elders over the festival's rings.</summary>
        public int LastElders { get; internal set; }

        /// <summary>How many dancers stand on the circle when a mimo's ring is unknown.</summary>
        public int CircleCount { get; internal set; }

        /// <summary>Dancers beyond the circle gather INSIDE it, from this radius outward.</summary>
        public float InnerMinRadius { get; internal set; }

        /// <summary>Each gathering building's own ring, one per gathering.</summary>
        public List<GatheringRing> Branches { get; } = new List<GatheringRing>();

        /// <summary>The ring of a mimo's own gathering building.</summary>
        public GatheringRing BranchOf(Mimo mimo)
        {
            return GatheringRing.Find(Branches, mimo.GatherPlace);
        }

        /// <summary>The angle, in degrees, of a mimo's own place on the circle or inside it; -1 when it has none.</summary>
        public float AngleOf(Mimo mimo)
        {
            if (!IsActive || mimo.DanceSlot < 0)
            {
                return -1f;
            }

            // Ring dancers add the festival's turn to their own angle, the gathering inside stays
            // still. The modulo keeps the sign, so -30 plus a turn of 0 gives -30, and the next
            // line lifts it to 330.
            float angle = (mimo.DanceAngle + (IsOnCircle(mimo) ? RotationDegrees : 0f)) % 360f;
            return angle < 0f ? angle + 360f : angle;
        }

        /// <summary>True for a dancer on the circle, false for one of the gathering inside it.</summary>
        public bool IsOnCircle(Mimo mimo)
        {
            // Slots below the ring's circle count stand on the circle; when the mimo has no known
            // ring the festival-wide count is used instead.
            return mimo.DanceSlot >= 0 && mimo.DanceSlot < (BranchOf(mimo)?.CircleCount ?? CircleCount);
        }

        /// <summary>
        /// A mimo's own place right now: the angle and the radius from the centre. The radius is the ring's,
        /// and the dancers beyond the circle sit INSIDE it — {false} until the festival has begun.
        /// </summary>
        public bool TryGetPlace(Mimo mimo, out float angleDegrees, out float radius)
        {
            angleDegrees = AngleOf(mimo);
            radius = 0f;
            // AngleOf returns -1 both when the festival is off and when the mimo has no slot, and
            // either case means no place.
            if (angleDegrees < 0f)
            {
                return false;
            }

            GatheringRing ring = BranchOf(mimo);
            float circleRadius = ring?.Radius ?? RondeRadius;
            int circle = ring?.CircleCount ?? CircleCount;
            if (mimo.DanceSlot < circle)
            {
                radius = circleRadius;
            }
            else
            {
                // The inner index and count leave out the circle, so the first dancer past the
                // circle gets index 0 of the inner gathering. Only the radius is kept here,
                // because AngleOf has already given the angle.
                InnerPlace(mimo.DanceSlot - circle, (ring?.Count ?? DancerCount) - circle,
                    ring?.InnerMinRadius ?? InnerMinRadius, circleRadius, Number, out _, out radius);
            }

            return true;
        }

        // A place inside the full ring: clear of the circle by a little gap, spread over equal areas
        // outward from the inner radius, with own angles each festival.
        private const float InnerGap = 0.8f;
        private const float GoldenAngle = 137.50777f;

        public static void InnerPlace(int index, int count, float minRadius, float circleRadius, int seed,
            out float angleDegrees, out float radius)
        {
            // When the circle is tighter than the inner radius plus the gap, the limit falls back
            // to the inner radius and every inner dancer sits on that one radius.
            float limit = Math.Max(minRadius, circleRadius - InnerGap);
            // Using the mid-point of each share keeps the first and last dancers off both edges.
            // With count 4, t runs 0.125, 0.375, 0.625, 0.875, and a zero count still divides by
            // 1.
            float t = (index + 0.5f) / Math.Max(1, count);
            // Interpolating the squared radius gives equal areas, not equal widths. With min 2,
            // limit 4 and t 0.5, the radius is sqrt(4 + 12 * 0.5), about 3.16, not 3.
            radius = (float)Math.Sqrt(minRadius * minRadius
                + ((limit * limit) - (minRadius * minRadius)) * t);
            // Each step adds the golden angle so no two dancers line up along a spoke. The seed
            // shifts the whole pattern by 47 degrees per festival number.
            angleDegrees = (index * GoldenAngle + (seed * 47f)) % 360f;
        }

        public static float InnerMinRadiusFor(int treeWidth, int treeHeight)
        {
            // Half the larger side of the footprint clears the building from its centre, and 0.6
            // more leaves a little air around it.
            return (Math.Max(treeWidth, treeHeight) * 0.5f) + 0.6f;
        }
    }

    /// <summary>
    /// The gathering ring of one gathering: who dances there, how wide, how many stand on the circle.
    /// </summary>
    public sealed class GatheringRing
    {
        /// <summary>The ring's centre, the gathering building itself.</summary>
        public Building Place { get; internal set; }

        /// <summary>How many dance there.</summary>
        public int Count { get; internal set; }

        /// <summary>The circle's radius.</summary>
        public float Radius { get; internal set; }

        /// <summary>How many dancers stand on the circle itself; the rest gather inside it.</summary>
        public int CircleCount { get; internal set; }

        /// <summary>The inner radius of the gathering inside: the building's footprint, and a little air.</summary>
        public float InnerMinRadius { get; internal set; }

        /// <summary>
        /// The next free slot in this ring, handed out as dancers join.
        /// </summary>
        internal int NextSlot;

        internal GatheringRing(Building place)
        {
            Place = place;
        }

        internal static GatheringRing Find(List<GatheringRing> rings, Building place)
        {
            // A mimo with no gathering building has no ring, and callers fall back to the
            // festival-wide values.
            if (place == null)
            {
                return null;
            }

            for (int i = 0; i < rings.Count; i++)
            {
                if (rings[i].Place == place)
                {
                    return rings[i];
                }
            }

            return null;
        }

        internal void Measure(SimulationSettings settings)
        {
            Radius = settings.RondeRadiusFor(Count);
            // At least one dancer stands on the circle even when the setting is 0 or negative, and
            // never more than the ring holds. An empty ring gives 0.
            CircleCount = Math.Min(Count, Math.Max(1, settings.RondeCircleMax));
            // Place must be set before this is called, because the footprint comes from its
            // definition.
            InnerMinRadius = Festival.InnerMinRadiusFor(Place.Def.Width, Place.Def.Height);
        }
    }
}
