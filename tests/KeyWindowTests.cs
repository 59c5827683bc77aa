using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The windows and actions bound to keys, pressed as a player presses them (a typed line "key J"
    /// holds the key down for one frame), and the jobs that need the game's camera and UI: MMO mouse
    /// controls, the UI audit. One client-hosted world.
    /// </summary>
    public class KeyWindowTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public KeyWindowTests(ClientWorld world)
        {
            _game = world.Game;
            // No window left open by another test (an open window keeps keys from the world).
            _game.Send("close");
        }

        private bool Shows(string window) =>
            (bool?)_game.Send("ui_texts", new { root = Windows.Prefix + window })["open"] ?? false;

        private string[] Texts(string window) =>
            _game.Send("ui_texts", new { root = Windows.Prefix + window })["texts"]?.Select(t => (string)t).ToArray() ?? new string[0];

        [Fact]
        public void EachWindowKeyOpensItsWindowAndClosesItAgain()
        {
            // key, window root, a text the open window shows (a level 1 character, no guild, no friends).
            var windows = new[]
            {
                ("J", "GuildPanel", "You are not in a guild"),
                ("P", "SpellbookPanel", null),
                ("N", "MasteryPanel", null),
                ("O", "FriendsPanel", "0 / 50 friends, 0 online"),
                ("H", "BattlegroundPanel", "BATTLEGROUNDS"),
                ("U", "AdventureGuideWindow", "ADVENTURE GUIDE"),
            };
            foreach (var (key, window, text) in windows)
            {
                _game.Type("key " + key);
                Assert.True(GameHost.Until(() => Shows(window) || OpenByStatus(window)), $"{key}: {window} did not open\n{_game.Log}");
                if (text != null) Assert.Contains(text, Windows.Text(_game, window, text));
                _game.Type("key " + key);
                Assert.True(GameHost.Until(() => !Shows(window) && !OpenByStatus(window)), $"{key}: {window} did not close");
            }
        }

        // The spellbook and the mastery tree are reported by the bridge's status.
        private bool OpenByStatus(string window) =>
            _game.Send("status")["open"].Select(t => (string)t).Contains(window == "SpellbookPanel" ? "spellbook" : window == "MasteryPanel" ? "mastery" : "-");

        [Fact]
        public void F8TakesAScreenshotForTheBugReport()
        {
            _game.Type("key F8");
            Assert.True(GameHost.Until(() => (bool)_game.Send("bug_state")["open"]), _game.Log);
            JToken bug = _game.Send("bug_state");
            // The screen (1920 x 1080) scaled to at most 1600 px wide, kept as a JPEG for the report.
            Assert.Equal(new[] { 1600, 900 }, bug["shotTexture"].Select(v => (int)v));
            Assert.True((int)bug["shotJpg"] > 1000, bug.ToString());
            Assert.Contains(Windows.Text(_game, "BugReport", "1600 x 900").Split('\n'), t => t.StartsWith("1600 x 900, ") && t.Contains(" KB"));
            _game.Type("key Escape");
            Assert.True(GameHost.Until(() => !(bool)_game.Send("bug_state")["open"]), GameHost.LastSeen);
        }

        [Fact]
        public void LFreesTheLootWindowAndBTakesEverything()
        {
            _game.Console("mmo_loot rare 1 melee");
            Assert.True(GameHost.Until(() => Texts("LootPanel").Contains("[L] to interact")), "loot window\n" + _game.Log);
            _game.Type("key L");
            Assert.True(GameHost.Until(() => Texts("LootPanel").Contains("Esc to close")), string.Join("\n", Texts("LootPanel")));
            string item = (string)_game.Send("loot_window").Single()["prefab"];
            int had = _game.Send("inventory").Count(i => (string)i["prefab"] == item);
            _game.Type("key B");
            Assert.True(GameHost.Until(() => !_game.Send("loot_window").Any()), _game.Send("loot_window").ToString());
            Assert.Equal(had + 1, _game.Send("inventory").Count(i => (string)i["prefab"] == item));
        }

        [Fact]
        public void TheLargeMapFreesTheFocusedLootWindowAndItsCloseGivesTheFocusBack()
        {
            _game.Console("mmo_loot rare 1 melee");
            Assert.True(GameHost.Until(() => Texts("LootPanel").Contains("[L] to interact")), "loot window\n" + _game.Log);
            _game.Type("key L");
            Assert.True(GameHost.Until(() => Texts("LootPanel").Contains("Esc to close")), string.Join("\n", Texts("LootPanel")));
            // Hidden under the map, the window holds no input.
            _game.Send("map_open", new { open = true });
            Assert.True(GameHost.Until(() => !LootHoldsInput()), _game.Send("pad_state").ToString());
            _game.Send("map_open", new { open = false });
            Assert.True(GameHost.Until(() => Texts("LootPanel").Contains("Esc to close")), string.Join("\n", Texts("LootPanel")));
            Assert.True(LootHoldsInput(), _game.Send("pad_state").ToString());
        }

        private bool LootHoldsInput() => _game.Send("pad_state")["windows"]!.Any(w => (string)w["name"] == "loot");

        [Fact]
        public void ZSwapsToTheEmptySecondWeaponSetAndBack()
        {
            // A club (level 2) in the first set.
            _game.Console("mmo_setlevel 2");
            _game.Send("give", new { prefab = "Club" });
            Assert.True(GameHost.Until(() => (bool)_game.Send("equip", new { prefab = "Club" })["equipped"]), _game.Log);
            _game.Type("key Z");
            Assert.True(GameHost.Until(() => !Equipped("Club")), "still holds the club");
            Assert.True(_game.WaitForLog("[Message TopLeft] Weapon set 2"), _game.Log);
            _game.Type("key Z");
            Assert.True(GameHost.Until(() => Equipped("Club")), "the club is not back");
        }

        private bool Equipped(string prefab) =>
            _game.Send("inventory").Any(i => (string)i["prefab"] == prefab && (bool)i["equipped"]);

        [Fact]
        public void F10StacksTheBagsIntoAChestThatHoldsTheSameItem()
        {
            _game.Send("give", new { prefab = "Resin", count = 20 });
            // Someone's public chest 3 m away that holds resin already.
            JToken pos = _game.Send("status")["self"]["pos"];
            _game.Send("quickstack_foreign", new { prefab = "piece_chest_wood", x = (float)pos[0] + 2f, z = (float)pos[2] + 2f, items = new { Resin = 1 } });
            _game.Type("key F10");
            JToken last = null;
            Assert.True(GameHost.Until(() => (last = _game.Send("quickstack_state")["last"]).Type == JTokenType.Object), _game.Log);
            Assert.Equal("Stacked 20 items into 1 chest", (string)last["toast"]);
            Assert.DoesNotContain(_game.Send("inventory"), i => (string)i["prefab"] == "Resin");
        }

        [Fact]
        public void ActionBarKeyCastsTheAbilityInItsSlot()
        {
            _game.Console("mmo_setclass volva");
            Assert.True(GameHost.Until(() => (string)_game.Send("status")["self"]["resourceType"] == "Mana"), "class not set");
            Assert.Equal("A:Hex Bolt", (string)_game.Send("actionbars", new { bar = 1 })["state"]["Slots"][1]);
            _game.Send("spawn", new { prefab = "Boar", distance = 5 });
            _game.Send("target_enemy");
            int sent = (int)_game.Send("spellfx_state")["spawned"]["sent"];
            // Slot 2's key.
            _game.Type("key 2");
            Assert.True(GameHost.Until(() => _game.Send("spellfx_state")["spawned"]["recent"].Any(r => (string)r == "Hex Bolt:Release")),
                _game.Send("spellfx_state").ToString());
            Assert.True((int)_game.Send("spellfx_state")["spawned"]["sent"] > sent);
        }

        [Fact]
        public void MmoControlsFreeTheCursorAndRightMouseSteers()
        {
            // The setting of the ValheimMMO settings tab (Esc > Settings > MMO Controls).
            _game.Send("controls_set", new { mmo = true });
            try
            {
                JToken state = null;
                Assert.True(GameHost.Until(() => (bool)(state = _game.Send("controls_state"))["active"]), state?.ToString());
                Assert.Equal("turn", (string)state["mode"]);
                Assert.False((bool)state["cursorLocked"]);
                // Holding the right button steers: the camera takes the mouse.
                _game.Send("controls_mouse", new { right = true });
                Assert.True(GameHost.Until(() => (bool)(state = _game.Send("controls_state"))["steering"]), state.ToString());
                Assert.Equal("strafe", (string)state["mode"]);
                Assert.True((bool)state["cursorLocked"]);
                _game.Send("controls_mouse", new { right = false });
                // A window that needs the cursor turns them off.
                _game.Type("key J");
                Assert.True(GameHost.Until(() => !(bool)_game.Send("controls_state")["active"]), GameHost.LastSeen);
                _game.Type("key J");
                Assert.True(GameHost.Until(() => !Shows("GuildPanel")), GameHost.LastSeen);
            }
            finally
            {
                _game.Send("controls_mouse", new { right = (bool?)null });
                _game.Send("controls_set", new { mmo = false });
            }
        }

        [Fact]
        public void UiAuditMeasuresTheOpenWindowAndTheMap()
        {
            _game.Type("key O");
            Assert.True(GameHost.Until(() => Shows("FriendsPanel")), GameHost.LastSeen);
            JToken audit = _game.Send("ui_audit");
            Assert.Equal(new[] { 1920, 1080 }, audit["screen"].Select(v => (int)v));
            string[] rects = audit["nativeRects"].Select(r => (string)r["rect"]).ToArray();
            Assert.Contains("mmo:ValheimMMO_FriendsPanel", rects);
            Assert.True((int)audit["texts"]["count"] > 0, audit["texts"].ToString());
            _game.Type("key O");
            Assert.True(GameHost.Until(() => !Shows("FriendsPanel")), GameHost.LastSeen);
        }

        [Fact]
        public void YRevivesTheSpiritAfterADeath()
        {
            _game.Send("die");
            Assert.True(GameHost.Until(() =>
            {
                JToken self = _game.Send("status")["self"];
                return self?.Type == JTokenType.Object && !(bool)self["dead"] && (bool)self["spirit"];
            }, 90_000), "no spirit\n" + _game.Send("status"));
            // Revive is held back until the spirit has settled where it rose. The class prompt of a
            // character with no class opens the spellbook again on the new body: it is closed first.
            Assert.True(GameHost.Until(() =>
            {
                _game.Send("close");
                _game.Type("key Y");
                return GameHost.Until(() => !(bool)_game.Send("status")["self"]["spirit"], 1_000);
            }, 60_000), _game.Send("messages").ToString());
            Assert.Contains(_game.Send("messages", new { count = 50 }), m => ((string)m).StartsWith("A Valkyrie lifts you back to life"));
        }
    }
}

