using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The raid vault filled with its creatures, on a world whose zones are all open.</summary>
    public class ContentRaidTests
    {
        [Fact]
        public void EmberVaultIsPopulatedWhenARaidEntersAndRaidMobsFindsEveryCreature()
        {
            using GameHost game = GameHost.Start("[Progression]\n\nOpenZones = 7\n");
            Assert.True(GameHost.Until(() => game.Send("status")["self"]?.Type == JTokenType.Object, 60_000), game.Log);
            game.Console("mmo_setlevel 60");
            game.Send("pg_grant", new { name = "Player", key = "defeated_fader" });
            // Simulated members don't count toward the raid's size: the floor is lowered for one player.
            game.Send("raid_admin", new { op = "min_size", size = 1 });
            game.Console("mmo_fakeparty 4");
            game.Console("/convertraid");
            string enter = game.Console("/raidenter");
            Assert.True(enter.Contains("You enter Ember Vault"), enter);

            // raids.json: the Ember Jarl (a Fenring_Cultist) in the forge, two Draugr_Elite at the gate.
            Assert.True(game.WaitForLog("Ember Vault copy 1 populated (3 creatures)"), game.Log);
            JToken[] mobs = game.Send("raid_mobs", new { raid = "ember_vault" }).ToArray();
            Assert.Equal(new[] { "Draugr_Elite", "Draugr_Elite", "Fenring_Cultist" }, mobs.Select(m => (string)m["prefab"]).OrderBy(p => p));
            Assert.All(mobs, m => Assert.True((bool)m["spawned"] && (bool)m["alive"]));
            Assert.True((bool)mobs.Single(m => (string)m["kind"] == "boss")["boss"]);
        }
    }
}
