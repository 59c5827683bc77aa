using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that happen somewhere in the client-hosted world: its camps and their NPCs, dungeon
    /// copies, the hearthstone, a fresh character's first spawn, sailing
    /// courses, world events, the resources top-up and camp stamina (the world's locations, map, the
    /// player's spawn and respawn).
    /// </summary>
    public class WorldTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public WorldTests(ClientWorld world) => _game = world.Game;

        [Fact]
        public void CampsAreListedAroundTheStartTempleAndTheirNpcsSpawn()
        {
            string camps = _game.Console("mmo_camps");
            // The starter camp at the start temple, and an outpost found in each biome's ring.
            Assert.Contains("Meadows Camp", camps);
            Assert.Contains("Forest Outpost", camps);
            Assert.Contains("Frostwatch", camps);
            // The player goes back to where it spawned (the start temple): the camp's NPCs come when a player is near.
            _game.Send("teleport", new { x = _game.SpawnPoint[0], z = _game.SpawnPoint[2] });
            Assert.True(GameHost.Until(() => _game.Send("npc_alive")["npcs"].Any(n => (string)n["id"] == "flight_starter")),
                "no camp NPC\n" + _game.Send("npc_alive"));
        }

        [Fact]
        public void DungeonCopiesAreFreeAndARunStartsInOne()
        {
            string lockouts = _game.Console("/lockouts");
            Assert.Contains("Burial Chambers (Black Forest, levels 10-19, 5 players): not saved; 2/2 copies free", lockouts);

            JToken run = _game.Send("dungeon5_start", new { id = "burial_chambers", members = new[] { "Player" }, level = 14 });
            Assert.True((bool)run["ok"], run.ToString());
            Assert.StartsWith("Crypt", (string)run["host"]["place"]);
            _game.Send("dungeon5_end", new { id = "burial_chambers" });
        }

        [Fact]
        public void HearthstoneTakesThePlayerHomeWithNoCreatureNear()
        {
            // An open window breaks a cast (the class prompt's spellbook was closed at the start).
            _game.Send("close");
            // Nothing refuses it once the stone has warmed up after the world's start (no creature hunts the player).
            JToken refusal = null;
            Assert.True(GameHost.Until(() => (refusal = _game.Send("qw_hearth_can")["refusal"]).Type == JTokenType.Null), refusal?.ToString());
            // Typed again while the player's walk to the world's middle (a teleport) still settles: the class
            // prompt that a spawn opens may break a cast, which is then cast again.
            Assert.True(GameHost.Until(() =>
            {
                _game.Send("close");
                _game.Console("/hearth");
                // A 10 s cast of game time, longer while the machine is busy.
                return GameHost.Until(() => (bool)_game.Send("qw_hearth_state")["hearth"]["Casting"], 2_000)
                    && GameHost.Until(() => !(bool)_game.Send("qw_hearth_state")["hearth"]["Casting"])
                    && _game.WaitForLog("Hearthstone: Player returned to Meadows Camp", 1_000);
            }, 180_000), _game.Send("messages").ToString());
        }

        [Fact]
        public void AFreshCharacterIsAskedToChooseAClass()
        {
            Assert.True(GameHost.Until(() => _game.Send("messages", new { count = 200 }).Any(m => (string)m == "Choose your class")),
                _game.Send("messages", new { count = 200 }).ToString());
            // Its first-spawn intro is skipped while the bridge tests.
            Assert.Contains("Skipped the first-spawn intro (Automation.SkipIntro)", _game.Log);
        }

        [Fact]
        public void SailingRaceCoursesLieAtSea()
        {
            JToken sprint = _game.Send("race_courses").First(c => (string)c["id"] == "meadows_sprint");
            Assert.True((bool)sprint["ready"], sprint.ToString());
            // Four buoys after the start, every one on the water.
            Assert.Equal(5, sprint["points"].Count());
            Assert.All(sprint["points"], p => Assert.Equal(30f, (float)p[1]));
        }

        [Fact]
        public void AStartedWorldEventSpawnsItsFirstWave()
        {
            // A rift 90 m from the player, whose area is loaded, so the rift and its waves come at once.
            JToken pos = _game.Send("status")["self"]["pos"];
            JToken start = _game.Send("worldevent_start", new { id = "meadow_rift", x = (float)pos[0] + 90f, z = (float)pos[2] });
            Assert.True((bool)start["ok"], start.ToString());
            string key = (string)start["key"];
            JToken run = null;
            Assert.True(GameHost.Until(() =>
            {
                run = _game.Send("worldevents")["runs"].FirstOrDefault(r => (string)r["key"] == key);
                return run != null && (int)run["wave"] >= 1;
            }), run?.ToString());
            Assert.NotNull((string)run["rift"]);
            _game.Send("worldevent_stop");

            // An awake world boss reports the configured most players it scales to (20), not its current count.
            JToken boss = _game.Send("worldboss_spawn", new { id = "bjorn_the_old" });
            Assert.True((bool)boss["ok"], boss.ToString());
            boss = _game.Send("worldevents")["bosses"].Single(b => (string)b["id"] == "bjorn_the_old");
            _game.Send("worldboss_sleep", new { id = "bjorn_the_old" });
            Assert.Equal(20, (int)boss["scaleMax"]);
        }

        [Fact]
        public void ADueTopUpSpawnsItsPickable()
        {
            // A top-up waits half to all of PickableRespawnMinutes (here 3 s) in a Meadows zone with none of its stones.
            _game.Send("resource_override", new { pickMinutes = 0.05 });
            try
            {
                JToken tick = _game.Send("resource_tick", new { x = -120, z = 60, topUp = true });
                Assert.Contains(tick["due"], d => (string)d["what"] == "Pickable_Stone" && (string)d["result"] == "queued");
                Assert.True(GameHost.Until(() =>
                {
                    tick = _game.Send("resource_tick", new { x = -120, z = 60 });
                    return _game.Send("resource_at", new { x = -120, z = 60, r = 200, prefab = "Pickable_Stone" }).Any();
                }), tick.ToString());
            }
            finally { _game.Send("resource_override", new { reset = true }); }
        }

        [Fact]
        public void RunningAndJumpingCostStaminaOutsideACampOnly()
        {
            JToken outside = _game.Send("gf_camp_stamina", new { inCamp = false });
            Assert.True((float)outside["jump"] > 0f && (float)outside["run"] > 0f, outside.ToString());
            JToken inside = _game.Send("gf_camp_stamina", new { inCamp = true });
            Assert.True((bool)inside["free"] && (float)inside["jump"] == 0f && (float)inside["run"] == 0f, inside.ToString());
        }
    }
}
