/*
 * Lists the outcomes of painting a zone tile; Ok is zero, every other value names a failure.
 */
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    public enum ZonePaintResult
    {
        Ok, NoZone, OutOfMap, NotLand, TooFar, ZoneFull, AlreadyInZone, NotInZone, LastTile,
    }
}
