using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Quests, world events, seasons and PvP on the client-hosted world (the jobs the run notes mark WORKS).</summary>
    public class QuestsEventsTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public QuestsEventsTests(ClientWorld world) { _game = world.Game; }

        [Fact]
        public void SeasonSetIsAppliedAndAnUnknownModeIsRefused()
        {
            Assert.Equal("Summer", (string)_game.Send("season_set", new { mode = "Summer" })["applied"]);
            Assert.Contains("mode: Calendar | Spring | Summer | Autumn | Winter | Off", (string)_game.Request("season_set", new { mode = "Nonsense" })["error"]);
            _game.Send("season_set", new { mode = "Calendar" });
        }

        [Fact]
        public void AffixedEliteSpawnsWithAnAffixAndAnUnknownPrefabIsRefused()
        {
            JToken elite = _game.Send("affix_spawn", new { prefab = "Greydwarf" });
            Assert.Equal("Elite", (string)elite["prefab"]["rank"]);
            Assert.NotEmpty(elite["on"]["affixes"]);
            Assert.Contains("no prefab 'NoSuch'", (string)_game.Request("affix_spawn", new { prefab = "NoSuch" })["error"]);
        }
    }
}
