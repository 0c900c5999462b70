/*
 * Makes villager names by joining one random start syllable and one random end syllable, for 20 ×
 * 16 = 320 pairs. It tries up to 20 draws for a name not in taken, then falls back to a numbered
 * form. The taken collection is only read, so the caller must add the returned name for it to
 * count on the next call.
 */
using System.Collections.Generic;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Name generator: a start and an end syllable, numbered when every draw is already taken.
    /// </summary>
    public static class MimoNameGenerator
    {
        private static readonly string[] Starts =
        {
            "Mi", "Lo", "Pi", "Nou", "Ti", "Bou", "Fi", "Ri", "Zo", "Lu", "Ka", "No", "Pa", "Su", "Ma", "Li", "Po", "Té", "Ni", "Ro"
        };

        private static readonly string[] Ends =
        {
            "mo", "li", "pa", "nou", "ka", "lou", "za", "ri", "bo", "ni", "ra", "pi", "sa", "nette", "lin", "pou"
        };

        public static string Next(DeterministicRandom random, ICollection<string> taken)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                string candidate = Starts[random.NextInt(Starts.Length)] + Ends[random.NextInt(Ends.Length)];
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }

            // The fallback draws a fresh pair and counts up from 2 until the numbered form is
            // free: "Milo 2", then "Milo 3" if that is taken.
            string baseName = Starts[random.NextInt(Starts.Length)] + Ends[random.NextInt(Ends.Length)];
            int suffix = 2;
            while (taken.Contains(baseName + " " + suffix))
            {
                suffix++;
            }

            return baseName + " " + suffix;
        }
    }
}
