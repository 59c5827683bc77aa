using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The realm server of <see cref="RealmTravelTests"/>: wards and portals cost nothing here
    /// ([Territory] WardPriceEnabled = false on the server and the player), so a new character
    /// without gold can build them; basements may be built, in a ward or not ([Basements]).
    /// </summary>
    public sealed class TravelRealm : RealmServer
    {
        public TravelRealm() : base("[Territory]\n\nWardPriceEnabled = false\n\n[Basements]\n\nEnabled = true\nRequireWard = false\n") { }

        /// <summary>Where the player builds: chosen once, away from camps, sites and roads.</summary>
        public float[] Site;
        public string PortalA, PortalB;
    }

    /// <summary>
    /// Dedicated-only jobs of travel and territory (the login queue, wards, the portal network) on
    /// one dedicated realm server behind the licence check, driven through the player's and the
    /// server's bridges as in RealmServerTests.
    /// </summary>
    public class RealmTravelTests : IClassFixture<TravelRealm>
    {
        private readonly TravelRealm _realm;
        private static readonly object Building = new object();

        public RealmTravelTests(TravelRealm realm) => _realm = realm;

        private GameHost Server => _realm.Server;
        private GameHost Player => _realm.Player;

        [Fact]
        public void TheLoginQueueLinesUpAnAccountWhileTheRealmIsFull()
        {
            try
            {
                // One slot, held by the player who is online: the lobby's "enter" puts the next account in line.
                Server.Send("queue_set", new { cap = 1 });
                JToken entered = Server.Send("queue_enter", new { account = "76561190000000001" });
                Assert.False((bool)entered["admit"], entered.ToString());
                Assert.Equal(1, (int)entered["position"]);
                Assert.Equal(1, (int)entered["players"]);
                Assert.Equal(1, (int)entered["max"]);
                // Someone else connecting directly is turned away while that one waits.
                Assert.Equal("1 wait in line", (string)Server.Send("queue_may_connect", new { account = "76561190000000002" })["reason"]);
                // The player already in the world is never queued.
                string online = (string)Server.Send("char_records").Single(r => (string)r["Name"] == RealmServer.Character)["Account"];
                Assert.True((bool)Server.Send("queue_enter", new { account = online })["admit"]);
            }
            finally
            {
                Server.Send("queue_reset");
            }
        }

        [Fact]
        public void AWardThePlayerBuildsIsCountedByTheRealm()
        {
            BuildSite();
            JToken state = null;
            Assert.True(GameHost.Until(() => (int)(state = Player.Send("territory_state", new { refresh = true }))["wards"] == 1),
                "territory: " + state + "\n" + Server.Log);
            Assert.Equal(3, (int)state["maxWards"]);
            Assert.True((bool)state["active"], state.ToString());
        }

        [Fact]
        public void ThePortalNetworkListsTheOtherPortalAndTakesThePlayerThere()
        {
            BuildSite();
            float[] a = Position(_realm.PortalA), b = Position(_realm.PortalB);
            Player.Send("teleport", new { x = a[0] - 2, z = a[2] });
            Assert.True(GameHost.Until(() => Ask("status")?["self"]?["pos"] is JToken p && Math.Abs((float)p[0] - (a[0] - 2)) < 1.5), GameHost.LastSeen);
            // The list comes from the server: every other portal this player may use, here the second one.
            JToken state = null;
            Assert.True(GameHost.Until(() =>
            {
                Ask("portal_net", new { op = "list", zdo = _realm.PortalA });
                return GameHost.Until(() => (state = Ask("territory_state"))?["listFrom"]?.Type == JTokenType.String, 5_000)
                    && state["list"].Any();
            }, 60_000), "territory: " + state + "\n" + Server.Log);
            JToken dest = state["list"].Single();
            Assert.Equal(_realm.PortalB, $"{dest["Zdo"]["UserID"]}:{dest["Zdo"]["ID"]}");
            Assert.Equal("Private portal of yours (" + RealmServer.Character + ")", (string)dest["Note"]);

            Player.Send("portal_net", new { op = "travel", zdo = _realm.PortalA, to = _realm.PortalB });
            JToken pos = null;
            Assert.True(GameHost.Until(() =>
            {
                pos = Ask("status")?["self"]?["pos"];
                return pos != null && Math.Abs((float)pos[0] - b[0]) < 4 && Math.Abs((float)pos[2] - b[2]) < 4;
            }, 60_000), $"the player is at {pos}, portal B at {string.Join(",", b)}\n" + Player.Log);
        }

        [Fact]
        public void AHatchBuiltBesideAStonecutterTakesItsOwnerDownIntoTheBasement()
        {
            BuildSite();
            float[] site = _realm.Site;
            // The hatch's recipe: 200 Stone and 100 Wood at a stonecutter.
            Player.Send("give", new { prefab = "Stone", count = 200 });
            Player.Send("give", new { prefab = "Wood", count = 100 });
            Place(Player, "piece_stonecutter", site[0] + 4, site[1] - 5);
            Place(Player, "MMO_Basement", site[0], site[1] - 8);
            Assert.True(Server.WaitForLog("Basements: " + RealmServer.Character + " built a basement at "), GameHost.LastSeen);
            JToken doors = null;
            Assert.True(GameHost.Until(() => (doors = Server.Send("basement_doors", new { x = site[0], z = site[1] - 8, radius = 6 })).Any()),
                "basement_doors: " + doors);
            string door = (string)doors.Single()["id"];
            JToken state = null;
            try
            {
                Player.Send("basement_go", new { zdo = door });
                Assert.True(Server.WaitForLog("Basements: " + RealmServer.Character + " went down into " + RealmServer.Character + "'s basement"),
                    GameHost.LastSeen + "\n" + Player.Send("messages"));
                Assert.True(GameHost.Until(() => (bool?)(state = Ask("basement_state"))?["inInterior"] == true), "basement_state: " + state);
                Assert.InRange((double)state["groundY"], 7990.0, 8010.0);
            }
            finally
            {
                // Up again for the class's other tests: asked again while the server still sees the player on the stairs.
                Assert.True(GameHost.Until(() =>
                {
                    Player.Send("basement_up");
                    return GameHost.Until(() => (bool?)(state = Ask("basement_state"))?["inInterior"] == false, 10_000);
                }), "the player did not come up: " + state + "\n" + Player.Send("messages"));
            }
        }

        /// <summary>A bridge request whose answer may be "timeout" while a zone loads: its result, or null.</summary>
        private JToken Ask(string cmd, object args = null)
        {
            JObject reply = Player.Request(cmd, args);
            return (bool)reply["ok"] ? reply["result"] : null;
        }

        private float[] Position(string zdo)
        {
            JToken near = Player.Send("zdos_near", new { x = _realm.Site[0], z = _realm.Site[1], r = 30 });
            JToken z = near.Single(o => (string)o["zdo"] == zdo);
            return new[] { (float)z["x"], (float)z["y"], (float)z["z"] };
        }

        /// <summary>
        /// Once for the class: the player goes to a spot clear of the world's no-build areas and
        /// places, with the hammer, a ward, a workbench and two wooden portals (the stand-in's
        /// hammer pieces of wood need a workbench within 10 m).
        /// </summary>
        private void BuildSite()
        {
            lock (Building)
            {
                if (_realm.Site != null) return;
                Player.Send("give", new { prefab = "Hammer" });
                // The ward's recipe on this realm: 10 Wood, 6 Stone, 4 Resin; the bench 10 Wood, each portal 2.
                Player.Send("give", new { prefab = "Wood", count = 30 });
                Player.Send("give", new { prefab = "Stone", count = 6 });
                Player.Send("give", new { prefab = "Resin", count = 4 });
                Player.Send("equip", new { prefab = "Hammer" });
                float[] site = FreeSpot(Player);
                Place(Player, "guard_stone", site[0], site[1]);
                Place(Player, "piece_workbench", site[0] + 6, site[1]);
                Place(Player, "portal_wood", site[0] + 2, site[1] + 5);
                Place(Player, "portal_wood", site[0] + 10, site[1] + 5);
                JToken portals = null;
                Assert.True(GameHost.Until(() => (portals = new JArray(Player.Send("zdos_near", new { x = site[0], z = site[1], r = 30 })
                    .Where(o => (string)o["prefab"] == "portal_wood"))).Count() == 2), "portals: " + portals);
                var ordered = portals.OrderBy(o => (float)o["x"]).ToList();
                _realm.PortalA = (string)ordered[0]["zdo"];
                _realm.PortalB = (string)ordered[1]["zdo"];
                _realm.Site = site;
            }
        }

        /// <summary>A spot 110-200 m from the start camp whose ground lies in no camp, site or road area.</summary>
        internal static float[] FreeSpot(GameHost Player)
        {
            // Roads block building along their corridor once the realm's network has come (its status reads "ready: ...").
            JToken roads = null;
            Assert.True(GameHost.Until(() => (string)(roads = Player.Send("roads_state"))["status"] is var status && (status.StartsWith("ready") || status == "none"), 180_000),
                "roads_state: " + roads);
            JToken camp = Player.Send("nobuild", new { x = 0, z = 0 })["camps"].Single(c => (string)c["id"] == "starter");
            float cx = (float)camp["x"], cz = (float)camp["z"];
            foreach (float r in new[] { 130f, 170f, 210f })
                for (int i = 0; i < 12; i++)
                {
                    float x = cx + r * (float)Math.Cos(i * Math.PI / 6), z = cz + r * (float)Math.Sin(i * Math.PI / 6);
                    bool clear = new[] { (0f, 0f), (12f, 0f), (0f, 8f), (12f, 8f), (0f, -8f) }
                        .All(d => Player.Send("nobuild", new { x = x + d.Item1, z = z + d.Item2 })["area"].Type == JTokenType.Null)
                        && ((double)Player.Send("roads_near", new { x = x + 6, z })["distance"] is var road && (road < 0 || road > 30));
                    if (clear) return new[] { x, z };
                }
            throw new InvalidOperationException("no spot clear of no-build areas near the start camp");
        }

        /// <summary>Stands at the spot and places the piece with the hammer, as the attack button does (TryPlacePiece at the ghost).</summary>
        internal static void Place(GameHost Player, string prefab, float x, float z)
        {
            Player.Send("teleport", new { x, z });
            // A teleport to a zone not yet loaded lands in a later frame.
            Assert.True(GameHost.Until(() =>
            {
                JToken pos = Player.Send("status")["self"]["pos"];
                return Math.Abs((float)pos[0] - x) < 1.5 && Math.Abs((float)pos[2] - z) < 1.5;
            }), "the player did not reach " + x + "," + z);
            Player.Send("piece_select", new { prefab });
            // The ghost follows the player's new spot from a later frame on.
            Assert.True(GameHost.Until(() =>
            {
                JToken ghost = Player.Send("nobuild")["ghost"];
                return ghost.Type == JTokenType.Array && Math.Abs((float)ghost[0] - x) < 3 && Math.Abs((float)ghost[1] - z) < 3;
            }), "the ghost did not follow the player to " + x + "," + z);
            Assert.True(GameHost.Until(() => (bool)Player.Send("nobuild_place")["ok"]),
                $"{prefab} at {x},{z} was not placed: " + Player.Send("zdos_near", new { x, z, r = 20 }) + Player.Send("buildqol_state") + "\n" + Player.Send("nobuild", new { x, z }));
        }
    }
}
