using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The game's screens the plug-in builds on: crafting at a workbench with a chest's materials (Bob,
    /// who joined the world), the big map on the Map key (the world's own player), and the main menu
    /// (a client started at it): the class picker of a new character, the logo and the patch notes.
    /// </summary>
    public class HostUiTests : IClassFixture<TwoHosts>
    {
        private readonly TwoHosts _hosts;

        public HostUiTests(TwoHosts hosts) => _hosts = hosts;

        [Fact]
        public void WorkbenchListsItsRecipesAndCraftsWithWoodFromANearbyChest()
        {
            GameHost bob = _hosts.Bob, world = _hosts.World;
            JToken pos = bob.Send("status")["self"]["pos"];
            float x = (float)pos[0], z = (float)pos[2];
            string bench = (string)world.Send("quickstack_foreign", new { prefab = "piece_workbench", x = x + 3f, z })["uid"];
            string chest = (string)world.Send("quickstack_foreign", new { prefab = "piece_chest_wood", x = x - 2f, z = z + 2f, items = new { Wood = 20 } })["uid"];
            // With the birch wand's materials in the bags, the bench's panel lists its recipe.
            bob.Send("give", new { prefab = "Wood", count = 4 });
            bob.Send("give", new { prefab = "Flint", count = 2 });
            bob.Send("give", new { prefab = "LeatherScraps", count = 2 });
            JObject reply = null;
            Assert.True(GameHost.Until(() => (bool)(reply = bob.Request("world_interact", new { zdo = bench }))["ok"], 60_000), reply?.ToString());
            Assert.Equal("Recipe_MMO_WandBirch", (string)bob.Send("craft", new { recipe = "WandBirch" })["recipe"]);
            // The wood leaves the bags: the craft takes the chest's.
            bob.Send("item_drop", new { prefab = "Wood" });
            bob.Send("craft", new { recipe = "WandBirch", press = true });
            JToken bags = null;
            // The craft takes 2 s of game time once the wood is in the bags: many seconds on a busy machine.
            // A press whose pull went unanswered (no wood came, none asked for now) is pressed again, as a player would.
            Assert.True(GameHost.Until(() =>
            {
                if ((bags = bob.Send("inventory")).Any(i => (string)i["prefab"] == "MMO_WandBirch")) return true;
                if (!bags.Any(i => (string)i["prefab"] == "Wood") && !(bool)bob.Send("craft")["pending"])
                    bob.Send("craft", new { recipe = "WandBirch", press = true });
                return false;
            }, 300_000),
                bags.ToString(Newtonsoft.Json.Formatting.None) + "\n" + bob.Send("craft") + "\n" + bob.Send("status")["open"]);
            Assert.DoesNotContain(bags, i => (string)i["prefab"] == "Flint");
            Assert.Contains("x16", (string)world.Send("chest_peek", new { uid = chest })["text"]);
        }

        [Fact]
        public void KeyMOpensAndClosesTheBigMap()
        {
            GameHost game = _hosts.World;
            string mode = null;
            game.Type("key M");
            Assert.True(GameHost.Until(() => (mode = (string)game.Send("minimap_state")["mode"]) == "Large", 60_000), mode);
            game.Type("key M");
            Assert.True(GameHost.Until(() => (mode = (string)game.Send("minimap_state")["mode"]) == "Small", 60_000), mode);
        }

        [Fact]
        public void NewCharacterMadeAtTheMainMenuIsSavedWithThePickersClass()
        {
            using GameHost menu = GameHost.Start("", null, "--menu");
            // The bridge answers before the menu is up.
            JObject opened = null;
            Assert.True(GameHost.Until(() => (bool)(opened = menu.Request("creator_open"))["ok"], 60_000), opened?.ToString());
            // The class picker opens beside the new-character panel (its footer holds Random name).
            JToken state = null;
            Assert.True(GameHost.Until(() => menu.Request("creator_state") is JObject r && (bool)r["ok"]
                && (bool)(state = r["result"])["hasRandomNameButton"], 60_000), state + "\n" + menu.Log);
            menu.Send("ui_click", new { label = "Random name" });
            string name = (string)menu.Send("creator_state")["name"];
            menu.Send("ui_click", new { label = "Create" });
            Assert.True(menu.WaitForLog("New character created as warrior", 60_000), menu.Log);
            string saved = Encoding.UTF8.GetString(File.ReadAllBytes(
                Directory.GetFiles(menu.GameFolder, name + ".fch", SearchOption.AllDirectories).Single()));
            Assert.Contains("ValheimMMO.Class", saved);
            Assert.Contains("warrior", saved);
        }

        [Fact]
        public void MainMenuShowsTheLogoAndThisVersionsPatchNotes()
        {
            using GameHost menu = GameHost.Start("", null, "--menu");
            JToken state = null;
            // On a busy machine the bridge answers "timeout" while the menu loads.
            Assert.True(GameHost.Until(() => menu.Request("branding_state") is JObject r && (bool)r["ok"]
                && (bool)(state = r["result"])["logoReplaced"], 90_000), state + "\n" + menu.Log);
            Assert.True(GameHost.Until(() => menu.Request("menu_changelog") is JObject r && (bool)r["ok"]
                && (bool)(state = r["result"])["shown"], 60_000), state?.ToString());
            Assert.Equal(1, (int)state["versions"]);
        }
    }

    /// <summary>A new character made at the main menu on a realm: the realm panel's Create opens the game's creator
    /// with the class picker beside it, and the character enters the realm's world with the class picked.</summary>
    public class HostUiRealmTests : IClassFixture<RealmServer>
    {
        private readonly RealmServer _realm;

        public HostUiRealmTests(RealmServer realm) => _realm = realm;

        [Fact]
        public void NewCharacterMadeAtTheMainMenuEntersTheWorldWithThePickersClass()
        {
            string list = Path.Combine(Path.GetTempPath(), "vmmo-realms-" + System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(list, "{\"realms\": [{\"id\": \"local\", \"name\": \"Local realm\", \"address\": \"127.0.0.1:" + _realm.GamePort + "\"}]}");
            try
            {
                using GameHost menu = GameHost.Start("[Realms]\n\nDirectoryUrl = " + new System.Uri(list).AbsoluteUri + "\n", null, "--menu");
                JToken panel = null;
                // The built-in list shows first; the panel is opened once the local list has replaced it.
                Assert.True(GameHost.Until(() => menu.Request("realm_state") is JObject r && (bool)r["ok"]
                    && (panel = r["result"])["realms"].Any(x => (string)x["realmId"] == "local"), 90_000), panel + "\n" + menu.Log);
                menu.Send("realm_open");
                Assert.True(GameHost.Until(() => (bool)(panel = menu.Send("realm_state"))["realms"][0]["token"], 60_000), panel + "\n" + menu.Log);
                // The panel's Create opens the game's creator, and the class picker beside it.
                menu.Send("ui_click", new { label = "Create" });
                JToken state = null;
                Assert.True(GameHost.Until(() => (bool)(state = menu.Send("creator_state"))["hasRandomNameButton"], 60_000), state + "\n" + menu.Log);
                menu.Send("ui_click", new { label = "Ranger" });
                menu.Send("ui_click", new { label = "Random name" });
                string name = (string)menu.Send("creator_state")["name"];
                menu.Send("ui_click", new { label = "Create" });
                JToken made = null;
                Assert.True(GameHost.Until(() => (made = ((JArray)menu.Send("realm_state")["realms"][0]["characters"])?.FirstOrDefault(c => (string)c["name"] == name)) != null, 60_000),
                    menu.Send("realm_state") + "\n" + menu.Log);
                Assert.Equal("ranger", (string)made["cls"]);

                menu.Send("realm_select", new { realm = 0, character = name });
                menu.Send("realm_enter");
                JToken self = null;
                Assert.True(GameHost.Until(() => menu.Request("status") is JObject s && (bool)s["ok"] && (self = s["result"]["self"]) is JObject && (string)self["name"] == name
                    && (string)self["classId"] == "ranger", 90_000),
                    "self: " + self + "\n" + menu.Log + "\n---- server\n" + _realm.Server.Log);
            }
            finally { File.Delete(list); }
        }
    }
}
