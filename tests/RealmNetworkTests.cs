using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that need the realm to pass the players' world on to each other: the other player's body
    /// (inspect, trade, a said line), objects one places (a cart, a chest), creatures the server runs (level sync),
    /// admin-only settings, a shared chest, a ship's helm, a race and a rune stone. Astrid (warrior) and Bjorn (runeguard) on a
    /// dedicated realm with default settings.
    /// </summary>
    public class RealmNetworkTests : IClassFixture<RealmTwoPlayers>
    {
        private readonly RealmTwoPlayers _two;
        private GameHost Astrid => _two.Astrid;
        private GameHost Bjorn => _two.Bjorn;
        private string Logs => Astrid.Log + "\n---- Bjorn\n" + Bjorn.Log + "\n---- server\n" + _two.Realm.Server.Log;

        public RealmNetworkTests(RealmTwoPlayers two) => _two = two;

        /// <summary>Bjorn stands 2 m from Astrid.</summary>
        private void Beside()
        {
            JToken at = Astrid.Send("status")["self"]["pos"];
            Bjorn.Send("teleport", new { x = (float)at[0] + 2f, z = (float)at[2] });
        }

        [Fact]
        public void InspectAndTradeReachThePlayerBeside()
        {
            Beside();
            JToken seen = null;
            Assert.True(GameHost.Until(() =>
            {
                Astrid.Console("/inspect Bjorn");
                seen = Astrid.Send("inspect_state");
                return seen["data"] is JObject d && (string)d["name"] == "Bjorn";
            }, 60_000), seen + "\n" + Logs);
            int mark = Bjorn.Log.Length;
            Astrid.Console("/trade Bjorn");
            Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("Astrid wants to trade with you.", mark, StringComparison.Ordinal) >= 0, 60_000), Logs);
        }

        [Fact]
        public void ASaidLineReachesThePlayerBesideButNotFarOffNorFromAMutedPlayer()
        {
            int mark = Bjorn.Log.Length;
            bool Heard(string line) => Bjorn.Log.IndexOf(line, mark, StringComparison.Ordinal) >= 0;
            // Astrid says it again until Bjorn's game has her where she stands; a whisper, which the realm passes on after
            // what she said before it, shows that an unheard line has come and gone.
            void SayUntilHeard(string text) => Assert.True(GameHost.Until(() =>
            {
                Astrid.Console("/say " + text);
                return GameHost.Until(() => Heard("Astrid: " + text), 3_000);
            }), Logs);
            Beside();
            SayUntilHeard("close by");

            JToken at = Astrid.Send("status")["self"]["pos"];
            Bjorn.Send("teleport", new { x = (float)at[0] + 40f, z = (float)at[2] });
            Assert.True(GameHost.Until(() => Math.Abs((float)Bjorn.Send("status")["self"]["pos"][0] - (float)at[0] - 40f) < 1f), GameHost.LastSeen);
            Astrid.Console("/say far off");
            Astrid.Console("/w Bjorn after far off");
            Assert.True(GameHost.Until(() => Heard("after far off")), Logs);
            Assert.False(Heard("Astrid: far off"), Bjorn.Log);

            Beside();
            Assert.Equal("Astrid is muted for 5 minute(s).", (string)_two.Realm.Admin("chat_mute", new { name = "Astrid", minutes = 5 })["result"]["text"]);
            try
            {
                Astrid.Console("/say while muted");
                Astrid.Console("/w Bjorn muted whisper");
                Assert.True(Astrid.WaitForLog("You are muted for 5 more minute(s)."), Astrid.Log);
            }
            finally { _two.Realm.Admin("chat_mute", new { name = "Astrid", minutes = 0 }); }
            SayUntilHeard("unmuted");
            Assert.False(Heard("while muted"), Bjorn.Log);
        }

        [Fact]
        public void ACartOnePlayerPlacesIsSeenByTheOther()
        {
            Beside();
            string zdo = (string)Astrid.Send("world_place", new { prefab = "Cart" })["zdo"];
            JObject seen = null;
            Assert.True(GameHost.Until(() => (bool)(seen = Bjorn.Request("world_object", new { zdo }))["ok"], 60_000),
                seen + "\nAstrid's game: " + Astrid.Request("world_object", new { zdo }) + "\n" + Logs);
            Assert.Equal("Cart", (string)seen["result"]["prefab"]);
        }

        [Fact]
        public void LevelSyncCountsAFightBesideALowerPartyMember()
        {
            var both = new[] { "Astrid", "Bjorn" };
            string[] PartyOf(GameHost h) => ((h.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();
            if (!PartyOf(Bjorn).SequenceEqual(both))
            {
                int mark = Bjorn.Log.Length;
                Assert.True(GameHost.Until(() => Astrid.Console("/invite Bjorn").Contains("Invited Bjorn"), 60_000), Logs);
                Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("invited you to a party", mark, StringComparison.Ordinal) >= 0, 60_000), Bjorn.Log);
                Bjorn.Console("/accept");
                Assert.True(GameHost.Until(() => PartyOf(Astrid).SequenceEqual(both) && PartyOf(Bjorn).SequenceEqual(both), 60_000), Logs);
            }
            // At the start camp, where the realm runs the creatures (its guards fight them); elsewhere the
            // default [Server] BalancedAreaCreatures hands an area's creatures to a player's game.
            JToken camp = Astrid.Send("camps")[0];
            Astrid.Send("teleport", new { x = (float)camp["x"] + 6f, z = (float)camp["z"] + 6f });
            Beside();
            Bjorn.Console("devcommands");
            Assert.Contains("Level set to 20", Bjorn.Console("mmo_setlevel 20"));
            // The realm syncs by the level of Bjorn's stored character: it trusts his next save.
            Assert.True(SavedAtLevel(20), Logs);
            try
            {
                // A boar beside the two; the server runs it once it has it, and then counts Bjorn's hits.
                string boar = (string)Bjorn.Send("world_place", new { prefab = "Boar", distance = 3f })["zdo"];
                JToken state = null;
                Assert.True(GameHost.Until(() =>
                {
                    Bjorn.Request("world_hit", new { zdo = boar, damage = 1f });
                    System.Threading.Thread.Sleep(1000);
                    state = Bjorn.Send("levelsync_state");
                    return (bool)state["synced"];
                }, 90_000), state + "\n" + _two.Realm.Server.Send("levelsync_server") + "\n" + Logs);
                Assert.Equal("carry", (string)state["target"]["Kind"]);
                Assert.True((int)state["combatLevel"] < 20, state.ToString());
            }
            finally
            {
                Bjorn.Console("mmo_setlevel 1");
                SavedAtLevel(1);
            }
        }

        /// <summary>The realm trusts Bjorn's next save, he saves, and his stored character reaches that level.</summary>
        private bool SavedAtLevel(int level)
        {
            _two.Realm.Server.Send("char_trust", new { name = RealmTwoPlayers.Second });
            Bjorn.Send("char_save");
            return GameHost.Until(() => (int)((JArray)_two.Realm.Server.Send("char_records")).First(r => (string)r["Name"] == RealmTwoPlayers.Second)["Level"] == level, 60_000);
        }

        [Fact]
        public void AnAdminOnlySettingTheAdminChangesReachesTheClient()
        {
            try
            {
                JObject set = _two.Realm.Admin("config_set", new { section = "Loot", key = "ServerRolls", value = "true" });
                Assert.True((bool)set["ok"], set.ToString());
                JToken loot = null;
                Assert.True(GameHost.Until(() => (bool)(loot = Astrid.Send("serverloot_enable"))["enabled"], 60_000), loot + "\n" + Logs);
            }
            finally
            {
                _two.Realm.Admin("config_set", new { section = "Loot", key = "ServerRolls", value = "false" });
            }
        }

        [Fact]
        public void AChestTheOtherPlacedOpensInTheWindowAndPutSimilarFillsIt()
        {
            Beside();
            string chest = (string)Bjorn.Send("world_place", new { prefab = "piece_chest_wood", distance = 1f })["zdo"];
            Astrid.Send("give", new { prefab = "Wood", count = 7 });
            JToken open = null;
            Assert.True(GameHost.Until(() =>
            {
                if (Astrid.Request("world_interact", new { zdo = chest })["ok"].Value<bool>()) System.Threading.Thread.Sleep(1000);
                return (bool)(open = Astrid.Send("world_container"))["open"];
            }, 60_000), open + "\n" + Logs);
            Assert.Equal(chest, (string)open["zdo"]);
            Astrid.Send("world_container_put", new { prefab = "Wood" });
            Astrid.Send("give", new { prefab = "Wood", count = 5 });
            Assert.Equal("ok", (string)Astrid.Send("chest_similar", new { mode = "put" })["outcome"]);
            Assert.Equal(12, (int)Astrid.Send("world_container")["items"].Single(i => (string)i["prefab"] == "Wood")["stack"]);
            Astrid.Send("close");
            JToken after = null;
            Assert.True(GameHost.Until(() => !(bool)(after = Astrid.Send("world_object", new { zdo = chest }))["inUse"], 60_000), after.ToString());
        }

        [Fact]
        public void ASharedChestOpensForBothAndWhatOnePutsTheOtherTakes()
        {
            JObject on = _two.Realm.Admin("config_set", new { section = "SharedChests", key = "Enabled", value = "true" });
            Assert.True((bool)on["ok"], on.ToString());
            try
            {
                Beside();
                string chest = (string)Astrid.Send("world_place", new { prefab = "piece_chest_wood", distance = 1f })["zdo"];
                Astrid.Send("give", new { prefab = "Wood", count = 7 });
                Astrid.Request("world_interact", new { zdo = chest });
                Assert.True(GameHost.Until(() => (bool)Astrid.Send("world_container")["open"], 60_000), Logs);
                Astrid.Send("close");
                // The realm takes the chest from the builder's game once she no longer uses it.
                JToken held = null;
                Assert.True(GameHost.Until(() => (bool)(held = Astrid.Send("world_object", new { zdo = chest }))["serverOwned"], 60_000), held + "\n" + Logs);
                JToken OpenFor(GameHost h)
                {
                    JToken open = null, state = null;
                    Assert.True(GameHost.Until(() =>
                    {
                        if (h.Request("world_interact", new { zdo = chest })["ok"].Value<bool>()) System.Threading.Thread.Sleep(1000);
                        open = h.Send("world_container");
                        state = h.Send("sc_state");
                        return (bool)open["open"] && state.ToString().Contains(chest);
                    }, 60_000), open + "\n" + state + "\n" + Logs);
                    return open;
                }
                OpenFor(Astrid);
                OpenFor(Bjorn);
                Astrid.Send("world_container_put", new { prefab = "Wood" });
                JToken seen = null;
                Assert.True(GameHost.Until(() => (seen = Bjorn.Send("world_container"))["items"].Any(i => (string)i["prefab"] == "Wood" && (int)i["stack"] == 7), 60_000), seen + "\n" + Logs);
                int WoodOf(JToken state) => (int?)state["Bags"]?["Wood"] ?? 0;
                int had = WoodOf(Bjorn.Send("sc_state"));
                Bjorn.Send("world_container_take", new { prefab = "Wood" });
                JToken after = null;
                Assert.True(GameHost.Until(() => WoodOf(after = Bjorn.Send("sc_state")) == had + 7
                    && !Astrid.Send("world_container")["items"].Any(i => (string)i["prefab"] == "Wood"), 60_000), after + "\n" + Logs);
            }
            finally
            {
                Astrid.Send("close");
                Bjorn.Send("close");
                _two.Realm.Admin("config_set", new { section = "SharedChests", key = "Enabled", value = "false" });
            }
        }

        [Fact]
        public void ANoviceSailorTakesAKarvesHelm()
        {
            _two.Realm.Server.Send("sail_grant", new { name = RealmServer.Character, tier = 1 });
            JToken water = Astrid.Send("world_find_water");
            float x = (float)water["x"], z = (float)water["z"];
            Astrid.Send("teleport", new { x = x - 4f * (float)water["ox"], z = z - 4f * (float)water["oz"] });
            string karve = (string)Astrid.Send("world_place", new { prefab = "Karve", x, z, y = (float)water["waterY"] })["zdo"];
            JToken ship = null;
            // Until the realm hears where Astrid now stands, it may tell her game to drop the new ship as out of her
            // area, and send it again a moment later: a take that finds no ship is tried again.
            Assert.True(GameHost.Until(() =>
            {
                ship = Astrid.Request("ship", new { zdo = karve, op = "take" });
                return GameHost.Until(() => (ship = Astrid.Poll("ship", new { zdo = karve })) != null && (bool)ship["attached"], 5_000);
            }, 60_000), ship + "\n" + Logs);
            JToken info = null;
            Assert.True(GameHost.Until(() => (info = (Astrid.Request("sail_ship", new { zdo = karve }) as JObject)?["result"]) is JObject
                && (long)info["user"] != 0), info + "\n" + Logs);
            // The order goes to the ship's owner (Astrid's game, or the realm once it has taken the ship): from Stop forward is Slow.
            Astrid.Send("ship", new { zdo = karve, op = "forward" });
            Assert.True(GameHost.Until(() => new[] { Astrid, _two.Realm.Server }.Any(h =>
                h.Request("sail_ship", new { zdo = karve }) is JObject r && (bool)r["ok"] && (bool)r["result"]["owner"]
                && (string)(info = r["result"])["setting"] == "Slow"), 60_000), info + "\n" + Logs);
            // At the helm she pushes off and calls a rowing burst (typed again past her game's cooldowns, should the ship
            // change owner on the way): the owner names her its captain and counts one of each.
            Assert.True(GameHost.Until(() =>
            {
                Astrid.Console("/sail push");
                Astrid.Console("/sail burst");
                return new[] { Astrid, _two.Realm.Server }.Any(h => h.Request("sail_ship", new { zdo = karve }) is JObject r && (bool)r["ok"]
                    && (string)(info = r["result"])["skipper"]["captain"] == RealmServer.Character
                    && (int)info["skipper"]["nudges"] == 1 && (int)info["skipper"]["bursts"] == 1);
            }, 60_000), info + "\n" + Logs);
            Astrid.Send("sail_release");
        }

        [Fact]
        public void ANoviceSailorSailsARaceCourse()
        {
            GameHost server = _two.Realm.Server;
            server.Send("sail_grant", new { name = RealmServer.Character, tier = 1 });
            JToken[] points = server.Send("race_courses").First(c => (string)c["id"] == "meadows_sprint")["points"].ToArray();
            // The stand-in boat has no sail force: the race's own hop carries it buoy to buoy, past the speed check.
            server.Send("race_test", new { countdown = 2f, speedcheck = false });
            try
            {
                JToken open = null;
                Assert.True(GameHost.Until(() => (open = Astrid.Send("race_open", new { course = "meadows_sprint" }))["status"].Type == JTokenType.Null, 60_000), open.ToString());
                JToken race = null;
                JToken Racer() => (race = server.Send("race_state")["races"].FirstOrDefault(r => (string)r["opener"] == RealmServer.Character))?["racers"]?[0];
                Assert.True(GameHost.Until(() => Racer() != null, 60_000), server.Send("race_state").ToString());
                Astrid.Send("race_call");
                // She is sent to her boat, takes its helm, and the countdown runs out.
                Assert.True(GameHost.Until(() => Racer() != null && (string)race["state"] == "Racing", 60_000), race + "\n" + Astrid.Send("race_state") + "\n" + Logs);
                string boat = (string)Racer()["boat"];
                for (int buoy = 1; buoy < points.Length; buoy++)
                {
                    server.Send("race_hop", new { zdo = boat, x = (float)points[buoy][0], z = (float)points[buoy][2] });
                    Assert.True(GameHost.Until(() => (int?)Racer()?["next"] > buoy || race == null, 60_000), buoy + "\n" + race + "\n" + Logs);
                }
                JToken end = null;
                Assert.True(GameHost.Until(() => ((end = Astrid.Send("race_state")["client"]["last_end"]).Type == JTokenType.Object ? (string)end["Text"] : "").StartsWith("You finished 1st of 1 in "), 60_000), end + "\n" + Logs);
                // The race then sends her back to where it took her from (the next test reads where she stands).
                JToken trip = null;
                Assert.True(GameHost.Until(() => (string)(trip = Astrid.Send("race_travel"))["reason"] == "home", 60_000), trip + "\n" + Logs);
            }
            finally
            {
                server.Send("race_test", new { countdown = -1f, speedcheck = true });
            }
        }

        [Fact]
        public void ARuneStoneGivesItsLore()
        {
            string stone = (string)Astrid.Send("world_place", new { prefab = "RuneStone", distance = 2f })["zdo"];
            // The realm looks for the stone where she reads it: it has to have the stone first.
            Assert.True(GameHost.Until(() => (bool)_two.Realm.Server.Send("zdo_exists", new { zdo = stone })["exists"], 60_000), Logs);
            Astrid.Send("qw_lore_read", new { stone = true });
            JToken lore = null;
            Assert.True(GameHost.Until(() => (string)(lore = Astrid.Send("qw_lore_state"))["lore"]["last"] == "Lore found: Rune stone", 60_000), lore + "\n" + Logs);
        }
    }
}
