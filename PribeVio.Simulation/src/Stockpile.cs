using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// All stored resources as one group, summed over the storage buildings.
    /// </summary>
    public sealed class Stockpile
    {
        private readonly GameDefinitions _definitions;
        private readonly System.Collections.Generic.IReadOnlyList<Storage> _storages;

        public Stockpile(GameDefinitions definitions, System.Collections.Generic.IReadOnlyList<Storage> storages)
        {
            _definitions = definitions;
            _storages = storages;
        }

        /// <summary>
        /// Available total of a resource, summed over all storage buildings.
        /// </summary>
        public float Get(string resourceId)
        {
            // The resource is looked up by its id first, then summed through the overload below.
            return Get(_definitions.Resource(resourceId));
        }

        public float Get(ResourceDef resource)
        {
            float amount = 0f;
            // The total is recomputed on every call; nothing is cached, so it always reflects the
            // current storage contents.
            for (int k = 0; k < _storages.Count; k++) amount += _storages[k].Get(resource);
            return amount;
        }

        public bool CanAfford(System.Collections.Generic.IReadOnlyList<ResourceAmount> cost)
        {
            // Each cost line is compared with the whole stock on its own, so a resource listed
            // twice is not summed across its lines. An empty cost is always affordable.
            for (int k = 0; k < cost.Count; k++)
            {
                // The amounts may be spread over several buildings, as long as their sum covers
                // the cost.
                if (Get(cost[k].ResourceId) < cost[k].Amount) return false;
            }
            return true;
        }

        /// <summary>
        /// Total food stored, summed over all storage buildings.
        /// </summary>
        public float TotalFood
        {
            get
            {
                float total = 0f;
                for (int k = 0; k < _storages.Count; k++) total += _storages[k].TotalFood;
                return total;
            }
        }
    }
}
