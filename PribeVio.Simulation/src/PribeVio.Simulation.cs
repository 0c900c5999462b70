/*
 * Keeps four kinds of simulation bookkeeping. ProductionLog stores rolling per-resource totals in
 * flat ring buffers, indexed as resource times slot count plus time modulo slot count. Record and
 * RecordUse add into the current day and hour slots. StartHour zeroes the slots about to be
 * reused, and Record and RecordUse also forward amounts into an attached SeasonReport.
 * Relationships stores symmetric pairwise affinity, friend and family data in square matrices
 * indexed by each Mimo's SocialSlot, recycling freed slots and doubling the matrices when full.
 * SeasonReport is a per-season summary, and SettingDef wraps format and apply functions for one
 * setting.
 */
using System;
using System.Collections.Generic;

namespace PribeVio.Simulation
{
    public sealed class ProductionLog
    {
        /// <summary>
        /// Day d lives at slot d % 14, so only today and the 13 days before it can be read back.
        /// </summary>
        public const int DaysKept = 14;
        public const int HoursKept = 24;

        private readonly Core.GameClock _clock;
        private readonly float[] _days;
        private readonly float[] _hours;
        private readonly float[] _usedDays;

        /// <summary>
        /// When set, Record and RecordUse also add into this report's Gained and Used, skipping
        /// indices beyond its arrays; null turns the tally off.
        /// </summary>
        internal SeasonReport Tally;

        /// <summary>
        /// All three buffers are sized resourceCount times their slot count and start at zero; any
        /// resource.Index used later must be below resourceCount or indexing leaves the array.
        /// </summary>
        internal ProductionLog(Core.GameClock clock, int resourceCount)
        {
            _clock = clock;
            ResourceCount = resourceCount;
            _days = new float[resourceCount * DaysKept];
            _hours = new float[resourceCount * HoursKept];
            _usedDays = new float[resourceCount * DaysKept];
        }

        internal int ResourceCount { get; }

        /// <summary>
        /// Counts 60 clock ticks as one hour, so tick 150 is hour 2.
        /// </summary>
        public long CurrentHour => _clock.Tick / 60L;

        /// <summary>
        /// Adds to today's day slot and the current hour slot; these are correct totals only if
        /// StartHour cleared them when this hour or day began.
        /// </summary>
        internal void Record(Data.ResourceDef resource, float amount)
        {
            _days[DayIndex(resource.Index, _clock.Day)] += amount;
            _hours[HourIndex(resource.Index, CurrentHour)] += amount;
            if (Tally != null && resource.Index < Tally.Gained.Length)
                Tally.Gained[resource.Index] += amount;
        }

        internal void RecordUse(Data.ResourceDef resource, float amount)
        {
            _usedDays[DayIndex(resource.Index, _clock.Day)] += amount;
            if (Tally != null && resource.Index < Tally.Used.Length)
                Tally.Used[resource.Index] += amount;
        }

        /// <summary>
        /// Must run at the start of each hour before any Record for that hour, because a ring slot
        /// still holds the value from 24 hours or 14 days earlier. Day and used-day slots are
        /// cleared only when the clock reports the start of a day.
        /// </summary>
        internal void StartHour()
        {
            long hour = CurrentHour;
            bool dayStart = _clock.IsStartOfDay;
            for (int resource = 0; resource < ResourceCount; resource++)
            {
                _hours[HourIndex(resource, hour)] = 0.0f;
                if (!dayStart) continue;
                _days[DayIndex(resource, _clock.Day)] = 0.0f;
                _usedDays[DayIndex(resource, _clock.Day)] = 0.0f;
            }
        }

        public float OnDay(Data.ResourceDef resource, int day)
        {
            return DayValue(_days, resource, day);
        }

        public float UsedOnDay(Data.ResourceDef resource, int day)
        {
            return DayValue(_usedDays, resource, day);
        }

        /// <summary>
        /// Returns zero for negative hours, future hours and hours whose slot has been reused; at
        /// hour 30 only hours 7 through 30 are readable.
        /// </summary>
        public float InHour(Data.ResourceDef resource, long hour)
        {
            long now = CurrentHour;
            if (hour < 0 || hour > now || hour <= now - HoursKept) return 0.0f;
            return _hours[HourIndex(resource.Index, hour)];
        }

        public float AveragePerDay(Data.ResourceDef resource, int maxDays, out int days)
        {
            return Average(_days, resource, maxDays, out days);
        }

        public float AverageUsedPerDay(Data.ResourceDef resource, int maxDays, out int days)
        {
            return Average(_usedDays, resource, maxDays, out days);
        }

