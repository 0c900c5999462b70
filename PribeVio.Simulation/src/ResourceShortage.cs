using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
	/// <summary>
	/// Ce qui monte trop lentement pour des jours et des jours, avec son point de
	/// détresse du module Besoins comme le reste du rapport d'état; `Resource` vaut null
	/// pour la faim.
	/// </summary>
	public readonly struct ResourceShortage
	{
		public readonly ResourceDef Resource;
		/// <summary>Point de détresse du module Besoins: les signaux remontent en dessous.</summary>
		public readonly float DaysLeft;
		public ResourceShortage(ResourceDef resource, float daysLeft)
		{
			Resource = resource;
			DaysLeft = daysLeft;
		}
		/// <summary>
		/// A null resource is how a food shortage is represented.
		/// </summary>
		public bool IsFood => Resource == null;
	}
}
