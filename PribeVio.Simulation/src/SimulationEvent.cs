namespace PribeVio.Simulation
{
    /// <summary>
    /// Describes what happened this tick.
    /// </summary>
    public readonly struct SimulationEvent
    {
        public readonly long Tick;
        public readonly SimulationEventType Type;

        /// <summary>Id of the mimo concerned; -1 when the event concerns none in particular.</summary>
        public readonly int SubjectId;

        /// <summary>
        /// The subject's name, captured when the event is added: the mimo may have
        /// left by then, and the player should still see whom it was about. Null when
        /// SubjectId is -1.
        /// </summary>
        public readonly string SubjectName;

        /// <summary>
        /// Defaults to 1 in the constructor for events that concern a single occurrence.
        /// </summary>
        public readonly int Count;

        /// <summary>
        /// Id of a second person concerned; -1 for the events that concern only one.
        /// </summary>
        public readonly int OtherId;

        /// <summary>See <see cref="OtherId"/>.</summary>
        public readonly string OtherName;

        /// <summary>
        /// Logement du sujet. -1 si l'événement ne nomme personne ou si le sujet n'est
        /// pas logé.
        /// </summary>
        public readonly int HouseholdId;

        /// <summary>
        /// Every optional parameter defaults to the "none" marker described on its field, so naming
        /// the subject alone is enough for a single-mimo event.
        /// </summary>
        public SimulationEvent(long tick, SimulationEventType type, int subjectId = -1, string subjectName = null,
            int count = 1, int otherId = -1, string otherName = null, int householdId = -1)
        {
            HouseholdId = householdId;
            OtherId = otherId;
            OtherName = otherName;
            Tick = tick;
            Type = type;
            SubjectId = subjectId;
            SubjectName = subjectName;
            Count = count;
        }
    }
}
