using System;

namespace PribeVio.Simulation.Core
{
    /// <summary>
    /// A grid cell with value equality on X and Y.
    /// </summary>
    public readonly struct GridPos : IEquatable<GridPos>
    {
        public readonly int X;
        public readonly int Y;

        public GridPos(int x, int y) { X = x; Y = y; }

        /// <summary>Chebyshev distance: the minimum number of steps an agent
        /// needs with 8-way movement (diagonal moves cost the same as
        /// orthogonal moves).</summary>
        public int ChebyshevDistance(GridPos other)
            => Math.Max(Math.Abs(X - other.X), Math.Abs(Y - other.Y));

        /// <summary>
        /// Plain addition, with no bounds check.
        /// </summary>
        public GridPos Offset(int dx, int dy) => new GridPos(X + dx, Y + dy);

        public bool Equals(GridPos other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is GridPos other && Equals(other);
        /// <summary>
        /// HashCode.Combine is seeded per process, so these hashes must not be saved or compared
        /// across runs.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";

        public static bool operator ==(GridPos a, GridPos b) => a.Equals(b);
        public static bool operator !=(GridPos a, GridPos b) => !a.Equals(b);
    }
}
