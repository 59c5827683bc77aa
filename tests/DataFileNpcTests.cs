using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The NPCs quests.json gives each role the code opens, at the camps the code places them:
    /// a class trainer at the Meadows Camp and Arnbjorn, the riding trainer, at Fuling Front.
    /// </summary>
    public class DataFileNpcTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public DataFileNpcTests(ClientWorld world) => _game = world.Game;

        private string[] Open() => _game.Send("status")["open"]!.Select(o => (string)o).ToArray();

        [Fact]
        public void TheClassTrainerOpensAndTrainsARank()
        {
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 4");
            _game.Send("camp_trip", new { op = "wallet", copper = 100000 });
            JToken starter = _game.Send("camps").First(c => (string)c["id"] == "starter");
            _game.Send("teleport", new { x = (float)starter["x"] + 3, z = (float)starter["z"] + 3 });
            Assert.True(GameHost.Until(() => _game.Request("open", new { panel = "npc:classtrainer" })["ok"]!.Value<bool>(), 60_000),
                _game.Request("open", new { panel = "npc:classtrainer" }).ToString());
            Assert.Contains("classtrainer", Open());
            // What the dialog's Train button does: the rank from the warrior's trainer.
            JToken trained = _game.Send("train", new { ability = "Provoke", trainer = "trainer_warrior" });
            Assert.True((bool)trained["learned"], trained.ToString());
            Assert.Equal(1, (int)trained["rank"]);
            Assert.True((long)trained["goldBefore"] > (long)trained["goldAfter"]);
        }

        [Fact]
        public void RidingIsLearnedFromArnbjornAtFulingFront()
        {
            _game.Console("mmo_setlevel 40");
            _game.Send("camp_trip", new { op = "wallet", copper = 2000000 });
            JToken plains = _game.Send("camps").First(c => (string)c["id"] == "plains");
            _game.Send("teleport", new { x = (float)plains["x"] + 3, z = (float)plains["z"] + 3 });
            Assert.True(GameHost.Until(() => _game.Request("open", new { panel = "npc:arnbjorn" })["ok"]!.Value<bool>(), 60_000),
                _game.Send("camps").ToString());
            JToken dialog = _game.Send("mount_dialog");
            Assert.True((bool)dialog["teaches"], dialog.ToString());
            JToken learned = _game.Send("mount_learn", new { tier = 1 });
            Assert.True(learned["ok"]!.Type == JTokenType.Null, learned.ToString());
            Assert.True(GameHost.Until(() => (int)_game.Send("mounts_state")["state"]!["Tier"] == 1), _game.Send("mounts_state").ToString());
        }
    }
}
