using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>A client-hosted world whose ferries run (`[Ferry] Enabled = true`) and whose server sweeps away items a minute on the ground.</summary>
    public sealed class FerryWorld : System.IDisposable
    {
        public GameHost Game { get; } = GameHost.Start("[Ferry]\n\nEnabled = true\n\n[Server]\n\nGroundItemMinutes = 1\n").WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }

    /// <summary>
    /// Jobs that rest on what the world's locations hold: a Burial Chambers run through its door, a
    /// champion in an interior, the reset throttle, a location reset, Haldor's move, a ferry crossing,
    /// a boss altar's offering, Mistgate's demister and the ground cleanup, on one client-hosted world.
    /// </summary>
    public class WorldContentTests : IClassFixture<FerryWorld>
    {
        private readonly GameHost _game;

        public WorldContentTests(FerryWorld world) => _game = world.Game;

        private const int Wait = 60_000;

        private JToken Location(string name) => _game.Send("find_location", new { name });

        private string[] Messages() => _game.Send("messages", new { count = 30 }).Select(m => (string)m).ToArray();

        private float[] Pos() => _game.Send("status")["self"]["pos"].ToObject<float[]>();

        /// <summary>Stands beside a location until its interior has the creatures it holds; returns how many.</summary>
        private int Creatures(JToken at, int atLeast = 1)
        {
            _game.Send("teleport", new { x = (float)at["x"], z = (float)at["z"] + 30f });
            JToken loot = null;
            // Its zone loads once the player stands there.
            Assert.True(GameHost.Until(() => (loot = _game.Request("location_loot", new { x = (float)at["x"], z = (float)at["z"] }))["result"]?["creatures"] is JToken n
                && (int)n >= atLeast, Wait), loot?.ToString());
            return (int)loot["result"]["creatures"];
        }

        /// <summary>Walks up to a Burial Chambers door.</summary>
        private void ToTheDoor()
        {
            _game.Send("dungeon_entrance_goto", new { id = "burial_chambers" });
            JToken door = null;
            Assert.True(GameHost.Until(() => (bool)(door = _game.Send("dungeon_entrances")["entrances"]
                .First(e => (string)e["id"] == "burial_chambers" && (int)e["copy"] == 0))["doorFound"], Wait), door?.ToString());
            _game.Send("dungeon_entrance_goto", new { id = "burial_chambers" });
        }

        /// <summary>Walks to a Burial Chambers door and presses it until the player stands inside.</summary>
        private void EnterBurialChambers()
        {
            ToTheDoor();
            // The door answers once the step to it has settled.
            Assert.True(GameHost.Until(() =>
            {
                if (Pos()[1] > 3000f) return true;
                _game.Request("dungeon_door");
                return GameHost.Until(() => Pos()[1] > 3000f, 3_000);
            }, Wait), string.Join("\n", Messages()));
        }

        [Fact]
        public void BurialChambersRunStartsThroughItsDoorAndItsBossIsFought()
        {
            _game.Console("mmo_setlevel 14");
            _game.Send("pg_grant", new { name = "Player", key = "defeated_eikthyr" });
            _game.Send("dungeon5_lockout", new { name = "Player", clear = true });
            EnterBurialChambers();
            JToken run = null;
            Assert.True(GameHost.Until(() => (bool)(run = _game.Send("dungeon5_inspect", new { id = "burial_chambers" })["run"])["spawned"], Wait), run?.ToString());
            Assert.Equal(2, run["packs"].Count());
            JToken boss = run["bosses"].Single();
            Assert.Equal("The Bone Warden", (string)boss["name"]);
            // The player's hit engages the boss (with no rolled affixes: an arcane one is immune to a damage type); its death ends the fight.
            // An evading creature is untouchable for a few seconds (src/World/CreatureAI.cs Evade): the player strikes again until the blow lands.
            _game.Send("affix_set", new { zdo = (string)boss["zdo"], affixes = new string[0] });
            JToken hit = null;
            Assert.True(GameHost.Until(() => (double)(hit = _game.Send("affix_hit", new { zdo = (string)boss["zdo"], from = "Player", damage = 500 }))["health"] < 4000, Wait),
                hit + "\n" + _game.Send("dungeon5_inspect", new { id = "burial_chambers" })["run"]);
            Assert.True((bool)_game.Send("dungeon5_kill", new { id = "burial_chambers", boss = "warden", by = "Player" })["killed"]);
            Assert.True(GameHost.Until(() => Messages().Any(m => m.Contains("The Bone Warden is defeated! (1/1 bosses)")), Wait), string.Join("\n", Messages()));
            _game.Send("dungeon5_end", new { id = "burial_chambers" });
        }

        [Fact]
        public void SixthNewCopyWithinTheHourIsRefusedAtTheDoor()
        {
            _game.Console("mmo_setlevel 14");
            _game.Send("pg_grant", new { name = "Player", key = "defeated_eikthyr" });
            _game.Send("dungeon5_lockout", new { name = "Player", clear = true });
            for (int copy = 0; copy < 2; copy++) _game.Send("dungeon5_end", new { id = "burial_chambers", copy });
            // Five new copies through the server's entry, each let go again.
            for (int i = 0; i < 5; i++)
            {
                JToken entry = _game.Send("dungeon5_try", new { id = "burial_chambers", name = "Player", level = 14 });
                Assert.True((bool)entry["ok"], entry.ToString());
                _game.Send("dungeon5_end", new { id = "burial_chambers" });
            }
            ToTheDoor();
            Assert.True(GameHost.Until(() =>
            {
                _game.Request("dungeon_door");
                return GameHost.Until(() => Messages().Any(m => m.StartsWith("Player has entered too many new dungeon copies: at most 5 an hour")), 3_000);
            }, Wait), string.Join("\n", Messages()));
            Assert.True(Pos()[1] < 1000f);
            _game.Send("dungeon5_lockout", new { name = "Player", clear = true });
        }

        [Fact]
        public void ChampionStirsAmongTheCreaturesOfACave()
        {
            JToken cave = Location("MountainCave");
            Creatures(cave);
            _game.Send("teleport", new { x = (float)cave["x"], y = (float)cave["y"] + 5000f, z = (float)cave["z"] });
            Assert.True(GameHost.Until(() => Messages().Contains("A Champion stirs in the depths..."), Wait), _game.Send("champion_candidates").ToString());
            Assert.True(GameHost.Until(() => _game.Send("creatures_near", new { radius = 60 }).Any(c => (string)c["rank"] == "Champion"), Wait),
                _game.Send("creatures_near", new { radius = 60 }).ToString());
        }

        [Fact]
        public void LocationResetBringsBackTheCreaturesOfItsInterior()
        {
            JToken cave = Location("TrollCave");
            float x = (float)cave["x"], z = (float)cave["z"];
            int held = Creatures(cave);
            // One of the creatures inside is killed; the player steps back out.
            _game.Send("teleport", new { x, y = (float)cave["y"] + 5000f, z });
            Assert.True(GameHost.Until(() =>
            {
                JToken one = _game.Send("creatures_near", new { radius = 60 }).FirstOrDefault(c => (string)c["name"] == "$enemy_fenring_cultist" && (bool)c["alive"]);
                return one != null && (bool)_game.Request("creature_set", new { zdo = (string)one["zdo"], healthPct = 0f })["ok"];
            }, Wait), _game.Send("creatures_near", new { radius = 60 }).ToString());
            _game.Send("teleport", new { x, z = z + 30f });
            Assert.True(GameHost.Until(() => (int)_game.Send("location_loot", new { x, z })["creatures"] == held - 1, Wait),
                _game.Send("location_loot", new { x, z }).ToString());
            JToken reset = _game.Send("location_reset", new { x, z });
            Assert.True((bool)reset["ok"], reset.ToString());
            Assert.True(GameHost.Until(() => (int)_game.Send("location_loot", new { x, z })["creatures"] == held, Wait),
                _game.Send("location_loot", new { x, z }).ToString());
            // The nearest is the cave itself; another location may lie within the 200 m looked at.
            Assert.Equal(12.0, (double)_game.Send("location_resets", new { x, z }).First()["dueInHours"], 1);
        }

        [Fact]
        public void HaldorMovesFromHisCampToARoadCamp()
        {
            JToken camp = Location("Vendor_BlackForest");
            _game.Send("teleport", new { x = (float)camp["x"], z = (float)camp["z"] + 10f });
            JToken moved = null;
            Assert.True(GameHost.Until(() => (bool)(moved = _game.Send("vtrader_relocate", new { id = "haldor" }))["ok"], Wait), moved?.ToString());
            JToken haldor = _game.Send("vtrader_state", new { id = "haldor" })["Traders"].Single();
            Assert.Equal(1, (int)haldor["Moves"]);
            Assert.NotEqual(0, (int)haldor["Current"]);
            Assert.Contains(haldor["SitesList"], s => (bool)s["Home"] && System.Math.Abs((float)s["IconX"] - (float)camp["x"]) < 1f);
            Assert.Contains(_game.Send("vtrader_state", new { id = "haldor" })["Log"], l => ((string)l).Contains("Haldor moved (forced) from spot 0"));
        }

        [Fact]
        public void FerryCarriesThePlayerToTheForestOutpost()
        {
            _game.Console("mmo_gold 500");
            Assert.True(GameHost.Until(() => (long)_game.Send("status")["self"]["gold"] >= 500, Wait), GameHost.LastSeen);
            _game.Send("ferry_set", new { speed = 30 });
            JToken crossing = _game.Send("ferry_state")["crossings"].Single(c => (string)c["id"] == "meadows_forest");
            Assert.True((bool)crossing["runs"], crossing.ToString());
            // The ferry sails only to a camp the player has found.
            JToken forest = _game.Send("camps").Single(c => (string)c["id"] == "forest");
            _game.Send("teleport", new { x = (float)forest["x"], z = (float)forest["z"] });
            Assert.True(GameHost.Until(() => _game.Send("camps_revealed").Any(c => (string)c["name"] == "Forest Outpost" && (bool)c["visited"]), Wait), GameHost.LastSeen);
            _game.Send("teleport", new { x = (float)crossing["a"][0], z = (float)crossing["a"][1] });
            string[] texts = null;
            Assert.True(GameHost.Until(() =>
            {
                _game.Send("close");
                if (!(bool)_game.Request("open", new { panel = "npc:ferryman_meadows_forest_0" })["ok"]) return false;
                texts = _game.Send("ui_texts", new { root = "ValheimMMO_FerryDialog" })["texts"].Select(t => (string)t).ToArray();
                return texts.Any(t => t.StartsWith("About ")) && (bool)_game.Request("ui_click", new { label = texts.First(t => t.StartsWith("Sail alone")) })["ok"];
            }, Wait), string.Join("\n", texts ?? new string[0]));
            // The crossing takes a minute or more of game time, longer while the machine is busy.
            Assert.True(GameHost.Until(() => Messages().Contains("Welcome to Forest Outpost"), 6 * Wait), string.Join("\n", Messages()));
            float[] at = Pos();
            Assert.True(System.Math.Abs(at[0] - (float)crossing["b"][0]) < 30f && System.Math.Abs(at[2] - (float)crossing["b"][1]) < 30f, string.Join(", ", at));
            Assert.True((long)_game.Send("status")["self"]["gold"] <= 440);
        }

        [Fact]
        public void AltarTakesItsOfferingAndCallsEikthyr()
        {
            JToken altar = Location("Eikthyrnir");
            _game.Send("teleport", new { x = (float)altar["x"], z = (float)altar["z"] + 8f });
            Assert.True(GameHost.Until(() => (string)_game.Send("altar_state")["location"] == "Eikthyrnir", Wait), GameHost.LastSeen);
            _game.Send("qc_quest", new { id = "slay_eikthyr", @do = "inject", def = new { npc = "sigrun", objectives = new[] { new { type = "kill", target = "Eikthyr", count = 1 } } } });
            _game.Send("give", new { prefab = "TrophyDeer", count = 2 });
            JToken offered = _game.Send("altar_interact");
            Assert.Equal(2, (int)offered["materials"]);
            Assert.Equal("TrophyDeer", (string)offered["state"]["offering"]);
            Assert.True(GameHost.Until(() => _game.Send("creatures_near", new { radius = 40 }).Any(c => (string)c["name"] == "$enemy_eikthyr"), 3 * Wait),
                offered.ToString());
            Assert.Equal(0, (int)_game.Send("altar_after")["materials"]);
        }

        [Fact]
        public void MistgateClearsItsMistWithADemistersField()
        {
            // The Mistlands are closed in the beta: they are opened while the player stands at Mistgate.
            _game.Send("gp_zones", new { count = 8 });
            try
            {
                JToken camp = _game.Send("camps").Single(c => (string)c["id"] == "mistlands");
                _game.Send("teleport", new { x = (float)camp["x"], z = (float)camp["z"] - 10f });
                JToken field = null;
                Assert.True(GameHost.Until(() => (bool)(field = _game.Send("camp_demister"))["registered"], Wait), field?.ToString());
                Assert.DoesNotContain("Mistgate: no demister", _game.Log);
            }
            finally { _game.Send("gp_zones", new { count = 2 }); }
        }

        [Fact]
        public void ADropOlderThanGroundItemMinutesIsSweptAway()
        {
            _game.Send("teleport", new { x = 30f, z = 30f });
            Assert.True(GameHost.Until(() => System.Math.Abs(Pos()[0] - 30f) < 2f && System.Math.Abs(Pos()[2] - 30f) < 2f, Wait), GameHost.LastSeen);
            string wood = (string)_game.Send("world_place", new { prefab = "Wood", distance = 4 })["zdo"];
            // A sweep a minute removes what has lain a minute: two minutes or more of game time.
            Assert.True(GameHost.Until(() => !(bool)_game.Send("zdo_exists", new { zdo = wood })["exists"], 6 * Wait),
                _game.Send("qw_cleanup_state").ToString());
            Assert.Contains(_game.Send("qw_cleanup_state")["recent"], r => ((string)r).StartsWith("removed Wood x1"));
        }
    }
}
