namespace PribeVio.Simulation.World
{
    /// <summary>
    /// New biomes come in as data, with no code branch for each one.
    /// </summary>
    public enum BiomeType { Plain, Forest, Mountain }   // future biomes get data like resources/buildings
}
