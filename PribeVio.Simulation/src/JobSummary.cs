using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
	/// <summary>Nombre de bâtiments d'un même métier et ce qui s'y rattache.</summary>
	public readonly struct JobSummary
	{
		/// <summary>
		/// Lent defaults to 0 for jobs that cannot be lent out.
		/// </summary>
		public JobSummary(BuildingDef def, int buildings, int workers, int slots, int lent = 0)
		{
			Def = def;
			Buildings = buildings;
			Workers = workers;
			Lent = lent;
			Slots = slots;
		}

		public BuildingDef Def { get; }
		public int Buildings { get; }
		public int Workers { get; }
		/// <summary>
		/// Affectés présents mais prêtés à la tribu: le rendu est absorbé par les
		/// habitants du bâtiment, l'affecté travaille pour le village le temps du prêt. Le clic
		/// sur la fiche ramène l'affecté.
		/// </summary>
		public int Lent { get; }
		public int Slots { get; }
	}
}
