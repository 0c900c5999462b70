using System;
using System.Collections.Generic;
using System.Globalization;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Présenté au retour, le récapitulatif de ce qui s'est passé pendant l'absence du joueur, car
    /// la progression de fond se déclenche sans son regard et elle mérite d'être connue.
    /// <para>
    /// Le bilan est une image du temps écoulé, pas une liste d'événements : un rattrapage n'en joue
    /// pas le détail. On compare donc l'état avant l'absence à l'état au retour, équipe par équipe,
    /// stock par stock, population par population.
    /// </para>
    /// </summary>
    public sealed class AbsenceReport
    {
        /// <summary>
        /// These baselines are only read by End. They are never exposed, because the report shows
        /// finished trips, not totals.
        /// </summary>
        private int _tripsBefore;
        private bool _tradeBefore;

        private AbsenceReport()
        {
        }

        /// <summary>Durée réellement simulée, rattrapage compris. Nulle si rien ne s'est passé.</summary>
        public long Ticks { get; private set; }

        public int PopulationBefore { get; private set; }
        public int PopulationAfter { get; private set; }
        public int PopulationChange => PopulationAfter - PopulationBefore;

        public float FoodBefore { get; private set; }
        public float FoodAfter { get; private set; }

        /// <summary>Jours de vivres au retour.</summary>
        public float FoodDays { get; private set; }

        public float WoodBefore { get; private set; }
        public float WoodAfter { get; private set; }
        public bool HasCharcoal { get; private set; }
        public float CharcoalBefore { get; private set; }
        public float CharcoalAfter { get; private set; }

        public bool HasTrade { get; private set; }
        public int TripsDone { get; private set; }
        public int TripsUnderway { get; private set; }
        public int OpenOffers { get; private set; }

        /// <summary>Prend l'empreinte du village avant une absence.</summary>
        public static AbsenceReport Begin(Village village)
        {
            if (village == null) throw new ArgumentNullException(nameof(village));
            return new AbsenceReport
            {
                PopulationBefore = village.Population,
                FoodBefore = village.Stockpile.TotalFood,
                WoodBefore = Stock(village, "wood"),
                CharcoalBefore = Stock(village, "charcoal"),
                _tripsBefore = village.BalloonTrips,
                _tradeBefore = HasStartedTrade(village)
            };
        }

        /// <summary>Referme le bilan, au retour, sur le temps que la simulation a effectivement couru.</summary>
        public void End(Village village, long ticks)
        {
            if (village == null) throw new ArgumentNullException(nameof(village));
            // A negative duration is clamped to zero, so it counts as "nothing happened".
            Ticks = Math.Max(0L, ticks);
            PopulationAfter = village.Population;
            FoodAfter = village.Stockpile.TotalFood;
            FoodDays = village.FoodReserveDays;
            WoodAfter = Stock(village, "wood");
            CharcoalAfter = Stock(village, "charcoal");
            // Charcoal is listed only if the village held some before or after. A stock that stays
            // at zero does not clutter the wood line.
            HasCharcoal = CharcoalBefore > 0f || CharcoalAfter > 0f;
            // Clamped at zero so a trip counter lower than the baseline never reports negative
            // trips.
            TripsDone = Math.Max(0, village.BalloonTrips - _tripsBefore);
            // The trade line appears if trading existed before the absence or started during it.
            HasTrade = _tradeBefore || HasStartedTrade(village);
            // Reset before counting so calling End again does not add to an earlier count.
            TripsUnderway = 0;
            foreach (TradeShipment trade in village.Trades)
            {
                TradeState s = trade.State;
                // Only these four states count as a balloon in progress. Any other state is left
                // out of "en voyage".
                if (s == TradeState.AwaitingPad || s == TradeState.Loading ||
                    s == TradeState.Away || s == TradeState.Landing)
                {
                    TripsUnderway++;
                }
            }
            OpenOffers = village.PendingOfferCount;
        }

        /// <summary>
        /// Une courte escale dans le pays n'a pas le poids d'un bilan plein écran : on se contente
        /// alors d'un trait dans le journal.
        /// </summary>
        public bool IsWorthShowing => Ticks >= 60L;

        /// <summary>Durée de l'absence telle que le joueur l'entendra prononcer.</summary>
        public string DurationText => DescribeDuration(Ticks);

        /// <summary>
        /// Les lignes du bilan, dans l'ordre où il se lit : d'abord les evtador, car le village vit de
        /// ses habitants avant de vivre de sa comptabilité, puis les vivres, le bois, enfin le commerce.
        /// </summary>
        public List<string> Lines()
        {
            // Population always comes first, and the trade line is added only when HasTrade holds.
            var lines = new List<string>(4) { PopulationLine() };

            string food = "Nourriture : " + Amount(FoodAfter) + " en réserve (" +
                          Change(FoodBefore, FoodAfter) + ")";
            // Days are only given when someone is eating and the reserve is finite; float.MaxValue
            // is treated as "no consumption". An empty village or an unlimited reserve ends the
            // line with a plain period.
            if (PopulationAfter > 0 && FoodDays < float.MaxValue)
            {
                // Rounded down, so 0.9 days counts as 0 and prints the shortage warning, and 1.99
                // prints "1 jour".
                int days = (int)Math.Floor(FoodDays);
                food += days <= 0 ? ", presque plus rien à manger !"
                    : days == 1 ? ", de quoi tenir 1 jour."
                    : $", de quoi tenir {days} jours.";
            }
            else
            {
                food += ".";
            }
            lines.Add(food);

            string wood = "Bois : " + Amount(WoodAfter) + " (" + Change(WoodBefore, WoodAfter) + ")";
            if (HasCharcoal)
            {
                wood += " · Charbon : " + Amount(CharcoalAfter) + " (" +
                        Change(CharcoalBefore, CharcoalAfter) + ")";
            }
            lines.Add(wood + ".");

            if (HasTrade) lines.Add(TradeLine());
            return lines;
        }

        /// <summary>Correspondance produite, en minutes de jeu, pour l'écriture du journal.</summary>
        public static string DescribeDuration(long ticks)
        {
            // One tick is one game minute, so 1440 ticks make a day and 60 make an hour. For
            // example, 1500 ticks give "1 jour et 1 h".
            long days = ticks / Core.GameClock.TicksPerDay;
            long hours = (ticks % Core.GameClock.TicksPerDay) / Core.GameClock.TicksPerHour;
            if (days == 0)
            {
                // With no full day, anything under two hours (0 to 119 ticks) reads "1 heure".
                return hours > 1 ? $"{hours} heures" : "1 heure";
            }
            string d = days == 1 ? "1 jour" : $"{days} jours";
            return hours != 0 ? $"{d} et {hours} h" : d;
        }

        private string PopulationLine()
        {
            int change = PopulationChange;
            if (change == 0)
            {
                return "Population : stable, " + Evtador(PopulationAfter) + ".";
            }
            return change > 0
                ? $"Population : en hausse, {Evtador(change)} de plus ({PopulationAfter} en tout)."
                : $"Population : en baisse, {Evtador(-change)} de moins ({PopulationAfter} en tout).";
        }

        private string TradeLine()
        {
            var parts = new List<string>(3);
            if (TripsDone > 0) parts.Add(TripsDone == 1 ? "1 montgolfière rentrée"
                : $"{TripsDone} montgolfières rentrées");
            if (TripsUnderway > 0) parts.Add(TripsUnderway == 1 ? "1 en voyage" : $"{TripsUnderway} en voyage");
            if (OpenOffers > 0) parts.Add(OpenOffers == 1 ? "1 offre en attente" : $"{OpenOffers} offres en attente");
            // Reached when trading has existed but nothing is returned, travelling or pending.
            return parts.Count > 0 ? "Commerce : " + string.Join(", ", parts) + "."
                : "Commerce : pas d'échange en cours.";
        }

        private static bool HasStartedTrade(Village village)
        {
            return village.TradeLevel > 0 || village.Trades.Count > 0 || village.BalloonTrips > 0;
        }

        private static float Stock(Village village, string resourceId)
        {
            // An unknown resource id reads as zero rather than failing, so the line still prints.
            return village.Definitions.TryGetResource(resourceId, out ResourceDef def)
                ? village.Stockpile.Get(def) : 0f;
        }

        private static string Evtador(int count)
        {
            return count == 1 ? "1 mimo" : $"{count} evtador";
        }

        /// <summary>Quantité arrondie à l'unité inférieure, en chiffres.</summary>
        private static string Amount(float value)
        {
            // The 0.001 margin absorbs float drift, so 4.9995 shows as 5 instead of 4. Negative
            // stocks also round down: -0.5 gives -1.
            return ((int)Math.Floor(value + 0.001f)).ToString(CultureInfo.InvariantCulture);
        }

        private static string Change(float before, float after)
        {
            // Math.Round rounds halves to even, so a change of 0.5 reads "stable" and 1.5 reads
            // "+2". Because the delta is rounded but Amount floors, the shown stock and the shown
            // change can differ by one.
            int delta = (int)Math.Round(after - before);
            if (delta == 0) return "stable";
            return delta > 0
                ? "+" + delta.ToString(CultureInfo.InvariantCulture)
                : delta.ToString(CultureInfo.InvariantCulture);
        }
    }
}
