/*
 * Keeps a village's trade list in step with the server by running at most one synchronization
 * round at a time, started from Update when the timer allows. A round walks a snapshot of the
 * village's trades and posts outgoing parcels, new own offers and acceptances of other villages'
 * offers. It then fetches incoming parcels, credits them to the village and acknowledges each one.
 * Unless the round is parcels-only, it finally fetches the market and settles own offers by their
 * server status. Withdraw cancels an offer locally or through the server. Every HTTP call goes
 * through Call, which reports an unreached server as status 0.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;

namespace PribeVio.Game
{
    /// <summary>Synchronizes a village's trade list with the server: the villagers may only trade via the server,
    /// and offers must be visible to all other villages. Periodically the trades queued locally are submitted to the
    /// server, incoming parcels are received and the market/offer list is fetched; the profile's offers that were
    /// accepted or withdrawn on the server are settled in the village's trade list.</summary>
    public sealed class TradeSync : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between the start of one round and the earliest start of the
        /// next.
        /// </summary>
        private const float Period = 30f;

        private GameBootstrap _game;
        /// <summary>
        /// Unscaled time at which Update may start the next round; 0, the default or the value set
        /// by RefreshSoon, means the next frame.
        /// </summary>
        private float _next;
        /// <summary>
        /// Set for the whole of Run so Update never starts a second, overlapping round.
        /// </summary>
        private bool _running;

        /// <summary>Simplified parcels of the profile (sent or received from other villages); null if not loaded.</summary>
        public ParcelsReply Parcels { get; private set; }
        /// <summary>The donation market and the profile's offers; null if not loaded.</summary>
        public MarketReply Market { get; private set; }
        /// <summary>True while a synchronization round is under way.</summary>
        public bool IsBusy { get { return _running; } }
        /// <summary>Error message for the last synchronization (network), if any.</summary>
        public string Problem { get; private set; }

        /// <summary>Reference value of a resource (as defined by the server), 1 if unknown.</summary>
        public float ValueOf(string resource)
        {
            // Linear search where the first matching entry wins; for example, with market values
            // loaded but no entry for the resource, the loop finds nothing and the result is 1.
            if (Market != null && Market.values != null)
            {
                foreach (ValueReply value in Market.values)
                {
                    if (value.resource == resource) { return value.value; }
                }
            }

            return 1f;
        }

        /// <summary>
        /// Until this is called, _game is null and Update does nothing.
        /// </summary>
        public void Initialize(GameBootstrap game) { _game = game; }

        /// <summary>
        /// Clears the timer so the next Update starts a round, unless one is already running.
        /// </summary>
        public void RefreshSoon() { _next = 0f; }

        private void Update()
        {
            // Nothing starts while a round runs, before the timer expires or before the bootstrap
            // has a village and a save slot.
            if (_running || Time.unscaledTime < _next || _game == null || _game.Village == null || _game.Slot == null) { return; }

            Village village = _game.Village;
            // With no trades, the market panel closed and no landing platform, there is nothing to
            // settle on the market, so the round only handles parcels. Team gifts are still
            // received in that case.
            bool parcelsOnly = village.Trades.Count == 0 && (_game.MarketPanel == null || !_game.MarketPanel.IsOpen) &&
                !village.HasLandingPlatform;
            // The timer is set before the account check, so a player without an account gets the
            // message once per period rather than every frame.
            _next = Time.unscaledTime + Period;
            if (!PlayerProfile.HasAccount) { Problem = "Le marché demande un compte (le nom du joueur, sur l'écran titre)."; return; }
            // The slot id and village are captured here, so the whole round works on the same
            // ones.
            StartCoroutine(Run(_game.Slot.Id, village, parcelsOnly));
        }

        private IEnumerator Run(string slot, Village village, bool parcelsOnly)
        {
            _running = true;
            // Cleared here, not at the end: a parcel refused below keeps its message for this period.
            Problem = null;
            // The token is read once and reused for every request in this round.
            string token = PlayerProfile.Token;
            // The loop iterates over a copy, so it stays valid if the actions called below add or
            // remove trades.
            foreach (TradeShipment trade in new System.Collections.Generic.List<TradeShipment>(village.Trades))
            {
                if (trade.Kind == TradeKind.ParcelOut && trade.State == TradeState.Offered)
                {
                    Response response = null;
                    // A destination beginning with "@" names a player. For example, "@abc" sends
                    // toPlayer "abc" with an empty to; any other destination is sent as to, with
                    // an empty toPlayer.
                    bool toPlayer = trade.Destination.StartsWith("@");
                    yield return Post("/api/villages/" + slot + "/parcels", token, UnityEngine.JsonUtility.ToJson(new ParcelBody
                    {
                        clientId = trade.ClientId,
                        to = toPlayer ? "" : trade.Destination,
                        toPlayer = toPlayer ? trade.Destination.Substring(1) : "",
                        resource = trade.Give.Id,
                        amount = trade.GiveAmount
                    }), r => response = r);
                    // Status 0 means the server was not reached; the round stops and the trade
                    // stays Offered, so it is sent again on a later round.
                    if (response.Status == 0)
                    {
                        Problem = "Pas de réseau : le colis partira plus tard.";
                        _running = false;
                        yield break;
                    }

                    // On success the server id is recorded first, then the trade is confirmed with
                    // its partner.
                    if (response.Ok)
                    {
                        ParcelReply parcel = UnityEngine.JsonUtility.FromJson<ParcelReply>(response.Text);
                        village.SetTradeServerId(trade, parcel.id);
                        village.Actions.ConfirmTrade(trade, trade.Partner);
                    }
                    else if (response.Status == 400 || response.Status == 404)
                    {
                        // A 400 or 404 means the recipient is gone, so the trade is cancelled and
                        // the message is kept for this period.
                        Problem = toPlayer
                            ? "Aucun joueur ne s'appelle « " + trade.Partner + " » : le cadeau est rendu."
                            : "Ce village n'est plus sur le serveur : le colis est rendu.";
                        village.Actions.CancelTrade(trade);
                    }
                    // Any other failed status leaves the parcel Offered, so it is posted again on
                    // a later round.
                    continue;
                }

                // This branch handles own trade offers that the server does not know yet, that is,
                // whose ServerId is still 0.
                if (trade.Kind == TradeKind.Trade && trade.IsMyOffer && trade.State == TradeState.Offered && trade.ServerId == 0L)
                {
                    Response response = null;
                    yield return Post("/api/villages/" + slot + "/trade/offers", token, UnityEngine.JsonUtility.ToJson(new OfferBody
                    {
                        clientId = trade.ClientId,
                        give = trade.Give.Id,
                        giveAmount = trade.GiveAmount,
                        want = trade.Want.Id,
                        wantAmount = trade.WantAmount
                    }), r => response = r);
                    // As with parcels, an unreached server ends the round and the offer keeps
                    // ServerId 0 for a retry.
                    if (response.Status == 0)
                    {
                        Problem = "Pas de réseau : les offres partiront plus tard.";
                        _running = false;
                        yield break;
                    }

                    // A 400 or 409 cancels the offer; other failures keep ServerId 0, so the offer
                    // is posted again next round.
                    if (response.Ok) { village.SetTradeServerId(trade, UnityEngine.JsonUtility.FromJson<OfferReply>(response.Text).id); }
                    else if (response.Status == 400 || response.Status == 409)
                    {
                        village.Actions.CancelTrade(trade);
                    }
                    continue;
                }

                // Only other villages' offers that the player chose to take, those in the
                // Accepting state, reach the accept call below.
                if (trade.IsMyOffer || trade.State != TradeState.Accepting) { continue; }

                Response take = null;
                // The accept request has no body, so Call attaches no upload handler or content
                // type.
                yield return Post("/api/villages/" + slot + "/trade/offers/" + trade.ServerId + "/accept", token, null, r => take = r);
                if (take.Status == 0)
                {
                    Problem = "Pas de réseau : l'échange attend.";
                    _running = false;
                    yield break;
                }

                // A 404, 409 or 400 cancels the trade; other failures leave it Accepting for the
                // next round.
                if (take.Ok) { village.Actions.ConfirmTrade(trade, trade.Partner); }
                else if (take.Status == 404 || take.Status == 409 || take.Status == 400) { village.Actions.CancelTrade(trade); }
            }

            Response parcels = null;
            // Parcels are fetched even in parcels-only rounds. A failed fetch is silent and keeps
            // the previous Parcels.
            yield return Get("/api/parcels?village=" + slot, token, r => parcels = r);
            if (parcels.Ok)
            {
                Parcels = UnityEngine.JsonUtility.FromJson<ParcelsReply>(parcels.Text);
                if (Parcels != null && Parcels.incoming != null)
                {
                    foreach (ParcelReply incoming in Parcels.incoming)
                    {
                        // Team gifts need no landing platform. One the village already holds skips
                        // crediting but is still acknowledged below.
                        if (incoming.team)
                        {
                            if (!village.HasTeamGift(incoming.id))
                            {
                                if (!village.Definitions.TryGetResource(incoming.resource, out ResourceDef teamResource)
                                    || village.Actions.ReceiveTeamGift(incoming.id,
                                        teamResource, Mathf.RoundToInt(incoming.amount)) != TradeResult.Ok)
                                {
                                    // When the resource is unknown or crediting fails,
                                    // acknowledgment is skipped, so the server keeps the gift for
                                    // a later round.
                                    continue;
                                }
                            }
                        }
                        else if (!village.HasParcel(incoming.id))
                        {
                            // Other parcels need a landing platform; without one they stay
                            // unacknowledged on the server. A parcel the village already holds
                            // goes straight to acknowledgment.
                            if (!village.HasLandingPlatform
                                || !village.Definitions.TryGetResource(incoming.resource, out ResourceDef landed))
                            {
                                continue;
                            }
                            string from = incoming.gift ? incoming.fromName + " (cadeau)" : incoming.fromName;
                            TradeShipment created = null;
                            // The amount is rounded with Mathf.RoundToInt, which rounds halves to
                            // even: 2.5 gives 2 and 3.5 gives 4.
                            if (village.Actions.ReceiveParcel(incoming.id, from, landed,
                                Mathf.RoundToInt(incoming.amount), ref created) != TradeResult.Ok)
                            {
                                continue;
                            }
                        }

                        // The acknowledgment result is ignored. If it fails, the parcel comes back
                        // next round, and the HasParcel and HasTeamGift checks stop it from being
                        // credited twice.
                        yield return Post("/api/villages/" + slot + "/parcels/" + incoming.id + "/receive", token, null, _ => { });
                    }
                }
            }

            // A parcels-only round ends here without reading the market.
            if (parcelsOnly)
            {
                _running = false;
                yield break;
            }

            Response market = null;
            yield return Get("/api/trade?village=" + slot, token, r => market = r);
            // On failure Market keeps its previous value, so ValueOf keeps using the last known
            // values.
            if (!market.Ok)
            {
                Problem = market.Status == 0 ? "Pas de réseau : le marché n'a pas pu être lu." : "Le marché n'a pas répondu.";
                _running = false;
                yield break;
            }

            Market = UnityEngine.JsonUtility.FromJson<MarketReply>(market.Text);
            foreach (TradeShipment mine in new System.Collections.Generic.List<TradeShipment>(village.Trades))
            {
                // Only own offers the server knows and that are still Offered are settled against
                // the market's mine list.
                if (mine.Kind != TradeKind.Trade || !mine.IsMyOffer || mine.State != TradeState.Offered || mine.ServerId == 0L) { continue; }
                OfferReply offer = Find(Market.mine, mine.ServerId);
                // An offer missing from the list is left Offered rather than guessed at.
                if (offer == null) { continue; }
                // An accepted offer is confirmed with the taker's name; cancelled and expired
                // offers are cancelled. Any other status leaves the trade unchanged.
                if (offer.status == "accepted")
                {
                    village.Actions.ConfirmTrade(mine, offer.taker);
                }
                else if (offer.status == "cancelled" || offer.status == "expired")
                {
                    village.Actions.CancelTrade(mine);
                }
            }

            _running = false;
        }

        /// <summary>Withdraws one of the profile's offers: cancelled at once if the server does not know it yet,
        /// otherwise cancelled on the server first.</summary>
        public void Withdraw(TradeShipment trade)
        {
            // This is a no-op without a trade or a slot.
            if (trade == null || _game?.Slot == null)
            {
                return;
            }
            // Without a server id or an account there is nothing to cancel remotely, so the trade
            // is cancelled locally at once.
            if (trade.ServerId == 0L || !PlayerProfile.HasAccount)
            {
                _game.Village.Actions.CancelTrade(trade);
                return;
            }
            StartCoroutine(WithdrawRoutine(_game.Slot.Id, trade));
        }

        private IEnumerator WithdrawRoutine(string slot, TradeShipment trade)
        {
            Response response = null;
            yield return Post("/api/villages/" + slot + "/trade/offers/" + trade.ServerId + "/cancel",
                PlayerProfile.Token, null, r => response = r);
            // Only a 2xx response cancels locally. Any other reached status is reported as the
            // offer having just been accepted, and the trade stays for the next round to settle.
            if (response.Ok)
            {
                _game.Village.Actions.CancelTrade(trade);
            }
            else
            {
                Problem = response.Status == 0
                    ? "Pas de réseau : l'offre n'a pas pu être retirée."
                    : "L'offre vient d'être acceptée : la montgolfière va partir.";
            }
            // A round is requested soon, so the offer's new server status is read without waiting
            // for the full period.
            RefreshSoon();
        }

        /// <summary>
        /// Returns null when the array is null or holds no offer with this id.
        /// </summary>
        private static OfferReply Find(OfferReply[] offers, long id)
        {
            if (offers == null) { return null; }
            foreach (OfferReply offer in offers)
            {
                if (offer.id == id) { return offer; }
            }
            return null;
        }

        private static IEnumerator Get(string path, string token, Action<Response> done)
        {
            return Call("GET", path, token, null, done);
        }

        private static IEnumerator Post(string path, string token, string json, Action<Response> done)
        {
            return Call("POST", path, token, json, done);
        }

        /// <summary>
        /// The caller yields this enumerator, so Unity finishes the request and runs done before
        /// the caller's next line, which reads the captured response. The body and content type are
        /// set only when json is not null. Every request carries the bearer token and a 15-second
        /// timeout.
        /// </summary>
        private static IEnumerator Call(string method, string path, string token, string json, Action<Response> done)
        {
            using (UnityWebRequest request = new UnityWebRequest(ServerClient.BaseUrl + path, method))
            {
                if (json != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Authorization", "Bearer " + token);
                request.timeout = 15;
                yield return request.SendWebRequest();
                // Only a connection error maps to status 0. HTTP error responses keep their real
                // code, and callers branch on that code.
                bool reached = request.result != UnityWebRequest.Result.ConnectionError;
                done(new Response { Status = reached ? request.responseCode : 0L, Text = request.downloadHandler.text });
            }
        }

        /// <summary>
        /// JsonUtility serializes the public fields, so the field names are the JSON keys; exactly
        /// one of to and toPlayer holds a value, and the other is an empty string.
        /// </summary>
        [Serializable]
        private sealed class ParcelBody
        {
            public string clientId;
            public string to;
            public string toPlayer;
            public string resource;
            public float amount;
        }

        [Serializable]
        public sealed class ParcelReply
        {
            public long id;
            public string from;
            public string fromName;
            public string to;
            public string toName;
            public string resource;
            public float amount;
            public string status;
            public string clientId;
            public bool gift;
            public bool team;
        }

        [Serializable]
        public sealed class ParcelVillage
        {
            public string slot;
            public string name;
        }

        /// <summary>
        /// incoming is credited in Run; sent and villages are only stored in Parcels for readers of
        /// that property.
        /// </summary>
        [Serializable]
        public sealed class ParcelsReply
        {
            public ParcelReply[] incoming;
            public ParcelReply[] sent;
            public ParcelVillage[] villages;
        }

        [Serializable]
        private sealed class OfferBody
        {
            public string clientId;
            public string give;
            public float giveAmount;
            public string want;
            public float wantAmount;
        }

        [Serializable]
        public sealed class OfferReply
        {
            public long id;
            public string maker;
            public bool makerIsBot;
            public bool mine;
            public string give;
            public float giveAmount;
            public string want;
            public float wantAmount;
            public string status;
            public string taker;
            public bool takerIsBot;
            public bool takenByMe;
            public string clientId;
        }

        [Serializable]
        public sealed class ValueReply
        {
            public string resource;
            public float value;
        }

        /// <summary>
        /// mine is used to settle own offers and values feeds ValueOf; offers and maxOpenOffers are
        /// only exposed through Market.
        /// </summary>
        [Serializable]
        public sealed class MarketReply
        {
            public OfferReply[] offers;
            public OfferReply[] mine;
            public ValueReply[] values;
            public int maxOpenOffers;
        }

        /// <summary>
        /// Status is 0 when the server was not reached. Ok covers 200 to 299, so a 3xx or 4xx
        /// status is not Ok.
        /// </summary>
        private sealed class Response
        {
            public long Status;
            public string Text;
            public bool Ok { get { return Status >= 200L && Status < 300L; } }
        }
    }
}
