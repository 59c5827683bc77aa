using System;
using System.IO;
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
    }
}
