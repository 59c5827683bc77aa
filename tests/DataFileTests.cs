using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that stood on the plug-in's data files naming what its code names: armour pieces by
    /// slot, enchanting dust from salvage, First Aid, spell effects, quest runs, specializations.
    /// One client-hosted world for the class.
    /// </summary>
    public class DataFileTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public DataFileTests(ClientWorld world) => _game = world.Game;

        [Fact]
        public void TheFeetPieceIsAPairOfBoots()
        {
            JToken slots = _game.Send("starter_kit_pick", new { cls = "warrior", level = 1 })["slots"]!;
            Assert.Equal("Feet", (string)slots["Feet"]!["slot"]);
            Assert.StartsWith("MMO_Boots", (string)slots["Feet"]!["prefab"]);
            Assert.StartsWith("MMO_Gloves", (string)slots["Hands"]!["prefab"]);
            Assert.StartsWith("MMO_Bracers", (string)slots["Wrists"]!["prefab"]);
        }

        [Fact]
        public void AnEnchantIsPaidWithDustFromSalvage()
        {
            foreach (string prof in new[] { "Enchanting", "Blacksmithing", "Leatherworking", "Tailoring" })
                _game.Send("prof_grant", new { profession = prof, skill = 100 });
            // Two rare pieces salvaged give the dust and the essence a rare enchant costs.
            for (int i = 0; i < 2; i++)
            {
                string prefab = (string)_game.Send("trade_item", new { op = "make", rarity = "Rare", tier = 1 })["prefab"];
                JToken salvaged = _game.Send("transmog_leave", new { prefab, how = "salvaged" });
                Assert.True((bool)salvaged["removed"], salvaged.ToString());
            }
            _game.Send("camp_trip", new { op = "wallet", copper = 100000 });
            JToken enchant = _game.Send("enchant_apply", new { give = true, rarity = "Rare", tier = 1 });
            Assert.True((bool)enchant["ok"], enchant.ToString());
            Assert.NotNull((string)enchant["marker"]);
        }

        [Fact]
        public void ABandageHeals()
        {
            JToken used = _game.Send("bandage_test", new { prefab = "MMO_BandageHide" });
            Assert.True((bool)used["consumed"], used.ToString());
            Assert.True((bool)used["channeling"]);
            float hurt = (float)used["hp"];
            Assert.True(GameHost.Until(() => !(bool)_game.Send("bandage_state")["channeling"], 60_000), "the bandage never finished");
            JToken after = _game.Send("bandage_state");
            Assert.True((float)after["healed"] > 0f, after.ToString());
            Assert.True((float)after["hp"] > hurt, after.ToString());
        }

        [Fact]
        public void ACastPlaysItsEffect()
        {
            _game.Console("mmo_setclass volva");
            _game.Send("spawn", new { prefab = "Boar", distance = 5 });
            int sent = (int)_game.Send("spellfx_state")["spawned"]!["sent"];
            // The console line and the bridge request reach the game in separate frames: cast once the new class's Mana is in place.
            // A boar is peaceful and never chosen on its own, so it is selected again before each try.
            JToken use = null;
            Assert.True(GameHost.Until(() =>
            {
                _game.Send("target_enemy");
                return (bool)(use = _game.Send("use", new { ability = "Hex Bolt" }))["casting"];
            }), use?.ToString());
            Assert.True(GameHost.Until(() => _game.Send("spellfx_state")["spawned"]!["recent"]!.Any(r => (string)r == "Hex Bolt:Release")),
                _game.Send("spellfx_state").ToString());
            Assert.True((int)_game.Send("spellfx_state")["spawned"]!["sent"] > sent);
        }

        [Fact]
        public void EachQuestKindThatQuestRunsTakeHasAQuest()
        {
            var kinds = _game.Send("qt_quests").Select(q => (string)q["type"]).ToList();
            foreach (string kind in new[] { "escort", "defend", "rescue", "deliver" })
                Assert.Contains(kind, kinds);
        }

        [Fact]
        public void BlacksmithingOffersASpecializationAt210()
        {
            _game.Send("prof_grant", new { profession = "Blacksmithing", skill = 210 });
            JToken state = _game.Send("spec_state", new { profession = "Blacksmithing" });
            JToken spec = state["specs"]!.FirstOrDefault();
            Assert.True(spec != null, state.ToString());
            Assert.True(spec["blocked"]!.Type == JTokenType.Null, state.ToString());
            JToken chosen = _game.Send("spec_choose", new { spec = (string)spec["id"] });
            Assert.True((bool)chosen["ok"], chosen.ToString());
        }
        [Fact]
        public void TheGuildHearthstoneIsFoundWhereItStands()
        {
            _game.Send("transfer_char", new { account = "acct-p", name = "Player" });
            _game.Console("/gcreate Hearth Keepers");
            JArray at = (JArray)_game.Send("status")["self"]!["pos"]!;
            _game.Send("world_place", new { prefab = "MMO_GuildHearthstone", x = (float)at[0], y = (float)at[1], z = (float)at[2] + 2f });
            string check = "";
            Assert.True(GameHost.Until(() => (check = _game.Console("/ghallcheck")).Contains("Not a guild hall yet.")), check);
            Assert.Contains("Walls: 0 / 12", check);
        }
        [Fact]
        public void MapLearnGivesAGatheringProfessionThatGatheringKnows()
        {
            JToken learned = _game.Send("map_learn", new { profession = "Mining" });
            Assert.Contains("Mining", learned["learned"]!.Select(l => (string)l));
        }
    }
}
