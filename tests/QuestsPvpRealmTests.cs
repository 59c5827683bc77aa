using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sailing races on a realm (RealmServer): the realm keeps the race and reads where its boat is; the
    /// bridge's race_hop moves the boat on the realm (a boat sailed 800 m would take minutes).
    /// </summary>
    public class QuestsPvpRealmTests : IClassFixture<RealmServer>
    {
        private readonly GameHost _server, _player;

        public QuestsPvpRealmTests(RealmServer realm) { _server = realm.Server; _player = realm.Player; }

        private JToken Race() => _server.Send("race_state")["races"].FirstOrDefault();

        private JToken Buoy(int i) => _server.Send("race_courses").First(c => (string)c["id"] == "meadows_sprint")["points"][i];

        /// <summary>Astrid opens a free race on the Meadows Sprint and calls it; returns the race once it is on.</summary>
        private JToken Start()
        {
            // After a race the harbour master checks the records again for a moment.
            string refused = null;
            Assert.True(GameHost.Until(() => (refused = (string)_player.Send("race_open", new { course = "meadows_sprint" })["status"]) == null), refused);
            Assert.True(GameHost.Until(() => Race() != null), GameHost.LastSeen);
            // A short countdown: the realm's frames are slow on a busy machine.
            _server.Send("race_test", new { countdown = 2f });
            _player.Send("race_call");
            JToken race = null;
            Assert.True(GameHost.Until(() => (string)(race = Race())?["state"] == "Racing"), race?.ToString());
            return race;
        }

        private void Hop(string boat, JToken to) => _server.Send("race_hop", new { zdo = boat, x = (float)to[0], z = (float)to[2] });

        /// <summary>The race is over for Astrid once her game has the result.</summary>
        private JToken Ended()
        {
            JToken client = null;
            Assert.True(GameHost.Until(() => (client = _player.Send("race_state")["client"])["race"].Type == JTokenType.Null
                && client["last_end"].Type == JTokenType.Object), client?.ToString());
            return client;
        }

        [Fact]
        public void ABoatThatJumpsToTheFirstBuoyIsDisqualified()
        {
            JToken race = Start();
            // Once the realm has seen the boat on the line (a second into the race), it jumps to the first buoy.
            Assert.True(GameHost.Until(() => (float)(race = Race())["racing"] >= 1f), race.ToString());
            Hop((string)race["racers"][0]["boat"], Buoy(1));
            JToken done = null;
            Assert.True(GameHost.Until(() => (done = _server.Send("race_state")["recent"].LastOrDefault()) != null
                && (string)done["id"] == (string)race["id"]), done?.ToString());
            Assert.Equal("disqualified: the boat jumped", (string)done["racers"][0]["out"]);
            Assert.Equal("nobody finished: stakes paid back", (string)done["outcome"]);
            Ended();
        }
    }
}
