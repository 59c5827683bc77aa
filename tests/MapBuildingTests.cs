using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client-hosted world of <see cref="MapBuildingTests"/>: ghost building on everywhere, the game's
    /// own deaths (tombstones and death pins, not the plug-in's spirit), and a road network of the Meadows
    /// planned at 20 ms a frame, so that it is ready within the first minute. The bridge leaves the
    /// first-spawn intro to the plug-in's own skip ([Automation] SkipIntro = false).
    /// </summary>
    public sealed class BuildWorld : IDisposable
    {
        public GameHost Game { get; } = GameHost.Start(
            "[GhostBuild]\n\nEnabled = true\nOnlyInWard = false\n\n[Death]\n\nMmoDeath = false\n\n" +
            "[Roads]\n\nPlanBudgetMs = 20\nBiomes = Meadows\n\n[Automation]\n\nSkipIntro = false\n").WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }

    /// <summary>
    /// Flights, roads, death pins and building at the placement ghost (run notes:
    /// map-travel-building-world.md, ui-admin-anticheat-automation.md), on one client-hosted world.
    /// </summary>
    public class MapBuildingTests : IClassFixture<BuildWorld>
    {
        private readonly GameHost _game;

        public MapBuildingTests(BuildWorld world) => _game = world.Game;

        private JToken Self() => _game.Send("status")["self"];

        private int Count(string prefab) =>
            _game.Send("inventory").Where(i => (string)i["prefab"] == prefab).Sum(i => (int)i["stack"]);

        /// <summary>Stands at (x, z) once the teleport has landed (a zone not yet loaded lands in a later frame).</summary>
        private void GoTo(float x, float z)
        {
            _game.Send("teleport", new { x, z });
            JToken pos = null;
            Assert.True(GameHost.Until(() => Math.Abs((float)(pos = Self()["pos"])[0] - x) < 1.5 && Math.Abs((float)pos[2] - z) < 1.5),
                $"the player is at {pos}, not at {x},{z}");
        }

        /// <summary>
        /// Stands at a spot 40-70 m from the world's middle (200 m from the start camp) that lies in no
        /// no-build area and off the roads, which are planned first. Each test asks at its own bearing.
        /// </summary>
        private void GoToClearSpot(int bearing)
        {
            JToken roads = null;
            Assert.True(GameHost.Until(() => (string)(roads = _game.Send("roads_state"))["planner"] == "done"), "roads_state: " + roads);
            foreach (float r in new[] { 40f, 55f, 70f })
                for (int i = 0; i < 8; i++)
                {
                    double a = (bearing * 45 + i * 45) * Math.PI / 180;
                    float x = (float)(r * Math.Cos(a)), z = (float)(r * Math.Sin(a));
                    double road = (double)_game.Send("roads_near", new { x, z })["distance"];
                    if (_game.Send("nobuild", new { x, z })["area"].Type == JTokenType.Null && (road < 0 || road > 30))
                    {
                        GoTo(x, z);
                        return;
                    }
                }
            throw new InvalidOperationException("no spot clear of no-build areas and roads near the world's middle");
        }

        private void TakeHammer(string piece)
        {
            _game.Send("give", new { prefab = "Hammer" });
            Assert.True((bool)_game.Send("equip", new { prefab = "Hammer" })["equipped"]);
            Assert.Equal(piece, (string)_game.Send("build_select", new { name = piece })["selected"]);
        }

        [Fact]
        public void TheFlightMasterFliesOverDiscoveredCampsForItsFare()
        {
            JToken[] perches = _game.Send("flight_net", new { known = "all" })["perches"].ToArray();
            JToken starter = perches.Single(p => (string)p["id"] == "starter"), forest = perches.Single(p => (string)p["id"] == "forest");
            GoTo((float)starter["x"] + 4, (float)starter["z"]);
            _game.Console("mmo_gold 2000");
            Assert.True(GameHost.Until(() => (long)Self()["gold"] >= 2000), "no gold: " + Self());

            // The way to the Forest Outpost passes over Jarlsheim: without it on the chart there is no flight.
            _game.Send("flight_discover", new { camps = new[] { "starter", "forest" } });
            JToken blocked = _game.Send("flight_fly", new { to = "forest" });
            Assert.Equal("The way passes over Jarlsheim: find it first", (string)blocked["blocked"]);
            Assert.Equal((long)blocked["goldBefore"], (long)blocked["goldAfter"]);

            _game.Send("flight_discover", new { camps = new[] { "starter", "capital", "forest" } });
            JToken flown = _game.Send("flight_fly", new { to = "forest" });
            Assert.Equal(new[] { "starter", "capital", "forest" }, flown["route"]["nodes"].Select(n => (string)n));
            Assert.Equal((int)flown["route"]["price"], (int)flown["cost"]);
            Assert.Equal((long)flown["goldBefore"] - (int)flown["cost"], (long)flown["goldAfter"]);
            JToken pos = null;
            Assert.True(GameHost.Until(() => Math.Abs((float)(pos = Self()["pos"])[0] - (float)forest["x"]) < 12
                && Math.Abs((float)pos[2] - (float)forest["z"]) < 12), $"the player is at {pos}, the Forest Outpost at {forest}");
        }

        [Fact]
        public void AFlightToAGuildHallIsRefusedWhereTheRidersGuildHasNone()
        {
            JToken starter = _game.Send("flight_net", new { known = "all" })["perches"].Single(p => (string)p["id"] == "starter");
            GoTo((float)starter["x"] + 4, (float)starter["z"]);
            // The player is in no guild, so no hall of the server's table is his. Until the world has his new
            // position the check still sees him take off far from the stop.
            JToken check = null;
            Assert.True(GameHost.Until(() => (string)(check = _game.Send("flightnode_check", new { name = "Player", ids = new[] { "starter" }, hall = new[] { 1000f, 1000f } }))["verdict"]
                == "no hall of the rider's guild there"), "verdict: " + check?["verdict"]);
        }

        [Fact]
        public void TheFirstSpawnIntroIsSkippedByThePlugIn()
        {
            Assert.True(GameHost.Until(() => _game.Log.Split('\n').Any(l => l.TrimEnd().EndsWith("] Skipped the first-spawn intro"))),
                "no skip of the plug-in's own in the log:\n" + _game.Log);
            Assert.DoesNotContain("(Automation.SkipIntro)", _game.Log);
        }

        [Fact]
        public void TheRoadNetworkIsPlannedAndDrawnOnTheMap()
        {
            JToken roads = null;
            Assert.True(GameHost.Until(() => (string)(roads = _game.Send("roads_state"))["planner"] == "done"), "roads_state: " + roads);
            Assert.StartsWith("ready: ", (string)roads["status"]);
            Assert.True((int)roads["roads"] > 0 && (double)roads["km"] > 0, roads.ToString());
            JToken layer = null;
            Assert.True(GameHost.Until(() => (bool)(layer = _game.Send("roads_map"))["drawn"]), "roads_map: " + layer);
            Assert.True((int)layer["pixels"] > 0, layer.ToString());
            // The road checks are the GMs'.
            Assert.Contains("not a GM", Windows.Lines(_game, "/roads report").Single());
        }

        [Fact]
        public void DeathPinsButTheLastAreClearedAfterAsking()
        {
            // Each death with something in the bags leaves a tombstone and its pin on the map.
            for (int i = 0; i < 2; i++)
            {
                _game.Send("give", new { prefab = "Wood", count = 3 });
                _game.Send("die");
                Assert.True(GameHost.Until(() => (bool)Self()["dead"]), "alive: " + Self());
                Assert.True(GameHost.Until(() => !(bool)Self()["dead"]), "no respawn: " + Self());
            }
            // Without the plug-in's death system the last death's pin is kept.
            Assert.Equal(1, (int)_game.Send("map_death_pins")["deaths"]);
            Assert.Equal("[Map] Use /clearpins deaths", Strip(Windows.Lines(_game, "/clearpins").Single()));
            Windows.Lines(_game, "/clearpins deaths");
            _game.Send("ui_click", new { label = "Remove" });
            Assert.True(_game.WaitForLog("[Map] Removed 1 death markers."), _game.Log);
            Assert.Equal(0, (int)_game.Send("map_death_pins")["deaths"]);
            Assert.Equal("[Map] No death markers to remove.", Strip(Windows.Lines(_game, "/clearpins deaths").Single()));
        }

        private static string Strip(string line) => System.Text.RegularExpressions.Regex.Replace(line, "<[^>]+>", "");

        [Fact]
        public void TheStartCampsNoBuildAreaRefusesAPieceAndTakesNothing()
        {
            JToken camp = _game.Send("nobuild", new { x = 0, z = 0 })["camps"].Single(c => (string)c["id"] == "starter");
            GoTo((float)camp["x"] + 5, (float)camp["z"] + 5);
            _game.Send("give", new { prefab = "Wood", count = 4 });
            int wood = Count("Wood");
            TakeHammer("wood_floor");
            try
            {
                JToken here = null;
                Assert.True(GameHost.Until(() => (string)(here = _game.Send("nobuild"))["status"] == "NoBuildZone"), "nobuild: " + here);
                Assert.Equal("camp:starter", (string)here["areaId"]);
                Assert.Equal("Meadows Camp", (string)here["area"]);
                // The hammer's placement ghost is judged on a later frame.
                JToken rules = null;
                Assert.True(GameHost.Until(() => (string)(rules = _game.Send("placement_rules"))["rule"] == "camp no-build area and roads"), "placement_rules: " + rules);
                Assert.StartsWith("No building near Meadows Camp: move ", (string)rules["refusing"]);
                Assert.False((bool)_game.Send("nobuild_place")["ok"]);
                Assert.Equal(wood, Count("Wood"));
            }
            finally { _game.Send("unequip", new { prefab = "Hammer" }); }
        }

        [Fact]
        public void GhostBuildingPlansAPieceBesideAWorkbenchWithoutMaterials()
        {
            GoToClearSpot(0);
            if (!(bool)_game.Send("ghost_state")["on"]) Windows.Lines(_game, "/ghost");
            Assert.True((bool)_game.Send("ghost_state")["on"]);
            JToken state = null;
            bool Said(string text) => GameHost.Until(() => (state = _game.Send("ghost_state"))["messages"].Any(m => (string)m == text));

            int wood = Count("Wood");
            _game.Send("ghost_place", new { prefab = "wood_floor" });
            Assert.True(Said("You need a Workbench nearby to plan that."), "ghost_state: " + state);
            string bench = (string)_game.Send("world_place", new { prefab = "piece_workbench", distance = 4 })["zdo"];
            try
            {
                _game.Send("ghost_place", new { prefab = "nonsense_piece" });
                Assert.True(Said("There is no such piece."), "ghost_state: " + state);
                _game.Send("ghost_place", new { prefab = "wood_floor" });
                Assert.True(Said("Planned Wood floor"), "ghost_state: " + state);
                Assert.True(GameHost.Until(() => (state = _game.Send("ghost_state"))["pieces"].Any()), "ghost_state: " + state);
                // A plan is a ghost: the piece without a solid collider, and nothing was paid for it.
                JToken plan = state["pieces"].Single();
                Assert.Equal("wood_floor", (string)plan["prefab"]);
                Assert.Equal(0, (int)plan["solid"]);
                Assert.Equal(wood, Count("Wood"));
                Windows.Lines(_game, "/ghost clear");
                Assert.True(Said("Removed 1 planned piece."), "ghost_state: " + state);
                Assert.Empty(state["pieces"]);
            }
            finally
            {
                _game.Send("world_remove", new { zdo = bench });
                Windows.Lines(_game, "/ghost");
            }
        }

        [Fact]
        public void GhostBuildingBuildsAFloorPlannedOnTheGroundThenTheWallPlannedOnIt()
        {
            GoToClearSpot(4);
            if (!(bool)_game.Send("ghost_state")["on"]) Windows.Lines(_game, "/ghost");
            JToken state = null;
            JToken Plan(string prefab) => (state = _game.Send("ghost_state"))["pieces"].FirstOrDefault(p => (string)p["prefab"] == prefab);
            string Confirm(string prefab) => (string)_game.Send("ghost_confirm", new { zdo = (string)Plan(prefab)["id"] })["reply"];

            _game.Send("give", new { prefab = "Wood", count = 20 });
            int wood = Count("Wood");
            // The bench stands behind the player, clear of the plans ahead.
            string bench = (string)_game.Send("world_place", new { prefab = "piece_workbench", distance = -3 })["zdo"];
            JToken ahead = _game.Send("ghost_place", new { prefab = "wood_floor" });
            try
            {
                Assert.True(GameHost.Until(() => Plan("wood_floor") != null), "ghost_state: " + state);
                // The wall planned on the floor's top is held up by a plan only.
                _game.Send("ghost_place", new { prefab = "woodwall", height = 0.2 });
                Assert.True(GameHost.Until(() => Plan("woodwall") != null), "ghost_state: " + state);
                Assert.Equal("Build the planned pieces under it first.", Confirm("woodwall"));

                // The floor stands on the ground: it is built, and then the wall on it.
                Assert.Null(Confirm("wood_floor"));
                Assert.True(_game.WaitForLog(" built wood_floor at "), _game.Log);
                Assert.True(GameHost.Until(() => (string)Plan("woodwall")["support"] == "Ground"), "ghost_state: " + state);
                Assert.Null(Confirm("woodwall"));
                Assert.True(_game.WaitForLog(" built woodwall at "), _game.Log);
                Assert.Equal(wood - 4, Count("Wood"));
            }
            finally
            {
                // The pieces built, or the plans left by a failure.
                foreach (JToken z in _game.Send("zdos_near", new { x = (float)ahead["x"], z = (float)ahead["z"], r = 1 })
                    .Where(z => new[] { "wood_floor", "woodwall", "MMO_GhostPiece" }.Contains((string)z["prefab"])))
                    _game.Send("world_remove", new { zdo = (string)z["zdo"] });
                _game.Send("world_remove", new { zdo = bench });
                Windows.Lines(_game, "/ghost");
            }
        }

        /// <summary>The placement lock's readout under the crosshair, once it matches <paramref name="expect"/> (null: once hidden).</summary>
        private string Readout(string expect)
        {
            string text = null;
            GameHost.Until(() =>
            {
                JToken r = _game.Send("ui_texts", new { root = Windows.Prefix + "PlacementLock" });
                text = (bool?)r["open"] == true ? System.Text.RegularExpressions.Regex.Replace(string.Join("\n", r["texts"]), "<[^>]+>", "") : "";
                return expect == null ? text == "" : System.Text.RegularExpressions.Regex.IsMatch(text, expect);
            });
            Assert.True(expect == null ? text == "" : System.Text.RegularExpressions.Regex.IsMatch(text, expect), $"the readout is \"{text}\", not \"{expect}\"");
            return text;
        }

        [Fact]
        public void DeleteLocksThePieceAndTheArrowKeysNudgeIt()
        {
            GoToClearSpot(2);
            TakeHammer("wood_floor");
            try
            {
                JToken ghost = null;
                Assert.True(GameHost.Until(() => (bool)(ghost = _game.Send("place_lock"))["active"] && (string)ghost["status"] == "Valid"), "place_lock: " + ghost);
                // The keys are read while the ghost is updated: nothing else asks for the ghost until the readout answers.
                _game.Type("key Delete");
                Readout(@"^Locked   step 0\.1 m \(- \+\)   not moved$");
                Assert.True(_game.WaitForLog("Piece locked: move it with Up Left Down Right, Page Up Page Down"), _game.Log);
                float[] at = _game.Send("place_lock")["position"].ToObject<float[]>();

                // Page Up lifts it a step; Up moves it a step along the way the player faces (to the nearest axis).
                _game.Type("key PageUp");
                Readout(@"x \+0\.00  y \+0\.10  z \+0\.00$");
                _game.Type("key UpArrow");
                Readout(@"x [+-]0\.10  y \+0\.10  z \+0\.00$|x \+0\.00  y \+0\.10  z [+-]0\.10$");
                JToken now = _game.Send("place_lock");
                float[] off = now["offset"].ToObject<float[]>(), pos = now["position"].ToObject<float[]>();
                for (int i = 0; i < 3; i++) Assert.Equal(at[i] + off[i], pos[i], 2);

                _game.Type("key Delete");
                Readout(null);
                Assert.True(_game.WaitForLog("Piece unlocked"), _game.Log);
                Assert.False((bool)_game.Send("place_lock")["locked"]);
            }
            finally
            {
                _game.Send("place_lock", new { @do = "unlock" });
                _game.Send("unequip", new { prefab = "Hammer" });
            }
        }

        [Fact]
        public void TheBlueprintWindowOpensAtAWorkbenchWithTheAreaItDraws()
        {
            GoToClearSpot(4);
            Windows.Lines(_game, "/blueprint");
            // The centre message goes to the plug-in's notices.
            Assert.True(GameHost.Until(() => _game.Send("messages", new { count = 3 }).Any(m => (string)m == "Stand at a workbench to save a blueprint.")),
                "messages: " + _game.Send("messages"));
            string bench = (string)_game.Send("world_place", new { prefab = "piece_workbench", distance = 2 })["zdo"];
            try
            {
                Windows.Lines(_game, "/blueprint");
                string text = Windows.Text(_game, "BlueprintPanel", "SAVE THE BUILD ROUND THIS WORKBENCH");
                Assert.Contains("Area 10 x 10 m, 8 m high", text);
                // The bench alone stands in the outline.
                Assert.Contains("Pieces in the outline: about 1", text);
            }
            finally
            {
                _game.Send("close");
                _game.Send("world_remove", new { zdo = bench });
            }
        }

        [Fact]
        public void AnItemStandOpensThePickerWithWhatTheBagsHoldThatFits()
        {
            GoToClearSpot(6);
            _game.Send("give", new { prefab = "Wood", count = 7 });
            string stand = (string)_game.Send("world_place", new { prefab = "itemstand", distance = 2 })["zdo"];
            try
            {
                // E on an empty stand the player built opens the picker, not the game's "hang what is in hand".
                _game.Send("world_interact", new { zdo = stand });
                string text = Windows.Text(_game, "StandPicker", "Pick what to hang on it.");
                // Its one slot of wood shows the stack.
                Assert.Contains(Count("Wood").ToString(), text.Split('\n'));
            }
            finally
            {
                _game.Send("stand_picker", new { @do = "close" });
                _game.Request("world_remove", new { zdo = stand });
            }
        }
    }
}
