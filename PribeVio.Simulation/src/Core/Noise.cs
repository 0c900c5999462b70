using System;

namespace PribeVio.Simulation.Core;

/// <summary>
/// Deterministic integer-hash value noise. The same (x, y, seed) always returns
/// the same value, with no global RNG state. That determinism is the reason this
/// lives in Core rather than delegating to <c>System.Random</c>.
/// </summary>
public static class Noise
{
    /// <summary>
    /// A reproducible pseudo-random value in [0, 1) for the integer lattice point
    /// (<paramref name="x"/>, <paramref name="y"/>) under <paramref name="seed"/>.
    /// </summary>
    public static float Hash01(int x, int y, uint seed)
    {
        // Unchecked so the multiplications wrap modulo 2^32 as the mixing relies on, instead of
        // throwing in a checked build.
        unchecked
        {
            uint h = seed;
            h ^= (uint)x * 0x27D4EB2Du;
            h = (h ^ (h >> 15)) * 0x85EBCA6Bu;
            h ^= (uint)y * 0x165667B1u;
            h = (h ^ (h >> 13)) * 0xC2B2AE35u;
            h = h ^ (h >> 16);
            // Keeps the low 24 bits and divides by 2^24, which float holds exactly, so the top
            // value 0xFFFFFF gives 16777215/16777216, just under 1.
            return (h & 0xFFFFFFu) / 16777216f;
        }
    }

    /// <summary>
    /// Smoothly interpolated value noise in [0, 1] at continuous coordinates,
    /// with <paramref name="x"/>/<paramref name="y"/> in lattice units (one unit
    /// between neighbouring hashed corners).
    /// </summary>
    public static float Value(float x, float y, uint seed)
    {
        // Floor rather than a cast, so negative coordinates pick the lower corner: x = -0.25 gives
        // xFloor = -1 and a fraction of 0.75.
        int xFloor = (int)MathF.Floor(x);
        int yFloor = (int)MathF.Floor(y);
        float dx = Smooth(x - xFloor);
        float dy = Smooth(y - yFloor);

        float a = Hash01(xFloor, yFloor, seed);
        float b = Hash01(xFloor + 1, yFloor, seed);
        float c = Hash01(xFloor, yFloor + 1, seed);
        float d = Hash01(xFloor + 1, yFloor + 1, seed);

        // Bilinear blend of the four corners. At whole-number coordinates the eased weights are 0,
        // so the result is exactly corner a.
        return Lerp(Lerp(a, b, dx), Lerp(c, d, dx), dy);
    }

    /// <summary>
    /// Layered value noise: <paramref name="octaves"/> layers, each at double the
    /// frequency and half the amplitude of the previous one and with its own
    /// derived seed, normalised back to [0, 1].
    /// </summary>
    public static float Fractal(float x, float y, uint seed, int octaves)
    {
        float sum = 0f;
        float amplitude = 1f;
        float frequency = 1f;
        float totalAmplitude = 0f;
        // Needs octaves of at least 1. With zero octaves, sum and totalAmplitude both stay 0 and
        // the division yields NaN.
        for (int octave = 0; octave < octaves; octave++)
        {
            // Each octave shifts the seed by 1013 so layers don't repeat the same lattice. The
            // uint addition wraps near the top of the range.
            sum += Value(x * frequency, y * frequency, seed + (uint)(octave * 1013)) * amplitude;
            totalAmplitude += amplitude;
            amplitude *= 0.5f;
            frequency *= 2f;
        }
        // Divides by the summed weights to bring the result back to [0, 1]. For 3 octaves that is
        // 1 + 0.5 + 0.25 = 1.75.
        return sum / totalAmplitude;
    }

    // Cubic (smoothstep) easing: 3t^2 - 2t^3. Removes the blocky seam you'd get
    // from a plain lerp between hashed corner values.
    private static float Smooth(float t) => t * t * (3f - 2f * t);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