namespace Tests
{
    /// <summary>
    /// Key and menu jobs that only a player on a realm has (a client of a dedicated server, with a
    /// server-stored character): the 30 s logout countdown.
    /// </summary>
    public class KeyWindowRealmTests : IClassFixture<RealmServer>
    {
        private readonly GameHost _player;

        public KeyWindowRealmTests(RealmServer realm)
        {
            _player = realm.Player;
            // Out of the starter camp (a camp lets the player leave at once), to the world's middle.
            _player.Send("close");
            _player.Send("teleport", new { x = 0f, z = 0f });
        }

        private string[] Texts(string window) =>
            _player.Send("ui_texts", new { root = Windows.Prefix + window })["texts"]?.Select(t => (string)t).ToArray() ?? new string[0];

        [Fact]
        public void LogoutFromTheEscMenuCountsDownThirtySecondsAndCancels()
        {
            _player.Send("open", new { panel = "menu" });
            Assert.True(GameHost.Until(() => (bool)_player.Send("esc_menu", new { press = "Logout" })["menuShown"]), _player.Log);
            _player.Send("ui_click", new { label = "Yes" });
            string[] texts = null;
            Assert.True(GameHost.Until(() => (texts = Texts("LogoutTimer")).Any(t => t.StartsWith("Logging out in "))), _player.Log);
            // A countdown of 30 s (the seconds left, read a moment after it opened; on its first frame the
            // float clock's rounding can leave a hair over 30 s, shown rounded up as 31).
            int left = int.Parse(System.Text.RegularExpressions.Regex.Match(texts.First(t => t.StartsWith("Logging out in ")), @">(\d+)<").Groups[1].Value);
            Assert.InRange(left, 20, 31);
            // The menu gave way to the countdown; Cancel keeps the player in the world.
            Assert.False((bool)_player.Send("esc_menu")["menuShown"]);
            _player.Send("ui_click", new { label = "Cancel" });
            Assert.True(GameHost.Until(() => !Texts("LogoutTimer").Any()), GameHost.LastSeen);
            Assert.True(GameHost.Until(() => _player.Send("messages").Any(m => (string)m == "Logout cancelled")), _player.Send("messages").ToString());
            Assert.Equal(JTokenType.Object, _player.Send("status")["self"].Type);
        }
    }
}
