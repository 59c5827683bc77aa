using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The realm panel at the main menu (run notes: server-stores-identity.md): the realm list read
    /// from `[Realms] DirectoryUrl` (a file of this machine), the Steam sign-in to the realm's lobby
    /// (the stand-in Steam's auth ticket, checked by the server's stand-in Steam), the lobby's characters
    /// and the way in.
    /// </summary>
    public class RealmLobbyTests : IClassFixture<RealmServer>
    {
        private readonly RealmServer _realm;

        public RealmLobbyTests(RealmServer realm) => _realm = realm;

        private static JObject Panel(GameHost host) => (JObject)host.Send("realm_state");

        [Fact]
        public void APlayerAtTheMainMenuListsTheLocalRealmSignsInToItsLobbyAndEnters()
        {
            string list = Path.Combine(Path.GetTempPath(), "vmmo-realms-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(list, "{\"realms\": [{\"id\": \"local\", \"name\": \"Local realm\", \"address\": \"127.0.0.1:" + _realm.GamePort + "\"}]}");
            try
            {
                using GameHost carl = GameHost.Start("[Realms]\n\nDirectoryUrl = " + new Uri(list).AbsoluteUri + "\n", null, "--menu");
                string last = "";
                // The main menu reads the list once it is up.
                Assert.True(GameHost.Until(() => carl.Request("realm_state") is JObject r && (bool)r["ok"]
                    && (last = r["result"]["realms"].ToString()).Contains("\"realmId\": \"local\""), 90_000), last + "\n" + carl.Log);
                // Opening the panel signs in to the chosen realm with a Steam ticket; the lobby answers with the account's characters.
                carl.Send("realm_open");
                JObject panel = null;
                Assert.True(GameHost.Until(() => (bool)(panel = Panel(carl))["realms"][0]["token"], 60_000),
                    panel + "\n" + carl.Log + "\n---- server\n" + _realm.Server.Log);
                carl.Send("realm_create_ui", new { name = "Carla" });
                Assert.True(GameHost.Until(() => (last = Panel(carl)["realms"][0]["characters"].ToString()).Contains("\"Carla\""), 60_000), last + "\n" + carl.Log);
                carl.Send("realm_select", new { realm = 0, character = "Carla" });
                carl.Send("realm_enter");
                Assert.True(GameHost.Until(() => carl.Request("status") is JObject s && (bool)s["ok"] && s["result"]["self"] is JObject self && (string)self["name"] == "Carla", 90_000),
                    carl.Log + "\n---- server\n" + _realm.Server.Log);
            }
            finally { File.Delete(list); }
        }

        [Fact]
        public void TheLobbyRefusesASteamTicketThatSteamNeverHandedOut()
        {
            var ticket = new byte[24];
            BitConverter.GetBytes(76561197960287930UL).CopyTo(ticket, 0);
            new Random().NextBytes(ticket.AsSpan(8));
            JObject reply = Lobby(new JObject { ["op"] = "auth", ["steamId"] = "76561197960287930", ["ticket"] = Convert.ToHexString(ticket).ToLowerInvariant() });
            Assert.Equal("Steam could not verify you (InvalidTicket).", (string)reply["error"]);
        }

        /// <summary>One request to the realm's lobby (game port + 3): a frame of a 4-byte big-endian length and the JSON.</summary>
        private JObject Lobby(JObject request)
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, _realm.GamePort + 3);
            client.ReceiveTimeout = 60_000;
            NetworkStream stream = client.GetStream();
            byte[] body = Encoding.UTF8.GetBytes(request.ToString(Newtonsoft.Json.Formatting.None));
            stream.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length });
            stream.Write(body);
            var length = new byte[4];
            stream.ReadExactly(length);
            var answer = new byte[(length[0] << 24) | (length[1] << 16) | (length[2] << 8) | length[3]];
            stream.ReadExactly(answer);
            return JObject.Parse(Encoding.UTF8.GetString(answer));
        }
    }

    /// <summary>Proximity voice between two players of the realm (run notes: social-guilds-trade.md): push to talk
    /// records the stand-in Steam's microphone, and its frames reach the player nearby.</summary>
    public class ProximityVoiceTests : IClassFixture<RealmTwoPlayers>
    {
        private readonly RealmTwoPlayers _two;

        public ProximityVoiceTests(RealmTwoPlayers two) => _two = two;

        [Fact]
        public void PushToTalkFramesReachThePlayerNearby()
        {
            GameHost astrid = _two.Astrid, bjorn = _two.Bjorn;
            JToken at = astrid.Send("status")["self"]["pos"];
            bjorn.Send("teleport", new { x = (float)at[0] + 3f, z = (float)at[2] });
            JObject heard = null;
            // The first frames ask Bjorn's Steam for a session, which his voice accepts once the realm's list names Astrid.
            Assert.True(GameHost.Until(() =>
            {
                astrid.Type("key CapsLock 1");
                return GameHost.Until(() => bjorn.Request("voice_status") is JObject r && (bool)r["ok"] && (heard = (JObject)r["result"]) != null
                    && (int)heard["received"] > 0 && heard["speakers"].Any(s => (string)s["name"] == "Astrid"), 3_000);
            }, 90_000), heard + "\n---- Astrid: " + astrid.Request("voice_status") + "\n" + astrid.Log + "\n---- Bjorn\n" + bjorn.Log);
        }
    }

    /// <summary>Discord Rich Presence (run notes: social-guilds-trade.md): the stand-in Discord program takes the
    /// presence the plug-in sends over the discord-ipc pipe and prints it.</summary>
    public class DiscordPresenceTests
    {
        [Fact]
        public void TheDiscordStandInPrintsThePlayersPresence()
        {
            string folder = Path.Combine(Path.GetTempPath(), "vmmo-discord-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var environment = new Dictionary<string, string> { ["XDG_RUNTIME_DIR"] = folder };
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Discord.dll"));
            start.Environment["XDG_RUNTIME_DIR"] = folder;
            var printed = new StringBuilder();
            using Process discord = Process.Start(start);
            discord.OutputDataReceived += (_, e) => { if (e.Data != null) lock (printed) printed.Append(e.Data).Append('\n'); };
            discord.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (printed) printed.Append(e.Data).Append('\n'); };
            discord.BeginOutputReadLine();
            discord.BeginErrorReadLine();
            string Printed() { lock (printed) return printed.ToString(); }
            try
            {
                Assert.True(GameHost.Until(() => Printed().Contains("listening on"), 60_000), Printed());
                using GameHost game = GameHost.StartWithEnvironment(environment, "[Discord]\n\nApplicationId = 123456789012345678\n", null).WaitForPlayer();
                Assert.True(GameHost.Until(() => Printed().Contains("Activity: Level 1 · Meadows"), 90_000),
                    Printed() + "\n---- presence: " + game.Request("presence_state") + "\n" + game.Log);
            }
            finally
            {
                discord.Kill();
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }
    }
}
