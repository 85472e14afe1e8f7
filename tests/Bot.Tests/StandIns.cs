using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bot.Tests
{
    /// <summary>
    /// Starts the chat/stream API and music service stand-ins from stubs/, points AppConfig.json
    /// beside the tests at them and signs the streamer in through the program's own OAuth flow.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        private readonly List<Process> servers = new();
        public string StreamerToken { get; }

        public StandIns()
        {
            // Controls made by the tests would otherwise send awaits to a message loop that never runs.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            WriteConfig(new Dictionary<string, object>());
            Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            foreach (var (script, port) in new[] { ("twitch.py", 7101), ("spotify.py", 7102) })
            {
                servers.Add(Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs, script)) { UseShellExecute = false }));
                WaitForPort(port);
            }
            // Run without the test framework's context, which the blocking wait would hold up.
            StreamerToken = Task.Run(() => OAuthHelper.PerformOAuthFlowAsync("streamer-client", new[] { "moderator:read:followers" }, "http://localhost:8890/web/")).Result;
            Task.Run(() => SpotifyHandler.AuthenticateAsync("spotify-client", "spotify-secret", "http://127.0.0.1:5001/callback/")).Wait();
        }

        /// <summary>
        /// Writes the settings of a run against the stand-ins, with the given changes.
        /// </summary>
        public static void WriteConfig(Dictionary<string, object> changes)
        {
            var config = new Dictionary<string, object>
            {
                ["StreamerClientId"] = "streamer-client", ["BotClientId"] = "bot-client",
                ["SpotifyClientId"] = "spotify-client", ["SpotifyClientSecret"] = "spotify-secret",
                ["ChatServerHost"] = "127.0.0.1", ["ChatServerPort"] = 6667,
                ["TwitchApiUrl"] = "http://127.0.0.1:7101/helix", ["TwitchAuthUrl"] = "http://127.0.0.1:7101/oauth2",
                ["SpotifyAccountsUrl"] = "http://127.0.0.1:7102", ["SpotifyApiUrl"] = "http://127.0.0.1:7102/v1"
            };
            foreach (var change in changes) config[change.Key] = change.Value;
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "AppConfig.json"), JsonSerializer.Serialize(config));
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("stand-in on port " + port + " did not start");
        }

        public void Dispose()
        {
            foreach (var server in servers.Where(s => !s.HasExited)) server.Kill();
        }
    }

    /// <summary>
    /// A viewer in the stand-in chat's channel; what the channel says is collected in the background.
    /// </summary>
    public sealed class Viewer : IDisposable
    {
        private readonly TcpClient client = new("127.0.0.1", 6667);
        private readonly StreamWriter writer;
        public ConcurrentQueue<string> Heard { get; } = new();

        public Viewer(string nick)
        {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
            writer.WriteLine($"NICK {nick}\r\nJOIN #streamer");
            while (!reader.ReadLine().Contains(" JOIN ")) { }
            Task.Run(async () =>
            {
                for (string line; (line = await reader.ReadLineAsync()) != null;) Heard.Enqueue(line);
            });
        }

        public int Count(string text) => Heard.Count(line => line.Contains(text));

        public void Say(string text) => writer.WriteLine("PRIVMSG #streamer :" + text);

        public void Dispose() => client.Dispose();
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
