using System;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.Systems;

/// <summary>
/// Art and boredom. A performing artist relieves the boredom of everyone awake
/// within reach, and a bored villager without a job may take up an art.
/// </summary>
internal static class ArtSystem
{
    private const float HoursPerTick = 1f / 60f;

    /// <summary>
    /// Whether an adult artist practises their art at this hour. An artist with a
    /// workplace starts at the artists' own start hour, one without starts with
    /// the working day; both stop at dusk.
    /// </summary>
    public static bool IsArtTime(SimulationSettings settings, Mimo mimo, float hour)
    {
        if (!mimo.IsArtist || !mimo.IsAdult)
        {
            return false;
        }

        // A workplace selects the artists' own start hour; without one the art starts with the
        // working day. The end is exclusive, so at exactly dusk the art has stopped.
        float from = mimo.Workplace == null ? settings.WorkStartHour : settings.ArtistArtStartHour;
        return hour >= from && hour < settings.DuskHour;
    }

    public static void Tick(Village village)
    {
        SimulationSettings settings = village.Settings;
        var evtador = village.Evtador;

        // The enjoyment of art fades over time.
        float decay = settings.ArtEnjoymentDecayPerHour * HoursPerTick;
        for (int i = 0; i < evtador.Count; i++)
        {
            evtador[i].ArtEnjoyment = Math.Max(0f, evtador[i].ArtEnjoyment - decay);
        }

        // Relief runs only every SocialIntervalTicks, so it is scaled by the interval to match an
        // hourly rate; a zero interval would make this modulo throw.
        if (village.Clock.Tick % settings.SocialIntervalTicks != 0)
        {
            return;
        }

        // Watching a performance relieves boredom.
        float relief = settings.ArtBoredomReliefPerHour
            * settings.SocialIntervalTicks * HoursPerTick;
        // Overlapping performers each subtract relief, so a viewer in reach of two performers
        // loses twice as much boredom in one interval.
        for (int p = 0; p < evtador.Count; p++)
        {
            Mimo performer = evtador[p];
            if (!performer.IsPerforming)
            {
                continue;
            }

            for (int v = 0; v < evtador.Count; v++)
            {
                Mimo viewer = evtador[v];
                if (viewer.Activity == MimoActivity.Sleeping)
                {
                    continue;
                }

                // ReSharper disable once ComplexConditionExpression
                if (viewer.Tile.ChebyshevDistance(performer.Tile) <= settings.ArtRadius)
                {
                    // A viewer in reach has enjoyment reset to full instead of raised, so it
                    // decays from 1 again after each performance interval.
                    viewer.ArtEnjoyment = 1f;
                    viewer.Boredom = Math.Max(0f, viewer.Boredom - relief);
                }
            }
        }
    }

    public static void Daily(Village village)
    {
        SimulationSettings settings = village.Settings;
        var evtador = village.Evtador;
        int day = village.Clock.Day;

        for (int i = 0; i < evtador.Count; i++)
        {
            Mimo mimo = evtador[i];
            // Only a bored villager without a job may take up an art, and only by chance.
            if (mimo.IsArtist || !Village.IsUnemployed(mimo)
                              // ReSharper disable once ComplexConditionExpression
                              || mimo.Boredom < settings.ArtistFromBoredomThreshold
                              || village.HashChance(mimo.Id, day, 0x41525421u)
                              >= settings.ArtistFromBoredomChancePerDay)
            {
                continue;
            }

            // The split is even: a hash below one half gives painting, anything else music.
            mimo.Art = village.HashChance(mimo.Id, day, 0x4B494E44u) < 0.5f
                ? ArtKind.Painting : ArtKind.Flute;
            village.Events.Add(new SimulationEvent(village.Clock.Tick,
                SimulationEventType.BecameArtist, mimo.Id, mimo.Name, (int)mimo.Art));
        }
    }
}
