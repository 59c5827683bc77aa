using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A client-hosted world whose kills drop their loot on the ground ([Loot] PersonalLoot = false), and
    /// whose player has gold to spend.
    /// </summary>
    public sealed class CreatureWorld : IDisposable
    {
        public GameHost Game { get; } = GameHost.Start("[Loot]\n\nPersonalLoot = false\n").WaitForPlayer();

        public CreatureWorld()
        {
            Game.Send("camp_trip", new { op = "wallet", copper = 3000000 });
        }

        public void Dispose() => Game.Dispose();
    }

    /// <summary>
    /// The game's content the plug-in builds on: creatures that hunt and die as ragdolls with their drops,
    /// pieces with comfort, saddled mounts, the smelter's switches and the ship rim's nails
    /// (run notes: map-travel-building-world, party-loot-dungeons-raids, social-guilds-trade,
    /// classes-progression-collections, items-crafting-economy, quests-events-pvp-sailing).
    /// </summary>
    public class CreatureContentTests : IClassFixture<CreatureWorld>
    {
        private readonly GameHost _game;

        public CreatureContentTests(CreatureWorld world) => _game = world.Game;

        /// <summary>The player, at <paramref name="level"/>, walks to a spot of the world's middle, where each test
        /// places what it needs; returns where it stands once the trip has settled.</summary>
        private float[] GoTo(float x, float z, int level)
        {
            Assert.Contains("Level set to " + level, Windows.Lines(_game, "mmo_setlevel " + level));
            _game.Send("teleport", new { x, z });
            Assert.True(GameHost.Until(() => !(bool)_game.Send("diag_area")["teleporting"], 60_000), "still travelling");
            return _game.Send("status")["self"]["pos"].ToObject<float[]>();
        }

        private int Count(string prefab) =>
            _game.Send("inventory").Where(i => (string)i["prefab"] == prefab).Sum(i => (int)i["stack"]);

        [Fact]
        public void AGreydwarfHuntsThePlayerAndTheHearthstoneIsRefusedMeanwhile()
        {
            // A level 10 player: a creature far below the player's level would leave it alone.
            GoTo(0f, 0f, 10);
            string zdo = (string)_game.Send("spawn", new { prefab = "Greydwarf", distance = 8, level = 10 })["zdo"];
            try
            {
                JToken creature = null;
                Assert.True(GameHost.Until(() => (string)(creature = _game.Send("creature", new { zdo }))["targetName"] == "Player", 60_000),
                    creature?.ToString());
                string[] lines = Windows.Lines(_game, "/hearth");
                Assert.Contains("Error executing command: You can't use the Hearthstone in combat (a creature is hunting you).", lines);
                Assert.Contains("a creature is hunting you", (string)_game.Send("placement_rules")["refusing"]);
            }
            finally
            {
                _game.Send("despawn");
            }
        }

        [Fact]
        public void AKilledGreydwarfsDropsLieWhereItDied()
        {
            GoTo(-20f, 0f, 40);
            int before = (int)_game.Send("qol_state")["deathDrops"];
            string zdo = (string)_game.Send("spawn", new { prefab = "Greydwarf", distance = 4 })["zdo"];
            // A blow may miss: the player strikes again until it dies.
            Assert.True(GameHost.Until(() => (bool)_game.Send("lv_kill", new { zdo })["dead"]), "the Greydwarf survived");
            Assert.True((int)_game.Send("qol_state")["deathDrops"] > before);
            JToken near = null;
            Assert.True(GameHost.Until(() => (near = _game.Send("items_near", new { radius = 6 })).Any(i => (string)i["prefab"] == "Resin" || (string)i["prefab"] == "GreydwarfEye"), 60_000),
                near?.ToString());
        }

        [Fact]
        public void AGuildHallIsRegisteredAtItsStone()
        {
            float[] at = GoTo(20f, 30f, 40);
            Assert.True(GameHost.Until(() => _game.Send("transfer_char", new { account = "acct-p", name = "Player" })["error"].Type == JTokenType.Null
                || (bool)_game.Send("transfer_char", new { exists = "Player" })["exists"]), GameHost.LastSeen);
            Windows.Lines(_game, "/gcreate Hall Keepers");
            float x = at[0], z = at[2] + 4f;
            _game.Send("world_place", new { prefab = "MMO_GuildHearthstone", x, z });
            // 12 walls, 6 roofs, 18 floors, a fire and four pieces of comfort around the stone.
            for (int i = 0; i < 12; i++)
                _game.Send("world_place", new { prefab = "woodwall", x = x + 8f * MathF.Cos(i * MathF.PI / 6f), z = z + 8f * MathF.Sin(i * MathF.PI / 6f) });
            for (int i = 0; i < 6; i++)
                _game.Send("world_place", new { prefab = "wood_roof", x = x + 5f * MathF.Cos(i * MathF.PI / 3f), z = z + 5f * MathF.Sin(i * MathF.PI / 3f), height = 4f });
            for (int i = 0; i < 18; i++)
                _game.Send("world_place", new { prefab = "wood_floor", x = x + 3f * MathF.Cos(i * MathF.PI / 9f), z = z + 3f * MathF.Sin(i * MathF.PI / 9f) });
            string[] inside = { "fire_pit", "bed", "piece_chair", "piece_bench01", "piece_table" };
            for (int i = 0; i < inside.Length; i++)
                _game.Send("world_place", new { prefab = inside[i], x = x + 6f * MathF.Cos(i * 1.25f), z = z + 6f * MathF.Sin(i * 1.25f) });
            // The player builds a ward over the stone with the hammer, then switches it on.
            _game.Send("give", new { prefab = "Hammer" });
            _game.Send("give", new { prefab = "Wood", count = 10 });
            _game.Send("give", new { prefab = "Stone", count = 6 });
            _game.Send("give", new { prefab = "Resin", count = 4 });
            _game.Send("equip", new { prefab = "Hammer" });
            _game.Send("build_select", new { name = "guard_stone" });
            _game.Send("place_lock", new { @do = "at", x = x + 1.5f, z = z + 1.5f });
            // Placed once no fight of another test holds the builder back.
            Assert.True(GameHost.Until(() => (bool)_game.Send("nobuild_place")["ok"], 60_000), _game.Send("messages").ToString());
            string ward = (string)_game.Send("zdos_near", new { x = x + 1.5f, z = z + 1.5f, r = 1f }).First(o => (string)o["prefab"] == "guard_stone")["zdo"];
            _game.Send("world_interact", new { zdo = ward });
            // Registered once the ward's switch has reached the world's server (the check's answer names the hall).
            string check = "";
            Assert.True(GameHost.Until(() =>
            {
                check = string.Join("\n", Windows.Lines(_game, "/ghallcheck"));
                if (check.Contains("Hall of <Hall Keepers>")) return true;
                Windows.Lines(_game, "/ghallregister");
                return false;
            }, 60_000), check);
            Assert.Contains("OK</color> Comfort near the hearthstone: 5 / 4", check);
        }

        [Fact]
        public void ALoxIsBoughtFromArnbjornAndSummoned()
        {
            JToken plains = _game.Send("camps").First(c => (string)c["id"] == "plains");
            // Riding is taught from level 40.
            GoTo((float)plains["x"] + 3, (float)plains["z"] + 3, 40);
            try
            {
                Assert.True(GameHost.Until(() => (bool)_game.Request("open", new { panel = "npc:arnbjorn" })["ok"], 60_000), "no Arnbjorn");
                _game.Send("mount_learn", new { tier = 1 });
                Assert.True(GameHost.Until(() => (int)_game.Send("mounts_state")["state"]["Tier"] == 1, 60_000), "riding not learned");
                JToken bought = _game.Send("mount_buy", new { mount = "lox" });
                Assert.True(bought["ok"].Type == JTokenType.Null, bought.ToString());
                _game.Send("close");
                GoTo(0f, -60f, 40);
                // Summoned once the trip's arrival has settled (and any fight of another test is over):
                // typed again whenever no summoning cast runs.
                JToken state = null;
                Assert.True(GameHost.Until(() =>
                {
                    state = _game.Send("mounts_state");
                    if (state["server"]["summoned"].HasValues) return true;
                    if (state["casting"].Type == JTokenType.Null && !(bool)state["state"]["Summoning"]) Windows.Lines(_game, "/mount lox");
                    return false;
                }, 120_000), state?.ToString());
            }
            finally
            {
                Windows.Lines(_game, "/mount off");
            }
        }

        [Fact]
        public void AddAllowedPutsTheCarriedOreAndCoalIntoTheSmelter()
        {
            float[] at = GoTo(-20f, 30f, 40);
            string smelter = (string)_game.Send("world_place", new { prefab = "smelter", distance = 2, y = at[1] })["zdo"];
            try
            {
                _game.Send("give", new { prefab = "CopperOre", count = 3 });
                _game.Send("give", new { prefab = "Coal", count = 6 });
                JToken open = _game.Send("furnace_open");
                Assert.True((bool)open["open"], open.ToString());
                _game.Send("ui_click", new { label = "ADD ALLOWED" });
                Assert.Equal(0, Count("CopperOre"));
                Assert.Equal(0, Count("Coal"));
                string text = Windows.Text(_game, "FurnaceWindow", "3 / 10");
                Assert.Contains("6 / 10 in the station", text);
            }
            finally
            {
                _game.Send("furnace_close");
                _game.Send("world_remove", new { zdo = smelter });
            }
        }

        [Fact]
        public void AKarvesShieldRimIsPaidWithBronzeNails()
        {
            GoTo(0f, -30f, 40);
            JToken learned = _game.Send("sail_learn", new { tier = 1 });
            Assert.True(learned["status"].Type == JTokenType.Null, learned.ToString());
            string karve = (string)_game.Send("world_place", new { prefab = "Karve", distance = 6 })["zdo"];
            _game.Send("give", new { prefab = "BronzeNails", count = 20 });
            _game.Send("give", new { prefab = "Wood", count = 10 });
            JToken can = null;
            Assert.True(GameHost.Until(() => (can = _game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "rim" }))["refusal"].Type == JTokenType.Null, 60_000),
                can?.ToString());
            JToken fitted = _game.Send("sail_upgrade", new { zdo = karve, upgrade = "rim" });
            Assert.True(fitted["status"].Type == JTokenType.Null, fitted.ToString());
            Assert.Equal(0, Count("BronzeNails"));
            Assert.True(GameHost.Until(() => (string)_game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "rim" })["refusal"] == "This Karve already has a shield rim.", 60_000), GameHost.LastSeen);
        }
    }
}
