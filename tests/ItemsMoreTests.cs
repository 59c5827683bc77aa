using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Item stands on the client-hosted world: the picker a player-built stand opens, and hanging from it.</summary>
    public class ItemsMoreTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public ItemsMoreTests(ClientWorld world) { _game = world.Game; }

        private string Picker() =>
            _game.Poll("ui_texts", new { root = Windows.Prefix + "StandPicker" }) is JToken r && (bool)r["foundRoot"] && (bool)r["open"]
                ? string.Join("\n", r["texts"].Select(t => (string)t)) : "closed";

        private bool Equipped(string prefab) =>
            _game.Send("inventory").Any(i => (string)i["prefab"] == prefab && (bool)i["equipped"]);

        [Fact]
        public void AStandThePlayerBuiltOffersOnlyWhatIsNotWornAndHangsIt()
        {
            // A club (level 2) in the hand: worn gear is not offered.
            _game.Console("mmo_setlevel 2");
            _game.Send("give", new { prefab = "Club" });
            Assert.True(GameHost.Until(() => (bool)_game.Send("equip", new { prefab = "Club" })["equipped"]), GameHost.LastSeen);
            // The player builds a stand 2 m ahead and presses it.
            JToken pressed = _game.Send("stand_picker", new { @do = "open" });
            Assert.True((bool)pressed["open"], pressed.ToString());
            string text = "";
            Assert.True(GameHost.Until(() => (text = Picker()).Contains("Nothing in your bags fits this stand.")), text);
            // Taken off, the club is offered.
            _game.Send("unequip", new { prefab = "Club" });
            Assert.True(GameHost.Until(() => (text = Picker()).Contains("Pick what to hang on it.")), text);
            // Hung (the picker's slot hangs it through the stand's UseItem): it leaves the bags and the picker closes.
            Assert.True((bool)_game.Send("standitem_use", new { item = "$item_club" })["ok"]);
            Assert.Equal("Club", (string)_game.Send("standitem_stands").Single()["item"]);
            Assert.DoesNotContain(_game.Send("inventory"), i => (string)i["prefab"] == "Club");
            Assert.True(GameHost.Until(() => (text = Picker()) == "closed"), text);
        }
    }
}
