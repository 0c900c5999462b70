using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace PribeVio.Tests
{
    /// <summary>The server stand-in, started on a free port of this machine for the tests of one class.</summary>
    public sealed class GameServerFixture : IDisposable
    {
        private readonly Process _server;

        public string Url { get; }

        /// <summary>The server's content folder (<c>--content</c>), empty at the start: the documents a test puts up.</summary>
        public string Content { get; } = PlayerTests.NewDataFolder();

        /// <summary>The player's preferences that point the game at this server.</summary>
        public string Prefs => "-essai --pref server.url=" + Url;

        public GameServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            _server = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PribeVio.GameServer"), $"--urls {Url} --content \"{Content}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            using var http = new HttpClient();
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    http.GetAsync(Url + "/api/game-settings").Result.Dispose();
                    return;
                }
                catch (AggregateException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("the server stand-in did not start");
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }
}
