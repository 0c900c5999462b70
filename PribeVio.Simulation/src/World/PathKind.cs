/*
 * Two byte-sized enums: path kinds with None as zero, and Stone or Ore site kinds.
 */
namespace PribeVio.Simulation.World
{
    public enum PathKind : byte { None, Dirt, Stone }
    public enum SiteKind : byte { Stone, Ore }
}
