namespace PribeVio.Simulation.World;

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
