using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A client-hosted world whose plug-in is a copy of the built one in a folder of its own, with an
    /// achievements.json of two entries written beside the dll (a data file that overrides the built-in copy).
    /// </summary>
    public sealed class WorldWithAchievementsFile : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "vmmo-test-" + Guid.NewGuid().ToString("N"));
        public GameHost Game { get; }

        public WorldWithAchievementsFile()
        {
            string plugin = Path.Combine(_folder, "plugin");
            Directory.CreateDirectory(plugin);
            string dll = Path.Combine(plugin, "ValheimMMO.dll");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ValheimMMO.dll"), dll);
            File.SetLastWriteTimeUtc(dll, DateTime.UtcNow.AddDays(-1));
            File.WriteAllText(Path.Combine(plugin, "achievements.json"), "{\"achievements\": [" +
                "{\"id\": \"slip_one\", \"category\": \"Combat\", \"name\": \"One\", \"description\": \"Slay a creature.\", \"key\": \"kills\", \"count\": 1, \"points\": 5}," +
                "{\"id\": \"slip_two\", \"category\": \"Combat\", \"name\": \"Two\", \"description\": \"Slay two.\", \"key\": \"kills\", \"count\": 2, \"points\": 10}]}");
            Game = GameHost.Start("", _folder, "--plugin", dll).WaitForPlayer();
        }

        public void Dispose()
        {
            Game.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    /// <summary>Data-file overrides, the capital's hand-in, the boss altars' quests and the bridge's own verbs on one world.</summary>
    public class SlipTests : IClassFixture<WorldWithAchievementsFile>
    {
        private readonly GameHost _game;

        public SlipTests(WorldWithAchievementsFile world) => _game = world.Game;

        [Fact]
        public void AnAchievementsFileBesideTheDllIsLoaded()
        {
            Assert.True(_game.WaitForLog("Loaded 2 achievements (15 points)"), _game.Log);
            Assert.Equal(2, (int)_game.Send("achievements")["total"]);
        }

        [Fact]
        public void TheCapitalProjectTakesAHandInOnlyAtItsSite()
        {
            JToken point = null;
            Assert.True(GameHost.Until(() => (point = _game.Send("cap_server")["point"]).Type == JTokenType.Array, 60_000), "no hand-in point: " + _game.Send("cap_server"));
            _game.Send("give", new { prefab = "Stone", count = 70 });
            Assert.True(GameHost.Until(() => (bool?)_game.Send("cap_state", new { refresh = true })["state"]["Quest"]?["HandIn"] == true, 60_000), _game.Send("cap_state").ToString());

            // Away from the site (the world's middle) the builders refuse it.
            Assert.Equal(JTokenType.Null, _game.Send("cap_give", new { prefab = "Stone", count = 10 })["error"].Type);
            Assert.True(GameHost.Until(() => _game.Send("cap_server")["notes"].Any(n => ((string)n).Contains("Player: hand-in refused: Bring the materials to the project site in Jarlsheim.")), 60_000),
                _game.Send("cap_server").ToString());

            _game.Send("teleport", new { x = (float)point[0], z = (float)point[2] });
            Assert.True(GameHost.Until(() => _game.Send("cap_give", new { prefab = "Stone", count = 60 })["error"].Type == JTokenType.Null, 60_000), GameHost.LastSeen);
            JToken quest = null;
            Assert.True(GameHost.Until(() => (int)(quest = _game.Send("cap_state", new { refresh = true })["state"]["Quest"])["Mine"] == 60, 60_000), "quest: " + quest);
            Assert.True(_game.WaitForLog("Capital projects: Player handed in 60 Stone for realm_stone (60 counted)"), _game.Log);
            _game.Send("teleport", new { x = 0f, z = 0f });
        }

        [Fact]
        public void AnAltarTakesASummonOnlyFromAPlayerOnItsBossQuest()
        {
            JToken altar = _game.Send("altar_list").First(a => (string)a["location"] == "Eikthyrnir");
            Assert.Equal(new[] { "meadows_eikthyr" }, altar["claimingQuests"].ToObject<string[]>());
            float[] at = altar["positions"][0].ToObject<float[]>();
            _game.Send("teleport", new { x = at[0] + 3f, z = at[2] + 3f });
            try
            {
                JToken refused = null;
                Assert.True(GameHost.Until(() => (refused = _game.Request("altar_interact")) is JObject r && (bool)r["ok"]
                    && ((string)r["result"]["lastRefusal"]).StartsWith("You have no quest to summon Eikthyr."), 60_000), "altar: " + refused);
                Assert.Equal("You have no quest to summon Eikthyr. Hrafn at the Meadows Camp gives \"The Stag of Thunder\" (level 9).", (string)refused["result"]["lastRefusal"]);

                _game.Console("mmo_setlevel 9");
                Assert.Equal("Active", (string)_game.Send("quest", new { action = "accept", id = "meadows_eikthyr" })["status"]);
                JToken check = _game.Send("altar_check", new { boss = "Eikthyr" });
                Assert.Equal("Allowed", (string)check["result"]);
                Assert.Equal("meadows_eikthyr", (string)check["quest"]);
            }
            finally
            {
                _game.Send("quest", new { action = "forget", id = "meadows_eikthyr" });
                _game.Send("teleport", new { x = 0f, z = 0f });
            }
        }

        [Fact]
        public void TheBridgesOwnVerbsAnswer()
        {
            // The plates shown name their creature.
            _game.Send("spawn", new { prefab = "Greydwarf" });
            JToken plates = null;
            Assert.True(GameHost.Until(() => (plates = _game.Send("nameplates"))["shown"].Any(p => ((string)p["ref_"])?.Contains("Greydwarf") == true), 60_000), "nameplates: " + plates);
            _game.Send("despawn");

            Assert.Empty(_game.Send("nobuild_dump", new { })["keys"]);

            // Portals have their own key (the realm's test places one).
            JToken map = _game.Send("map_overlay");
            Assert.Equal(JTokenType.Array, map["portals"].Type);
            Assert.Null(map["beds"]);

            JToken marked = _game.Send("save_integrity_test", new { op = "marked" });
            Assert.Equal(JTokenType.Boolean, marked["marked"].Type);
        }
    }

    /// <summary>A party feast between the world's host ("Player") and Bob, who joined it.</summary>
    public class SlipTwoPlayerTests : IClassFixture<TwoHosts>
    {
        private readonly GameHost _world, _bob;

        public SlipTwoPlayerTests(TwoHosts two)
        {
            _world = two.World;
            _bob = two.Bob;
        }

        private string Logs => _world.Log + "\n---- Bob\n" + _bob.Log;

        private static string[] PartyOf(GameHost host) =>
            ((host.Send("status")["party"]["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        [Fact]
        public void APartyFeastReachesTheOtherPartyMember()
        {
            _world.Send("teleport", new { x = 0f, z = 0f });
            _bob.Send("teleport", new { x = 1f, z = 1f });
            if (PartyOf(_bob).Length == 0)
            {
                int mark = _bob.Log.Length;
                Assert.Contains("Invited Bob", _world.Console("/invite Bob"));
                Assert.True(GameHost.Until(() => _bob.Log.IndexOf("[Party] Player invited you to a party.", mark, StringComparison.Ordinal) >= 0, 60_000), _bob.Log);
                _bob.Console("/accept");
            }
            Assert.True(GameHost.Until(() => PartyOf(_world).SequenceEqual(new[] { "Bob", "Player" }) && PartyOf(_bob).SequenceEqual(new[] { "Bob", "Player" }), 60_000), Logs);

            JToken used = null;
            Assert.True(GameHost.Until(() => (int)(used = _world.Send("consumable_use", new { prefab = "MMO_FeastParty", give = true }))["feastShared"] == 1, 60_000), "feast: " + used);
            Assert.True(_bob.WaitForLog("Player set out a Party Feast: you are Well Fed", 60_000), _bob.Log);
        }
    }

    /// <summary>An honorable kill between the world's host ("Player") and Bob, in a world of their own (no party or feast before it).</summary>
    public class SlipHonorTests : IClassFixture<TwoHosts>
    {
        private readonly GameHost _world, _bob;

        public SlipHonorTests(TwoHosts two)
        {
            _world = two.World;
            _bob = two.Bob;
        }

        [Fact]
        public void AnHonorableKillGivesTheKillerHonor()
        {
            GameHost world = _world, bob = _bob;
            string Logs() => world.Log + "\n---- Bob\n" + bob.Log;
            world.Send("teleport", new { x = 0f, z = 0f });
            bob.Send("teleport", new { x = 1f, z = 1f });
            // Bob's level is his server-stored character's: the world trusts his next save.
            world.Send("char_trust", new { name = "Bob" });
            world.Console("mmo_setlevel 20");
            bob.Console("mmo_setlevel 20");
            bob.Send("char_save");
            JToken bobRecord = null;
            Assert.True(GameHost.Until(() => (int)(bobRecord = ((JArray)world.Send("char_records")).First(r => (string)r["Name"] == "Bob"))["Level"] == 20, 60_000), "Bob's record: " + bobRecord);
            world.Send("set", new { pvp = true });
            bob.Send("set", new { pvp = true });
            JToken mine = null, his = null;
            var flagged = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(GameHost.Until(() =>
            {
                if ((bool)(mine = world.Send("bg_canpvp", new { name = "Bob" }))["allowed"]
                    && (bool)(his = bob.Send("bg_canpvp", new { name = "Player" }))["allowed"]) return true;
                // The stand-in network can leave the other side's copy of a flag behind (not traced yet):
                // every 5 s both flags are written again, off and on.
                if (flagged.ElapsedMilliseconds < 5000) return false;
                flagged.Restart();
                foreach (GameHost h in new[] { world, bob }) { h.Send("set", new { pvp = false }); h.Send("set", new { pvp = true }); }
                return false;
            }, 60_000),
                "Player on Bob: " + mine + "\nBob on Player: " + his
                + "\nBob's flag as the world sees it: " + world.Send("guard_enemy_check", new { name = "Bob" })["pvp"]
                + ", Player's as Bob sees it: " + bob.Send("guard_enemy_check", new { name = "Player" })["pvp"]);

            // One hit every 2 s (the anti-cheat drops a faster stream) until Bob dies.
            int mark = world.Log.Length;
            JToken hit = null;
            var pace = System.Diagnostics.Stopwatch.StartNew();
            long due = 0;
            Assert.True(GameHost.Until(() =>
            {
                if (world.Log.IndexOf("Death: Bob", mark, StringComparison.Ordinal) >= 0) return true;
                if (pace.ElapsedMilliseconds < due) return false;
                due = pace.ElapsedMilliseconds + 2000;
                hit = world.Request("duel_hit", new { name = "Bob", damage = 15 });
                return false;
            }, 180_000), "last hit: " + hit + "\nBob: " + bob.Send("status")["self"] + "\n" + Logs());
            Assert.True(GameHost.Until(() => world.Log.IndexOf("PvP: Player: +18 honor: honorable kill: Bob", mark, StringComparison.Ordinal) >= 0, 60_000), world.Log.Substring(mark));
            Assert.DoesNotContain("no honor (not a PvP fight)", world.Log.Substring(mark));
        }
    }
}
