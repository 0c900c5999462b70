using PribeVio.Simulation.Core;

namespace PribeVio.Simulation
{
	/// <summary>
	/// Un paquet déterré sous une tuile en jeu libre: une caisse ou un espèce donnée par l'île.
	/// Le paquet reste caché tant que le village n'est pas dessus, puis il se montre; les effets
	/// qui bousculent le terrain le déplacent (Village.MoveGiftsCoveredBy).
	/// </summary>
	public sealed class HiddenGift
	{
		/// <summary>
		/// HiddenTick records the tick at which the gift was hidden; Tile is the only member that
		/// can change afterwards.
		/// </summary>
		internal HiddenGift(int id, GridPos tile, string triggerId, long hiddenTick)
		{
			Id = id;
			Tile = tile;
			TriggerId = triggerId;
			HiddenTick = hiddenTick;
		}

		public int Id { get; }

		/// <summary>La tuile où il est caché; avance quand il est déplacé.</summary>
		public GridPos Tile { get; internal set; }

		/// <summary>L'effet d'île qui l'a caché, traduit côté natif au moment de le montrer.</summary>
		public string TriggerId { get; }

		public long HiddenTick { get; }
	}
}
