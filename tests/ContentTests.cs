using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that run on the game's own content (the stand-in prefabs: build tools, stations, items with
    /// their values, fish, ships), on one client-hosted world.
    /// </summary>
    public class ContentTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public ContentTests(ClientWorld world) => _game = world.Game;

        private int Count(string prefab) =>
            _game.Send("inventory").Where(i => (string)i["prefab"] == prefab).Sum(i => (int)i["stack"]);

        /// <summary>The local player's height (the world's objects are placed where the player stands).</summary>
        private float PlayerY() => (float)_game.Send("status")["self"]["pos"][1];

        private JToken Place(string piece)
        {
            Assert.Equal(piece, (string)_game.Send("build_select", new { name = piece })["selected"]);
            Assert.Equal("Valid", (string)_game.Send("place_lock")["status"]);
            return _game.Send("nobuild_place")["ok"];
        }

        [Fact]
        public void HammerPlacesAWorkbenchThenAWallWithinItsRange()
        {
            _game.Send("give", new { prefab = "Hammer" });
            _game.Send("give", new { prefab = "Wood", count = 14 });
            int wood = Count("Wood");
            Assert.True((bool)_game.Send("equip", new { prefab = "Hammer" })["equipped"]);

            // A wall needs a workbench in range: refused, and nothing is taken.
            Assert.False((bool)Place("woodwall"));
            Assert.Equal(wood, Count("Wood"));
            // The bench takes 10 wood, then the wall beside it 2.
            Assert.True((bool)Place("piece_workbench"));
            Assert.True((bool)Place("woodwall"));
            Assert.Equal(wood - 12, Count("Wood"));
            // The fine wood set's wall is in the same hammer and takes fine wood instead.
            _game.Send("give", new { prefab = "FineWood", count = 2 });
            int fine = Count("FineWood");
            Assert.True((bool)Place("MMO_FineWood_woodwall"));
            Assert.Equal(fine - 2, Count("FineWood"));

            JToken ghost = _game.Send("place_lock")["position"];
            JToken[] built = _game.Send("zdos_near", new { x = (float)ghost[0], z = (float)ghost[2], r = 1 })
                .Where(z => (string)z["prefab"] != "Player").ToArray();
            Assert.Equal(new[] { "MMO_FineWood_woodwall", "piece_workbench", "woodwall" }, built.Select(z => (string)z["prefab"]).OrderBy(n => n));
            Assert.All(built, z => Assert.NotEqual(0L, (long)z["creator"]));
            foreach (JToken z in built) _game.Send("world_remove", new { zdo = (string)z["zdo"] });
            _game.Send("unequip", new { prefab = "Hammer" });
        }

        [Fact]
        public void BlueprintSavesTheAreaOfAWorkbenchInAWard()
        {
            float y = PlayerY();
            string bench = (string)_game.Send("world_place", new { prefab = "piece_workbench", distance = 2, y })["zdo"];
            string ward = (string)_game.Send("world_place", new { prefab = "guard_stone", distance = 1, y })["zdo"];
            _game.Send("world_interact", new { zdo = ward });   // switches the ward on
            try
            {
                // The bench is found by its station name ($piece_workbench) within 5 m of the player.
                Assert.Equal(JTokenType.Null, _game.Send("bp_save", new { name = "Longhouse" })["ok"].Type);
                Assert.True(_game.WaitForLog("Blueprints: Player saved 'Longhouse'"), _game.Log);
                JToken saved = _game.Send("bp_server")["list"].Single(b => (string)b["name"] == "Longhouse");
                Assert.Equal(new[] { "piece_workbench" }, saved["prefabs"].Select(p => (string)p));
            }
            finally
            {
                _game.Send("world_remove", new { zdo = bench });
                _game.Send("world_remove", new { zdo = ward });
            }
        }

        [Fact]
        public void FishingCatchLandsAPerchWithItsWeight()
        {
            _game.Console("mmo_gold 600");
            // Learning costs 5s (500 copper), paid once the gold has arrived.
            Assert.True(GameHost.Until(() => (long)_game.Send("status")["self"]["gold"] >= 500), GameHost.LastSeen);
            JToken learn = _game.Send("fishing_learn");
            Assert.True((string)learn["why"] == "You learned Fishing", learn.ToString());
            JToken caught = _game.Send("fishing_catch", new { zone = "Meadows", outcome = "none" });
            Assert.True((bool)caught["counted"]);
            // The weight is rolled by the world's owner and arrives in a later frame.
            JToken fish = null;
            Assert.True(GameHost.Until(() => (float)(fish = _game.Send("fishing_state")["catches"].Single(c => (string)c["prefab"] == "Fish1"))["weight"] > 0f), GameHost.LastSeen);
            // fishing.json: a Meadows perch weighs 0.5 to 2.
            Assert.InRange((float)fish["weight"], 0.5f, 2f);
        }

        [Fact]
        public void WandTakesItsDamageFromTheClubAndKnife()
        {
            _game.Console("mmo_setlevel 10");
            _game.Console("mmo_setclass volva");
            JToken wand = _game.Send("wand_equip", new { prefab = "MMO_WandBirch", tier = 0, rarity = "Rare" });
            Assert.Equal("MMO_WandBirch", (string)wand["wand"]);
            Assert.True((float)wand["baseDamage"] > 0f, wand.ToString());
            Assert.True((float)wand["perHit"] >= (float)wand["baseDamage"], wand.ToString());
        }

        [Fact]
        public void DamagedSwordIsRepairedForGold()
        {
            _game.Console("mmo_gold 5000");
            Assert.True(GameHost.Until(() => (long)_game.Send("status")["self"]["gold"] >= 5000), GameHost.LastSeen);
            _game.Send("give", new { prefab = "SwordIron" });
            _game.Send("set_durability", new { prefab = "SwordIron", pct = 0.25 });
            JToken worn = _game.Send("durability").Single(i => (string)i["prefab"] == "SwordIron");
            Assert.True((int)worn["cost"] > 0);

            JToken repair = _game.Send("repair_one_gold", new { prefab = "SwordIron" });
            Assert.Equal(JTokenType.Null, repair["answer"].Type);
            Assert.Equal(1.0, (double)repair["condition"]);
            Assert.Equal((long)repair["goldBefore"] - (int)worn["cost"], (long)repair["goldAfter"]);
        }

        [Fact]
        public void SmelterOpensInTheFurnaceWindow()
        {
            string smelter = (string)_game.Send("world_place", new { prefab = "smelter", distance = 2, y = PlayerY() })["zdo"];
            try
            {
                JToken open = _game.Send("furnace_open");
                Assert.True((bool)open["found"] && (bool)open["open"], open.ToString());
            }
            finally
            {
                _game.Send("furnace_close");
                _game.Send("world_remove", new { zdo = smelter });
            }
        }

        [Fact]
        public void ShipPlacedIsFoundByVehicleAccess()
        {
            string ship = (string)_game.Send("world_place", new { prefab = "Karve", distance = 3, y = PlayerY() })["zdo"];
            try
            {
                JToken access = _game.Send("vehicle_access_get", new { nearest = "ship" });
                Assert.Equal("Ship", (string)access["kind"]);
                Assert.Equal(ship, (string)access["zdo"]);
            }
            finally
            {
                _game.Send("world_remove", new { zdo = ship });
            }
        }

        [Fact]
        public void LootMessageNamesTheItemInWords()
        {
            _game.Console("mmo_loot rare 1 melee");
            Assert.True(_game.WaitForLog("] Loot: <color="), _game.Log);
            string line = _game.Log.Split('\n').Last(l => l.Contains("] Loot: <color="));
            Assert.DoesNotContain("$item_", line);
        }
    }
}
