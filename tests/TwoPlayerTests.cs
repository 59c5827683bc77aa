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
        public void AWhisperReachesTheOtherPlayer()
        {
            _two.World.Console("/w Bob meet me at the gate");
            Assert.True(_two.Bob.WaitForLog("Player</link></color><color=#ff80ff> whispers: meet me at the gate"), _two.Bob.Log);
            _two.Bob.Console("/w Player on my way");
            Assert.True(_two.World.WaitForLog("Bob</link></color><color=#ff80ff> whispers: on my way"), _two.World.Log);
        }
    }
}