        /// <summary>
        /// Rejects negative, future and expired days; at day 20 only days 7 through 20 are
        /// readable, since day 6 shares a slot with day 20.
        /// </summary>
        private float DayValue(float[] slots, Data.ResourceDef resource, int day)
        {
            int today = _clock.Day;
            if (day < 0 || day > today || day <= today - DaysKept) return 0.0f;
            return slots[DayIndex(resource.Index, day)];
        }

        /// <summary>
        /// Averages completed days only, starting from yesterday, capped by maxDays, the current
        /// day number and 13. On day 0, or with maxDays 0, there is no past day, so it returns
        /// today's running value with days set to 0. At day 20 with maxDays 30, days becomes 13 and
        /// days 7 to 19 are averaged.
        /// </summary>
        private float Average(float[] slots, Data.ResourceDef resource, int maxDays,
                              out int days)
        {
            int today = _clock.Day;
            days = Math.Min(Math.Min(maxDays, today), DaysKept - 1);
            if (days == 0) return DayValue(slots, resource, today);
            float total = 0.0f;
            for (int i = 1; i <= days; i++) total += DayValue(slots, resource, today - i);
            return total / days;
        }

        /// <summary>
        /// These accessors address ring slots directly by slot number, 0 to DaysKept-1 or 0 to
        /// HoursKept-1, not by day or hour, and check nothing beyond the array's own bounds.
        /// </summary>
        internal float RawDay(int resource, int slot) { return _days[resource * DaysKept + slot]; }
        internal float RawHour(int resource, int slot) { return _hours[resource * HoursKept + slot]; }
        internal void  SetRawDay(int resource, int slot, float value) { _days[resource * DaysKept + slot] = value; }
        internal void  SetRawHour(int resource, int slot, float value) { _hours[resource * HoursKept + slot] = value; }
        internal float RawUsedDay(int resource, int slot) { return _usedDays[resource * DaysKept + slot]; }
        internal void  SetRawUsedDay(int resource, int slot, float value) { _usedDays[resource * DaysKept + slot] = value; }

        /// <summary>
        /// Resource 2, day 31 maps to 2*14 + 31%14 = 31; callers filter out negative days first,
        /// because their remainder would be negative.
        /// </summary>
        private static int DayIndex(int resource, int day) { return resource * DaysKept + day % DaysKept; }
        private static int HourIndex(int resource, long hour) { return resource * HoursKept + (int)(hour % HoursKept); }
    }

    /// <summary>
    /// Each pair is written at both [a,b] and [b,a] in row-major capacity-by-capacity matrices, so
    /// lookups need no ordering of the two Mimos.
    /// </summary>
    public sealed class Relationships
    {
        public const float MaxAffinity = 100.0f;

        private const int InitialCapacity = 32;
        private readonly List<int> _freeSlots = new List<int>(InitialCapacity);

        private int       _capacity = InitialCapacity;
        private int       _usedSlots;
        private float[]   _affinity = new float[InitialCapacity * InitialCapacity];
        private bool[]    _friends  = new bool [InitialCapacity * InitialCapacity];
        private bool[]    _family   = new bool [InitialCapacity * InitialCapacity];

        /// <summary>
        /// A Mimo paired with itself reads as zero affinity and never as friend or family, whatever
        /// the diagonal holds.
        /// </summary>
        public float Affinity(Mimo a, Mimo b)
        {
            return ReferenceEquals(a, b) ? 0.0f : _affinity[Index(a, b)];
        }

        public bool AreFriends(Mimo a, Mimo b)
        {
            return !ReferenceEquals(a, b) && _friends[Index(a, b)];
        }

        public bool AreFamily(Mimo a, Mimo b)
        {
            return !ReferenceEquals(a, b) && _family[Index(a, b)];
        }

        /// <summary>
        /// Clears and refills the caller's list in the order of evtador; the Mimo itself is left
        /// out because AreFriends is false for the same instance.
        /// </summary>
        public void GetFriends(Mimo mimo, IReadOnlyList<Mimo> evtador, List<Mimo> friends)
        {
            friends.Clear();
            for (int i = 0; i < evtador.Count; i++)
                if (AreFriends(mimo, evtador[i])) friends.Add(evtador[i]);
        }

        /// <summary>
        /// Reuses the most recently freed slot first; only when none is free does it take the next
        /// never-used slot, doubling capacity once all are taken. Unregister zeroed any reused
        /// slot, so the new Mimo starts with no relations.
        /// </summary>
        internal void Register(Mimo mimo)
        {
            if (_freeSlots.Count > 0)
            {
                mimo.SocialSlot = _freeSlots[_freeSlots.Count - 1];
                _freeSlots.RemoveAt(_freeSlots.Count - 1);
                return;
            }
            if (_usedSlots == _capacity) Grow();
            mimo.SocialSlot = _usedSlots++;
        }

