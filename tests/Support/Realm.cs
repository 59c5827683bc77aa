using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A dedicated realm server (<c>-nographics -batchmode</c>) started behind the licence check, and
    /// one player who joined it. The server's process gets the tests' startup hook (tests/LicenceHook,
    /// DOTNET_STARTUP_HOOKS), which makes the licence verdict of that one process valid; the product
    /// itself, started without it, refuses (exit 78). Players join on a free port of 127.0.0.1, its
    /// lobby listens beside it (game port + 3, as clients look for it), its Admin API on another free
    /// port. The player is a second host program (its own game folder and bridge) that joins from the
    /// main menu with the plug-in's own <c>-mmojoin 127.0.0.1:&lt;port&gt; Alice</c>, then goes through
    /// the realm's character selection as a player does: it creates the server-stored character
    /// "Astrid" (warrior) with the picker's bridge verb and enters the world with it.
    /// </summary>
    public class RealmServer : IDisposable
    {
        /// <summary>The Admin API's shared secret ([Admin] Token, at least 24 characters).</summary>
        public const string AdminToken = "realm-tests-admin-token-0123456789";
        public const string Character = "Astrid";

        public GameHost Server { get; }
        public GameHost Player { get; }
        public int GamePort { get; }
        public int AdminPort { get; }
        private readonly string _serverFolder;

        public RealmServer() : this("") { }

        /// <summary>As the parameterless one, with more of the plug-in's .cfg text for the server and the player alike.</summary>
        protected RealmServer(string settings)
        {
            GamePort = FreePortWithLobby();
            AdminPort = FreePort();
            _serverFolder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            // The realm's anti-cheat lets players with a test bridge in (the joining client needs its bridge for -mmojoin).
            string antiCheat = Path.Combine(_serverFolder, "BepInEx", "config", "ValheimMMO", "anticheat_whitelist.json");
            Directory.CreateDirectory(Path.GetDirectoryName(antiCheat));
            File.WriteAllText(antiCheat, "{\"AllowTestBridge\": true}");
            string hook = Path.Combine(AppContext.BaseDirectory, "LicenceHook.dll");
            Server = GameHost.StartWithEnvironment(new Dictionary<string, string> { ["DOTNET_STARTUP_HOOKS"] = hook },
                $"[Admin]\n\nPort = {AdminPort}\nToken = {AdminToken}\n\n[Server]\n\nLobbyPort = {GamePort + 3}\n\n{settings}",
                _serverFolder, "-nographics", "-batchmode", "--port", GamePort.ToString());
            Assert.True(Server.WaitForLog("Licence: valid", 180_000), "the server did not pass the licence check\n" + Server.Log);
            Assert.True(Server.WaitForLog("Listening for players on port " + GamePort, 180_000), "the server does not listen\n" + Server.Log);

            Player = GameHost.Start(settings, null, "-mmojoin", "127.0.0.1:" + GamePort, "Alice");
            // While a scene loads the bridge may answer "timeout"; the waits ask again.
            Assert.True(GameHost.Until(() => Player.Request("chars") is JObject c && (bool)c["ok"] && (bool)c["result"]["listReceived"], 180_000),
                "the player got no character list from the realm\n" + Player.Log + "\n---- server\n" + Server.Log);
            Player.Send("char_create", new { name = Character, @class = "warrior" });
            Assert.True(GameHost.Until(() => Player.Request("chars") is JObject c && (bool)c["ok"] && c["result"]["list"].ToString().Contains(Character)),
                "the character was not created\n" + Player.Send("chars") + "\n" + Server.Log);
            Player.Send("char_select", new { name = Character });
            Assert.True(GameHost.Until(() => Player.Request("status") is JObject s && (bool)s["ok"] && s["result"]["self"]?.Type == JTokenType.Object, 180_000),
                "the player did not enter the world\n" + Player.Log);
        }

        /// <summary>One request to the Admin API on its own socket (a JSON line with the token); returns the whole reply.</summary>
        public JObject Admin(string cmd, object args = null, string token = AdminToken)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, AdminPort);
                client.ReceiveTimeout = 40_000;
                NetworkStream stream = client.GetStream();
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                var body = new JObject { ["id"] = 1, ["token"] = token, ["cmd"] = cmd, ["args"] = args == null ? new JObject() : JObject.FromObject(args) };
                writer.WriteLine(body.ToString(Formatting.None));
                string line = reader.ReadLine();
                Assert.True(line != null, "the Admin API closed\n" + Server.Log);
                return JObject.Parse(line);
            }
        }

        public static int FreePort() => GameHost.FreePort();

        /// <summary>A free port whose lobby port (+3) is free too.</summary>
        private static int FreePortWithLobby()
        {
            while (true)
            {
                int port = FreePort();
                if (port > 65532 || !GameHost.Claim(port + 3)) continue;
                try
                {
                    var lobby = new TcpListener(IPAddress.Any, port + 3);
                    lobby.Start();
                    lobby.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            Player?.Dispose();
            Server.Dispose();
            try { Directory.Delete(_serverFolder, true); } catch (IOException) { }
        }
    }
}
