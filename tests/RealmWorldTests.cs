using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The dedicated server's world jobs (Plugin.Tick's dedicated list): map overlays and pings,
    /// vehicle access, server simulation, lean mode, spread save, world refresh, terrain guard,
    /// fall guard and the world map image, chest names, the valuables market and deliveries, on one realm server started behind the licence check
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
                && map["vehicles"].Any(o => (string)o["Label"] == "Karve - Private")), "map_overlay: " + map);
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

        [Fact]
        public void SpreadSaveCopiesTheWorldOverFramesAndTheSaveThreadWritesIt()
        {
            Server.Send("save_set", new { spread = true });
            Assert.Equal(40, (int)Server.Send("save_probe", new { op = "create", n = 40, tag = "spread" })["probes"]);
            int saves = (int)Server.Send("save_status")["saves"];
            Server.Send("save_now");
            JToken status = null;
            Assert.True(GameHost.Until(() => (int)(status = Server.Send("save_status"))["saves"] > saves
                && status["lastSave"].Type == JTokenType.Object && (bool)status["lastSave"]["done"] && (string)status["phase"] == "Idle", 60_000), "save_status: " + status);
            Assert.Equal(0, (int)status["fallbacks"]);
            Assert.Equal(0, (int)status["cancelled"]);
            // The copy held the 40 probes (persistent objects) and the save thread wrote them.
            Assert.True((int)status["lastInstall"]["objects"] >= 40, status.ToString());
            Assert.True((int)status["lastSave"]["objects"] >= 40, status.ToString());
            Assert.False((bool)status["lastSave"]["failed"]);
        }

        [Fact]
        public void TheWorldMapImageIsRenderedByBiomeAndServedByTheAdminApi()
        {
            JObject reply = null;
            Assert.True(GameHost.Until(() => (bool)(reply = _realm.Admin("world_map_image"))["result"]?["Ready"] == true, 90_000),
                "world_map_image: " + reply?.ToString().Substring(0, Math.Min(300, reply.ToString().Length)));
            byte[] png = Convert.FromBase64String((string)reply["result"]["Png"]);
            Assert.Equal((int)Player.Send("status")["worldSeed"], (int)reply["result"]["seed"]);
            // 1024 x 1024 RGB, 24 m a pixel: the middle is the Meadows at the world's centre, a corner the sea.
            Assert.Equal(new byte[] { 0x7c, 0xb3, 0x42 }, Pixel(png, 512, 512));
            Assert.Equal(new byte[] { 0x1f, 0x4e, 0x79 }, Pixel(png, 0, 0));
        }

        /// <summary>Asks the realm once to rename a chest; true when the reply reached the player's chat.</summary>
        private bool Renamed(string zdo, string name, string reply)
        {
            Player.Send("chestname_rename", new { zdo, name });
            // The realm takes one rename every 2 s; a chest placed a moment ago may not be known to it yet.
            return Player.WaitForLog(reply, 3000);
        }

        [Fact]
        public void TheBuilderRenamesAChestAndTheRealmCleansTheName()
        {
            Server.Send("chestname_set", new { on = true });
            string near = (string)Player.Send("world_place", new { prefab = "piece_chest_wood", distance = 3 })["zdo"];
            Assert.True(GameHost.Until(() => Renamed(near, "<b>Tin</b> & Copper!!", "The chest is now called \"Tin Copper\"."), 60_000),
                Player.Log);
            Assert.True(GameHost.Until(() => (string)Player.Send("chestname_get", new { zdo = near })["name"] == "Tin Copper"),
                Player.Send("chestname_get", new { zdo = near }).ToString());
            JToken at = Player.Send("world_object", new { zdo = near })["pos"];
            string far = null;
            int turn = 0;
            Assert.True(GameHost.Until(() =>
            {
                // The realm takes down a chest that stands on a road; the next one goes a quarter turn round.
                if (far == null || !(bool)Player.Request("world_object", new { zdo = far })["ok"])
                    far = (string)Player.Send("world_place", new { prefab = "piece_chest_wood",
                        x = (float)at[0] + 30f * (float)Math.Cos(turn * Math.PI / 2), z = (float)at[2] + 30f * (float)Math.Sin(turn++ * Math.PI / 2) })["zdo"];
                return Renamed(far, "Ore box", "You are too far from that chest.");
            }, 60_000), Player.Log);
            Assert.True(GameHost.Until(() => Renamed(near, "", "The chest's name is cleared."), 60_000), Player.Log);
        }

        [Fact]
        public void ValuablesAreSoldToTheRealmForCopperAndOtherItemsAreNot()
        {
            Player.Send("vm_give", new { prefab = "Amber", count = 5 });
            JToken sold = Player.Send("vm_sell", new { prefab = "Amber", count = 3 });
            Assert.Equal(JTokenType.Null, sold["reply"].Type);
            long paid = (long)sold["beforeGold"] + (long)sold["quoted"];
            Assert.True((long)sold["quoted"] > 0, sold.ToString());
            // The realm pays through the player's delivery journal.
            Assert.True(GameHost.Until(() => (long)Player.Send("status")["self"]["gold"] == paid, 60_000), "gold " + Player.Send("status")["self"]["gold"]);
            Assert.Equal(2, Player.Send("inventory").Where(i => (string)i["prefab"] == "Amber").Sum(i => (int)i["stack"]));
            Assert.True(Player.WaitForLog($"Sold 3x Amber for {(long)sold["quoted"]}c"), Player.Log);
            Player.Send("give", new { prefab = "Wood", count = 3 });
            Assert.Equal("not a valuable", (string)Player.Send("vm_sell", new { prefab = "Wood" })["reply"]);
        }

        [Fact]
        public void ADeliveryReachesTheStoredCharactersBagsAndPurse()
        {
            long gold = (long)Player.Send("status")["self"]["gold"];
            int stone = Player.Send("inventory").Where(i => (string)i["prefab"] == "Stone").Sum(i => (int)i["stack"]);
            string id = (string)Server.Send("delivery_give", new { name = RealmServer.Character, prefab = "Stone", count = 7, gold = 120 })["id"];
            JToken state = null;
            Assert.True(GameHost.Until(() => (state = Server.Send("delivery_state", new { name = RealmServer.Character }))["acknowledged"]
                .Any(a => (string)a["Id"] == id), 60_000), "delivery_state: " + state);
            Assert.Equal(gold + 120, (long)Player.Send("status")["self"]["gold"]);
            Assert.Equal(stone + 7, Player.Send("inventory").Where(i => (string)i["prefab"] == "Stone").Sum(i => (int)i["stack"]));
            Assert.Contains("no journal for Nobody", (string)Server.Request("delivery_give", new { name = "Nobody", gold = 1 })["error"]);
        }

        /// <summary>One RGB pixel of an 8-bit RGB PNG whose rows are unfiltered.</summary>
        private static byte[] Pixel(byte[] png, int x, int y)
        {
            int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            Assert.Equal(1024, width);
            var data = new MemoryStream();
            for (int at = 8; at < png.Length;)
            {
                int length = (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
                if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") data.Write(png, at + 8, length);
                at += 12 + length;
            }
            data.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(data, CompressionMode.Decompress)) z.CopyTo(raw);
            int row = 1 + width * 3;
            return raw.ToArray().Skip(y * row + 1 + x * 3).Take(3).ToArray();
        }
    }
}
