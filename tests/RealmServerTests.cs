using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that only the dedicated server runs (Plugin.Tick's dedicated list), on one dedicated
    /// realm server started behind the licence check (RealmServer), driven through its bridge and,
    /// for the Admin API, through the API's own socket on 127.0.0.1.
    /// </summary>
    public class RealmServerTests : IClassFixture<RealmServer>
    {
        private readonly RealmServer _realm;

        public RealmServerTests(RealmServer realm) => _realm = realm;

        private GameHost Server => _realm.Server;
        private GameHost Player => _realm.Player;

        [Fact]
        public void AJoiningPlayerEntersTheWorldWithANewServerStoredCharacter()
        {
            JToken status = Player.Send("status");
            Assert.Equal("client", (string)status["role"]);
            Assert.Equal(RealmServer.Character, (string)status["self"]["name"]);
            Assert.Equal("warrior", (string)status["self"]["classId"]);
            JToken chars = Player.Send("chars");
            Assert.True((bool)chars["chosen"], chars.ToString());
            // The realm's character store holds it, under the player's account, and sees it as a remote peer.
            JToken record = Server.Send("char_records").Single(r => (string)r["Name"] == RealmServer.Character);
            Assert.Equal("warrior", (string)record["ClassId"]);
            Assert.Contains(RealmServer.Character, TwoHosts.Names(Server));
        }

        [Fact]
        public void AdminApiListsTheConnectedPlayerWithItsCharacter()
        {
            // The API answers from the server's last published snapshot; it reads the store's records every 5 s.
            JObject reply = null;
            Assert.True(GameHost.Until(() => (string)(reply = _realm.Admin("players"))["result"]?["players"]?.FirstOrDefault()?["classId"] != null),
                "players: " + reply);
            JToken player = reply["result"]["players"].Single();
            Assert.Equal(RealmServer.Character, (string)player["character"]);
            Assert.Equal("warrior", (string)player["classId"]);
            Assert.True((bool)player["ready"], player.ToString());
        }

        [Fact]
        public void AShutdownAtAWarningThresholdIsAnnouncedOnceAndCanBeCancelled()
        {
            // 900 s is both the default delay and a warning threshold: scheduling announces it, and the
            // countdown's own warnings start below it.
            const string text = "Server shutdown in 15 minutes. Tests.";
            int Shown() => Player.Send("messages", new { count = 50 }).Count(m => (string)m == text);
            int before = Shown();
            Assert.True((bool)_realm.Admin("shutdown", new { delaySeconds = 900, reason = "Tests." })["ok"]);
            try
            {
                Assert.True(GameHost.Until(() => Shown() > before), Player.Send("messages").ToString());
                System.Threading.Thread.Sleep(3000);
                Assert.Equal(before + 1, Shown());
            }
            finally { _realm.Admin("shutdown_cancel"); }
            Assert.True(GameHost.Until(() => Player.Send("messages").Any(m => (string)m == "The server shutdown was cancelled.")),
                Player.Send("messages").ToString());
        }

        [Fact]
        public void AdminApiRefusesALoadTestWhilePlayersAreOnline()
        {
            JObject reply = _realm.Admin("load_test", new { count = 3 });
            Assert.False((bool)reply["ok"]);
            Assert.Contains("1 player(s) online", (string)reply["error"]);
        }

        [Fact]
        public void AdminApiAnswersWithItsTokenAndTurnsAWrongTokenAway()
        {
            JObject ping = _realm.Admin("ping");
            Assert.True((bool)ping["ok"], ping.ToString());
            Assert.Equal("0.39.9", (string)ping["result"]["version"]);

            JObject refused = _realm.Admin("ping", null, "not-the-token-of-this-realm");
            Assert.False((bool)refused["ok"]);
            Assert.Equal("bad token", (string)refused["error"]);
        }

        [Fact]
        public void PregenThroughTheAdminApiGeneratesEveryZoneWithinTheRadius()
        {
            JObject start = _realm.Admin("pregen", new { radius = 200 });
            Assert.True((bool)start["ok"], start.ToString());
            // Zones (64 m) whose centre lies within 200 m of the map's middle: 29 of them.
            Assert.Equal(29, (int)start["result"]["total"]);
            JToken status = null;
            Assert.True(GameHost.Until(() => !(bool)(status = _realm.Admin("pregen")["result"])["running"]),
                "pre-generation did not finish: " + status);
            Assert.Equal(29, (int)status["done"]);
            Assert.Equal(0, (int)status["skipped"]);
        }

        [Fact]
        public void ProfilerTimesASystemOnTheDedicatedServer()
        {
            JToken snap = Server.Send("perf_profile", new { reset = true, burn = new { name = "test.burn", count = 3, ms = 5 }, prefix = "test.burn" })["snap"];
            JToken row = snap["minute"]["rows"][0];
            Assert.Equal("test.burn", (string)row["name"]);
            Assert.Equal(3, (int)row["calls"]);
            Assert.True((double)row["totalMs"] >= 15, snap.ToString());
        }

        [Fact]
        public void ANameTakenOnTheRealmIsRefused()
        {
            // The request is asked again until the server's answer is in (a busy server may take longer than one wait).
            JToken chars = null;
            Assert.True(GameHost.Until(() =>
            {
                Player.Send("char_create", new { name = RealmServer.Character, @class = "warrior" });
                return GameHost.Until(() => (string)(chars = Player.Send("chars"))["message"] == "That name is taken on this server.", 10_000);
            }, 60_000), "chars: " + chars);
            Assert.Single(Server.Send("char_records"));
        }

        [Fact]
        public void WhoListsThePlayerOnTheRealmWithClassAndBiome()
        {
            Player.Console("/who");
            Assert.True(Player.WaitForLog("[Who] " + RealmServer.Character + "  1 Warrior  Meadows"), Player.Log);
        }

        [Fact]
        public void NetworkTuningRatesEachConnectedPlayer()
        {
            JToken peer = null;
            Assert.True(GameHost.Until(() => (int?)(peer = Server.Send("net_perf")["interest"]["peers"].FirstOrDefault())?["sendsPerSec"] > 0),
                "net_perf peers: " + peer);
            Assert.Equal(RealmServer.Character, (string)peer["name"]);
        }

        [Fact]
        public void BalanceTelemetryCountsOnlyStoredCharactersOnline()
        {
            JToken cell = Server.Send("balance_event", new { kind = "damage", name = RealmServer.Character, amount = 37.5 });
            Assert.Equal("warrior", (string)cell["Class"]);
            Assert.Equal("1-5", (string)cell["Band"]);
            JObject nobody = Server.Request("balance_event", new { kind = "damage", name = "Nobody", amount = 37.5 });
            Assert.False((bool)nobody["ok"]);
            Assert.Contains("no such character online: Nobody", (string)nobody["error"]);
        }

        [Fact]
        public void TheRealmsLobbyAnswersTheIdentityQuestion()
        {
            // A client-hosted world has no lobby ("its lobby can't be reached"); the realm's answers,
            // without an identity key of its own.
            Player.Send("identity_probe", new { port = _realm.GamePort });
            Assert.True(Player.WaitForLog($"[identity_probe] 127.0.0.1:{_realm.GamePort + 3} as 127.0.0.1:{_realm.GamePort} -> This server can't prove it is a realm (no identity key)."),
                Player.Log);
        }

        [Fact]
        public void ASaveFromThePlayerIsStoredOnTheRealm()
        {
            System.DateTime? before = (System.DateTime?)Server.Send("char_store_peek", new { name = RealmServer.Character })["written"];
            Player.Send("char_save");
            JToken stored = null;
            Assert.True(GameHost.Until(() => (System.DateTime?)(stored = Server.Send("char_store_peek", new { name = RealmServer.Character }))["written"] != before),
                "not stored: " + stored);
            Assert.True((bool)stored["onDisk"], stored.ToString());
            Assert.True((int)stored["bytes"] > 0, stored.ToString());
            Assert.Equal(1, (int)stored["level"]);
        }

        [Fact]
        public void CopiedRareItemsAreFlaggedAndTooManyInOneSaveAreRefusedAsAStrike()
        {
            Assert.True((bool)Player.Send("gp_give", new { prefab = "SwordIron", rarity = "Rare", role = "Melee" })["added"]);
            JToken bags = Player.Send("bags_state")["items"];
            string pos = bags.Where(i => (string)i["prefab"] == "SwordIron").Select(i => i["x"] + "," + i["y"]).Single();
            Stored();
            // One copy is stored, and the dupe watch notes the twin with the same roll.
            Player.Send("dupe_clone", new { pos });
            Stored();
            Assert.True(Server.WaitForLog("possible dupe: 2 identical SwordIron (the same roll id and stats, so it was copied)"), Server.Log);
            // Five more rare items in one save are past the realm's burst of four: refused, one strike.
            for (int n = 0; n < 5; n++) Player.Send("dupe_clone", new { pos });
            Player.Send("char_save");
            JToken chars = null;
            Assert.True(GameHost.Until(() => ((string)(chars = Player.Send("chars"))["lastSaveResult"]).Length > 0), "chars: " + chars);
            Assert.StartsWith("The server refused this save: 5 new rare items in ", (string)chars["lastSaveResult"]);
            Assert.Equal(1, (int)Server.Send("char_records").Single(r => (string)r["Name"] == RealmServer.Character)["Strikes"]);
            // The copies go, and the next save is stored again.
            Player.Send("remove_items", new { prefab = "SwordIron" });
            Stored();
            Assert.True(GameHost.Until(() => (string)(chars = Player.Send("chars"))["lastSaveResult"] == ""), "chars: " + chars);
        }

        /// <summary>Saves the player's character and waits until the realm has written it.</summary>
        private void Stored()
        {
            System.DateTime? before = (System.DateTime?)Server.Send("char_store_peek", new { name = RealmServer.Character })["written"];
            Player.Send("char_save");
            JToken stored = null;
            Assert.True(GameHost.Until(() => (System.DateTime?)(stored = Server.Send("char_store_peek", new { name = RealmServer.Character }))["written"] != before),
                "not stored: " + stored + "; last save result: " + Player.Send("chars")["lastSaveResult"]);
        }

        [Fact]
        public void PingProbeMeasuresTheConnectedPlayersRoundTripAndFrameRate()
        {
            JToken peer = null;
            Assert.True(GameHost.Until(() => (int?)(peer = Server.Send("sim_status")["peers"].FirstOrDefault())?["jitter"] >= 0
                && (int?)peer["fps"] > 0), "sim_status peers: " + peer?.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(RealmServer.Character, (string)peer["name"]);
        }
    }
}
