/*
 * Three resource categories; Construction is zero, so an unset field defaults to Construction.
 */
namespace PribeVio.Simulation.Data
{
    public enum ResourceCategory { Construction, Food, Material }
}
