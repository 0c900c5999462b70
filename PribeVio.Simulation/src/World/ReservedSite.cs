/*
 * Describes a square zone of Size by Size tiles starting at Origin, with the far edges excluded,
 * and answers whether a tile lies in it, whether a building footprint fits wholly inside, or
 * whether a footprint touches it.
 */
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.World;

public sealed class ReservedSite
{
    public ReservedSite(SiteKind kind, GridPos origin, int size)
    {
        Kind = kind;
        Origin = origin;
        Size = size;
    }

    public SiteKind Kind { get; }

    public GridPos Origin { get; }

    public int Size { get; }

    /// <summary>
    /// For origin (10, 4) and size 5 the center is (12, 6); for an even size it falls on the higher
    /// of the two middle tiles.
    /// </summary>
    public GridPos Center => new (Origin.X + Size / 2, Origin.Y + Size / 2);

    public bool Contains(GridPos p)
    {
        return p.X >= Origin.X && p.Y >= Origin.Y &&
               p.X < Origin.X + Size && p.Y < Origin.Y + Size;
    }

    public bool Holds(GridPos origin, int width, int height)
    {
        return origin.X >= Origin.X && origin.Y >= Origin.Y &&
               origin.X + width <= Origin.X + Size && origin.Y + height <= Origin.Y + Size;
    }

    // A building overlaps the zone if its footprint touches any of the zone's tiles.
    public bool Overlaps(GridPos origin, int width, int height)
    {
        return origin.X < Origin.X + Size && origin.X + width > Origin.X &&
               origin.Y < Origin.Y + Size && origin.Y + height > Origin.Y;
    }
}
