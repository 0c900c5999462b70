namespace PribeVio.Simulation.World
{
    /// <summary>
    /// Stored as a byte, so adding a member must keep the existing values unchanged.
    /// </summary>
    public enum Terrain : byte { Grass, Forest, Rock, Water, Void }   // extensible later (sand, mountain...)
}
