using System;
using System.Collections.Generic;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// A fixed date where the village hides gifts.
    /// </summary>
    public sealed class GiftDate
    {
        public GiftDate(string id, string label, DateTime from, DateTime to, int count)
        {
            Id = id;
            Label = label;
            // Both ends are cut to whole days so that Contains compares dates only, and a range is
            // inclusive at both ends.
            From = from.Date;
            To = to.Date;
            Count = count;
        }

        /// <summary>Unique key: a date triggers at most once per village.</summary>
        public string Id { get; }

        public string Label { get; }

        public DateTime From { get; }

        public DateTime To { get; }

        public int Count { get; }

        public bool Contains(DateTime day)
        {
            return day.Date >= From && day.Date <= To;
        }
    }

    /// <summary>
    /// How and when the village hides gifts: fixed dates (one day or a range, with a count) and, every so
    /// many days, a random gift at a moment of its own for each village.
    /// </summary>
    public sealed class GiftPlan
    {
        public bool Enabled { get; set; } = true;

        /// <summary>Gifts hidden at the same time, whatever the source.</summary>
        public const int MaxCount = 3;

        public int MaxHidden { get; set; } = MaxCount;

        /// <summary>Longest gap between two random gifts, in days. 0 = never a random gift.</summary>
        public const int MaxEvery = 1000;

        public int RandomEveryDays { get; set; } = 7;

        /// <summary>Prefix of a period's random-gift trigger id (hasard-1, ...): never a date id.</summary>
        public const string RandomPrefix = "hasard-";

        /// <summary>Days during which a knowledge gain gives no fresh know-how.</summary>
        public int KnowledgeCooldownDays { get; set; } = 5;

        /// <summary>How often one play session may give a gift, in hours played in the day. 0 = never.</summary>
        public int LongSessionHours { get; set; } = 3;

        /// <summary>The longest session the gift takes into account, in hours.</summary>
        public const int MaxLongSessionHours = 48;

        /// <summary>Prefix of a session's level trigger id (longue-<em>idsession</em>-<em>level</em>): never a date id.</summary>
        public const string LongSessionPrefix = "longue-";

        /// <summary>First day of a limited period, or null to start right away.</summary>
        public DateTime? From { get; set; }

        /// <summary>Last day of a limited period, or null for no end date.</summary>
        public DateTime? To { get; set; }

        /// <summary>Whether gifts may be hidden on this day.</summary>
        public bool IsActiveOn(DateTime day)
        {
            if (!Enabled)
            {
                return false;
            }

            if (From.HasValue && day.Date < From.Value.Date)
            {
                return false;
            }

            // Both bounds are whole days and inclusive; without a From or a To that side is open.
            return !To.HasValue || day.Date <= To.Value.Date;
        }

        /// <summary>Sanity-checks the plan: readable problems, not exceptions.</summary>
        public List<string> Check()
        {
            List<string> problems = new List<string>();
            if (MaxHidden < 1 || MaxHidden > MaxCount)
            {
                problems.Add(string.Format("Cadeaux cachés à la fois : de 1 à {0}.", MaxCount));
            }

            if (RandomEveryDays < 0 || RandomEveryDays > MaxEvery)
            {
                problems.Add(string.Format("Un cadeau au hasard tous les combien de jours : de 0 (jamais) à {0}.", MaxEvery));
            }

            if (LongSessionHours < 0 || LongSessionHours > MaxLongSessionHours)
            {
                problems.Add(string.Format("Un cadeau toutes les combien d'heures de jeu dans la journée : de 0 (jamais) à {0}.", MaxLongSessionHours));
            }

            if (KnowledgeCooldownDays < 0 || KnowledgeCooldownDays > MaxEvery)
            {
                problems.Add(string.Format("Jours sans savoir après un gain de savoir : de 0 à {0}.", MaxEvery));
            }

            if (From.HasValue && To.HasValue && From.Value.Date > To.Value.Date)
            {
                problems.Add("La période finit avant de commencer.");
            }

            foreach (GiftDate date in Dates)
            {
                if (date.Count < 1 || date.Count > MaxCount)
                {
                    problems.Add(string.Format("{0} : de 1 à {1} cadeaux.", date.Label, MaxCount));
                }

                // Count and order are checked separately, so one date can report both problems.
                if (date.From > date.To)
                {
                    problems.Add(date.Label + " : la période finit avant de commencer.");
                }
            }

            if (Wheel == null)
            {
                problems.Add("La roue des gains manque.");
            }

            return problems;
        }

        /// <summary>Which random-gift period a moment falls in, 0 for the first one; -1 when there is no period.</summary>
        public int PeriodAt(DateTime start, DateTime now)
        {
            // With 0 days there is no period at all, and a moment before the clock started has
            // none either.
            if (RandomEveryDays <= 0 || now < start)
            {
                return -1;
            }

            // With a step of 7, day 15 after the start falls in period 2. The cast is capped so
            // that a very long span cannot overflow the int.
            return (int)Math.Min(int.MaxValue, Math.Floor((now - start).TotalDays / RandomEveryDays));
        }

        /// <summary>This village's own moment inside a random-gift period.</summary>
        public DateTime RandomMoment(Village village, DateTime start, int period)
        {
            // The village's own fraction shifts its moment inside the period, so villages with the
            // same start do not all get their gift at once.
            return start.AddDays((period + village.GiftMomentFraction(period)) * RandomEveryDays);
        }

        /// <summary>
        /// Hides whatever the plan asks for at this moment: dates whose day has come (once per village), and
        /// a random gift once per period, at a moment of its own for every village. Returns how many were hidden.
        /// </summary>
        public int HideDue(Village village, DateTime now)
        {
            if (village == null || !IsActiveOn(now))
            {
                return 0;
            }

            // The first active call starts the clock, so period 0 begins at that moment.
            if (!village.GiftClockStart.HasValue)
            {
                village.StartGiftClock(now);
            }

            DateTime start = village.GiftClockStart.Value;
            int period = PeriodAt(start, now);
            // Period 0 never gets a random gift, so the first one comes a whole period after the
            // clock started.
            string random = period >= 1 ? RandomPrefix + period : null;
            int hidden = 0;
            foreach (GiftDate date in Dates)
            {
                if (!date.Contains(now) || village.HasGiftTrigger(date.Id))
                {
                    continue;
                }

                // A date always hides at least one gift, even with a configured count of 0, and
                // never more than MaxCount.
                hidden += village.HideGifts(date.Id, Clamp(date.Count), MaxHidden);

                // The date takes the period: no random gift on top of it
                if (random != null)
                {
                    // Asking for zero gifts under the random id only records the trigger, so the
                    // check below finds it already used for this period.
                    village.HideGifts(random, 0, MaxHidden);
                }
            }

            // Only one random gift per period: the trigger id carries the period number, and it
            // waits until the village's own moment comes.
            if (random != null && !village.HasGiftTrigger(random) && now >= RandomMoment(village, start, period))
            {
                hidden += village.HideGifts(random, 1, MaxHidden);
            }

            return hidden;
        }

        /// <summary>
        /// Hides a gift when a player's session grows past another bracket of hours played in the day, one per
        /// bracket (reached at 3, 6, ... hours with a step of 3), and only while no gift is still waiting to be
        /// found. Returns how many were hidden.
        /// </summary>
        public int HideForLongSession(Village village, string sessionId, double playedHours, DateTime now)
        {
            if (village == null || LongSessionHours <= 0 || string.IsNullOrEmpty(sessionId) || !IsActiveOn(now))
            {
                return 0;
            }

            // With a step of 3, 7.5 hours played gives level 2. Each level builds its own trigger
            // id, so a level gives at most one gift per session.
            int level = (int)Math.Floor(playedHours / LongSessionHours);
            if (level < 1)
            {
                return 0;
            }

            string trigger = LongSessionPrefix + sessionId + "-" + level;
            // When a gift is still waiting, no gift is hidden. Nothing records the level either,
            // so the same level can try again on a later call.
            if (village.HiddenGifts.Count > 0)
            {
                return 0;
            }

            return village.HideGifts(trigger, 1, MaxHidden);
        }

        private static int Clamp(int count)
        {
            return Math.Max(1, Math.Min(MaxCount, count));
        }

        public List<GiftDate> Dates { get; } = new List<GiftDate>();

        /// <summary>The gains a found gift can give.</summary>
        public GiftWheel Wheel { get; set; } = GiftWheel.Default;
    }
}
