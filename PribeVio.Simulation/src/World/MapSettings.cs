/*
 * Map generation parameters with defaults: a 128 by 128 grid, seed, dominant biome, clearing and
 * valley radii, reachability thresholds and shore width bounds.
 */
using System;

namespace PribeVio.Simulation.World
{
	public sealed class MapSettings
	{
		public int Width { get; set; } = 128;
		public int Height { get; set; } = 128;
		/// <summary>
		/// Half the smaller side: 128 by 96 gives 48.
		/// </summary>
		public float Radius => Math.Min(Width, Height) / 2f;
		public int Seed { get; set; }
		public BiomeType DominantBiome { get; set; }
		public int ClearingRadius { get; set; } = 5;
		public float MinReachableShare { get; set; } = 0.5f;
		public int MinConnectedPocket { get; set; } = 12;
		/// <summary>
		/// Les natures du centre bannies de l'île ronde.
		/// </summary>
		public int ValleyRadius { get; set; } = 20;

		public int ShoreMinWidth { get; set; } = 2;
		public int ShoreMaxWidth { get; set; } = 5;
	}
}
