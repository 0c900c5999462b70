namespace PribeVio.Simulation.World;

public enum Terrain : byte
{
    Grass,
    Forest,
    Water,
    // Outside the planet's disc. Always treated as blocked.
    Void,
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
