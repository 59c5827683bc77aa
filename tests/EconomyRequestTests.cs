using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Requests that carry money or items from a client to the realm (mail, auction, notice board,
    /// limited offers, player trade), on one client-hosted world. The local player "Player" and a
    /// second stored character "Bob" are registered on the realm with the bridge's transfer_char verb.
    /// </summary>
    public class EconomyRequestTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public EconomyRequestTests(ClientWorld world)
        {
            _game = world.Game;
            // Both calls are repeated by every test; the second time they answer "already taken".
            _game.Send("transfer_char", new { account = "acct-p", name = "Player" });
            _game.Send("transfer_char", new { account = "acct-b", name = "Bob" });
            _game.Send("camp_trip", new { op = "wallet", copper = 100000 });
        }

        private string MailLog() => string.Join("\n", _game.Send("mail_inbox")["log"]!.Select(l => (string)l));

        [Fact]
        public void MailWithMoneyAndAnItemReachesAnotherStoredCharacter()
        {
            _game.Send("give", new { prefab = "Wood", count = 10 });
            JToken sent = _game.Send("mail_send", new { to = "Bob", subject = "wood", gold = 250, items = new[] { "Wood" } });
            Assert.True(sent["answer"]!.Type == JTokenType.Null, sent.ToString());
            JToken mail = null;
            Assert.True(GameHost.Until(() =>
                (mail = _game.Send("mail_server", new { to = "Bob" })["mails"]!.FirstOrDefault(m => (string)m["Subject"] == "wood")) != null),
                "no mail in Bob's box\n" + MailLog());
            Assert.Equal(250, (long)mail["Gold"]);
            Assert.Equal("Wood", (string)mail["Items"]![0]!["Prefab"]);
            Assert.Equal(10, (int)mail["Items"]![0]!["Stack"]);
            Assert.Contains("Mail sent to Bob.", MailLog());
        }

        [Fact]
        public void RefusedMailGivesItsEscrowBack()
        {
            long before = (long)_game.Send("mail_send", new { to = "Nobody", subject = "x", gold = 100 })["goldBefore"];
            Assert.True(GameHost.Until(() => MailLog().Contains("No character named Nobody is known")), MailLog());
            // The client took the money and the postage; the refusal returns both.
            Assert.True(GameHost.Until(() => (long)_game.Send("mail_inbox")["gold"] == before), MailLog());
            Assert.Contains("Refunded", MailLog());
        }

        [Fact]
        public void AnItemIsListedOnTheAuctionHouse()
        {
            string tag = (string)_game.Send("trade_item", new { op = "make", rarity = "Rare", tier = 1 })["tag"];
            JToken listed = _game.Send("ah_list", new { item = "tag:" + tag, startBid = 500, buyout = 2000, hours = 24 });
            Assert.True(listed["answer"]!.Type == JTokenType.Null, listed.ToString());
            Assert.True(GameHost.Until(() => _game.Send("ah_server")["auctions"]!
                    .Any(a => (string)a["Seller"] == "Player" && (long)a["Buyout"] == 2000 && (long)a["StartBid"] == 500)),
                _game.Send("ah_state").ToString());
        }

        [Fact]
        public void ANoticeBoardRequestIsPosted()
        {
            _game.Send("nb_server", new { on = true });
            JToken posted = _game.Send("nb_post", new { prefab = "Stone", amount = 20, pay = 300 });
            Assert.True(posted["error"]!.Type == JTokenType.Null, posted.ToString());
            // 300 of pay and a 5 % posting fee of 15 leave the purse.
            Assert.Equal(315, (long)posted["gold"] - (long)posted["after"]);
            Assert.True(GameHost.Until(() => _game.Send("nb_server")["state"]!["Requests"]!
                .Any(r => (string)r["Prefab"] == "Stone" && (int)r["Amount"] == 20 && (long)r["Pay"] == 300)), GameHost.LastSeen);
        }

        [Fact]
        public void ALimitedOfferIsBought()
        {
            // Some of Sigrun's wares need standing with the Meadows Camp: the player has it.
            _game.Send("reputation_set", new { name = "Player", faction = "starter", points = 100000 });
            JToken Client() => _game.Send("vr_client", new { vendor = "starter_sigrun" })["Offer"]!;
            bool bought = false;
            for (int roll = 0; roll < 5 && !bought; roll++)
            {
                JToken items = _game.Send("vr_force", new { vendor = "starter_sigrun" })["Items"]!;
                int lists = (int)Client()["Lists"];
                _game.Send("vr_client", new { vendor = "starter_sigrun", refresh = true });
                Assert.True(GameHost.Until(() => (int)Client()["Lists"] > lists), GameHost.LastSeen);
                foreach (string prefab in items.Select(i => (string)i["Prefab"]))
                {
                    int logged = Client()["Log"]!.Count();
                    JToken buy = _game.Send("vr_buy", new { vendor = "starter_sigrun", prefab });
                    if (buy["Message"]!.Type != JTokenType.Null) continue;
                    Assert.True(GameHost.Until(() => Client()["Log"]!.Count() > logged), Client().ToString());
                    if (bought = ((string)Client()["Log"]!.Last()).StartsWith("ok " + prefab)) break;
                }
            }
            Assert.True(bought, Client().ToString());
        }

        [Fact]
        public void TradeWithANameStartsAPlayerTradeNotATradeChatLine()
        {
            string bare = _game.Console("/trade");
            Assert.Contains("Usage: /trade <name>", bare);
            string named = _game.Console("/trade Bob");
            Assert.DoesNotContain("Player: Bob", named);
            Assert.Contains("[Trade]", named);
        }
    }
}
