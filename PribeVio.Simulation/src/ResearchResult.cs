namespace PribeVio.Simulation
{
    /// <summary>
    /// AfterTutorial and Busy both refuse a project, but only AfterTutorial clears once the
    /// tutorial ends.
    /// </summary>
    public enum ResearchResult
    {
        Ok,
        Unknown,
        AlreadyDone,
        Busy,
        MissingPrerequisite,
        NotEnoughKnowledge,
        MissingMaterials,
        AfterTutorial,   // unlike Busy, becomes possible once the tutorial is over
        Replaying,       // the replay has strayed — pictures already saved wait for the end
        MissingBuilding, // the prerequisite lost every building that taught it
    }
}
