using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The WorkStep pairs go in order, a Going step first and then the act at the place it leads
    /// to.
    /// </summary>
    internal enum WorkStep   // the path inside one visit to a node
    {
        None,
        GoingToNode, Harvesting,
        GoingToStorage, Depositing,
        GoingToPickup, PickingUp,
        GoingToSite, Constructing,
        GoingToInput, TakingInput,  // a processing building asking on its walls
        /// <summary>
        /// Processing ends as soon as the worker arrives, because nothing has to be carried.
        /// </summary>
        GoingToWork, Processing,    // (the duration), done the moment he walks up: nothing to carry
    }
}
