using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Windows, texts and notices of the plug-in's own canvas, read through the bridge.</summary>
    internal static class Windows
    {
        /// <summary>The plug-in names each window's root after itself: its assembly name, "_", the window.</summary>
        public const string Prefix = "ValheimMMO_";

        /// <summary>The texts of a window once one of them holds <paramref name="expect"/> (windows fill on a later frame).</summary>
        public static string Text(GameHost game, string window, string expect)
        {
            string joined = "";
            GameHost.Until(() =>
            {
                JToken r = game.Send("ui_texts", new { root = Prefix + window });
                joined = (bool)r["foundRoot"] ? string.Join("\n", r["texts"].Select(t => (string)t)) : "";
                return joined.Contains(expect);
            });
            Assert.True(joined.Contains(expect), $"{window} lacks \"{expect}\":\n{joined}");
            return joined;
        }

        /// <summary>The lines a console command printed.</summary>
        public static string[] Lines(GameHost game, string command) =>
            game.Send("console", new { command })["lines"].Select(l => (string)l).ToArray();

        /// <summary>A level 12 warrior, as most of the run notes' windows were read.</summary>
        public static void Warrior12(GameHost game)
        {
            Assert.Contains("Level set to 12", Lines(game, "mmo_setlevel 12"));
            Lines(game, "mmo_setclass warrior");
            Assert.True(GameHost.Until(() => (string)game.Send("status")["self"]["classId"] == "warrior"), "class not set");
        }
    }

    /// <summary>
    /// Windows, onboarding, help and HUD, admin verbs, anti-cheat limits and the test bridge
    /// (run notes: ui-admin-anticheat-automation.md), on one client-hosted world.
    /// </summary>
    public class UiAdminTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public UiAdminTests(ClientWorld world)
        {
            _game = world.Game;
            _game.Send("close");
        }

        // ---- keys and commands -> windows ----

        [Fact]
        public void PartyPanelShowsTheLonePlayerAndTheLootRule()
        {
            _game.Send("open", new { panel = "party" });
            string text = Windows.Text(_game, "PartyPanel", "members");
            Assert.Contains("1 / 5 members", text);
            Assert.Contains("You are not in a party.", text);
            Assert.Contains("No other players on this server.", text);
        }

        [Fact]
        public void GuildWindowOffersToFoundAGuildWhenNotInOne()
        {
            _game.Send("open", new { panel = "guild" });
            string text = Windows.Text(_game, "GuildPanel", "FOUND A GUILD");
            Assert.Contains("You are not in a guild", text);
            Assert.Contains("Guild names are 3-24 letters", text);
        }

        [Fact]
        public void FriendsCommandOpensTheEmptyFriendsList()
        {
            Windows.Lines(_game, "/friends");
            string text = Windows.Text(_game, "FriendsPanel", "friends, 0 online");
            Assert.Contains("0 / 50 friends, 0 online", text);
            Assert.Contains("No friends yet.", text);
        }

        [Fact]
        public void CharacterPageShowsLevelClassAttributesAndGold()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "mmo_gold 250");
            long gold = (long)_game.Send("status")["self"]["gold"];
            _game.Send("open", new { panel = "character" });
            string[] texts = Windows.Text(_game, "HeroWindow", "ATTRIBUTES").Split('\n');
            Assert.Contains(texts, t => t.StartsWith("Level 12 ") && t.Contains("Warrior") && t.Contains("Tank, DPS"));
            Assert.Equal("21", texts[Array.IndexOf(texts, "Strength") + 1]);
            Assert.Equal("49", texts[Array.IndexOf(texts, "Health") + 1]);
            // The purse in silver and copper (100 copper a silver).
            string purse = texts[Array.IndexOf(texts, "Gold") + 1];
            Assert.Contains($">{gold / 100}s<", purse);
            Assert.Contains($">{gold % 100}c<", purse);
            Assert.Equal(2, texts.Count(t => t == "Ring"));
        }

        [Fact]
        public void SpellbookCountsTheRanksToTrainForTheLevel()
        {
            Windows.Warrior12(_game);
            _game.Send("open", new { panel = "spellbook" });
            string text = Windows.Text(_game, "HeroWindow", "new ranks to train");
            // "at your class trainer", or at the trainer's name once the world knows its camp.
            Assert.Contains("11 new ranks to train at ", text);
            Assert.Contains("Cleave  <color=#ada18c>Rank 1/8</color>", text);
            Assert.Contains("8s cooldown  ·  25 Rage", text);
        }

        [Fact]
        public void MasteryPageGivesThreePointsAtLevelTwelve()
        {
            Windows.Warrior12(_game);
            _game.Send("open", new { panel = "mastery" });
            string text = Windows.Text(_game, "HeroWindow", "points available");
            Assert.Contains("MASTERY (3)", text);
            Assert.Contains("<color=#ffd47a>3</color> points available  <color=#ada18c>·  0 / 3 spent</color>", text);
            Assert.Contains("BERSERKER", text);
            Assert.Contains("SHIELDBEARER", text);
            Assert.Contains("SKALD", text);
        }

        [Fact]
        public void HeroTabsShowSagaSkillsCollectionCosmeticsAchievementsReputationAndStats()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "/saga");
            Assert.Contains("The Saga is kept by the realm's server", Windows.Text(_game, "HeroWindow", "SAGA LEVEL 0"));
            _game.Send("open", new { panel = "skills" });
            // The skills the spawn gave (the plug-in starts Quarterstaff from Elemental Magic), named in words.
            Assert.DoesNotContain("$skill_", Windows.Text(_game, "HeroWindow", "Quarterstaff"));
            _game.Send("open", new { panel = "collection" });
            string collection = Windows.Text(_game, "HeroWindow", "GEAR DISCOVERY");
            Assert.Contains("0 / 99 discovered", collection);
            Assert.Contains("0 / 31 discovered", collection);
            // The collection page keeps its last view, so /cosmetics is read after the gear view.
            Windows.Lines(_game, "/cosmetics");
            string cosmetics = Windows.Text(_game, "HeroWindow", "0 unlocked");
            Assert.Contains("No cosmetics yet.", cosmetics);
            // The ones not earned yet are listed too, to be tried on.
            Assert.Contains("not unlocked yet", cosmetics);
            _game.Send("open", new { panel = "achievements" });
            Assert.Contains("Combat\n0 / 3", Windows.Text(_game, "HeroWindow", "0 / 6 earned"));
            _game.Send("open", new { panel = "reputation" });
            // Camps nobody has points with yet are listed too.
            Assert.Contains("Forest Outpost", Windows.Text(_game, "HeroWindow", "0 camps know you"));
            _game.Send("open", new { panel = "stats" });
            string stats = Windows.Text(_game, "HeroWindow", "THIS CHARACTER");
            Assert.Contains("THIS CHARACTER\nLevel\n12", stats);
            Assert.Contains("THE LAST 14 DAYS", stats);
        }

        [Fact]
        public void JournalTabIsLeftOutWhileTheJournalIsSwitchedOff()
        {
            _game.Send("open", new { panel = "journal" });
            _game.Send("open", new { panel = "character" });
            string text = Windows.Text(_game, "HeroWindow", "CHARACTER");
            Assert.DoesNotContain("JOURNAL", text);
        }

        [Fact]
        public void LootWindowListsRolledItemsAndTakeAllEmptiesIt()
        {
            Windows.Lines(_game, "mmo_jewelry ring epic");
            Windows.Lines(_game, "mmo_loot rare 1 melee");
            JToken window = null;
            Assert.True(GameHost.Until(() => (int)(window = _game.Send("lootwindow"))["count"] == 2), "loot window: " + window);
            // The epic ring shows in the epic colour, the rare piece in the rare colour.
            Assert.Contains(window["entries"], e => (string)e["prefab"] == "MMO_Ring" && ((string)e["display"]).StartsWith("<color=#a335ee>Ring of"));
            Assert.Contains(window["entries"], e => ((string)e["display"]).StartsWith("<color=#0070dd>"));
            Assert.Empty(_game.Send("loot_window", new { take = true }));
            Assert.Equal(0, (int)_game.Send("lootwindow")["count"]);
        }

        [Fact]
        public void AdventureGuideSuggestsTheZoneAndDungeonOfTheLevel()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "/guide");
            JToken data = _game.Send("guide_data");
            Assert.Equal("Black Forest", (string)data["zone"]);
            Assert.Equal(20, (int)data["levelCap"]);
            Assert.Contains(data["suggested"], s => (string)s["KeyId"] == "dungeon:burial_chambers" && (string)s["Why"] == "A dungeon of your level");
            JToken tab = _game.Send("guide_panel", new { tab = 2 });
            Assert.Equal("Dungeons", (string)tab["tabName"]);
            Assert.Equal("dungeon:burial_chambers", (string)tab["selected"]);
        }

        [Fact]
        public void CalendarShowsTheCurrentMonth()
        {
            Windows.Lines(_game, "/calendar");
            string month = DateTime.UtcNow.ToString("MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
            string text = Windows.Text(_game, "CalendarWindow", month);
            Assert.Contains("Alt+C opens this window", text);
        }

        [Fact]
        public void BugCommandOpensAnEmptyReportWithTheScreenSize()
        {
            Windows.Lines(_game, "/bug");
            JToken state = null;
            Assert.True(GameHost.Until(() => (bool)(state = _game.Send("bug_state"))["open"]), "bug window: " + state);
            Assert.False((bool)state["sending"]);
            Assert.Equal(new[] { 1600, 900 }, state["shotTexture"].ToObject<int[]>());
        }

        [Fact]
        public void BattlegroundsWindowTellsTheLevelTheyOpenAt()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "/bg");
            string text = Windows.Text(_game, "BattlegroundPanel", "YOUR BRACKET");
            Assert.Contains("level 12", text);
            Assert.Contains("Battlegrounds open at level 20.", text);
            Assert.Contains("Raven's Gulch", text);
        }

        [Fact]
        public void GroupFinderOffersTheClassRolesAndRefusesADungeonAboveTheLevel()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "/finder");
            string text = Windows.Text(_game, "FinderPanel", "ROLES YOU WILL FILL");
            Assert.Contains("your class can be: Tank / Damage", text);
            Assert.Contains("[x] Damage", text);
            Assert.Contains("Sunken Vault is for level 19 and up (Player is 12).", text);
        }

        [Fact]
        public void GhostCommandSwitchesGhostBuildingOnAndOff()
        {
            bool before = (bool)_game.Send("ghost_state")["on"];
            Windows.Lines(_game, "/ghost");
            Assert.Equal(!before, (bool)_game.Send("ghost_state")["on"]);
            Windows.Lines(_game, "/ghost");
            Assert.Equal(before, (bool)_game.Send("ghost_state")["on"]);
            string notices = Windows.Text(_game, "Notices", "Ghost building off.");
            Assert.Contains("Ghost building on: clicks plan pieces without materials.", notices);
        }

        [Fact]
        public void BuildCameraNeedsABuildTool()
        {
            JToken r = _game.Send("buildcam", new { on = true });
            Assert.Equal("Take out the hammer, hoe or cultivator first.", (string)r["message"]);
            Assert.False((bool)r["camera"]["active"]);
        }

        [Fact]
        public void QuickStackFindsNothingWithoutAChestNear()
        {
            JToken r = _game.Send("quickstack");
            Assert.False((bool)r["ok"]);
            Assert.Equal("nothing to stack", (string)r["why"]);
        }

        [Fact]
        public void ReviveRefusesALivingPlayer()
        {
            JToken r = _game.Send("revive");
            Assert.Equal("You are not a spirit", (string)r["revived"]);
            Assert.False((bool)r["spirit"]);
        }

        [Fact]
        public void PhotoModeIsRefusedWhileTheRealmSwitchesItOff()
        {
            JToken r = _game.Send("photomode_toggle", new { on = true });
            Assert.False((bool)r["enabled"]);
            Assert.Equal("Photo mode is switched off on this realm.", (string)r["refused"]);
        }

        [Fact]
        public void FirstPersonSwitchesOnAndOff()
        {
            JToken on = _game.Send("fp_set", new { on = true })["state"];
            Assert.True((bool)on["on"]);
            Assert.Equal("Backslash", (string)on["key"]);
            Assert.False((bool)_game.Send("fp_set", new { on = false })["state"]["on"]);
        }

        [Fact]
        public void PerfOverlayShowsTheFrameRateOfTheLocalGame()
        {
            _game.Send("perf_overlay", new { on = true });
            JToken r = null;
            Assert.True(GameHost.Until(() => (string)(r = _game.Send("perf_overlay"))["text"] != null), "overlay: " + r);
            Assert.True((bool)r["local"]);
            Assert.Contains($"{r["fps"]}</color> fps", (string)r["text"]);
            Assert.Contains("local game", (string)r["text"]);
            Assert.Contains("No server connection: this game runs the world itself", (string)r["tooltip"]);
        }

        [Fact]
        public void MountCommandRefusesWithoutMounts()
        {
            Assert.Equal(new[] { "You own no mounts. Riding trainers sell them." }, Windows.Lines(_game, "/mount list"));
            Assert.Equal(new[] { "No mount called 'nosuch'." }, Windows.Lines(_game, "/mount nosuch"));
        }

        [Fact]
        public void SailPushNeedsAShipsHelm()
        {
            Windows.Lines(_game, "/sail push");
            Windows.Text(_game, "Notices", "Push off works at a ship's helm.");
        }

        [Fact]
        public void TargetingFindsNoOneAroundALonePlayer()
        {
            Assert.Equal("No friendly player nearby", (string)_game.Send("target_friendly")["picked"]);
            JToken enemy = _game.Send("target_enemy");
            Assert.Equal("No enemy in front of you", (string)enemy["picked"]);
            // With no friendly target, heals land on the player.
            Assert.Equal("Player", (string)enemy["target"]["healTarget"]);
        }

        [Fact]
        public void ActionBarHoldsTheHearthstoneAndTheClassesFirstAbility()
        {
            Windows.Warrior12(_game);
            JToken state = _game.Send("actionbars", new { bar = 1 })["state"];
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" }, state["Keys"].ToObject<string[]>());
            string[] slots = state["Slots"].ToObject<string[]>();
            Assert.Equal("M:hearthstone", slots[0]);
            Assert.Equal("A:Cleave", slots[1]);
        }

        [Fact]
        public void WardPanelOpensOnAPlacedWardWithItsRightsTable()
        {
            _game.Send("world_place", new { prefab = "guard_stone" });
            Assert.True((bool)_game.Send("ward_panel")["open"]);
            string text = Windows.Text(_game, "WardPanel", "WARD RULES");
            Assert.Contains("Your party", text);
            Assert.Contains("Your guild", text);
            Assert.Contains("0 / 30", text);
        }

        // ---- onboarding, help and HUD ----

        [Fact]
        public void HelpCommandListsTheRealmsKeysAndCommands()
        {
            string[] lines = Windows.Lines(_game, "/mmohelp");
            Assert.True(lines.Length >= 10, string.Join("\n", lines));
            Assert.All(lines, l => Assert.Contains("[Help] ", l));
            Assert.Contains(lines, l => l.Contains("[Help] Party: invite <name>"));
            Assert.Contains(lines, l => l.Contains("[Help] Guild: gcreate <name>"));
        }

        [Fact]
        public void TourListsItsStepsAndSkipMovesToTheNextOpenStep()
        {
            Windows.Lines(_game, "/tour on");
            string[] steps = Windows.Lines(_game, "/tour list");
            Assert.Equal(7, steps.Length);
            Assert.All(steps, l => Assert.Matches(@"^\[[x ]\] \S", l));
            Assert.EndsWith("Meet the camp", steps[0]);
            string[] open = steps.Where(s => s.StartsWith("[ ] ")).Select(s => s.Substring(4)).ToArray();
            Assert.True(open.Length >= 2, string.Join("\n", steps));
            Assert.Equal(new[] { "Skipped. Now: " + open[1] }, Windows.Lines(_game, "/tour skip"));
            Assert.Equal(new[] { "The First steps tour is hidden. /tour on brings it back." }, Windows.Lines(_game, "/tour off"));
            Assert.Equal(new[] { "The First steps tour is back." }, Windows.Lines(_game, "/tour on"));
        }

        [Fact]
        public void TourOffDropsAStepCardHeldBackByTheOpenInventory()
        {
            _game.Send("onboarding_reset");
            // The open inventory holds every card back in the queue.
            _game.Send("open", new { panel = "inventory" });
            try
            {
                _game.Send("onboarding_resume");
                // The next open step's card (the first one's may count as seen).
                _game.Send("onboarding_skip");
                JToken state = _game.Send("onboarding_tick")["state"];
                Assert.Contains("step:" + (string)state["current"], state["queued"].Select(k => (string)k));
                JToken off = _game.Send("onboarding_dismiss")["state"];
                Assert.DoesNotContain(off["queued"], k => ((string)k).StartsWith("step:"));
            }
            finally
            {
                _game.Send("close");
                // A fresh tour, started and its met goals flagged at once, as the world's start left it.
                _game.Send("onboarding_reset");
                _game.Send("onboarding_tick");
            }
        }

        [Fact]
        public void WelcomeWindowNamesThePlayerAndClass()
        {
            Windows.Warrior12(_game);
            Windows.Lines(_game, "/welcome");
            string text = Windows.Text(_game, "Welcome", "Player, Warrior");
            Assert.Contains("YOUR FIRST STEPS", text);
            Assert.Contains("QUESTS", text);
        }

        [Fact]
        public void HudShowsTheXpBarAndTheStaminaPool()
        {
            Windows.Warrior12(_game);
            JToken xp = _game.Send("xpbar_state");
            Assert.True((bool)xp["barExists"]);
            Assert.Equal(12, (int)xp["level"]);
            Assert.Equal(20, (int)xp["levelCap"]);
            Assert.True((bool)_game.Send("hud_eitr")["eitrHidden"]);
            // The bar shows the pool rounded up; it is drawn each frame, so a pool still filling is read until the two agree.
            JToken stamina = null;
            Assert.True(GameHost.Until(() => (string)(stamina = _game.Send("stamina_bar"))["text"]
                == $"{Math.Ceiling((double)stamina["stamina"])} / {Math.Ceiling((double)stamina["max"])}", 60_000), "stamina_bar: " + stamina);
        }

        [Fact]
        public void KeyAuditListsTheModsBindingsWithoutCollisions()
        {
            JToken audit = _game.Send("keys_audit");
            Assert.Empty(audit["collisions"]);
            Assert.Equal("mod: CharacterPanel", (string)audit["bindings"]["<keyboard>/k"][0]);
            Assert.Equal("mod: Calendar", (string)audit["bindings"]["alt+<keyboard>/c"][0]);
        }

        [Fact]
        public void PlaytestAsksForConfirmationAndRefusesAnUnknownClass()
        {
            Windows.Warrior12(_game);
            Assert.Contains(Windows.Lines(_game, "mmo_playtest"), l => l.StartsWith("No playtest is running: mmo_playtest <class>"));
            string[] ask = Windows.Lines(_game, "mmo_playtest warrior");
            Assert.Contains(ask, l => l.Contains("becomes a level 1 Warrior"));
            Assert.Contains(ask, l => l.Contains("Type  mmo_playtest warrior confirm  to go on."));
            Assert.Contains(Windows.Lines(_game, "mmo_playtest next"), l => l.StartsWith("No playtest is running"));
            Assert.Contains(Windows.Lines(_game, "mmo_playtest bogusclass"), l => l.StartsWith("Usage: mmo_playtest <warrior|"));
            // Nothing was changed: no confirm was given.
            Assert.Equal(12, (int)_game.Send("status")["self"]["level"]);
        }

        // ---- admin ----

        [Fact]
        public void ClientErrorsAreSentOnlyWithConsentWithTheUserPathScrubbed()
        {
            _game.Send("error_consent", new { on = false });
            _game.Send("error_throw");
            Assert.Equal(0, (int)_game.Send("error_state")["Queued"]);
            _game.Send("error_consent", new { on = true });
            Assert.True(GameHost.Until(() => { _game.Send("error_throw"); return (int)_game.Send("error_state")["Sent"] == 1; }), GameHost.LastSeen);
            _game.Send("error_throw");
            Assert.True(GameHost.Until(() => (int)_game.Send("error_state")["Duplicates"] >= 1), "no duplicate counted");
            JToken entry = _game.Send("coins_admin", new { cmd = "client_errors", args = new { } })["Entries"].Single();
            Assert.Equal("System.InvalidOperationException", (string)entry["Type"]);
            Assert.Equal(@"[telemetry-test] failed to read ~\AppData\LocalLow\IronGate\x.json", (string)entry["Message"]);
        }

        [Fact]
        public void MaintenanceKicksAfterTheWarningAndCanBeLifted()
        {
            Assert.Equal(45.0, (double)_game.Send("afk_state")["kickMinutes"]);
            JToken on = _game.Send("coins_admin", new { cmd = "maintenance", args = new { on = true, message = "Back at 18:00" } });
            Assert.True((bool)on["On"]);
            Assert.Equal("Back at 18:00", (string)on["Message"]);
            Assert.Equal((long)on["Since"] + 120, (long)on["KickAt"]);
            JToken off = _game.Send("coins_admin", new { cmd = "maintenance", args = new { on = false } });
            Assert.False((bool)off["On"]);
            Assert.Equal(0, (long)off["KickAt"]);
        }

        [Fact]
        public void RealmAccessAllowlistAddsListsAuditsAndRemovesAccounts()
        {
            string account = "765611900" + new Random().Next(10000000, 99999999);
            JObject refused = _game.Request("coins_admin", new { cmd = "access_add", args = new { account, note = "tester" } });
            Assert.False((bool)refused["ok"]);
            Assert.Contains("by is required", (string)refused["error"]);
            Assert.Equal("Allowlist", (string)_game.Send("coins_admin", new { cmd = "access_mode", args = new { mode = "Allowlist", by = "op-anna" } })["mode"]);
            Assert.Equal(1, (int)_game.Send("coins_admin", new { cmd = "access_add", args = new { account, note = "tester", by = "op-anna" } })["added"]);
            JToken list = _game.Send("coins_admin", new { cmd = "access_list", args = new { } });
            Assert.Equal("Allowlist", (string)list["mode"]);
            Assert.Contains(list["accounts"], a => (string)a["account"] == account && (string)a["note"] == "tester" && (string)a["by"] == "op-anna");
            JToken audit = _game.Send("coins_admin", new { cmd = "access_audit", args = new { } })["entries"];
            Assert.Contains(audit, e => (string)e["op"] == "add" && e["detail"]["accounts"].Any(a => (string)a == account));
            Assert.Contains(audit, e => (string)e["op"] == "mode" && (string)e["detail"]["to"] == "Allowlist");
            _game.Send("coins_admin", new { cmd = "access_mode", args = new { mode = "Open", by = "op-anna" } });
            Assert.Equal(1, (int)_game.Send("coins_admin", new { cmd = "access_remove", args = new { account, by = "op-anna" } })["removed"]);
        }

        [Fact]
        public void AdminBanListsTheAccountUntilUnbanned()
        {
            string account = "765611900" + new Random().Next(10000000, 99999999);
            _game.Send("coins_admin", new { cmd = "ban", args = new { account } });
            Assert.Contains(_game.Send("coins_admin", new { cmd = "bans", args = new { } }), b => (string)b["account"] == account);
            Assert.True((bool)_game.Send("coins_admin", new { cmd = "unban", args = new { account } })["was"]);
            Assert.DoesNotContain(_game.Send("coins_admin", new { cmd = "bans", args = new { } }), b => (string)b["account"] == account);
            Assert.Contains("player not online", (string)_game.Request("coins_admin", new { cmd = "kick", args = new { name = "Nobody" } })["error"]);
            Assert.Contains("unknown command 'nosuchverb'", (string)_game.Request("coins_admin", new { cmd = "nosuchverb", args = new { } })["error"]);
        }

        [Fact]
        public void SupportCommandsPrintTheirLinksAndTheNoticeTimes()
        {
            Assert.Contains(Windows.Lines(_game, "/kofi"), l => l.Contains("https://ko-fi.com/"));
            Assert.Contains(Windows.Lines(_game, "/donate"), l => l.Contains("/donate") && l.Contains("It buys nothing in the game"));
            JToken notice = _game.Send("support_notice");
            Assert.Equal(20.0, (double)notice["FirstMinutes"]);
            Assert.Equal(60.0, (double)notice["EveryMinutes"]);
        }

        [Fact]
        public void WeeklyDigestIsOffByDefault()
        {
            Assert.False((bool)_game.Send("digest_report")["active"]);
        }

        // ---- anti-cheat ----

        [Fact]
        public void WandShotsPastTheRateLimitAreDropped()
        {
            JToken r = _game.Send("ac_qol", new { wand_burst = 20, dt = 0.01 });
            Assert.Equal(14, (int)r["allowed"]);
            Assert.Equal(20 - 14, (int)r["burstDropped"]);
        }

        [Fact]
        public void SaveChecksRefuseALevelAboveTheCapAndGoldOrEpicsTooFast()
        {
            Assert.Equal("level 40 above the realm's cap of 20",
                (string)_game.Send("ac_savecheck", new { before = new { level = 12 }, now = new { level = 40, gold = 9999999 } })["credible"]);
            Assert.Equal(JTokenType.Null, _game.Send("ac_savecheck", new { before = new { level = 12 }, now = new { level = 12, xp = 200 } })["credible"].Type);
            JToken steps = _game.Send("ac_savebucket", new
            {
                @base = new { level = 12 },
                steps = new object[] { new { gap = 60, gold = 50 }, new { gap = 5, gold = 5000000 }, new { gap = 60, epics = 6 } },
            })["results"];
            Assert.Equal(JTokenType.Null, steps[0]["why"].Type);
            // Judged against the last accepted save (50 gold).
            Assert.Equal("gold +4999950 in 0 min", (string)steps[1]["why"]);
            Assert.Equal("6 new epic items in 1 min", (string)steps[2]["why"]);
        }

        [Fact]
        public void SaveChecksRefuseAClassChangeAnImpossibleLevelAndALevelJump()
        {
            string Verdict(object before, object now) => (string)_game.Send("ac_savecheck", new { before, now })["credible"];
            Assert.Equal("class changed from warrior to ranger", Verdict(new { level = 12, @class = "warrior" }, new { level = 12, @class = "ranger" }));
            Assert.Equal("impossible level 61", Verdict(new { level = 12 }, new { level = 61 }));
            Assert.Equal("impossible level 0", Verdict(new { level = 12 }, new { level = 0 }));
            // In a minute two levels may come, not more.
            Assert.Null(Verdict(new { level = 5 }, new { level = 7 }));
            Assert.Equal("level 5 -> 8 in 1 min", Verdict(new { level = 5 }, new { level = 8 }));
        }

        [Fact]
        public void RealmAccessRefusesAnAccountThatIsNoSteamIdAndAnUnknownMode()
        {
            Assert.Contains("accounts must be SteamID64s (7656119...): abc",
                (string)_game.Request("coins_admin", new { cmd = "access_add", args = new { account = "abc", by = "op-anna" } })["error"]);
            Assert.Contains("mode must be Open or Allowlist",
                (string)_game.Request("coins_admin", new { cmd = "access_mode", args = new { mode = "Bogus", by = "op-anna" } })["error"]);
            Assert.Equal("Open", (string)_game.Send("coins_admin", new { cmd = "access_list", args = new { } })["mode"]);
        }

        // ---- automation ----

        [Fact]
        public void BridgeAnswersPingAndStatusAndRefusesBadRequests()
        {
            JToken ping = _game.Send("ping");
            Assert.Equal("host", (string)ping["role"]);
            Assert.Equal("Player", (string)_game.Send("status")["self"]["name"]);
            Assert.Contains("command is empty", (string)_game.Request("console", new { command = "" })["error"]);
            Assert.Contains("panel must be spellbook", (string)_game.Request("open", new { panel = "nosuch" })["error"]);
            Assert.Contains("no NPC 'vendor' nearby", (string)_game.Request("open", new { panel = "npc:vendor" })["error"]);
            Assert.Equal("unknown command 'nosuchverb'", (string)_game.Request("nosuchverb")["error"]);
            using var raw = new TcpClient();
            raw.Connect(IPAddress.Loopback, _game.BridgePort);
            var reader = new StreamReader(raw.GetStream(), new UTF8Encoding(false));
            var writer = new StreamWriter(raw.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine("{not json");
            Assert.Contains("bad json", reader.ReadLine());
            writer.WriteLine("{\"id\":7}");
            Assert.Contains("unknown command ''", reader.ReadLine());
        }

        [Fact]
        public void DevCommandsSetTheLevelAndRefuseABadOne()
        {
            Assert.Equal(new[] { "Level set to 13" }, Windows.Lines(_game, "mmo_setlevel 13"));
            Assert.Equal(13, (int)_game.Send("status")["self"]["level"]);
            Assert.Equal(new[] { "Usage: mmo_setlevel <1-60>" }, Windows.Lines(_game, "mmo_setlevel abc"));
            Assert.Equal(13, (int)_game.Send("status")["self"]["level"]);
            // Levels past the ends are held to 1-60.
            Assert.Equal(new[] { "Level set to 60" }, Windows.Lines(_game, "mmo_setlevel 61"));
            Assert.Equal(new[] { "Level set to 1" }, Windows.Lines(_game, "mmo_setlevel 0"));
            Windows.Warrior12(_game);
            // A command that is not a cheat runs typed on the console too.
            _game.Type("mmo_invite Nobody");
            Assert.True(_game.WaitForLog("No player named 'Nobody' online"), _game.Log);
        }
    }

    /// <summary>A client-hosted world with the away card, the weekly digest and the journal switched on.</summary>
    public sealed class SwitchedOnWorld : IDisposable
    {
        public GameHost Game { get; } = GameHost.Start("[Away]\n\nEnabled = true\n\n[Digest]\n\nEnabled = true\n\n[Journal]\n\nEnabled = true\n").WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }

    /// <summary>Jobs that are off by default, with their settings on.</summary>
    public class UiAdminSwitchedOnTests : IClassFixture<SwitchedOnWorld>
    {
        private readonly GameHost _game;

        public UiAdminSwitchedOnTests(SwitchedOnWorld world) => _game = world.Game;

        [Fact]
        public void AwayCardListsTheUpdateAndTheFestivalAndIsDismissed()
        {
            JToken built = _game.Send("away_build", new { name = "Player", hours = 30, previousVersion = "0.38.0" });
            Assert.True((bool)built["enabled"]);
            JToken summary = built["summary"];
            Assert.Equal(1800, (int)summary["AwayMinutes"]);
            Assert.Contains(summary["Rows"], r => (string)r["Text"] == "A new update is out: 0.39.9" && (string)r["Action"] == "patchnotes");
            // The festival row names a festival that begins within the next 7 days (src/Server/Away.cs
            // AddFestival), so whether there is one depends on today's date.
            DateTime today = DateTime.UtcNow.Date;
            bool soon = _game.Send("events")["running"]["events"].Any(e => e["nextWindow"].Type == JTokenType.String
                && DateTime.ParseExact(((string)e["nextWindow"]).Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture) is DateTime first
                && first > today && first <= today.AddDays(7));
            Assert.Equal(soon, summary["Rows"].Any(r => (string)r["Kind"] == "festival"));
            int shown = (int)_game.Send("away_state")["shown"];
            _game.Send("away_show", new { json = summary.ToString(Newtonsoft.Json.Formatting.None) });
            string text = Windows.Text(_game, "AwayCard", "WHILE YOU WERE AWAY");
            Assert.Contains("A new update is out: 0.39.9", text);
            Assert.Contains("PATCH NOTES", text);
            Assert.Equal(shown + 1, (int)_game.Send("away_dismiss")["shown"]);
            Assert.True(GameHost.Until(() => !(bool)_game.Send("away_state")["showing"]), "the card stays up");
        }

        [Fact]
        public void WeeklyDigestTalliesBossesMythicDungeonsAndDeaths()
        {
            string before = (string)_game.Send("digest_record", new { what = "none" })["feel"];
            int Count(string feel, string what)
            {
                var m = System.Text.RegularExpressions.Regex.Match(feel ?? "", what + @" (\d+)");
                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
            }
            _game.Send("digest_record", new { what = "boss", name = "Eikthyr", names = new[] { "Astrid", "Bjorn" }, count = 2 });
            _game.Send("digest_record", new { what = "dungeon", name = "burial_chambers", tier = 1, names = new[] { "Cnut" } });
            string feel = (string)_game.Send("digest_record", new { what = "death", name = "Astrid", count = 3 })["feel"];
            Assert.Equal(Count(before, "bosses") + 2, Count(feel, "bosses"));
            Assert.Equal(Count(before, "deaths") + 3, Count(feel, "deaths"));
            Assert.Matches(@"dungeons 0\+[1-9]\d* mythic", feel);
            JToken report = _game.Send("digest_report");
            Assert.True((bool)report["active"]);
            // The report is the last complete week.
            Assert.Equal(7 * 24 * 3600, (long)report["to"] - (long)report["from"]);
            Assert.True((long)report["to"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        [Fact]
        public void JournalTabOpensWhenTheJournalIsSwitchedOn()
        {
            _game.Send("open", new { panel = "journal" });
            string text = Windows.Text(_game, "HeroWindow", "EXPLORER'S JOURNAL");
            Assert.Contains("JOURNAL", text);
            Assert.Contains("Nothing found here yet.", text);
        }

        [Fact]
        public void BridgeWithATokenRefusesRequestsWithoutIt()
        {
            using GameHost game = GameHost.Start("[Automation]\n\nToken = s3cret-token\n");
            using var raw = new TcpClient();
            raw.Connect(IPAddress.Loopback, game.BridgePort);
            var reader = new StreamReader(raw.GetStream(), new UTF8Encoding(false));
            var writer = new StreamWriter(raw.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            // While the world loads the bridge answers "timeout" (the token is checked on a frame).
            string reply = null;
            Assert.True(GameHost.Until(() =>
            {
                writer.WriteLine("{\"id\":1,\"cmd\":\"ping\"}");
                reply = reader.ReadLine();
                return !reply.Contains("timeout");
            }, 180_000), reply);
            Assert.Contains("bad token", reply);
            writer.WriteLine("{\"id\":2,\"cmd\":\"ping\",\"token\":\"wrong\"}");
            Assert.Contains("bad token", reader.ReadLine());
            writer.WriteLine("{\"id\":3,\"cmd\":\"ping\",\"token\":\"s3cret-token\"}");
            Assert.Contains("\"ok\":true", reader.ReadLine());
        }
    }
}
