/*
 * Holds one requirement for reaching an age: its kind, the research or building it concerns, and
 * the required and current counts compared by IsMet.
 */
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;

namespace PribeVio.Simulation
{
	public readonly struct AgeRequirement
	{
		public readonly AgeRequirementKind Kind;
		public readonly ResearchDef Research;
		public readonly BuildingDef Building;
		public readonly int Required;
		public readonly int Current;
		public AgeRequirement(AgeRequirementKind kind, ResearchDef research, BuildingDef building, int required, int current)
		{
			Kind = kind;
			Research = research;
			Building = building;
			Required = required;
			Current = current;
		}
		/// <summary>
		/// Met once Current reaches Required: 3 of 3 is met, 2 of 3 is not.
		/// </summary>
		public bool IsMet => Current >= Required;
	}
}
