/*
 * Lists research skills by name; None, the zero value, is the unset default.
 */
namespace PribeVio.Simulation.Data
{
    public enum ResearchSkill { None, StoneTools, Tales, Wheel, MutualAid, Oxen }
}
