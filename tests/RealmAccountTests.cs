using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The dedicated server's account jobs (Plugin.Tick's dedicated list: the character store's
    /// selection, logout stand-ins, cosmetics, the Saga and account progress), on one dedicated
    /// realm server started behind the licence check with one joined player (RealmServer). The
    /// player leaves through the game's menu and comes back from the main menu as a player does
    /// (join, the realm's character selection, a pick); each test leaves the player in the world.
    /// </summary>
    public class RealmAccountTests : IClassFixture<TravelRealm>
    {
        private readonly RealmServer _realm;

        // Wards and portals cost nothing on this realm (TravelRealm).
        public RealmAccountTests(TravelRealm realm) => _realm = realm;

        private GameHost Server => _realm.Server;
        private GameHost Player => _realm.Player;

        /// <summary>The character the player is in the world with (tests that pick another leave it so).</summary>
        private string Current => Self()?["name"]?.ToString();

        private JObject Self() => Poll(Player, "status")?["self"] as JObject;

        private string Message => (string)Poll(Player, "chars")?["message"];

        /// <summary>A request's result, or null while the host answers "timeout" (a scene loading).</summary>
        private static JToken Poll(GameHost host, string cmd, object args = null) =>
            host.Request(cmd, args) is JObject r && (bool)r["ok"] ? r["result"] : null;

        /// <summary>Back at the main menu after leaving the world.</summary>
        private void AwaitMainMenu() =>
            Assert.True(GameHost.Until(() => (string)Poll(Player, "status")?["role"] == "menu", 60_000),
                "the player is not back at the main menu\n" + Player.Log);

        /// <summary>Joins the realm from the main menu and, at its character selection, runs
        /// <paramref name="atSelection"/> and then picks <paramref name="character"/>.</summary>
        private void JoinAndPick(string character, System.Action atSelection = null)
        {
            Player.Send("join", new { address = "127.0.0.1:" + _realm.GamePort, character = "Alice" });
            Assert.True(GameHost.Until(() => (bool?)Poll(Player, "chars")?["listReceived"] == true, 60_000),
                "no character list from the realm\n" + Player.Log);
            atSelection?.Invoke();
            // A pick the realm has not answered (neither the world nor a message) is made again after 15 s, and so is one
            // the realm refused because it had not yet closed the account's last session (it does so a moment after).
            Assert.True(GameHost.Until(() =>
            {
                Player.Send("char_select", new { name = character });
                return GameHost.Until(() => Current == character || Message?.Length > 0, 15_000) && Message != "This account is already in the world.";
            }, 60_000) && GameHost.Until(() => Current == character, 30_000),
                character + " did not enter the world\n" + Player.Log + "\n---- server\n" + Server.Log + "\n" + Poll(Player, "chars"));
        }

        /// <summary>The character the player is in the world with. A player the realm has let go (its log says why)
        /// comes back in from the main menu first, so one test's loss is not the next one's.</summary>
        private string InWorld()
        {
            if (GameHost.Until(() => (bool?)Poll(Player, "chars")?["active"] == true && Current != null, 10_000)) return Current;
            AwaitMainMenu();
            JoinAndPick(RealmServer.Character);
            return RealmServer.Character;
        }

        [Fact]
        public void ASecondCharacterOnTheAccountIsPickedAtTheRealmsSelection()
        {
            InWorld();
            // Logging out through the menu (the countdown, if one opens, runs out at once).
            Player.Send("menu_logout");
            AwaitMainMenu();
            JoinAndPick("Brynja", () =>
            {
                // A create sent in the first frames of the connection can go unanswered: it is sent again after 10 s.
                bool Made() => Message == "Brynja was created." || Poll(Player, "chars")?["list"].Any(c => (string)c["Name"] == "Brynja") == true;
                Assert.True(GameHost.Until(() =>
                {
                    if (Made()) return true;
                    Player.Send("char_create", new { name = "Brynja", @class = "ranger" });
                    return GameHost.Until(Made, 10_000);
                }), "chars: " + Poll(Player, "chars") + "\n" + Player.Log + "\n" + Server.Log);
            });

            // The stored class is applied a few frames after the character stands in the world.
            Assert.True(GameHost.Until(() => (string)(Poll(Player, "status")?["self"] as JObject)?["classId"] == "ranger"), Player.Send("status").ToString());
            Assert.Equal("client", (string)Player.Send("status")["role"]);
            string[] listed = Player.Send("chars")["list"].Select(c => (string)c["Name"]).ToArray();
            Assert.Contains("Brynja", listed);
            Assert.Contains(RealmServer.Character, listed);
            // Both are stored under the one account, and the realm sees the new one as the peer's character.
            JToken[] records = Server.Send("char_records").ToArray();
            Assert.Equal((string)records.Single(r => (string)r["Name"] == RealmServer.Character)["Account"],
                (string)records.Single(r => (string)r["Name"] == "Brynja")["Account"]);
            Assert.True(Server.WaitForLog("entered the world as Brynja"), Server.Log);
        }

        [Fact]
        public void DeletingAStoredCharacterSetsItsFileAsideButTheOneInTheWorldStays()
        {
            InWorld();
            // In the world the territory's list refresh (each 60 s) may replace the answer's message with none.
            bool Listed(string who) => Poll(Player, "chars")?["list"].Any(c => (string)c["Name"] == who) == true;
            Player.Send("char_create", new { name = "Sigrun", @class = "volva" });
            Assert.True(GameHost.Until(() => Message == "Sigrun was created." || Message == "" && Listed("Sigrun")), "chars: " + Poll(Player, "chars"));
            string current = Current;

            Player.Send("char_delete", new { name = current });
            Assert.True(GameHost.Until(() => Message == "That character is in the world."), "chars: " + Poll(Player, "chars"));

            Player.Send("char_delete", new { name = "Sigrun" });
            Assert.True(GameHost.Until(() => Message == "Sigrun was deleted." || Message == "" && !Listed("Sigrun")), "chars: " + Poll(Player, "chars"));
            Assert.DoesNotContain("Sigrun", Player.Send("chars")["list"].Select(c => (string)c["Name"]));
            string[] stored = Server.Send("char_records").Select(r => (string)r["Name"]).ToArray();
            Assert.DoesNotContain("Sigrun", stored);
            Assert.Contains(current, stored);
            string characters = Path.Combine(Server.GameFolder, "BepInEx", "config", "ValheimMMO", "characters");
            Assert.False(File.Exists(Path.Combine(characters, "sigrun.bin")));
            Assert.Single(Directory.GetFiles(characters, "sigrun.bin.deleted-*"));
        }

        [Fact]
        public void LeavingTheLogoutCountdownEarlyLeavesAStandInUntilThePlayerIsBack()
        {
            string name = InWorld();
            // Away from the camp (where leaving is at once), the menu's logout counts down 30 s.
            float[] at = Self()["pos"].Select(v => (float)v).ToArray();
            bool away = false;
            foreach ((float dx, float dz) in new[] { (150f, 0f), (0f, 150f), (-150f, 0f), (0f, -150f) })
            {
                Player.Send("teleport", new { x = at[0] + dx, z = at[2] + dz });
                if (away = GameHost.Until(() => (bool?)Poll(Player, "rested_state")?["here"]["camp"] == false, 15_000)) break;
            }
            Assert.True(away, "still in a camp at " + Self()?["pos"]);
            JToken timer = Player.Send("menu_logout", new { timer = true })["timer"];
            Assert.True((bool)timer["open"], "no countdown: " + timer + "\n" + Player.Log + "\n---- server\n" + Server.Log);
            Assert.Equal(30.0, (double)timer["left"], 0);
            Player.Send("ui_click", new { label = "Leave now" });

            AwaitMainMenu();
            string line = null;
            Assert.True(GameHost.Until(() => (line = Regex.Match(Server.Log, "Logout stand-ins: " + name + " left early: a stand-in for (\\d+) s").Value) != ""),
                "no stand-in\n" + Server.Log);
            int seconds = int.Parse(Regex.Match(line, "(\\d+) s").Groups[1].Value);
            Assert.InRange(seconds, 25, 30);

            // Back in the world, the stand-in goes.
            JoinAndPick(name);
            Assert.True(Server.WaitForLog("Logout stand-ins: " + name + ": the stand-in is gone"), Server.Log);
        }

        [Fact]
        public void AnEarnedCosmeticIsWornForAllAndAnUnearnedOneIsRefused()
        {
            string name = InWorld();
            // The realm has answered the player's hello (what it has and wears).
            Assert.True(GameHost.Until(() => Poll(Player, "cosmetics_state")?["byName"][name] != null), "no answer from the realm's cosmetics");
            JObject grant = _realm.Admin("cosmetic_grant", new { name, id = "valkyrie_wings" });
            Assert.True((bool)grant["ok"], grant.ToString());
            JToken mine = null;
            Assert.True(GameHost.Until(() => (mine = Poll(Player, "cosmetics_state"))?["entitled"].Any(e => (string)e == "valkyrie_wings") == true),
                "cosmetics: " + mine);
            Assert.Equal("New cosmetic: Valkyrie Wings. Wear it from the Character window (Collection, Cosmetics).", (string)mine["message"]);

            Player.Send("cosmetics_wear", new { id = "valkyrie_wings" });
            JToken server = null;
            Assert.True(GameHost.Until(() => (string)(server = Poll(Server, "cosmetics_server"))?["worn"][name.ToLowerInvariant()] == "valkyrie_wings"),
                "server: " + server);

            Player.Send("cosmetics_wear", new { id = "gilded_aura" });
            Assert.True(GameHost.Until(() => (string)(mine = Poll(Player, "cosmetics_state"))?["message"]
                == "You haven't earned Gilded Aura yet. You can try it on, but only you will see it."), "cosmetics: " + mine);
            Assert.Equal("valkyrie_wings", (string)mine["worn"]);
            Assert.Equal("valkyrie_wings", (string)Server.Send("cosmetics_server")["worn"][name.ToLowerInvariant()]);
        }

        [Fact]
        public void ASagaPointIsSpentOnAPerkTheRealmKeepsForTheAccount()
        {
            string name = InWorld();
            Assert.True(GameHost.Until(() => (bool?)Poll(Player, "saga_state")?["ready"] == true), "the realm sent no Saga state");
            // Locked below level 20: the realm's answer says so.
            JToken refused = Player.Send("saga_spend", new { perk = "w_xp", click = true });
            Assert.Equal("The Saga unlocks when one of your characters reaches level 20.", (string)refused["error"]);

            // An admin grant of one point reaches the player's Saga.
            Server.Send("saga_grant", new { name, points = 1 });
            JToken state = null;
            Assert.True(GameHost.Until(() => (state = Poll(Player, "saga_state")) != null && (bool)state["unlocked"] && (int)state["points"] == 1),
                "saga: " + state);

            JToken spent = Player.Send("saga_spend", new { perk = "w_xp", click = true });
            Assert.Null((string)spent["error"]);
            JObject account = null;
            Assert.True(GameHost.Until(() => (int?)(account = _realm.Admin("account_progress", new { name }))["result"]?["perks"]?["w_xp"] == 1),
                "account: " + account);
            Assert.Equal(1, (int)account["result"]["spent"]);

            JToken more = Player.Send("saga_spend", new { perk = "w_xp", click = true });
            Assert.Equal("No Saga points left. Complete deeds to earn more.", (string)more["error"]);
        }

        [Fact]
        public void ACampTripFromAPortalChargesItsPriceAndTakesThePlayerToTheCamp()
        {
            string name = InWorld();
            // A spot clear of the camps' no-build areas, for the portal.
            float[] site = RealmTravelTests.FreeSpot(Player);
            // The realm's gold is set by the Admin API while the character is out of the world.
            Player.Send("menu_logout");
            AwaitMainMenu();
            // The realm closes the character's session a moment after the player is at the menu.
            JObject corrected = null;
            Assert.True(GameHost.Until(() => (bool)(corrected = _realm.Admin("character_correct", new { name, gold = 5000 }))["ok"]),
                corrected + "\n" + Server.Log);
            JoinAndPick(name);
            Assert.True(GameHost.Until(() => (long?)Self()?["gold"] == 5000), "gold: " + Self()?["gold"]);
            // Back in the world, the client knows the camps (and their no-build areas) again.
            JToken nobuild = null;
            Assert.True(GameHost.Until(() => (nobuild = Poll(Player, "nobuild"))?["camps"].Any(c => (string)c["id"] == "starter") == true), "nobuild: " + nobuild);

            // A workbench and a portal built with the hammer.
            Player.Send("give", new { prefab = "Hammer" });
            Player.Send("give", new { prefab = "Wood", count = 12 });
            Player.Send("equip", new { prefab = "Hammer" });
            RealmTravelTests.Place(Player, "piece_workbench", site[0] + 6, site[1]);
            RealmTravelTests.Place(Player, "portal_wood", site[0] + 2, site[1] + 5);
            Player.Send("unequip", new { prefab = "Hammer" });
            string portal = null;
            Assert.True(GameHost.Until(() => (portal = (string)Player.Send("zdos_near", new { x = site[0], z = site[1], r = 30 })
                .FirstOrDefault(o => (string)o["prefab"] == "portal_wood")?["zdo"]) != null), "no portal near " + site[0] + "," + site[1]);
            Player.Send("teleport", new { x = site[0], z = site[1] + 5 });

            // The portal's list, from the server, prices the camps from here.
            JToken trip = null, camp = null;
            Assert.True(GameHost.Until(() => (camp = (trip = Poll(Player, "camp_trip", new { op = "list", zdo = portal }))?["camps"]
                ?.FirstOrDefault(c => (string)c["Name"] == "Meadows Camp")) != null), "camp_trip list: " + trip + "\n" + Server.Log);
            long price = (long)camp["Price"], before = (long)trip["money"];
            float[] at = ((string)camp["Where"]).Split(',').Select(float.Parse).ToArray();

            Player.Send("camp_trip", new { op = "travel", zdo = portal, camp = "starter" });
            Assert.True(Server.WaitForLog("Camp trips: " + name + " to Meadows Camp for " + price + "c"), Server.Log);
            JToken self = null;
            Assert.True(GameHost.Until(() => (self = Self()) != null && (long)self["gold"] == before - price
                && Math.Abs((float)self["pos"][0] - at[0]) < 10 && Math.Abs((float)self["pos"][2] - at[1]) < 10),
                $"before {before}, price {price}, the camp at {camp["Where"]}, the player: {self}\n" + Player.Log);
            Assert.Equal("Travelling to Meadows Camp", (string)Player.Send("territory_state")["message"]);
        }
    }
}
