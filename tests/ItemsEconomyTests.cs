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
    }
}
