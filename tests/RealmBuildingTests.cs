using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The realm server of <see cref="RealmBuildingTests"/>: VIP perks apply ([VIP] NonCommercialMode = false).
    /// </summary>
    public sealed class VipRealm : RealmServer
    {
        public VipRealm() : base("[VIP]\n\nNonCommercialMode = false\n") { }
    }

    /// <summary>
    /// Realm-only jobs of building, travel and the realm's watch over its players (run notes:
    /// map-travel-building-world.md, ui-admin-anticheat-automation.md), on one dedicated realm with "Astrid".
    /// </summary>
    public class RealmBuildingTests : IClassFixture<VipRealm>
    {
        private readonly VipRealm _realm;

        public RealmBuildingTests(VipRealm realm) => _realm = realm;

        private GameHost Server => _realm.Server;
        private GameHost Player => _realm.Player;

        [Fact]
        public void StuckMovesTheStillPlayerToTheNearestCamp()
        {
            Windows.Lines(Player, "/stuck");
            Assert.True(Server.WaitForLog("Stuck: " + RealmServer.Character + " moved to Meadows Camp at "), Server.Log);
            // The player is told in the middle of the screen (the plug-in's notices).
            Assert.True(GameHost.Until(() => Player.Send("messages").Any(m => (string)m == "Moved to Meadows Camp.")), GameHost.LastSeen);
        }

        [Fact]
        public void VipExtrasRaiseThePlayersWardAndPortalLimits()
        {
            JObject set = _realm.Admin("vip_set", new { name = RealmServer.Character, extraWards = 2, extraPortals = 3 });
            Assert.True((bool)set["ok"], set.ToString());
            JToken territory = _realm.Admin("territory", new { name = RealmServer.Character })["result"];
            Assert.Equal(5, (int)territory["allowedWards"]);
            Assert.Equal(6, (int)territory["allowedPortals"]);
            JToken state = null;
            Assert.True(GameHost.Until(() => (int)(state = Player.Send("territory_state", new { refresh = true }))["maxWards"] == 5),
                "territory_state: " + state);
            Assert.Equal(6, (int)state["maxPortals"]);
        }

        [Fact]
        public void APieceOutsideAnyWardIsWarnedAbout()
        {
            Player.Send("give", new { prefab = "Hammer" });
            Assert.True((bool)Player.Send("equip", new { prefab = "Hammer" })["equipped"]);
            try
            {
                Player.Send("piece_select", new { prefab = "wood_floor" });
                JToken state = null;
                Assert.True(GameHost.Until(() => (bool)(state = Player.Send("unwarded_state")["state"])["shown"]), "unwarded_state: " + state);
                Assert.Equal("Outside your ward", (string)state["title"]);
                Assert.False((bool)state["protected_"]);
            }
            finally { Player.Send("unequip", new { prefab = "Hammer" }); }
        }

        [Fact]
        public void ADroppedStackIsWrittenToTheItemAudit()
        {
            Player.Send("give", new { prefab = "Resin", count = 13 });
            Assert.True((bool)Player.Send("item_drop", new { prefab = "Resin" })["Thrown"]);
            JToken audit = null;
            Assert.True(GameHost.Until(() => (audit = _realm.Admin("item_audit", new { name = RealmServer.Character })["result"])["lines"]
                .Any(l => (string)l["k"] == "drop" && (string)l["p"] == "Resin" && (int)l["n"] == 13)), "item_audit: " + audit);
        }

        [Fact]
        public void AWorldSaveIsCountedBySaveIntegrity()
        {
            int before = (int)_realm.Admin("save_integrity")["result"]["saves"]["completed"];
            JToken started = null, status = null;
            Assert.True(GameHost.Until(() => (bool)(started = _realm.Admin("save")["result"])["started"]), "save: " + started);
            Assert.True(GameHost.Until(() => (int)(status = _realm.Admin("save_integrity")["result"])["saves"]["completed"] > before),
                "save_integrity: " + status);
            Assert.Equal(0, (int)status["saves"]["failed"]);
        }

        [Fact]
        public void ABugReportSentByThePlayerReachesTheRealm()
        {
            Windows.Lines(Player, "/bug");
            Assert.True(GameHost.Until(() => (bool)Player.Send("bug_state")["open"]), GameHost.LastSeen);
            Player.Send("bug_send", new { title = "Wolves walk through my wall", text = "Near the camp, twice." });
            JToken bugs = null;
            Assert.True(GameHost.Until(() => (bugs = _realm.Admin("bugs")["result"])["reports"]
                .Any(b => b.ToString().Contains("Wolves walk through my wall"))), "bugs: " + bugs);
        }

        [Fact]
        public void AltGOpensTheAccessPanelOfTheOwnersCart()
        {
            string cart = (string)Player.Send("world_place", new { prefab = "Cart", distance = 3 })["zdo"];
            try
            {
                // The key works on the ship or cart the player looks at or stands beside, once the realm has named its owner.
                Assert.True(GameHost.Until(() => (string)Player.Send("vehicle_key")["targeting"] == cart
                    && (string)Player.Send("vehicle_access_get", new { zdo = cart })["owner"] == RealmServer.Character), GameHost.LastSeen);
                Player.Send("close");   // the realm's welcome windows take the keys while open
                Player.Type("key LeftAlt+G");
                string text = Windows.Text(Player, "VehiclePanel", "CART ACCESS");
                Assert.Contains("Who may use your cart", text);
            }
            finally
            {
                Player.Send("vehicle_panel", new { close = true });
                Player.Send("world_remove", new { zdo = cart });
            }
        }

        [Fact]
        public void ACrashLeftByTheLastRunIsOfferedAndSentAsABugReport()
        {
            // The game leaves its crash folders in the temporary folder: this player's own, so that no other host sees it.
            string temp = Path.Combine(Path.GetTempPath(), "vmmo-crash-" + Guid.NewGuid().ToString("N"));
            string crash = Path.Combine(temp, "valheim", "Crashes", "Crash_2026-12-18_20-00-00");
            Directory.CreateDirectory(crash);
            File.WriteAllText(Path.Combine(crash, "error.log"), "NullReferenceException in the last run\n");
            try
            {
                using (GameHost cara = GameHost.StartWithEnvironment(new Dictionary<string, string> { ["TMPDIR"] = temp }, "", null,
                    "-mmojoin", "127.0.0.1:" + _realm.GamePort, "Cara", "-mmochar", "Cara:warrior"))
                {
                    Assert.True(GameHost.Until(() => cara.Poll("status")?["self"]?.Type == JTokenType.Object, 180_000), "Cara is not in the realm\n" + cara.Log);
                    // Asked once the player has been in the world for 20 s.
                    Assert.True(cara.WaitForLog("Crash reports: found Crash_2026-12-18_20-00-00, asking the player"), GameHost.LastSeen);
                    cara.Send("ui_click", new { label = "Send report" });
                    JToken bugs = null;
                    Assert.True(GameHost.Until(() => (bugs = _realm.Admin("bugs")["result"])["reports"]
                        .Any(b => b.ToString().Contains("Crash to desktop "))), "bugs: " + bugs);
                }
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void AWardOnTheRealmIsJournalledByTheWardTerrainGuard()
        {
            // A spot near the world's middle in no camp or other no-build area.
            float[] spot = new[] { 40f, 55f, 70f }.SelectMany(r => Enumerable.Range(0, 8).Select(i => new[] { r * (float)Math.Cos(i * Math.PI / 4), r * (float)Math.Sin(i * Math.PI / 4) }))
                .First(p => Player.Send("nobuild", new { x = p[0], z = p[1] })["area"].Type == JTokenType.Null);
            Player.Send("teleport", new { x = spot[0], z = spot[1] });
            Assert.True(GameHost.Until(() => Math.Abs((float)Player.Send("status")["self"]["pos"][0] - spot[0]) < 1.5), GameHost.LastSeen);
            string ward = (string)Player.Send("world_place", new { prefab = "guard_stone", distance = 3 })["zdo"];
            try
            {
                Player.Send("world_interact", new { zdo = ward });   // switches the ward on, as E does
                JToken status = null;
                Assert.True(GameHost.Until(() => (status = Server.Send("ward_terrain_scan"))["list"] is JArray list
                    && list.Any(w => Math.Abs((int)w["x"] - spot[0]) < 6 && Math.Abs((int)w["z"] - spot[1]) < 6)), "ward_terrain_scan: " + status);
                Assert.True((bool)status["registered"], status.ToString());
            }
            finally { Player.Send("world_remove", new { zdo = ward }); }
        }

        [Fact]
        public void TheRealmFindsEachZonesTerrainCompiler()
        {
            // The player tills the ground: the zone's terrain compiler is made and reaches the realm, whose terrain safety
            // finds it.
            JToken at = Player.Send("status")["self"]["pos"];
            float x = (float)at[0] + 6f, z = (float)at[2] + 6f;
            Player.Send("terrain_op", new { piece = "cultivate_v2", x, z });
            JToken near = null;
            Assert.True(GameHost.Until(() => (near = Server.Send("zdos_near", new { x, z, r = 64 })).Any(o => (string)o["prefab"] == "_TerrainCompiler")),
                "the server's objects there: " + near);
            int found = (int)Server.Send("terrain_dupes")["found"];
            Assert.True(found >= 1);
            // The server digs in the middle of a zone 4 zones off, which has none yet: it makes that zone's compiler.
            float zx = (float)Math.Round(x / 64f) * 64f + 256f, zz = (float)Math.Round(z / 64f) * 64f;
            Assert.Matches(@"^\d+ raised/dug vertices \(max 1\.00 m\), 0 painted, 1 compilers$",
                (string)Server.Send("ward_terrain_dig", new { x = zx, z = zz, r = 2, depth = 1 }));
            JToken dupes = Server.Send("terrain_dupes");
            Assert.Equal(found + 1, (int)dupes["found"]);
            Assert.Empty(dupes["zones"]);
        }
    }
}
