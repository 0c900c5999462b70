/*
 * Lists the amenity kinds Baths and Inn, with None as the zero default.
 */
namespace PribeVio.Simulation.Data
{
    public enum Amenity { None, Baths, Inn }
}
