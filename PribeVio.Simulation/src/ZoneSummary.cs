using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
	/// <summary>Une ressource d'une zone de récolte: le nombre de nœuds et la quantité restante.</summary>
	public readonly struct ZoneResourceSummary
	{
		/// <summary>
		/// Amount is the quantity left across the zone's nodes for this resource.
		/// </summary>
		public ZoneResourceSummary(ResourceDef resource, int nodeCount, float amount)
		{
			Resource = resource;
			NodeCount = nodeCount;
			Amount = amount;
		}

		public ResourceDef Resource { get; }
		public int NodeCount { get; }
		public float Amount { get; }
	}

	/// <summary>Le bilan d'une zone de récolte: ses tuiles et ses ressources.</summary>
	public sealed class ZoneSummaryInfo
	{
		public ZoneSummaryInfo(int tileCount, IReadOnlyList<ZoneResourceSummary> resources)
		{
			TileCount = tileCount;
			Resources = resources;
		}

		public int TileCount { get; }
		public IReadOnlyList<ZoneResourceSummary> Resources { get; }
	}
}
