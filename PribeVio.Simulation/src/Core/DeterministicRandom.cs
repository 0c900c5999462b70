using System;

namespace PribeVio.Simulation.Core
{
    /// <summary>
    /// A small deterministic pseudo-random number generator (PCG32).
    /// </summary>
    public sealed class DeterministicRandom
    {
        private const ulong Multiplier = 6364136223846793005UL;
        private ulong _state;
        private readonly ulong _increment;

        public DeterministicRandom(ulong seed, ulong stream = 54)
        {
            // PCG32 seeding: step from zero, add the seed, step again. The state then does not
            // start at the raw seed.
            _state = 0;
            // The increment must be odd for the full period. The shift drops the stream's top bit,
            // so streams differing only there behave alike.
            _increment = (stream << 1) | 1UL;
            NextUInt();
            _state += seed;
            NextUInt();
        }

        /// <summary>Reopens a generator from a saved state and increment.</summary>
        public static DeterministicRandom FromState(ulong state, ulong increment) { return new DeterministicRandom(state, increment, true); }

        /// <summary>Reopens the pair <see cref="FromState"/> was given.</summary>
        /// <param name="state">The saved state.</param>
        /// <param name="increment">The saved increment.</param>
        /// <param name="_">Only tells this constructor apart from the seeding one; never read.</param>
        private DeterministicRandom(ulong state, ulong increment, bool _)
        {
            // Skips the seeding steps, so the next draw continues exactly where the saved
            // generator stopped.
            _state = state;
            _increment = increment;
        }

        /// <summary>The word the next draw advances from.</summary>
        public ulong State { get { return _state; } }

        /// <summary>The increment that must travel with the state.</summary>
        public ulong Increment { get { return _increment; } }

        /// <summary>The next 32-bit output of the generator.</summary>
        public uint NextUInt()
        {
            ulong oldState = _state;
            _state = oldState * Multiplier + _increment;
            // The output comes from the old state, while the new state is already stored: an
            // xorshift, then a rotation by the top five bits.
            uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
            int rot = (int)(oldState >> 59);
            // The mask keeps the left shift within 0..31. With rot 0 the result is xorShifted
            // unrotated.
            return (xorShifted >> rot) | (xorShifted << ((-rot) & 31));
        }

        public int NextInt(int maxExclusive)
        {
            if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
            // Multiply-and-shift maps the 32-bit draw into [0, maxExclusive). A draw of 2^31 with
            // maxExclusive 10 gives 5.
            ulong randomProduct = (ulong)NextUInt() * (ulong)maxExclusive;
            return (int)(randomProduct >> 32);
        }

        /// <summary>
        /// Throws when maxExclusive is not above min. A span wider than int.MaxValue overflows the
        /// subtraction.
        /// </summary>
        public int NextInt(int min, int maxExclusive) => min + NextInt(maxExclusive - min);

        /// <summary>A float in [0, 1).</summary>
        public float NextFloat() => (NextUInt() >> 8) * (1f / (1 << 24));

        /// <summary>
        /// NextFloat scales the top 24 bits by 2^-24, so it never reaches 1. Probability 1
        /// therefore always hits, and 0 or below never does.
        /// </summary>
        public bool Chance(float probability) => NextFloat() < probability;
    }
}
