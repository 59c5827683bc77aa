using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Jobs between two players: a world's host ("Player") and Bob, who joined it from a second host program.</summary>
    public class TwoPlayerTests : IClassFixture<TwoHosts>
    {
        private readonly TwoHosts _two;

        public TwoPlayerTests(TwoHosts two) => _two = two;

        private static string[] PartyOf(GameHost host) =>
            ((host.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        [Fact]
        public void WhoListsBothPlayersOnBothSides()
        {
            // The server samples its players once a second (their characters' records every 5 s)
            // and answers one /who per player every 3 s.
            string world = "";
            Assert.True(GameHost.Until(() =>
            {
                world = _two.World.Console("/who");
                if (world.Contains("[Who] 2 players online") && world.Contains("[Who] Bob  1 Warrior")) return true;
                System.Threading.Thread.Sleep(3000);
                return false;
            }), world);
            Assert.Contains("[Who] 2 players online", world);
            Assert.Contains("[Who] Bob  1 Warrior  Meadows", world);
            Assert.Contains("[Who] Player  1 ", world);
            _two.Bob.Console("/who");
            Assert.True(_two.Bob.WaitForLog("[Who] 2 players online"), _two.Bob.Log);
            Assert.True(_two.Bob.WaitForLog("[Who] Player  1 "), _two.Bob.Log);
        }

        [Fact]
        public void AnInviteAcceptedMakesAPartyOfTwoOnBothSides()
        {
            Assert.Contains("Invited Bob", _two.World.Console("/invite Bob"));
            Assert.True(_two.Bob.WaitForLog("[Party] Player invited you to a party."), _two.Bob.Log);
            _two.Bob.Console("/accept");
            Assert.True(GameHost.Until(() => PartyOf(_two.World).SequenceEqual(new[] { "Bob", "Player" })
                && PartyOf(_two.Bob).SequenceEqual(new[] { "Bob", "Player" })), _two.World.Log + "\n---- Bob\n" + _two.Bob.Log);
            Assert.True(_two.World.WaitForLog("[Party] Bob joined the party."), _two.World.Log);
        }

        [Fact]
        public void AThirdPlayerFindsTheRealmFullAndIsBackAtTheMainMenu()
        {
            using (GameHost carol = GameHost.Start("", null, "-mmojoin", "127.0.0.1:" + _two.Port, "Carol", "-mmochar", "Carol"))
            {
                JToken error = null;
                // While the game loads its bridge answers "timeout".
                Assert.True(GameHost.Until(() => carol.Request("realm_connect_error") is JObject r && (bool)r["ok"] && (bool)(error = r["result"])["shown"], 120_000), carol.Log);
                Assert.StartsWith("This realm is full.", (string)error["text"]);
                Assert.DoesNotContain("Carol", TwoHosts.Names(_two.World));
            }
        }

        [Fact]
        public void AWhisperReachesTheOtherPlayer()
        {
            _two.World.Console("/w Bob meet me at the gate");
            Assert.True(_two.Bob.WaitForLog("Player</link></color><color=#ff80ff> whispers: meet me at the gate"), _two.Bob.Log);
            _two.Bob.Console("/w Player on my way");
            Assert.True(_two.World.WaitForLog("Bob</link></color><color=#ff80ff> whispers: on my way"), _two.World.Log);
        }
    }
}
