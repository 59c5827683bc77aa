using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs between two players of a dedicated realm: a runeguard's party buff reaching the other
    /// player, and level sync (mentoring) between two party members. Astrid (warrior, level 1) leads;
    /// Bjorn (runeguard) is raised to level 30 with the dev console.
    /// </summary>
    public class RealmTwoPlayerTests : IClassFixture<RealmTwoPlayers>
    {
        private readonly RealmTwoPlayers _two;
        private GameHost Astrid => _two.Astrid;
        private GameHost Bjorn => _two.Bjorn;
        private string Logs => Astrid.Log + "\n---- Bjorn\n" + Bjorn.Log + "\n---- server\n" + _two.Realm.Server.Log;

        public RealmTwoPlayerTests(RealmTwoPlayers two) => _two = two;

        private static string[] PartyOf(GameHost host) =>
            ((host.Send("status")["party"]?["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        /// <summary>Astrid and Bjorn in one party (Astrid invites, Bjorn accepts), Bjorn a level 30 runeguard.</summary>
        private void PartyOfTwo()
        {
            var both = new[] { "Astrid", "Bjorn" };
            if (!PartyOf(Astrid).SequenceEqual(both) || !PartyOf(Bjorn).SequenceEqual(both))
            {
                int mark = Bjorn.Log.Length;
                // The realm names a player's peer after the chosen character, and the player list follows within seconds.
                string invite = "";
                Assert.True(GameHost.Until(() => (invite = Astrid.Console("/invite Bjorn")).Contains("Invited Bjorn"), 60_000), invite + "\n" + Logs);
                Assert.True(GameHost.Until(() => Bjorn.Log.IndexOf("[Party] Astrid invited you to a party.", mark, StringComparison.Ordinal) >= 0, 60_000), Bjorn.Log);
                Bjorn.Console("/accept");
                Assert.True(GameHost.Until(() => PartyOf(Astrid).SequenceEqual(both) && PartyOf(Bjorn).SequenceEqual(both), 60_000), Logs);
            }
            if ((int)Bjorn.Send("levelsync_state")["level"] < 30)
            {
                Bjorn.Console("devcommands");
                Assert.Contains("Level set to 30", Bjorn.Console("mmo_setlevel 30"));
            }
        }

        [Fact]
        public void AWardingRuneCastByOnePlayerReachesTheOther()
        {
            PartyOfTwo();
            if ((int)Bjorn.Send("train", new { ability = "Warding Rune" })["rank"] == 0)
            {
                Bjorn.Console("mmo_gold 5000");
                JToken trained = Bjorn.Send("train", new { ability = "Warding Rune" });
                Assert.True((int)trained["rank"] > 0, trained.ToString());
            }
            // The server passes a buff on only between players who stand near each other: Bjorn goes to Astrid, and casts again
            // (its cooldown is 5 s) until the server has his new position.
            JToken cast = null;
            Assert.True(GameHost.Until(() =>
            {
                JToken at = Astrid.Send("status")["self"]["pos"];
                Bjorn.Send("teleport", new { x = (float)at[0] + 2f, z = (float)at[2] });
                cast = Bjorn.Send("use", new { ability = "Warding Rune" });
                return GameHost.Until(() => ((string)Astrid.Send("shared_buffs")["LastReceived"]) == "Warding Rune from Bjorn", 8_000);
            }, 90_000), cast + "\n" + Bjorn.Send("shared_buffs") + "\n" + Logs);
        }

        [Fact]
        public void MentoringSyncsTheHigherMemberDownToTheOthersLevel()
        {
            PartyOfTwo();
            _two.Realm.Server.Send("mentor_config", new { set = new { Enabled = true } });
            JToken state = null;
            Assert.True(GameHost.Until(() =>
            {
                Bjorn.Send("mentor_request", new { op = "on", arg = "Astrid" });
                System.Threading.Thread.Sleep(1000);
                state = Bjorn.Send("levelsync_state");
                return (bool)state["synced"];
            }, 90_000), state + "\n" + Bjorn.Send("mentor_client") + "\n" + Logs);
            Assert.Equal("mentor", (string)state["target"]["Kind"]);
            Assert.Equal(30, (int)state["level"]);
            Assert.True((int)state["combatLevel"] < 30, state.ToString());
        }

        [Fact]
        public void AMapPingReachesThePartyMember()
        {
            PartyOfTwo();
            int got = (int)Bjorn.Send("gperk_state")["pingsGot"];
            Assert.True((bool)Astrid.Send("map_ping", new { x = 33, z = 44 })["sent"]);
            JToken state = null;
            Assert.True(GameHost.Until(() => (int)(state = Bjorn.Send("gperk_state"))["pingsGot"] > got), "gperk_state: " + state + "\n" + Logs);
            Assert.Contains(state["pings"], p => (string)p["name"] == "Astrid" && (float)p["x"] == 33f && (float)p["z"] == 44f);
        }
    }
}
