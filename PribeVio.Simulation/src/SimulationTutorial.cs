namespace PribeVio.Simulation
{
    /// What one tutorial beat is worth cheering: the hut is the founding cheer (it carries the
    /// crate's celebrations too), every other beat is a building going up.
    public enum TutorialHelpKind
    {
        /// <summary>
        /// Values start at 1 because MigrantsWithCrate is the combination of Migrants and Crate, 1
        /// + 2 = 3.
        /// </summary>
        Migrants = 1,          // wave up: five people are at the gate, two huts wait in the village
        Crate = 2,             // wave up: write your own list — the tutorial stops here
        MigrantsWithCrate = 3, // one wave: welcome both, then list the crate
    }

    /// <summary>
    /// Declared in the order the tutorial walks through its steps.
    /// </summary>
    public enum TutorialStep
    {
        BuilderHut, Huts, Woodcutter, Gatherer, Quarry, Well, Path, DoubleHuts, Campfire, Warehouse,
        Housing, // not in Order: no building to wait for, so the game adds no night note
    }
}
