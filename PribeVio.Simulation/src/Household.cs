using System.Collections.Generic;

namespace PribeVio.Simulation
{
    /// <summary>
    /// A household is a group of several evtador sharing the same home. The composition can change
    /// over time (births, deaths, internal adoption), the household's identity hardly can.
    /// </summary>
    public sealed class Household
    {
        public const int MinMembers = 2;
        public const int MaxMembers = 4;

        private readonly List<Mimo> _members = new List<Mimo>(MaxMembers);

        internal Household(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public IReadOnlyList<Mimo> Members => _members;

        public bool IsActive => _members.Count >= MinMembers;

        /// <summary>True when all members share the same home.</summary>
        public bool LivesTogether
        {
            get
            {
                // With no members, or a first member with no home, the household does not live
                // together, so Home is null.
                if (_members.Count == 0 || _members[0].Home == null)
                {
                    return false;
                }

                for (int i = 1; i < _members.Count; i++)
                {
                    if (_members[i].Home != _members[0].Home)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>The shared home, or null when the members live apart.</summary>
        public Building Home => LivesTogether ? _members[0].Home : null;

        /// <summary>Average members' happiness, in 0..1.</summary>
        public float Happiness
        {
            get
            {
                if (_members.Count == 0)
                {
                    return 0f;
                }

                float sum = 0f;
                for (int i = 0; i < _members.Count; i++)
                {
                    sum += _members[i].Happiness;
                }

                // Each member counts the same. An empty household reads 0, not NaN.
                return sum / _members.Count;
            }
        }

        /// <summary>Cumulative hearts shared inside this household.</summary>
        public int HeartsSent { get; internal set; }

        /// <summary>
        /// Membership is kept on both sides, so this list and mimo.Household always agree. No check
        /// stops the list from going past MaxMembers.
        /// </summary>
        internal void Add(Mimo mimo)
        {
            _members.Add(mimo);
            mimo.Household = this;
        }

        internal void Remove(Mimo mimo)
        {
            _members.Remove(mimo);
            mimo.Household = null;
        }
    }
}
