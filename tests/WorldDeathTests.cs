using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The local player's death in the client-hosted world: the body falls, a new one is spawned
    /// at the spawn point as a spirit, and the spirit is revived. (A world of its own, so that the
    /// revived player's state stays out of the other world jobs.)
    /// </summary>
    public class WorldDeathTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public WorldDeathTests(ClientWorld world) => _game = world.Game;

        [Fact]
        public void AKilledPlayerRespawnsAsASpiritAndIsRevived()
        {
            _game.Send("die");
            // Dead in the next frame; a few seconds later a new body stands at the spawn point as a spirit.
            Assert.True(GameHost.Until(() => (bool)_game.Send("status")["self"]["dead"]), GameHost.LastSeen);
            Assert.True(GameHost.Until(() =>
            {
                JToken self = _game.Send("status")["self"];
                return self?.Type == JTokenType.Object && !(bool)self["dead"] && (bool)self["spirit"];
            }, 60_000), "no respawn\n" + _game.Send("status"));
            string revived = null;
            Assert.True(GameHost.Until(() =>
            {
                revived = (string)_game.Send("revive")["revived"];
                return revived != "Your spirit is still on its way";
            }, 60_000), revived);
            Assert.StartsWith("A Valkyrie lifts you back to life", revived);
            Assert.False((bool)_game.Send("status")["self"]["spirit"]);
        }
    }
}
