using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Party and raid jobs between two real players: the world's host ("Player", the party's leader)
    /// and Bob, who joined it from a second host program. Each test first makes the two a plain party.
    /// </summary>
    public class TwoPlayerGroupTests : IClassFixture<TwoHosts>
    {
        private readonly TwoHosts _two;
        private GameHost World => _two.World;
        private GameHost Bob => _two.Bob;

        public TwoPlayerGroupTests(TwoHosts two) => _two = two;

        private static JToken Party(GameHost host) => host.Send("status")["party"];

        private static string[] PartyOf(GameHost host) =>
            ((Party(host)["members"] as JArray) ?? new JArray()).Select(m => (string)m["name"]).OrderBy(n => n).ToArray();

        /// <summary>Whether <paramref name="text"/> shows in the host's log after <paramref name="mark"/> (a length of its log), in time.</summary>
        private static bool Seen(GameHost host, int mark, string text, int milliseconds = 60_000) =>
            GameHost.Until(() => host.Log.IndexOf(text, mark, StringComparison.Ordinal) >= 0, milliseconds);

        private string Logs => World.Log + "\n---- Bob\n" + Bob.Log;

        /// <summary>Player and Bob in one plain party (Player invites, Bob accepts; a raid is made a party again).</summary>
        private void PartyOfTwo()
        {
            if (!PartyOf(World).SequenceEqual(new[] { "Bob", "Player" }) || !PartyOf(Bob).SequenceEqual(new[] { "Bob", "Player" }))
            {
                int mark = Bob.Log.Length;
                Assert.Contains("Invited Bob", World.Console("/invite Bob"));
                Assert.True(Seen(Bob, mark, "[Party] Player invited you to a party."), Bob.Log);
                Bob.Console("/accept");
                Assert.True(GameHost.Until(() => PartyOf(World).SequenceEqual(new[] { "Bob", "Player" })
                    && PartyOf(Bob).SequenceEqual(new[] { "Bob", "Player" }), 60_000), Logs);
            }
            if ((bool)Party(World)["raid"]) Assert.Contains("Converted to a party", World.Console("/convertparty"));
            Assert.True(GameHost.Until(() => !(bool)Party(Bob)["raid"], 60_000), Logs);
        }

        private static int GroupOf(GameHost host, string name) =>
            (int)((JArray)Party(host)["members"]).First(m => (string)m["name"] == name)["group"];

        [Fact]
        public void ARaidAndItsGroupsAreSeenOnBothSides()
        {
            PartyOfTwo();
            int mark = Bob.Log.Length;
            Assert.Contains("Converted to a raid", World.Console("/convertraid"));
            Assert.True(Seen(Bob, mark, "[Group] The party is now a raid (up to 30, in groups of 5)."), Bob.Log);
            Assert.True((bool)Party(Bob)["raid"]);

            Assert.Contains("Bob moved to group 3", World.Console("/raidgroup Bob 3"));
            Assert.True(GameHost.Until(() => (int)Party(Bob)["myGroup"] == 3, 60_000), Party(Bob).ToString());
            Assert.Equal(3, GroupOf(Bob, "Bob"));
            Assert.Equal(1, GroupOf(Bob, "Player"));
            Assert.Equal(3, GroupOf(World, "Bob"));
            Assert.Equal(1, (int)Party(World)["myGroup"]);

            // An assistant's move goes to the leader, who makes it and sends the raid out again.
            int world = World.Log.Length;
            Assert.Contains("Bob is a raid assistant", World.Console("/raidassist Bob"));
            Assert.True(GameHost.Until(() => Bob.Console("/raidgroup Bob 4").Contains("Moving Bob to group 4..."), 60_000), Bob.Log);
            Assert.True(GameHost.Until(() => (int)Party(Bob)["myGroup"] == 4, 60_000), Party(Bob).ToString());
            Assert.True(Seen(World, world, "[Group] Bob: Bob moved to group 4"), World.Log);
            Assert.Equal(4, GroupOf(World, "Bob"));
        }

        [Fact]
        public void PartyAndRaidChatReachTheOtherPlayer()
        {
            PartyOfTwo();
            int bob = Bob.Log.Length, world = World.Log.Length;
            World.Console("/p pull the next camp");
            Assert.True(Seen(Bob, bob, "[Party] Player</color><color=#7fd4ff>: pull the next camp</color>"), Bob.Log);
            Bob.Console("/p ready");
            Assert.True(Seen(World, world, "[Party] Bob</color><color=#7fd4ff>: ready</color>"), World.Log);

            // In a raid a party line stays in the speaker's group of five; a raid line reaches everyone.
            World.Console("/convertraid");
            World.Console("/raidgroup Bob 2");
            Assert.True(GameHost.Until(() => (int)Party(Bob)["myGroup"] == 2, 60_000), Party(Bob).ToString());
            bob = Bob.Log.Length;
            World.Console("/p group one only");
            World.Console("/ra everyone stack up");
            Assert.True(Seen(Bob, bob, "[Raid] Player</color><color=#ff8c3a>: everyone stack up</color>"), Bob.Log);
            Assert.DoesNotContain("group one only", Bob.Log.Substring(bob));
            world = World.Log.Length;
            Bob.Console("/raid on my way");
            Assert.True(Seen(World, world, "[Raid] Bob</color><color=#ff8c3a>: on my way</color>"), World.Log);
        }

        [Fact]
        public void ARollTheLeaderStartsReachesBobAndBobWinsIt()
        {
            PartyOfTwo();
            Assert.Contains("Loot mode: NeedGreed", World.Console("mmo_lootmode needgreed"));
            World.Console("mmo_loot rare 0 melee");
            // The leader rolls; Bob's client gets its own window for the same piece.
            JArray prompts = null;
            Assert.True(GameHost.Until(() => (prompts = (JArray)Bob.Send("rolls")["prompts"]).Count == 1, 60_000), Logs);
            string item = (string)prompts[0]["item"];
            Assert.Equal(item, (string)((JArray)World.Send("rolls")["prompts"]).Single()["item"]);

            int bob = Bob.Log.Length, world = World.Log.Length;
            Bob.Send("rolls", new { choose = "greed" });
            World.Send("rolls", new { choose = "pass" });
            Assert.True(Seen(World, world, "Bob wins " + item + " (Greed "), World.Log);
            Assert.True(Seen(World, world, "[Party] Player: Pass, Bob: Greed "), World.Log);
            Assert.True(Seen(Bob, bob, "Bob wins " + item + " (Greed "), Bob.Log);
            // The piece is sent to the winner's loot window.
            Assert.True(GameHost.Until(() => Bob.Send("lootwindow")["entries"].Any(e => (string)e["display"] == item), 60_000),
                Bob.Send("lootwindow").ToString());
        }

        [Fact]
        public void ASoftReserveBobMakesIsKeptByTheLeaderAndDecidesTheRoll()
        {
            PartyOfTwo();
            try
            {
                World.Console("/sr open");
                Assert.True(GameHost.Until(() => (bool)Bob.Send("sr_state")["open"], 60_000), Bob.Log);
                int bob = Bob.Log.Length;
                Assert.Contains("Reserving SwordIron...", Bob.Console("/sr SwordIron"));
                string bobKey = ((JArray)Party(World)["members"]).First(m => (string)m["name"] == "Bob")["peerId"].ToString();
                Assert.True(GameHost.Until(() => World.Send("sr_state")["reserves"][bobKey]?.ToObject<string[]>().SequenceEqual(new[] { "SwordIron" }) == true, 60_000),
                    World.Send("sr_state").ToString());
                Assert.Contains("Bob: SwordIron", World.Console("/sr list"));
                Assert.True(Seen(Bob, bob, "[Party] Bob soft-reserves SwordIron"), Bob.Log);
                Assert.True(GameHost.Until(() => Bob.Send("sr_state")["reserves"][bobKey] != null, 60_000), Bob.Send("sr_state").ToString());

                // A reserved piece drops for the leader: only Bob rolls on it.
                bob = Bob.Log.Length;
                World.Send("give_rolled", new { prefab = "SwordIron", rarity = "Rare", to = "distribute" });
                Assert.True(Seen(Bob, bob, " is soft-reserved by Bob: only they roll"), Bob.Log);
                Assert.True(GameHost.Until(() => ((JArray)Bob.Send("rolls")["prompts"]).Count == 1, 60_000), Logs);
                Assert.Empty((JArray)World.Send("rolls")["prompts"]);
                Bob.Send("rolls", new { choose = "greed" });
                Assert.True(Seen(Bob, bob, "[Party] Player: Pass, Bob: Greed "), Bob.Log);
            }
            finally
            {
                World.Console("/sr reset");
                World.Console("/sr close");
            }
        }

        [Fact]
        public void AWardingRuneBobSharesReachesTheWorldsHost()
        {
            // The host's player is its own session on the server: Bob asks the server to pass the
            // rune on to it (the owner of its character), standing beside it.
            long host = (long)Bob.Send("scaling_state")["players"].First(p => (string)p["name"] == "Player")["owner"];
            JToken at = World.Send("status")["self"]["pos"];
            JToken received = null;
            Assert.True(GameHost.Until(() =>
            {
                Bob.Send("teleport", new { x = (float)at[0] + 2f, z = (float)at[2] });
                Bob.Send("shared_buff_request", new { peer = host, id = "warding", seconds = 60 });
                return GameHost.Until(() => (string)(received = World.Send("shared_buffs"))["LastReceived"] == "Warding Rune from Bob", 8_000);
            }, 90_000), received + "\n" + Logs);
            Assert.Contains("warding", World.Send("buffs").ToString());
        }

        [Fact]
        public void AFallenBobIsBroughtBackByTheLeadersResurrection()
        {
            PartyOfTwo();
            World.Console("mmo_setclass runeguard");
            World.Console("mmo_setlevel 40");
            World.Console("mmo_learnall");
            Bob.Send("die");
            // Bob rises as a spirit away from his body; the leader learns it from Bob's party status.
            Assert.True(GameHost.Until(() => (bool)Bob.Send("status")["self"]["spirit"], 60_000), Bob.Log);
            int world = World.Log.Length;
            Assert.True(GameHost.Until(() =>
            {
                World.Send("close");
                World.Console("mmo_resetcd");
                World.Send("use", new { ability = "Valhalla's Call" });
                return Seen(World, world, "Calling Bob back from Valhalla", 6000);
            }, 90_000), World.Log);
            Assert.True(GameHost.Until(() => !(bool)Bob.Send("status")["self"]["spirit"], 60_000), Bob.Log);
            Assert.Contains("Player brought you back to life", Bob.Send("messages", new { count = 10 }).Select(m => (string)m));
        }
    }
}
