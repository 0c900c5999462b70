using System;
using System.Diagnostics;
using System.IO;
using PribeVio.Simulation;
using PribeVio.Simulation.Content;
using PribeVio.Simulation.Save;
using Xunit;

namespace PribeVio.Tests
{
    /// <summary>The game's jobs run from its start: the player program loads the scene and plays a script.</summary>
    public class PlayerTests
    {
        // A closed port on this machine: the game's server calls fail at once and it carries on offline.
        // "-essai" lets several copies of the game run side by side (SingleInstance).
        private const string Offline = "-essai --pref server.url=http://127.0.0.1:9";

        internal static (int Code, string Screen) RunPlayer(string data, string script, string prefs = Offline)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "UnityPlayer"), $"--data \"{data}\" {prefs}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var player = Process.Start(start);
            player.StandardInput.Write(script);
            player.StandardInput.Close();
            var error = player.StandardError.ReadToEndAsync();
            string output = player.StandardOutput.ReadToEnd();
            Assert.True(player.WaitForExit(120_000), "the player did not stop");
            Assert.True(player.ExitCode == 0, error.Result);
            return (player.ExitCode, output);
        }

        /// <summary>Saves the village as the only slot of a new data folder, and returns the folder.</summary>
        internal static string SaveAsOnlyVillage(Village village)
        {
            string data = NewDataFolder();
            string slot = Path.Combine(data, "villages", "essai");
            Directory.CreateDirectory(slot);
            using (var file = File.Create(Path.Combine(slot, "village.evtador")))
                VillageSerializer.Save(village, file);
            return data;
        }

        /// <summary>The village of <see cref="SaveAsOnlyVillage"/>'s slot, as the game last saved it.</summary>
        internal static Village Saved(string data)
        {
            using (var file = File.OpenRead(Path.Combine(data, "villages", "essai", "village.evtador")))
                return VillageSerializer.Load(file, StoneAgeContent.Create(), new SimulationSettings());
        }

        internal static string NewDataFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pribevio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void StartShowsTheTitleScreenOverTheShowcaseVillage()
        {
            var (_, screen) = RunPlayer(NewDataFolder(), "frames 10\nscreen\nquit\n");

            foreach (string button in new[] { "Nouveau village", "Charger", "Options", "Quitter" })
                Assert.Matches(@"(?m)^button .*\] " + button + "$", screen);
        }

        [Fact]
        public void FoundingAVillageFromTheTitleSavesItUnderTheDataFolder()
        {
            string data = NewDataFolder();
            // The name field is the first field of the page; its proposed name is cleared, then typed.
            string script = "frames 10\nclick Nouveau village\nframes 5\nclick 880 320\n"
                + string.Concat(System.Linq.Enumerable.Repeat("key backspace\n", 30))
                + "type Lac Bleu\nclick Fonder le village\nframes 30\nscreen\nquit\n";

            var (_, screen) = RunPlayer(data, script);

            string[] slots = Directory.GetDirectories(Path.Combine(data, "villages"));
            Assert.Single(slots);
            Assert.True(File.Exists(Path.Combine(slots[0], "village.evtador")));
            Assert.Contains("Printemps · jour 1", screen);
        }
    }
}