        /// <summary>
        /// Clears the slot's whole row and column so a later Register of the same slot inherits
        /// nothing, then marks the Mimo with -1.
        /// </summary>
        internal void Unregister(Mimo mimo)
        {
            int slot = mimo.SocialSlot;
            for (int other = 0; other < _capacity; other++)
            {
                _affinity[slot * _capacity + other] = 0.0f;
                _affinity[other * _capacity + slot] = 0.0f;
                _friends [slot * _capacity + other] = false;
                _friends [other * _capacity + slot] = false;
                _family  [slot * _capacity + other] = false;
                _family  [other * _capacity + slot] = false;
            }
            _freeSlots.Add(slot);
            mimo.SocialSlot = -1;
        }

        internal void SetAffinity(Mimo a, Mimo b, float value)
        {
            // Clamps before the symmetric write, so 130 is stored as 100 and -5 as 0.
            value = Math.Clamp(value, 0.0f, MaxAffinity);
            _affinity[a.SocialSlot * _capacity + b.SocialSlot] = value;
            _affinity[b.SocialSlot * _capacity + a.SocialSlot] = value;
        }

        internal void SetFriends(Mimo a, Mimo b, bool friends)
        {
            _friends[a.SocialSlot * _capacity + b.SocialSlot] = friends;
            _friends[b.SocialSlot * _capacity + a.SocialSlot] = friends;
        }

        /// <summary>
        /// Only ever sets the flag; family links are cleared by Unregister, RestorePair or
        /// RestoreLayout.
        /// </summary>
        internal void SetFamily(Mimo a, Mimo b)
        {
            _family[a.SocialSlot * _capacity + b.SocialSlot] = true;
            _family[b.SocialSlot * _capacity + a.SocialSlot] = true;
        }

        internal int   Capacity                 { get { return _capacity; } }
        internal int   UsedSlots                { get { return _usedSlots; } }
        internal List<int> FreeSlots            { get { return _freeSlots; } }
        internal float AffinityAt(int slotA, int slotB) { return _affinity[slotA * _capacity + slotB]; }
        internal bool  FriendsAt(int slotA, int slotB)  { return _friends[slotA * _capacity + slotB]; }
        internal bool  FamilyAt(int slotA, int slotB)   { return _family[slotA * _capacity + slotB]; }

        /// <summary>
        /// Replaces all matrices with zeroed ones of the given size and empties the free list, so
        /// it must run before RestorePair; free slots recorded before this call are dropped.
        /// </summary>
        internal void RestoreLayout(int capacity, int usedSlots)
        {
            _capacity   = capacity;
            _usedSlots  = usedSlots;
            _freeSlots.Clear();
            _affinity   = new float[capacity * capacity];
            _friends    = new bool [capacity * capacity];
            _family     = new bool [capacity * capacity];
        }

        internal void RestorePair(int slotA, int slotB, float affinity, bool friends,
                                  bool family)
        {
            _affinity[slotA * _capacity + slotB] = _affinity[slotB * _capacity + slotA] = affinity;
            _friends [slotA * _capacity + slotB] = _friends [slotB * _capacity + slotA] = friends;
            _family  [slotA * _capacity + slotB] = _family  [slotB * _capacity + slotA] = family;
        }

        private int Index(Mimo a, Mimo b)
        {
            return a.SocialSlot * _capacity + b.SocialSlot;
        }

        /// <summary>
        /// Copies each old row into the start of the matching row of the doubled matrices, because
        /// the row stride changes. Going from 32 to 64, cell [3,5] moves from 3*32+5 = 101 to
        /// 3*64+5 = 197. Existing SocialSlot numbers stay valid.
        /// </summary>
        private void Grow()
        {
            int newCapacity = _capacity * 2;
            var affinity = new float[newCapacity * newCapacity];
            var friends  = new bool [newCapacity * newCapacity];
            var family   = new bool [newCapacity * newCapacity];
            for (int row = 0; row < _capacity; row++)
            {
                Array.Copy(_affinity, row * _capacity, affinity, row * newCapacity, _capacity);
                Array.Copy(_friends,  row * _capacity, friends,  row * newCapacity, _capacity);
                Array.Copy(_family,   row * _capacity, family,   row * newCapacity, _capacity);
            }
            _affinity = affinity;
            _friends  = friends;
            _family   = family;
            _capacity = newCapacity;
        }
    }

