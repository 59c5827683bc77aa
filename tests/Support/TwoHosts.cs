using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Two host programs, as the README starts them: a client hosting its world ("Player"), which
    /// players join on a free port of 127.0.0.1, and a second player who joins it from the main menu
    /// with the plug-in's own <c>-mmojoin 127.0.0.1:&lt;port&gt; Bob</c> (and <c>-mmochar Bob</c>, its
    /// server character). Each has its own game folder; the world's anti-cheat lets test bridges in,
    /// and it takes two players.
    /// </summary>
    public class TwoHosts : IDisposable
    {
        public GameHost World { get; }
        public GameHost Bob { get; }
        public int Port { get; }
        private readonly string _worldFolder;

        public TwoHosts() : this("[Server]\n\nMaxPlayers = 2\n") { }

        /// <summary>As above, with <paramref name="worldSettings"/> as the world's more settings (its .cfg text).</summary>
        protected TwoHosts(string worldSettings)
        {
            Port = FreePort();
            _worldFolder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            string antiCheat = Path.Combine(_worldFolder, "BepInEx", "config", "ValheimMMO", "anticheat_whitelist.json");
            Directory.CreateDirectory(Path.GetDirectoryName(antiCheat));
            File.WriteAllText(antiCheat, "{\"AllowTestBridge\": true}");
            Prepare(_worldFolder);
            World = GameHost.Start(worldSettings, _worldFolder, "--port", Port.ToString(), "--world", "TwoPlayers");
            Assert.True(World.WaitForLog("Listening for players on port " + Port, 180_000), "the world does not listen\n" + World.Log);
            Bob = GameHost.Start("", null, "-mmojoin", "127.0.0.1:" + Port, "Bob", "-mmochar", "Bob");
            // On a busy machine the bridges answer "timeout" while the worlds load.
            World.WaitForPlayer();
            Bob.WaitForPlayer();
            Assert.True(GameHost.Until(() => Bob.Poll("status")?["self"]?.Type == JTokenType.Object
                && Names(World).Contains("Bob") && Names(Bob).Contains("Player"), 180_000),
                "Bob is not in the world\n" + Bob.Log + "\n---- world\n" + World.Log);
        }

        /// <summary>Puts files into the world's game folder before the world starts.</summary>
        protected virtual void Prepare(string worldFolder) { }

        /// <summary>The names of the players a process knows of (its status).</summary>
        public static string[] Names(GameHost host) =>
            ((host.Poll("status")?["players"] as JArray) ?? new JArray()).Select(p => (string)p["name"]).ToArray();

        private static int FreePort() => GameHost.FreePort();

        public void Dispose()
        {
            Bob.Dispose();
            World.Dispose();
            try { Directory.Delete(_worldFolder, true); } catch (IOException) { }
        }
    }
}
