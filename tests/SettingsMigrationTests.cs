using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The settings file's changed defaults, moved over once when the plug-in starts.</summary>
    public class SettingsMigrationTests
    {
        [Fact]
        public void AnOldDefaultIsMovedToTheNewOneOnceAndAValueSetAgainIsKept()
        {
            // Gems still at its old default; ItemizationRework set back to it after its migration ran.
            using GameHost game = GameHost.Start("[Loot]\n\nGems = false\nItemizationRework = false\n\n" +
                "[Internal]\n\nSettingsMigrated = 2026-11-23.loot.itemizationrework\n");
            Assert.True(game.WaitForLog("Config: [Loot] Gems was false, the old default; now true, the new default"), GameHost.LastSeen);
            Assert.DoesNotContain("Config: [Loot] ItemizationRework", game.Log);
            string file = Path.Combine(game.GameFolder, "BepInEx", "config", GameHost.ConfigName);
            string[] lines = null;
            Assert.True(GameHost.Until(() => (lines = File.ReadAllLines(file)).Contains("Gems = true")), "the settings file: " + string.Join("\n", lines ?? new string[0]));
            Assert.Contains("ItemizationRework = false", lines);
            string migrated = lines.Single(l => l.StartsWith("SettingsMigrated = "));
            Assert.Contains("2026-11-23.loot.gems", migrated);
            Assert.Contains("2026-11-23.loot.itemizationrework", migrated);
        }
    }
}
