/*
 * Two gift prize kinds, Knowledge or Resource, stored in a single byte each.
 */
namespace PribeVio.Simulation.Data
{
    public enum GiftPrizeKind : byte { Knowledge, Resource }
}
