namespace PribeVio.Simulation.World;

/// <summary>
/// Stored as a byte, so adding a member must keep the existing values unchanged.
/// </summary>
public enum Terrain : byte
{
    Grass,
    Forest,
    Rock,
    Water,
    // Outside the planet's disc. Always treated as blocked.
    Void,
    // extensible later (sand, mountain...)
}

public static class TerrainExtensions
{
    /// <summary>
    /// Currently the same set of terrains as IsWalkable; the two are separate checks.
    /// </summary>
    public static bool IsBuildable(this Terrain terrain)
    {
        return terrain == Terrain.Grass || terrain == Terrain.Forest;
    }

    public static bool IsWalkable(this Terrain terrain)
    {
        return terrain == Terrain.Grass || terrain == Terrain.Forest;
    }
}
