using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Parties and raids, loot and dungeons on the client-hosted world: the jobs the run notes mark
    /// WORKS, each started as its user starts it (party and loot console lines, the bridge's
    /// verbs). A party is made of the plug-in's simulated members (mmo_fakeparty).
    /// </summary>
    public class PartyLootTests : IClassFixture<ClientWorld>
    {
        private readonly GameHost _game;

        public PartyLootTests(ClientWorld world) { _game = world.Game; }

        private string[] Lines(string command) => JObject.Parse(_game.Console(command))["lines"].Select(l => (string)l).ToArray();

        private string Say(string command) => string.Join("\n", Lines(command));

        /// <summary>The chat's lines, as the host logs them ("[Chat] ...").</summary>
        private string Chat() => string.Join("\n", _game.Log.Split('\n').Where(l => l.StartsWith("[Chat] ")));

        /// <summary>A fresh party: this player as leader and <paramref name="sims"/> simulated members.</summary>
        private void Party(int sims, string cls = "warrior")
        {
            _game.Console("leave");
            _game.Console("mmo_setclass " + cls);
            Assert.Equal("Party now has " + (sims + 1) + " members", Say("mmo_fakeparty " + sims));
        }

        [Fact]
        public void RaidSplitsIntoGroupsOfFiveAndMovesMembersWithinTheGroupLimits()
        {
            Party(4);
            Assert.Contains("Converted to a raid", Say("convertraid"));
            Assert.Equal("Party now has 11 members", Say("mmo_fakeparty 6"));
            JToken scope = _game.Send("raid_scope");
            Assert.Equal(new[] { 5, 5, 1 }, scope["members"].GroupBy(m => (int)m["group"]).OrderBy(g => g.Key).Select(g => g.Count()));
            Assert.Contains("Usage: raidgroup <player> <1-6>", Say("raidgroup"));
            Assert.Contains("Groups are 1 to 6", Say("raidgroup Ragnar (sim) 9"));
            Assert.Contains("Nobody is not in your raid", Say("raidgroup Nobody 2"));
            Assert.Contains("Ragnar (sim) moved to group 3", Say("raidgroup Ragnar (sim) 3"));
            Assert.Contains("Ragnar (sim) is already in group 3", Say("raidgroup Ragnar (sim) 3"));
            Assert.Equal(3, (int)_game.Send("raid_scope")["members"].Single(m => (string)m["name"] == "Ragnar (sim)")["group"]);
            Assert.Contains("Leif (sim) is a raid assistant", Say("raidassist Leif (sim)"));
            Assert.True((bool)_game.Send("raid_scope")["members"].Single(m => (string)m["name"] == "Leif (sim)")["assist"]);
            Assert.Contains("You lead the raid", Say("raidassist Player"));
            Assert.Contains("A party holds 5: remove members first", Say("convertparty"));
            JToken frame = null;
            Assert.True(GameHost.Until(() => (frame = _game.Send("ui_texts", new { root = "ValheimMMO_RaidFrame" }))["texts"].ToString().Contains("Ragnar (sim)")), frame?.ToString());
            _game.Console("leave");
            Party(2);
            Say("convertraid");
            Assert.Contains("Converted to a party", Say("convertparty"));
        }

        [Fact]
        public void BuffReachIsTheRaidTheSubgroupAndTheParty()
        {
            Party(4);
            Say("convertraid");
            Say("mmo_fakeparty 3");
            JToken scope = _game.Send("raid_scope");
            Assert.Equal(8, scope["raidReach"].Count());
            Assert.Equal(5, scope["subgroupReach"].Count());
            Assert.Contains("Player", scope["subgroupReach"].Select(n => (string)n));
            _game.Console("leave");
        }

        [Fact]
        public void PartyAndRaidChatLinesShowForTheSender()
        {
            Party(2);
            Assert.Contains(": hello party", Say("p hello party"));
            Assert.Contains("[Party] Player", Say("p hello party"));
            Assert.Empty(Lines("party"));
            Say("convertraid");
            Assert.Contains("hello raid", Say("ra hello raid"));
            _game.Console("leave");
        }

        [Fact]
        public void PartyRoleIsOneTheClassCanTake()
        {
            _game.Console("leave");
            Assert.Contains("Join a party to pick a role", Say("role tank"));
            Party(2, "warrior");
            Assert.Contains("Your role: Tank", Say("role tank"));
            Assert.Contains("Your class can't be healer", Say("role healer"));
            Assert.Contains("Usage: role tank, role healer or role dps", Say("role wizard"));
            Assert.Contains("Your role: Damage", Say("role dps"));
            _game.Console("leave");
        }

        [Fact]
        public void PartyFramesAndPanelShowTheMembers()
        {
            Party(3);
            JToken first = null;
            Assert.True(GameHost.Until(() => (first = _game.Send("ui_texts", new { root = "ValheimMMO_PartyMember0" }))["texts"].Any()), GameHost.LastSeen);
            Assert.Equal("Ragnar (sim)", (string)first["texts"][0]);
            Assert.Equal("Leif (sim)", (string)_game.Send("ui_texts", new { root = "ValheimMMO_PartyMember2" })["texts"][0]);
            Assert.False((bool)_game.Send("ui_texts", new { root = "ValheimMMO_PartyMember3" })["open"]);
            _game.Send("open", new { panel = "party" });
            string[] panel = null;
            Assert.True(GameHost.Until(() => (panel = _game.Send("ui_texts", new { root = "ValheimMMO_PartyPanel" })["texts"].Select(t => (string)t).ToArray()).Contains("PARTY")), GameHost.LastSeen);
            Assert.Contains(panel, t => t.StartsWith("4 / 5 members") && t.Contains("Need before Greed"));
            Assert.Contains(panel, t => t.Contains("Freydis (sim)"));
            Assert.Contains("No other players on this server.", panel);
            Assert.Contains("LEAVE PARTY", panel);
            _game.Send("close");
            _game.Console("leave");
        }

        [Fact]
        public void ServerPartyRegistryStoresOnlyRolesTheClassAllows()
        {
            Assert.Equal("Tank", (string)_game.Send("party_role_report", new { name = "Bob", role = "tank", @class = "warrior" })["stored"]);
            Assert.Equal("None", (string)_game.Send("party_role_report", new { name = "Ann", role = "healer", @class = "warrior" })["stored"]);
        }

        [Fact]
        public void EventTripNamesTheMembersWhoCantComeAndWhy()
        {
            _game.Send("visit_party_test", new { reset = true, leader = "Player", members = new[] { new { name = "Bob", x = 5, z = 5 }, new { name = "Ann", x = 900, z = 900 } } });
            JToken eval = _game.Send("visit_party_eval", new { leader = "Player" });
            Assert.False((bool)eval["ok"]);
            Assert.Equal("Visits to other realms are off on this realm.", (string)eval["members"].Single(m => (string)m["name"] == "Player")["why"]);
            Assert.Equal("not answering", (string)eval["members"].Single(m => (string)m["name"] == "Bob")["why"]);
            Assert.Equal(new[] { "Ann" }, eval["away1"].Select(a => (string)a));
            Assert.False((bool)_game.Send("visit_party_eval", new { leader = "Zed" })["pool"]);
        }

        [Fact]
        public void KilledCreaturesLootGoesToTheWindowAndTakeGearLeavesTheRest()
        {
            _game.Console("leave");
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 12");
            _game.Send("loot_take");
            if ((double)_game.Send("status")["self"]["pos"][1] < 20) _game.Send("ac2_fly", new { on = false, up = 40 });
            // Kills near one spot pay less after the first few (src/Progression/SpawnerFatigue.cs), and the beast's
            // trash follows the kill's pay: the class's earlier kills are forgotten.
            _game.Send("fatigue_reset");
            // The trash's count rolls its fraction (src/Currency/EconomyLevers.cs TrashCount): a Greydwarf of level 10 (its
            // floor, rolled 10-12 here) is worth 0.85-1.28 Black Forest trash and sometimes drops none. A second star makes it
            // 12-17 (src/World/MobLevels.cs EffectiveLevel), where the lowest coin roll is worth 1.2 of that trash.
            string mob = (string)_game.Send("spawn", new { prefab = "Greydwarf", level = 2 })["zdo"];
            // No rolled affixes: an arcane one makes it immune to a damage type, which may be the hit's.
            _game.Send("affix_set", new { zdo = mob, affixes = new string[0] });
            // A creature that can't reach the player, who stands higher up, goes home untouchable for a few seconds
            // (src/World/CreatureAI.cs Evade); the player strikes again until the blow lands.
            JToken hit = null;
            Assert.True(GameHost.Until(() => (double)(hit = _game.Send("affix_hit", new { zdo = mob, damage = 5000, from = "Player" }))["health"] == 0), hit?.ToString());
            JToken window = null;
            Assert.True(GameHost.Until(() => (window = _game.Send("loot_list")).Any()), "nothing in the loot window");
            Assert.Contains(window, e => ((string)e["prefab"]).StartsWith("MMO_Trash_"));
            Assert.StartsWith("Usage: mmo_loot", Say("mmo_loot"));
            Say("mmo_loot rare 1 melee");
            Say("mmo_loot epic 2 caster");
            _game.Send("loot_add", new { prefab = "Wood", count = 7 });
            Assert.Contains("no such item", (string)_game.Request("loot_add", new { prefab = "NoSuchThing" })["error"]);
            // The panel is drawn on a later frame.
            string[] panel = null;
            Assert.True(GameHost.Until(() => (panel = _game.Send("ui_texts", new { root = "ValheimMMO_LootPanel" })["texts"].Select(t => (string)t).ToArray())
                .Any(t => t.EndsWith("LOOT"))), GameHost.LastSeen);
            // Five minutes to take it, counting down from when the window opened.
            Assert.Contains(panel, t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^(5:00|4:[0-5]\d) left$"));
            Assert.Contains(panel, t => t.StartsWith("TAKE GEAR"));
            JToken left = _game.Send("loot_take", new { what = "gear" });
            Assert.DoesNotContain(left, e => (bool)e["gear"]);
            Assert.Contains(left, e => (string)e["prefab"] == "Wood" && (int)e["count"] == 7);
            Assert.Empty(_game.Send("loot_take"));
        }

        [Fact]
        public void ServerRolledKillLootArrivesWithGrantIdsAndPartyRulesComeFromTheRoster()
        {
            _game.Send("serverloot_clear");
            Assert.True((bool)_game.Send("serverloot_enable", new { on = true })["enabled"]);
            JToken kill = _game.Send("serverloot_kill", new { prefab = "Greydwarf", level = 20, drops = 2, rarity = 2 });
            Assert.Equal(2, (int)kill["received"]);
            JToken entries = _game.Send("serverloot_state")["entries"];
            Assert.Equal(2, entries.Count());
            Assert.All(entries, e => { Assert.StartsWith("g", (string)e["id"]); Assert.Equal(2, (int)e["rarity"]); });
            JToken issued = _game.Send("serverloot_issue", new { prefab = "SwordIron" });
            Assert.NotNull((string)issued["id"]);
            Assert.Equal(32, ((string)issued["core"]).Length);
            JToken rules = _game.Send("serverloot_rules", new { name = "Player", members = new[] { "Player", "Bob" }, mode = 3 });
            Assert.Equal("MasterLooter", (string)rules["mode"]);
            Assert.Equal("Player", (string)rules["leader"]);
            _game.Send("serverloot_rules", new { name = "Player" });
            _game.Send("serverloot_enable", new { on = false });
            _game.Send("serverloot_clear");
            _game.Send("loot_take");
        }

        [Fact]
        public void NeedBeforeGreedRollIsWonByANeed()
        {
            Party(2);
            Assert.StartsWith("Usage: mmo_lootmode", Say("mmo_lootmode"));
            Assert.StartsWith("Usage: mmo_lootmode", Say("mmo_lootmode sideways"));
            Assert.Equal("Loot mode: NeedGreed", Say("mmo_lootmode needgreed"));
            Say("mmo_loot rare 0 melee");
            // Greed: open to every class (Need only for gear the class can use).
            JToken prompt = _game.Send("rolls", new { choose = "Greed" })["prompts"].Last();
            Assert.Equal(60.0, (double)prompt["left"], 0);
            // Everyone has chosen: the rolls are shown, then the winner; a Need beats every Greed.
            string[] chat = null;
            int won = -1;
            Assert.True(GameHost.Until(() => (won = System.Array.FindLastIndex(chat = Chat().Split('\n'), l => l.Contains(" wins " + (string)prompt["item"]))) > 0),
                prompt + "\n" + string.Join("\n", Chat().Split('\n').TakeLast(12)));
            string rolls = chat[won - 1];
            Assert.Contains("Player: Greed ", rolls);
            Assert.Contains(rolls.Contains(": Need ") ? "(Need " : "(Greed ", chat[won]);
            _game.Console("leave");
            _game.Send("loot_take");
        }

        [Fact]
        public void MasterLooterGivesAnItemToTheMemberHeChooses()
        {
            Party(2);
            Assert.Equal("Loot mode: MasterLooter", Say("mmo_lootmode masterlooter"));
            Assert.Contains("waits for the master looter", Say("mmo_loot rare 0 melee"));
            JToken entry = _game.Send("master_loot", new { detail = true })["pending"].Last();
            Assert.Equal(3, entry["candidates"].Count());
            Assert.Contains("no such master loot entry", (string)_game.Request("master_loot", new { assign = 999, to = "Ragnar (sim)" })["error"]);
            JToken done = _game.Send("master_loot", new { assign = (int)entry["id"], to = "Ragnar (sim)", detail = true });
            Assert.DoesNotContain(done["pending"], e => (int)e["id"] == (int)entry["id"]);
            JToken given = done["log"].Last();
            Assert.Equal("Ragnar (sim)", (string)given["to"]);
            Assert.Equal((string)entry["item"], (string)given["item"]);
            Say("mmo_lootmode needgreed");
            _game.Console("leave");
        }

        [Fact]
        public void SoftReservesHoldTwoItemsAPlayer()
        {
            Party(2);
            Say("sr reset");
            Assert.Contains("No soft reserves", Say("sr"));
            Assert.Contains("(up to 2)", Say("sr open"));
            Assert.Contains("Player soft-reserves SwordIron", Say("sr SwordIron"));
            Assert.Contains("Player soft-reserves Bronze Sword", Say("sr Bronze Sword"));
            Assert.Contains("You already reserved 2 items", Say("sr ArmorIronChest"));
            JToken state = _game.Send("sr_state");
            Assert.True((bool)state["open"]);
            Assert.Equal(new[] { "SwordIron", "Bronze Sword" }, ((JObject)state["reserves"]).Properties().Single().Value.Select(v => (string)v));
            Assert.Contains("Clearing your soft reserves", Say("sr clear"));
            Assert.Contains("Soft reserves are closed.", Say("sr close"));
            state = _game.Send("sr_state");
            Assert.False((bool)state["open"]);
            Assert.Empty((JObject)state["reserves"]);
            _game.Console("leave");
        }

        [Fact]
        public void ClassPickGivesSoulboundStarterPiecesForTheNewSlots()
        {
            // The kit comes with the first class the character picks; it fills the four new slots.
            _game.Console("mmo_setclass stormcaller");
            Assert.True(GameHost.Until(() => _game.Send("messages", new { count = 200 }).Any(m => (string)m == "New armor slots: you received starter pieces for shoulders, feet, hands and wrists")), GameHost.LastSeen);
            Assert.True(_game.Send("messages", new { count = 200 }).Count(m => ((string)m).EndsWith(" is now soulbound")) >= 4);
            Assert.Contains("no such class", (string)_game.Request("starter_kit_pick", new { cls = "nosuchclass" })["error"]);
            JToken pick = _game.Send("starter_kit_pick", new { cls = "warrior" });
            Assert.Equal(new[] { "Shoulders", "Feet", "Hands", "Wrists" }, ((JObject)pick["slots"]).Properties().Select(p => p.Name));
        }

        [Fact]
        public void GearReceivedIsDiscoveredSoItCanDropInTheWorld()
        {
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 20");
            int known = (int)_game.Send("discovery_state")["known"];
            _game.Send("give_rolled", new { prefab = "AxeFlint", rarity = "Rare" });
            Assert.True((bool)_game.Send("equip", new { prefab = "AxeFlint" })["equipped"]);
            JToken state = null;
            Assert.True(GameHost.Until(() => (int)(state = _game.Send("discovery_state"))["known"] == known + 1), state?.ToString());
            string found = (string)state["announcement"];
            Assert.StartsWith("Discovered: ", found);
            Assert.EndsWith(" — it can now drop in the world.", found);
            Assert.True(GameHost.Until(() => Chat().Contains(found)), Chat());
            // An admin taking away a piece that a character without a book never had changes
            // nothing, so no book is made for it (its first sight still seeds what it carries).
            JToken none = _game.Send("discovery_server", new { name = "Nobody", remove = new[] { "AxeFlint" } });
            Assert.Equal(0, (int)none["changed"]);
            Assert.False((bool)none["seen"], none.ToString());
        }

        [Fact]
        public void ForcedLegendaryDropIsAnnouncedWithTheItemsName()
        {
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 20");
            Assert.Equal(new[] { "skarnbrand: Skarnbrand (Warrior, SwordIron)", "seidrmantle: Seidr Mantle (Völva, ArmorMageChest)" }, Lines("mmo_legendary list"));
            Assert.StartsWith("Usage: mmo_legendary", Say("mmo_legendary no_such_id"));
            _game.Send("legendary_kill", new { prefab = "GoblinBrute", level = 50, rank = 1, force = true });
            Assert.True(GameHost.Until(() => Chat().Contains("LEGENDARY! Player (Lv 20 Warrior)") && Chat().Contains("found [Skarnbrand] on an Elite")), Chat());
        }

        [Fact]
        public void GearThatBindsOnEquipIsSoulboundWhenWornAndRaidLootBindsOnPickup()
        {
            _game.Console("mmo_setclass warrior");
            _game.Console("mmo_setlevel 20");
            Assert.Equal("Equip", (string)_game.Send("give_rolled", new { prefab = "KnifeFlint", rarity = "Epic" })["binding"]);
            JToken worn = _game.Send("equip", new { prefab = "KnifeFlint" });
            Assert.True((bool)worn["equipped"], worn.ToString());
            Assert.EndsWith(" is now soulbound", (string)worn["announced"].Single());
            JToken bound = _game.Send("item_binding", new { prefab = "KnifeFlint" }).Single(i => (bool)i["equipped"]);
            Assert.Equal("Player", (string)bound["boundTo"]);
            Assert.False((bool)bound["tradable"]);
            Assert.All(_game.Send("raid_loot_test"), i => Assert.Equal("Pickup", (string)i["binding"]));
        }

        [Fact]
        public void LootTablesRollNamedSpecialAndJewelryItemsAndRefuseUnknownKinds()
        {
            Assert.Equal(4, Lines("mmo_named list").Length);
            Assert.StartsWith("Usage: mmo_special", Say("mmo_special nonsense"));
            Assert.StartsWith("Usage: mmo_jewelry", Say("mmo_jewelry toe"));
            _game.Send("loot_take");
            Say("mmo_jewelry ring rare");
            Assert.Contains(_game.Send("loot_list"), e => (string)e["prefab"] == "MMO_Ring");
            _game.Send("loot_take");
            JToken raid = _game.Send("raid_loot_test");
            Assert.NotEmpty(raid);
            Assert.All(raid, i => Assert.NotEmpty((JObject)i["stats"]));
        }

        [Fact]
        public void SunkenVaultsEntranceIsDressedAndDiscovered()
        {
            JToken Vault() => _game.Send("dungeon_entrances")["entrances"].SingleOrDefault(e => (string)e["id"] == "sunken_vault");
            JToken vault = null;
            Assert.True(GameHost.Until(() => (vault = Vault()) != null), "no vault entrance");
            Assert.True((bool)vault["built"]);
            // Its entrance lies by the swamp's camp: the player goes there, and the door is found once its area loads.
            _game.Send("teleport", new { x = (float)vault["pos"][0], z = (float)vault["pos"][2] });
            Assert.True(GameHost.Until(() => (bool)(vault = Vault())["doorFound"]), vault.ToString());
            Assert.Equal("19-27", (string)vault["level"]);
            _game.Send("dungeon_entrance_discover", new { id = "sunken_vault", clear = true });
            Assert.True(GameHost.Until(() => _game.Send("messages", new { count = 20 }).Any(m => (string)m == "Dungeon discovered: Sunken Vault (levels 19-27)")), GameHost.LastSeen);
        }

        [Fact]
        public void MythicPickIsClampedToFiveAndZeroIsNormal()
        {
            Assert.StartsWith("Your pick: ", Lines("mythic")[0]);
            Assert.Contains("Mythic 5 picked", Say("mythic 9"));
            Assert.Contains("Mythic 2 picked", Say("mythic 2"));
            Assert.Equal("Dungeons: Normal difficulty.", Say("mythic 0"));
            Assert.Equal(0, (int)_game.Send("mythic_client")["myPick"]);
        }
    }

    /// <summary>A client-hosted world where every zone is open (`[Progression] OpenZones = 7`), so the raid's own gates show.</summary>
    public sealed class OpenZonesWorld : System.IDisposable
    {
        public GameHost Game { get; } = GameHost.Start("[Progression]\n\nOpenZones = 7\n").WaitForPlayer();

        public void Dispose() => Game.Dispose();
    }

    public class PartyLootRaidTests : IClassFixture<OpenZonesWorld>
    {
        private readonly GameHost _game;

        public PartyLootRaidTests(OpenZonesWorld world) { _game = world.Game; }

        private string Say(string command) => string.Join("\n", JObject.Parse(_game.Console(command))["lines"].Select(l => (string)l));

        [Fact]
        public void RaidVaultRefusesUntilEachGateIsMetThenLetsTheRaidInAndOut()
        {
            _game.Console("mmo_setlevel 60");
            _game.Send("raid_goto", new { where = "entrance" });
            Assert.Contains("No raid here", Say("raidenter nosuchraid"));
            Assert.Contains("You are not in a raid vault", Say("raidleave"));
            Assert.Contains("Ember Vault is sealed to you: defeat ", Say("raidenter"));
            _game.Send("pg_grant", new { name = "Player", key = "defeated_fader" });
            Assert.Contains("form a raid group (convertraid) of at least 5", Say("raidenter"));
            _game.Console("mmo_fakeparty 4");
            _game.Console("convertraid");
            // Simulated members don't count toward the raid's size.
            Assert.Contains("Ember Vault needs a raid of at least 5 (your raid: 1).", Say("raidenter"));
            // The vault's copy is built a few pieces a frame.
            JToken admin = null;
            Assert.True(GameHost.Until(() => (int)(admin = _game.Send("raid_admin", new { op = "min_size", size = 1 }))["pieces"].Single(p => (string)p["raid"] == "ember_vault")["pieces"] == 414), admin?.ToString());
            Assert.Contains("You enter Ember Vault (copy 1, a 10-player raid).", Say("raidenter"));
            Assert.True(GameHost.Until(() => (double)_game.Send("status")["self"]["pos"][1] > 3000), GameHost.LastSeen);
            Assert.Contains("You leave Ember Vault", Say("raidleave"));
            // A leave asked while the entering teleport is still settling is asked again.
            Assert.True(GameHost.Until(() =>
            {
                if ((double)_game.Send("status")["self"]["pos"][1] < 1000) return true;
                Say("raidleave");
                return false;
            }), _game.Send("status").ToString());
            JToken attune = _game.Send("raid_attunement");
            Assert.Equal("", (string)attune["item"]);
            Assert.Null((string)attune["refusal"]);
        }

        [Fact]
        public void RaidSystemsInfoReportsTheServersMinRaidSizeAndIdleMinutes()
        {
            JToken was = _game.Send("raid_admin");
            _game.Send("raid_admin", new { op = "min_size", size = 7 });
            _game.Send("raid_admin", new { op = "idle", minutes = 9 });
            JToken info = _game.Send("raid_systems_info");
            _game.Send("raid_admin", new { op = "min_size", size = (int)was["minRaidSize"] });
            _game.Send("raid_admin", new { op = "idle", minutes = (int)was["idleMinutes"] });
            Assert.Equal(7, (int)info["minRaidSize"]);
            Assert.Equal(9, (int)info["idleMinutes"]);
        }
    }
}
