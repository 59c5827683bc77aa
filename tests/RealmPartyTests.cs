using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The realm server's own view of its players: the party registry it builds from the clients' roster
    /// reports, and the starter kit it offers a character that enters its world.
    /// </summary>
    public class RealmPartyTests : IClassFixture<RealmTwoPlayers>
    {
        private readonly RealmTwoPlayers _two;
        private GameHost Astrid => _two.Astrid;
        private GameHost Bjorn => _two.Bjorn;

        public RealmPartyTests(RealmTwoPlayers two) => _two = two;

        private static string[] PartyOf(GameHost host) =>
            ((host.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        [Fact]
        public void ARollIsHeardByAPartyMemberFarAwayOnceTheClientsReportTheirParty()
        {
            var both = new[] { "Astrid", "Bjorn" };
            int mark = Bjorn.Log.Length;
            Assert.True(GameHost.Until(() => Astrid.Console("/invite Bjorn").Contains("Invited Bjorn")), GameHost.LastSeen);
            Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("[Party] Astrid invited you to a party.", mark, StringComparison.Ordinal) >= 0), GameHost.LastSeen);
            Bjorn.Console("/accept");
            Assert.True(GameHost.Until(() => PartyOf(Astrid).SequenceEqual(both) && PartyOf(Bjorn).SequenceEqual(both)), GameHost.LastSeen);

            // Bjorn goes 450 m away, out of a roll's hearing (40 m): only the party reaches him.
            JToken at = Astrid.Send("status")["self"]["pos"];
            Bjorn.Send("teleport", new { x = (float)at[0] + 450f, z = (float)at[2] });
            Assert.True(GameHost.Until(() => Math.Abs((double)Bjorn.Send("status")["self"]["pos"][0] - ((double)at[0] + 450)) < 5), GameHost.LastSeen);
            mark = Bjorn.Log.Length;
            Astrid.Console("/roll 100");
            Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("Astrid rolls ", mark, StringComparison.Ordinal) >= 0), GameHost.LastSeen + "\n" + Bjorn.Log.Substring(mark));
            string line = Bjorn.Log.Substring(Bjorn.Log.IndexOf("Astrid rolls ", mark, StringComparison.Ordinal)).Split('\n')[0];
            Assert.Matches(@"^Astrid rolls ([1-9][0-9]?|100) \(1-100\)\.", line);
            Bjorn.Console("/leave");
        }

        [Fact]
        public void TheRealmOffersAStoredCharacterItsClassStarterKit()
        {
            JToken offer = _two.Realm.Server.Send("starter_kit_offer", new { name = RealmServer.Character });
            Assert.True((bool)offer["sent"], offer.ToString());
            Assert.Equal("warrior", (string)offer["cls"]);
            JToken answer = null;
            Assert.True(GameHost.Until(() => (answer = _two.Realm.Server.Send("starter_kit_answer", new { name = RealmServer.Character }))["answer"].Type != JTokenType.Null), GameHost.LastSeen);
            Assert.Equal("placed", (string)answer["answer"]);
            Assert.True((bool)answer["starterKit"]);
            Assert.Contains("Nobody is not in the world", (string)_two.Realm.Server.Request("starter_kit_offer", new { name = "Nobody" })["error"]);
        }
    }
}