    /// <summary>
    /// The per-resource arrays keep their construction length; the accessors and CopyFrom cope with
    /// length mismatches rather than resizing.
    /// </summary>
    public sealed class SeasonReport
    {
        public SeasonReport(int resourceCount)
        {
            Gained     = new float[resourceCount];
            Used       = new float[resourceCount];
            StockStart = new float[resourceCount];
            StockEnd   = new float[resourceCount];
        }

        public int    Year { get; internal set; }
        public Season Season { get; internal set; }
        public bool   IsYear { get; internal set; }
        public int    StartDay { get; internal set; }
        public int    Days { get; internal set; }
        public int    PopulationStart { get; internal set; }
        public int    PopulationEnd { get; internal set; }
        public int    Births { get; internal set; }
        public int    Deaths { get; internal set; }
        public int    Arrivals { get; internal set; }
        public int    Departures { get; internal set; }
        public float[] Gained { get; }
        public float[] Used { get; }
        public float[] StockStart { get; }
        public float[] StockEnd { get; }

        public float GainedOf(Data.ResourceDef resource) { return At(Gained, resource); }
        public float UsedOf(Data.ResourceDef resource) { return At(Used, resource); }
        public float StockStartOf(Data.ResourceDef resource) { return At(StockStart, resource); }
        public float StockEndOf(Data.ResourceDef resource) { return At(StockEnd, resource); }

        /// <summary>
        /// Returns zero for a null resource or an out-of-range index instead of throwing.
        /// </summary>
        private static float At(float[] values, Data.ResourceDef resource)
        {
            if (resource == null || resource.Index < 0 || resource.Index >= values.Length) return 0.0f;
            return values[resource.Index];
        }

        /// <summary>
        /// Resets everything in place and keeps the same arrays, so the instance can be reused for
        /// the next period.
        /// </summary>
        internal void Clear()
        {
            Year = 0;
            Season = Season.Spring;
            IsYear = false;
            StartDay = 0;
            Days = 0;
            PopulationStart = PopulationEnd = Births = Deaths = Arrivals = Departures = 0;
            Array.Clear(Gained, 0, Gained.Length);
            Array.Clear(Used, 0, Used.Length);
            Array.Clear(StockStart, 0, StockStart.Length);
            Array.Clear(StockEnd, 0, StockEnd.Length);
        }

        /// <summary>
        /// Copies only the overlapping prefix of each array; if this report's arrays are longer,
        /// their extra entries keep their old values.
        /// </summary>
        internal void CopyFrom(SeasonReport other)
        {
            Year = other.Year;
            Season = other.Season;
            IsYear = other.IsYear;
            StartDay = other.StartDay;
            Days = other.Days;
            PopulationStart = other.PopulationStart;
            PopulationEnd = other.PopulationEnd;
            Births = other.Births;
            Deaths = other.Deaths;
            Arrivals = other.Arrivals;
            Departures = other.Departures;
            Array.Copy(other.Gained, Gained, Math.Min(Gained.Length, other.Gained.Length));
            Array.Copy(other.Used, Used, Math.Min(Used.Length, other.Used.Length));
            Array.Copy(other.StockStart, StockStart, Math.Min(StockStart.Length, other.StockStart.Length));
            Array.Copy(other.StockEnd, StockEnd, Math.Min(StockEnd.Length, other.StockEnd.Length));
        }
    }

    /// <summary>
    /// Formatting and applying are delegated to the functions supplied at construction; Min, Max
    /// and Kind are only stored here.
    /// </summary>
    public sealed class SettingDef
    {
        private readonly Func<SimulationSettings, string> _format;
        private readonly Func<SimulationSettings, string, string> _apply;

        internal SettingDef(string key, string group, string label, SettingKind kind,
                            double min, double max, Func<SimulationSettings, string> format,
                            Func<SimulationSettings, string, string> apply)
        {
            Key = key;
            Group = group;
            Label = label;
            Kind = kind;
            Min = min;
            Max = max;
            _format = format;
            _apply = apply;
        }

        public string Key { get; }
        public string Group { get; }
        public string Label { get; }
        public SettingKind Kind { get; }
        public double Min { get; }
        public double Max { get; }

        public string Format(SimulationSettings settings)
        {
            return _format(settings);
        }

        /// <summary>
        /// Throws on null settings; null text becomes an empty string and surrounding whitespace is
        /// trimmed before the apply function sees it, and its result is returned unchanged.
        /// </summary>
        public string TryApply(SimulationSettings settings, string text)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            return _apply(settings, text?.Trim() ?? string.Empty);
        }
    }
}
