using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Jobs that need the game's scene objects (console cheats, the screen) in a client-hosted world.
    /// </summary>
    public class SceneTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public SceneTests(ClientWorld world) => _game = world.Game;

        [Fact]
        public void DevcommandsLetsTheConsoleRunCheatCommands()
        {
            _game.Type("mmo_setlevel 5");
            Assert.True(_game.WaitForLog("Command not allowed: mmo_setlevel"), _game.Log);
            _game.Type("devcommands");
            _game.Type("mmo_setlevel 5");
            Assert.True(_game.WaitForLog("Level set to 5"), _game.Log);
            Assert.Contains("Dev commands: True", _game.Log);
            Assert.Equal(5, (int)_game.Send("status")["self"]["level"]);
        }

        [Fact]
        public void BridgeScreenshotReturnsAnImageOfTheScreen()
        {
            // Inline: a JPEG scaled to at most 1280 px wide.
            JToken shot = _game.Send("screenshot", new { inline = true });
            byte[] jpeg = Convert.FromBase64String((string)shot["jpeg"]);
            Assert.Equal(1280, (int)shot["width"]);
            Assert.True(jpeg.Length > 100 && jpeg[0] == 0xFF && jpeg[1] == 0xD8, "not a JPEG");
            // As a file: a PNG written under the cache folder.
            string path = (string)_game.Send("screenshot")["path"];
            byte[] png = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        }
        private string[] Texts(string root) =>
            _game.Send("ui_texts", new { root })["texts"]?.Select(t => (string)t).ToArray() ?? new string[0];

        private bool Shows(string root) => (bool?)_game.Send("ui_texts", new { root })["open"] ?? false;

        [Fact]
        public void EscMenuSettingsKeybindsAndMapOpen()
        {
            _game.Send("open", new { panel = "menu" });
            Assert.True(GameHost.Until(() => Texts("GameMenu").Contains("LOG OUT")), "menu\n" + _game.Log);
            _game.Send("open", new { panel = "keybinds" });
            JToken esc = null;
            Assert.True(GameHost.Until(() => (bool)(esc = _game.Send("esc_menu"))["mmoShown"]), "keybinds\n" + _game.Log);
            // The plug-in's two tabs go in front of the game's own.
            Assert.Equal(new[] { "ValheimMMO", "Keybinds", "Gameplay", "Controls" }, esc["tabs"].Select(t => (string)t).Take(4));
            // The game's key list gives way to the plug-in's note while in the world.
            Assert.True((bool)_game.Send("esc_menu", new { press = "controls" })["keys"]["keyNote"]);
            _game.Send("esc_menu", new { press = "close" });
            _game.Send("open", new { panel = "map" });
            Assert.True(GameHost.Until(() => Texts("ValheimMMO_MapChipTitle").Any(t => t.StartsWith("WORLD MAP"))), "map\n" + _game.Log);
            _game.Send("close");
        }

        [Fact]
        public void RoundMinimapAndCompassShow()
        {
            Assert.True(GameHost.Until(() => (bool)_game.Send("minimap_state")["round"]["active"]), _game.Log);
            JToken round = _game.Send("minimap_state")["round"];
            // The disc sits on the game's small map (256 px at the top right of a 1920 x 1080 screen).
            Assert.Equal(new[] { 1642, 802, 1898, 1058 }, round["slot"].Select(v => (int)v));
            Assert.Equal("Meadows  Lv 1-9", (string)round["banner"]);
            Assert.Contains("N", Texts("ValheimMMO_Compass"));
        }

        [Fact]
        public void ReforgeWindowOpensFromTheBagsWithAToolCarried()
        {
            _game.Send("give", new { prefab = "MMO_SmithsHammer" });
            _game.Send("open", new { panel = "inventory" });
            Assert.True(GameHost.Until(() => _game.Request("ui_click", new { label = "SALVAGE & REFORGE" })["ok"].Value<bool>()), _game.Log);
            Assert.True(GameHost.Until(() => Texts("ValheimMMO_ReforgePanel").Contains("No Uncommon or better gear in your bags.")), _game.Log);
            _game.Send("close");
        }

        [Fact]
        public void BankAndGuildVaultOpenInTheInventoryWindow()
        {
            _game.Send("bank_open");
            Assert.True(GameHost.Until(() => (bool)_game.Send("bank_state")["open"]), _game.Log);
            _game.Send("bank_close");
            _game.Console("/gcreate Iron Wolves");
            _game.Send("gvault_need_steward", new { on = false });
            _game.Send("gvault_open");
            Assert.True(GameHost.Until(() => (bool)_game.Send("gvault_state")["IsOpen"]), _game.Log);
            GameHost.Until(() => false, 500);
            _game.Send("gvault_close");
            Assert.DoesNotContain("NullReferenceException", _game.Log);
        }

        [Fact]
        public void ItemLinkIsSentInChat()
        {
            _game.Send("give", new { prefab = "SwordBronze" });
            string label = (string)_game.Send("link_insert", new { prefab = "SwordBronze" })["pending"][0];
            // The label ("[Sword bronze]") goes into the chat's input line on the next frame.
            Assert.True(GameHost.Until(() => ((string)_game.Send("link_state")["state"]["input"] ?? "").Contains(label)), _game.Log);
            _game.Send("link_send", new { text = "look at this" });
            Assert.True(_game.WaitForLog("<color=#e8c872>" + label + "</color></link> look at this"), _game.Log);
            Assert.Single(_game.Send("link_state")["linkIDs"]);
        }

        [Fact]
        public void HalfStackAndPlaceOneMoveWoodInTheBags()
        {
            _game.Send("give", new { prefab = "Wood", count = 20 });
            _game.Send("open", new { panel = "inventory" });
            // Wood lands in the bags' last material cell.
            Assert.True(GameHost.Until(() => (bool)_game.Send("inv_mouse_pickup_half", new { x = 7, y = 3 })["holding"]), _game.Log);
            Assert.Equal(10, (int)_game.Send("inv_mouse_state")["held"]);
            JToken placed = _game.Send("inv_mouse_place_one", new { x = 2, y = 2 });
            Assert.True((bool)placed["placed"]);
            Assert.Equal(9, (int)placed["state"]["held"]);
            _game.Send("close");
        }

        [Fact]
        public void CraftingPanelOpensBesideTheBags()
        {
            _game.Send("open", new { panel = "inventory" });
            _game.Send("bags", new { crafting = true });
            JToken crafting = null;
            Assert.True(GameHost.Until(() => (float)(crafting = _game.Send("bags")["payload"]["crafting2"])["scale"] > 0.5f), _game.Log);
            Assert.True((bool)crafting["active"]);
            _game.Send("bags", new { crafting = false });
            _game.Send("close");
        }

        [Fact]
        public void PadRadialOpensWithThePlugInsGroups()
        {
            Assert.True((bool)_game.Send("radial")["open"]);
            string[] names = _game.Send("radial_names")["names"].Select(t => (string)t).ToArray();
            Assert.Contains("Windows", names);
            Assert.Contains("Targets", names);
            _game.Send("radial_close");
        }
    }
}
