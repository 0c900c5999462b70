using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Game
{
    /// <summary>Données de navigation entre les scènes Unity.</summary>
    public static class GameSession
    {
        /// <summary>
        /// Written by one scene and read by the next. Reset clears it at the start of each run.
        /// </summary>
        public static string PendingSlot;
        /// <summary>Mode énergie : rafraîchir sans rejouer le temps d'absence.</summary>
        public static bool SkipAbsence;
        public static NewVillage PendingNewVillage;
        /// <summary>Le bouton menu revient sur l'écran d'accueil, où les annonces passent.</summary>
        public static bool TitleScreenDone;
        /// <summary>Fenêtre à montrer une fois l'accueil passé (localisation non sûre hors écran).</summary>
        public static string PendingMessageTitle;
        public static string PendingMessage;
        public static MainMenuView.Page PendingTitlePage;

        /// <summary>
        /// Without this, values from a previous play session would survive in the editor when
        /// domain reload is off.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            PendingSlot = null;
            PendingNewVillage = null;
            SkipAbsence = false;
            TitleScreenDone = false;
            PendingMessageTitle = null;
            PendingMessage = null;
            // News is the default page for the title screen.
            PendingTitlePage = MainMenuView.Page.News;
        }

        public sealed class NewVillage
        {
            public string Name;
            public BiomeType Biome;
            public int Seed;
        }
    }
}
