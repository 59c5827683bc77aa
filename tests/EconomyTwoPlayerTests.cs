using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Money and items between two players: the world's host ("Player", registered on the realm
    /// with transfer_char) and Bob, who joined from a second host program.
    /// </summary>
    public class EconomyTwoPlayerTests : IClassFixture<TwoHosts>
    {
        private readonly GameHost _world, _bob;

        public EconomyTwoPlayerTests(TwoHosts two)
        {
            _world = two.World;
            _bob = two.Bob;
            _world.Send("transfer_char", new { account = "acct-p", name = "Player" });
            _world.Send("camp_trip", new { op = "wallet", copper = 100000 });
        }

        private static string Log(GameHost host, string verb) => string.Join("\n", host.Send(verb)["log"]!.Select(l => (string)l));

        /// <summary>Player mails Bob the gold and the items, and Bob takes them; returns Bob's log.</summary>
        private string MailToBob(string subject, long gold, params string[] items)
        {
            JToken sent = _world.Send("mail_send", new { to = "Bob", subject, gold, items });
            Assert.True(sent["answer"]!.Type == JTokenType.Null, sent.ToString());
            JToken mail = null;
            Assert.True(GameHost.Until(() =>
            {
                _bob.Send("mail_inbox", new { refresh = true });
                mail = (_bob.Send("mail_inbox")["state"]?["Mails"] as JArray)?.FirstOrDefault(m => (string)m["Subject"] == subject);
                return mail != null;
            }), Log(_bob, "mail_inbox") + "\n---- world\n" + Log(_world, "mail_inbox"));
            JToken take = _bob.Send("mail_take", new { id = (long)mail["Id"] });
            Assert.True(take["take"]!.Type == JTokenType.Null, take.ToString());
            Assert.True(GameHost.Until(() => (long)_bob.Send("mail_inbox")["gold"] == (long)take["goldBefore"] + gold), Log(_bob, "mail_inbox"));
            return Log(_bob, "mail_inbox");
        }

        [Fact]
        public void BobsCoinDropIsCreditedForHisKillButNotForANoteAlone()
        {
            long Credit() => (long)_world.Send("worldevent_credit", new { name = "Bob" })["gold"];
            long before = Credit();
            // Bob's game tells the world of a Greydwarf's coin drop, but killed nothing.
            _bob.Send("coins_pay", new { copper = 40, prefab = "Greydwarf" });
            Assert.False(GameHost.Until(() => Credit() > before, 5_000), "credited " + (Credit() - before));
            // A boar Bob's game runs and he kills, with a sure coin drop: that one is credited.
            _world.Send("coins_admin", new { cmd = "coins_set", args = new { prefab = "Boar", coinDropChance = 1f } });
            try
            {
                Assert.True(GameHost.Until(() => (float)_bob.Send("coins_lookup", new { prefab = "Boar" })["chance"] == 1f), GameHost.LastSeen);
                string boar = (string)_bob.Send("spawn", new { prefab = "Boar" })["zdo"];
                _bob.Send("affix_set", new { zdo = boar, affixes = new string[0] });
                // A boar that dies before the world has heard of it is nobody's kill there.
                Assert.True(GameHost.Until(() => (bool)_world.Send("zdo_exists", new { zdo = boar })["exists"]), GameHost.LastSeen);
                Assert.True(GameHost.Until(() => (bool)_bob.Send("lv_kill", new { zdo = boar })["dead"]), GameHost.LastSeen);
                Assert.True(GameHost.Until(() => Credit() > before), _world.Log);
            }
            finally { _world.Send("coins_admin", new { cmd = "coins_set", args = new { prefab = "Boar", reset = true } }); }
        }

        [Fact]
        public void AMailWithMoneyAndAnItemIsTakenByItsReceiver()
        {
            _world.Send("give", new { prefab = "Resin", count = 7 });
            string received = MailToBob("resin", 250, "Resin");
            Assert.True(received.Contains("Received: <color=#e8c872>Resin</color> x7"), received);
            Assert.Equal(7, _bob.Send("trade_item", new { op = "list", item = "Resin" })["items"]!.Sum(i => (int)i["m_stack"]));
        }

        [Fact]
        public void AnAuctionIsListedAndBoughtOutByAnotherPlayer()
        {
            string tag = (string)_world.Send("trade_item", new { op = "make", rarity = "Rare", tier = 1 })["tag"];
            JToken listed = _world.Send("ah_list", new { item = "tag:" + tag, startBid = 500, buyout = 2000, hours = 24 });
            Assert.True(listed["answer"]!.Type == JTokenType.Null, listed.ToString());
            JToken seen = null;
            Assert.True(GameHost.Until(() =>
            {
                _bob.Send("ah_search", new { text = "" });
                seen = ((_bob.Send("ah_state")["results"] as JObject)?["Results"] as JArray)?.FirstOrDefault(a => (long)a["Buyout"] == 2000);
                return seen != null;
            }), Log(_bob, "ah_state") + "\n---- world\n" + Log(_world, "ah_state"));
            // Bob's money comes from the realm (a mail he takes), so his saves account for it.
            MailToBob("purse", 2500);
            JToken bought = _bob.Send("ah_buyout", new { id = (long)seen["Id"] });
            Assert.True(bought["answer"]!.Type == JTokenType.Null, bought.ToString());
            Assert.True(GameHost.Until(() => Log(_bob, "ah_state").Contains("You bought ")), Log(_bob, "ah_state"));
            Assert.Equal(2000, (long)bought["goldBefore"] - (long)bought["goldAfter"]);
            Assert.True(GameHost.Until(() => !_world.Send("ah_server")["auctions"]!.Any(a => (long)a["Id"] == (long)seen["Id"])), GameHost.LastSeen);
        }
    }
}
