using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Map pins and waypoints, gather tracking, zone text, basements, ward price, the landmark
    /// scroll and creature scaling (run notes: map-travel-building-world.md), on one client-hosted world.
    /// </summary>
    public class MapTravelTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public MapTravelTests(ClientWorld world) => _game = world.Game;

        private static readonly Random Rng = new Random();

        [Fact]
        public void PinIsStoredEditedFoundAndDeleted()
        {
            int x = Rng.Next(100, 900), z = -Rng.Next(100, 900);
            JToken made = _game.Send("map_pin", new { x, z, name = "Copper vein", kind = "Mine", color = 2, note = "north slope", compass = true });
            Assert.Equal("Orange", (string)made["info"]["colorName"]);
            Assert.Contains($"{x},{z}\tCopper vein\tMine\t2\t1\tnorth slope", (string)made["store"]);
            JToken edited = _game.Send("map_pin_edit", new { x, z, rename = "Old vein", color = 3, note = "moved" });
            Assert.Contains($"{x},{z}\tOld vein\tMine\t3\t1\tmoved", (string)edited["store"]);
            Assert.DoesNotContain("Copper vein", (string)edited["store"]);
            Assert.Contains(_game.Send("map_pins", new { search = "old v" })["own"], p => (string)p["name"] == "Old vein" && (int)p["x"] == x);
            JToken deleted = _game.Send("map_pin_delete", new { x, z });
            Assert.Equal("Old vein", (string)deleted["deleted"]);
            Assert.DoesNotContain("Old vein", (string)deleted["store"]);
        }

        [Fact]
        public void PinRefusesAnUnknownKindAndAMissingPin()
        {
            Assert.Contains("unknown pin kind Nonsense", (string)_game.Request("map_pin", new { x = 10, z = 10, name = "Home", kind = "Nonsense" })["error"]);
            Assert.Contains("no pin there", (string)_game.Request("map_pin_delete", new { x = 5555, z = 5555 })["error"]);
        }

        [Fact]
        public void WaypointShowsItsDistanceAndIsToggledAndCleared()
        {
            // The player stands at the origin: (400, 300) is 500 m away, (-30, 40) 50 m.
            JToken far = _game.Send("map_waypoint", new { x = 400, z = 300 });
            Assert.True((bool)far["has"]);
            Assert.Equal("500 m", (string)far["text"]);
            JToken toggled = _game.Send("map_waypoint", new { toggle = new { x = 400, z = 300 } });
            Assert.True((bool)toggled["toggled"]);
            Assert.False((bool)toggled["has"]);
            Assert.Equal("50 m", (string)_game.Send("map_waypoint", new { x = -30, z = 40 })["text"]);
            // A map click away from the marker moves it instead of clearing it.
            JToken moved = _game.Send("map_waypoint", new { toggle = new { x = 100, z = 100 } });
            Assert.False((bool)moved["toggled"]);
            Assert.True((bool)moved["has"]);
            Assert.False((bool)_game.Send("map_waypoint", new { clear = true })["has"]);
        }

        [Fact]
        public void PinDialogSavesANewPinWithItsFields()
        {
            int x = Rng.Next(100, 900), z = Rng.Next(100, 900);
            string name = "Dialog pin " + x;
            JToken saved = _game.Send("map_pin_dialog", new { open = "new", x, z, fill = new { name, note = "from the dialog", kind = "Mine", color = 1 }, save = true });
            Assert.True((bool)saved["ran"]);
            Assert.False((bool)saved["state"]["dialog"]);
            JToken found = _game.Send("map_pins", new { search = name });
            Assert.Contains($"{x},{z}\t{name}\tMine\t1\t0\tfrom the dialog", (string)found["store"]);
            _game.Send("map_pin_delete", new { x, z });
        }

        [Fact]
        public void MapZoomDoublesAndStaysWithinItsLimits()
        {
            // The zoom before is read in the same frame: the map eases out of the start camp's zoom meanwhile.
            JToken doubled = _game.Send("map_zoom", new { factor = 2 });
            Assert.Equal(Math.Min((double)doubled["before"] * 2, (double)doubled["max"]), (double)doubled["zoom"], 4);
            JToken most = _game.Send("map_zoom", new { factor = 1000 });
            Assert.Equal((double)most["max"], (double)most["zoom"], 6);
            JToken least = _game.Send("map_zoom", new { factor = 0.00001 });
            Assert.Equal((double)least["min"], (double)least["zoom"], 6);
        }

        [Fact]
        public void ZoneTextNamesTheZoneItsLevelsAndTheDistance()
        {
            JToken zone = _game.Send("map_zone", new { x = 100, z = -200 });
            Assert.Equal("Meadows, levels 1-9", (string)zone["text"]);
            Assert.StartsWith("x 100   z -200   (224 m)", (string)zone["full"]);
            Assert.StartsWith("x 3000   z 4000   (5.0 km)", (string)_game.Send("map_zone", new { x = 3000, z = 4000 })["full"]);
            Assert.False((bool)_game.Request("map_zone")["ok"]);
        }

        [Fact]
        public void GatherTrackingCyclesThroughTheLearnedProfessionsThenOff()
        {
            _game.Send("gather_item", new { unlearn = "Mining" });
            JToken mining = _game.Send("gather_item", new { item = "CopperOre", learn = true });
            Assert.Equal("Mining", (string)mining["prof"]);
            Assert.True((bool)mining["knows"]);
            Assert.Contains("Mining", mining["learnedNow"].Select(l => (string)l));
            Assert.True((bool)_game.Send("gather_item", new { item = "Thistle", learn = true })["knows"]);
            Assert.False((bool)_game.Send("gather_item", new { item = "Bogus", learn = true })["gatherable"]);
            // Tracking opens at skill 60: 25 m there, growing to 45 m at 100.
            Assert.Equal(26.7, Math.Round((double)_game.Send("map_learn", new { profession = "Mining", skill = 80 })["range"], 1));
            Assert.Equal(25.4, Math.Round((double)_game.Send("map_learn", new { profession = "Herbalism", skill = 65 })["range"], 1));
            _game.Send("map_track", new { value = "Off" });
            Assert.Equal("Mining", (string)_game.Send("map_track", new { cycle = true })["target"]);
            Assert.Equal("Herbalism", (string)_game.Send("map_track", new { cycle = true })["target"]);
            JToken off = _game.Send("map_track", new { cycle = true });
            Assert.Equal("Off", (string)off["value"]);
            Assert.True((bool)off["canTrack"]);
        }

        [Fact]
        public void BasementHatchRegistersItsDoorAndRoom()
        {
            int x = Rng.Next(20, 60), z = Rng.Next(20, 60);
            Assert.Empty(_game.Send("basement_doors", new { x, z, radius = 5 }));
            _game.Send("world_place", new { prefab = "MMO_Basement", x, z });
            JToken doors = null;
            Assert.True(GameHost.Until(() => (doors = _game.Send("basement_doors", new { x, z, radius = 5 })).Any()), "no door");
            JToken door = doors.Single();
            Assert.Equal(1, (int)door["depth"]);
            Assert.Equal(8000.0, (double)door["room"]["centreY"]);
        }

        [Fact]
        public void WardRecipeIsLoggedAndTheWardHasAPrice()
        {
            _game.WaitForLog("Ward cost: ");
            Assert.Contains("Ward cost: 10 Wood, 6 Stone, 4 Resin", _game.Log);
            // From the far price (1000) up to the near one (200000) close to camps and roads; the
            // starter camp is 200 m from the world's middle.
            Assert.InRange((long)_game.Send("ward_price", new { level = 10 })["price"], 1000L, 200000L);
        }

        [Fact]
        public void LandmarkScrollIsGivenOnceAndBound()
        {
            _game.Send("landmark_scroll", new { take = true });
            JToken given = _game.Send("landmark_scroll", new { give = true });
            Assert.Equal(1, (int)given["held"]);
            Assert.True((bool)given["bound"]);
            Assert.False((bool)given["tradeable"]);
            Assert.Equal(1, (int)_game.Send("landmark_scroll", new { give = true })["held"]);
            Assert.True(GameHost.Until(() => _game.Log.Contains("You received a Landmark Scroll")), "no message");
        }

        [Fact]
        public void CreatureScalingForOnePlayerKeepsFullFactors()
        {
            JToken scaled = _game.Send("scaling_at", new { x = 100, z = 100 })["scaled"];
            Assert.Equal("Open", (string)scaled["kind"]);
            Assert.Equal(1, (int)scaled["players"]);
            Assert.Equal(0.7, (double)scaled["healthPer"]);
            Assert.Equal(0.05, (double)scaled["damagePer"]);
            Assert.Equal(1.0, (double)scaled["healthFactor"]);
            Assert.Equal(1.0, (double)scaled["damageFactor"]);
        }
    }

    /// <summary>A death: the player stays a spirit, so it has its own world.</summary>
    public class MapTravelDeathTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public MapTravelDeathTests(ClientWorld world) => _game = world.Game;

        [Fact]
        public void ALethalHitTurnsThePlayerIntoASpirit()
        {
            Assert.False((bool)_game.Send("spirit_state")["spirit"]);
            _game.Send("qw_hearth_hurt", new { damage = 5000 });
            JToken self = null;
            Assert.True(GameHost.Until(() => (bool)(self = _game.Send("status")["self"])["dead"]), "alive: " + self);
            // The spirit's banner is shown from a later frame on.
            JToken spirit = null;
            Assert.True(GameHost.Until(() => ((string)(spirit = _game.Send("spirit_state"))["banner"] ?? "").Contains("You are a spirit"), 60_000), "spirit_state: " + spirit);
            Assert.True((bool)spirit["spirit"]);
            Assert.Contains("A Valkyrie carries your spirit", (string)spirit["banner"]);
        }
    }
}
