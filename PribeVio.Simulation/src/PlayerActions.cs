/*
 * Acts on the village for the player and keeps a replayable trail. Each public method except Apply
 * first refuses while IsReadOnly is set, then calls the matching village method. It records a
 * PlayerAction stamped with the current clock tick in Recorder, when one is set: most methods
 * record only when the village reports success, while a few with nothing to check record every
 * time. Arguments are packed into the action's fields: positions in A and B, object ids in Target,
 * small integers or raw bits in Value, and strings in Id, with ':' between the pieces of trade and
 * parcel strings. Apply unpacks those same fields and makes the same village call, so each
 * method's encoding and the matching Apply case must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Replays;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
    /// <summary>
    /// Changes the village on the player's behalf and tells the recorder, if any, of each change
    /// that took. While a replay plays the village is read-only: these methods refuse, and only
    /// <see cref="Apply"/> acts.
    /// </summary>
    public sealed class PlayerActions
    {
        /// <summary>
        /// The village that every action, live or replayed, runs against; it is fixed for the
        /// object's life.
        /// </summary>
        private readonly Village _village;

        /// <summary>
        /// Only code in this assembly can build one, and only there can IsReadOnly and Recorder be
        /// set.
        /// </summary>
        internal PlayerActions(Village village) => _village = village;

        /// <summary>True while a replay plays the village.</summary>
        public bool IsReadOnly { get; internal set; }

        /// <summary>The recording in progress; null when none.</summary>
        public ReplayRecorder Recorder { get; internal set; }

        public PlacementResult Place(string buildingId, GridPos origin, Facing facing, out Building building)
        {
            // The out parameter must be assigned before the early return taken while a replay
            // plays.
            building = null;
            if (IsReadOnly) return PlacementResult.Replaying;
            PlacementResult result = _village.TryPlace(buildingId, origin, facing, out building);
            // Only a placement that took is recorded, so a refused try never reaches a replay. The
            // facing travels as its integer in Value, and Apply casts it back.
            if (result == PlacementResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.Place, id: buildingId, a: origin, value: (int)facing));
            return result;
        }

        public PlacementResult PlacePath(GridPos p, PathKind kind)
        {
            if (IsReadOnly) return PlacementResult.Replaying;
            PlacementResult result = _village.TryPlacePath(p, kind);
            if (result == PlacementResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.PlacePath, a: p, value: (int)kind));
            return result;
        }

        public bool RemovePath(GridPos p)
        {
            // The || short-circuits, so while read-only the village is never touched and false is
            // returned.
            if (IsReadOnly || !_village.TryRemovePath(p)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.RemovePath, a: p));
            return true;
        }

        public DemolishResult Demolish(Building building)
        {
            if (IsReadOnly) return DemolishResult.Replaying;
            DemolishResult result = _village.TryDemolish(building);
            // The building is recorded by its Id in Target, and Apply finds it again through
            // BuildingOf. A replayed demolition therefore lands on whichever building holds that
            // id at that tick.
            if (result == DemolishResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.Demolish, building.Id));
            return result;
        }

        public void ClearArea(GridPos a, GridPos b, ClearSummary summary)
        {
            if (IsReadOnly) return;
            // ClearArea reports nothing to check, so every call made while not read-only is
            // recorded. The caller's summary is not recorded; Apply passes a fresh ClearSummary.
            _village.ClearArea(a, b, summary);
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.ClearArea, a: a, b: b));
        }

        public Mimo AssignWorker(Building building)
        {
            // A non-null mimo is the sign of success. Only the building's id is recorded, not the
            // chosen mimo, so Apply asks the village to choose again.
            Mimo mimo = IsReadOnly ? null : _village.AssignWorker(building);
            if (mimo != null) Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AssignWorker, building.Id));
            return mimo;
        }

        public bool UnassignWorker(Mimo mimo)
        {
            if (IsReadOnly || !_village.UnassignWorker(mimo)) return false;
            // Apply finds the mimo again by this id with a linear scan of the village's mimos
            // (MimoOf).
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.UnassignWorker, mimo.Id));
            return true;
        }

        /// <summary>Recorded with the add flag in Value.</summary>
        public int PaintZone(Building building, GridPos corner1, GridPos corner2, bool add)
        {
            // The count of tiles changed; zero or less leaves no record. Both corners go in A and
            // B, and the add flag goes in Value as 1 or 0.
            int painted = IsReadOnly ? 0 : _village.TryPaintZoneRect(building, corner1, corner2, add);
            if (painted > 0)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.PaintZone, building.Id, a: corner1, b: corner2, value: add ? 1 : 0));
            return painted;
        }

        public bool AddZoneTile(Building building, GridPos p)
        {
            if (IsReadOnly || !_village.TryAddZoneTile(building, p)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AddZoneTile, building.Id, a: p));
            return true;
        }

        public bool RemoveZoneTile(Building building, GridPos p)
        {
            if (IsReadOnly || !_village.TryRemoveZoneTile(building, p)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.RemoveZoneTile, building.Id, a: p));
            return true;
        }

        public bool ResetZone(Building building)
        {
            if (IsReadOnly || !_village.ResetZone(building)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.ResetZone, building.Id));
            return true;
        }

        public bool SetSpecialty(Building building, ResourceDef resource)
        {
            if (IsReadOnly || !_village.TrySetSpecialty(building, resource)) return false;
            // The resource may be null, which records a null Id; ResourceOf turns a null or empty
            // Id back into null on replay.
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetSpecialty, building.Id, resource?.Id));
            return true;
        }

        /// <summary>Recorded with the slot in Value.</summary>
        public StorageTypeResult SetStorageType(Building building, int slot, ResourceDef resource)
        {
            if (IsReadOnly) return StorageTypeResult.Replaying;
            StorageTypeResult result = _village.TrySetStorageType(building, slot, resource);
            if (result == StorageTypeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetStorageType, building.Id, resource?.Id, value: slot));
            return result;
        }

        public StorageUpgradeResult UpgradeStorage(Building building)
        {
            if (IsReadOnly) return StorageUpgradeResult.Replaying;
            StorageUpgradeResult result = _village.TryUpgradeStorage(building);
            if (result == StorageUpgradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.UpgradeStorage, building.Id));
            return result;
        }

        public PlacementResult AddPlot(Building farm, GridPos tile, out Building plot)
        {
            plot = null;
            if (IsReadOnly) return PlacementResult.Replaying;
            PlacementResult result = _village.TryAddPlot(farm, tile, out plot);
            // Only the farm's id and the tile are recorded; the plot that was made is not.
            if (result == PlacementResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AddPlot, farm.Id, a: tile));
            return result;
        }

        public bool SetFarmKind(Building farm, FarmKind kind)
        {
            if (IsReadOnly || !_village.TrySetFarmKind(farm, kind)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetFarmKind, farm.Id, value: (int)kind));
            return true;
        }

        public ResearchResult StartResearch(ResearchDef research)
        {
            if (IsReadOnly) return ResearchResult.Replaying;
            ResearchResult result = _village.TryStartResearch(research);
            if (result == ResearchResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.StartResearch, id: research.Id));
            return result;
        }

        public bool AdvanceAge()
        {
            if (IsReadOnly || !_village.TryAdvanceAge()) return false;
            // There are no arguments, so the record holds only the tick and the kind.
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AdvanceAge));
            return true;
        }

        public void SetProductionPaused(ResourceDef resource, bool paused)
        {
            if (IsReadOnly) return;
            _village.SetProductionPaused(resource, paused);
            // Recorded every time it is not read-only, whether or not anything changed. Reading
            // resource.Id here requires a non-null resource.
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetProductionPaused, id: resource.Id, value: paused ? 1 : 0));
        }

        /// <summary>Recorded with the season in A.X and the percent in Value.</summary>
        public void SetWinterShare(ResourceDef resource, Season season, int percent)
        {
            if (IsReadOnly) return;
            // The season's integer goes in A.X with A.Y left 0, and Apply reads it back from A.X.
            _village.SetWinterShare(resource, season, percent);
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetWinterShare, id: resource.Id,
                a: new GridPos((int)season, 0), value: percent));
        }

        public bool RaiseJobPriority(BuildingDef def)
        {
            if (IsReadOnly || !_village.RaiseJobPriority(def)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.RaiseJobPriority, id: def.Id));
            return true;
        }

        public bool LowerJobPriority(BuildingDef def)
        {
            if (IsReadOnly || !_village.LowerJobPriority(def)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.LowerJobPriority, id: def.Id));
            return true;
        }

        public Mimo AssignWorkerTo(BuildingDef def)
        {
            Mimo mimo = IsReadOnly ? null : _village.AssignWorkerTo(def);
            if (mimo != null) Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AssignWorkerTo, id: def.Id));
            return mimo;
        }

        public bool UnassignWorkerFrom(BuildingDef def)
        {
            if (IsReadOnly || !_village.UnassignWorkerFrom(def)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.UnassignWorkerFrom, id: def.Id));
            return true;
        }

        public void SetAutoAssign(bool on)
        {
            if (IsReadOnly) return;
            // Written straight to the village without a check, then recorded as 1 or 0 in Value.
            _village.AutoAssignNewEvtador = on;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetAutoAssign, value: on ? 1 : 0));
        }

        /// <summary>Recorded as the bits of the float in Value.</summary>
        public void SetNightShortening(float shortening)
        {
            if (IsReadOnly) return;
            _village.NightShortening = shortening;
            // The float's raw bits keep the replayed value exactly equal to the one that was set.
            // For example, 0.5f travels as 1056964608.
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetNightShortening, value: BitConverter.SingleToInt32Bits(shortening)));
        }

        /// <summary>Recorded with the wheel's text in Id.</summary>
        public GiftClaim OpenGift(HiddenGift gift, GiftWheel wheel)
        {
            GiftClaim claim = IsReadOnly ? null : _village.OpenGift(gift, wheel);
            // The gift's id goes in Target and the wheel's text in Id. Apply replays the gift only
            // if that gift still exists and the text parses back with GiftWheel.TryParse.
            if (claim != null) Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.OpenGift, gift.Id, wheel.ToString()));
            return claim;
        }

        /// <summary>Recorded as the bits of the seconds (low half in A.X, high half in A.Y), the away flag in Value.</summary>
        public float GainKnowledgeFromTime(double realSeconds, bool away)
        {
            if (IsReadOnly) return 0f;
            // Recorded every time it is not read-only, even when nothing is gained.
            float gained = _village.GainKnowledgeFromTime(realSeconds, away);
            // The double is split into two ints because a GridPos holds no long. (int)bits keeps
            // the low 32 bits and bits >> 32 the high ones. For example, 1.0 has bits
            // 0x3FF0000000000000, giving A.X = 0 and A.Y = 1072693248.
            long bits = BitConverter.DoubleToInt64Bits(realSeconds);
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.GainKnowledgeFromTime,
                a: new GridPos((int)bits, (int)(bits >> 32)), value: away ? 1 : 0));
            return gained;
        }

        public bool SetFarmCrop(Building farm, ResourceDef crop)
        {
            if (IsReadOnly || !_village.TrySetFarmCrop(farm, crop)) return false;
            Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SetFarmCrop, farm.Id, crop.Id));
            return true;
        }

        public TradeResult CreateTradeOffer(ResourceDef give, float giveAmount, ResourceDef want, float wantAmount, ref TradeShipment trade)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            // The caller's trade is overwritten by the village's out value, on failure too.
            TradeResult result = _village.TryCreateTradeOffer(give, giveAmount, want, wantAmount, out trade);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.CreateTradeOffer,
                    id: Legs(give.Id, Number(giveAmount), want.Id, Number(wantAmount))));
            return result;
        }

        /// <summary>Recorded as "give:amount:want:amount:serverId:partner"; the server id is a long, so Value stays 0.</summary>
        public TradeResult AcceptTradeOffer(long serverId, string partner, ResourceDef theirGive, float theirGiveAmount,
            ResourceDef theirWant, float theirWantAmount, ref TradeShipment trade)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TryAcceptTradeOffer(serverId, partner, theirGive, theirGiveAmount, theirWant, theirWantAmount, out trade);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.AcceptTradeOffer, id: Legs(theirGive.Id,
                    Number(theirGiveAmount), theirWant.Id, Number(theirWantAmount), Number(serverId), partner ?? string.Empty)));
            return result;
        }

        public TradeResult ConfirmTrade(TradeShipment trade, string partner)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TryConfirmTrade(trade, partner);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.ConfirmTrade, trade.Id, partner));
            return result;
        }

        public TradeResult CancelTrade(TradeShipment trade)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TryCancelTrade(trade);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.CancelTrade, trade.Id));
            return result;
        }

        /// <summary>Recorded as "resource:amount:destination[:name]".</summary>
        public TradeResult SendParcel(string destination, string destinationName, ResourceDef resource, float amount, ref TradeShipment trade)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TrySendParcel(destination, destinationName, resource, amount, out trade);
            if (result == TradeResult.Ok)
            {
                string id = Legs(resource.Id, Number(amount), destination);
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.SendParcel,
                    id: string.IsNullOrEmpty(destinationName) ? id : Legs(id, destinationName)));
            }
            return result;
        }

        /// <summary>Recorded as "resource:serverId:from", the amount in Value.</summary>
        public TradeResult ReceiveParcel(long serverId, string from, ResourceDef resource, int amount, ref TradeShipment trade)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TryReceiveParcel(serverId, from, resource, amount, out trade);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.ReceiveParcel,
                    id: Legs(resource.Id, Number(serverId), from ?? string.Empty), value: amount));
            return result;
        }

        /// <summary>Recorded as "resource:serverId", the amount in Value.</summary>
        public TradeResult ReceiveTeamGift(long serverId, ResourceDef resource, int amount)
        {
            if (IsReadOnly) return TradeResult.ReadOnly;
            TradeResult result = _village.TryReceiveTeamGift(serverId, resource, amount);
            if (result == TradeResult.Ok)
                Record(new PlayerAction(_village.Clock.Tick, PlayerActionKind.ReceiveTeamGift,
                    id: Legs(resource.Id, Number(serverId)), value: amount));
            return result;
        }

        /// <summary>Plays one recorded action on the village, read-only or not, without recording it.</summary>
        public void Apply(in PlayerAction a)
        {
            // Id is split once, before the switch; legs is null when Id is null. Only the trade
            // and parcel cases read legs, and their Ids always hold at least the legs they index.
            Village v = _village;
            string[] legs = a.Id?.Split(':');
            // Return values are ignored: a replayed action that fails now is dropped silently. A
            // kind with no case does nothing.
            switch (a.Kind)
            {
                // For a placement the Id is the building definition's id, not an instance id.
                case PlayerActionKind.Place: v.TryPlace(a.Id, a.A, (Facing)a.Value, out _); break;
                case PlayerActionKind.PlacePath: v.TryPlacePath(a.A, (PathKind)a.Value); break;
                case PlayerActionKind.RemovePath: v.TryRemovePath(a.A); break;
                case PlayerActionKind.Demolish: v.TryDemolish(BuildingOf(a.Target)); break;
                case PlayerActionKind.ClearArea: v.ClearArea(a.A, a.B, new ClearSummary()); break;
                case PlayerActionKind.AssignWorker: v.AssignWorker(BuildingOf(a.Target)); break;
                case PlayerActionKind.UnassignWorker: v.UnassignWorker(MimoOf(a.Target)); break;
                // When no building has the recorded id, BuildingOf gives null and this case and
                // the other guarded cases do nothing.
                case PlayerActionKind.PaintZone:
                    if (BuildingOf(a.Target) is { } painted) v.TryPaintZoneRect(painted, a.A, a.B, a.Value != 0);
                    break;
                case PlayerActionKind.AddZoneTile:
                    if (BuildingOf(a.Target) is { } grown) v.TryAddZoneTile(grown, a.A);
                    break;
                case PlayerActionKind.RemoveZoneTile:
                    if (BuildingOf(a.Target) is { } shrunk) v.TryRemoveZoneTile(shrunk, a.A);
                    break;
                case PlayerActionKind.ResetZone:
                    if (BuildingOf(a.Target) is { } reset) v.ResetZone(reset);
                    break;
                case PlayerActionKind.SetSpecialty:
                    if (BuildingOf(a.Target) is { } special) v.TrySetSpecialty(special, ResourceOf(a.Id));
                    break;
                case PlayerActionKind.SetStorageType: v.TrySetStorageType(BuildingOf(a.Target), a.Value, ResourceOf(a.Id)); break;
                case PlayerActionKind.UpgradeStorage: v.TryUpgradeStorage(BuildingOf(a.Target)); break;
                case PlayerActionKind.AddPlot:
                    if (BuildingOf(a.Target) is { } farm) v.TryAddPlot(farm, a.A, out _);
                    break;
                case PlayerActionKind.SetFarmKind: v.TrySetFarmKind(BuildingOf(a.Target), (FarmKind)a.Value); break;
                // The research is looked up again by its id in the village's definitions.
                case PlayerActionKind.StartResearch: v.TryStartResearch(v.Definitions.Research(a.Id)); break;
                case PlayerActionKind.AdvanceAge: v.TryAdvanceAge(); break;
                case PlayerActionKind.SetProductionPaused: v.SetProductionPaused(ResourceOf(a.Id), a.Value != 0); break;
                case PlayerActionKind.SetWinterShare: v.SetWinterShare(ResourceOf(a.Id), (Season)a.A.X, a.Value); break;
                case PlayerActionKind.RaiseJobPriority: v.RaiseJobPriority(v.Definitions.Building(a.Id)); break;
                case PlayerActionKind.LowerJobPriority: v.LowerJobPriority(v.Definitions.Building(a.Id)); break;
                case PlayerActionKind.AssignWorkerTo: v.AssignWorkerTo(v.Definitions.Building(a.Id)); break;
                case PlayerActionKind.UnassignWorkerFrom: v.UnassignWorkerFrom(v.Definitions.Building(a.Id)); break;
                case PlayerActionKind.SetAutoAssign: v.AutoAssignNewEvtador = a.Value != 0; break;
                // This reverses SetNightShortening's SingleToInt32Bits, giving back the identical
                // float.
                case PlayerActionKind.SetNightShortening: v.NightShortening = BitConverter.Int32BitsToSingle(a.Value); break;
                case PlayerActionKind.OpenGift:
                    if (GiftOf(a.Target) is { } gift && GiftWheel.TryParse(a.Id, v.Definitions, out GiftWheel wheel, out _))
                        v.OpenGift(gift, wheel);
                    break;
                // The (uint) cast stops sign extension. Without it, a low half whose top bit is
                // set would become a negative long, and the OR would fill the high 32 bits with
                // ones.
                case PlayerActionKind.GainKnowledgeFromTime:
                    // The seconds travel as the bits of a double: low half in A.X, high half in A.Y.
                    v.GainKnowledgeFromTime(BitConverter.Int64BitsToDouble(((long)a.A.Y << 32) | (uint)a.A.X), a.Value != 0);
                    break;
                case PlayerActionKind.SetFarmCrop:
                    if (BuildingOf(a.Target) is { } field) v.TrySetFarmCrop(field, ResourceOf(a.Id));
                    break;
                case PlayerActionKind.CreateTradeOffer:
                    // The legs are give id, give amount, want id and want amount, with the amounts
                    // parsed in the invariant culture by Number(string).
                    v.TryCreateTradeOffer(ResourceOf(legs[0]), Number(legs[1]), ResourceOf(legs[2]), Number(legs[3]), out _);
                    break;
                case PlayerActionKind.AcceptTradeOffer:
                    // Leg 4 is the server id, parsed as a long, and everything from leg 5 on is
                    // the partner, with any ':' restored.
                    v.TryAcceptTradeOffer(long.Parse(legs[4], CultureInfo.InvariantCulture), Rest(legs, 5), ResourceOf(legs[0]),
                        Number(legs[1]), ResourceOf(legs[2]), Number(legs[3]), out _);
                    break;
                case PlayerActionKind.ConfirmTrade: v.TryConfirmTrade(v.TradeById(a.Target), a.Id); break;
                case PlayerActionKind.CancelTrade: v.TryCancelTrade(v.TradeById(a.Target)); break;
                case PlayerActionKind.SendParcel:
                    // Leg 2 is the destination. The name is whatever follows it, or null when none
                    // was recorded.
                    v.TrySendParcel(legs[2], Rest(legs, 3), ResourceOf(legs[0]), Number(legs[1]), out _);
                    break;
                case PlayerActionKind.ReceiveParcel:
                    // Leg 1 is the server id, and the sender is rebuilt from leg 2 onwards.
                    v.TryReceiveParcel(long.Parse(legs[1], CultureInfo.InvariantCulture), Rest(legs, 2), ResourceOf(legs[0]), a.Value, out _);
                    break;
                case PlayerActionKind.ReceiveTeamGift:
                    v.TryReceiveTeamGift(long.Parse(legs[1], CultureInfo.InvariantCulture), ResourceOf(legs[0]), a.Value);
                    break;
            }
        }

        /// <summary>
        /// With no recording in progress the action still takes effect; it is simply not kept.
        /// </summary>
        private void Record(in PlayerAction action) => Recorder?.Record(action);

        /// <summary>
        /// Null when the village has no building with this id, for example after a demolition.
        /// </summary>
        private Building BuildingOf(int id) => _village.TryGetBuilding(id, out Building building) ? building : null;

        /// <summary>
        /// A null or empty id maps to null, which mirrors the resource?.Id writes in SetSpecialty
        /// and SetStorageType.
        /// </summary>
        private ResourceDef ResourceOf(string id) => string.IsNullOrEmpty(id) ? null : _village.Definitions.Resource(id);

        /// <summary>
        /// A linear scan of the village's mimos; null when no mimo has the id.
        /// </summary>
        private Mimo MimoOf(int id)
        {
            IReadOnlyList<Mimo> evtador = _village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].Id == id) return evtador[i];
            return null;
        }

        /// <summary>
        /// A linear scan of the village's hidden gifts; null when the gift is no longer there.
        /// </summary>
        private HiddenGift GiftOf(int id)
        {
            IReadOnlyList<HiddenGift> gifts = _village.HiddenGifts;
            for (int i = 0; i < gifts.Count; i++)
                if (gifts[i].Id == id) return gifts[i];
            return null;
        }

        /// <summary>
        /// string.Join writes a null element as an empty leg, so the leg count stays fixed.
        /// </summary>
        private static string Legs(params string[] legs) => string.Join(":", legs);

        /// <summary>The legs from <paramref name="from"/> on, joined back (a name may hold ':'); null when there are none.</summary>
        private static string Rest(string[] legs, int from) =>
            legs.Length > from ? string.Join(":", legs, from, legs.Length - from) : null;

        /// <summary>
        /// The invariant culture always uses '.' as the decimal point, so no culture's separator
        /// can clash with the parser below.
        /// </summary>
        private static string Number(float value) => value.ToString(CultureInfo.InvariantCulture);

        private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// NumberStyles.Float also accepts exponent forms such as "1E-05", which ToString can
        /// produce for small amounts.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
