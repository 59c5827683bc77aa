using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A run through the built Sunken Vault and the Ember Vault raid on a world whose zones are all open:
    /// entered through the door and by /raidenter, the boss felled by the player's hit, its loot, and the
    /// lockout that follows.
    /// </summary>
    public class DungeonRunTests : IClassFixture<OpenZonesWorld>
    {
        private readonly GameHost _game;

        public DungeonRunTests(OpenZonesWorld world) { _game = world.Game; }

        private string Say(string command) => string.Join("\n", JObject.Parse(_game.Console(command))["lines"].Select(l => (string)l));

        private string Messages() => string.Join("\n", _game.Send("messages", new { count = 30 }).Select(m => (string)m));

        /// <summary>
        /// Walks to the vault's door and uses it: asked until the entrance is known (the world lists its entrances
        /// late in the player's first frame, after up to 8 bridge requests that frame answers first), then sent again
        /// (now and then, so that a teleport under way can land) until the door's area has loaded and the player
        /// stands in front of it.
        /// </summary>
        private void UseVaultDoor()
        {
            JToken spot = null;
            Assert.True(GameHost.Until(() => (spot = _game.Poll("dungeon_entrance_goto", new { id = "sunken_vault" })) != null), GameHost.LastSeen);
            int polls = 0;
            Assert.True(GameHost.Until(() =>
            {
                if ((bool)spot["facing"] && Near(spot["landedAt"])) return true;
                if (++polls % 30 == 0) spot = _game.Send("dungeon_entrance_goto", new { id = "sunken_vault" });
                return false;
            }), GameHost.LastSeen);
            Assert.True((bool)_game.Send("dungeon_door")["went"], GameHost.LastSeen);
        }

        /// <summary>True once the player stands within 5 m (across the ground) of <paramref name="at"/>.</summary>
        private bool Near(JToken at)
        {
            JToken pos = _game.Send("status")["self"]["pos"];
            return Math.Abs((double)pos[0] - (double)at[0]) < 5 && Math.Abs((double)pos[2] - (double)at[2]) < 5;
        }

        private string[] Tracker() => _game.Send("ui_texts", new { root = "ValheimMMO_DungeonTracker" })["texts"]?.Select(t => (string)t).ToArray() ?? new string[0];

        [Fact]
        public void SunkenVaultIsBuiltEnteredClearedAndThenLocksItsLoot()
        {
            Say("raidleave");
            _game.Console("leave");
            _game.Console("mmo_setlevel 22");
            UseVaultDoor();
            Assert.True(GameHost.Until(() => Messages().Contains("Sunken Vault is sealed to you: you haven't defeated The Elder.")), GameHost.LastSeen);
            _game.Send("pg_grant", new { name = "Player", key = "defeated_gdking" });
            UseVaultDoor();
            Assert.True(GameHost.Until(() => Messages().Contains("Copy 1. Sunken Vault: levels 19-27, up to 5 players. Not saved.")), GameHost.LastSeen);

            // Inside the built copy: its rooms are all there, and the run has its pack and its boss.
            JToken built = null;
            Assert.True(GameHost.Until(() => (built = _game.Send("dungeon_built_state"))["inside"] is JObject inside && (string)inside["room"] == "hall"), GameHost.LastSeen);
            Assert.Equal(414, (int)built["layouts"][0]["copies"][0]["stats"]["pieces"]);
            Assert.Equal(0, (int)built["layouts"][0]["copies"][0]["stats"]["missing"]);
            JToken run = null;
            Assert.True(GameHost.Until(() => (run = _game.Send("dungeon5_inspect", new { id = "sunken_vault" })["run"])["bosses"].All(b => (bool)b["spawned"])), GameHost.LastSeen);
            Assert.Equal(3, (int)run["packs"][0]["alive"]);
            JToken boss = run["bosses"].Single();
            Assert.Equal("The Drowned Jarl", (string)boss["name"]);
            Assert.Equal(8000.0, (double)boss["health"]);
            Assert.True(GameHost.Until(() => Tracker().Contains("Bosses 0/1    Creatures cleared 0%")), GameHost.LastSeen);

            // The player's hit, again until the boss falls (it may still be settling in its room).
            JObject hit = null;
            Assert.True(GameHost.Until(() =>
            {
                if (Messages().Contains("Sunken Vault cleared: +")) return true;
                hit = _game.Request("affix_hit", new { zdo = (string)boss["zdo"], from = "Player", damage = 100000 });
                return false;
            }), GameHost.LastSeen + "\nthe last hit: " + hit);
            string said = Messages();
            Assert.Contains("The Drowned Jarl is defeated! (1/1 bosses)", said);
            Assert.Contains("Loot: ", said);
            Assert.True(GameHost.Until(() => Tracker().Contains("Bosses 1/1    Creatures cleared 0%")), GameHost.LastSeen);
            Assert.Contains("Sunken Vault (Swamp, levels 19-27, 5 players): saved to The Drowned Jarl;", Say("lockouts"));

            // Back in: saved, so the boss gives nothing more until the reset.
            _game.Send("dungeon_built_leave");
            UseVaultDoor();
            Assert.True(GameHost.Until(() => Messages().Contains("Copy 1. Sunken Vault: levels 19-27, up to 5 players. Saved to 1/1 bosses (The Drowned Jarl)")), GameHost.LastSeen);
            _game.Send("dungeon_built_leave");
        }

        [Fact]
        public void EmberVaultsJarlFelledSavesTheRaidToItsInstanceUntilTheWeeklyReset()
        {
            _game.Send("dungeon_built_leave");
            _game.Console("leave");
            _game.Console("mmo_setlevel 60");
            _game.Send("pg_grant", new { name = "Player", key = "defeated_fader" });
            _game.Console("mmo_fakeparty 4");
            _game.Console("convertraid");
            // Simulated members don't count toward the raid's size: the floor is lowered for one player.
            _game.Send("raid_admin", new { op = "min_size", size = 1 });
            // The player walks to the entrance (sent again while a teleport out of the dungeon still settles),
            // then asks until the vault's copy is built.
            JToken goal = _game.Send("raid_goto", new { where = "entrance" })["pos"];
            int polls = 0;
            Assert.True(GameHost.Until(() =>
            {
                if (Near(goal)) return true;
                if (++polls % 50 == 0) _game.Send("raid_goto", new { where = "entrance" });
                return false;
            }), GameHost.LastSeen);
            Assert.True(GameHost.Until(() => Say("raidenter").Contains("You enter Ember Vault (copy 1, a 10-player raid).")), GameHost.LastSeen);
            JToken mobs = null;
            Assert.True(GameHost.Until(() => (mobs = _game.Send("raid_mobs", new { raid = "ember_vault" })).Count() == 3), GameHost.LastSeen);
            JToken jarl = mobs.Single(m => (bool)m["boss"]);
            Assert.Equal("The Ember Jarl", (string)jarl["name"]);
            Assert.Equal(new[] { "Draugr_Elite", "Draugr_Elite" }, mobs.Where(m => !(bool)m["boss"]).Select(m => (string)m["prefab"]));

            // No rolled affixes: an arcane one makes it immune to a damage type, which may be the hit's.
            _game.Send("affix_set", new { zdo = (string)jarl["id"], affixes = new string[0] });
            // Raised to 60 while still in the Sunken Vault, the player is synced to its level until the sync's grace
            // after leaving runs out; until then every swing at the level-56 boss misses.
            JToken sync = null;
            Assert.True(GameHost.Until(() => !(bool)(sync = _game.Send("levelsync_state"))["synced"], 180_000), "still synced: " + sync);
            JObject hit = null;
            Assert.True(GameHost.Until(() =>
            {
                if (Messages().Contains("The Ember Jarl defeated! Saved this week: Player.")) return true;
                hit = _game.Request("affix_hit", new { zdo = (string)jarl["id"], from = "Player", damage = 10_000_000 });
                return false;
            }), GameHost.LastSeen + "\nthe last hit: " + hit);
            Assert.Contains("Loot: ", Messages());
            string info = Say("raidinfo");
            Assert.Contains("you are saved to instance #", info);
            Assert.Contains("Copy 1: Player's raid, 1/1 bosses", info);
            Say("raidleave");
            _game.Console("leave");
        }
    }
}
