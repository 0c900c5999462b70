namespace PribeVio.Game
{
    /// <summary>The village ages as the simulation counts them: a village starts in age 1.</summary>
    public static class Age
    {
        public const int Modern = 2;
        public const int Advanced = 3;
    }
}
