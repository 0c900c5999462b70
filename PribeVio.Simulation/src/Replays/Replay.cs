using System;
using System.Collections.Generic;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Replays
{
    /// <summary>Une partie enregistrée : la fondation du village, les réglages qui en écartent, puis chaque action du joueur — rejouable à l'identique.</summary>
    public sealed class Replay
    {
        public ReplayInfo Info { get; } = new ReplayInfo();
        /// <summary>Les réglages qui diffèrent de ceux du code au moment de la fondation.</summary>
        public SettingsOverrides Settings { get; internal set; } = new SettingsOverrides();
        /// <summary>Les empreintes d'état prises au début de chaque jour, dans l'ordre — de quoi vérifier un rejeu en route, sans retenir un village entier en mémoire.</summary>
        public List<ReplayCheckpoint> Checkpoints { get; } = new List<ReplayCheckpoint>();
        /// <summary>Les actions du joueur, dans l'ordre — des temps croissants.</summary>
        public List<PlayerAction> Actions { get; } = new List<PlayerAction>();
    }

    /// <summary>Ce qui décrit la partie sans la simuler.</summary>
    public sealed class ReplayInfo
    {
        /// <summary>
        /// A replay built in memory reports the current format; a loaded replay keeps the version
        /// read from its header.
        /// </summary>
        public int FormatVersion { get; internal set; } = ReplaySerializer.CurrentVersion;
        /// <summary>Le bot (IA) qui jouait — vide pour une partie à la main.</summary>
        public string BotName { get; set; } = string.Empty;
        /// <summary>La version du bot au moment de l'enregistrement.</summary>
        public int BotVersion { get; set; }
        /// <summary>La version du jeu (le <c>Major.Minor.Patch</c>) qui a enregistré la partie — celle avec laquelle elle se rejoue.</summary>
        public string GameVersion { get; set; } = string.Empty;
        public string VillageName { get; set; } = string.Empty;
        public int Seed { get; set; }
        public BiomeType Biome { get; set; }
        /// <summary>Le tick de la fondation : le rejeu refonde le village à partir de la même graine, puis rejoue les actions en ordre.</summary>
        public long StartTick { get; set; }
        /// <summary>Le tick de la fin de l'enregistrement : le rejeu s'arrête là.</summary>
        public long EndTick { get; set; }
        public long DurationTicks => EndTick - StartTick;
        /// <summary>
        /// 1440 ticks per day, so the division rounds down: 3000 ticks count as 2 days, and a
        /// duration under 1440 gives 0.
        /// </summary>
        public int Days => (int)(DurationTicks / 1440L);

        /// <summary>Le bilan de la fin de partie.</summary>
        public ReplaySummary Summary { get; } = new ReplaySummary();

        /// <summary>Quand elle a été enregistrée — un instant (UTC), pour qu'il ne change pas d'un fuseau à l'autre. Null tant qu'on n'a pas précisé l'heure.</summary>
        public DateTime? RecordedAtUtc { get; set; }
    }

    /// <summary>Le bilan d'une partie — ce qui se lit sans rejouer, et de quoi vérifier qu'un rejeu est fidèle.</summary>
    public sealed class ReplaySummary
    {
        public int Population { get; set; }
        public int PeakPopulation { get; set; }
        /// <summary>Le nombre de jours de famine relevés pendant l'enregistrement.</summary>
        public int FamineDays { get; set; }
        public string Level { get; set; } = string.Empty;
        public int FinishedBuildings { get; set; }
        public int ActionCount { get; set; }
        /// <summary>L'empreinte d'état de la fin ; comparée après le rejeu, elle dit si la simulation reproduit la partie à l'identique.</summary>
        public ulong FinalStateHash { get; set; }
    }

    /// <summary>L'empreinte d'état relevée au début d'un jour : c'est là qu'un rejeu se vérifie (le même algorithme joue les mêmes coups, donc le même état à chaque jour — voir <see cref="ReplaySummary.FinalStateHash"/>).</summary>
    public readonly struct ReplayCheckpoint
    {
        /// <summary>Le jour qui commence.</summary>
        public readonly int Day;
        /// <summary>L'empreinte — <see cref="Village.ComputeStateHash"/> à ce moment-là.</summary>
        public readonly ulong Hash;

        /// <summary>
        /// Days and hashes are stored as they are; the serializer only checks on load that days
        /// strictly increase and fall within the game.
        /// </summary>
        public ReplayCheckpoint(int day, ulong hash)
        {
            Day = day;
            Hash = hash;
        }

        public override string ToString() => $"jour {Day} : {Hash:X16}";
    }
}
