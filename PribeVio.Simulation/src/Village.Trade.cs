/*
 * Handles worker loans between buildings, balloon trades and parcels, team gifts and the winter
 * food reserve, and also finds where a building fits in a reserved map site. Idle buildings
 * (resting in winter, with no reachable building work, or paused by the player) lend their Evtador
 * to the open post that JobPriority ranks first, and a loan ends when the home works again or the
 * borrower stops being useful. A trade or outgoing parcel takes its goods out of storage when
 * created and waits in Offered or Accepting until confirmed. It then moves through AwaitingPad,
 * Loading, Away and Landing, and is removed once its wanted goods are delivered. Incoming parcels
 * and team gifts are keyed by server id so repeats are refused, and the winter reserve grows from
 * a share of the previous day's surplus and resets on the first day of spring.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    public sealed partial class Village
    {
        /// <summary>Próximo sítio reservado desse tipo, medido pelo centro, sem construção.</summary>
        public ReservedSite NearestFreeSite(SiteKind kind, GridPos near)
        {
            // Stays null until a matching site is found, so callers get null when every site of
            // this kind is taken or none exists.
            ReservedSite best = null;
            int bestDist = int.MaxValue;
            IReadOnlyList<ReservedSite> sites = Map.Sites;
            for (int i = 0; i < sites.Count; i++)
            {
                ReservedSite site = sites[i];
                // Sites of another kind, and sites that already hold a building (BuildingOnSite
                // non-null), are skipped.
                if (site.Kind != kind || BuildingOnSite(site) != null)
                {
                    continue;
                }
                // Chebyshev distance is the larger of the X and Y gaps; e.g. centre (10,4) to
                // (7,8) gives 4. Only a strictly smaller distance replaces the best, so on a tie
                // the site earlier in Map.Sites wins.
                int d = site.Center.ChebyshevDistance(near);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = site;
                }
            }

            return best;
        }

        /// <summary>
        /// Sítio reservado livre mais próximo em que o prédio cabe: devolve a origem e a orientação.
        /// </summary>
        public bool TryFindReservedSite(string buildingId, GridPos near, out GridPos origin, out Facing facing)
        {
            // Outputs are set first so that every false return leaves origin at default and facing
            // South.
            origin = default;
            facing = Facing.South;
            BuildingDef def;
            // Unknown building ids, and buildings whose def names no ReservedSite kind, cannot use
            // reserved sites at all.
            if (!Definitions.TryGetBuilding(buildingId, out def) || def.ReservedSite == null)
            {
                return false;
            }

            SiteKind kind = def.ReservedSite.Value;
            IReadOnlyList<ReservedSite> sites = Map.Sites;
            int bestDist = int.MaxValue;
            for (int i = 0; i < sites.Count; i++)
            {
                ReservedSite site = sites[i];
                int d = site.Center.ChebyshevDistance(near);
                // The cheap kind and distance tests run before the fit search, so TryFitInSite
                // only runs on sites that would beat the current best; ties keep the earlier site.
                if (site.Kind == kind && d < bestDist && BuildingOnSite(site) == null &&
                    TryFitInSite(def.Id, site, out GridPos o, out Facing f))
                {
                    bestDist = d;
                    origin = o;
                    facing = f;
                }
            }

            // bestDist drops below int.MaxValue only when some site accepted the building, so this
            // is true exactly when origin and facing were set.
            return bestDist != int.MaxValue;
        }

        private bool TryFitInSite(string buildingId, ReservedSite site, out GridPos origin, out Facing facing)
        {
            // Two passes over all four facings: the first accepts a spot only when its facing
            // equals BestFacing for that origin, the second accepts any facing that CanPlace
            // allows, so a preferred orientation wins whenever one fits anywhere in the site.
            BuildingDef def = Definitions.Building(buildingId);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int f = 0; f < 4; f++)
                {
                    facing = (Facing)f;
                    // Footprint gives width and height for this facing, so the scanned range
                    // changes as the building turns.
                    Footprint(def, facing, out int w, out int h);
                    // Origins are scanned row by row and only where the footprint stays inside the
                    // square site; e.g. Size 4 with a 2-wide, 3-tall footprint tries x from
                    // Origin.X to Origin.X+2 and y from Origin.Y to Origin.Y+1.
                    for (int y = site.Origin.Y; y + h <= site.Origin.Y + site.Size; y++)
                    {
                        for (int x = site.Origin.X; x + w <= site.Origin.X + site.Size; x++)
                        {
                            origin = new GridPos(x, y);
                            if (pass == 0 && BestFacing(buildingId, origin) != facing)
                            {
                                continue;
                            }

                            // The first origin that passes CanPlace is returned, so scan order
                            // decides between equally valid spots.
                            if (CanPlace(buildingId, origin, facing, out _) == PlacementResult.Ok)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            // The loops assign origin and facing as they go, so both are reset before reporting
            // failure.
            origin = default;
            facing = Facing.South;
            return false;
        }

        public bool IsResting(Building building)
        {
            // Buildings that cannot hold workers or are not running never count as resting: null,
            // the Center, demolished, still under construction, or with no job slots.
            if (building == null || building == Center || building.IsDemolished || building.IsUnderConstruction || building.JobSlots <= 0)
            {
                return false;
            }
            // Winter and builder truces come first; otherwise only a player pause makes the
            // building rest.
            if (IsWinterTruce(building) || IsBuilderTruce(building))
            {
                return true;
            }
            return IsPausedByPlayer(building);
        }

        /// <summary>
        /// Uma base de construtores descansa quando não há obra nem reforma que ela alcance. O Centro nunca descansa.
        /// </summary>
        public bool IsBuilderTruce(Building building)
        {
            // Only builder bases other than the Center can be on truce.
            if (building == null || building == Center || !building.Def.IsBuilderBase)
            {
                return false;
            }

            // Any live construction site or renovating building this base can reach ends the
            // truce; with none at all the base rests.
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building b = _buildings[i];
                if ((b.IsConstructionSite || b.IsRenovating) && !b.IsDemolished && CanBuilderReach(building, b))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fazendas de plantio descansam no inverno.
        /// </summary>
        public bool IsWinterTruce(Building building)
        {
            // Only buildings with a Farm def whose farm kind is Crops rest; other farm kinds keep
            // working through winter.
            return building != null && building.Def.Farm != null && building.FarmKind == FarmKind.Crops && IsWinter;
        }

        /// <summary>
        /// Trabalho temporário para um Mimo: prédio ativo com posto vago, nunca o Centro nem um prédio em
        /// descanso. Ganha a prioridade mais alta e, no empate, o prédio com mais vagas.
        /// </summary>
        public Building TemporaryJobFor(Mimo mimo)
        {
            // Com pouca comida, primeiro procura só prédios de comida.
            bool foodFirst = FoodReserveDays < Settings.AutoJobFoodFirstDays;
            // Round 0 runs only when food is short and admits food buildings only; if it finds
            // nothing, round 1 repeats the scan over every category. With enough food the loop
            // starts at round 1.
            Building best = null;
            for (int round = foodFirst ? 0 : 1; round < 2 && best == null; round++)
            {
                for (int i = 0; i < _buildings.Count; i++)
                {
                    Building b = _buildings[i];
                    // Candidates must be live, have an open job and not be resting, so a loan
                    // never goes into another idle building.
                    if (b == Center || b.IsDemolished || b.OpenJobs <= 0 || IsResting(b))
                    {
                        continue;
                    }

                    if (round == 0 && b.Def.JobCategory != JobCategory.Food)
                    {
                        continue;
                    }

                    // The first candidate becomes the baseline without a priority check.
                    if (best == null)
                    {
                        best = b;
                        continue;
                    }

                    // A lower JobPriority value wins; on equal priority the building with more
                    // open jobs wins, and a full tie keeps the one found first. E.g. priorities 2
                    // and 1 pick the 1; priorities 1 and 1 with 3 and 2 open jobs pick the 3.
                    int priority = JobPriority(b.Def);
                    int bestPriority = JobPriority(best.Def);
                    if (priority < bestPriority || (priority == bestPriority && b.OpenJobs > best.OpenJobs))
                    {
                        best = b;
                    }
                }
            }

            return best;
        }

        // Devolve o último emprestado do prédio para abrir vaga ao recém-chegado; se a casa dele ainda
        // descansa e há ajuda mútua, ele é emprestado de novo.
        private void MakeRoomFor(Building building, Mimo newcomer)
        {
            // Scans from the end of the worker list, so the most recently placed lent worker is
            // sent back; the newcomer and the building's own workers are skipped.
            IReadOnlyList<Mimo> workers = building.Workers;
            for (int i = workers.Count - 1; i >= 0; i--)
            {
                Mimo worker = workers[i];
                if (worker == newcomer || worker.LentFrom == null)
                {
                    continue;
                }

                // home is read before ReturnHome, which clears LentFrom.
                Building home = worker.LentFrom;
                ReturnHome(worker);
                // Workplace equals home only if ReturnHome actually moved the Mimo back, which it
                // skips for a demolished home; only then, with MutualAid and a still-resting home,
                // is a new temporary job looked for.
                if (worker.Workplace == home && HasSkill(ResearchSkill.MutualAid) && IsResting(home))
                {
                    Building job = TemporaryJobFor(worker);
                    if (job != null) { Lend(worker, job); }
                }

                // At most one lent worker is moved out per call.
                return;
            }
        }

        /// <summary>
        /// A troca se desfaz sozinha: o prédio de origem voltou a trabalhar ou este não serve mais. Depois,
        /// com ajuda mútua, empresta os Evtador dos prédios em descanso.
        /// </summary>
        internal void UpdateTemporaryJobs()
        {
            // First pass undoes loans that no longer apply: the home is working again, the Mimo
            // has no workplace, or the borrowing building is now resting itself.
            for (int i = 0; i < _evtador.Count; i++)
            {
                Mimo mimo = _evtador[i];
                if (mimo.LentFrom != null && (!IsResting(mimo.LentFrom) || mimo.Workplace == null || IsResting(mimo.Workplace)))
                {
                    ReturnHome(mimo);
                }
            }

            // Só com a pesquisa de ajuda mútua.
            if (!HasSkill(ResearchSkill.MutualAid))
            {
                return;
            }

            // Com pouca comida, emprestados fora da comida passam para prédios de comida.
            if (FoodReserveDays < Settings.AutoJobFoodFirstDays)
            {
                // Borrowers already on a food post, and Mimos not on loan, are left where they
                // are.
                for (int i = 0; i < _evtador.Count; i++)
                {
                    Mimo mimo = _evtador[i];
                    if (mimo.LentFrom == null || mimo.Workplace == null || mimo.Workplace.Def.JobCategory == JobCategory.Food)
                    {
                        continue;
                    }

                    Building job = TemporaryJobFor(mimo);
                    if (job == null || job.Def.JobCategory != JobCategory.Food)
                    {
                        // TemporaryJobFor prefers food while the reserve is low, so a non-food or
                        // null answer means no food post is open, and later Evtador would get the
                        // same result.
                        break;
                    }

                    // Carried goods are dropped before the move, as Lend does.
                    DropLoad(mimo);
                    ChangeWorkplace(mimo, job);
                }
            }

            // Lending pass: each resting building offers its workers, last first, to
            // TemporaryJobFor.
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                if (!IsResting(building))
                {
                    continue;
                }

                IReadOnlyList<Mimo> workers = building.Workers;
                // Walks backward, so if Lend takes the Mimo out of this list the indices still to
                // visit stay valid.
                for (int w = workers.Count - 1; w >= 0; w--)
                {
                    Mimo mimo = workers[w];
                    Building job = TemporaryJobFor(mimo);
                    // TemporaryJobFor does not look at the Mimo it is given, so a null answer
                    // holds for every later worker and the whole pass stops, not just this
                    // building.
                    if (job == null)
                    {
                        return;
                    }

                    Lend(mimo, job);
                }
            }
        }

        private void Lend(Mimo mimo, Building job)
        {
            // home must be read before ChangeWorkplace replaces Workplace; it then records the
            // Mimo both in its lent list and in LentFrom, the pair that ForgetLoan later undoes.
            Building home = mimo.Workplace;
            DropLoad(mimo);
            ChangeWorkplace(mimo, job);
            home.AddLent(mimo);
            mimo.LentFrom = home;
        }

        private void ReturnHome(Mimo mimo)
        {
            // LentFrom is read before ForgetLoan clears it.
            Building home = mimo.LentFrom;
            ForgetLoan(mimo);
            DropLoad(mimo);
            // A demolished home cannot take the Mimo back, so it stays at its current workplace,
            // no longer marked as lent.
            if (home.IsDemolished)
            {
                return;
            }

            ChangeWorkplace(mimo, home);
        }

        /// <summary>
        /// Prédios prontos com gente demais: com vagas livres negativas, solta primeiro os emprestados daqui e
        /// depois os próprios; com vagas abertas negativas, devolve os emprestados que vieram de fora.
        /// </summary>
        internal void ReleaseExcessWorkers()
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building b = _buildings[i];
                // Only finished, live buildings other than the Center are checked.
                if (b == Center || b.IsDemolished || b.IsUnderConstruction)
                {
                    continue;
                }

                // Each pass releases one Mimo and relies on FreeJobs rising; the null break ends
                // the loop when no candidate is left.
                while (b.FreeJobs < 0)
                {
                    IReadOnlyList<Mimo> lent = b.LentOut;
                    // Mimos lent out from this building go first, newest first; only when none
                    // remain is the building's last own worker released.
                    Mimo released = lent.Count > 0 ? lent[lent.Count - 1] : LastOwnWorker(b);
                    if (released == null)
                    {
                        break;
                    }

                    // The released Mimo loses both its loan link and its workplace, becoming
                    // jobless rather than going home, and AssignmentsDirty flags that jobs must be
                    // handed out again.
                    ForgetLoan(released);
                    ChangeWorkplace(released, null);
                    AssignmentsDirty = true;
                }

                // Negative OpenJobs means the building holds more workers than posts. Only Evtador
                // lent in from elsewhere are sent back; the building's own workers stay.
                while (b.OpenJobs < 0)
                {
                    Mimo worker = null;
                    IReadOnlyList<Mimo> workers = b.Workers;
                    // Picks the lent-in worker nearest the end of the list.
                    for (int w = workers.Count - 1; w >= 0 && worker == null; w--)
                    {
                        if (workers[w].LentFrom != null)
                        {
                            worker = workers[w];
                        }
                    }

                    if (worker == null)
                    {
                        break;
                    }

                    // ReturnHome sends it back to its home building, or leaves it here with no
                    // loan mark if the home is demolished; either way it is not picked again.
                    ReturnHome(worker);
                    AssignmentsDirty = true;
                }
            }
        }

        /// <summary>
        /// Last worker in the list whose LentFrom is null, so one employed here rather than
        /// borrowed; null if every worker is borrowed or the list is empty.
        /// </summary>
        private static Mimo LastOwnWorker(Building building)
        {
            IReadOnlyList<Mimo> workers = building.Workers;
            for (int i = workers.Count - 1; i >= 0; i--)
            {
                if (workers[i].LentFrom == null)
                {
                    return workers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing for a Mimo not on loan; otherwise removes it from the home's lent list and
        /// clears the link, leaving its workplace unchanged.
        /// </summary>
        internal static void ForgetLoan(Mimo mimo)
        {
            if (mimo.LentFrom == null)
            {
                return;
            }

            mimo.LentFrom.RemoveLent(mimo);
            mimo.LentFrom = null;
        }

        /// <summary>
        /// Counts Evtador currently on loan, whatever building holds them.
        /// </summary>
        public int TemporaryWorkerCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _evtador.Count; i++)
                {
                    if (_evtador[i].LentFrom != null)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        // ------------------------------------------------------------ trade ---

        public IReadOnlyList<TradeShipment> Trades => _trades;

        /// <summary>
        /// Internal access to the same mutable list that Trades exposes read-only, and to the
        /// counter from which each new shipment takes its Id.
        /// </summary>
        internal List<TradeShipment> TradeList => _trades;
        internal int NextTradeId { get => _nextTradeId; set => _nextTradeId = value; }

        /// <summary>Nível da Estação de Balões: o do maior Posto de Comércio construído e com trabalhadores, 1 a 3; 0 sem posto.</summary>
        public int TradeLevel
        {
            // Level 5 maps to 1, level 6 to 2 and level 7 or more to 3; a post below level 5
            // yields 0 or less, which Math.Max with the running level keeps from lowering the
            // result. Only finished posts with at least one worker count, and the highest wins.
            get
            {
                int level = 0;
                for (int i = 0; i < _buildings.Count; i++)
                {
                    Building b = _buildings[i];
                    if (b.Def.IsTradingPost && !b.IsUnderConstruction && b.Workers.Count > 0)
                    {
                        level = Math.Max(level, Math.Min(3, b.Level - 5 + 1));
                    }
                }

                return Math.Max(0, level);
            }
        }

        /// <summary>Posto carregando o balão: o posto de comércio em si (Lv 5+) ou a Plataforma de Lançamento.</summary>
        public static bool CarriesBalloon(Building building)
        {
            // A Trading Post carries a balloon only from level 5, the level at which TradeLevel
            // reaches 1; a launch pad carries one at any level once built.
            return building != null && !building.IsUnderConstruction
                && (building.Def.IsLaunchPad || (building.Def.IsTradingPost && building.Level >= 5));
        }

        public int MaxOpenOffers(int level)
        {
            // Levels 1 and 2 read their own settings, 3 and above share the level-3 value, and 0
            // or less allows no offers.
            int index = level - 1;
            return level <= 0 ? 0 : index == 0 ? Settings.TradeOffersLevel1 : index == 1 ? Settings.TradeOffersLevel2 : Settings.TradeOffersLevel3;
        }

        public float TradeLoad(int level)
        {
            int index = level - 1;
            // Same level mapping as MaxOpenOffers: the largest amount either side of a deal may
            // carry, 0 without a post.
            return level <= 0 ? 0f : index == 0 ? Settings.TradeLoadLevel1 : index == 1 ? Settings.TradeLoadLevel2 : Settings.TradeLoadLevel3;
        }

        public int TradeReturnDays(int level)
        {
            // Unlike the two lookups above, level 0 or below falls back to the level-1 return time
            // instead of 0.
            return level <= 1 ? Settings.TradeReturnDaysLevel1 : level == 2 ? Settings.TradeReturnDaysLevel2 : Settings.TradeReturnDaysLevel3;
        }

        /// <summary>Propostas ainda sem resposta: as oferecidas e as aceitas que ainda não viraram voo.</summary>
        public int PendingOfferCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _trades.Count; i++)
                {
                    // Confirmed trades (AwaitingPad and later) no longer count, so confirming
                    // frees a slot under MaxOpenOffers.
                    if (_trades[i].State == TradeState.Offered || _trades[i].State == TradeState.Accepting)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>Se dá para propor a troca agora.</summary>
        public TradeResult CanTrade(ResourceDef give, float giveAmount, ResourceDef want, float wantAmount)
        {
            // Checks run in a fixed order and the first failure is reported; e.g. a village with
            // no post gets NoTradingPost even for invalid amounts.
            int level = TradeLevel;
            if (level <= 0)
            {
                return TradeResult.NoTradingPost;
            }

            if (give == null || want == null || give == want)
            {
                return TradeResult.SameResource;
            }

            // Amounts must be whole and at least 1: 0, 0.5 and 2.5 are all InvalidAmount.
            if (giveAmount < 1f || wantAmount < 1f || giveAmount != Math.Floor(giveAmount) || wantAmount != Math.Floor(wantAmount))
            {
                return TradeResult.InvalidAmount;
            }

            float load = TradeLoad(level);
            // Epsilon lets an amount equal to the load pass despite float rounding; both sides are
            // capped by the same load.
            if (giveAmount > load + Epsilon || wantAmount > load + Epsilon)
            {
                return TradeResult.TooMuch;
            }

            // Offers, accepted partner offers and outgoing parcels all share this one limit.
            if (PendingOfferCount >= MaxOpenOffers(level))
            {
                return TradeResult.TooManyOffers;
            }

            // Only the given resource must be in stock; the wanted one is not checked.
            return AvailableInStorages(give) >= giveAmount - Epsilon ? TradeResult.Ok : TradeResult.NotEnough;
        }

        internal TradeResult TryCreateTradeOffer(ResourceDef give, float giveAmount, ResourceDef want, float wantAmount, out TradeShipment trade)
        {
            trade = null;
            TradeResult rejected = CanTrade(give, giveAmount, want, wantAmount);
            if (rejected != TradeResult.Ok)
            {
                return rejected;
            }

            // NewTrade removes the offered goods from storage at once, so they leave stock before
            // any partner answers.
            trade = NewTrade(give, giveAmount, want, wantAmount, true, TradeState.Offered);
            return TradeResult.Ok;
        }

        internal TradeResult TryAcceptTradeOffer(long serverId, string partner, ResourceDef theirGive, float theirGiveAmount, ResourceDef theirWant, float theirWantAmount, out TradeShipment trade)
        {
            trade = null;
            // A partner offer already accepted under this server id is refused, so a repeated
            // accept cannot create a second shipment; own offers with the same id do not trip this
            // check.
            for (int i = 0; i < _trades.Count; i++)
            {
                if (_trades[i].ServerId == serverId && !_trades[i].IsMyOffer)
                {
                    return TradeResult.WrongState;
                }
            }

            // Roles swap: what the partner wants is what this village gives, so stock and load are
            // checked on theirWant.
            TradeResult rejected = CanTrade(theirWant, theirWantAmount, theirGive, theirGiveAmount);
            if (rejected != TradeResult.Ok)
            {
                return rejected;
            }

            // Marked as not ours and left in Accepting until TryConfirmTrade moves it on.
            trade = NewTrade(theirWant, theirWantAmount, theirGive, theirGiveAmount, false, TradeState.Accepting);
            trade.ServerId = serverId;
            // A null partner name is stored as an empty string.
            trade.Partner = partner ?? string.Empty;
            return TradeResult.Ok;
        }

        // ---------------------------------------------------------- parcels ---

        /// <summary>Se dá para mandar a encomenda agora.</summary>
        public TradeResult CanSendParcel(ResourceDef resource, float amount)
        {
            int level = TradeLevel;
            if (level <= 0)
            {
                return TradeResult.NoTradingPost;
            }

            // A missing resource reuses the SameResource result.
            if (resource == null)
            {
                return TradeResult.SameResource;
            }

            if (amount < 1f || amount != Math.Floor(amount))
            {
                return TradeResult.InvalidAmount;
            }

            // Same load limit and the same shared pending count as CanTrade.
            if (amount > TradeLoad(level) + Epsilon)
            {
                return TradeResult.TooMuch;
            }

            if (PendingOfferCount >= MaxOpenOffers(level))
            {
                return TradeResult.TooManyOffers;
            }

            return AvailableInStorages(resource) >= amount - Epsilon ? TradeResult.Ok : TradeResult.NotEnough;
        }

        internal TradeResult TrySendParcel(string destination, string destinationName, ResourceDef resource, float amount, out TradeShipment trade)
        {
            trade = null;
            // An empty destination is refused before any stock check.
            if (string.IsNullOrEmpty(destination))
            {
                return TradeResult.UnknownVillage;
            }

            TradeResult rejected = CanSendParcel(resource, amount);
            if (rejected != TradeResult.Ok)
            {
                return rejected;
            }

            // A parcel has no wanted side: Want is null and WantAmount 0, so on landing nothing is
            // delivered and UnloadingDone is at once true.
            trade = NewTrade(resource, amount, null, 0f, true, TradeState.Offered);
            trade.Kind = TradeKind.ParcelOut;
            trade.Destination = destination;
            // Falls back to the destination id when no display name is given.
            trade.Partner = string.IsNullOrEmpty(destinationName) ? destination : destinationName;
            return TradeResult.Ok;
        }

        /// <summary>Se tem Posto de Comércio pronto onde receber o balão.</summary>
        public bool HasLandingPlatform
        {
            // True for any finished Trading Post whatever its level or worker count; no
            // balloon-carrying level is needed to receive.
            get
            {
                for (int i = 0; i < _buildings.Count; i++)
                {
                    if (_buildings[i].Def.IsTradingPost && !_buildings[i].IsUnderConstruction)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Only incoming parcels are compared, so an outgoing shipment with the same server id does
        /// not count.
        /// </summary>
        public bool HasParcel(long serverId)
        {
            for (int i = 0; i < _trades.Count; i++)
            {
                if (_trades[i].Kind == TradeKind.ParcelIn && _trades[i].ServerId == serverId)
                {
                    return true;
                }
            }

            return false;
        }

        internal TradeResult TryReceiveParcel(long serverId, string from, ResourceDef resource, float amount, out TradeShipment trade)
        {
            trade = null;
            // Ids of 0 or less and ids already on file are WrongState, so a repeated delivery is
            // not booked twice.
            if (serverId <= 0 || HasParcel(serverId))
            {
                return TradeResult.WrongState;
            }

            if (resource == null || amount < 1f || amount != Math.Floor(amount))
            {
                return TradeResult.InvalidAmount;
            }

            if (!HasLandingPlatform)
            {
                return TradeResult.NoLandingPlatform;
            }

            // Travel time is stretched in winter; e.g. 2 travel days with a winter factor of 1.5
            // give 3 days, turned into ticks and rounded.
            float days = Settings.ParcelTravelDays * (Season == Season.Winter ? Settings.TradeWinterDelayFactor : 1f);
            // The parcel starts already Away with no Give side, takes nothing from storage,
            // ignores the offer limit, and lands through FreePlatform once ReturnTick arrives.
            trade = new TradeShipment
            {
                Id = _nextTradeId++,
                ServerId = serverId,
                Kind = TradeKind.ParcelIn,
                Want = resource,
                WantAmount = amount,
                Partner = from ?? string.Empty,
                State = TradeState.Away,
                StateTick = Clock.Tick,
                ReturnTick = Clock.Tick + (long)Math.Round(days * GameClock.TicksPerDay),
            };
            _trades.Add(trade);
            return TradeResult.Ok;
        }

        private TradeShipment NewTrade(ResourceDef give, float giveAmount, ResourceDef want, float wantAmount, bool mine, TradeState state)
        {
            // Goods leave storage here, when the offer is made; TryCancelTrade gives them back
            // through Deliver.
            TakeFromStorages(give, giveAmount);
            // Each shipment takes the next local Id; ServerId, Partner and Kind are left for the
            // caller to fill in.
            TradeShipment trade = new TradeShipment
            {
                Id = _nextTradeId++,
                IsMyOffer = mine,
                Give = give,
                GiveAmount = giveAmount,
                Want = want,
                WantAmount = wantAmount,
                State = state,
                StateTick = Clock.Tick,
            };
            _trades.Add(trade);
            return trade;
        }

        internal TradeResult TryConfirmTrade(TradeShipment trade, string partner)
        {
            // Contains rejects shipments no longer in the list, such as cancelled or delivered
            // ones.
            if (trade == null || !_trades.Contains(trade))
            {
                return TradeResult.UnknownTrade;
            }

            if (trade.State != TradeState.Offered && trade.State != TradeState.Accepting)
            {
                return TradeResult.WrongState;
            }

            // An empty partner keeps the name set when the offer was made.
            if (!string.IsNullOrEmpty(partner))
            {
                trade.Partner = partner;
            }

            // AwaitingPad hands the trade to UpdateTrades, which assigns a pad; from here on
            // TryCancelTrade refuses it.
            trade.State = TradeState.AwaitingPad;
            trade.StateTick = Clock.Tick;
            return TradeResult.Ok;
        }

        internal TradeResult TryCancelTrade(TradeShipment trade)
        {
            if (trade == null || !_trades.Contains(trade))
            {
                return TradeResult.UnknownTrade;
            }

            if (trade.State != TradeState.Offered && trade.State != TradeState.Accepting)
            {
                return TradeResult.WrongState;
            }

            // Returned goods go through Deliver, so with full storage they come back as a crate on
            // the ground; outgoing parcels are returned the same way.
            Deliver(trade.Give, trade.GiveAmount);
            trade.State = TradeState.Cancelled;
            _trades.Remove(trade);
            return TradeResult.Ok;
        }

        public void SetTradeServerId(TradeShipment trade, long serverId)
        {
            // Ids of 0 or less are ignored and leave the current ServerId.
            if (trade != null && serverId > 0)
            {
                trade.ServerId = serverId;
            }
        }

        /// <summary>
        /// Linear search by local Id; null when no shipment in the list has it.
        /// </summary>
        public TradeShipment TradeById(int id)
        {
            for (int i = 0; i < _trades.Count; i++)
            {
                if (_trades[i].Id == id)
                {
                    return _trades[i];
                }
            }

            return null;
        }

        public bool IsPadBusy(Building pad)
        {
            for (int i = 0; i < _trades.Count; i++)
            {
                TradeState state = _trades[i].State;
                // A pad stays busy for the whole Loading, Away and Landing span, not only while
                // the balloon sits on it.
                if (_trades[i].PadId == pad.Id && (state == TradeState.Loading || state == TradeState.Away || state == TradeState.Landing))
                {
                    return true;
                }
            }

            return false;
        }

        internal void UpdateTrades()
        {
            // First pass assigns pads in list order; once FreePad finds none, every later waiting
            // trade would find none too, so the loop stops.
            long now = Clock.Tick;
            for (int i = 0; i < _trades.Count; i++)
            {
                TradeShipment trade = _trades[i];
                if (trade.State == TradeState.AwaitingPad)
                {
                    Building pad = FreePad(-1);
                    if (pad == null)
                    {
                        break;
                    }

                    // Setting PadId and Loading marks this pad busy for the next FreePad call, so
                    // two waiting trades never get the same pad.
                    trade.PadId = pad.Id;
                    trade.State = TradeState.Loading;
                    trade.StateTick = now;
                }
            }

            // Second pass walks backward because a finished landing is removed with RemoveAt(i).
            for (int i = _trades.Count - 1; i >= 0; i--)
            {
                TradeShipment trade = _trades[i];
                switch (trade.State)
                {
                    case TradeState.Loading:
                        // Loading lasts at least TradeLoadingMinutes and then until LoadingDone; a
                        // trade not ready stays in Loading and is tried again next update.
                        if (now - trade.StateTick < Settings.TradeLoadingMinutes || !LoadingDone(trade, now))
                        {
                            break;
                        }

                        FinishLoading(trade);
                        // Picked is reset because the same field counts goods taken off the
                        // balloon during Landing.
                        trade.Picked = 0f;
                        trade.State = TradeState.Away;
                        trade.StateTick = now;
                        // Return time uses the trade level at departure, at least level 1, is
                        // stretched by the winter factor in winter, and is rounded to whole ticks.
                        float days = TradeReturnDays(Math.Max(1, TradeLevel)) * (Season == Season.Winter ? Settings.TradeWinterDelayFactor : 1f);
                        trade.ReturnTick = now + (long)Math.Round(days * GameClock.TicksPerDay);
                        break;

                    case TradeState.Away:
                        if (now < trade.ReturnTick)
                        {
                            break;
                        }

                        // Incoming parcels land on any Trading Post not busy loading or landing;
                        // other shipments return to their original pad while it still carries
                        // balloons, else to another free pad, passing their own id so their own
                        // Away record does not mark a pad busy.
                        Building pad = trade.Kind == TradeKind.ParcelIn
                            ? FreePlatform()
                            : (TryGetBuilding(trade.PadId, out Building original) && CarriesBalloon(original) ? original : FreePad(trade.Id));
                        // No pad free: the shipment stays Away and retries next update.
                        if (pad == null)
                        {
                            break;
                        }

                        trade.PadId = pad.Id;
                        trade.State = TradeState.Landing;
                        trade.StateTick = now;
                        break;

                    case TradeState.Landing:
                        // Landing waits the landing time and then until UnloadingDone.
                        if (now - trade.StateTick < Settings.TradeLandingMinutes || !UnloadingDone(trade, now))
                        {
                            break;
                        }

                        // Only WantAmount minus Picked is delivered here; e.g. 20 wanted with 12
                        // picked delivers 8, to storage or a crate.
                        Deliver(trade.Want, trade.WantAmount - trade.Picked);
                        trade.State = TradeState.Done;
                        _trades.RemoveAt(i);
                        // Outgoing trades and parcels count as balloon trips; incoming parcels do
                        // not.
                        if (trade.Kind != TradeKind.ParcelIn)
                        {
                            _balloonTrips++;
                        }
                        // Outgoing parcels have no Want and raise no event; the event reports the
                        // full WantAmount cut to an int, not only the part delivered just now.
                        if (trade.Want != null)
                        {
                            Events.Add(new SimulationEvent(now, SimulationEventType.TradeDelivered, trade.PadId, trade.Want.Id, (int)trade.WantAmount));
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Returns the first balloon-carrying building, in building order, with no trade in
        /// Loading, Away or Landing on it, ignoring the trade whose Id is exceptTrade.
        /// </summary>
        private Building FreePad(int exceptTrade)
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                if (!CarriesBalloon(building))
                {
                    continue;
                }

                bool busy = false;
                for (int j = 0; j < _trades.Count && !busy; j++)
                {
                    TradeShipment other = _trades[j];
                    busy = other.Id != exceptTrade && other.PadId == building.Id
                        && (other.State == TradeState.Loading || other.State == TradeState.Away || other.State == TradeState.Landing);
                }

                if (!busy)
                {
                    return building;
                }
            }

            return null;
        }

        private bool HasCarriers(int padId)
        {
            // Only a finished Trading Post with at least one worker has carriers; any other pad,
            // or a missing building, has none.
            return TryGetBuilding(padId, out Building pad) && pad.Def.IsTradingPost && !pad.IsUnderConstruction && pad.Workers.Count > 0;
        }

        private bool LoadingDone(TradeShipment trade, long now)
        {
            // Loading is done when there is nothing to give, all goods are carried, the pad has no
            // carriers, or the time cap has passed; e.g. settings of 30 and 60 end it 90 ticks
            // after StateTick at the latest.
            return trade.Give == null || trade.Carried >= trade.GiveAmount - Epsilon
                || !HasCarriers(trade.PadId) || now - trade.StateTick >= Settings.TradeLoadingMinutes + Settings.TradeCarryMaxMinutes;
        }

        private bool UnloadingDone(TradeShipment trade, long now)
        {
            // Same rule for unloading, measured against Picked and the landing time.
            return trade.Want == null || trade.Picked >= trade.WantAmount - Epsilon
                || !HasCarriers(trade.PadId) || now - trade.StateTick >= Settings.TradeLandingMinutes + Settings.TradeCarryMaxMinutes;
        }

        /// <summary>O que foi pego e não chegou ao balão sai do depósito; a carga conta como completa.</summary>
        private void FinishLoading(TradeShipment trade)
        {
            // Nothing to settle when there is no Give, or when no carriers work the pad and
            // nothing was picked up.
            if (trade.Give == null || (!HasCarriers(trade.PadId) && trade.Picked <= Epsilon))
            {
                return;
            }

            // Goods still in the hands of Evtador at this pad count as having reached the balloon,
            // and their hands are emptied.
            float carried = trade.Carried;
            for (int i = 0; i < _evtador.Count; i++)
            {
                Mimo mimo = _evtador[i];
                if (mimo.Workplace != null && mimo.Workplace.Id == trade.PadId && mimo.CarriedResource == trade.Give)
                {
                    carried += mimo.CarriedAmount;
                    mimo.CarriedAmount = 0f;
                    mimo.CarriedResource = null;
                }
            }

            // Goods picked up but neither on the balloon nor in carriers' hands are taken from
            // storage, never more than storage holds; e.g. Picked 10, Carried 6 and 3 in hand
            // leave 1 to take.
            float diff = trade.Picked - carried;
            if (diff > Epsilon)
            {
                TakeFromStorages(trade.Give, Math.Min(diff, AvailableInStorages(trade.Give)));
            }

            // Carried becomes the full amount, so the load counts as complete whatever was
            // actually moved.
            trade.Carried = trade.GiveAmount;
        }

        /// <summary>
        /// First shipment on this post in the given state, or null.
        /// </summary>
        internal TradeShipment CargoAt(Building post, TradeState state)
        {
            for (int i = 0; i < _trades.Count; i++)
            {
                if (_trades[i].PadId == post.Id && _trades[i].State == state)
                {
                    return _trades[i];
                }
            }

            return null;
        }

        /// <summary>Carga que pousou e ainda pede quem descarregue.</summary>
        internal TradeShipment CargoToUnload(Building post)
        {
            TradeShipment trade = CargoAt(post, TradeState.Landing);
            // Nothing is offered before the landing wait ends, for shipments with no Want, or once
            // everything has been picked.
            if (trade == null || trade.Want == null || Clock.Tick - trade.StateTick < Settings.TradeLandingMinutes || trade.Picked >= trade.WantAmount - Epsilon)
            {
                return null;
            }

            return trade;
        }

        /// <summary>O depósito mais perto que ainda cabe a mercadoria (ou qualquer coisa, sem específica).</summary>
        internal Building NearestStorageBuilding(GridPos from, ResourceDef accepts)
        {
            Building best = null;
            int bestDist = int.MaxValue;
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building b = _buildings[i];
                // Starter crates and unfinished storages never receive goods here.
                if (b.Storage == null || b.IsUnderConstruction || b.Def.IsStarterCrate)
                {
                    continue;
                }

                // With a resource, the storage must have room for it; with none, only typed
                // storages and depots qualify.
                bool fits = accepts != null ? b.Storage.HasRoomFor(accepts) : (b.Def.IsTypedStorage || b.Def.IsDepot);
                if (!fits)
                {
                    continue;
                }

                // Distance is Manhattan from the entry tile, e.g. entry (3,5) from (6,1) is 7; a
                // tie keeps the earlier building.
                int d = Math.Abs(b.EntryTile.X - from.X) + Math.Abs(b.EntryTile.Y - from.Y);
                if (d < bestDist)
                {
                    best = b;
                    bestDist = d;
                }
            }

            return best;
        }

        public bool HasTeamGift(long serverId)
        {
            // A gift is remembered as a gift trigger keyed by TeamGiftPrefix plus the server id.
            return HasGiftTrigger(TeamGiftPrefix + serverId.ToString());
        }

        internal TradeResult TryReceiveTeamGift(long serverId, ResourceDef resource, float amount)
        {
            if (serverId <= 0 || HasTeamGift(serverId))
            {
                return TradeResult.WrongState;
            }

            if (resource == null || amount < 1f || amount != Math.Floor(amount))
            {
                return TradeResult.InvalidAmount;
            }

            // The key is recorded before delivering, so a repeat of the same server id is refused
            // as WrongState.
            NoteGiftTrigger(TeamGiftPrefix + serverId.ToString());
            // Measured before Deliver with the same test Deliver uses, so the event's last value
            // is 1 exactly when the gift did not fit in storage and took the crate route.
            bool inCrate = FreeInStorages(resource) < amount;
            Deliver(resource, amount);
            Events.Add(new SimulationEvent(Clock.Tick, SimulationEventType.TeamGiftReceived, -1, resource.Id, (int)amount, inCrate ? 1 : 0));
            return TradeResult.Ok;
        }

        internal void StoreCarried(ResourceDef resource, float amount)
        {
            // Mercadoria que o Mimo tirava de um posto sem ter onde pôr: o depósito, ou uma caixa no chão.
            if (resource != null && amount > Epsilon)
            {
                // Deliver chooses storage when the whole amount fits, otherwise a crate on the
                // ground.
                Deliver(resource, amount);
            }
        }

        /// <summary>O posto que recebe a entrega do balão: o primeiro Posto de Comércio pronto e livre.</summary>
        private Building FreePlatform()
        {
            for (int i = 0; i < _buildings.Count; i++)
            {
                Building building = _buildings[i];
                // Any finished Trading Post qualifies, with no level or worker requirement.
                if (!building.Def.IsTradingPost || building.IsUnderConstruction)
                {
                    continue;
                }

                bool busy = false;
                for (int j = 0; j < _trades.Count && !busy; j++)
                {
                    // Only Loading and Landing block; unlike FreePad, a post whose own balloon is
                    // Away can still receive a parcel.
                    busy = _trades[j].PadId == building.Id && (_trades[j].State == TradeState.Loading || _trades[j].State == TradeState.Landing);
                }

                if (!busy)
                {
                    return building;
                }
            }

            return null;
        }

        /// <summary>Mercadoria que o balão traz: para o depósito se couber; senão, em caixa no chão.</summary>
        private void Deliver(ResourceDef resource, float amount)
        {
            if (resource == null || amount <= Epsilon)
            {
                return;
            }

            // The whole amount must fit in storage; otherwise all of it goes into one crate, never
            // split.
            if (FreeInStorages(resource) >= amount)
            {
                AddToStorages(resource, amount);
                return;
            }

            // Sem lugar para a caixa, vai para o depósito mesmo assim.
            Building crate = PlaceStarterCrate(new[] { new ResourceAmount(resource.Id, amount) }, 0f, "gift_crate");
            if (crate == null)
            {
                AddToStorages(resource, amount);
            }
        }

        // ---------------------------------------------------------- estoque protegido ---

        /// <summary>Quanto do estoque está reservado como comida de inverno.</summary>
        public float WinterReserve(ResourceDef resource)
        {
            // Returns 0 when the resource is unknown, no reserve array exists yet, or its index
            // lies outside the array.
            if (resource == null || _winterReserve == null || resource.Index < 0 || resource.Index >= _winterReserve.Length)
            {
                return 0f;
            }

            return _winterReserve[resource.Index];
        }

        /// <summary>Percentual da sobra diária guardado para o inverno, por estação (fora o inverno).</summary>
        public int WinterShare(ResourceDef resource, Season season)
        {
            int seasonIndex = (int)season;
            // Only the first three season values have a share; any other season returns 0.
            if (resource == null || _winterShare == null || resource.Index < 0 || seasonIndex < 0 || seasonIndex >= 3)
            {
                return 0;
            }

            // Three slots per resource, one per season index 0 to 2: e.g. resource index 4 in
            // season 1 uses slot 13.
            int index = resource.Index * 3 + seasonIndex;
            if (index >= _winterShare.Length)
            {
                return 0;
            }

            return _winterShare[index];
        }

        public void SetWinterShare(ResourceDef resource, Season season, int percent)
        {
            int seasonIndex = (int)season;
            if (resource == null || resource.Index < 0 || seasonIndex < 0 || seasonIndex >= 3)
            {
                return;
            }

            EnsureWinterReserve();
            // Arrays are grown first so every current resource has a slot; the percent is clamped
            // to 0 to 100, e.g. 150 becomes 100 and -5 becomes 0.
            _winterShare[resource.Index * 3 + seasonIndex] = Math.Max(0, Math.Min(100, percent));
        }

        public bool HasWinterShare(ResourceDef resource)
        {
            // True when any of the three season shares is above 0.
            for (int s = 0; s < 3; s++)
            {
                if (WinterShare(resource, (Season)s) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private void EnsureWinterReserve()
        {
            // Both arrays grow to fit the current resource count, keeping existing values; they
            // are never shrunk.
            int count = Definitions.Resources.Count;
            if (_winterReserve == null || _winterReserve.Length < count)
            {
                float[] reserve = new float[count];
                if (_winterReserve != null)
                {
                    Array.Copy(_winterReserve, reserve, _winterReserve.Length);
                }

                _winterReserve = reserve;
            }

            if (_winterShare == null || _winterShare.Length < count * 3)
            {
                int[] share = new int[count * 3];
                if (_winterShare != null)
                {
                    Array.Copy(_winterShare, share, _winterShare.Length);
                }

                _winterShare = share;
            }
        }

        /// <summary>
        /// Soma à reserva a parte combinada da sobra de ontem, limitada ao que há no depósito. No primeiro dia
        /// do ano a reserva zera.
        /// </summary>
        internal void UpdateWinterReserve()
        {
            int day = Clock.Day;
            // Nothing happens on day 0, which has no yesterday, or while neither array exists.
            if (day <= 0 || (_winterReserve == null && _winterShare == null))
            {
                return;
            }

            EnsureWinterReserve();
            int yesterday = day - 1;
            Season yesterdaySeason = Settings.SeasonOf(yesterday);
            // The first day of spring starts a new year and clears every resource's reserve
            // instead of adding to it.
            bool newYear = Season == Season.Spring && DayOfSeason == 0;
            IReadOnlyList<ResourceDef> resources = Definitions.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                if (newYear)
                {
                    _winterReserve[i] = 0f;
                    continue;
                }

                ResourceDef resource = resources[i];
                float reserve = _winterReserve[i];
                // Days in winter add nothing; otherwise the share set for yesterday's season
                // applies.
                if (yesterdaySeason != Season.Winter)
                {
                    int share = _winterShare[i * 3 + (int)yesterdaySeason];
                    if (share > 0)
                    {
                        // Only a positive surplus of yesterday's production over its use adds to
                        // the reserve; e.g. 30 made, 20 used and a 25% share add 2.5.
                        float surplus = Production.OnDay(resource, yesterday) - Production.UsedOnDay(resource, yesterday);
                        if (surplus > 0f)
                        {
                            reserve += surplus * share / 100f;
                        }
                    }
                }

                // A positive reserve is capped at what storages hold now, so it never exceeds the
                // stock; a reserve of 0 is left as it is.
                if (reserve > 0f)
                {
                    _winterReserve[i] = Math.Min(reserve, StockedInStorages(resource));
                }
            }
        }

        /// <summary>
        /// The reserve opens exactly while it is winter.
        /// </summary>
        public bool IsWinterReserveOpen => IsWinter;

        public static bool IsWarehouseStorage(Storage storage)
        {
            // A warehouse is a depot that is also a hauler base and not a market.
            return storage != null && storage.Building.Def.IsDepot && storage.Building.Def.IsHaulerBase && !storage.Building.Def.IsMarket;
        }

        public float WarehouseTotal(ResourceDef resource)
        {
            float total = 0f;
            // Sums the resource over warehouse storages only, skipping every other storage.
            for (int i = 0; i < _storages.Count; i++)
            {
                if (IsWarehouseStorage(_storages[i]))
                {
                    total += _storages[i].Get(resource);
                }
            }

            return total;
        }
    }
}
