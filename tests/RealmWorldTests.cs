using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The dedicated server's world jobs (Plugin.Tick's dedicated list): map overlays and pings,
    /// vehicle access, server simulation, lean mode, spread save, world refresh, terrain guard,
    /// fall guard and the world map image, on one realm server started behind the licence check
    /// (RealmServer) with its joined player, driven through the bridges and the Admin API.
    /// </summary>
    public class RealmWorldTests : IClassFixture<RealmServer>
    {
        private readonly RealmServer _realm;

        public RealmWorldTests(RealmServer realm) => _realm = realm;

        private GameHost Server => _realm.Server;
        private GameHost Player => _realm.Player;

        [Fact]
        public void MapOverlaySendsThePlayerItsOwnWardAndShip()
        {
            Player.Send("world_place", new { prefab = "guard_stone", distance = 4 });
            Player.Send("world_place", new { prefab = "Karve", distance = 12 });
            // The server sends each player its own pins every 5 s (kind 0 = wards, kind 2 = ships).
            JToken map = null;
            Assert.True(GameHost.Until(() => (map = Player.Send("map_overlay"))["owned"].Any(o => (string)o["Label"] == "Ward (off)")
                && map["vehicles"].Any(o => (string)o["Label"] == "Karve - Private"), 30_000), "map_overlay: " + map);
            Assert.Empty(map["allies"]);
        }

        [Fact]
        public void VehicleAccessIsDecidedByTheServerFromTheOwnersSettings()
        {
            string cart = (string)Player.Send("world_place", new { prefab = "Cart", distance = 8 })["zdo"];
            JObject check = null;
            // The realm learns the cart and its owner from the world; a stranger may not take a private cart.
            Assert.True(GameHost.Until(() => (bool)(check = Server.Request("vehicle_server_check", new { zdo = cart, name = "Bob", use = "Attach" }))["ok"]
                && (string)check["result"]["refusal"] == "This Cart is private (Astrid's)."), "check: " + check);

            Player.Send("vehicle_access_set", new { nearest = "cart", mode = "Public", names = new[] { "Nobody" } });
            JToken key = null;
            Assert.True(GameHost.Until(() => (string)(key = Player.Send("vehicle_key"))["message"] == "Saved. No character here is called Nobody."),
                "vehicle_key: " + key);
            JToken now = Server.Send("vehicle_server_check", new { zdo = cart, name = "Bob", use = "Attach" });
            Assert.True((bool)now["allowed"], now.ToString());
            Assert.Equal("Public", (string)now["state"]["mode"]);
            Assert.Empty(now["state"]["names"]);
        }

        [Fact]
        public void ServerSimulationBuildsTheCreaturesAroundThePlayer()
        {
            // A dedicated server builds no objects of its own; its simulation builds those near its players.
            string boar = (string)Player.Send("spawn", new { prefab = "Boar", distance = 6 })["zdo"];
            JToken seen = null;
            Assert.True(GameHost.Until(() => (bool)(seen = Server.Send("zdo_exists", new { zdo = boar }))["live"]), "zdo_exists: " + seen);
            JToken status = Server.Send("sim_status");
            Assert.Equal(RealmServer.Character, (string)status["peers"].Single()["name"]);
            Assert.True((int)status["wouldBuild"] > 0, status.ToString());
        }

        [Fact]
        public void LeanModeShedsLoadWhenFramesAreSlow()
        {
            JToken lean = Server.Send("lean_status");
            Assert.True((bool)lean["active"], lean.ToString());
            float range = (float)lean["aiRange"], interval = (float)lean["aiInterval"];
            try
            {
                // A frame p95 of 26 ms (above 80 % of the 28 ms slow mark, under 110 %) asks for shed level 1:
                // it climbs there after 4 s, or comes down there 20 s a level from slow start-up frames.
                Server.Send("lean_set", new { framePressure = 26 });
                Assert.True(GameHost.Until(() => (int)(lean = Server.Send("lean_status"))["shedLevel"] == 1, 90_000), "lean_status: " + lean);
                Assert.Equal(range * 1.5f, (float)lean["effectiveAiRange"], 2);
                Assert.Equal(interval * 1.5f, (float)lean["effectiveAiInterval"], 2);
                Assert.Equal((int)lean["pathBudget"] - 1, (int)lean["effectivePathSearches"]);
            }
            finally { Server.Send("lean_set", new { framePressure = -1 }); }
        }
    }
}
