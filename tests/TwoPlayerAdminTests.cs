using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The two hosts, on a world with room for a third player (one the anti-cheat turns away).</summary>
    public sealed class TwoHostsRoomForThree : TwoHosts
    {
        public TwoHostsRoomForThree() : base("[Server]\n\nMaxPlayers = 3\n") { }
    }

    /// <summary>
    /// Battlegrounds, the group finder, the realm's admin tools and the anti-cheat between two
    /// players: the world's host ("Player") and Bob, who joined it from a second host program.
    /// </summary>
    public class TwoPlayerAdminTests : IClassFixture<TwoHostsRoomForThree>
    {
        private readonly TwoHosts _two;
        private readonly GameHost _world, _bob;

        public TwoPlayerAdminTests(TwoHostsRoomForThree two)
        {
            _two = two;
            _world = two.World;
            _bob = two.Bob;
        }

        private string Logs => _world.Log + "\n---- Bob\n" + _bob.Log;

        /// <summary>Both players at level 20; Bob's level is his server-stored character's (a save the realm's admin trusts).</summary>
        private void BothAtLevel20()
        {
            _world.Console("mmo_setlevel 20");
            _bob.Console("mmo_setlevel 20");
            _world.Send("char_trust", new { name = "Bob" });
            _bob.Send("char_save");
            Assert.True(GameHost.Until(() => (int)((JArray)_world.Send("char_records")).First(r => (string)r["Name"] == "Bob")["Level"] == 20, 60_000), Logs);
        }

        private static string Texts(GameHost host, string root)
        {
            JToken shown = host.Send("ui_texts", new { root });
            return (bool?)shown["open"] == true ? string.Join("\n", shown["texts"].Select(t => (string)t)) : "";
        }

        private static float[] Pos(GameHost host) => host.Send("status")["self"]["pos"].ToObject<float[]>();

        [Fact]
        public void TwoPlayersQueuedForABattlegroundAreMatchedAgainstEachOther()
        {
            BothAtLevel20();
            // One a side is enough for a match here, and it forms at once.
            _world.Send("bg_admin", new { op = "min_size", size = 1 });
            _world.Send("bg_admin", new { op = "timers", fillWait = 0f, ready = 120f });
            try
            {
                Assert.Contains("You joined the queue for any battleground (bracket 20-29).", _world.Console("/bgqueue"));
                _bob.Console("/bgqueue");
                Assert.True(_bob.WaitForLog("[Battleground] You joined the queue for any battleground (bracket 20-29)."), _bob.Log);
                string world = "", bob = "";
                Assert.True(GameHost.Until(() => (world = Texts(_world, "ValheimMMO_BattlegroundReady")).Contains("is ready")
                    & (bob = Texts(_bob, "ValheimMMO_BattlegroundReady")).Contains("is ready"), 60_000), world + "\n" + bob + "\n" + Logs);
                Assert.Contains("Raven's Gulch</color> (Capture the Flag", world);
                Assert.Contains("Raven's Gulch</color> (Capture the Flag", bob);
                JToken match = _world.Send("bg_server")["matches"].Single();
                Assert.Equal("ravens_gulch", (string)match["id"]);
                var sides = match["players"].ToDictionary(p => (string)p["Name"], p => (int)p["Team"]);
                Assert.Equal(new[] { "Bob", "Player" }, sides.Keys.OrderBy(n => n));
                Assert.NotEqual(sides["Player"], sides["Bob"]);
                Assert.True(_world.WaitForLog("Battlegrounds: match " + (string)match["Id"] + ": Raven's Gulch copy 1, bracket 20-29, 1 v 1"), _world.Log);
            }
            finally
            {
                _world.Send("bg_admin", new { op = "reset" });
                _world.Send("bg_admin", new { op = "min_size" });
            }
        }

        [Fact]
        public void TwoPlayersInTheFinderAreMatchedIntoOneGroup()
        {
            BothAtLevel20();
            _world.Console("mmo_setclass warrior");
            // Every zone is open on this realm (and in Bob's game: the vault's door may stand on a
            // zone's edge), and both have beaten the boss before the Swamp.
            _world.Send("gp_zones", new { count = 8 });
            _bob.Send("gp_zones", new { count = 8 });
            foreach (string name in new[] { "Player", "Bob" }) _world.Send("pg_grant", new { name, key = "defeated_gdking" });
            // Three more queue for the Sunken Vault: a tank, a healer and a damage dealer.
            _world.Send("finder_admin", new { op = "reset" });
            _world.Send("finder_admin", new { op = "fill", content = "d:sunken_vault", roles = new[] { "tank", "healer", "dps" } });
            try
            {
                JToken door = _world.Send("finder_validate")["offer"].Single(o => (string)o["Id"] == "d:sunken_vault")["entrance"];
                float x = (float)door[0], z = (float)door[2] - 10f;
                _world.Send("teleport", new { x, z });
                _bob.Send("teleport", new { x = x + 4f, z });
                foreach (GameHost host in new[] { _world, _bob })
                {
                    Assert.True(GameHost.Until(() => Math.Abs(Pos(host)[2] - z) < 2f), string.Join("\n", host.Send("messages")) + "\n" + host.Log);
                    host.Console("/finder");
                    // The button is live once the server has said the entrance is near and open to them.
                    Assert.True(GameHost.Until(() => host.Request("ui_click", new { label = "Join queue" })["error"] == null),
                        Texts(host, "ValheimMMO_FinderPanel") + "\n" + host.Log);
                }
                Assert.True(_bob.WaitForLog("[Finder] You joined the finder for Sunken Vault, as damage."), _bob.Log);
                string world = "", bob = "";
                Assert.True(GameHost.Until(() => (world = Texts(_world, "ValheimMMO_FinderReady")).Contains("a group of 5 is ready")
                    & (bob = Texts(_bob, "ValheimMMO_FinderReady")).Contains("a group of 5 is ready"), 60_000), world + "\n" + bob + "\n" + Logs);
                Assert.Contains("Sunken Vault</color>: a group of 5 is ready.\nYou are the <color=#ffd47a>damage</color>.", world);
                Assert.Contains("Sunken Vault</color>: a group of 5 is ready.\nYou are the <color=#ffd47a>damage</color>.", bob);
                _world.Send("ui_click", new { label = "Accept" });
                _bob.Send("ui_click", new { label = "Accept" });
                string[] group = { "Bob", "Fake1tank", "Fake2healer", "Fake3dps", "Player" };
                string[] PartyOf(GameHost host) => ((host.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();
                Assert.True(GameHost.Until(() => PartyOf(_world).SequenceEqual(group) && PartyOf(_bob).SequenceEqual(group)), Logs);
                Assert.True(_world.WaitForLog(" formed, leader "), _world.Log);
            }
            finally
            {
                _world.Send("finder_admin", new { op = "reset" });
            }
        }

        [Fact]
        public void TheRealmsAdminMovesMessagesAndMutesBob()
        {
            float[] was = Pos(_bob);
            float x = was[0] + 30f, z = was[2] + 20f;
            Assert.Equal("Bob", (string)_world.Send("coins_admin", new { cmd = "teleport", args = new { name = "Bob", x, z } })["name"]);
            Assert.True(GameHost.Until(() => { float[] at = Pos(_bob); return Math.Abs(at[0] - x) < 1f && Math.Abs(at[2] - z) < 1f; }), _bob.Log);

            Assert.Equal("Bob", (string)_world.Send("coins_admin", new { cmd = "message", args = new { name = "Bob", text = "The gates close at dusk" } })["to"]);
            Assert.True(GameHost.Until(() => _bob.Send("messages").Any(m => (string)m == "The gates close at dusk")), _bob.Log);

            Assert.Equal("Bob is muted for 5 minute(s).",
                (string)_world.Send("coins_admin", new { cmd = "chat_mute", args = new { name = "Bob", minutes = 5, reason = "spam" } })["text"]);
            try
            {
                Assert.True(_bob.WaitForLog("You have been muted for 5 minute(s) by a moderator: spam"), _bob.Log);
                _bob.Console("/s hello everyone");
                Assert.True(_bob.WaitForLog("You are muted for 5 more minute(s)."), _bob.Log);
                Assert.DoesNotContain("hello everyone", _world.Log);
            }
            finally
            {
                _world.Send("coins_admin", new { cmd = "chat_mute", args = new { name = "Bob", minutes = 0 } });
            }
            Assert.True(_bob.WaitForLog("You are no longer muted."), _bob.Log);
        }

        [Fact]
        public void AGameWithAFileOffTheAllowlistIsTurnedAwayAndACleanOneIsLetIn()
        {
            // Bob's game answered the challenge with the realm's own files and was let in.
            string account = (string)((JArray)_world.Send("char_records")).First(r => (string)r["Name"] == "Bob")["Account"];
            Assert.True(_world.WaitForLog("Anti-cheat: Bob (" + account + ") verified, "), _world.Log);
            Assert.Contains(_world.Send("ac_test")["peers"], p => (string)p["name"] == "Bob" && (bool)p["verified"]);
            // The realm learns no more files; Carol's game carries a patcher the realm has never approved.
            _world.Send("ac_test", new { learn = false });
            string carolFolder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(carolFolder, "BepInEx", "patchers"));
            File.WriteAllBytes(Path.Combine(carolFolder, "BepInEx", "patchers", "Trainer.dll"), new byte[] { 77, 90, 1, 2, 3 });
            try
            {
                using (GameHost carol = GameHost.Start("", carolFolder, "-mmojoin", "127.0.0.1:" + _two.Port, "Carol", "-mmochar", "Carol"))
                {
                    JToken error = null;
                    // While the game loads its bridge answers "timeout".
                    Assert.True(GameHost.Until(() => carol.Request("realm_connect_error") is JObject r && (bool)r["ok"] && (bool)(error = r["result"])["shown"], 120_000), carol.Log + "\n---- world\n" + _world.Log);
                    Assert.StartsWith("Your game has a mod or file the realm doesn't allow.", (string)error["text"]);
                    Assert.True(_world.WaitForLog("Kicking Carol ("), _world.Log);
                    Assert.Contains("): not approved: BepInEx Trainer.dll", _world.Log);
                    Assert.DoesNotContain("Carol", TwoHosts.Names(_world));
                }
            }
            finally
            {
                _world.Send("ac_test", new { reset = true });
                try { Directory.Delete(carolFolder, true); } catch (IOException) { }
            }
            Assert.Contains("Bob", TwoHosts.Names(_world));
        }

        [Fact]
        public void AServerOnlyMessageFromBobIsDroppedAndHisOwnRequestsPass()
        {
            _bob.Send("rpcguard_send", new { rpc = "ValheimMMO_NoticeMsg", to = "server", @params = new[] { new { t = "string", v = "a forged notice from Bob" } } });
            JToken status = null;
            Assert.True(GameHost.Until(() => (status = _world.Send("rpcguard_status")["status"])["DropsBy"]["ValheimMMO_NoticeMsg|only the server sends this"] != null),
                status + "\n" + Logs);
            Assert.Contains(status["Recent"], r => ((string)r).EndsWith("dropped ValheimMMO_NoticeMsg from Bob (" + (long)_bob.Send("rpcguard_status")["selfPeer"] + "): only the server sends this"));
            Assert.DoesNotContain("a forged notice from Bob", _world.Log);
            // A message a player's game may send goes through.
            _bob.Console("/w Player are you there");
            Assert.True(_world.WaitForLog("Bob</link></color><color=#ff80ff> whispers: are you there"), _world.Log);
        }

        [Fact]
        public void AnAdminListForgedByBobIsDroppedAndDoesNotMakeHimAdmin()
        {
            string account = (string)((JArray)_world.Send("char_records")).First(r => (string)r["Name"] == "Bob")["Account"];
            long dropped = (long)_world.Send("rpcguard_adminlist_state", new { account })["status"]["dropped"];
            _bob.Send("rpcguard_adminlist_forge", new { ids = new[] { account } });
            JToken state = null;
            Assert.True(GameHost.Until(() => (long)(state = _world.Send("rpcguard_adminlist_state", new { account }))["status"]["dropped"] > dropped), Logs);
            Assert.False((bool)state["isAdmin"]);
            Assert.False((bool)state["listed"]);
            Assert.True(_world.WaitForLog("AdminListGuard: Bob (" + account + ", peer "), _world.Log);
            Assert.Contains("sent the server a forged admin list (1 entries): an attempt to make itself admin; dropped", _world.Log);
            Assert.Contains("Bob", TwoHosts.Names(_world));
        }
    }
}
