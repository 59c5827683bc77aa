using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Social jobs between two real players: the world's host ("Player", registered on the realm
    /// with transfer_char) and Bob, who joined it from a second host program.
    /// </summary>
    public class TwoPlayerSocialTests : IClassFixture<TwoHosts>
    {
        private readonly GameHost _world, _bob;

        public TwoPlayerSocialTests(TwoHosts two)
        {
            _world = two.World;
            _bob = two.Bob;
            _world.Send("transfer_char", new { account = "acct-p", name = "Player" });
        }

        private string Both => _world.Log + "\n---- Bob\n" + _bob.Log;

        [Fact]
        public void AGuildInviteAndARankReachTheOtherPlayer()
        {
            _world.Console("/gcreate Iron Wolves");
            Assert.True(_world.WaitForLog("You founded <Iron Wolves>.", 60_000), _world.Log);
            _world.Console("/ginvite Bob");
            Assert.True(_world.WaitForLog("Invited Bob to <Iron Wolves>.", 60_000), _world.Log);
            Assert.True(_bob.WaitForLog("Player invites you to join <Iron Wolves>. Type  gaccept  or  gdecline.", 60_000), _bob.Log);
            _bob.Console("/gaccept");
            Assert.True(_bob.WaitForLog("You joined <Iron Wolves>.", 60_000), _bob.Log);
            Assert.True(_world.WaitForLog("[Guild] Bob has joined the guild.", 60_000), _world.Log);
            _world.Console("/gpromote Bob");
            // Bob joined as an Initiate (rank 4); one step up is a Member.
            Assert.True(_world.WaitForLog("[Guild] Player has promoted Bob to Member.", 60_000), Both);
            Assert.True(_bob.WaitForLog("[Guild] Player has promoted Bob to Member.", 60_000), Both);
            Assert.True(GameHost.Until(() => (int?)_bob.Send("guild_state")["view"]?["MyRank"] == 3), _bob.Send("guild_state").ToString());
        }

        [Fact]
        public void AFriendRequestAcceptedShowsTheFriendOnline()
        {
            _world.Console("/friend Bob see you at the gate");
            Assert.True(_world.WaitForLog("Friend request sent to Bob", 60_000), _world.Log);
            Assert.True(_bob.WaitForLog("Player wants to be your friend.", 60_000), _bob.Log);
            _bob.Console("/faccept Player");
            Assert.True(_bob.WaitForLog("You and Player are now friends.", 60_000), _bob.Log);
            Assert.True(_world.WaitForLog("Bob accepted your friend request.", 60_000), _world.Log);
            JToken mine = null, his = null;
            Assert.True(GameHost.Until(() =>
            {
                mine = (_world.Send("friends_list")["state"]?["Friends"] as JArray)?.FirstOrDefault(f => (string)f["Name"] == "Bob");
                his = (_bob.Send("friends_list")["state"]?["Friends"] as JArray)?.FirstOrDefault(f => (string)f["Name"] == "Player");
                return mine != null && his != null && (bool)mine["Online"] && (bool)his["Online"];
            }, 60_000), _world.Send("friends_list") + "\n---- Bob\n" + _bob.Send("friends_list"));
        }

        [Fact]
        public void InspectShowsTheOtherPlayersLevelAndClass()
        {
            JToken state = null;
            Assert.True(GameHost.Until(() =>
            {
                _world.Console("/inspect Bob");
                System.Threading.Thread.Sleep(1100);
                state = _world.Send("inspect_state");
                return state["data"]?["name"]?.ToString() == "Bob";
            }, 60_000), state + "\n" + Both);
            Assert.Equal(1, (int)state["data"]["level"]);
            Assert.Equal("warrior", (string)state["data"]["cls"]);
            Assert.True((bool)state["open"], state.ToString());
        }

        [Fact]
        public void ATradeAcceptedByBothMovesTheItem()
        {
            _world.Send("give", new { prefab = "Resin", count = 5 });
            JToken asked = null;
            Assert.True(GameHost.Until(() => (asked = _world.Send("trade_request", new { name = "Bob" }))["error"]!.Type == JTokenType.Null, 60_000),
                asked + "\n" + Both);
            Assert.True(GameHost.Until(() => (string)_bob.Send("trade_state")["phase"] == "asked"), _bob.Send("trade_state").ToString());
            _bob.Send("trade_accept_request");
            Assert.True(GameHost.Until(() => (string)_world.Send("trade_state")["phase"] == "open"
                && (string)_bob.Send("trade_state")["phase"] == "open"), _world.Send("trade_state") + "\n" + _bob.Send("trade_state"));
            _world.Send("trade_offer", new { items = new[] { "Resin" } });
            Assert.True(GameHost.Until(() => (_bob.Send("trade_state")["theirs"]?["Items"] as JArray)?.Count > 0), _bob.Send("trade_state").ToString());
            Accept(_world);
            Accept(_bob);
            Assert.True(GameHost.Until(() => _bob.Send("trade_item", new { op = "list", item = "Resin" })["items"]!.Sum(i => (int)i["m_stack"]) == 5, 60_000),
                _world.Send("trade_state") + "\n" + _bob.Send("trade_state"));
            Assert.True(_bob.WaitForLog("[Trade] Trade with Player: <color=#e8c872>Resin</color> x5", 60_000), Both);
            Assert.True(_world.WaitForLog("[Trade] Trade complete.", 60_000), Both);
            Assert.Equal(0, _world.Send("trade_item", new { op = "list", item = "Resin" })["items"]!.Sum(i => (int)i["m_stack"]));
        }

        /// <summary>Accepts the open trade once the side's offer has settled and the change lock ran out.</summary>
        private static void Accept(GameHost side)
        {
            JToken state = null;
            Assert.True(GameHost.Until(() =>
            {
                state = side.Send("trade_state");
                if (state["mine"] is JObject mine && (bool)mine["Accepted"] || (bool)state["done"]) return true;
                if ((bool)state["settled"] && (float)state["lockLeft"] <= 0f) side.Send("trade_accept");
                System.Threading.Thread.Sleep(500);
                return false;
            }), state?.ToString());
        }

        [Fact]
        public void ADuelAcceptedEndsWhenOneSideIsBeaten()
        {
            JToken asked = null;
            Assert.True(GameHost.Until(() => (asked = _bob.Send("duel_request", new { name = "Player" }))["expectedReason"]!.Type == JTokenType.Null, 60_000),
                asked + "\n" + Both);
            Assert.True(_world.WaitForLog("[Duel] Bob challenges you to a duel.", 60_000), Both);
            _world.Console("/duel accept");
            Assert.True(_bob.WaitForLog("[Duel] Player accepted the duel. Stay within 40 m of the flag.", 60_000), Both);
            Assert.True(_world.WaitForLog("[Duel] Duel with Bob. Stay within 40 m of the flag.", 60_000), Both);
            // The countdown: the fight begins when the world says so.
            Assert.True(GameHost.Until(() => (string)_world.Send("duel_state")["Mine"]?["Phase"] == "fighting", 60_000), _world.Send("duel_state").ToString());
            _world.Send("duel_hit", new { name = "Bob", damage = 1000f });
            Assert.True(_world.WaitForLog("[Duel] Player has defeated Bob in a duel.", 60_000), Both);
            Assert.True(_bob.WaitForLog("[Duel] Player has defeated Bob in a duel.", 60_000), Both);
            Assert.False(_bob.Send("status")["self"]!["dead"]?.Value<bool>() ?? false);
        }

        [Fact]
        public void AReportAboutTheOtherPlayerIsStoredOnTheWorld()
        {
            _bob.Console("/report Player took my boat and sank it");
            Assert.True(_bob.WaitForLog("Thank you. Your report about Player was sent to the moderators.", 60_000), Both);
            string file = Path.Combine(_world.GameFolder, "BepInEx", "config", "ValheimMMO", "reports.json");
            Assert.True(GameHost.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("took my boat and sank it")), file);
            JObject report = JArray.Parse(File.ReadAllText(file)).Cast<JObject>().Single(r => (string)r["Reason"] == "took my boat and sank it");
            Assert.Equal("Bob", (string)report["Reporter"]);
            Assert.Equal("Player", (string)report["Target"]);
        }
    }

    /// <summary>Two hosts whose world has a reports file that cannot be read.</summary>
    public sealed class UnreadableReports : TwoHosts
    {
        public const string Text = "{ not a list of reports";

        protected override void Prepare(string worldFolder) =>
            File.WriteAllText(Path.Combine(worldFolder, "BepInEx", "config", "ValheimMMO", "reports.json"), Text);
    }

    public class TwoPlayerReportsFileTests : IClassFixture<UnreadableReports>
    {
        private readonly UnreadableReports _two;

        public TwoPlayerReportsFileTests(UnreadableReports two)
        {
            _two = two;
            _two.World.Send("transfer_char", new { account = "acct-p", name = "Player" });
        }

        [Fact]
        public void AReportDoesNotWriteOverAReportsFileThatCouldNotBeRead()
        {
            _two.Bob.Console("/report Player took my boat and sank it");
            Assert.True(_two.Bob.WaitForLog("Thank you. Your report about Player was sent to the moderators.", 60_000), _two.Bob.Log);
            string file = Path.Combine(_two.World.GameFolder, "BepInEx", "config", "ValheimMMO", "reports.json");
            Assert.Equal(UnreadableReports.Text, File.ReadAllText(file));
        }
    }
}
