using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>
    /// The members other than Ok give the reason a placement was refused.
    /// </summary>
    public enum PlacementResult
    {
        Ok,
        UnknownBuilding,
        AlreadyBuilt,
        OutOfBounds,
        BlockedTerrain,
        BlockedByNode,
        Occupied,
        NotEnoughResources,
        BlocksEntrance,
        NoEntrance,
        OnPath,
        NotBuildable,
        NotUnlocked,    // the def's UnlockedBy is unresearched (save said otherwise)
        NoFarmNearby,   // a plot's farm isn't among the villager's farms anymore
        OutOfBuilderRange, // a building's zone spans the map and no builder hut still stands
        NoResourceNearby, // a woodcutter's zone holds no living tree (any clear, or cut since)
        TooCloseToTree, // a woodcutter's zone holds a tree that protects its surroundings
        FarmFull,       // a farm already has its pends

        FarmKindNotChosen, // a farm without an idea still has nothing to do (crop vs livestock)
        NoRockNearby,      // a quarry or ore mine's zone holds no matching rock right now
        NotOnReservedSite, // inside a village: outside the supplies area and off a planned spot
        OnReservedSite,    // a building on somebody's planned spot (its pile or its own site)
        /// <summary>
        /// AlreadyReserved is deliberately missing: placing on an existing pile moves that pile.
        /// </summary>
        Replaying,         // would change village pictures already saved — see SimulationCore.Replaying
        // AlreadyReserved is not here: placing a building on a spot that already has a
        // construction pile, or a path on a spot the player dropped materials at, moves the
        // pile there — picking it up elsewhere losing the dropped things would be worse
    }

    /// <summary>
    /// Only Ok demolishes; every other member leaves the building standing.
    /// </summary>
    public enum DemolishResult
    {
        Ok,
        NotInVillage,   // wild maps don't demolish yet
        /// <summary>
        /// The village center can never be demolished this way; Abandon is the way to lose the
        /// village.
        /// </summary>
        VillageCenter,  // the first hut stays — use Abandon to lose the village
        NotEnoughStorage, // demolishing it would evict over capacity
        StarterCrate,   // the crate holds the whole village's starting stock — open it first
        Replaying,      // the replay has strayed — pictures already saved wait for the end
    }
}
