using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Quests, world events, seasons and PvP on the client-hosted world (the jobs the run notes mark WORKS).</summary>
    public class QuestsEventsTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public QuestsEventsTests(ClientWorld world) { _game = world.Game; }

        private long Gold() => (long)_game.Send("status")["self"]["gold"];

        private int Count(string prefab) =>
            _game.Send("inventory").Where(i => (string)i["prefab"] == prefab).Sum(i => (int)i["stack"]);

        private JToken Quest(string action, string id) => _game.Send("quest", new { action, id });

        /// <summary>Enough copper for what a test pays, paid in before it starts.</summary>
        private void Purse(long copper)
        {
            if (Gold() < copper) _game.Console("mmo_gold " + copper);
            Assert.True(GameHost.Until(() => Gold() >= copper), "gold " + Gold());
        }

        private void ToCamp(string id)
        {
            JToken camp = _game.Send("camps").First(c => (string)c["id"] == id);
            _game.Send("teleport", new { x = (float)camp["x"] + 3, z = (float)camp["z"] + 3 });
        }

        /// <summary>Back to the world's middle, once the teleport has landed (a far one waits for its zone).</summary>
        private void Home()
        {
            _game.Send("teleport", new { x = 0f, z = 0f });
            Assert.True(GameHost.Until(() => _game.Send("status")["self"]["pos"] is JToken p && System.Math.Abs((float)p[0]) < 3 && System.Math.Abs((float)p[2]) < 3, 60_000),
                "not back home");
        }

        private void Kill(string prefab)
        {
            string zdo = (string)_game.Send("spawn", new { prefab })["zdo"];
            Assert.True(GameHost.Until(() => (bool)_game.Send("lv_kill", new { zdo })["dead"]), prefab + " lives");
        }

        private string Tracker() => string.Join("\n", _game.Send("ui_texts", new { root = Windows.Prefix + "QuestTracker" })["texts"]?.Select(t => (string)t) ?? new string[0]);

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

        [Fact]
        public void HrafnsQuestIsTakenInHisDialogDoneByKillsAndTurnedInForGold()
        {
            Quest("forget", "meadows_boars");
            ToCamp("starter");
            JToken dialog = null;
            Assert.True(GameHost.Until(() => (bool)_game.Request("quest_dialog", new { npc = "starter_hrafn" })["ok"], 60_000), "Hrafn is not here");
            dialog = _game.Send("quest_dialog", new { @do = "accept", quest = "meadows_boars" });
            Assert.Contains("meadows_boars", dialog["shown"].Select(s => (string)s));
            Assert.Equal("Active", (string)Quest("status", "meadows_boars")["status"]);
            for (int i = 0; i < 3; i++) Kill("Boar");
            JToken ready = Quest("status", "meadows_boars");
            Assert.Equal("ReadyToTurnIn", (string)ready["status"]);
            Assert.Equal(3, (int)ready["progress"][0]);
            JToken done = Quest("turnin", "meadows_boars");
            Assert.Equal("Done", (string)done["status"]);
            Assert.Equal(5, (long)done["goldDelta"]);
            string[] log = Windows.Lines(_game, "mmo_quests");
            Assert.Contains("meadows_boars [Done] Boars in the Barley (L1, Hrafn)", log);
            // The next quest of the chain opens once this one is done.
            Assert.Contains(log, l => l.StartsWith("meadows_wood [Available]"));
            Assert.Contains("no quest 'no_such_quest'", (string)_game.Request("quest", new { action = "accept", id = "no_such_quest" })["error"]);
        }

        [Fact]
        public void TheTrackerShowsATrackedQuestsObjectiveUntilItIsAbandoned()
        {
            Quest("forget", "meadows_deliver");
            Assert.Equal("Active", (string)Quest("accept", "meadows_deliver")["status"]);
            JToken tracked = _game.Send("quest_track", new { id = "meadows_deliver" });
            Assert.Contains("meadows_deliver", tracked["tracked"].Select(t => (string)t));
            Assert.True(GameHost.Until(() => Tracker().Contains("A Parcel for the Outpost") && Tracker().Contains("Deliver the parcel to Eira  0/1")), Tracker());
            Quest("abandon", "meadows_deliver");
            Assert.True(GameHost.Until(() => !Tracker().Contains("A Parcel for the Outpost")), Tracker());
        }

        [Fact]
        public void ADailyBountyAndAWeeklyAreDoneAndPaidAndAnUnknownCampHasNone()
        {
            JToken bounty = _game.Send("bounty", new { camp = "starter", slot = "1", action = "accept" });
            string id = (string)bounty["quest"];
            Assert.Equal("Active", (string)bounty["status"]);
            // The day's objective is met (items given, kills or a cleared dungeon reported), then handed in.
            Assert.True(GameHost.Until(() => (string)_game.Send("bounty", new { id, action = "progress" })["status"] == "ReadyToTurnIn"), GameHost.LastSeen);
            JToken paid = _game.Send("bounty", new { id, action = "turnin" });
            Assert.Equal("Done", (string)paid["status"]);
            Assert.True((long)paid["goldDelta"] > 0, paid.ToString());
            Assert.Contains(id, _game.Send("bounty_state")["done"].Select(d => (string)d));
            Assert.Contains("no quest 'bounty_nowhere_", (string)_game.Request("bounty", new { camp = "nowhere", slot = "0", action = "accept" })["error"]);

            // The camps' weeklies are posted to those who have found the capital.
            string weekly = "weekly_starter_" + (int)_game.Send("weeklies")["thisWeek"] + "_0";
            if (!(bool)_game.Send("camps").First(c => (string)c["id"] == "capital")["discovered"])
                Assert.Equal("Locked", (string)Quest("accept", weekly)["status"]);
            ToCamp("capital");
            Assert.True(GameHost.Until(() => (bool)_game.Send("camps").First(c => (string)c["id"] == "capital")["discovered"], 60_000), "the capital is not found");
            Assert.Equal("Active", (string)Quest("accept", weekly)["status"]);
            Assert.True(GameHost.Until(() => (string)_game.Send("bounty", new { id = weekly, action = "progress" })["status"] == "ReadyToTurnIn"), GameHost.LastSeen);
            JToken week = Quest("turnin", weekly);
            Assert.Equal("Done", (string)week["status"]);
            Assert.True((long)week["goldDelta"] > 0, week.ToString());
            Assert.Contains("not online", (string)_game.Request("weekly_credit", new { name = "Nobody", kind = "kill", target = "Boar" })["error"]);
        }

        [Fact]
        public void AFreightContractSetsOutAlongTheRoadToTheNextCamp()
        {
            _game.Send("freight_switch", new { on = true });
            try
            {
                ToCamp("starter");
                JToken pair = _game.Send("freight", new { camp = "starter" })["pairs"].First(p => (bool)p["offered"]);
                string id = (string)pair["id"];
                Assert.True((double)pair["road"] > 100, pair.ToString());
                Assert.Equal("Active", (string)Quest("accept", id)["status"]);
                JToken start = _game.Send("qt_start", new { id });
                Assert.Contains(start["messages"], m => ((string)m).Contains("sets out"));
                JToken run = _game.Send("qt_runs")["runs"].Single(r => (string)r["lockKey"] == id);
                Assert.Equal("escort", (string)run["kind"]);
                Assert.True((double)run["dist"] > 100, run.ToString());
                _game.Send("qt_run", new { key = (string)run["key"], @do = "fail", reason = "test" });
                Quest("abandon", id);
                Assert.Contains("no quest 'freight_nowhere_to_forest_20000101'", (string)_game.Request("quest", new { action = "accept", id = "freight_nowhere_to_forest_20000101" })["error"]);
            }
            finally { _game.Send("freight_switch", new { on = false }); }
        }

        [Fact]
        public void GreydwarfKillsCountTowardTheRealmsWeeklyQuest()
        {
            JToken Greydwarfs() => _game.Send("grq_server", new { name = "Player" })["Realm"].Single(q => (string)q["Id"] == "realm_greydwarfs");
            JToken before = Greydwarfs();
            int mine = (int?)before["By"]["Player"] ?? 0;
            Kill("Greydwarf");
            Kill("Greydwarf");
            Kill("Boar");
            JToken after = null;
            Assert.True(GameHost.Until(() => (int?)(after = Greydwarfs())["By"]["Player"] == mine + 2), after?.ToString());
            Assert.Equal((int)before["Progress"] + 2, (int)after["Progress"]);
        }

        [Fact]
        public void ASharedDropIsTakenOnlyForWhatAnOpenCollectQuestStillNeeds()
        {
            Quest("markdone", "meadows_boars");
            Quest("forget", "meadows_wood");
            Assert.Equal("Active", (string)Quest("accept", "meadows_wood")["status"]);
            var drop = new { items = new[] { new { prefab = "Wood", stack = 5 }, new { prefab = "Resin", stack = 2 } } };
            Assert.Equal(new[] { "Wood x5" }, _game.Send("qc_drop", drop)["accepting"].Select(a => (string)a));
            _game.Send("give", new { prefab = "Wood", count = 12 });
            Assert.True(GameHost.Until(() => (string)Quest("status", "meadows_wood")["status"] == "ReadyToTurnIn"), GameHost.LastSeen);
            Assert.Empty(_game.Send("qc_drop", drop)["accepting"]);
            Quest("abandon", "meadows_wood");
        }

        [Fact]
        public void AKillQuestPublishesItsTargetsForTheSpawnersAroundThePlayer()
        {
            Quest("forget", "meadows_boars");
            Quest("accept", "meadows_boars");
            JToken hunt = _game.Send("qc_hunt");
            Assert.Contains("Boar", (string)hunt["demand"]);
            Quest("abandon", "meadows_boars");
            Assert.DoesNotContain("Boar", (string)_game.Send("qc_hunt")["demand"]);
        }

        [Fact]
        public void LoreReadPaysALevelsWorthOfXpOnce()
        {
            float[] at = _game.Send("status")["self"]["pos"].ToObject<float[]>();
            _game.Send("qw_lore_fake", new { id = "ash", title = "The Ash Stone", x = at[0], y = at[1], z = at[2] });
            try
            {
                long needed = (long)_game.Send("qw_lore_state")["needed"];
                Assert.True((bool)_game.Send("qw_lore_read", new { id = "ash", title = "The Ash Stone" })["claimed"]);
                JToken lore = null;
                Assert.True(GameHost.Until(() => (int)(lore = _game.Send("qw_lore_state")["lore"])["paid"] == 1), lore?.ToString());
                Assert.Equal("Lore found: The Ash Stone", (string)lore["last"]);
                Assert.Equal(needed, (long)lore["xp"]);
                Assert.False((bool)_game.Send("qw_lore_read", new { id = "ash", title = "The Ash Stone" })["claimed"]);
            }
            finally { _game.Send("qw_lore_fake", new { clear = true }); }
        }

        [Fact]
        public void EikthyrsBristleHideTurnsHimOnHisTarget()
        {
            string boss = (string)_game.Send("spawn", new { prefab = "Eikthyr", distance = 10 })["zdo"];
            try
            {
                Assert.True((bool)_game.Send("mech_attach", new { zdo = boss, key = "zone:Eikthyr" })["inFight"]);
                // The encounter's state is made on the boss's next frame.
                JObject forcing = null;
                Assert.True(GameHost.Until(() => (bool)(forcing = _game.Request("mech_force", new { key = "zone:Eikthyr", type = "bristlehide" }))["ok"]), forcing?.ToString());
                JToken forced = forcing["result"];
                Assert.Equal("wheels on Player", (string)forced["sent"]);
                JToken run = forced["state"]["runs"].Single();
                Assert.True((bool)run["wheeling"]);
                Assert.Equal("Player", (string)run["target"]);
                Assert.True(GameHost.Until(() => _game.Send("mech_state")["sentLog"].Any(l => (string)l == "banner|Eikthyr's hide bristles: strike from behind.")),
                    _game.Send("mech_state").ToString());
                Assert.Contains("is not in a fight", (string)_game.Request("mech_force", new { key = "zone:NoSuch", type = "bristlehide" })["error"]);

                // A stand-in marked dead, then added again under the same name, stands in the fight alive.
                float[] at = _game.Send("status")["self"]["pos"].ToObject<float[]>();
                _game.Send("mech_standin", new { name = "Astrid", x = at[0] + 2, z = at[2] });
                _game.Send("mech_standin", new { name = "Astrid", dead = true });
                _game.Send("mech_standin", new { name = "Astrid", x = at[0] + 2, z = at[2] });
                JToken units = null;
                Assert.True(GameHost.Until(() => (units = _game.Send("mech_state")["states"].Single(s => (string)s["key"] == "zone:Eikthyr")["units"])
                    .Any(u => (string)u["name"] == "Astrid" && (bool)u["alive"])), units?.ToString());
            }
            finally
            {
                _game.Request("mech_standin", new { name = "Astrid", remove = true });
                _game.Request("mech_reset", new { key = "zone:Eikthyr" });
                _game.Send("despawn");
            }
        }

        [Fact]
        public void BossAlertsRunWhileABossIsNearAndCarryTheCentreMessages()
        {
            _game.Send("spawn", new { prefab = "Eikthyr", distance = 8 });
            Assert.True(GameHost.Until(() => (bool)_game.Send("boss_alerts")["active"]), GameHost.LastSeen);
            Quest("forget", "meadows_deliver");
            Quest("accept", "meadows_deliver");
            Assert.True(GameHost.Until(() => _game.Send("boss_alerts")["shown"].Any(s => (string)s == "Quest accepted: A Parcel for the Outpost")),
                _game.Send("boss_alerts").ToString());
            Quest("abandon", "meadows_deliver");
            _game.Send("despawn");
            Assert.True(GameHost.Until(() => !(bool)_game.Send("boss_alerts")["active"]), GameHost.LastSeen);
        }

        [Fact]
        public void TheHonorQuartermasterListsGearForHonorThePlayerDoesNotHave()
        {
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 20");
            int zones = (int)_game.Send("gp_zones")["count"];
            // The Plains camp lies past the beta's open zones, which turn players back.
            _game.Send("gp_zones", new { count = 8 });
            try
            {
                ToCamp("plains");
                Assert.True(GameHost.Until(() => (bool)_game.Request("open", new { panel = "npc:honor_quartermaster" })["ok"], 60_000), "Hild is not here");
                string text = Windows.Text(_game, "HonorVendorDialog", "QUARTERMASTER HILD");
                Assert.Contains("BRONZE GLADIATOR PVP GEAR", text);
                Assert.Contains("600 honor", text);
                Assert.Contains("0 honor", text);
                Assert.Contains("Rank 1: Thrall  (next at 500 lifetime honor, you have 0)", text);
                // Without the honor no Buy button can be pressed.
                Assert.Contains("no visible button 'Buy'", (string)_game.Request("ui_click", new { label = "Buy" })["error"]);
                _game.Send("close");
            }
            finally
            {
                _game.Send("gp_zones", new { count = zones });
                Home();
            }
        }

        [Fact]
        public void StandingOnTheStonesOfAPvpZoneStartsTheirCapture()
        {
            Match placed = Regex.Match(_game.Log, @"The Bloodfield at \((-?\d+), (-?\d+)\)");
            Assert.True(placed.Success, "no PvP zone placed");
            int zones = (int)_game.Send("gp_zones")["count"];
            _game.Send("gp_zones", new { count = 8 });
            _game.Console("mmo_setlevel 40");
            try
            {
                _game.Send("teleport", new { x = float.Parse(placed.Groups[1].Value), z = float.Parse(placed.Groups[2].Value) });
                Assert.True(_game.WaitForLog("You enter The Bloodfield", 60_000), _game.Log);
                string hud = "";
                Assert.True(GameHost.Until(() => (hud = string.Join("\n", _game.Send("ui_texts", new { root = Windows.Prefix + "PvpZoneHud" })["texts"]
                    ?.Select(t => (string)t) ?? new string[0])).Contains("Player taking it"), 90_000), hud);
                Assert.Contains("PvP is on", hud);
                Assert.True(_game.WaitForLog("Player is taking the stones!"), _game.Log);
            }
            finally
            {
                _game.Send("gp_zones", new { count = zones });
                Home();
            }
        }

        [Fact]
        public void TheWinTradingWatchFlagsAVictimWhoOnlyDiesToOneKiller()
        {
            var fed = Enumerable.Repeat(new[] { "Alf", "Bo" }, 12).Append(new[] { "Cara", "Dag" }).ToArray();
            Assert.Equal("possible honor feeding: Bo died 12 times in 24 h to only Alf (12) and killed no one",
                (string)_game.Send("pvp_trading", new { kills = fed }).Single());
            Assert.Empty(_game.Send("pvp_trading", new { kills = new[] { new[] { "Cara", "Dag" } } }));
        }

        /// <summary>The player without sailing training (the realm's admin takes it away).</summary>
        private void Untrained()
        {
            _game.Send("sail_grant", new { name = "Player", tier = 0 });
            Assert.True(GameHost.Until(() => Windows.Lines(_game, "/sail").Any(l => l.StartsWith("You have no sailing training"))), "still trained");
        }

        [Fact]
        public void SailingIsLearnedAtItsLevelForItsPrice()
        {
            Untrained();
            _game.Console("mmo_setlevel 5");
            Assert.Equal("Novice Sailing needs level 10.", (string)_game.Send("sail_learn", new { tier = 1 })["status"]);
            _game.Console("mmo_setlevel 12");
            Purse(3000);
            long gold = Gold();
            JToken learned = _game.Send("sail_learn", new { tier = 1 });
            Assert.Equal(JTokenType.Null, learned["status"].Type);
            Assert.Equal(gold - 3000, (long)learned["gold"]);
            Assert.True(GameHost.Until(() => Windows.Lines(_game, "/sail").Contains("Novice Sailing: Sailing 1 / 25. You may captain a Karve and smaller ships.")),
                string.Join("\n", Windows.Lines(_game, "/sail")));
            Assert.Equal("Seafarer needs level 26.", (string)_game.Send("sail_learn", new { tier = 2 })["status"]);
        }

        [Fact]
        public void ACargoHoldIsFittedToAKarveForItsMaterialsOnce()
        {
            Home();
            string karve = (string)_game.Send("world_place", new { prefab = "Karve", distance = 6 })["zdo"];
            try
            {
                _game.Send("give", new { prefab = "Wood", count = 20 });
                _game.Send("give", new { prefab = "DeerHide", count = 6 });
                int wood = Count("Wood"), hide = Count("DeerHide");
                // Fitting a ship needs the tier that may captain it (the realm's admin grants it here).
                Untrained();
                Assert.StartsWith("Captaining a Karve needs Novice Sailing (level 10).", (string)_game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "cargo" })["refusal"]);
                _game.Send("sail_grant", new { name = "Player", tier = 1 });
                JToken can = null;
                Assert.True(GameHost.Until(() => (can = _game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "cargo" }))["refusal"].Type == JTokenType.Null), can?.ToString());
                Assert.Equal(JTokenType.Null, _game.Send("sail_upgrade", new { zdo = karve, upgrade = "cargo" })["status"].Type);
                Assert.Equal(wood - 20, Count("Wood"));
                Assert.Equal(hide - 6, Count("DeerHide"));
                Assert.True(GameHost.Until(() => (string)_game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "cargo" })["refusal"] == "This Karve already has a cargo hold."), GameHost.LastSeen);
                Assert.Equal("There is no such upgrade.", (string)_game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "nosuch" })["refusal"]);
            }
            finally { _game.Request("world_remove", new { zdo = karve }); }
        }

        [Fact]
        public void ACargoHoldIsNotFittedForPartOfItsMaterials()
        {
            Home();
            string karve = (string)_game.Send("world_place", new { prefab = "Karve", distance = 6 })["zdo"];
            try
            {
                _game.Send("give", new { prefab = "Wood", count = 20 });
                int wood = Count("Wood");
                Assert.True(Count("DeerHide") < 6);
                _game.Send("sail_grant", new { name = "Player", tier = 1 });
                JToken can = null;
                Assert.True(GameHost.Until(() => ((string)(can = _game.Poll("sail_upgrade_can", new { zdo = karve, upgrade = "cargo" }))?["refusal"] ?? "").StartsWith("Needs 6 ")), can?.ToString());
                // raw skips the client's checks: the wood is taken without the hides, and the server, told what was paid, refuses and gives it back.
                Assert.Equal(JTokenType.Null, _game.Send("sail_upgrade", new { zdo = karve, upgrade = "cargo", raw = true })["status"].Type);
                Assert.True(GameHost.Until(() => Count("Wood") == wood), "wood " + Count("Wood"));
                Assert.StartsWith("Needs 6 ", (string)_game.Send("sail_upgrade_can", new { zdo = karve, upgrade = "cargo" })["refusal"]);
            }
            finally { _game.Request("world_remove", new { zdo = karve }); }
        }

        [Fact]
        public void FloatingCargoAtSeaIsOpenedForItsCopper()
        {
            Home();
            JToken water = _game.Send("world_find_water");
            JToken placed = _game.Send("ocean_spawn", new { x = (float)water["x"], z = (float)water["z"], dx = (float)water["ox"], dz = (float)water["oz"], kind = "cargo", force = true });
            Assert.True((bool)placed["ok"], placed.ToString());
            string id = (string)placed["id"];
            Assert.Contains("kind: cargo, wreck, skerry or outpost", _game.Request("ocean_spawn", new { x = (float)water["x"], z = (float)water["z"], kind = "nosuch", force = true }).ToString());
            try
            {
                JToken find = _game.Send("ocean_state")["finds"].Single(f => (string)f["id"] == id);
                // The player swims up to the find, at the water's surface.
                _game.Send("teleport", new { x = (float)find["x"], z = (float)find["z"], y = (float)water["waterY"] });
                // The teleport lands a few frames later.
                Assert.True(GameHost.Until(() => System.Math.Abs((float)_game.Send("status")["self"]["pos"][0] - (float)find["x"]) < 3), "not at the find");
                JToken none = null;
                Assert.True(GameHost.Until(() => (string)(none = _game.Send("ocean_open", new { crate = 7 }))["status"] == "no crate 7"), none?.ToString());
                long gold = Gold();
                Assert.True((bool)_game.Send("ocean_open", new { crate = 0 })["opened"]);
                Assert.True(GameHost.Until(() => Gold() > gold), _game.Send("ocean_state")["log"].ToString());
                JToken log = _game.Send("ocean_state")["log"];
                Match paid = Regex.Match(string.Join("\n", log), @"paid Player (\d+)c and \d+ items for Floating cargo");
                Assert.True(paid.Success, log.ToString());
                Assert.Equal(gold + long.Parse(paid.Groups[1].Value), Gold());
            }
            finally
            {
                _game.Send("ocean_remove", new { id });
                Home();
            }
        }
    }
}
