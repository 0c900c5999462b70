/*
 * End-to-end tests of the title screen, the player account and the options, run against the whole
 * game. Each test calls PlayerTests.RunPlayer with a data folder and a script of frames, click,
 * type, key, drag, screen and quit commands. RunPlayer returns a text dump of the screen for the
 * assertions to search. Tests that pass _server.Prefs connect the game to the GameServerFixture,
 * which xUnit shares across every test in this class. Because of that, players and villages made
 * by one test stay on that server, so tests use their own names. Helpers seed the data folder with
 * a saved village, read playerprefs.json back, and call the server's HTTP API directly, often as a
 * second device of the same player.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PribeVio.Game;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>Title screen, player account and settings jobs, run from the game's start.</summary>
    public class TitleJobsTests : IClassFixture<GameServerFixture>
    {
        private readonly GameServerFixture _server;

        /// <summary>
        /// xUnit passes the single shared fixture instance to each test's constructor.
        /// </summary>
        public TitleJobsTests(GameServerFixture server) => _server = server;

        // Lets the game's server calls finish: frames run much faster than real time, HTTP does not.
        private const string Net = "frames 300\n";
        // The face at the top right opens the player window; its name field is cleared before typing.
        private const string Account = "frames 10\n" + Net + "click 1219 78\nframes 3\n";
        /// <summary>
        /// Twelve backspaces empty a name of at most twelve characters before the new one is typed.
        /// </summary>
        private static readonly string ClearName = "click 677 215\n" + string.Concat(Enumerable.Repeat("key backspace\n", 12));
        // The "Continuer" card (its caption is a label over a blank button).
        private const string Continue = "click 198 234\n";

        private static SaveSlot SaveVillage(string data, string id = "lac-bleu")
        {
            // Founded from the same content and seed as the simulation tests; its name is the
            // caption the title screen shows.
            Village village = Village.CreateNew(StoneAgeContent.Create(), new SimulationSettings(), new MapSettings { Seed = 7 });
            village.Name = "Lac Bleu";
            // Each slot lives in its own folder under villages, named by the slot id.
            var slot = new SaveSlot(id, Path.Combine(data, "villages", id));
            // Stamped with the current UTC time, so the load list shows the save as just made.
            slot.Save(village, DateTime.UtcNow);
            return slot;
        }

        private static JsonElement Prefs(string data, string kind)
            => JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "playerprefs.json"))).RootElement.GetProperty(kind);

        private static string Pref(string data, string key)
            => Prefs(data, "strings").TryGetProperty(key, out JsonElement value) ? value.GetString() : null;

        private byte[] Send(HttpMethod method, string path, string token, string json = null)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, _server.Url + path);
            // The bearer header is sent only when a token is given; creating or linking a player
            // needs none.
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // The body is returned whatever the status code, so tests can also read the "detail"
            // field of a refusal.
            return http.Send(request).Content.ReadAsByteArrayAsync().Result;
        }

        private JsonElement Call(HttpMethod method, string path, string token, string json = null)
        {
            byte[] body = Send(method, path, token, json);
            // An empty body gives a default JsonElement; Clone makes the element independent of
            // the parsed document.
            return body.Length > 0 ? JsonDocument.Parse(body).RootElement.Clone() : default;
        }

        /// <summary>A second device of the player whose code is <paramref name="code"/>: its token.</summary>
        private string OtherDevice(string code)
            => Call(HttpMethod.Post, "/api/players/link", null, "{\"code\":\"" + code + "\",\"deviceName\":\"la tablette\"}").GetProperty("token").GetString();

        [Fact]
        public void TitlePagesSwitchBetweenPresentationNewsAndCredits()
        {
            // Clicking "Crédits" a second time switches back to the presentation, so the script
            // takes three screen dumps.
            var (_, screen) = PlayerTests.RunPlayer(PlayerTests.NewDataFolder(),
                "frames 10\nclick Quoi de neuf\nframes 3\nscreen\nclick Crédits\nframes 3\nscreen\nclick Crédits\nframes 3\nscreen\nquit\n");

            int news = screen.IndexOf("] Retour à la présentation\n", StringComparison.Ordinal);
            int credits = screen.IndexOf("[748,216 456x40] Crédits\n", StringComparison.Ordinal);
            int back = screen.IndexOf("[748,216 456x40] Bienvenue !\n", StringComparison.Ordinal);
            // Screen lines carry their bounds as "[x,y wxh]", so matching the same bounds checks
            // that one panel changed its title; the indices must follow that order.
            Assert.True(news >= 0 && credits > news && back > credits, screen);
        }

        [Fact]
        public void ContinueOpensTheLastVillage()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data);

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\nscreen\n" + Continue + "frames 60\nscreen\nquit\n");

            // The village caption shows day 1 and the five founders of a new village.
            Assert.Contains("] Lac Bleu · jour 1 · 5 evtador", screen);
            Assert.Contains("Printemps · jour 1", screen);
        }

        [Fact]
        public void LoadListsTheSavedVillageAndPlaysIt()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data);

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\nclick Charger\nframes 3\nscreen\nclick Jouer\nframes 60\nscreen\nquit\n");

            Assert.Contains("] Jour 1 · 5 evtador · à l'instant", screen);
            Assert.Contains("] Sur cet appareil seulement", screen);
            Assert.Contains("Printemps · jour 1", screen);
        }

        [Fact]
        public void DamagedSavesResumeFromTheirBackupOrCannotBePlayed()
        {
            string data = PlayerTests.NewDataFolder();
            SaveSlot slot = SaveVillage(data);
            SaveVillage(data);   // the first save becomes the backup
            byte[] main = File.ReadAllBytes(slot.MainPath);
            // XOR with 0xff inverts every bit of the middle byte, damaging the main save while its
            // backup stays intact.
            main[main.Length / 2] ^= 0xff;
            File.WriteAllBytes(slot.MainPath, main);
            string unreadable = Path.Combine(data, "villages", "abime", "village.evtador");
            Directory.CreateDirectory(Path.GetDirectoryName(unreadable));
            File.WriteAllText(unreadable, "pas une sauvegarde");
            // Gives the unreadable slot a write time older than the village just saved.
            File.SetLastWriteTimeUtc(unreadable, new DateTime(2020, 1, 1));

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\nclick Charger\nframes 3\nscreen\nclick Jouer\nframes 60\nquit\n");

            Assert.Contains("] Sauvegarde illisible", screen);
            // Multiline mode lets ^ and $ match each dump line: the unreadable slot's Jouer button
            // must be disabled.
            Assert.Matches(@"(?m)^button .*\] \(off\) Jouer$", screen);
            // The damaged main file is kept aside under the .illisible suffix, and the journal
            // records the resume from backup.
            Assert.True(File.Exists(slot.MainPath + ".illisible"));
            Assert.Contains("La sauvegarde était abîmée : le village reprend depuis sa copie de secours.", File.ReadAllText(slot.JournalPath));
        }

        [Fact]
        public void DeletingAVillageTakesTwoClicks()
        {
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data);

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\nclick Charger\nframes 3\nclick Supprimer\nframes 2\nscreen\nclick Sûr\nframes 10\nscreen\nquit\n");

            Assert.Contains("] Sûr ?", screen);
            Assert.Contains("Aucun village pour l'instant", screen);
            // After the confirming click no slot folder is left.
            Assert.Empty(Directory.GetDirectories(Path.Combine(data, "villages")));
        }

        [Fact]
        public void AVillageOpenOnAnotherDeviceIsNotDeleted()
        {
            string data = PlayerTests.NewDataFolder();
            SaveSlot slot = SaveVillage(data);
            // The title's cloud sync puts the village online; then another device of the player opens it.
            PlayerTests.RunPlayer(data, "frames 10\n" + Net + "quit\n", _server.Prefs);
            string other = OtherDevice(Pref(data, "player.code"));
            Call(HttpMethod.Put, "/api/villages/" + slot.Id + "/lock", other);

            // Net waits follow each step that calls the server, so the lock check finishes before
            // the screen is dumped.
            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\n" + Net + "click Charger\n" + Net + "click Supprimer\nframes 2\nclick Sûr\n" + Net + "screen\nquit\n", _server.Prefs);

            Assert.Contains("Ce village est ouvert en ce moment sur la tablette : ferme-le là-bas avant de le supprimer.", screen);
            Assert.True(File.Exists(slot.MainPath));
        }

        [Fact]
        public void OnlyANewerVersionIsOfferedAsAnUpdate()
        {
            // Versions compare part by part as numbers: "2" beats "1.9".
            Assert.True(GameUpdater.IsNewer("1.0.1", "1.0.0"));
            Assert.True(GameUpdater.IsNewer("2", "1.9"));
            // A trailing ".0" does not make a version newer, and a version that is not a number is
            // not offered.
            Assert.False(GameUpdater.IsNewer("1.0", "1.0.0"));
            Assert.False(GameUpdater.IsNewer("1.0.0", "1.0.0"));
            Assert.False(GameUpdater.IsNewer("nouvelle", "1.0.0"));
        }

        // A3: in the editor with "update.check" on, a newer version on the server is offered; its download is
        // checked against the sha256 the server gave.
        [Fact]
        public void AnUpdateIsOfferedAndADamagedDownloadRefused()
        {
            // Puts up the installer and the latest.json manifest that names it along with its
            // sha256.
            PutUp("downloads/windows/PribeVio-9.9.9.exe", new byte[] { 1, 2, 3 });
            PutUp("downloads/windows/latest.json", Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\",\"file\":\"PribeVio-9.9.9.exe\",\"sha256\":\"" + new string('0', 64) + "\"}"));

            // The offer takes the first place of the title's buttons (its caption is a label over a blank button).
            var (_, screen) = PlayerTests.RunPlayer(PlayerTests.NewDataFolder(), "frames 10\n" + Net + "screen\nclick 198 220\n" + Net + "screen\nquit\n",
                "--editor --pref update.check=1 " + _server.Prefs);

            // The first dump shows the offer; the second, after the click, shows the download
            // refused against the given sha256.
            Assert.Contains("] La version 9.9.9 est prête", screen);
            Assert.Contains("] Le fichier téléchargé est abîmé : réessaie.", screen);
        }

        [Fact]
        public void QuittingAVillageUploadsItAndGivesItsLockBack()
        {
            string data = PlayerTests.NewDataFolder();
            SaveSlot slot = SaveVillage(data);

            PlayerTests.RunPlayer(data, "frames 10\n" + Net + Continue + Net + "quit\n", _server.Prefs);

            string other = OtherDevice(Pref(data, "player.code"));
            // Read as the other device, the player's only village must have no lock left.
            JsonElement village = Call(HttpMethod.Get, "/api/villages", other).EnumerateArray().Single();
            Assert.Equal(slot.Id, village.GetProperty("slot").GetString());
            Assert.Equal("", village.GetProperty("lockedBy").GetString());
            Assert.True(village.GetProperty("tick").GetInt64() > 420, "the played village was not uploaded");
            // Nothing is saved after the upload: the local file is the server's copy.
            Assert.Equal(village.GetProperty("etag").GetString(), SaveSync.ComputeETag(File.ReadAllBytes(slot.MainPath)));
        }

        [Fact]
        public void RenamingThePlayerIsConfirmedByTheServer()
        {
            string data = PlayerTests.NewDataFolder();

            var (_, screen) = PlayerTests.RunPlayer(data, Account + ClearName + "type Brune\nclick Changer\n" + Net + "screen\nquit\n", _server.Prefs);

            Assert.Contains("] Bienvenue, Brune !", screen);
            // The account line pairs the new name with the code stored in the preferences.
            Assert.Contains("] Joueur : Brune · code " + Pref(data, "player.code"), screen);
            // The rename must also be stored on the server, read back with the device's own token.
            Assert.Equal("Brune", Call(HttpMethod.Get, "/api/players/me", Pref(data, "player.token")).GetProperty("name").GetString());
        }

        [Fact]
        public void AShortNameIsRefusedAndATakenNameGetsANumber()
        {
            // Takes the name "Castor" on the server first, so the device's request for it
            // collides.
            Call(HttpMethod.Post, "/api/players", null, "{\"name\":\"Castor\",\"deviceName\":\"x\"}");

            var (_, screen) = PlayerTests.RunPlayer(PlayerTests.NewDataFolder(),
                Account + ClearName + "type C\nframes 2\nscreen\ntype astor\nclick Changer\n" + Net + "screen\nquit\n", _server.Prefs);

            // After typing just "C" the Changer button is disabled; typing "astor" then completes
            // the name "Castor".
            Assert.Matches(@"(?m)^button .*\] \(off\) Changer$", screen);
            Assert.Contains("« Castor » était déjà pris : tu t'appelles « Castor2 ».", screen);
        }

        [Fact]
        public void ACodeLinksThisDeviceToAnotherPlayer()
        {
            string code = Call(HttpMethod.Post, "/api/players", null, "{\"name\":\"Linka\",\"deviceName\":\"x\"}").GetProperty("code").GetString();
            string data = PlayerTests.NewDataFolder();

            // The code is typed in lower case and still links, since the field upper-cases it, as
            // the next test shows with "AB".
            var (_, screen) = PlayerTests.RunPlayer(data, Account + "click 677 560\ntype " + code.ToLowerInvariant() + "\nclick Relier\n" + Net + "screen\nquit\n", _server.Prefs);

            Assert.Contains("Te revoilà, Linka ! Cet appareil est relié à ton joueur.", screen);
            // After linking, the device's stored code is the other player's.
            Assert.Equal(code, Pref(data, "player.code"));
        }

        [Fact]
        public void ACodeIsFilteredAndAnUnknownOneIsRefused()
        {
            string data = PlayerTests.NewDataFolder();

            // I, O and digits cannot start a code: "io12ab" keeps only "AB".
            var (_, screen) = PlayerTests.RunPlayer(data, Account + "click 677 560\ntype io12ab\nframes 2\nscreen\ntype 0000\nclick Relier\n" + Net + "screen\nquit\n", _server.Prefs);

            Assert.Matches(@"(?m)^textfield .*\] AB$", screen);
            Assert.Matches(@"(?m)^button .*\] \(off\) Relier$", screen);
            Assert.Contains("Aucun joueur n'a ce code.", screen);
            Assert.DoesNotContain("Te revoilà", screen);
        }

        [Fact]
        public void APhotoIsKeptSentAndRemoved()
        {
            string data = PlayerTests.NewDataFolder();
            string photo = Path.Combine(data, "joueur", "photo.png");

            PlayerTests.RunPlayer(data, Account + "click Prendre ma photo\nframes 5\nclick Prendre la photo\nframes 3\nclick Garder\n" + Net + "quit\n", _server.Prefs);

            byte[] png = File.ReadAllBytes(photo);
            // Bytes 16 to 19 of a PNG are the big-endian width in its IHDR chunk: the kept photo
            // is 240 pixels wide.
            Assert.Equal(240, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
            Assert.StartsWith("photo-c", Pref(data, "player.avatar"));
            // The server returns exactly the bytes kept on disk.
            Assert.Equal(png, Send(HttpMethod.Get, "/api/players/me/photo", Pref(data, "player.token")));

            // A second run removes the photo from both the device and the server.
            PlayerTests.RunPlayer(data, Account + "click Enlever la photo\n" + Net + "quit\n", _server.Prefs);

            Assert.False(File.Exists(photo));
            Assert.Equal("Pas de photo.", Call(HttpMethod.Get, "/api/players/me/photo", Pref(data, "player.token")).GetProperty("detail").GetString());
        }

        [Fact]
        public void AChosenFaceAndHatColourReachTheServer()
        {
            string data = PlayerTests.NewDataFolder();

            // The cat is the first face after the eight mimos (second row); then the third hat colour.
            PlayerTests.RunPlayer(data, Account + "click Choisir un visage\nframes 2\nclick 436 286\n" + Net + "click 634 357\n" + Net + "quit\n", _server.Prefs);

            Assert.Equal("chat-c2", Pref(data, "player.avatar"));
            Assert.Equal("chat-c2", Call(HttpMethod.Get, "/api/players/me", Pref(data, "player.token")).GetProperty("avatar").GetString());
        }

        // Options › Jeu: the delete card is below the fold.
        private const string DeleteAccount = "click Options\nframes 3\ndrag 900 600 900 200\nframes 2\nclick Supprimer mon compte\nframes 2\nclick Oui, tout supprimer\n" + Net + "screen\nquit\n";

        [Fact]
        public void DeletingTheAccountEmptiesTheDeviceAndTheServer()
        {
            // The player is made on the server and handed to the device through --pref arguments.
            string token = Call(HttpMethod.Post, "/api/players", null, "{\"name\":\"Delia\",\"deviceName\":\"x\"}").GetProperty("token").GetString();
            string data = PlayerTests.NewDataFolder();
            SaveVillage(data);

            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\n" + Net + DeleteAccount,
                _server.Prefs + " --pref player.token=" + token + " --pref player.name=Delia");

            Assert.Contains("Ton compte est supprimé, avec tous tes villages.", screen);
            Assert.False(Directory.Exists(Path.Combine(data, "villages")));
            // Of the string preferences, only the server address remains.
            Assert.Equal("server.url", Assert.Single(Prefs(data, "strings").EnumerateObject()).Name);
            // The deleted player's token is no longer known to the server.
            Assert.Equal("Jeton inconnu : reconnecte ce joueur.", Call(HttpMethod.Get, "/api/players/me", token).GetProperty("detail").GetString());
        }

        [Fact]
        public void OfflineTheAccountIsNotDeleted()
        {
            string data = PlayerTests.NewDataFolder();

            // The server address given here is one the game cannot reach, so the deletion must
            // stop before touching anything.
            var (_, screen) = PlayerTests.RunPlayer(data, "frames 10\n" + DeleteAccount, "-essai --pref server.url=http://127.0.0.1:9 --pref player.token=abc");

            Assert.Contains("Serveur injoignable : rien n'est supprimé.", screen);
            // The token is still in the preferences, showing nothing local was deleted.
            Assert.Equal("abc", Pref(data, "player.token"));
        }

        [Fact]
        public void OptionsAreKeptInThePreferences()
        {
            string data = PlayerTests.NewDataFolder();

            PlayerTests.RunPlayer(data, "frames 10\nclick Options\nframes 2\nclick Commandes\nframes 2\nclick Gaucher\nclick Désactivés\n"
                + "click Affichage\nframes 2\nclick Colonne\nclick Audio\nframes 2\nclick 510 159\nclick Retour\nframes 2\nquit\n");

            JsonElement ints = Prefs(data, "ints");
            Assert.Equal(1, ints.GetProperty("player.leftHanded").GetInt32());
            Assert.Equal(0, ints.GetProperty("player.conseils").GetInt32());
            Assert.Equal(2, ints.GetProperty("ui.barreConstruction").GetInt32());
            // InRange allows for the value a click at that point gives not being exact.
            Assert.InRange(Prefs(data, "floats").GetProperty("volume.music").GetSingle(), 0.2f, 0.3f);
        }

        /// <summary>Puts a document up on the server stand-in, as the operator would, under its path.</summary>
        private void PutUp(string path, byte[] bytes)
        {
            // Creates the folders on the way, so nested paths can be put up directly.
            string file = Path.Combine(_server.Content, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        [Fact]
        public void ServerSoundsAreDownloadedAndKeptButNeverOutsideTheirFolder()
        {
            // The manifest maps two sound paths to names; the second path climbs out of the sounds
            // folder.
            PutUp("api/bruitages.json", Encoding.UTF8.GetBytes("{\"revision\":4,\"evenements\":{\"Clic\":{\"sons\":[\"Interface/clic.wav\"]}},"
                + "\"telechargements\":{\"Interface/clic.wav\":\"h1\",\"../clic.wav\":\"h2\"}}"));
            PutUp("api/bruitages/sons/Interface/clic.wav", new byte[] { 1, 2, 3 });
            string data = PlayerTests.NewDataFolder();

            PlayerTests.RunPlayer(data, "frames 10\n" + Net + "quit\n", _server.Prefs);

            string sounds = Path.Combine(data, "bruitages");
            // The downloaded sound is stored under its folder with the mapped name as a prefix.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(sounds, "sons", "Interface", "h1-clic.wav")));
            Assert.Contains("\"revision\":4", File.ReadAllText(Path.Combine(sounds, "bruitages.json")));
            // Exactly one clic.wav exists anywhere in the data folder, so the "../clic.wav" entry
            // wrote nothing outside the sounds folder.
            Assert.Single(Directory.GetFiles(data, "*clic.wav", SearchOption.AllDirectories));
        }
    }
}
