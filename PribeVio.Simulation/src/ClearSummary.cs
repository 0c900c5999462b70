using System.Collections.Generic;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation
{
	/// <summary>
	/// Ce qu'un passage du râteau a rendu au village: les maisons effacées d'abord, puis les
	/// chemins de planches, puis ce qui tenait l'emplacement — rochers, eau, épaves.
	/// </summary>
	public sealed class ClearSummary
	{
		public readonly List<Building> Buildings = new List<Building>();
		/// <summary>
		/// Les maisons épargnées (dégagement): construites ou intactes (intact défini
		/// côté Game.cs), ni effacées ni décomptées en minerai.
		/// </summary>
		public readonly List<Building> Refused = new List<Building>();
		/// <summary>
		/// Les arbres (et roseaux) abattus par type: 5 branches chacun, le râtelier les conserve.
		/// Nombre par nom d'affichage, le message natif distingue arbres et roseaux.
		/// </summary>
		public readonly Dictionary<string, int> Nature = new Dictionary<string, int>();
		public int Paths;
		public int Kept;

		/// <summary>
		/// Recomputed on every read by summing all nature counts.
		/// </summary>
		public int NatureCount
		{
			get
			{
				int total = 0;
				foreach (int count in Nature.Values)
				{
					total += count;
				}
				return total;
			}
		}

		public bool IsEmpty
		{
			// Refused and Kept are not counted, so a summary holding only those still counts as
			// empty.
			get { return Buildings.Count == 0 && Paths == 0 && NatureCount == 0; }
		}

		internal void Clear()
		{
			Buildings.Clear();
			Refused.Clear();
			Paths = 0;
			Nature.Clear();
			Kept = 0;
		}
	}
}
