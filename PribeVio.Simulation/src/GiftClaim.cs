/*
 * Immutable record of one claimed island gift: the trigger and prize index it came from, its prize
 * kind, resource and amount, its tick, and whether it came in a crate.
 */
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
	/// <summary>Un cadeau d'île réclamé par le village: son lot, sa ressource et sa quantité.</summary>
	public sealed class GiftClaim
	{
		/// <summary>
		/// Every value is set here; the properties have no setters, so a claim never changes
		/// afterwards.
		/// </summary>
		public GiftClaim(string id, string triggerId, int prizeIndex, GiftPrizeKind kind,
			string resourceId, float amount, long tick, bool inCrate)
		{
			Id = id;
			TriggerId = triggerId;
			PrizeIndex = prizeIndex;
			Kind = kind;
			ResourceId = resourceId;
			Amount = amount;
			Tick = tick;
			InCrate = inCrate;
		}

		public string Id { get; }
		public string TriggerId { get; }
		public int PrizeIndex { get; }
		public GiftPrizeKind Kind { get; }
		public string ResourceId { get; }
		public float Amount { get; }
		public long Tick { get; }
		public bool InCrate { get; }
	}
}
