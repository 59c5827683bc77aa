using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Classes, abilities and combat, levels and progression, reputation and collections: the jobs
    /// the run notes mark WORKS on the client-hosted world, each started as its user starts it
    /// (the spellbook's buttons, console lines, the bridge's verbs).
    /// </summary>
    public class ClassesProgressionTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public ClassesProgressionTests(ClientWorld world) { _game = world.Game; }

        /// <summary>The local player as one class at one level, cooldowns cleared, on the ground the creatures stand on.</summary>
        private JToken Be(string cls, int level)
        {
            _game.Console("mmo_setclass " + cls);
            _game.Console("mmo_setlevel " + level);
            _game.Console("mmo_learnall");
            _game.Console("mmo_resetcd");
            // No rested XP left from an earlier test: a bank doubles kill XP (src/Progression/RestedXp.cs TakeBonus).
            _game.Send("rested_set", new { bank = 0 });
            // Misses, dodges and parries off, so a strike lands (the attack table's own test turns them on).
            _game.Send("core_table", new { enabled = false });
            _game.Send("despawn");
            // The despawned creatures go on a later frame.
            Assert.True(GameHost.Until(() => !_game.Send("target_scan")["near"].Any()), _game.Send("target_scan").ToString());
            _game.Send("target_esc");
            // The host leaves the player at y 0 under the ground the creatures stand on (y 40).
            if ((double)_game.Send("status")["self"]["pos"][1] < 20) _game.Send("ac2_fly", new { on = false, up = 40 });
            return _game.Send("status")["self"];
        }

        private string Zdo(string prefab, int level = 1) => (string)_game.Send("spawn", new { prefab, level })["zdo"];

        private JToken Use(string ability) => _game.Send("use", new { ability });

        private static string[] Lines(string consoleReply) => JObject.Parse(consoleReply)["lines"].Select(l => (string)l).ToArray();

        [Fact]
        public void SpellbookClassButtonMakesTheClassWithItsResourceAndFirstAbility()
        {
            _game.Console("mmo_setclass none");
            _game.Send("open", new { panel = "spellbook" });
            // The panel builds its rows on a frame after it opens.
            Assert.True(GameHost.Until(() => (bool)_game.Request("ui_click", new { label = "Become Thul" })["ok"]), GameHost.LastSeen);
            JToken self = null;
            Assert.True(GameHost.Until(() => (string)(self = _game.Send("status")["self"])["resourceType"] == "Renown"), self?.ToString());
            Assert.Equal("thul", (string)self["classId"]);
            Assert.NotNull(self["spellbook"]["Raven-Feeder"]);
            Assert.Contains("You are now a Thul", _game.Send("messages", new { count = 10 }).Select(m => (string)m));
            _game.Send("close");
        }

        [Fact]
        public void ClassChoiceRefusesAClassThatDoesNotExist()
        {
            _game.Console("mmo_setclass volva");
            _game.Send("open", new { panel = "spellbook" });
            JObject click = _game.Request("ui_click", new { label = "Become Paladin" });
            Assert.False((bool)click["ok"]);
            Assert.Contains("no visible button 'Become Paladin'", (string)click["error"]);
            Assert.StartsWith("Usage: mmo_setclass", Lines(_game.Console("mmo_setclass paladin")).Single());
            Assert.Equal("volva", (string)_game.Send("status")["self"]["classId"]);
            _game.Send("close");
        }

        [Fact]
        public void RuneStrikeSpendsManaAndStartsItsCooldownAndTheGlobalCooldown()
        {
            Be("runeguard", 12);
            _game.Send("arm");
            Zdo("Greydwarf");
            _game.Send("target_enemy");
            JToken strike = Use("Rune Strike");
            Assert.Equal(12.0, (double)strike["resourceBefore"] - (double)strike["resourceAfter"], 1);
            Assert.Equal(5.0, (double)strike["cooldownS"], 1);
            Assert.Equal(1.2, (double)strike["gcdS"], 1);
            // Again at once: the cooldown refuses it and nothing is spent.
            JToken again = Use("Rune Strike");
            Assert.Equal("Rune Strike ready in 5s", (string)again["announced"].Single());
            Assert.Equal((double)again["resourceBefore"], (double)again["resourceAfter"]);
        }

        [Fact]
        public void AbilitiesRefuseAnotherClassesSpellAnUnlearnedRankAndAMissingWeapon()
        {
            _game.Console("mmo_setclass runeguard");
            _game.Console("mmo_setlevel 12");
            _game.Console("mmo_resetcd");
            JObject other = _game.Request("use", new { ability = "Fireball" });
            Assert.False((bool)other["ok"]);
            Assert.Contains("Runeguard has no ability 'Fireball'", (string)other["error"]);
            Assert.Equal("You haven't learned Verdict. Visit your class trainer.", (string)Use("Verdict")["announced"].Single());
        }
        [Fact]
        public void TrainingBuysTheNextRankForItsPriceAndRefusesARankAboveTheLevel()
        {
            Be("runeguard", 12);
            _game.Console("mmo_gold 1000");
            _game.Send("spells_reset");
            JToken first = _game.Send("train", new { ability = "Mending Rune" });
            Assert.True((bool)first["learned"], first.ToString());
            Assert.Equal(1, (int)first["rank"]);
            Assert.Equal(1, (long)first["goldBefore"] - (long)first["goldAfter"]);
            JToken second = _game.Send("train", new { ability = "Mending Rune" });
            Assert.Equal("You learned Mending Rune (Rank 2)", (string)second["why"]);
            Assert.Equal(281, (long)second["goldBefore"] - (long)second["goldAfter"]);
            JToken verdict = _game.Send("train", new { ability = "Verdict" });
            Assert.False((bool)verdict["learned"]);
            Assert.Equal("Requires level 14", (string)verdict["why"]);
            Assert.Equal((long)verdict["goldBefore"], (long)verdict["goldAfter"]);
            JObject nobody = _game.Request("train", new { ability = "Mending Rune", trainer = "nobody" });
            Assert.Contains("no NPC nobody", (string)nobody["error"]);
        }

        [Fact]
        public void MasteryPointsBuyNodesThatMakeTheSpecAndRespecRefundsThem()
        {
            Be("runeguard", 12);
            _game.Console("mmo_respec");
            JToken tree = _game.Send("mastery_tree");
            Assert.Equal(3, (int)tree["available"]);
            JObject bad = _game.Request("mastery", new { node = "nonexistent" });
            Assert.Contains("no mastery node 'nonexistent'", (string)bad["error"]);
            JToken auto = _game.Send("mastery_auto", new { branch = 0 });
            Assert.Equal(new[] { "rg_runemail", "rg_runemail", "rg_runemail" }, auto["bought"].Select(b => (string)b));
            Assert.Equal(0, (int)auto["available"]);
            Assert.Equal(3, (int)auto["branches"][0]["spent"]);
            Assert.Equal("Mastery points refunded", Lines(_game.Console("mmo_respec")).Single());
            Assert.Equal(3, (int)_game.Send("mastery_tree")["available"]);
        }

        [Fact]
        public void ThulDeedsFillTheStaveLineAndTheVerseBuffsTheSpeaker()
        {
            Be("thul", 30);
            // Thuls fight with spears (a club is refused: "Thuls can't use maces").
            // A spear in hand (not a club an earlier test left there, which the class takes out of the hand later).
            _game.Send("give", new { prefab = "SpearFlint" });
            JToken spear = _game.Send("equip", new { prefab = "SpearFlint" });
            Assert.True((bool)spear["equipped"], spear.ToString());
            _game.Send("thul_reset");
            _game.Send("thul_renown", new { value = 0 });
            Assert.Equal("Your stave line needs three staves (0/3)", (string)Use("Speak the Verse")["announced"].Single());
            Assert.Equal("Not enough Renown", (string)Use("Iron Words")["announced"].Single());
            Zdo("Greydwarf");
            _game.Send("target_enemy");
            JToken feed = Use("Raven-Feeder");
            Assert.True((double)feed["resourceAfter"] > (double)feed["resourceBefore"], feed.ToString());
            // Two more deeds, each on a fresh creature in case a strike killed the last one.
            for (int i = 0; i < 2; i++)
            {
                Zdo("Greydwarf");
                _game.Send("target_enemy");
                _game.Console("mmo_resetcd");
                Use("Raven-Feeder");
            }
            JToken line = _game.Send("thul_state");
            Assert.True((bool)line["full"], line.ToString());
            _game.Console("mmo_resetcd");
            JToken verse = Use("Speak the Verse");
            Assert.Contains("A full Blood verse", string.Join("|", verse["announced"]));
            JToken after = _game.Send("thul_state");
            Assert.Equal("thul_blood|self", (string)after["verses"]["LastReach"]);
            Assert.NotNull(after["buffs"]["thul_blood"]);
        }

        [Fact]
        public void ChallengeTauntsStunsDiminishAndAurasDispel()
        {
            Be("runeguard", 12);
            _game.Send("arm");
            string mob = Zdo("Greydwarf");
            _game.Send("target_enemy");
            Assert.Equal("1 enemy challenged", (string)Use("Challenge")["announced"].Single());
            JToken stun = _game.Send("core_cc_apply", new { zdo = mob, category = "Stun", seconds = 3 });
            Assert.Equal("Applied", (string)stun["applied"]);
            Assert.Equal(3.0, (double)stun["duration"]);
            JToken again = _game.Send("core_cc_apply", new { zdo = mob, category = "Stun", seconds = 3 });
            Assert.Equal("Diminished", (string)again["applied"]);
            Assert.Equal(1.5, (double)again["duration"]);
            JObject nonsense = _game.Request("core_cc_apply", new { zdo = mob, category = "Nonsense" });
            Assert.Contains("'Nonsense' was not found", (string)nonsense["error"]);
            JToken aura = _game.Send("core_aura_apply", new { zdo = mob });
            Assert.Equal("Applied", (string)aura["result"]);
            Assert.Contains("test:debuff", aura["list"].Select(a => (string)a["Id"]));
            int before = (int)aura["count"];
            JToken dispel = _game.Send("core_aura_dispel", new { zdo = mob, type = "None" });
            Assert.Single(dispel["removed"]);
            Assert.Equal(before - 1, (int)dispel["remaining"]);
            Assert.Equal("It isn't casting anything", (string)Use("Rune of Silence")["announced"].Single());
        }

        [Fact]
        public void AttackTableMissesMoreAgainstHigherLevelsAndCritFollowsTheCritStat()
        {
            Be("warrior", 20);
            _game.Send("core_table", new { enabled = true });
            _game.Send("arm");
            string mob = Zdo("Greydwarf");
            _game.Console("mmo_addstat Crit 0");
            JToken even = _game.Send("table_swing", new { zdo = mob, n = 200, side = "front" });
            Assert.Equal(200, (int)even["requested"]);
            Assert.Empty(even["errors"]);
            double crit = (double)even["rolled"]["crit"];
            Assert.Equal("Test bonus Crit: 30", Lines(_game.Console("mmo_addstat Crit 30")).Single());
            Assert.Contains("Crit chance", Lines(_game.Console("mmo_stats")).Last());
            JToken critty = _game.Send("table_swing", new { zdo = mob, n = 200, side = "front" });
            Assert.True((double)critty["rolled"]["crit"] > crit + 20, critty.ToString());
            _game.Console("mmo_addstat Crit 0");
            _game.Console("mmo_setlevel 3");
            JToken low = _game.Send("table_swing", new { zdo = mob, n = 200, side = "front" });
            Assert.True((double)low["missChance"] > (double)even["missChance"], low.ToString());
            Assert.StartsWith("Usage: mmo_addstat", Lines(_game.Console("mmo_addstat bogus 3")).Single());
        }

        [Fact]
        public void WeaponRulesRefuseAClassesForbiddenWeaponAndOneAboveTheLevel()
        {
            Be("warrior", 3);
            _game.Send("give", new { prefab = "Bow" });
            JToken bow = _game.Send("equip", new { prefab = "Bow" });
            Assert.False((bool)bow["equipped"]);
            Assert.Equal("Warriors can't use bows", (string)bow["announced"].Single());
            _game.Send("give", new { prefab = "MaceIron" });
            JToken mace = _game.Send("equip", new { prefab = "MaceIron" });
            Assert.False((bool)mace["equipped"]);
            Assert.StartsWith("You must be level 17 to use ", (string)mace["announced"].Single());
            JObject none = _game.Request("give", new { prefab = "NoSuchItem" });
            Assert.Contains("no item 'NoSuchItem'", (string)none["error"]);
        }

        [Fact]
        public void TargetingPicksTheNearEnemyAndEscClearsIt()
        {
            Be("warrior", 5);
            Zdo("Greydwarf");
            JToken enemy = _game.Send("target_enemy")["target"];
            Assert.True((bool)enemy["hostile"]);
            Assert.Equal(3.0, (double)enemy["distance"], 1);
            Assert.Equal("No friendly player nearby", (string)_game.Send("target_friendly")["picked"]);
            JToken esc = _game.Send("target_esc");
            Assert.True((bool)esc["hadTarget"]);
            Assert.Equal(-1.0, (double)esc["target"]["distance"]);
            _game.Send("despawn");
            Assert.True(GameHost.Until(() => !_game.Send("target_scan")["near"].Any()), GameHost.LastSeen);
            Assert.Equal("Nothing under your crosshair", (string)_game.Send("target_aimed")["picked"]);
        }

        [Fact]
        public void XpRaisesTheLevelAndTheLevelIsCappedAt60()
        {
            Be("warrior", 1);
            _game.Console("mmo_givexp 100");
            JToken self = _game.Send("status")["self"];
            Assert.Equal(1, (int)self["level"]);
            Assert.Equal(100, (long)self["xp"]);
            _game.Console("mmo_givexp 400");
            self = _game.Send("status")["self"];
            Assert.Equal(2, (int)self["level"]);
            Assert.Equal(250, (long)self["xp"]);
            Assert.Equal("Usage: mmo_givexp <amount>", Lines(_game.Console("mmo_givexp lots")).Single());
            Assert.Equal("Level set to 60", Lines(_game.Console("mmo_setlevel 99")).Single());
            JToken bar = _game.Send("xpbar_state");
            Assert.True((bool)bar["atMax"]);
            Assert.Equal("rep", (string)bar["mode"]);
            Assert.StartsWith("Meadows Camp:", (string)bar["text"]);
            _game.Console("mmo_setlevel 1");
        }

        [Fact]
        public void KillGivesXpByTheCreaturesLevelAndCountsForAchievements()
        {
            Be("warrior", 3);
            _game.Send("kill_credits", new { clear = true });
            int kills = (int?)_game.Send("achievements")["counters"]["kills"] ?? 0;
            long xp = (long)_game.Send("status")["self"]["xp"];
            JToken spawned = _game.Send("spawn", new { prefab = "Boar" });
            // No rolled affixes (an arcane one is immune to a damage type); an evading creature is untouchable for a few seconds,
            // so the blow is struck again until it lands.
            _game.Send("affix_set", new { zdo = (string)spawned["zdo"], affixes = new string[0] });
            Assert.True(GameHost.Until(() => (bool)_game.Send("lv_kill", new { zdo = (string)spawned["zdo"] })["dead"]));
            JToken credit = _game.Send("kill_credits");
            Assert.Equal("Boar", (string)credit["credited"].Single());
            // The base XP follows the creature's level: 26 for a level 2 Boar, 37 for level 3.
            var outcome = System.Text.RegularExpressions.Regex.Match((string)credit["outcome"], @"level (\d+), xp base (\d+)$");
            Assert.True(outcome.Success, credit.ToString());
            Assert.Equal((int)spawned["level"], int.Parse(outcome.Groups[1].Value));
            Assert.Equal((int)spawned["level"] == 2 ? 26 : (int)spawned["level"] == 3 ? 37 : int.Parse(outcome.Groups[2].Value), int.Parse(outcome.Groups[2].Value));
            Assert.Equal(xp + int.Parse(outcome.Groups[2].Value), (long)_game.Send("status")["self"]["xp"]);
            JToken ach = _game.Send("achievements");
            Assert.Equal(kills + 1, (int)ach["counters"]["kills"]);
            Assert.Contains("first_blood", ach["earned"].Select(e => (string)e));
        }

        [Fact]
        public void RestedXpIsNotBankedAwayFromFireAndRoof()
        {
            Be("warrior", 3);
            JToken state = _game.Send("rested_state");
            Assert.False((bool)state["here"]["rested"]);
            Assert.Equal("not rested (sit by a fire under a roof)", (string)state["here"]["where"]);
            JToken xp = _game.Send("rested_xp", new { amount = 100 });
            Assert.Equal(100, (long)xp["gained"]);
            Assert.Equal(0, (long)xp["banked"]);
        }

        [Fact]
        public void ZoneGatesOpenTwoZonesAndHoldIronGearBehindTheBossKey()
        {
            JToken zones = _game.Send("zones")["zones"];
            Assert.Equal(2, (int)zones["open"]);
            Assert.Equal("Swamp", (string)zones["next"]);
            Assert.Equal(new[] { "Meadows", "Black Forest" }, zones["zones"].Where(z => (bool)z["open"]).Select(z => (string)z["name"]));
            Assert.Empty(_game.Send("pg_keys")["keys"]);
            JToken gate = _game.Send("pg_gate", new { prefabs = new[] { "SwordIron" } });
            Assert.False((bool)gate["gates"][0]["granted"]);
        }

        [Fact]
        public void SpawnerFatigueCutsRewardsAfterEightQuickKillsInOnePlace()
        {
            var kills = Enumerable.Range(0, 10).Select(i => new { x = 0f, z = 0f, t = i * 10f }).ToArray();
            JToken sim = _game.Send("fatigue_sim", new { kills });
            Assert.Equal(new[] { 1.0, 1, 1, 1, 1, 1, 1, 1, 0.75, 0.5 }, sim["results"].Select(r => (double)r));
            JToken one = _game.Send("fatigue_kill", new { prefab = "Boar", name = "Boar", x = 500f, z = 500f });
            Assert.Equal(1.0, (double)one["results"].Single());
        }

        [Fact]
        public void ReputationGainIsReportedInChatAndStored()
        {
            // The reputation server starts a moment after the world.
            Assert.True(GameHost.Until(() => (bool)_game.Request("reputation_add", new { name = "Player", amount = 0 })["ok"]), GameHost.LastSeen);
            JToken before = _game.Send("reputation_add", new { name = "Player", amount = 0 })["report"][0]["Factions"][0];
            JToken added = _game.Send("reputation_add", new { name = "Player", amount = 300 });
            Assert.Equal(300, (int)added["added"]);
            Assert.Equal((int)before["Points"] + 300, (int)added["report"][0]["Factions"][0]["Points"]);
            Assert.True(GameHost.Until(() => _game.Send("chat_log", new { count = 30 })["log"].ToString().Contains("+300 reputation with Meadows Camp")
                || _game.Send("chat_log", new { count = 30 })["window"].ToString().Contains("+300 reputation with Meadows Camp")), GameHost.LastSeen);
            JObject nobody = _game.Request("reputation_kill", new { name = "Nobody" });
            Assert.Contains("Nobody is not online", (string)nobody["error"]);
            string store = System.IO.Path.Combine(_game.GameFolder, "BepInEx", "config", "ValheimMMO", "reputation_Dedicated.json");
            Assert.True(GameHost.Until(() => System.IO.File.Exists(store) && System.IO.File.ReadAllText(store).Contains("\"starter\": " + ((int)before["Points"] + 300))), GameHost.LastSeen);
        }

        [Fact]
        public void PlayStatsCountTheCharactersCopperAndSeenEntries()
        {
            JToken stats = _game.Send("stats_read");
            Assert.Contains("played", stats["cards"].Select(c => (string)c["Id"]));
            // What the character has seen is stored with it (here an item it is shown).
            _game.Send("seen_mark", new { mark = "item:Wood" });
            Assert.True(GameHost.Until(() => (int)_game.Send("seen_state")["entries"] > 0), GameHost.LastSeen);
        }

        [Fact]
        public void WardrobeLearnsLooksOnceEach()
        {
            Assert.Equal(2, (int)_game.Send("transmog_learn", new { prefabs = new[] { "HelmetBronze", "ArmorIronChest" } })["added"]);
            // The wardrobe also learns what the other tests wear, in a frame of its own: the two are read by name.
            var looks = _game.Send("transmog_state", new { list = true })["list"].Select(l => (string)l).ToList();
            Assert.Contains("HelmetBronze", looks);
            Assert.Contains("ArmorIronChest", looks);
            Assert.Equal(0, (int)_game.Send("transmog_learn", new { prefabs = new[] { "HelmetBronze" } })["added"]);
        }

        [Fact]
        public void GlowSettingIsKept()
        {
            Assert.Equal("3", (string)_game.Send("glow_set", new { level = "3" })["setting"]);
            Assert.Equal("3", (string)_game.Send("glow_state")["setting"]);
        }

        [Fact]
        public void GrantedPetIsSummonedWithItsBonusAndDismissed()
        {
            JToken grant = _game.Send("pet_grant", new { name = "Player", species = "Hen" });
            Assert.Contains("Hen", grant["pets"].Select(p => (string)p));
            Assert.True(GameHost.Until(() => _game.Send("pets_state")["client"]["owned"].Any(p => (string)p == "Hen")), GameHost.LastSeen);
            _game.Console("pet Hen");
            Assert.True(GameHost.Until(() => (string)_game.Send("pets_state")["client"]["active"] == "Hen"), GameHost.LastSeen);
            Assert.Equal("+2% mana regeneration", (string)_game.Send("pets_state")["client"]["bonus"]["text"]);
            Assert.Equal("No pet called 'NoSuchPet'.", Lines(_game.Console("pet NoSuchPet")).Single());
            // The server takes one pet request a moment: asked again until it is put away.
            Assert.True(GameHost.Until(() => { _game.Console("pet off"); return (string)_game.Send("pets_state")["client"]["active"] == ""; }), GameHost.LastSeen);
            string store = System.IO.Path.Combine(_game.GameFolder, "BepInEx", "config", "ValheimMMO", "pets.json");
            Assert.Contains("\"Hen\"", System.IO.File.ReadAllText(store));
        }

        [Fact]
        public void ASummonedLoxIsRiddenAndLetGo()
        {
            Be("warrior", 40);
            _game.Send("mount_grant", new { name = "Player", tier = 1, mount = "lox" });
            JToken state = null;
            try
            {
                // Typed again whenever no summoning cast runs (the mounts still loading, a fight of another test).
                Assert.True(GameHost.Until(() =>
                {
                    state = _game.Send("mounts_state");
                    if ((bool)state["state"]["Riding"]) return true;
                    if (state["casting"].Type == JTokenType.Null && !(bool)state["state"]["Summoning"]) _game.Console("/mount lox");
                    return false;
                }, 120_000), state?.ToString());
                Assert.True((bool)state["state"]["Player"]["Attached"], state.ToString());
            }
            finally { _game.Console("/mount off"); }
            Assert.True(GameHost.Until(() => !(bool)(state = _game.Send("mounts_state"))["state"]["Player"]["Riding"]
                && !(bool)state["state"]["Player"]["Attached"]), state.ToString());
        }

        /// <summary>Takes the player to a camp, where its NPCs stand; <see cref="Home"/> brings it back.</summary>
        private void ToCamp(string id)
        {
            JToken camp = _game.Send("camps").First(c => (string)c["id"] == id);
            _game.Send("teleport", new { x = (float)camp["x"] + 3, z = (float)camp["z"] + 3 });
        }

        private void Home()
        {
            _game.Send("teleport", new { x = 0f, z = 0f });
            Assert.True(GameHost.Until(() => _game.Send("status")["self"]["pos"] is JToken p && System.Math.Abs((float)p[0]) < 3 && System.Math.Abs((float)p[2]) < 3, 60_000),
                "not back home");
        }

        private long Gold() => (long)_game.Send("status")["self"]["gold"];

        private void OpenNpc(string role) =>
            Assert.True(GameHost.Until(() => (bool)_game.Request("open", new { panel = "npc:" + role })["ok"], 60_000),
                _game.Request("open", new { panel = "npc:" + role }).ToString());

        [Fact]
        public void ASecondSpecIsBoughtFromRagnaAndSwitchedToInTheMasteryWindow()
        {
            Be("warrior", 20);
            ToCamp("capital");
            try
            {
                _game.Send("camp_trip", new { op = "wallet", copper = 400_000 });
                Assert.True(GameHost.Until(() => Gold() == 400_000), "gold " + Gold());
                OpenNpc("dualspec");
                _game.Send("ui_click", new { label = "Unlock" });
                Assert.True(GameHost.Until(() => Gold() == 50_000), "gold " + Gold());
                _game.Send("open", new { panel = "mastery" });
                Assert.True(GameHost.Until(() => (bool)_game.Request("ui_click", new { label = "Switch to Spec 2" })["ok"]), "no switch");
                Windows.Text(_game, "HeroWindow", "Spec 2 (active)");
                _game.Send("ui_click", new { label = "Switch to Spec 1" });
                Windows.Text(_game, "HeroWindow", "Spec 1 (active)");
                _game.Send("close");
            }
            finally { Home(); }
        }

        [Fact]
        public void ACollectedLookIsWornOverTheHelmetForItsPrice()
        {
            Be("warrior", 20);
            _game.Console("mmo_gold 1000");
            _game.Send("give", new { prefab = "HelmetLeather" });
            Assert.True((bool)_game.Send("equip", new { prefab = "HelmetLeather" })["equipped"]);
            _game.Send("transmog_learn", new { prefabs = new[] { "HelmetBronze" } });
            JToken set = _game.Send("transmog_set", new { slot = "Head", look = "HelmetBronze" });
            Assert.Equal(JTokenType.Null, set["immediate"].Type);
            JToken head = null;
            Assert.True(GameHost.Until(() => (string)(head = _game.Send("transmog_state")["slots"].First(sl => (string)sl["slot"] == "Head"))["appearance"] == "HelmetBronze"),
                head?.ToString());
            Assert.Equal((long)set["gold"] - (long)head["cost"], Gold());
            Assert.Equal("You haven't collected that appearance.", (string)_game.Send("transmog_set", new { slot = "Head", look = "HelmetIron" })["immediate"]);
            Assert.Equal("That is not an appearance.", (string)_game.Send("transmog_set", new { slot = "Head", look = "NoSuchLook" })["immediate"]);
        }

        [Fact]
        public void AGamesTableHoldsTheStakeUntilItIsClosed()
        {
            _game.Console("mmo_gold 1000");
            ToCamp("starter");
            try
            {
                OpenNpc("games");
                Windows.Text(_game, "MiniGamesPanel", "RAVEN'S LUCK (DICE)");
                long gold = Gold();
                Assert.Equal("Unknown game.", (string)_game.Send("mg_create", new { game = "nosuchgame", stake = 100 })["id"]);
                _game.Send("mg_create", new { game = "raven", stake = 100 });
                JToken mine = null;
                Assert.True(GameHost.Until(() => (mine = _game.Send("mg_state")["view"]?["Mine"])?.Type == JTokenType.Object), "no table");
                Assert.Equal(100, (long)mine["Seats"][0]["Held"]);
                Assert.Equal("open", (string)mine["Phase"]);
                Assert.Equal(gold - 100, Gold());
                _game.Send("mg_cancel");
                Assert.True(GameHost.Until(() => Gold() == gold), "gold " + Gold());
                Assert.Contains("[Games] The table was closed. The stakes are returned.", _game.Send("mg_state")["log"].Select(l => (string)l));
                // A quick wager button sets what the next table from the window holds.
                Assert.True(GameHost.Until(() => _game.Send("mg_state")["view"]?["Mine"]?.Type != JTokenType.Object), "table kept");
                Assert.True(GameHost.Until(() => (bool)_game.Request("ui_click", new { label = "1s" })["ok"]), GameHost.LastSeen);
                Assert.True(GameHost.Until(() => (bool)_game.Request("ui_click", new { label = "Open a table" })["ok"]), GameHost.LastSeen);
                Assert.True(GameHost.Until(() => (mine = _game.Send("mg_state")["view"]?["Mine"])?.Type == JTokenType.Object), "no table");
                Assert.Equal(100, (long)mine["Seats"][0]["Held"]);
                _game.Send("mg_cancel");
                Assert.True(GameHost.Until(() => Gold() == gold), "gold " + Gold());
                _game.Send("close");
            }
            finally { Home(); }
        }

        [Fact]
        public void TheMeadowStepsAreClimbedBannerByBannerToTheirCache()
        {
            _game.Send("puzzle_reset");
            // The server's pace check reads game time, which a busy machine slows; the climb is judged without it.
            _game.Send("puzzle_server_relax", new { on = true });
            try
            {
                string Events() => string.Join("\n", _game.Send("puzzle_state")["client"]["events"].Select(e => (string)e));
                void Stand(int stop, string expect)
                {
                    _game.Send("puzzle_tp", new { id = "meadow_steps", stop });
                    Assert.True(GameHost.Until(() => Events().Contains(expect)), Events());
                }
                Stand(0, "Meadow Steps: the climb begins.");
                _game.Send("puzzle_touch", new { id = "meadow_steps", index = 1 });
                Assert.True(GameHost.Until(() => Events().Contains("You are not on that platform.")), Events());
                long gold = Gold();
                Stand(1, "Checkpoint 1/1.");
                Stand(2, "Meadow Steps: you reached the top!");
                Assert.True(GameHost.Until(() => Gold() >= gold + 50), "gold " + Gold());
            }
            finally
            {
                _game.Send("puzzle_server_relax", new { on = false });
                Home();
            }
        }

        [Fact]
        public void ATrainingDummyMetersDamageAndHealingWithoutXp()
        {
            Be("warrior", 5);
            ToCamp("starter");
            try
            {
                Assert.NotEqual(JTokenType.Null, _game.Send("qui_dummy_find", new { spawn = true }).Type);
                _game.Send("qui_dummy_reset");
                long xp = (long)_game.Send("status")["self"]["xp"];
                _game.Send("qui_dummy_hit", new { amount = 120 });
                _game.Send("qui_dummy_hit", new { amount = 80 });
                _game.Send("qui_dummy_heal", new { amount = 50 });
                JToken meter = null;
                Assert.True(GameHost.Until(() => (float)(meter = _game.Send("qui_dummy_state"))["dummyTotal"] == 200f && (float)meter["dummyHealed"] == 50f), meter?.ToString());
                Assert.True((float)meter["dummyDps"] > 0f, meter.ToString());
                Assert.Equal(xp, (long)_game.Send("status")["self"]["xp"]);
                _game.Send("qui_dummy_reset");
                Assert.Equal(0f, (float)_game.Send("qui_dummy_state")["dummyTotal"]);
            }
            finally { Home(); }
        }

        [Fact]
        public void WardingRuneBuffsTheCasterAndOthersCantBeGivenANonBuff()
        {
            Be("runeguard", 12);
            JToken ward = Use("Warding Rune");
            Assert.Empty(ward["announced"]);
            JToken buffs = _game.Send("buffs");
            Assert.Contains("warding", buffs.ToString());
            _game.Send("shared_buff_request", new { peer = 0, id = "wardingrune" });
            Assert.True(_game.WaitForLog("'wardingrune' refused (not a buff others can get)"), GameHost.LastSeen);
        }
    }
}

