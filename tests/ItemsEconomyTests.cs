using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Items and the copper economy on the client-hosted world (the jobs the run notes mark WORKS).</summary>
    public class ItemsEconomyTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public ItemsEconomyTests(ClientWorld world) { _game = world.Game; }

        private long Gold() => (long)_game.Send("status")["self"]["gold"];

        private int Count(string prefab) =>
            _game.Send("inventory").Where(i => (string)i["prefab"] == prefab).Sum(i => (int)i["stack"]);

        private string[] Messages() => _game.Send("messages", new { count = 10 }).Select(m => (string)m).ToArray();

        /// <summary>Enough copper for what a test buys, paid in before it starts.</summary>
        private void Purse(long copper)
        {
            if (Gold() < copper) _game.Console("mmo_gold " + copper);
            Assert.True(GameHost.Until(() => Gold() >= copper), "gold " + Gold());
        }

        /// <summary>Takes the player to the starter camp, where its NPCs stand.</summary>
        private void ToStarterCamp()
        {
            JToken starter = _game.Send("camps").First(c => (string)c["id"] == "starter");
            _game.Send("teleport", new { x = (float)starter["x"] + 3, z = (float)starter["z"] + 3 });
        }

        /// <summary>Opens Sigrun, the starter camp's provisioner (the player walks to her).</summary>
        private void OpenVendor()
        {
            ToStarterCamp();
            Assert.True(GameHost.Until(() => (bool)_game.Request("open", new { panel = "npc:vendor" })["ok"], 60_000),
                _game.Request("open", new { panel = "npc:vendor" }).ToString());
        }

        [Fact]
        public void WalletTakesCopperAndCoinsPickedUpAtTwoEach()
        {
            Assert.Equal("Usage: mmo_gold <amount>", (string)JObject.Parse(_game.Console("mmo_gold abc"))["lines"].Single());
            long gold = Gold();
            _game.Console("mmo_gold 250");
            Assert.Equal(gold + 250, Gold());
            // Coins put in the bags leave them for the wallet.
            _game.Send("give", new { prefab = "Coins", count = 37 });
            Assert.True(GameHost.Until(() => Gold() == gold + 250 + 74), "gold " + Gold());
        }

        [Fact]
        public void ArmourWeightDecidesWhichClassMayWearAPiece()
        {
            _game.Request("unequip", new { prefab = "ArmorLeatherChest" });
            _game.Console("mmo_setclass volva");
            // The class is applied a few frames later.
            Assert.True(GameHost.Until(() => (string)_game.Send("status")["self"]["classId"] == "volva"), "not a volva");
            _game.Send("give", new { prefab = "ArmorLeatherChest" });
            JToken volva = _game.Send("equip", new { prefab = "ArmorLeatherChest" });
            Assert.False((bool)volva["equipped"]);
            Assert.Contains("Völvas can't wear leather armor", volva["announced"].Select(a => (string)a));
            _game.Console("mmo_setclass warrior");
            Assert.True((bool)_game.Send("equip", new { prefab = "ArmorLeatherChest" })["equipped"]);
        }

        [Fact]
        public void AGemSetInASocketAddsItsStatsAndNeedsALoupe()
        {
            // Rolled melee pieces, until one has a socket.
            JToken piece = null;
            for (int i = 0; i < 25 && (piece == null || (int)piece["sockets"] == 0); i++)
                piece = _game.Send("gems_item", new { tier = 1, rarity = 3, role = "Melee" });
            Assert.True((int)piece["sockets"] > 0, piece.ToString());
            int index = (int)piece["index"];
            const string gem = "MMO_Gem_Strength_0_0";
            Assert.Equal("Chipped Rough Bloodstone", (string)_game.Send("gems_give", new { id = gem })["name"]);
            Assert.Equal("You need a Gemcutter's Loupe to set gems.", (string)_game.Send("gems_socket", new { index, slot = 0, id = gem })["gem"]);
            _game.Send("give", new { prefab = "MMO_GemcuttersLoupe" });
            Assert.Equal("This piece has no such socket", (string)_game.Send("gems_socket", new { index, slot = (int)piece["sockets"], id = gem })["gem"]);
            Assert.Equal(JTokenType.Null, _game.Send("gems_socket", new { index, slot = 0, id = gem })["gem"].Type);
            JToken state = _game.Send("gems_item_state", new { index });
            Assert.Equal(gem, (string)state["sockets"][0]);
            Assert.Equal(2f, (float)state["gemStats"]["Strength"]);
            Assert.Equal(1f, (float)state["gemStats"]["Stamina"]);
            // A piece that binds when worn is bound to whoever set the gem.
            Assert.Equal("Player", (string)state["boundTo"]);
        }

        [Fact]
        public void TheTooltipComparesACarriedChestWithTheWornOne()
        {
            _game.Console("mmo_setclass warrior");
            _game.Send("give", new { prefab = "ArmorLeatherChest" });
            Assert.True((bool)_game.Send("equip", new { prefab = "ArmorLeatherChest" })["equipped"]);
            _game.Send("give", new { prefab = "ArmorBronzeChest" });
            string tip = (string)_game.Send("gp_compare", new { prefab = "ArmorBronzeChest" })["tip"];
            Assert.Contains("Compared to Armor leather chest:", tip);
            Assert.Matches(@"\+\d+(\.\d)? base armor", tip);
            Assert.Contains("Upgrade score: +", tip);
        }

        [Fact]
        public void ABagWornInABagSlotOpensItsCells()
        {
            JToken before = _game.Send("bags_state");
            Assert.True((bool)_game.Send("bags_give", new { prefab = "MMO_Bag06" })["added"]);
            JToken worn = _game.Send("bags_equip", new { prefab = "MMO_Bag06", slot = "Bag1" });
            Assert.True((bool)worn["equipped"], worn.ToString());
            Assert.Equal("MMO_Bag06", (string)worn["inv"]["worn"]["Bag1"]);
            Assert.Equal((int)before["bagSlots"] + 6, (int)worn["inv"]["bagSlots"]);
            Assert.Equal((int)before["openCells"] + 6, (int)worn["inv"]["openCells"]);
        }

        [Fact]
        public void ACookedFeastIsEatenForItsBuffAndACraftNeedsItsSkillAndStation()
        {
            Purse(1000);
            Assert.Equal("Requires Alchemy", (string)_game.Send("consumable_craft", new { prefab = "MMO_ElixirMight", mats = true })["failure"]);
            Assert.True((bool)_game.Send("learn_profession", new { name = "Cooking" })["knows"]);
            Assert.Equal("Requires a piece_cauldron nearby", (string)_game.Send("consumable_craft", new { prefab = "MMO_FeastMeadows", mats = true })["failure"]);
            string cauldron = (string)_game.Send("world_place", new { prefab = "piece_cauldron", distance = 2 })["zdo"];
            try
            {
                JToken craft = _game.Send("consumable_craft", new { prefab = "MMO_FeastMeadows", mats = true });
                Assert.True((bool)craft["ok"], craft.ToString());
                Assert.Equal(1, (int)craft["made"]);
                Assert.True((float)craft["skillAfter"] > (float)craft["skill"], craft.ToString());
            }
            finally { _game.Send("world_remove", new { zdo = cauldron }); }
            JToken eaten = _game.Send("consumable_use", new { prefab = "MMO_FeastMeadows" });
            Assert.True((bool)eaten["consumed"]);
            Assert.Equal("Meadows Feast", (string)eaten["state"]["slots"]["wellfed"]["name"]);
            Assert.Contains("+5 Stamina", eaten["state"]["effects"].Select(e => (string)e["tooltip"]));
        }

        [Fact]
        public void ACraftThatFindsTheBagsFullKeepsItsMaterials()
        {
            Purse(1000);
            Assert.True((bool)_game.Send("learn_profession", new { name = "Cooking" })["knows"]);
            // Two crafts' worth, so the materials' stacks free no slot when one craft's share is taken.
            _game.Send("consumable_mats", new { prefab = "MMO_FeastMeadows", times = 2 });
            int meat = Count("CookedMeat");
            while ((bool)_game.Send("give", new { prefab = "SwordIron" })["added"]) { }
            JToken craft = _game.Send("consumable_craft", new { prefab = "MMO_FeastMeadows", ignoreStation = true });
            _game.Send("remove_items", new { prefab = "SwordIron" });
            Assert.Equal("could not add the item", (string)craft["failure"]);
            Assert.Equal(meat, Count("CookedMeat"));
        }

        [Fact]
        public void TheFishingContestRanksACatchAndPaysTheWinner()
        {
            Purse(600);
            // Prizes are mailed to stored characters: the player is registered as one (again: "already taken").
            _game.Send("transfer_char", new { account = "acct-p", name = "Player" });
            _game.Send("fishing_learn");
            _game.Send("fishing_contest", new { op = "force", minutes = 10, species = "Fish1" });
            _game.Send("fishing_catch", new { zone = "Meadows", outcome = "none" });
            // The weight is rolled by the world's owner in a later frame.
            JToken board = null;
            Assert.True(GameHost.Until(() => (board = _game.Send("fishing_contest", new { op = "state", name = "Player" })["board"])["Board"]
                .Any(e => (string)e["Name"] == "Player")), board?.ToString());
            float weight = (float)board["Board"].Single(e => (string)e["Name"] == "Player")["Weight"];
            Assert.Equal(1, (int)board["View"]["MyRank"]);
            _game.Send("fishing_contest", new { op = "entry", name = "Other", weight = weight / 2 });
            long gold = Gold();
            JToken settled = _game.Send("fishing_contest", new { op = "settle" });
            Assert.Equal(new[] { "Player", "Other" }, settled["settled"]["Winners"].Select(w => (string)w["Name"]));
            // The first prize (1g) reaches the winner by mail; Other is no stored character.
            Assert.True(GameHost.Until(() => Gold() == gold + 10000), "gold " + Gold());
            Assert.Contains("Other: place 2 not paid, no such character", settled["board"]["Log"].Select(l => (string)l));
        }

        [Fact]
        public void TheFishingBarGameIsPlayedOutAndAStartTooSoonIsRefused()
        {
            const long sender = 424242;
            JToken ended = null;
            // A few of the bot's catches have fewer than the 3 inputs a catch needs (refused): the pace is let go and it plays again.
            for (int i = 0; i < 5 && (string)ended?["current"]["outcome"] is null or "Refused"; i++)
            {
                _game.Send("fishgame_server", new { op = "pace", sender });
                JToken started = _game.Send("fishgame_server", new { op = "start", prefab = "Fish1", sender })["current"];
                Assert.True((float)started["Difficulty"] > 0f, started.ToString());
                ended = _game.Send("fishgame_server", new { op = "end", bot = true, sender });
            }
            Assert.Contains((string)ended["current"]["outcome"], new[] { "Caught", "Escaped" });
            Assert.Equal(1, (int)ended["text"]["caught"] + (int)ended["text"]["escaped"]);
            Assert.Equal("too soon", (string)_game.Send("fishgame_server", new { op = "start", prefab = "Fish1", sender })["current"]["refusal"]);
            Assert.Equal("That catch was not valid.", (string)_game.Send("fishgame_server", new { op = "end", sender = sender + 1 })["current"]["Note"]);
        }

        [Fact]
        public void ASmelterShowsItsQueueAndMissingFuelOnHover()
        {
            string smelter = (string)_game.Send("world_place", new { prefab = "smelter", distance = 3 })["zdo"];
            try
            {
                string timed = (string)_game.Send("qui_station_hover", new { prefab = "smelter", queue = "CopperOre", count = 3 })["timed"];
                Assert.Matches(@"^Ready in \d+s \(3 queued\)", timed);
                Assert.Contains("needs fuel", timed);
            }
            finally { _game.Send("world_remove", new { zdo = smelter }); }
        }

        [Fact]
        public void ABeastKilledDropsItsLevelsTrashInsteadOfCoin()
        {
            JToken boar = _game.Send("spawn", new { prefab = "Boar", level = 8 });
            // No rolled affixes: an arcane one makes it immune to a damage type, which may be the killing blow's.
            _game.Send("affix_set", new { zdo = (string)boar["zdo"], affixes = new string[0] });
            // The trash of the boar's level, and enough coin behind it for at least one piece.
            JToken coin = _game.Send("ecob_coin", new { prefab = "Boar", level = (int)boar["level"] });
            Assert.True((bool)coin["beast"]);
            Assert.True(GameHost.Until(() => (bool)_game.Send("lv_kill", new { zdo = (string)boar["zdo"] })["dead"]), GameHost.LastSeen);
            Assert.True(GameHost.Until(() => _game.Send("loot_window").Any(e => (string)e["prefab"] == (string)coin["trash"])),
                _game.Send("loot_window").ToString());
        }

        [Fact]
        public void TheEconomyGovernorAdvisesHigherRepairsWhenWalletsSwell()
        {
            object Rich(int n, double inflation) => new
            {
                inflation,
                samples = Enumerable.Range(0, n).Select(i => new { name = "p" + i, level = 25, wallet = 2_000_000 }).ToArray(),
            };
            JToken ran = _game.Send("gov_run", Rich(12, 2.0));
            Assert.False((bool)ran["last"]["Held"]);
            Assert.True((double)ran["last"]["Wallet"] > 2, ran.ToString());
            Assert.Equal(1.1, (double)ran["suggestedRepair"], 3);
            Assert.Equal(0.95, (double)ran["suggestedDrop"], 3);
            // Advise mode only suggests: the levers in force stay at the settings'.
            Assert.Equal(1.0, (double)ran["appliedRepair"], 3);
            // Fewer active characters than the minimum: held, back to the base levers.
            JToken thin = _game.Send("gov_run", Rich(3, 2.0));
            Assert.True((bool)thin["last"]["Held"]);
            Assert.Equal(1.0, (double)thin["suggestedRepair"], 3);
        }

        [Fact]
        public void AVendorSellsItsStockForCopperAndRefusesWhatItDoesNotSell()
        {
            Purse(100);
            OpenVendor();
            JToken arrows = _game.Send("vendor_buy", new { prefab = "ArrowFlint" });
            Assert.Equal(new[] { "ArrowFlint", "MeadHealthMinor" }, arrows["stock"].Select(s => (string)s));
            Assert.Equal(JTokenType.Null, arrows["bought"].Type);
            Assert.Equal(20, (int)arrows["delta"]);
            Assert.Equal((long)arrows["gold_before"] - (long)arrows["price"], (long)arrows["gold_after"]);
            Assert.Equal("Needs Honored with Meadows Camp", (string)_game.Send("vendor_buy", new { prefab = "MeadHealthMinor" })["bought"]);
            Assert.Equal("not in this vendor's stock", (string)_game.Send("vendor_buy", new { prefab = "SwordBlackmetal" })["bought"]);
            _game.Send("close");
        }

        [Fact]
        public void TelemetryTalliesTheDaysSinks()
        {
            Purse(100);
            long Spent() => (long?)_game.Send("ecob_stats")["today"]["sinks"]["vendorBuy"] ?? 0;
            long before = Spent();
            OpenVendor();
            long price = (long)_game.Send("vendor_buy", new { prefab = "ArrowFlint" })["price"];
            _game.Send("close");
            // The client's tallies reach the world's owner in batches.
            Assert.True(GameHost.Until(() => { _game.Send("ecob_tally_flush"); return Spent() == before + price; }), "vendorBuy " + Spent());
        }

        [Fact]
        public void AnItemSoldIsBoughtBackOnlyAtItsPrice()
        {
            _game.Send("give", new { prefab = "Club" });
            int clubs = Count("Club");
            JToken sold = _game.Send("qui_bb_sell", new { prefab = "Club" });
            Assert.True((bool)sold["ok"]);
            Assert.Equal(clubs - 1, Count("Club"));
            JToken entry = null;
            Assert.True(GameHost.Until(() => (entry = _game.Send("qui_bb_list", new { refresh = true })["items"]
                .LastOrDefault(e => (string)e["prefab"] == "Club")) != null), "no club to buy back");
            Assert.Equal((long)sold["price"], (long)entry["price"]);
            long gold = Gold();
            _game.Send("qui_bb_buy", new { id = (int)entry["id"], price = (long)entry["price"] - 1 });
            Assert.True(GameHost.Until(() => _game.Send("qui_bb_list")["log"].Any(l => (string)l == "refused: wrong price")), GameHost.LastSeen);
            _game.Send("qui_bb_buy", new { id = (int)entry["id"] });
            Assert.True(GameHost.Until(() => Count("Club") == clubs), _game.Send("qui_bb_list").ToString());
            Assert.Equal(gold - (long)entry["price"], Gold());
        }

        [Fact]
        public void SellJunkSellsTheCommonGearAndKeepsTheRest()
        {
            int Commons() => _game.Send("inventory").Count(i => (string)i["rarity"] == "Common" && !(bool)i["equipped"]);
            // Two plain pieces (a roll may come out better than asked: set pieces), and a rare one.
            int commons = Commons() + 2;
            for (int i = 0; i < 40 && Commons() < commons; i++) _game.Send("gems_item", new { tier = 1, rarity = 0, role = "Melee" });
            Assert.Equal(commons, Commons());
            string rare = (string)_game.Send("gems_item", new { tier = 1, rarity = 2, role = "Melee" })["name"];
            long gold = Gold();
            OpenVendor();
            // The dialog opens on the tab it showed last; on the Buy tab the one "Sell" button is the Sell tab's.
            if (!Windows.Text(_game, "VendorDialog", "SIGRUN").Contains("Sell junk")) _game.Send("ui_click", new { label = "Sell" });
            string strip = Windows.Text(_game, "VendorDialog", "Sell junk (").Split('\n').First(t => t.StartsWith("Sell junk ("));
            Assert.True(int.Parse(strip.Substring(11).TrimEnd(')')) >= 2, strip);
            _game.Send("ui_click", new { label = strip });
            // The confirmation's Sell button.
            Assert.StartsWith("Sell ", (string)_game.Send("ward_zone", new { op = "answer", yes = true })["q"]);
            Assert.True(GameHost.Until(() => Commons() <= commons - 2), "commons " + Commons());
            Assert.Contains(_game.Send("inventory"), i => (string)i["display"] == rare);
            Assert.True(Gold() > gold, "gold " + Gold());
            _game.Send("close");
        }

        [Fact]
        public void TheWanderingTraderStandsAtHisCampAndSellsFromHisShop()
        {
            Purse(5000);
            // His body stands at the camp while players are near.
            ToStarterCamp();
            JToken bjarni = _game.Send("trader_list")["traders"].Single(t => (string)t["id"] == "bjarni");
            Assert.Equal(new[] { "starter", "forest" }, bjarni["route"].Select(r => (string)r));
            Assert.Equal("starter", (string)bjarni["camp"]);
            JToken met = _game.Send("trader_interact", new { id = "bjarni" });
            Assert.True((bool)met["ok"] && (bool)met["open"], met.ToString());
            JToken item = null;
            Assert.True(GameHost.Until(() => (item = _game.Send("vr_client", new { vendor = "bjarni", refresh = true })["Offer"]["Replies"]?["bjarni"]?["Reply"]?["Offer"]?["Items"]
                ?.FirstOrDefault(i => (int)i["Left"] > 0)) != null), "no offer from Bjarni");
            string prefab = (string)item["Prefab"];
            int had = Count(prefab);
            long gold = Gold();
            _game.Send("vr_buy", new { vendor = "bjarni", prefab });
            Assert.True(GameHost.Until(() => Count(prefab) == had + (int)item["Count"]), prefab + " " + Count(prefab));
            Assert.Equal(gold - (long)item["Price"], Gold());
            _game.Send("close");
        }
    }
}
