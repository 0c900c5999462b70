using System;

namespace PribeVio.Simulation.Core;

/// <summary>
/// Deterministic sky model: a day/night sun cycle and two orbiting moons with
/// different orbital periods. Angles are degrees measured counter-clockwise from
/// East (sunrise); an element's height above the horizon is sin(angle), so the
/// sky is bright while <c>sin(angle) &gt; 0</c> (day) and dark otherwise (night).
/// </summary>
public static class Sky
{
    /// <summary>One full trip around the sky by the sun, in hours.</summary>
    public const float SunOrbitHours = 24f;

    /// <summary>The blue moon's orbital period, in hours (a shorter clock that drifts ahead).</summary>
    public const float BlueMoonOrbitHours = 21f;

    /// <summary>The red moon's orbital period, in hours (a longer clock that falls behind).</summary>
    public const float RedMoonOrbitHours = 29f;

    // Where each moon starts the game, off in different parts of the sky so
    // the two visibly drift apart from the very beginning.
    private const float BlueMoonStartAngle = 150f;
    private const float RedMoonStartAngle = 250f;

    /// <summary>Elapsed in-game hours for a 60 tps <paramref name="tick"/>.</summary>
    public static double HoursAt(long tick) => tick / 60.0;

    /// <summary>
    /// Sun's orbital angle at <paramref name="hours"/>: 0 = East (sunrise), 90 =
    /// zenith (noon), 180 = West (sunset), 270 = nadir (midnight), in [0, 360).
    /// Hours count from midnight, so sunrise falls at hour 6.
    /// </summary>
    public static float SunAngle(double hours)
    {
        // Subtracting 6 moves sunrise to angle 0. Hour 12 gives 90 (noon), and hour 0 gives -90,
        // which wraps to 270 (midnight).
        double shifted = 360.0 * (hours - 6.0) / SunOrbitHours;
        return Wrap(shifted);
    }

    /// <summary>Moon's orbital angle at <paramref name="hours"/>, on that moon's own clock, in [0, 360).</summary>
    public static float MoonAngle(Moon moon, double hours)
    {
        // Any value other than Blue takes the red moon's period and start angle.
        double periodHours = moon == Moon.Blue ? BlueMoonOrbitHours : RedMoonOrbitHours;
        double start = moon == Moon.Blue ? BlueMoonStartAngle : RedMoonStartAngle;
        // At hour 0 each moon sits at its start angle. The blue moon returns to 150 every 21
        // hours.
        return Wrap((360.0 * hours / periodHours) + start);
    }

    /// <summary>Height of an orbiting element above the horizon at <paramref name="angle"/> degrees, in [-1, 1].</summary>
    public static float Elevation(float angle) => MathF.Sin(angle * MathF.PI / 180f);

    /// <summary>True when an orbiting element at <paramref name="angle"/> is above the horizon.</summary>
    public static bool IsAboveHorizon(float angle) => Elevation(angle) > 0f;

    /// <summary>
    /// Lit fraction [0, 1] of <paramref name="moon"/>'s disc at <paramref name="hours"/>, from 0
    /// (new) to 1 (full). Measured from the elongation between the moon's own angle and the sun's.
    /// </summary>
    public static float Illumination(Moon moon, double hours)
    {
        // The difference can be negative or out of range, but cosine is periodic, so it needs no
        // wrapping. An elongation of 180 gives 1 (full), and 0 gives 0 (new).
        float elongation = (MoonAngle(moon, hours) - SunAngle(hours)) * MathF.PI / 180f;
        return (1f - MathF.Cos(elongation)) * 0.5f;
    }

    /// <summary>Tick-based convenience wrapper over the hours overload.</summary>
    public static float Illumination(Moon moon, long tick) => Illumination(moon, HoursAt(tick));

    /// <summary>
    /// True when both moons are essentially full at <paramref name="tick"/> — the
    /// "double full moon" event. This requires both to sit roughly opposite the sun,
    /// which the two different orbital periods bring about from time to time; this
    /// predicate just reports the instantaneous result.
    /// </summary>
    public static bool IsDoubleFullMoon(long tick, float threshold = 0.95f)
        => Illumination(Moon.Blue, tick) >= threshold && Illumination(Moon.Red, tick) >= threshold;

    private static float Wrap(double degrees)
    {
        // C# % keeps the dividend's sign, so -90 % 360 is -90. The next line adds 360 to bring it
        // into [0, 360).
        double wrapped = degrees % 360.0;
        return (float)(wrapped < 0 ? wrapped + 360.0 : wrapped);
    }
}
