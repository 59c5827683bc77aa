using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A dedicated realm server behind the tests' licence hook with nobody on it, as its operator runs
    /// the jobs that refuse while players are online (load tests, zone resets): all through the Admin API.
    /// </summary>
    public sealed class EmptyRealm : IDisposable
    {
        public GameHost Server { get; }
        private readonly int _adminPort;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));

        public EmptyRealm()
        {
            int port = RealmServer.FreePort(), adminPort = RealmServer.FreePort();
            string hook = Path.Combine(AppContext.BaseDirectory, "LicenceHook.dll");
            Server = GameHost.StartWithEnvironment(new Dictionary<string, string> { ["DOTNET_STARTUP_HOOKS"] = hook },
                $"[Admin]\n\nPort = {adminPort}\nToken = {RealmServer.AdminToken}\n", _folder, "-nographics", "-batchmode", "--port", port.ToString());
            Assert.True(Server.WaitForLog("Listening for players on port " + port, 180_000), GameHost.LastSeen);
            _adminPort = adminPort;
        }

        /// <summary>One request to the Admin API (a JSON line with the token); returns the whole reply.</summary>
        public JObject Admin(string cmd, object args = null)
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, _adminPort);
            client.ReceiveTimeout = 60_000;
            var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var body = new JObject { ["id"] = 1, ["token"] = RealmServer.AdminToken, ["cmd"] = cmd, ["args"] = args == null ? new JObject() : JObject.FromObject(args) };
            writer.WriteLine(body.ToString(Formatting.None));
            string line = new StreamReader(client.GetStream(), new UTF8Encoding(false)).ReadLine();
            Assert.True(line != null, "the Admin API closed\n" + Server.Log);
            return JObject.Parse(line);
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    public class RealmMaintenanceTests : IClassFixture<EmptyRealm>
    {
        private readonly EmptyRealm _realm;

        public RealmMaintenanceTests(EmptyRealm realm) { _realm = realm; }

        private JToken Ok(string cmd, object args = null)
        {
            JObject reply = _realm.Admin(cmd, args);
            Assert.True((bool)reply["ok"], cmd + ": " + reply);
            return reply["result"];
        }

        [Fact]
        public void LoadTestPlacesVirtualPlayersWithTheirCreaturesAndClearsThem()
        {
            JToken run = Ok("load_test", new { count = 3, radius = 600, creatures = 2 });
            Assert.Equal(3, (int)run["virtualPlayers"]);
            Assert.Equal(6, (int)run["creatures"]);
            Assert.Equal(3, (int)Ok("load_test")["state"]);
            Assert.True((bool)Ok("load_test", new { clear = true })["cleared"]);
            Assert.Equal(0, (int)Ok("load_test")["state"]);
        }

        [Fact]
        public void OrphanSweepRemovesAnEventCreatureNoEventKnowsAndKeepsBuiltAndUntaggedOnes()
        {
            JToken plant = _realm.Server.Send("orphan_plant", new { x = 40f, z = 40f });
            JToken sweep = null;
            Assert.True(GameHost.Until(() => (bool)(sweep = Ok("orphans", new { run = true, dryRun = false }))["done"]), GameHost.LastSeen);
            string[] found = sweep["found"].Select(f => (string)f["id"]).ToArray();
            Assert.Contains((string)plant["main"], found);
            Assert.DoesNotContain((string)plant["child"], found);
            Assert.DoesNotContain((string)plant["untagged"], found);
            Assert.Equal("worldevent", (string)sweep["found"].Single(f => (string)f["id"] == (string)plant["main"])["what"]);
            Assert.True((int)sweep["removed"] >= 1, sweep.ToString());
            Assert.True(GameHost.Until(() => (bool)(sweep = Ok("orphans", new { run = true }))["done"]), GameHost.LastSeen);
            Assert.DoesNotContain((string)plant["main"], sweep["found"].Select(f => (string)f["id"]));
        }

        [Fact]
        public void StaffCensusCountsRetiredStavesLyingInTheWorld()
        {
            // Three retired staves (StaffShield) lie in the world.
            _realm.Server.Send("orphan_plant", new { x = -40f, z = -40f, prefab = "StaffShield" });
            JToken census = null;
            Assert.True(GameHost.Until(() => (census = Ok("staff_census", new { fresh = true }))["byPrefab"] != null), GameHost.LastSeen);
            Assert.True((bool)census["ok"], census.ToString());
            Assert.Equal(3, (int)census["world"]["ground"]["StaffShield"]);
            Assert.Equal(3, (int)census["byPrefab"]["StaffShield"]);
        }

        [Fact]
        public void ZoneResetNeedsMaintenanceAndTheWorldsNameThenResetsTheZonesItsDryRunListed()
        {
            JToken pregen = Ok("pregen", new { radius = 300 });
            Assert.True(GameHost.Until(() => !(bool)(pregen = Ok("pregen"))["running"]), GameHost.LastSeen);
            var options = new { keepRadius = 100, campMargin = 0, systemMargin = 0 };
            JToken dry = null;
            Assert.True(GameHost.Until(() => (dry = Ok("zone_reset", new { dryRun = true, options.keepRadius, options.campMargin, options.systemMargin }))["dryRun"] != null), GameHost.LastSeen);
            int zones = (int)dry["removable"]["generatedZones"];
            Assert.True(zones > 0, dry.ToString());
            JObject wrong = _realm.Admin("zone_reset", new { dryRun = false, confirm = "WrongWorld", options.keepRadius, options.campMargin, options.systemMargin });
            Assert.Equal("confirm must be the world's name (Dedicated)", (string)wrong["error"]);
            JObject closed = _realm.Admin("zone_reset", new { dryRun = false, confirm = "Dedicated", options.keepRadius, options.campMargin, options.systemMargin });
            Assert.StartsWith("maintenance is off", (string)closed["error"]);
            Ok("maintenance", new { on = true, warnSeconds = 0 });
            try
            {
                Ok("zone_reset", new { dryRun = false, confirm = "Dedicated", options.keepRadius, options.campMargin, options.systemMargin });
                JToken status = null;
                Assert.True(GameHost.Until(() => !(bool)(status = Ok("zone_reset"))["running"], 120_000), GameHost.LastSeen);
                Assert.Equal("done", (string)status["phase"]);
                Assert.Equal(zones, (int)status["done"] + (int)status["skipped"]);
                Assert.True(_realm.Server.WaitForLog("Zone reset: done: " + status["done"] + " zones"), GameHost.LastSeen);
            }
            finally { Ok("maintenance", new { on = false }); }
        }
    }
}
