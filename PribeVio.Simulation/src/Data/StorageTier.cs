/*
 * Describes one upgrade level of a tiered building: its footprint, how many resource types it
 * holds, the capacity per type and a running cost factor, all fixed at construction.
 */
namespace PribeVio.Simulation.Data
{
    public sealed class StorageTier
    {
        public StorageTier(int width, int height, int typeSlots, float capacityPerType, float totalCostFactor)
        {
            Width = width;
            Height = height;
            TypeSlots = typeSlots;
            CapacityPerType = capacityPerType;
            TotalCostFactor = totalCostFactor;
        }

        public int Width { get; }
        public int Height { get; }
        public int TypeSlots { get; }
        public float CapacityPerType { get; }
        public float TotalCostFactor { get; }
        /// <summary>
        /// BuildingDef compares the first and last tiers' Cells to decide whether a depot grows.
        /// </summary>
        public int Cells => Width * Height;
    }
}
