using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Keys pressed the way a player presses them: a typed line "key I" holds the key down for one
    /// frame (the host stands in for the keyboard).
    /// </summary>
    public class KeyTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public KeyTests(ClientWorld world) => _game = world.Game;

        private string[] Open() => _game.Send("status")["open"].Select(t => (string)t).ToArray();

        private bool Shows(string root) => (bool?)_game.Send("ui_texts", new { root })["open"] ?? false;

        [Fact]
        public void KeyIOpensThePartyPanelAndKeyKTheCharacterWindow()
        {
            _game.Type("key I");
            Assert.True(GameHost.Until(() => Open().Contains("party")), "party panel\n" + _game.Log);
            _game.Type("key K");
            Assert.True(GameHost.Until(() => Open().Contains("character")), "character window\n" + _game.Log);
            _game.Send("close");
        }

        [Fact]
        public void CalendarOpensOnAltCAndNotOnCAlone()
        {
            // The calendar's key is Alt+C: C without the modifier leaves it shut.
            _game.Type("key C");
            GameHost.Until(() => false, 1_000);
            Assert.False(Shows("ValheimMMO_CalendarWindow"));
            _game.Type("key LeftAlt+C");
            Assert.True(GameHost.Until(() => Shows("ValheimMMO_CalendarWindow")), "calendar\n" + _game.Log);
            _game.Send("close");
        }

        [Fact]
        public void LootWindowNamesItsKeys()
        {
            _game.Console("mmo_loot rare 1 melee");
            string[] texts = null;
            Assert.True(GameHost.Until(() =>
            {
                JToken shown = _game.Send("ui_texts", new { root = "ValheimMMO_LootPanel" });
                texts = shown["texts"]?.Select(t => (string)t).ToArray() ?? new string[0];
                return texts.Any(t => t.StartsWith("TAKE ALL"));
            }), "loot window\n" + _game.Log);
            // The default keys: L to interact, B to take all (Shift+B takes the gear).
            Assert.Contains("[L] to interact", texts);
            Assert.Contains("TAKE ALL  <color=#ada18c>[B]</color>", texts);
            Assert.Contains("TAKE GEAR  <color=#ada18c>[SHIFT+B]</color>", texts);
            _game.Send("loot_window", new { take = true });
        }
    }
}
