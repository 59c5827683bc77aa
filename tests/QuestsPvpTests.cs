using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Sailing races on the client-hosted world (the world's owner keeps the races).</summary>
    public class QuestsPvpTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public QuestsPvpTests(ClientWorld world) { _game = world.Game; }

        private JToken Server() => _game.Send("race_state")["server"];

        private float[] Pos() => _game.Send("status")["self"]["pos"].Select(v => (float)v).ToArray();

        [Fact]
        public void AFreeRaceCalledSendsTheRacerToTheLineAtABoatsHelmAndGivingUpSendsHimHome()
        {
            float[] home = Pos();
            // Until the race server has answered the game's hello, an opening is refused for now.
            string refusal = null;
            Assert.True(GameHost.Until(() => (refusal = (string)_game.Send("race_open", new { course = "meadows_sprint" })["status"])
                != "The harbour master is still checking the records."), refusal);
            Assert.Null(refusal);
            JToken race = null;
            Assert.True(GameHost.Until(() => (race = Server()["races"].FirstOrDefault()) != null), GameHost.LastSeen);
            Assert.Equal("Player", (string)race["opener"]);
            Assert.Equal("You are already in a race.", (string)_game.Send("race_open", new { course = "forest_run" })["status"]);
            // One racer is enough for a race without a wager.
            _game.Send("race_call");
            JToken trip = null;
            Assert.True(GameHost.Until(() => (bool)(trip = _game.Send("race_travel"))["onRaceBoat"]), trip?.ToString());
            Assert.True(GameHost.Until(() => System.Math.Abs(Pos()[0] - home[0]) > 100), string.Join(",", Pos()));
            Assert.True(GameHost.Until(() => (string)(race = Server()["races"].FirstOrDefault())?["state"] == "Racing"), race?.ToString());
            Assert.Equal("Go!", (string)race["message"]);
            // Given up while racing: nobody finished, and the racer is taken back to where he was.
            _game.Send("race_leave");
            JToken done = null;
            Assert.True(GameHost.Until(() => (done = Server()["recent"].LastOrDefault()) != null && (string)done["outcome"] == "nobody finished: stakes paid back"), done?.ToString());
            Assert.True(GameHost.Until(() => System.Math.Abs(Pos()[0] - home[0]) < 3 && System.Math.Abs(Pos()[2] - home[2]) < 3), string.Join(",", Pos()));
        }
    }
}
