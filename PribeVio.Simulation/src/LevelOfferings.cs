using System.Collections.Generic;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;

namespace PribeVio.Simulation
{
	public readonly struct LevelRequirement
	{
		public readonly LevelRequirementKind Kind;
		public readonly ResourceDef Resource;
		public readonly float Required;
		public readonly float Current;
		/// <summary>
		/// Ressource en quantité offerte par le niveau: le joueur peut la fournir avant
		/// même qu'elle soit requise, et le stock suffit alors.
		/// </summary>
		public readonly bool IsOffered;

		public LevelRequirement(LevelRequirementKind kind, ResourceDef resource,
			float required, float current, bool isOffered)
		{
			Kind = kind;
			Resource = resource;
			Required = required;
			Current = current;
			IsOffered = isOffered;
		}

		/// <summary>
		/// Offered status does not affect IsMet, which only compares the current amount with the
		/// required one.
		/// </summary>
		public bool IsMet => Current >= Required;
	}

	/// <summary>
	/// Ce que la tribu apporter à son chef livre par livre pour progresser: le dû du
	/// niveau prochain, ou le prix d'un rite. Chaque offrande précise est un message
	/// relayé à la place du partage aléatoire du chef; les deux se cumulent.
	/// </summary>
	public sealed class Offering
	{
		public string Id { get; }
		public LevelNumber Level { get; }
		/// <summary>
		/// La recherche est financee avant les ressources du niveau pour ce prix-la:
		/// etre moderne vaut deux stades, le savoir passe le premier.
		/// </summary>
		public string ResearchId { get; }
		public long Tick { get; }
		public System.Collections.Generic.IReadOnlyList<ResourceAmount> Resources { get; }

		public Offering(string id, LevelNumber level, long tick,
			ResourceAmount[] resources, string researchId = null)
		{
			Id = id;
			Level = level;
			Tick = tick;
			Resources = resources;
			ResearchId = researchId;
		}

		/// <summary>
		/// Id format: level 3 gives "niveau-3", research "x" gives "recherche-x".
		/// </summary>
		public static string IdFor(LevelNumber level) => "niveau-" + level;

		public static string IdFor(ResearchDef research) => "recherche-" + research.Id;
	}
}