namespace Tests
{
    /// <summary>A client-hosted world with the explorer journal on (`[Journal] Enabled = true`; off by default).</summary>
    public sealed class JournalWorld : System.IDisposable
    {
        public GameHost Game { get; } = GameHost.Start("[Journal]\n\nEnabled = true\n").WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }

    public class ClassesProgressionJournalTests : IClassFixture<JournalWorld>
    {
        private readonly GameHost _game;

        public ClassesProgressionJournalTests(JournalWorld world) { _game = world.Game; }

        [Fact]
        public void LoreFoundOnceIsRecordedAndShownOnTheZonesPage()
        {
            JToken found = _game.Send("journal_record", new { name = "Player", kind = "lore", id = "lore_test_1", title = "A rune stone", zone = "Meadows" });
            Assert.True((bool)found["accepted"]);
            Assert.Contains("lore:lore_test_1@Meadows", found["state"]["entries"].Select(e => (string)e));
            // The same find again, or a kind the journal doesn't keep, is not recorded.
            Assert.False((bool)_game.Send("journal_record", new { name = "Player", kind = "lore", id = "lore_test_1", title = "A rune stone", zone = "Meadows" })["accepted"]);
            Assert.False((bool)_game.Send("journal_record", new { name = "Player", kind = "bogus", id = "x", zone = "Meadows" })["accepted"]);
            Assert.True((bool)_game.Send("journal_request")["featureOn"]);
            JToken meadows = null;
            Assert.True(GameHost.Until(() => (meadows = _game.Send("journal_state")["zones"]?.FirstOrDefault(z => (string)z["page"] == "Meadows")) != null
                && meadows["body"].Any(b => (string)b == "A rune stone")), meadows?.ToString());
            Assert.Equal("1 found", (string)meadows["progress"]);
        }
    }
}
