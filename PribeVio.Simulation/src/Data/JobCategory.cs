/*
 * Lists job categories; None is zero, so an unset JobCategory reads as None.
 */
namespace PribeVio.Simulation.Data
{
    public enum JobCategory { None, Food, Builders, Hauling, Materials }
}
