/*
 * Tests that play scripted sessions of the game and check the outcome on screen, in the saved
 * village and on the fixture's server. Found makes a data folder whose founded village sits in one
 * slot. Edit reloads that slot's save, changes it through the simulation and writes it back.
 * PlayerTests.RunPlayer then runs a script against the folder with the given prefs and returns the
 * screen dump. Api and NewPlayer talk to the same server directly, to set up other players or to
 * read what the game sent. The fixture's server, the shared HttpClient and GameLog's static queue
 * persist across calls, so server-side assertions select records by player token or village.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using PribeVio.Game;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Save;
using UnityEngine;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Hidden gifts, trade between players, cloud saves and reports, with the server stand-in.</summary>
    public class ServerJobsTests : IClassFixture<GameServerFixture>
    {
        /// <summary>
        /// Prefs for runs that must not reach the fixture: server.url is replaced by a local
        /// address instead of _server.Url; GameLog's test uses the same address to keep its queue
        /// unsent.
        /// </summary>
        private const string Offline = "-essai --pref server.url=http://127.0.0.1:9";
        // The player's frames run in game time: these give the server's answers real time to arrive.
        private const string Settle = "frames 60\n";
        // "Continuer" on the title screen, once the account and the sync had their moment.
        private const string Continue = "frames 10\nwait 1\n" + Settle + "click 198 234\nwait 2\n" + Settle;
        /// <summary>
        /// One client for every test; requests go through the synchronous Send, so no test awaits.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// As an IClassFixture the server is shared by all tests of the class, so players and
        /// trades created by one test stay on it for the others.
        /// </summary>
        private readonly GameServerFixture _server;

        /// <summary>
        /// xUnit hands in the single fixture instance for the class.
        /// </summary>
        public ServerJobsTests(GameServerFixture server) => _server = server;

        // ---- helpers ----

        /// <summary>A data folder with one village founded from the title screen; its slot folder.</summary>
        private static (string Data, string Slot) Found(string prefs)
        {
            // A fresh folder per call keeps each test's saves, journal and playerprefs.json apart.
            string data = PlayerTests.NewDataFolder();
            // The settle frames give the title screen time, 880 320 focuses the name field, and 30
            // backspaces clear its default name before "Lac Bleu" is typed.
            string script = "frames 10\nwait 1\n" + Settle + "click Nouveau village\nframes 5\nclick 880 320\n"
                + string.Concat(Enumerable.Repeat("key backspace\n", 30)) + "type Lac Bleu\nclick Fonder le village\nframes 30\nquit\n";
            // The script ends with quit, and the helpers below read the slot's village.evtador
            // afterwards.
            PlayerTests.RunPlayer(data, script, prefs);
            // Single throws unless exactly one slot folder exists, so a failed or doubled founding
            // stops the test here.
            return (data, Directory.GetDirectories(Path.Combine(data, "villages")).Single());
        }

        /// <summary>The saved village; the first trading post is free and every building unlocked, for the edits.</summary>
        private static Village Load(string slot)
        {
            // Fresh definitions on each load, so the free trading post only applies to this copy
            // and not to the game run.
            var definitions = StoneAgeContent.Create();
            definitions.Building("trading_post").FirstIsFree = true;
            using var stream = File.OpenRead(Path.Combine(slot, "village.evtador"));
            // UnlockAllBuildings lets TradingPost place a building the young village has not
            // reached.
            return VillageSerializer.Load(stream, definitions, new SimulationSettings { UnlockAllBuildings = true });
        }

        /// <summary>Changes the saved village through the simulation, as play would have; its tutorial is over.</summary>
        private static void Edit(string slot, Action<Village> change)
        {
            Village village = Load(slot);
            // Ending the tutorial here is the whole point of calls like Edit(slot, v => { });
            // NoGiftIsHiddenWhileTheTutorialRuns skips Edit to keep it running.
            village.Tutorial.IsActive = false;
            change(village);
            // File.Create truncates the old save before the changed village is written over it.
            using var stream = File.Create(Path.Combine(slot, "village.evtador"));
            // Stamped now, so the next run finds almost no absence to catch up.
            VillageSerializer.Save(village, stream, DateTime.UtcNow);
        }

        /// <summary>A finished trading post at balloon stage 5 with its merchant; its origin.</summary>
        private static GridPos TradingPost(Village village)
        {
            // Searches within 20 tiles of a point 8 tiles east of the map centre; the assertion
            // fails the test if no spot fits.
            Assert.True(village.TryFindPlacement("trading_post", village.Map.Center.Offset(8, 0), 20, out GridPos spot));
            Assert.Equal(PlacementResult.Ok, village.TryPlace("trading_post", spot, out Building post));
            // Skips the building phase so the post works at once.
            village.CompleteConstruction(post);
            post.Level = 5;
            // The village's first mimo becomes the post's worker, the merchant the market needs.
            village.ChangeWorkplace(village.Evtador[0], post);
            // The origin feeds Market and MarketPrefs, which both aim one tile into the footprint.
            return spot;
        }

        /// <summary>The pref that puts the village's camera over a map point.</summary>
        private static string Camera(string slot, float x, float y)
            => FormattableString.Invariant($" --pref camera.{Path.GetFileName(slot)}={x};{y};45;26;50");

        /// <summary>Prefs with the camera over the post, and the script that opens the market from its sheet.</summary>
        private string MarketPrefs(string slot, GridPos post, string prefs = null) => (prefs ?? _server.Prefs) + Camera(slot, post.X + 1.5f, post.Y + 1.5f);

        /// <summary>
        /// Taps the post, opens its sheet and the "Marché inter" button. With the post at (70, 64)
        /// it taps tile 71 65, while MarketPrefs centres the camera on 71.5;65.5.
        /// </summary>
        private static string Market(GridPos post) => Continue + $"tile {post.X + 1} {post.Y + 1}\nframes 5\nclick Marché inter\nwait 1\n" + Settle;

        /// <summary>
        /// Reads a value the game stored under "strings"; GetProperty throws KeyNotFoundException
        /// if the key was never written.
        /// </summary>
        private static string Pref(string data, string key)
            => JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "playerprefs.json"))).RootElement.GetProperty("strings").GetProperty(key).GetString();

        /// <summary>
        /// Returns the HTTP status and the parsed JSON body, and leaves error handling to the
        /// caller's assertions.
        /// </summary>
        private (int Status, JsonElement Body) Api(string method, string path, string token, object body = null)
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), _server.Url + path);
            // The bearer header is only sent with a token; creating and linking players pass null.
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            // Anonymous objects serialize with their member names as written, which is why they
            // are spelled camelCase.
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = Http.Send(request);
            // Blocking on Result matches the synchronous Send above.
            string text = response.Content.ReadAsStringAsync().Result;
            // An empty body, as with 204, yields a default JsonElement whose ValueKind is
            // Undefined; Clone gives an element independent of the parsed document.
            return ((int)response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
        }

        /// <summary>Another player, straight on the server: its token.</summary>
        private string NewPlayer(string name) => Api("POST", "/api/players", null, new { deviceName = "la tablette", name }).Body.GetProperty("token").GetString();

        /// <summary>
        /// Storage stock, compared before and after a run to see whether reserved wood came back.
        /// </summary>
        private static float Wood(Village village) => village.AvailableInStorages(village.Definitions.Resource("wood"));

        /// <summary>Today's play time of the village, 5 s short of the 3 h that hide a long-session gift.</summary>
        private static string Played(string slot) => $" --pref gifts.played.{Path.GetFileName(slot)}={DateTime.Now:yyyyMMdd};10795";

        /// <summary>
        /// The village's journal file, where the game writes lines like gift thanks and opened
        /// gifts.
        /// </summary>
        private static string Journal(string slot) => File.ReadAllText(Path.Combine(slot, "journal.txt"));

        // ---- J1, J2: hidden gifts ----

        [Fact]
        public void ALongPlayHidesAGiftAndTheReminderOpensTheCompass()
        {
            var (data, slot) = Found(Offline);
            // Only ends the tutorial, which would otherwise keep gifts from being hidden.
            Edit(slot, v => { });

            // Played puts today's time 5 s under the threshold, so "wait 8" crosses it during the
            // run; "Un cadeau" is the reminder that opens the compass.
            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "wait 8\nclick Un cadeau\nframes 3\nscreen\nquit\n", Offline + Played(slot));

            Assert.Contains("Un cadeau t'attend ! | Touche ici pour fermer la boussole", screen);
            // Which text shows depends on how far the hidden gift lies from the view, so either is
            // accepted.
            Assert.Matches(@"à \d+ cases|Il est là, tout près !", screen);
            Assert.Contains("Merci de jouer depuis 3 heures aujourd'hui !", Journal(slot));
        }

        /// <summary>
        /// Same play-time pref as above but with the founding's tutorial still active.
        /// </summary>
        [Fact]
        public void NoGiftIsHiddenWhileTheTutorialRuns()
        {
            var (data, slot) = Found(Offline);

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "wait 8\nscreen\nquit\n", Offline + Played(slot));

            Assert.DoesNotContain("t'attend", screen);
            // The save is checked too, so a gift hidden without a reminder would also fail.
            Assert.Empty(Load(slot).HiddenGifts);
        }

        [Fact]
        public void TappingAGiftSpinsTheWheelAndGrantsItsPrize()
        {
            var (data, slot) = Found(Offline);
            GridPos tile = default;
            // Edit runs the lambda synchronously, so the gift's tile is known before the script is
            // built.
            Edit(slot, v => { v.HideGifts("essai", 1, 3); tile = v.HiddenGifts[0].Tile; });
            // A 150-pixel fling across the wheel, then 10 s for the spin to stop before the dump.
            string script = Continue + $"tile {tile.X} {tile.Y}\nwait 1\ndrag 490 360 640 210\nwait 10\nscreen\nclick Merci\nframes 3\nquit\n";

            // Camera centred on the gift tile (+0.5 is its middle) so the tap lands on it.
            var (_, screen) = PlayerTests.RunPlayer(data, script, Offline + Camera(slot, tile.X + 0.5f, tile.Y + 0.5f));

            Assert.Contains("Gagné !", screen);
            Assert.Contains("Tu gagnes ", screen);
            Village village = Load(slot);
            Assert.Empty(village.HiddenGifts);
            // Opening turns the gift into one pending claim, which later runs report to the
            // server.
            Assert.Single(village.PendingGiftClaims);
            Assert.Contains("Cadeau ouvert : ", Journal(slot));
        }

        [Fact]
        public void ASlowSwipeOnlyHintsAndLaterKeepsTheGift()
        {
            var (data, slot) = Found(Offline);
            GridPos tile = default;
            // Records a knowledge gift at the current tick, so the wheel announces that this one
            // gives no knowledge.
            Edit(slot, v => { v.HideGifts("essai", 1, 3); tile = v.HiddenGifts[0].Tile; v.RestoreLastKnowledgeGift(v.Clock.Tick); });
            // A 10-pixel drag is too short to spin, then "Plus tard" closes without opening.
            string script = Continue + $"tile {tile.X} {tile.Y}\nwait 1\ndrag 600 160 610 160\nframes 2\nscreen\nclick Plus tard\nframes 3\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, script, Offline + Camera(slot, tile.X + 0.5f, tile.Y + 0.5f));

            Assert.Contains("Plus fort ! Fais glisser la roue d'un grand geste, puis lâche-la.", screen);
            Assert.Contains("Pas de savoir cette fois : un cadeau t'en a déjà donné il y a moins de 5 jours.", screen);
            Village village = Load(slot);
            // The gift stays hidden and nothing is claimed.
            Assert.Single(village.HiddenGifts);
            Assert.Empty(village.PendingGiftClaims);
        }

        // ---- K1-K5: trade between players ----

        [Fact]
        public void AcceptingAnotherPlayersOfferIsAgreedByTheServer()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v => post = TradingPost(v));
            string other = NewPlayer("Bourg Ami");
            // Two offers from another player in village "bourg": 11 wood for 5 stone, and 5 wood
            // for 15 stone.
            Api("POST", "/api/villages/bourg/trade/offers", other, new { clientId = "a", give = "wood", giveAmount = 11f, want = "stone", wantAmount = 5f });
            Api("POST", "/api/villages/bourg/trade/offers", other, new { clientId = "b", give = "wood", giveAmount = 5f, want = "stone", wantAmount = 15f });

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + "screen\nclick Accepter\nwait 2\n" + Settle + "screen\nquit\n", MarketPrefs(slot, post));

            // One Accept button is disabled for lack of stock while the other can still be
            // pressed.
            Assert.Contains("(off) Accepter", screen);
            Assert.Contains("Pas assez dans les stockages.", screen);
            Assert.Contains("Accepté : il faut l'accord du serveur, puis la montgolfière partira.", screen);
            // The other player's own offers; the first must now be accepted with this game's
            // player as taker.
            JsonElement mine = Api("GET", "/api/trade?village=bourg", other).Body.GetProperty("mine")[0];
            Assert.Equal("accepted", mine.GetProperty("status").GetString());
            Assert.StartsWith(Pref(data, "player.name"), mine.GetProperty("taker").GetString());
            // Locally the trade waits for the balloon pad after the server's agreement.
            Assert.Equal(TradeState.AwaitingPad, Load(slot).Trades.Single().State);
        }

        [Fact]
        public void MyProposedOfferIsPublishedThenSettledWhenTaken()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v => post = TradingPost(v));
            // Give: wood (first pick), +10; want: stone (first pick once wood is left out).
            string propose = "click Proposer\nframes 3\nclick 225 265\nframes 2\nclick 501 308\nframes 2\nclick 225 377\nframes 2\nscreen\nclick 959 507\nwait 2\n" + Settle + "screen\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + propose, MarketPrefs(slot, post));

            // A hint shown before sending, then the publication message after.
            Assert.Contains("Un village bot l'acceptera.", screen);
            Assert.Contains("Publiée : en attente d'un village intéressé.", screen);
            string token = Pref(data, "player.token");
            // Offers are listed per village, and the slot folder's name is the village id.
            JsonElement offer = Api("GET", "/api/trade?village=" + Path.GetFileName(slot), token).Body.GetProperty("mine")[0];
            // 11 wood is the default amount plus the +10 step.
            Assert.Equal(("wood", 11f, "stone"), (offer.GetProperty("give").GetString(), offer.GetProperty("giveAmount").GetSingle(), offer.GetProperty("want").GetString()));

            // A new player accepts on the server between the two runs; 204 means it was taken.
            Assert.Equal(204, Api("POST", $"/api/villages/bourg/trade/offers/{offer.GetProperty("id").GetInt64()}/accept", NewPlayer("Preneur")).Status);
            (_, screen) = PlayerTests.RunPlayer(data, Market(post) + "click Mes échanges\nframes 2\nscreen\nquit\n", MarketPrefs(slot, post));

            Assert.Contains("Accord avec Preneur · bourg : la montgolfière attend son tour", screen);
        }

        [Fact]
        public void TooManyPendingOffersDisableProposing()
        {
            var (data, slot) = Found(Offline);
            GridPos post = default;
            Edit(slot, v =>
            {
                post = TradingPost(v);
                TradeShipment trade = null;
                // Two local offers reuse one ref variable; the assertion shows that two already
                // reach the limit of a level-5 post.
                for (int i = 0; i < 2; i++)
                    v.Actions.CreateTradeOffer(v.Definitions.Resource("wood"), 2f, v.Definitions.Resource("stone"), 2f, ref trade);
            });
            string propose = "click Proposer\nframes 3\nclick 225 265\nframes 2\nclick 225 377\nframes 2\nscreen\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + propose, MarketPrefs(slot, post, Offline));

            Assert.Contains("(off) Proposer", screen);
            Assert.Contains("Trop d'échanges en attente pour ce niveau de comptoir.", screen);
        }

        [Fact]
        public void WithdrawingMyOfferCancelsItOnTheServer()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v =>
            {
                post = TradingPost(v);
                TradeShipment trade = null;
                // Created locally while the village is offline, so the run itself must publish it
                // before it can be withdrawn.
                v.Actions.CreateTradeOffer(v.Definitions.Resource("wood"), 5f, v.Definitions.Resource("stone"), 5f, ref trade);
            });
            // Measured after the offer reserved its 5 wood, so a refund shows as exactly +5.
            float wood = Wood(Load(slot));

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + "click Mes échanges\nframes 2\nscreen\nclick Retirer\nwait 2\n" + Settle + "screen\nquit\n", MarketPrefs(slot, post));

            Assert.Contains("Publiée : en attente d'un village intéressé.", screen);
            Assert.Contains("Aucun échange en cours.", screen);
            // The game's own token is needed to see the offers of its village.
            JsonElement offer = Api("GET", "/api/trade?village=" + Path.GetFileName(slot), Pref(data, "player.token")).Body.GetProperty("mine")[0];
            Assert.Equal("cancelled", offer.GetProperty("status").GetString());
            Village village = Load(slot);
            Assert.Empty(village.Trades);
            // Withdrawing returns the reserved wood.
            Assert.Equal(wood + 5f, Wood(village));
        }

        [Fact]
        public void AGiftParcelToAFriendReachesTheirAccount()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v => post = TradingPost(v));
            string friend = NewPlayer("Amie Lou");
            // The friend's name field, then wood (first pick).
            string send = "click Colis\nframes 2\nclick 676 314\ntype Amie Lou\nclick 225 385\nframes 2\nclick Envoyer\nwait 2\n" + Settle + "screen\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + send, MarketPrefs(slot, post));

            Assert.Contains("Cadeau pour Amie Lou mis de côté : la montgolfière va partir.", screen);
            Assert.Contains("Colis pour Amie Lou : la montgolfière attend son tour.", screen);
            JsonElement parcel = Api("GET", "/api/parcels?village=chez-elle", friend).Body.GetProperty("incoming")[0];
            // Amount, resource and gift flag as received by the friend.
            Assert.Equal(("wood", 1f, true), (parcel.GetProperty("resource").GetString(), parcel.GetProperty("amount").GetSingle(), parcel.GetProperty("gift").GetBoolean()));
            Assert.Equal(Pref(data, "player.name"), parcel.GetProperty("fromName").GetString());
        }

        [Fact]
        public void AGiftToAPlayerNobodyIsNamedComesBack()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v => post = TradingPost(v));
            float wood = Wood(Load(slot));
            // The Colis window is reopened at the end to read the return message.
            string send = "click Colis\nframes 2\nclick 676 314\ntype Personne Ici\nclick 225 385\nframes 2\nclick Envoyer\nwait 2\n" + Settle + "click Colis\nframes 2\nscreen\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + send, MarketPrefs(slot, post));

            Assert.Contains("Aucun joueur ne s'appelle « Personne Ici » : le cadeau est rendu.", screen);
            Village village = Load(slot);
            Assert.Empty(village.Trades);
            // The gift is refunded in full and leaves no trade behind.
            Assert.Equal(wood, Wood(village));
        }

        [Fact]
        public void AParcelFromAnotherPlayerLandsAndIsMarkedReceived()
        {
            var (data, slot) = Found(_server.Prefs);
            GridPos post = default;
            Edit(slot, v => post = TradingPost(v));
            string friend = NewPlayer("Ami Colis");
            // An empty "to" with "toPlayer" set addresses the parcel to this game's player by
            // name.
            Api("POST", "/api/villages/bourg/parcels", friend, new { clientId = "c", to = "", toPlayer = Pref(data, "player.name"), resource = "wood", amount = 5f });

            var (_, screen) = PlayerTests.RunPlayer(data, Market(post) + "click Mes échanges\nframes 2\nscreen\nquit\n", MarketPrefs(slot, post));

            Assert.Contains("Colis de Ami Colis (cadeau) : il arrive dans 3 jours.", screen);
            // Receiving it in the game marks the sender's copy as received on the server.
            Assert.Equal("received", Api("GET", "/api/parcels?village=bourg", friend).Body.GetProperty("sent")[0].GetProperty("status").GetString());
            Assert.Equal(TradeKind.ParcelIn, Load(slot).Trades.Single().Kind);
        }

        // ---- L1-L3: cloud saves, reports, logs ----

        [Fact]
        public void ALinkedDeviceGetsThePlayersVillagesFromTheServer()
        {
            var (first, slot) = Found(_server.Prefs);
            // A second empty folder plays the new device.
            string second = PlayerTests.NewDataFolder();
            // The face top right opens the account window; then the code field and "Relier".
            string link = "frames 10\nwait 1\n" + Settle + $"click 1219 78\nframes 5\nclick 677 559\ntype {Pref(first, "player.code")}\nclick Relier\nwait 2\n" + Settle + "screen\nquit\n";

            var (_, screen) = PlayerTests.RunPlayer(second, link, _server.Prefs);

            Assert.Contains("Lac Bleu · jour 1", screen);
            string copy = Path.Combine(second, "villages", Path.GetFileName(slot));
            // The downloaded save's ETag must match the second line of sync.txt and the server's
            // record, so the copy counts as in sync.
            string etag = SaveSync.ComputeETag(File.ReadAllBytes(Path.Combine(copy, "village.evtador")));
            Assert.Equal(etag, File.ReadAllLines(Path.Combine(copy, "sync.txt"))[1]);
            Assert.Equal(etag, Api("GET", "/api/villages", Pref(second, "player.token")).Body[0].GetProperty("etag").GetString());
        }

        [Fact]
        public void AVillageOpenOnAnotherDeviceIsNotOpenedHere()
        {
            var (data, slot) = Found(_server.Prefs);
            // Linking with the first folder's code gives the same player a second device token.
            string device = Api("POST", "/api/players/link", null, new { code = Pref(data, "player.code"), deviceName = "la tablette" }).Body.GetProperty("token").GetString();
            // That device locks the village, so the game run on this folder must refuse to open
            // it.
            Assert.Equal(204, Api("PUT", $"/api/villages/{Path.GetFileName(slot)}/lock", device, new { }).Status);

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "screen\nquit\n", _server.Prefs);

            Assert.Contains("Village déjà ouvert", screen);
            Assert.Contains("« Lac Bleu » est ouvert sur la tablette depuis ", screen);
        }

        [Fact]
        public void BothCopiesChangedAsksWhichOneToKeep()
        {
            var (data, slot) = Found(_server.Prefs);
            // The slot folder's name is the village id in server paths.
            string id = Path.GetFileName(slot), device = Api("POST", "/api/players/link", null, new { code = Pref(data, "player.code"), deviceName = "la tablette" }).Body.GetProperty("token").GetString();
            // The other device played it on: the server copy moves on from the common ETag.
            Village elsewhere = Load(slot);
            elsewhere.Name = "Lac Vert";
            using (var bytes = new MemoryStream())
            {
                VillageSerializer.Save(elsewhere, bytes, DateTime.UtcNow);
                // The ETag both copies last agreed on, from the second line of sync.txt.
                string common = File.ReadAllLines(Path.Combine(slot, "sync.txt"))[1];
                using var put = new HttpRequestMessage(HttpMethod.Put, $"{_server.Url}/api/villages/{id}") { Content = new ByteArrayContent(bytes.ToArray()) };
                put.Headers.Add("Authorization", "Bearer " + device);
                // If-Match on the common ETag lets the server accept this as the next version.
                put.Headers.TryAddWithoutValidation("If-Match", common);
                Assert.Equal(204, (int)Http.Send(put).StatusCode);
            }
            // Saving locally as well means both copies have moved on from the common ETag.
            Edit(slot, v => { });

            var (_, screen) = PlayerTests.RunPlayer(data, Continue + "screen\nclick Garder celle de cet appareil\nwait 2\n" + Settle + "quit\n", _server.Prefs);

            Assert.Contains("Deux versions de ce village", screen);
            Assert.Contains("a avancé sur cet appareil et sur un autre", screen);
            // Keeping this device's copy uploads it, so the server's name returns to "Lac Bleu".
            Assert.Equal("Lac Bleu", Api("GET", "/api/villages", device).Body[0].GetProperty("villageName").GetString());
        }

        [Fact]
        public void OfferingsAndGiftClaimsWaitOfflineAndAreReportedOnline()
        {
            var (data, slot) = Found(_server.Prefs);
            Edit(slot, v =>
            {
                // One offering waiting to be reported, next to the gift claim opened below.
                v.PendingOfferingList.Add(new Offering("recherche-essai", v.Level, v.Clock.Tick, new[] { new ResourceAmount("wood", 3f) }, "essai"));
                v.HideGifts("essai", 1, 3);
                v.OpenGift(v.HiddenGifts[0], GiftWheel.Default);
            });

            PlayerTests.RunPlayer(data, Continue + "quit\n", Offline);
            Village village = Load(slot);
            // Offline, both wait in the save.
            Assert.Equal((1, 1), (village.PendingOfferings.Count, village.PendingGiftClaims.Count));

            // Sent after a save, they leave the saved list at the next save (here the quit's).
            PlayerTests.RunPlayer(data, Continue + "key escape\nclick Sauvegarder\n" + Settle + "click Reprendre\nquit\n", _server.Prefs);
            village = Load(slot);
            Assert.Equal((0, 0), (village.PendingOfferings.Count, village.PendingGiftClaims.Count));
        }

        [Fact]
        public void GameLogKeepsItsQueueOfflineAndSendsItInBatches()
        {
            // PlayerPrefs below are written under this fresh data folder.
            EngineHost.SetDataPath(PlayerTests.NewDataFolder());
            string token = NewPlayer("Journal");
            // Reflection reads GameLog's private static queue, which every Info call fills.
            var pending = (IList)typeof(GameLog).GetField("Pending", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            for (int i = 0; i < 60; i++) GameLog.Info("essai " + i);

            PlayerPrefs.SetString("server.url", "http://127.0.0.1:9");
            // With the server unreachable the flush gives up and all 60 entries stay queued.
            Drive(GameLog.Flush(token));
            Assert.Equal(60, pending.Count);

            PlayerPrefs.SetString("server.url", _server.Url);
            Drive(GameLog.Flush(token));
            // The real server takes them all, even though the queue holds 60 lines.
            Assert.Empty(pending);
        }

        /// <summary>Runs a coroutine to its end as the frame loop would, waiting on its web requests.</summary>
        private static void Drive(IEnumerator routine)
        {
            // Nested coroutines are run depth-first: a yielded IEnumerator is pushed and finished
            // before its parent resumes.
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                // A finished routine is popped so the parent continues; a yielded AsyncOperation
                // blocks until done; any other yield just moves on.
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                else if (stack.Peek().Current is AsyncOperation operation) SpinWait.SpinUntil(() => operation.isDone);
            }
        }
    }
}
