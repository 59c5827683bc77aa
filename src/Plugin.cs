/*
 * Starts the whole mod inside BepInEx and then drives it every frame. Awake runs once, in a fixed
 * order. It opens load accounting and registers the named store flushes. It binds the
 * configuration: key bindings through Config.Bind, most game rules through Core.ServerConfig.Bind,
 * and each subsystem through its own Bind. It then applies the Harmony patches, hooks the HUD
 * builders on non-headless instances, registers items, and loads the JSON data files that sit next
 * to the plugin DLL. Start freezes the UI mode once Awake is done. Update and LateUpdate then run
 * the subsystem ticks, mostly through Timed, choosing a server list or a client list by
 * Automation.TestBridge.IsServer and, when timing is on, feeding per-phase time and sampled heap
 * growth into named counters.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimMMO
{
    /// <summary>
    /// Registers the class with BepInEx under the three constants below. The Jotunn dependency
    /// makes BepInEx load Jotunn first, which the GUIManager hooks in Awake rely on. The
    /// compatibility attribute asks Jotunn to require the mod on every peer and to compare versions
    /// down to the patch number, so a 0.39.9 client and a 0.39.8 server would not be treated as
    /// compatible.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string serves as the BepInEx plugin id and as the Harmony instance id created
        /// in Awake, so the patches made there and the UnpatchAll call in OnDestroy both read this
        /// one constant.
        /// </summary>
        public const string Guid = "com.dalromex.valheimmmo";
        /// <summary>
        /// Name shown by BepInEx and printed in the load log line at the end of Awake.
        /// </summary>
        public const string Name = "ValheimMMO";
        /// <summary>
        /// Version reported to BepInEx. Because the network check above works at patch level,
        /// changing even the last number makes this build incompatible with peers running the
        /// previous one.
        /// </summary>
        public const string Version = "0.39.9";

        /// <summary>
        /// Assigned from BepInEx's Logger as the very first step of Awake. Static code that logs
        /// through it before Awake runs finds it null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Created in Awake only after all configuration is bound. If Awake stops before the
        /// Harmony constructor, it stays null, which is why OnDestroy calls UnpatchAll through a
        /// null-conditional.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Static handles to configuration entries, read by other classes through Plugin. Each
        /// field in this block is assigned once during Awake and is null until then. Code that runs
        /// earlier, such as a static initializer or a Bind call placed before the field's own Bind
        /// line, sees null.
        /// </summary>
        internal static ConfigEntry<KeyCode> SpellbookKey;
        internal static ConfigEntry<KeyCode> PartyKey;
        internal static ConfigEntry<KeyCode> GuildKey;
        internal static ConfigEntry<KeyCode> FriendsKey;
        internal static ConfigEntry<KeyCode> GmKey;
        /// <summary>
        /// Bound near the end of Awake, after Server.ServerSimulation.Bind has already run.
        /// Anything reached from that Bind call would still find this field null.
        /// </summary>
        internal static ConfigEntry<bool> ServerSimulation;
        internal static ConfigEntry<bool> LogoutBodies;
        internal static ConfigEntry<KeyCode> PanelKey;
        internal static ConfigEntry<KeyCode> LootKey;
        internal static ConfigEntry<KeyCode> LootTakeAllKey;
        internal static ConfigEntry<KeyCode> LootTakeGearKey;
        /// <summary>
        /// Tuning values stored as plain multipliers or forces. By their bound defaults,
        /// BossHealthMultiplier 1.5 turns a 1000 health boss into 1500 by its description, and the
        /// two world creature factors start at 1.1 each.
        /// </summary>
        internal static ConfigEntry<float> DashForce;
        internal static ConfigEntry<float> BossHealthMultiplier;
        internal static ConfigEntry<float> WorldCreatureHealth;
        internal static ConfigEntry<float> WorldCreatureDamage;
        internal static ConfigEntry<bool> PersonalLoot;
        /// <summary>
        /// Number of seconds, so the default 60 gives party members one minute to choose.
        /// </summary>
        internal static ConfigEntry<float> RollTimeout;
        /// <summary>
        /// Stored as a fraction rather than a percent: the default 0.25 reads as one chance in
        /// four, and 0 switches it off according to its description.
        /// </summary>
        internal static ConfigEntry<float> SpellboundChance;
        /// <summary>
        /// Bound with an empty default. Its description treats the | character as a line break in
        /// the shown text.
        /// </summary>
        internal static ConfigEntry<string> WelcomeMessage;
        internal static ConfigEntry<bool> ReplaceVanillaHud;
        /// <summary>
        /// Local Hud entry that holds the last version string this computer saw. It is bound
        /// through Config.Bind, not the server config path.
        /// </summary>
        internal static ConfigEntry<string> LastSeenVersion;
        internal static ConfigEntry<KeyCode> WeaponSwapKey;
        internal static ConfigEntry<KeyCode> MasteryKey;
        /// <summary>
        /// The combat values from here on are percentages, where 5 means 5 percent, unlike
        /// SpellboundChance. Going by the descriptions bound to them, the defaults give a 5 percent
        /// miss against an equal-level creature and a Hit cap of 5 + 3 × 4 = 17. A creature two
        /// levels above costs 2 × 6 = 12 percent damage, and one two levels below adds 2 × 3 = 6
        /// percent.
        /// </summary>
        internal static ConfigEntry<float> BaseMiss;
        /// <summary>
        /// Feature switches bound in Awake. ArmorWeightsRule, NewArmorSets, OwnArmorModels and
        /// ItemizationRework default to on, while ShirtTabard and ArmorDyes default to off.
        /// </summary>
        internal static ConfigEntry<bool> ArmorWeightsRule;
        internal static ConfigEntry<bool> NewArmorSets;
        internal static ConfigEntry<bool> OwnArmorModels;
        internal static ConfigEntry<bool> ItemizationRework;
        internal static ConfigEntry<bool> ShirtTabard;
        internal static ConfigEntry<bool> ArmorDyes;
        internal static ConfigEntry<float> MissPerLevelAbove;
        internal static ConfigEntry<float> MissPerLevelBelow;
        internal static ConfigEntry<float> DamagePenaltyPerLevel;
        internal static ConfigEntry<float> DamageBonusPerLevelBelow;
        /// <summary>
        /// Public read-only view of the plugin's ConfigFile, set inside Awake before
        /// Core.DataFiles.Bind and before any subsystem Bind, so code running during those binds
        /// can already read it.
        /// </summary>
        public static ConfigFile Settings { get; private set; }

        /// <summary>
        /// Runs once when BepInEx creates the plugin component. Its order carries meaning: load
        /// accounting first, store flushes, configuration, two Sweep passes, Harmony patches, HUD
        /// hooks, then item registration and data loading. loadClock measures the whole run.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // How long each Awake section takes, reported once the load is done.
            var loadClock = System.Diagnostics.Stopwatch.StartNew();
            // Opens the load accounting that ends with ServerFootprint.Loaded at the bottom of
            // Awake. It comes before everything else so the reported load covers every later step.
            Server.ServerFootprint.Begin();
            // The store integrity run happens only in the server role. It comes before any flush
            // callback is registered and before any configuration entry is bound, so it cannot
            // read a setting bound below.
            if (Automation.TestBridge.IsServer)
            {
                Core.StoreIntegrity.Run(null);
            }
            // Each call pairs a label with a callback passed as a method group, so nothing is
            // written here; StoreFlush calls these later. Ten stores are registered, from
            // background writes through capital projects. A new persisted store needs its own line
            // here to be included.
            Core.StoreFlush.Register(
                "Background writes", Core.BackgroundWrite.FlushAll);
            Core.StoreFlush.Register(
                "Reputation", Server.ReputationServer.FlushIfDirty);
            Core.StoreFlush.Register(
                "Raid lockouts", Raids.RaidServer.FlushIfDirty);
            Core.StoreFlush.Register(
                "Wandering traders", Npcs.Traders.TraderServer.FlushIfDirty);
            // This store registers Lockouts.SaveNow, reached through the Lockouts member, where
            // the other stores pass a FlushIfDirty method.
            Core.StoreFlush.Register(
                "Dungeon lockouts", Dungeons.DungeonServer.Lockouts.SaveNow);
            Core.StoreFlush.Register(
                "Loot grants", Loot.LootGrants.FlushIfDirty);
            Core.StoreFlush.Register(
                "Legendaries", Loot.LegendaryDrops.FlushIfDirty);
            Core.StoreFlush.Register(
                "Account progress", Progression.AccountProgress.FlushIfDirty);
            Core.StoreFlush.Register(
                "PvP honor", Pvp.PvpServer.FlushIfDirty);
            Core.StoreFlush.Register(
                "Capital projects", Quests.CapitalProjectServer.FlushIfDirty);
            // Settings is published before the first Bind call, so Core.DataFiles.Bind on the next
            // line and every subsystem Bind after it run with Settings already set.
            Settings = Config;
            Core.DataFiles.Bind(Config);
            // Client key bindings.
            PartyKey = Config.Bind("Keys", "Party", KeyCode.I,
                "Open the party window (invite, remove, promote, loot rules)");
            GuildKey = Config.Bind("Keys", "Guild", KeyCode.J,
                "Open the guild window (roster, invite, ranks, message of the day)");
            GmKey = Config.Bind("Keys", "GmPanel", KeyCode.F12,
                "Open the GM panel (GM characters only; F12 is no other default key. /gm panel opens it too)");
            FriendsKey = Config.Bind("Keys", "Friends", KeyCode.O,
                "Open the friends list (add by name, invite online friends to your group)");
            SpellbookKey = Config.Bind("Keys", "Spellbook", KeyCode.P,
                "Open the spellbook (abilities go on the action bar, keys 1-0)");
            PanelKey = Config.Bind("Keys", "CharacterPanel", KeyCode.K,
                "Open the character menu");
            MasteryKey = Config.Bind("Keys", "Mastery", KeyCode.N,
                "Open the mastery tree");
            WeaponSwapKey = Config.Bind("Keys", "WeaponSwap", KeyCode.Z,
                "Tap: swap between weapon set 1 and 2 (also re-equips your set after using a tool). " +
                "Hold: sheathe your weapons (on your back), hold again to draw them");
            LootKey = Config.Bind("Keys", "Loot", KeyCode.L,
                "Free the mouse to click the loot / roll window (it is clickable with your bags open too)");
            LootTakeAllKey = Config.Bind("Keys", "LootTakeAll", KeyCode.B,
                "Take everything in the loot window (with Shift: only the gear)");
            // Take-gear stays unbound by default; bind a key to enable.
            LootTakeGearKey = Config.Bind("Keys", "LootTakeGear", KeyCode.None,
                "Take only the gear (weapons, armor, shields, jewelry, bags) in the loot window");
            // Each subsystem binds its own entries in the same ConfigFile. These calls run in the
            // order listed, so a class whose Bind reads another class's bound values has to stay
            // below that class.
            Social.Inspect.Bind(Config);
            Classes.AbilityRunner.Bind(Config);
            Classes.ClassResource.Bind(Config);
            Classes.Auras.Bind(Config);
            Classes.CrowdControl.Bind(Config);
            Stats.CombatTable.Bind(Config);
            Loot.Belts.Bind(Config);
            Loot.Quivers.Bind(Config);
            Classes.PlateWeight.Bind(Config);
            Loot.WeaponElements.Bind(Config);
            World.AngryDeer.Bind(Config);
            Social.FriendsClient.Bind(Config);
            Social.DiscordPresence.Bind(Config);
            Social.KofiLink.Bind(Config);
            Social.ChatServer.Bind(Config);
            Server.GmServer.Bind(Config);
            Social.ChatClient.Bind(Config);
            UI.ChatWindow.Bind(Config);
            UI.QuestMarkers.Bind(Config);
            Map.MapOverlayClient.Bind(Config);
            Map.DeathPins.Bind(Config);
            Map.MapPrefs.Bind(Config);
            UI.QuestTracker.Bind(Config);
            Map.VehicleAccessClient.Bind(Config);
            UI.BugReportWindow.Bind(Config);
            Server.ClientErrors.Bind(Config);
            Server.ReputationServer.Bind(Config);
            Server.JournalServer.Bind(Config);
            Mentor.MentorServer.Bind(Config);
            Server.Reports.Bind(Config);
            Events.PlayerEvents.Bind(Config);
            World.Builds.CapitalExpansion.Bind(Config);
            Server.BugReports.Bind(Config);
            Server.Balance.Bind(Config);
            // ClientErrors.Install comes after ClientErrors.Bind a few lines up, so whatever it
            // installs runs with that class's settings already bound.
            Server.ClientErrors.Install();
            UI.AdventureGuidePanel.Bind(Config);
            UI.CalendarPanel.Bind(Config);
            Currency.NoCoins.Bind(Config);
            // Combat tuning
            DashForce = Core.ServerConfig.Bind(Config, "Tuning", "DashForce", 300f,
                "Push force of the Ranger Dash ability");
            BossHealthMultiplier = Core.ServerConfig.Bind(Config, "Tuning", "BossHealthMultiplier", 1.5f,
                "Boss max health multiplier (applies when a boss spawns)");
            WorldCreatureHealth = Core.ServerConfig.Bind(Config, "Tuning", "WorldCreatureHealth", 1.1f,
                "Health of every creature on top of its zone and level (1 = as designed; applies when a creature spawns)");
            WorldCreatureDamage = Core.ServerConfig.Bind(Config, "Tuning", "WorldCreatureDamage", 1.1f,
                "Damage of every creature on top of its zone and level (1 = as designed)");
            // GroupScaling binds directly after the two world creature factors it sits beside in
            // the Tuning section.
            World.GroupScaling.Bind(Config);
            // Loot
            RollTimeout = Core.ServerConfig.Bind(Config, "Loot", "RollTimeout", 60f,
                "Seconds party members get to choose Need/Greed/Pass");
            // The string concatenation only builds the description text; the bound value is the
            // 0.25 default.
            SpellboundChance = Core.ServerConfig.Bind(Config, "Loot", "SpellboundChance", 0.25f,
                "Chance that an early (Meadows to Plains) knife or mace drop " +
                "aimed at a caster, or at no role, is a Caster item with Intellect " +
                "(DESIGN.md 75; 0 = never)");
            // Server welcome: empty shows nothing; | starts a new line.
            WelcomeMessage = Core.ServerConfig.Bind<string>(Config, "Server", "WelcomeMessage", "",
                "Shown to every player once when they enter the world " +
                "(middle of the screen and chat); | starts a new line; empty: none");

            // Second run of subsystem binds, covering stats, world, progression, content, HUD,
            // professions and building. As above, the call order is the execution order.
            Stats.StatWeights.Bind(Config);
            UI.IntroSkip.Bind(Config);
            World.DeathSystem.Bind(Config);
            World.CreatureAI.Bind(Config);
            World.GuardServer.Bind(Config);
            World.SlopeCombat.Bind(Config);
            World.LocationReset.Bind(Config);
            World.ChestGear.Bind(Config);
            World.PersonalChests.Bind(Config);
            World.ResourceRefresh.Bind(Config);
            World.StartSupply.Bind(Config);
            Progression.OpenZones.Bind(Config);
            Classes.AttackCancelGuard.Bind(Config);
            World.AreaAttackWalls.Bind(Config);
            Building.SeatClipGuard.Bind(Config);
            Building.CombatBuildGuard.Bind(Config);
            World.ClosedZoneCreatures.Bind(Config);
            Classes.Spellbook.Bind(Config);
            Progression.Saga.Bind(Config);
            Progression.Achievements.Bind(Config);
            Progression.BetaAchievements.Bind(Config);
            Quests.Bounties.Bind(Config);
            Quests.GroupQuestServer.Bind(Config);
            Quests.BossAltars.Bind(Config);
            Events.SeasonalEvents.Bind(Config);
            Events.Seasons.Bind(Config);
            Dungeons.DungeonServer.Bind(Config);
            Raids.RaidServer.Bind(Config);
            WorldEvents.WorldEventServer.Bind(Config);
            Progression.LevelSync.Bind(Config);
            World.BossMechanics.Bind(Config);
            Battlegrounds.BgServer.Bind(Config);
            Classes.AllyBuffs.Bind(Config);
            MiniGames.MiniGameConfig.Bind(Config);
            Battlegrounds.BgClient.Bind(Config);
            Finder.FinderServer.Bind(Config);
            Social.DeathFeed.Bind(Config);
            Guilds.GuildDiscord.Bind(Config);
            Social.Highlights.Bind(Config);
            Server.RealmDigest.Bind(Config);
            UI.AchievementToast.Bind(Config);
            UI.AwayCard.Bind(Config);
            Onboarding.FirstSteps.Bind(Config);
            Stats.HitTags.Bind(Config);
            Loot.LegendaryDrops.Bind(Config);
            Loot.ServerLoot.Bind(Config);
            Loot.Discovery.Bind(Config);
            Pvp.PvpSystem.Bind(Config);
            Map.PvpNoMap.Bind(Config);
            WowHud.ActionBar.Bind(Config);
            UI.MmoControls.Bind(Config);
            UI.Pad.PadConfig.Bind(Config);
            UI.Pad.MmoInput.Bind(Config);
            UI.Pad.PadRemap.Bind(Config);
            WowHud.TargetTracker.Bind(Config);
            WowHud.Clock.Bind(Config);
            WowHud.PerfOverlay.Bind(Config);
            WowHud.Nameplates.Bind(Config);
            Progression.Seen.Bind(Config);
            Progression.NewBadges.Bind(Config);
            Cosmetics.EnchantFx.Bind(Config);
            Cosmetics.WeaponGlow.Bind(Config);
            Loot.ArmorMasks.Bind(Config);
            Classes.SpellFx.Bind(Config);
            QuickUi.QuickUiMod.Bind(Config);
            World.AreaRepair.Bind(Config);
            Loot.Reforge.Bind(Config);
            Loot.Gems.Bind(Config);
            World.Durability.Bind(Config);
            Professions.CraftingPlus.Bind(Config);
            Professions.CraftingFilter.Bind(Config);
            Professions.ProfessionSwitches.Bind(Config);
            Building.BuildQol.Bind(Config);
            Photo.PhotoMode.Bind(Config);
            Building.GhostBuild.Bind(Config);
            Building.PlacementLock.Bind(Config);
            UI.DebugInspector.Bind(Config);
            Building.Blueprints.Bind(Config);
            Professions.FishingContest.Bind(Config);
            Professions.FishingGameServer.Bind(Config);
            Professions.FishingGame.Bind(Config);
            InventoryExt.QuickStack.Bind(Config);
            QuickWins.ClientQol.Bind(Config);
            InventoryExt.SharedChest.Bind(Config);
            InventoryExt.ChestNames.Bind(Config);
            Progression.RestedXp.Bind(Config);
            Progression.Leveling.Bind(Config);
            Server.RealmRules.Bind(Config);
            Server.RealmAccess.Bind(Config);
            // TestBridge.Bind comes right before TestBridge.Start, so the bridge starts with its
            // settings bound. TestBridge.IsServer was already read at the top of Awake, before
            // this Bind ran.
            Automation.TestBridge.Bind(Config);
            Automation.TestBridge.Start();
            Server.AdminApi.Bind(Config);
            Server.OrphanCleanup.Bind(Config);
            // Migrate runs after all key binding entries created so far, both the ones in the Keys
            // block and those made inside subsystem Bind calls, so it runs with those entries
            // already bound.
            UI.KeyLayout.Migrate(Config);
            // First of two Sweep calls. Only entries bound up to this point exist when it runs.
            // The Hud, Classes, Cosmetics, Combat, Server, Logout and Loot entries bound below are
            // created after it.
            Core.ServerConfig.Sweep(Config);
            UI.VanillaBindings.Bind(Config);
            // Both Hud entries use plain Config.Bind, like the key bindings, rather than
            // ServerConfig.Bind.
            LastSeenVersion = Config.Bind("Hud", "LastSeenVersion", "",
                "Last mod version this computer saw; used to show a one-time 'Updated to' message");
            ReplaceVanillaHud = Config.Bind("Hud", "ReplaceVanillaHud", true,
                "Hide Valheim's 1-8 hotbar, health/food panel and stamina bar; " +
                "use the ValheimMMO action bar (keys 1-0) and player frame instead");
            // UI.UiConfig binds after the two Hud entries above it.
            UI.UiConfig.Bind(Config);
            // The multi-line descriptions are joined with +; only the boolean default takes part
            // in the setting itself.
            ArmorWeightsRule = Core.ServerConfig.Bind(Config, "Classes", "ArmorWeights", true,
                "Armor comes in four types, and each class wears only some (Völvas and Stormcallers cloth, " +
                "Rangers leather, Warriors and Runeguards leather and mail, and plate once they have learned it; " +
                "capes are free). Off: every class wears every armor again");
            NewArmorSets = Core.ServerConfig.Bind(Config, "Classes", "NewArmorSets", true,
                "The Swamp cloth and Swamp plate sets (helmet, chest and legs each) exist, drop and can be crafted. " +
                "The Meadows ring mail, rag hood and Black Forest cloth sets are always on. " +
                "Their models are not made yet: each wears a placeholder look of the nearest vanilla piece. " +
                "On from 0.39.0 (the Swamp opens, cap 28)");
            OwnArmorModels = Core.ServerConfig.Bind(Config, "Classes", "OwnArmorModels", true,
                "Our own worn models and icons for armor (docs/ARMOR_IDENTITY.md): the mod's sets " +
                "(Thistle-linen, Rimeweave, ...) and the vanilla troll-leather and bronze items. " +
                "Camp NPCs and human enemies wearing those vanilla items change with it. " +
                "Off: everything wears the vanilla (or recoloured vanilla) look as before. " +
                "On from 0.39.0 (owner decision 2026-11-23)");
            ItemizationRework = Core.ServerConfig.Bind(Config, "Loot", "ItemizationRework", true,
                "The itemization rework (docs/ITEMIZATION.md): signature items from every zone 1-4 boss, " +
                "dungeon set bonuses, the item effect library on rolled Rare and Epic drops and trinkets, " +
                "and name affixes (\"of the Bog\") on rolled gear. Off: none of them roll or drop and worn " +
                "effects do nothing; items already made keep their data and still pass the save check. " +
                "On from 0.39.0");
            // ArmorDyes and ShirtTabard are the two switches in this group that default to false.
            ArmorDyes = Core.ServerConfig.Bind(Config, "Cosmetics", "ArmorDyes", false,
                "Armor dyes (a proposal, Loot/ArmorDyes.cs): dye pots that recolour the cloth and dyed leather " +
                "of our own armor models through their dye masks. Off: no dye exists, nothing is sold or " +
                "crafted, and nothing is recoloured");
            ShirtTabard = Core.ServerConfig.Bind(Config, "Cosmetics", "ShirtTabard", false,
                "The cosmetic Shirt and Tabard slots: the two character-sheet slots, shirts at the camp vendors " +
                "and the Guild Tabard for guild members. Their models are not made yet. Off until the art lands: " +
                "the slots are hidden, nothing is sold or given, and shirts or tabards already in a save stay in the bags");
            // Percent-valued combat settings in the Combat section; the field comments near the
            // top work through their default numbers.
            BaseMiss = Core.ServerConfig.Bind(Config, "Combat", "BaseMiss", 5f,
                "% chance to miss a creature of your own level");
            MissPerLevelAbove = Core.ServerConfig.Bind(Config, "Combat", "MissPerLevelAbove", 4f,
                "+% miss chance per level the creature is above you (Hit reduces it; Hit cap = BaseMiss + 3x this)");
            MissPerLevelBelow = Core.ServerConfig.Bind(Config, "Combat", "MissPerLevelBelow", 1f,
                "-% miss chance per level the creature is below you");
            DamagePenaltyPerLevel = Core.ServerConfig.Bind(Config, "Combat", "DamagePenaltyPerLevel", 6f,
                "-% damage you deal per level the creature is above you (never below 50%)");
            DamageBonusPerLevelBelow = Core.ServerConfig.Bind(Config, "Combat", "DamageBonusPerLevelBelow", 3f,
                "+% damage you deal per level the creature is below you (max +15%)");
            // Third run of subsystem binds: networking and server performance, social, menus,
            // identity, territory, roads, economy, pets, mounts, sailing, puzzles and NPCs, in
            // that listed order.
            Classes.DualWield.Bind(Config);
            Server.NetworkTuning.Bind(Config);
            Server.WorldSeed.Bind(Config);
            Server.NetInterest.Bind(Config);
            Server.ServerSimulation.Bind(Config);
            Server.ServerLean.Bind(Config);
            Server.GcPacer.Bind(Config);
            Server.Prof.Bind(Config);
            Server.IdleMaintenance.Bind(Config);
            Server.GarbageFixes.Bind(Config);
            Server.ParallelSync.Bind(Config);
            Server.ZdoFastSerialize.Bind(Config);
            Server.SpreadSave.Bind(Config);
            World.TerrainGuard.Bind(Config);
            Server.AdminListGuard.Bind(Config);
            Server.SaveIntegrity.Bind(Config);
            Server.SaveReceivedChanges.Bind(Config);
            Server.SupportNotice.Bind(Config);
            Social.StreamerMode.Bind(Config);
            Server.AwayServer.Bind(Config);
            Social.VoiceChat.Bind(Config);
            UI.Branding.Bind(Config);
            UI.UiMode.Bind(Config);
            UI.GameMenu.Bind(Config);
            UI.MenuBackdrop.Bind(Config);
            UI.MenuExtras.Bind(Config);
            Server.RelayRange.Bind(Config);
            Server.RpcGuard.Bind(Config);
            Guilds.GuildFriendlyFire.Bind(Config);
            // AntiCheat binds through BindQol and Crafting through BindRarity, not through a
            // method named Bind.
            Server.AntiCheat.BindQol(Config);
            Server.DupeWatch.Bind(Config);
            Professions.Crafting.BindRarity(Config);
            Guilds.GuildAchievements.Bind(Config);
            Map.MapPingServer.Bind(Config);
            Map.MapOverlayServer.Bind(Config);
            Server.LobbyServer.Bind(Config);
            Server.LobbyClient.Bind(Config);
            Server.Identity.ServerLicense.Bind(Config);
            Server.Identity.RealmIdentityServer.Bind(Config);
            Server.Hub.HubClient.Bind(Config);
            Server.Transfer.TransferServer.Bind(Config);
            Server.Visit.Visits.Bind(Config);
            Guilds.GuildBankServer.Bind(Config);
            Social.FeatureSwitches.Bind(Config);
            Social.SharedAuction.Bind(Config);
            Social.NoticeBoardServer.Bind(Config);
            Server.CharacterServer.Bind(Config);
            Territory.TerritoryServer.Bind(Config);
            Territory.WardTerrainGuard.Bind(Config);
            Map.VehicleAccessServer.Bind(Config);
            Territory.WardRecipe.Bind(Config);
            Territory.CampNoBuild.Bind(Config);
            World.Roads.RoadNet.Bind(Config);
            World.Roads.PlayerRoads.Bind(Config);
            Pvp.WinTrading.Bind(Config);
            Progression.ProgressionGuard.Bind(Config);
            Progression.SpawnerFatigue.Bind(Config);
            Currency.EconomyGovernor.Bind(Config);
            Currency.EconomyLevers.Bind(Config);
            Quests.QuestComfort.Bind(Config);
            Cosmetics.CosmeticsServer.Bind(Config);
            Cosmetics.CosmeticsClient.Bind(Config);
            Pets.PetServer.Bind(Config);
            Mounts.MountServer.Bind(Config);
            Mounts.MountClient.Bind(Config);
            Sailing.SailingCatalog.Bind(Config);
            Sailing.SailingClient.Bind(Config);
            Sailing.SailRaceCatalog.Bind(Config);
            World.Ferries.Bind(Config);
            World.FlightNodes.Bind(Config);
            Sailing.OceanFinds.Bind(Config);
            Puzzles.PuzzleCatalog.Bind(Config);
            QuickWins.QuickWinsHub.Bind(Config);
            Npcs.NpcSpawner.Bind(Config);
            Npcs.Traders.TraderServer.Bind(Config);
            Npcs.VanillaTraders.VanillaTraderServer.Bind(Config);
            // Bound after Server.ServerSimulation.Bind and the other server Bind calls, so none of
            // them can reach this value through the Plugin field during their own Bind.
            ServerSimulation = Core.ServerConfig.Bind(Config, "Server", "Simulation", true,
                "The dedicated server runs every creature (AI, spawning, combat, deaths) and the " +
                "world around each player itself, instead of handing creatures to players' clients");
            // Stored under section Logout and key StandIns, not under the field's name; anyone
            // looking for it in the config file must search for StandIns.
            LogoutBodies = Core.ServerConfig.Bind(Config, "Logout", "StandIns", true,
                "Leaving the world without the 30-second countdown running out " +
                "(Leave now, a crash, a lost connection) leaves a stand-in of the character " +
                "for the time that was left: creatures can still attack and kill it (ticket #115)");
            PersonalLoot = Core.ServerConfig.Bind(Config, "Loot", "PersonalLoot", true,
                "Vanilla drops from your kills go to your loot window instead of the ground");
            // License and realm identity start only in the server role. Their Bind calls ran
            // earlier in Awake, so Startup runs with their settings in place.
            if (Automation.TestBridge.IsServer)
            {
                Server.Identity.ServerLicense.Startup();
                Server.Identity.RealmIdentityServer.Startup();
            }
            // Second Sweep call. It runs after every ServerConfig.Bind in Awake, including
            // ServerSimulation, LogoutBodies and PersonalLoot just above, which the first call
            // preceded.
            Core.ServerConfig.Sweep(Config);

            // beforeHarmony and afterHarmony bracket the Harmony creation and both Patch calls.
            // Loaded receives them together with the total, so the patching time is their
            // difference: marks of 1200 and 1650 ms mean 450 ms spent patching.
            long beforeHarmony = loadClock.ElapsedMilliseconds;
            // Patches are owned under the plugin Guid, and UnpatchAll(Guid) in OnDestroy removes
            // exactly these.
            _harmony = new Harmony(Guid);
            // LogMask binds its settings right before it patches, after both Sweep calls.
            Core.LogMask.Bind(Config);
            Core.LogMask.Patch(_harmony);
            // ServerFootprint.Patch receives the plugin's own assembly along with the shared
            // Harmony instance.
            Server.ServerFootprint.Patch(_harmony, typeof(Plugin).Assembly);
            long afterHarmony = loadClock.ElapsedMilliseconds;
            // Problems returns a sequence of messages. Each one is logged as an error and loading
            // carries on, so a faulty mastery tree shows in the log without stopping the plugin.
            var masteryProblems = Classes.MasteryTrees.Problems();
            foreach (var problem in masteryProblems) Log.LogError(problem);

            // Headless instances get no HUD. These builders are only subscribed here and run
            // later, when Jotunn raises OnCustomGUIAvailable, so nothing else in Awake can count
            // on the HUD objects existing yet.
            if (!Core.Headless.Is)
            {
                GUIManager.OnCustomGUIAvailable += UI.XpBar.Create;
                GUIManager.OnCustomGUIAvailable += WowHud.ActionBar.Create;
                GUIManager.OnCustomGUIAvailable += WowHud.CastBar.Create;
                GUIManager.OnCustomGUIAvailable += WowHud.UnitFrames.Create;
                GUIManager.OnCustomGUIAvailable += WowHud.CombatText.Create;
                GUIManager.OnCustomGUIAvailable += WowHud.Nameplates.Create;
                GUIManager.OnCustomGUIAvailable += UI.QuestTracker.Create;
                GUIManager.OnCustomGUIAvailable += Playtest.PlaytestPanel.Create;
                GUIManager.OnCustomGUIAvailable += Playtest.PlaytestGuideHud.Create;
                GUIManager.OnCustomGUIAvailable += UI.LootPanel.Create;
                GUIManager.OnCustomGUIAvailable += UI.PartyFrame.Create;
            }

            // Item and feature registration starts after configuration and patching are done, so
            // Register code can read any setting bound above.
            Loot.QuarterstaffSkill.Register();
            Loot.Jewelry.Register();
            Loot.Belts.Register();
            Loot.Quivers.Register();
            Loot.ArmorBalance.Register();
            Cosmetics.CosmeticSlots.Register();
            Loot.ArmorSets.Register();
            Loot.ArmorPieces.Register();
            InventoryExt.Bags.Register();
            // ProfessionTools and BeastTrash use Init here, and ProfessionTools is ticked again
            // each client frame in Tick.
            Professions.ProfessionTools.Init();
            Currency.BeastTrash.Init();
            Territory.LandmarkScroll.Register();
            Professions.Gathering.Register();
            Pets.PetTaming.Register();
            Professions.Crafting.Register();
            Professions.Engineering.Register();
            World.RepairKits.Register();
            Guilds.GuildHalls.Register();
            // Passes the plugin folder taken from Info.Location, not a file, and the class decides
            // what to read there. The calls below that load one JSON file each combine that same
            // folder with a fixed file name.
            Loot.Reforge.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Professions.Consumables.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Professions.Fishing.Register(System.IO.Path.GetDirectoryName(Info.Location));
            // For a DLL at plugins/ValheimMMO/ValheimMMO.dll, this resolves to
            // plugins/ValheimMMO/quests.json, so the data files have to ship in the same folder as
            // the DLL.
            Quests.QuestManager.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "quests.json"));
            Quests.Bounties.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "bounties.json"));
            Events.SeasonalEvents.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "events.json"));
            // These three loads take no path argument, unlike the file-based loads around them.
            Progression.Achievements.Load();
            Progression.Saga.Load();
            Puzzles.PuzzleCatalog.Load();
            // Loot tiers, affixes, progression, economy, leveling, creature coins and dungeon
            // approaches each load from their own JSON file in the plugin folder, one call per
            // file.
            Loot.LootRoller.LoadTiers(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "loot_tiers.json"));
            World.Affixes.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "affixes.json"));
            Progression.ProgressionGuard.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "progression.json"));
            Currency.EconomyRules.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "economy.json"));
            Progression.Leveling.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "leveling.json"));
            Currency.CreatureCoins.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "creature_coins.json"));
            World.ApproachElites.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "dungeon_approaches.json"));
            // Legendaries and the later Loot registrations that take the folder come after the
            // loot tiers and affixes have loaded.
            Loot.Legendaries.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.Slingshot.Register();
            Building.GhostBuild.Register();
            Building.Blueprints.Register();
            World.AngryDeer.Register();
            Loot.SwampGear.Register();
            Loot.CasterWeapons.Register();
            Loot.ClassWeapons.Register();
            Loot.NamedItems.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.ItemEffects.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.Gems.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.SocketPunch.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.SignatureItems.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Loot.QuestRewards.Register();
            Humans.HumanPrefabs.Register();
            Quests.QuestCompanionPrefab.Register();
            World.LogoutBody.Register();
            Quests.QuestItems.Register();
            World.CampGuardPrefabs.Register();
            Npcs.Traders.TraderPrefabs.Register();
            Sailing.OceanFinds.Register();
            Progression.ReputationItems.Register();

            // Raid and world event definitions load from raids.json and worldevents.json in the
            // plugin folder.
            Raids.RaidDefs.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "raids.json"));
            WorldEvents.WorldEventDefs.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "worldevents.json"));
            // WorldEventPatches.Register comes right after WorldEventDefs has loaded its file.
            WorldEvents.WorldEventPatches.Register();
            World.BossMechanics.Register(System.IO.Path.GetDirectoryName(Info.Location));
            Cosmetics.Transmog.Register();
            Mentor.MentorNpcs.Register();
            Pvp.PvpSystem.Register(System.IO.Path.GetDirectoryName(Info.Location));
            // Battleground definitions load from battlegrounds.json before BgClient.Register.
            Battlegrounds.BgDefs.Load(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "battlegrounds.json"));
            Battlegrounds.BgClient.Register();
            // Connects battleground rewards to honor by storing Pvp.Honor.Award as the reward
            // sink. It is done after BgDefs and BgClient are set up, as the last wiring step of
            // Awake.
            Battlegrounds.BgRewards.Sink = Pvp.Honor.Award;
            // Name and version go to the log. Loaded then receives the total time, read after that
            // log call, together with the two Harmony marks.
            Log.LogInfo($"{Name} {Version} loaded");
            Server.ServerFootprint.Loaded(
                loadClock.ElapsedMilliseconds, beforeHarmony, afterHarmony);
        }

        /// <summary>
        /// Unity calls Start after Awake and before the first Update. UiMode is therefore frozen
        /// after UiMode.Bind and the other UI binds in Awake, but before any UiMode.Tick in the
        /// client list.
        /// </summary>
        private void Start()
        {
            UI.UiMode.Freeze();
        }

        // Counter and span handle per phase, resolved once.
        private sealed class TimedEntry { public ValheimMMO.Server.ServerPerf.Counter Counter; public ValheimMMO.Server.Prof.Sys Sys; }
        /// <summary>
        /// Keyed by the label passed to Timed. An entry is created on the first timed call for a
        /// label and reused after that, so later frames pay one dictionary lookup per phase instead
        /// of two Get calls. Two call sites that pass the same label share one entry and add into
        /// the same counters.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, TimedEntry> TimedCounters
            = new System.Collections.Generic.Dictionary<string, TimedEntry>();

        // Heap growth counter per phase.
        private static readonly System.Collections.Generic.Dictionary<string, ValheimMMO.Server.ServerPerf.Counter> AllocCounters
            = new System.Collections.Generic.Dictionary<string, ValheimMMO.Server.ServerPerf.Counter>();

        // Heap is sampled on server frames only and only once per twenty.
        private static bool _timeTicks;
        /// <summary>
        /// Both flags are rewritten at the top of each Update. LateUpdate's Timed calls use the
        /// values left by that frame's Update.
        /// </summary>
        private static bool _sampleHeap;

        /// <summary>
        /// Unity calls this once per frame. It times the test bridge on its own, sets the timing
        /// flags once, runs Tick, and then does one end-of-frame step that depends on the role.
        /// </summary>
        private void Update()
        {
            // The bridge tick is measured with its own stopwatch, outside modTick, so listener
            // cost and mod cost stay in separate counters.
            var bridgeClock = System.Diagnostics.Stopwatch.StartNew();
            Automation.TestBridge.Tick();
            // Listener cost only when the bridge is on.
            if (Automation.TestBridge.Enabled)
                Server.ServerPerf.Add("testBridge", bridgeClock);
            // mmoClock covers all of Tick: every Timed phase, the untimed server calls such as
            // GcPacer.Tick, and the counter bookkeeping. modTick is therefore at least the sum of
            // the per-phase tick counters for the frame.
            var mmoClock = new System.Diagnostics.Stopwatch();
            mmoClock.Start();
            bool server = Automation.TestBridge.IsServer;
            // One decision per frame, not per phase.
            _timeTicks = server || Automation.TestBridge.Enabled;
            // frameCount % 20 == 0 selects frames 0, 20, 40 and so on. On non-server instances
            // heap sampling stays off even when the bridge turns timing on.
            _sampleHeap = server && UnityEngine.Time.frameCount % 20 == 0;
            Tick();
            Server.ServerPerf.Add("modTick", mmoClock);
            // ServerPerf.Tick runs once per frame in both roles. On clients it runs here, untimed,
            // after modTick is added. On the server it runs inside Tick as the timed
            // Server.ServerPerf phase, before modTick is added.
            if (!Automation.TestBridge.IsServer)
            {
                Server.ServerPerf.Tick();
                return;
            }
            // Prof.FrameTick is called only in the server role, after the frame's modTick was
            // recorded.
            Server.Prof.FrameTick();
        }

        /// <summary>
        /// Runs the subsystem ticks for one frame in a fixed order. RpcGuard.Tick runs first in
        /// both roles and is not timed. The pad phases run only on clients. The server list ends
        /// with a return, so the long client list below runs only when IsServer is false.
        /// </summary>
        private void Tick()
        {
            Server.RpcGuard.Tick();
            if (!Automation.TestBridge.IsServer)
            {
                // The five pad phases run ahead of every other client phase in this order:
                // capture, window stack, docked group, navigation, then input.
                Timed("UI.Pad.PadCapture", UI.Pad.PadCapture.Tick);
                Timed("UI.Pad.MmoWindowStack", UI.Pad.MmoWindowStack.Tick);
                Timed("UI.Pad.DockedGroup", UI.Pad.DockedGroup.Tick);
                Timed("UI.Pad.MmoNav", UI.Pad.MmoNav.Tick);
                Timed("UI.Pad.MmoInput", UI.Pad.MmoInput.Tick);
            }
            if (Automation.TestBridge.IsServer)
            {
                // Server list. License and realm identity tick first, before parties, guilds and
                // characters.
                Timed("Server.Identity.ServerLicense", Server.Identity.ServerLicense.Tick);
                Timed("Server.Identity.RealmIdentityServer", Server.Identity.RealmIdentityServer.Tick);
                Timed("PartyManager", Party.PartyManager.Tick);
                Timed("Guilds.GuildServer", Guilds.GuildServer.Tick);
                Timed("Guilds.GuildBankServer", Guilds.GuildBankServer.Tick);
                Timed("Guilds.GuildHallServer", Guilds.GuildHallServer.Tick);
                Timed("Server.CharacterServer", Server.CharacterServer.Tick);
                Timed("Progression.AccountProgress", Progression.AccountProgress.ServerTick);
                Timed("Server.GmServer", Server.GmServer.Tick);
                Timed("Playtest.PlaytestTours", Playtest.PlaytestTours.ServerTick);
                Timed("Server.RestedServer", Server.RestedServer.Tick);
                Timed("Server.AntiCheat", Server.AntiCheat.ServerTick);
                Timed("Server.ServerPerf", Server.ServerPerf.Tick);
                Timed("Server.SupportNotice", Server.SupportNotice.Tick);
                // Prepare is not wrapped in Timed and sits directly before the SpreadSave phase.
                // GcPacer, IdleMaintenance and GarbageFixes just after it are untimed too, so
                // their cost appears only inside modTick.
                Server.ZdoFastSerialize.Prepare();
                Timed("Server.SpreadSave", Server.SpreadSave.Tick);
                Server.GcPacer.Tick();
                Server.IdleMaintenance.Tick();
                Server.GarbageFixes.Tick();
                Timed("Server.NetworkTuning", Server.NetworkTuning.Tick);
                Timed("Server.ServerLean", Server.ServerLean.Tick);
                Timed("Server.NetInterest", Server.NetInterest.Tick);
                Timed("Server.LobbyServer", Server.LobbyServer.Tick);
                Timed("Server.Hub.HubClient", Server.Hub.HubClient.Tick);
                Timed("Server.Hub.HubNames", Server.Hub.HubNames.Tick);
                Timed("Server.Transfer.TransferServer", Server.Transfer.TransferServer.Tick);
                Timed("Server.Visit.Visits", Server.Visit.Visits.Tick);
                Timed("Territory.TerritoryServer", Territory.TerritoryServer.Tick);
                Timed("Territory.WardRecipe", Territory.WardRecipe.Tick);
                Timed("Map.VehicleAccessServer", Map.VehicleAccessServer.Tick);
                Timed("Map.MapPingServer", Map.MapPingServer.Tick);
                Timed("Map.MapOverlayServer", Map.MapOverlayServer.Tick);
                Timed("Territory.CampNoBuild", Territory.CampNoBuild.ServerTick);
                Timed("Pvp.WinTrading", Pvp.WinTrading.Tick);
                Timed("Cosmetics.CosmeticsServer", Cosmetics.CosmeticsServer.Tick);
                Timed("Pets.PetServer", Pets.PetServer.Tick);
                Timed("Mounts.MountServer", Mounts.MountServer.Tick);
                Timed("Sailing.SailingServer", Sailing.SailingServer.Tick);
                Timed("Sailing.ShipUpgradesServer", Sailing.ShipUpgrades.ServerTick);
                Timed("Sailing.ShipUpgrades", Sailing.ShipUpgrades.Tick);
                Timed("Puzzles.PuzzleServer", Puzzles.PuzzleServer.Tick);
                Timed("Server.WorldPregen", Server.WorldPregen.Tick);
                Timed("World.LocationReset", World.LocationReset.Tick);
                Timed("World.ResourceRefresh", World.ResourceRefresh.Tick);
                Timed("World.StartSupply", World.StartSupply.Tick);
                Timed("World.TerrainDedupe", World.TerrainDedupe.Tick);
                Timed("Territory.WardJournal", Territory.WardJournal.Tick);
                Timed("Server.LogRetention", Server.LogRetention.Tick);
                Timed("Dungeons.DungeonServer", Dungeons.DungeonServer.Tick);
                Timed("Server.KillVerify", Server.KillVerify.Tick);
                Timed("World.CreatureAI", World.CreatureAI.Tick);
                Timed("World.AffixServer", World.AffixServer.Tick);
                // The server list also runs some Client-named ticks, here AffixClient and
                // BossMechanicsClient, and later GhostBuildClient and BlueprintClient.
                Timed("World.AffixClient", World.AffixClient.Tick);
                Timed("World.BossMechanics", World.BossMechanics.Tick);
                Timed("World.BossMechanicsClient", World.BossMechanicsClient.Tick);
                Timed("Dungeons.EntranceClearing", Dungeons.EntranceClearing.Tick);
                Timed("Dungeons.DungeonBuilt", Dungeons.DungeonBuilt.Tick);
                Timed("Dungeons.DungeonEntrances", Dungeons.DungeonEntrances.Tick);
                Timed("Territory.PartyRegistry", Territory.PartyRegistry.Tick);
                Timed("Raids.RaidServer", Raids.RaidServer.Tick);
                Timed("Battlegrounds.BgServer", Battlegrounds.BgServer.Tick);
                Timed("Finder.FinderServer", Finder.FinderServer.Tick);
                Timed("Server.ServerSimulation", Server.ServerSimulation.Tick);
                Timed("World.LogoutBody", World.LogoutBody.Tick);
                Timed("World.FallGuard", World.FallGuard.Tick);
                // Labels are free text, not method names: Camps times World.Camps.ServerTick here
                // but World.Camps.Tick in the client list, so one counter name measures different
                // methods depending on the role.
                Timed("Camps", World.Camps.ServerTick);
                Timed("World.FlightServer", World.FlightServer.Tick);
                Timed("World.FerryServer", World.FerryServer.Tick);
                Timed("World.FlightNodeServer", World.FlightNodeServer.Tick);
                Timed("World.GuardServer", World.GuardServer.ServerTick);
                Timed("Npcs.Traders", Npcs.Traders.TraderHub.Tick);
                Timed("Npcs.VanillaTraders", Npcs.VanillaTraders.VanillaTraderServer.ServerTick);
                Timed("Quests.QuestGuards", Quests.QuestGuards.ServerTick);
                Timed("World.ApproachElites", World.ApproachElites.ServerTick);
                Timed("Quests.QuestRuns", Quests.QuestRuns.ServerTick);
                Timed("Quests.Bounties", Quests.Bounties.ServerTick);
                Timed("Quests.GroupQuestServer", Quests.GroupQuestServer.Tick);
                Timed("Quests.CapitalProjectServer", Quests.CapitalProjectServer.Tick);
                Timed("Events.SeasonalEvents", Events.SeasonalEvents.ServerTick);
                Timed("Events.Seasons", Events.Seasons.ServerTick);
                Timed("Humans.BanditCamps", Humans.BanditCamps.ServerTick);
                Timed("Sailing.OceanFindServer", Sailing.OceanFindServer.Tick);
                Timed("WorldEvents.WorldEventServer", WorldEvents.WorldEventServer.Tick);
                Timed("Progression.LevelSync", Progression.LevelSync.ServerTick);
                Timed("Server.ReputationServer", Server.ReputationServer.Tick);
                Timed("Server.JournalServer", Server.JournalServer.Tick);
                Timed("Mentor.MentorServer", Mentor.MentorServer.Tick);
                Timed("Progression.ProgressionKeys", Progression.ProgressionKeys.ServerTick);
                Timed("Progression.OpenZones", Progression.OpenZones.ServerTick);
                Timed("Progression.DamageLedger", Progression.DamageLedger.Tick);
                Timed("Quests.BossAltars", Quests.BossAltars.ServerTick);
                Timed("Bank.BankServer", Bank.BankServer.Tick);
                Timed("QuickUi.Server", QuickUi.QuickUiMod.ServerTick);
                Timed("Cosmetics.Transmog", Cosmetics.Transmog.Tick);
                Timed("Social.MailServer", Social.MailServer.Tick);
                Timed("InventoryExt.BagMigration", InventoryExt.BagMigration.ServerTick);
                Timed("Social.AuctionServer", Social.AuctionServer.Tick);
                Timed("Social.NoticeBoardServer", Social.NoticeBoardServer.Tick);
                Timed("Social.TradeServer", Social.TradeServer.Tick);
                Timed("MiniGames.MiniGameServer", MiniGames.MiniGameServer.Tick);
                Timed("Social.FriendsServer", Social.FriendsServer.Tick);
                Timed("Social.DiscordLinkServer", Social.DiscordLinkServer.Tick);
                // In the server role the label Social.LfgChannel times LfgChannel.ServerTick. In
                // the client list the same label times LfgChannel.Tick, and ServerTick is timed
                // under Social.LfgChannel.ServerTick.
                Timed("Social.LfgChannel", Social.LfgChannel.ServerTick);
                Timed("Social.ChatServer", Social.ChatServer.Tick);
                Timed("Server.PingProbe", Server.PingProbe.Tick);
                Timed("Classes.SharedBuffs", Classes.SharedBuffs.Tick);
                Timed("Classes.AllyBuffs", Classes.AllyBuffs.Tick);
                Timed("Classes.ThulVerses", Classes.ThulVerses.Tick);
                Timed("Social.StreamerMode", Social.StreamerMode.Tick);
                Timed("Social.VoiceChat", Social.VoiceChat.Tick);
                Timed("Server.Reports", Server.Reports.Tick);
                Timed("Events.PlayerEvents", Events.PlayerEvents.Tick);
                Timed("Server.BugReports", Server.BugReports.Tick);
                Timed("InventoryExt.ChestNames", InventoryExt.ChestNames.Tick);
                Timed("Server.ClientErrors", Server.ClientErrors.Tick);
                Timed("Server.ItemAudit", Server.ItemAudit.Tick);
                Timed("Server.Balance", Server.Balance.Tick);
                Timed("Social.Who", Social.Who.Tick);
                Timed("Server.RealmDigest", Server.RealmDigest.Tick);
                Timed("Social.DeathFeed", Social.DeathFeed.Tick);
                Timed("Social.Highlights", Social.Highlights.Tick);
                Timed("Pvp.PvpSystem", Pvp.PvpSystem.Tick);
                Timed("Pvp.Duels", Pvp.Duels.Tick);
                Timed("Loot.LegendaryDrops", Loot.LegendaryDrops.Tick);
                Timed("Loot.ServerLoot", Loot.ServerLoot.Tick);
                Timed("Loot.Discovery", Loot.Discovery.Tick);
                Timed("Server.RealmRules", Server.RealmRules.Tick);
                Timed("Currency.CreatureCoins", Currency.CreatureCoins.Tick);
                Timed("Server.RealmAccess", Server.RealmAccess.Tick);
                Timed("Professions.CraftingPlus", Professions.CraftingPlus.Tick);
                Timed("Building.BuildQol", Building.BuildQol.Tick);
                // The label is Building.GhostBuild although the method is GhostBuildClient.Tick,
                // and Building.Blueprints times BlueprintClient.Tick; the counters have to be read
                // by label.
                Timed("Building.GhostBuild", Building.GhostBuildClient.Tick);
                Timed("Building.Blueprints", Building.BlueprintClient.Tick);
                Timed("InventoryExt.SharedChest", InventoryExt.SharedChest.Tick);
                Timed("Professions.FishingContest", Professions.FishingContest.Tick);
                Timed("Professions.FishingGameServer", Professions.FishingGameServer.Tick);
                Timed("Loot.Reforge", Loot.Reforge.Tick);
                Timed("Server.AdminApi", Server.AdminApi.Tick);
                Timed("Server.WorldIndex", Server.WorldIndex.Tick);
                Timed("Server.ZdoCensus", Server.ZdoCensus.Tick);
                Timed("Loot.StaffCensus", Loot.StaffCensus.Tick);
                Timed("Server.OrphanCleanup", Server.OrphanCleanup.Tick);
                Timed("Server.SaveIntegrity", Server.SaveIntegrity.Tick);
                Timed("Server.ZoneReset", Server.ZoneReset.Tick);
                Timed("Server.WorldMapRender", Server.WorldMapRender.Tick);
                Timed("World.Roads.RoadNet", World.Roads.RoadNet.Tick);
                Timed("Server.ServerFootprint", Server.ServerFootprint.Tick);
                Timed("World.Stuck", World.Stuck.Tick);
                Timed("QuickWins.Server", QuickWins.QuickWinsHub.ServerTick);
                // Ends the server frame, so none of the client phases below run in the server
                // role.
                return;
            }

            // Client list. It repeats many server-named ticks, such as PartyManager, GuildServer,
            // MailServer and DungeonServer, so those run on this side as well, usually alongside
            // their client counterparts under separate labels.
            Timed("PartyManager", Party.PartyManager.Tick);
            Timed("Guilds.GuildServer", Guilds.GuildServer.Tick);
            Timed("Guilds.GuildBankServer", Guilds.GuildBankServer.Tick);
            Timed("Guilds.GuildHallServer", Guilds.GuildHallServer.Tick);
            Timed("Server.CharacterServer", Server.CharacterServer.Tick);
            Timed("Server.RestedServer", Server.RestedServer.Tick);
            Timed("Progression.RestedXp", Progression.RestedXp.Tick);
            // OpenZones has its server and client ticks timed under two labels, so the two costs
            // land in separate counters; Bounties and ProgressionKeys below follow the same
            // pattern.
            Timed("Progression.OpenZones", Progression.OpenZones.ServerTick);
            Timed("Progression.OpenZonesClient", Progression.OpenZones.ClientTick);
            Timed("Quests.Bounties", Quests.Bounties.ServerTick);
            Timed("Quests.BountiesClient", Quests.Bounties.ClientTick);
            Timed("Quests.WeekliesClient", Quests.Weeklies.ClientTick);
            Timed("Quests.FreightClient", Quests.Freight.ClientTick);
            Timed("Quests.GroupQuestServer", Quests.GroupQuestServer.Tick);
            Timed("Quests.GroupQuestClient", Quests.GroupQuestClient.Tick);
            Timed("Quests.CapitalProjectServer", Quests.CapitalProjectServer.Tick);
            Timed("Quests.CapitalProjectClient", Quests.CapitalProjectClient.Tick);
            Timed("Events.SeasonalEvents", Events.SeasonalEvents.ServerTick);
            Timed("Events.Seasons", Events.Seasons.ServerTick);
            Timed("Events.SeasonalEventsClient", Events.SeasonalEvents.ClientTick);
            Timed("World.CampDemister", World.CampDemister.Tick);
            Timed("World.SpiritLook", World.SpiritLook.Tick);
            Timed("UI.BossAlerts", UI.BossAlerts.Tick);
            Timed("Events.SeasonsClient", Events.Seasons.ClientTick);
            Timed("UI.IntroSkip", UI.IntroSkip.Tick);
            Timed("UI.VanillaBindings", UI.VanillaBindings.Tick);
            Timed("UI.CrashReports", UI.CrashReports.Tick);
            Timed("InventoryExt.ChestNames", InventoryExt.ChestNames.Tick);
            Timed("UI.ChestRename", UI.ChestRename.Tick);
            Timed("Server.Reports", Server.Reports.Tick);
            Timed("Events.PlayerEvents", Events.PlayerEvents.Tick);
            Timed("Server.BugReports", Server.BugReports.Tick);
            Timed("Server.ClientErrors", Server.ClientErrors.Tick);
            Timed("Server.ItemAudit", Server.ItemAudit.Tick);
            Timed("Server.Balance", Server.Balance.Tick);
            Timed("UI.BugReportWindow", UI.BugReportWindow.Tick);
            Timed("Social.Who", Social.Who.Tick);
            Timed("Server.RealmDigest", Server.RealmDigest.Tick);
            Timed("Social.DeathFeed", Social.DeathFeed.Tick);
            Timed("Social.Highlights", Social.Highlights.Tick);
            Timed("Pvp.PvpSystem", Pvp.PvpSystem.Tick);
            Timed("Pvp.PvpClient", Pvp.PvpSystem.ClientTick);
            Timed("Pvp.Duels", Pvp.Duels.Tick);
            Timed("Pvp.DuelClient", Pvp.DuelClient.Tick);
            Timed("Loot.LegendaryDrops", Loot.LegendaryDrops.Tick);
            Timed("Loot.ServerLoot", Loot.ServerLoot.Tick);
            Timed("Loot.Legendaries", Loot.Legendaries.Tick);
            Timed("Loot.Discovery", Loot.Discovery.Tick);
            Timed("Server.RealmRules", Server.RealmRules.Tick);
            Timed("Currency.CreatureCoins", Currency.CreatureCoins.Tick);
            Timed("Professions.CraftingPlus", Professions.CraftingPlus.Tick);
            Timed("Building.BuildQol", Building.BuildQol.Tick);
            Timed("Building.GhostBuild", Building.GhostBuildClient.Tick);
            Timed("Building.Blueprints", Building.BlueprintClient.Tick);
            Timed("Professions.FishingContest", Professions.FishingContest.Tick);
            Timed("Professions.FishingGameServer", Professions.FishingGameServer.Tick);
            Timed("Professions.Fishing", Professions.Fishing.ClientTick);
            Timed("QuickWins.ClientQol", QuickWins.ClientQol.Tick);
            Timed("Photo.PhotoMode", Photo.PhotoMode.Tick);
            Timed("Professions.FishingGame", Professions.FishingGame.ClientTick);
            Timed("InventoryExt.QuickStack", InventoryExt.QuickStack.Tick);
            Timed("InventoryExt.SharedChest", InventoryExt.SharedChest.Tick);
            Timed("QuickUi", QuickUi.QuickUiMod.Tick);
            // Both AntiCheat ticks run on the client, each under a label that names its method.
            // The ServerTick label here is Server.AntiCheat.ServerTick, while the server list uses
            // the plain Server.AntiCheat.
            Timed("Server.AntiCheat.ServerTick", Server.AntiCheat.ServerTick);
            Timed("Server.Identity.RealmIdentityClient", Server.Identity.RealmIdentityClient.Tick);
            Timed("Server.CharacterClient", Server.CharacterClient.Tick);
            Timed("Server.Visit.VisitClient", Server.Visit.VisitClient.Tick);
            Timed("Server.AntiCheat.ClientTick", Server.AntiCheat.ClientTick);
            Timed("CharacterSelectPanel", UI.CharacterSelectPanel.Tick);
            Timed("Social.MailServer", Social.MailServer.Tick);
            Timed("Social.AuctionServer", Social.AuctionServer.Tick);
            Timed("Social.NoticeBoardServer", Social.NoticeBoardServer.Tick);
            Timed("Social.TradeServer", Social.TradeServer.Tick);
            Timed("MiniGames.MiniGameServer", MiniGames.MiniGameServer.Tick);
            Timed("Social.FriendsServer", Social.FriendsServer.Tick);
            Timed("Social.DiscordLinkServer", Social.DiscordLinkServer.Tick);
            Timed("Social.DiscordLinkClient", Social.DiscordLinkClient.Tick);
            Timed("Social.DiscordPresence", Social.DiscordPresence.Tick);
            Timed("Social.LfgChannel.ServerTick", Social.LfgChannel.ServerTick);
            Timed("Social.ChatServer", Social.ChatServer.Tick);
            Timed("Social.ChatClient", Social.ChatClient.Tick);
            Timed("Server.PingProbe", Server.PingProbe.Tick);
            Timed("Classes.SharedBuffs", Classes.SharedBuffs.Tick);
            Timed("Classes.AllyBuffs", Classes.AllyBuffs.Tick);
            Timed("Classes.ThulVerses", Classes.ThulVerses.Tick);
            Timed("Social.StreamerMode", Social.StreamerMode.Tick);
            Timed("Social.VoiceChat", Social.VoiceChat.Tick);
            Timed("Classes.BuffDisplay", Classes.BuffDisplay.Tick);
            Timed("Guilds.GuildClient", Guilds.GuildClient.Tick);
            Timed("Guilds.GuildHallClient", Guilds.GuildHallClient.Tick);
            Timed("Guilds.GuildBankClient", Guilds.GuildBankClient.Tick);
            Timed("Bank.BankServer", Bank.BankServer.Tick);
            Timed("Progression.ProgressionKeys", Progression.ProgressionKeys.ServerTick);
            Timed("Progression.ProgressionKeys.Client", Progression.ProgressionKeys.ClientTick);
            Timed("World.CreatureAI", World.CreatureAI.Tick);
            Timed("Progression.DamageLedger", Progression.DamageLedger.Tick);
            Timed("Server.WorldIndex", Server.WorldIndex.Tick);
            Timed("Quests.BossAltars", Quests.BossAltars.ServerTick);
            Timed("Progression.ProgressionGuard", Progression.ProgressionGuard.Tick);
            Timed("Bank.BankClient", Bank.BankClient.Tick);
            Timed("Cosmetics.Transmog", Cosmetics.Transmog.Tick);
            Timed("UI.Mannequin", UI.Mannequin.Tick);
            Timed("TransmogPanel", UI.TransmogPanel.Tick);
            Timed("Loot.Reforge", Loot.Reforge.Tick);
            Timed("ProfessionTools", Professions.ProfessionTools.Tick);
            Timed("ReforgePanel", UI.ReforgePanel.Tick);
            Timed("RepairPanel", UI.RepairPanel.Tick);
            Timed("StandPicker", UI.StandPicker.Tick);
            Timed("BlueprintPanel", UI.BlueprintPanel.Tick);
            Timed("QuickWins.FurnaceWindow", QuickWins.FurnaceWindow.Tick);
            Timed("Loot.Binding", Loot.Binding.Tick);
            Timed("GuildPanel", UI.GuildPanel.Tick);
            Timed("Social.FriendsClient", Social.FriendsClient.Tick);
            Timed("FriendsPanel", UI.FriendsPanel.Tick);
            Timed("Server.GmClient", Server.GmClient.Tick);
            Timed("GmPanel", UI.GmPanel.Tick);
            Timed("Social.MailClient", Social.MailClient.Tick);
            Timed("Social.TradeClient", Social.TradeClient.Tick);
            Timed("MiniGames.MiniGameClient", MiniGames.MiniGameClient.Tick);
            Timed("Social.AuctionClient", Social.AuctionClient.Tick);
            Timed("Social.NoticeBoardClient", Social.NoticeBoardClient.Tick);
            Timed("Social.LfgChannel", Social.LfgChannel.Tick);
            Timed("MailPanel", UI.MailPanel.Tick);
            Timed("TradePanel", UI.TradePanel.Tick);
            Timed("DuelPopup", UI.DuelPopup.Tick);
            Timed("MiniGamesPanel", UI.MiniGamesPanel.Tick);
            Timed("AuctionPanel", UI.AuctionPanel.Tick);
            Timed("NoticeBoardPanel", UI.NoticeBoardPanel.Tick);
            Timed("ClassResource", Classes.ClassResource.Tick);
            Timed("LootWindow", Loot.LootWindow.Tick);
            Timed("LootRolls", Loot.LootRolls.Tick);
            Timed("MasterLoot", Loot.MasterLoot.Tick);
            Timed("SoftReserve", Loot.SoftReserve.Tick);
            Timed("LootPanel", UI.LootPanel.Tick);
            Timed("PartyFrame", UI.PartyFrame.Tick);
            Timed("RaidFrame", UI.RaidFrame.Tick);
            Timed("PartyPanel", UI.PartyPanel.Tick);
            Timed("MemberMenu", UI.MemberMenu.Tick);
            Timed("MasterLootWindow", UI.MasterLootWindow.Tick);
            Timed("InvitePopup", UI.InvitePopup.Tick);
            Timed("World.LogoutTimer", World.LogoutTimer.Tick);
            Timed("QuestDialog", UI.QuestDialog.Tick);
            Timed("VendorDialog", UI.VendorDialog.Tick);
            Timed("TraderMemorialDialog", UI.TraderMemorialDialog.Tick);
            Timed("CapitalProjectPanel", UI.CapitalProjectPanel.Tick);
            Timed("TrainerDialog", UI.TrainerDialog.Tick);
            Timed("FlightDialog", UI.FlightDialog.Tick);
            Timed("World.FlightServer", World.FlightServer.Tick);
            Timed("FerryDialog", UI.FerryDialog.Tick);
            Timed("World.FerryServer", World.FerryServer.Tick);
            Timed("World.FerryClient", World.FerryClient.Tick);
            Timed("World.FlightNodeServer", World.FlightNodeServer.Tick);
            Timed("World.FlightNodeClient", World.FlightNodeClient.Tick);
            // Same Camps label as in the server list, but this side times World.Camps.Tick.
            Timed("Camps", World.Camps.Tick);
            Timed("InventoryExt.WeaponSets", InventoryExt.WeaponSets.Tick);
            Timed("InventoryExt.InventoryLayout", InventoryExt.InventoryLayout.Tick);
            Timed("InventoryExt.BagMigration", InventoryExt.BagMigration.ServerTick);
            Timed("CharacterCreation", UI.CharacterCreation.Tick);
            Timed("RealmPanel", UI.RealmPanel.Tick);
            Timed("Territory.PartyRegistry", Territory.PartyRegistry.Tick);
            Timed("Territory.TerritoryClient", Territory.TerritoryClient.Tick);
            Timed("Territory.WardRecipe", Territory.WardRecipe.Tick);
            Timed("Territory.CampNoBuild", Territory.CampNoBuild.ServerTick);
            Timed("World.Roads.RoadNet", World.Roads.RoadNet.Tick);
            Timed("World.Roads.RoadDecor", World.Roads.RoadDecor.Tick);
            Timed("World.Roads.RoadBridges", World.Roads.RoadBridges.Tick);
            Timed("Map.RoadMap", Map.RoadMap.Tick);
            Timed("PortalPanel", UI.PortalPanel.Tick);
            Timed("WardPanel", UI.WardPanel.Tick);
            Timed("Map.MapOverlayClient", Map.MapOverlayClient.Tick);
            Timed("Map.MapWaypoint", Map.MapWaypoint.Tick);
            Timed("Map.MapPoi", Map.MapPoi.Tick);
            Timed("Map.MapGather", Map.MapGather.Tick);
            Timed("Map.PvpNoMap", Map.PvpNoMap.Tick);
            Timed("Map.InteriorBigMap", Map.InteriorBigMap.Tick);
            Timed("Map.MapBig", Map.MapBig.Tick);
            Timed("Map.VehicleAccessClient", Map.VehicleAccessClient.Tick);
            Timed("VehiclePanel", UI.VehiclePanel.Tick);
            Timed("Cosmetics.CosmeticsClient", Cosmetics.CosmeticsClient.Tick);
            Timed("Pets.PetServer", Pets.PetServer.Tick);
            Timed("Pets.PetClient", Pets.PetClient.Tick);
            Timed("Mounts.MountServer", Mounts.MountServer.Tick);
            Timed("Mounts.MountClient", Mounts.MountClient.Tick);
            Timed("RidingTrainerDialog", UI.RidingTrainerDialog.Tick);
            Timed("Sailing.SailingServer", Sailing.SailingServer.Tick);
            Timed("Sailing.ShipUpgradesServer", Sailing.ShipUpgrades.ServerTick);
            Timed("Sailing.SailingClient", Sailing.SailingClient.Tick);
            Timed("Sailing.ShipUpgrades", Sailing.ShipUpgrades.Tick);
            Timed("Puzzles.PuzzleServer", Puzzles.PuzzleServer.Tick);
            Timed("Puzzles.PuzzleBuilder", Puzzles.PuzzleBuilder.Tick);
            Timed("Puzzles.PuzzleClient", Puzzles.PuzzleClient.Tick);
            Timed("Puzzles.PuzzleThrowers", Puzzles.PuzzleThrowers.Tick);
            Timed("HarbourMasterDialog", UI.HarbourMasterDialog.Tick);
            Timed("ShipUpgradeDialog", UI.ShipUpgradeDialog.Tick);
            Timed("ShipHud", UI.ShipHud.Tick);
            Timed("CharacterMenu", UI.CharacterMenu.Tick);
            Timed("MasteryPanel", UI.MasteryPanel.Tick);
            Timed("SpellbookPanel", UI.SpellbookPanel.Tick);
            Timed("ClassTrainerDialog", UI.ClassTrainerDialog.Tick);
            Timed("Social.ItemLinks", Social.ItemLinks.Tick);
            Timed("UI.ChatWindow", UI.ChatWindow.Tick);
            Timed("UI.ChatNameMenu", UI.ChatNameMenu.Tick);
            Timed("UI.XpTrackMenu", UI.XpTrackMenu.Tick);
            Timed("Social.Inspect", Social.Inspect.Tick);
            Timed("Social.PlayerInteract", Social.PlayerInteract.Tick);
            Timed("InspectWindow", UI.InspectWindow.Tick);
            Timed("ItemTooltip", UI.ItemTooltip.Tick);
            Timed("Currency.NoCoins", Currency.NoCoins.Tick);
            Timed("UI.MmoControls", UI.MmoControls.Tick);
            Timed("WowHud.TargetTracker", WowHud.TargetTracker.Tick);
            Timed("Classes.Combat", Classes.Combat.Tick);
            Timed("Loot.Quivers", Loot.Quivers.Tick);
            Timed("Loot.Wands", Loot.Wands.Tick);
            Timed("Classes.AbilityRunner", Classes.AbilityRunner.Tick);
            Timed("Classes.FxLifetime", Classes.FxLifetime.Tick);
            Timed("Classes.SpellFx", Classes.SpellFx.Tick);
            Timed("World.DeathSystem", World.DeathSystem.Tick);
            Timed("World.Durability", World.Durability.Tick);
            Timed("World.TeleportGuard", World.TeleportGuard.Tick);
            Timed("World.Stuck", World.Stuck.Tick);
            Timed("QuickWins.Client", QuickWins.QuickWinsHub.ClientTick);
            // TeleportGuard runs twice per client frame: Tick earlier in the list, and TickLogin
            // here under its own label.
            Timed("World.TeleportGuard.Login", World.TeleportGuard.TickLogin);
            Timed("Classes.Proficiency", Classes.Proficiency.Tick);
            Timed("Loot.SlotRebalance", Loot.SlotRebalance.Tick);
            Timed("Cosmetics.CosmeticSlots", Cosmetics.CosmeticSlots.Tick);
            Timed("Classes.DualWield", Classes.DualWield.Tick);
            Timed("Professions.Consumables", Professions.Consumables.Tick);
            Timed("XpBar", UI.XpBar.Tick);
            Timed("WowHud.ActionBar", WowHud.ActionBar.Tick);
            Timed("UI.Pad.PadHud", UI.Pad.PadHud.Tick);
            Timed("WowHud.CastBar", WowHud.CastBar.Tick);
            Timed("GameMenu", UI.GameMenu.Tick);
            Timed("UiMode", UI.UiMode.Tick);
            Timed("SettingsPanel", UI.SettingsPanel.Tick);
            Timed("WowHud.PortraitCamera", WowHud.PortraitCamera.Tick);
            Timed("WowHud.VanillaHudHider", WowHud.VanillaHudHider.Tick);
            Timed("WowHud.UnitFrames", WowHud.UnitFrames.Tick);
            Timed("WowHud.CombatText", WowHud.CombatText.Tick);
            Timed("WowHud.Nameplates", WowHud.Nameplates.Tick);
            Timed("WowHud.Clock", WowHud.Clock.Tick);
            Timed("WowHud.PerfOverlay", WowHud.PerfOverlay.Tick);
            Timed("Map.Compass", Map.Compass.Tick);
            Timed("QuestTracker", UI.QuestTracker.Tick);
            Timed("QuestMarkers", UI.QuestMarkers.Tick);
            Timed("WelcomeWindow", UI.WelcomeWindow.Tick);
            Timed("Onboarding.FirstSteps", Onboarding.FirstSteps.Tick);
            Timed("GuidanceHud", UI.GuidanceHud.Tick);
            Timed("QuestManager", Quests.QuestManager.Tick);
            Timed("Quests.QuestObjects", Quests.QuestObjects.Tick);
            Timed("Quests.QuestGuards", Quests.QuestGuards.ServerTick);
            Timed("World.ApproachElites", World.ApproachElites.ServerTick);
            Timed("Quests.QuestRuns", Quests.QuestRuns.ServerTick);
            Timed("Quests.QuestRunClient", Quests.QuestRunClient.ClientTick);
            Timed("World.GuardServer", World.GuardServer.ServerTick);
            Timed("Npcs.Traders", Npcs.Traders.TraderHub.Tick);
            // One label covers two calls, the server tick first and then the client tick, so their
            // combined time lands in a single counter.
            Timed("Npcs.VanillaTraders", () => { Npcs.VanillaTraders.VanillaTraderServer.ServerTick(); Npcs.VanillaTraders.VanillaTraderClient.Tick(); });
            Timed("Humans.BanditCamps.Server", Humans.BanditCamps.ServerTick);
            Timed("Sailing.OceanFindServer", Sailing.OceanFindServer.Tick);
            Timed("Sailing.OceanFindClient", Sailing.OceanFindClient.Tick);
            Timed("WorldEvents.WorldEventServer", WorldEvents.WorldEventServer.Tick);
            Timed("WorldEvents.WorldEventClient", WorldEvents.WorldEventClient.Tick);
            Timed("Progression.LevelSync", Progression.LevelSync.ServerTick);
            Timed("Progression.LevelSyncClient", Progression.LevelSync.ClientTick);
            Timed("WorldEventTracker", UI.WorldEventTracker.Tick);
            Timed("Playtest", Playtest.GuidedPlaytest.Tick);
            Timed("PlaytestPanel", Playtest.PlaytestPanel.Tick);
            Timed("PlaytestGuide", Playtest.PlaytestGuide.Tick);
            Timed("PlaytestGuideHud", Playtest.PlaytestGuideHud.Tick);
            // Here the client tick runs before the server tick, the opposite order to the vanilla
            // traders above, and both share the PlaytestTours label.
            Timed("PlaytestTours", () => { Playtest.PlaytestTours.ClientTick(); Playtest.PlaytestTours.ServerTick(); });
            Timed("Server.ReputationServer", Server.ReputationServer.Tick);
            Timed("Mentor.MentorServer", Mentor.MentorServer.Tick);
            Timed("Mentor.MentorClient", Mentor.MentorClient.Tick);
            Timed("Progression.ReputationClient", Progression.ReputationClient.Tick);
            Timed("ReputationPanel", UI.ReputationPanel.Tick);
            Timed("Server.JournalServer", Server.JournalServer.Tick);
            Timed("Server.JournalClient", Server.JournalClient.Tick);
            Timed("JournalPanel", UI.JournalPanel.Tick);
            Timed("SagaPanel", UI.SagaPanel.Tick);
            Timed("Loot.QuestRewards", Loot.QuestRewards.Tick);
            Timed("Achievements", Progression.Achievements.Tick);
            Timed("AchievementToast", UI.AchievementToast.Tick);
            Timed("AwayCard", UI.AwayCard.Tick);
            Timed("Progression.AccountProgress", Progression.AccountProgress.ClientTick);
            Timed("Progression.Seen", Progression.Seen.Tick);
            Timed("AchievementsPanel", UI.AchievementsPanel.Tick);
            Timed("SkillsPanel", UI.SkillsPanel.Tick);
            Timed("StatisticsPage", UI.StatisticsPage.Tick);
            Timed("Progression.PlayStats", Progression.PlayStats.Tick);
            Timed("DebugInspector", UI.DebugInspector.Tick);
            Timed("AdventureGuidePanel", UI.AdventureGuidePanel.Tick);
            Timed("CalendarPanel", UI.CalendarPanel.Tick);
            Timed("NpcSpawner", Npcs.NpcSpawner.Tick);
            Timed("NpcLife", Npcs.NpcLife.Tick);
            Timed("PlayerModelNpc", Npcs.PlayerModelNpc.Tick);
            // DungeonDirector, Mythic and DungeonClient appear only in the client list;
            // DungeonServer, EntranceClearing, DungeonBuilt and DungeonEntrances run in both
            // roles.
            Timed("DungeonDirector", World.DungeonDirector.Tick);
            Timed("Dungeons.DungeonServer", Dungeons.DungeonServer.Tick);
            Timed("Server.KillVerify", Server.KillVerify.Tick);
            Timed("World.AffixServer", World.AffixServer.Tick);
            Timed("World.AffixClient", World.AffixClient.Tick);
            Timed("World.BossMechanics", World.BossMechanics.Tick);
            Timed("World.BossMechanicsClient", World.BossMechanicsClient.Tick);
            Timed("Dungeons.Mythic", Dungeons.Mythic.Tick);
            Timed("Dungeons.EntranceClearing", Dungeons.EntranceClearing.Tick);
            Timed("Dungeons.DungeonClient", Dungeons.DungeonClient.Tick);
            Timed("Dungeons.DungeonBuilt", Dungeons.DungeonBuilt.Tick);
            Timed("Dungeons.DungeonEntrances", Dungeons.DungeonEntrances.Tick);
            Timed("Raids.RaidServer", Raids.RaidServer.Tick);
            Timed("Raids.RaidClient", Raids.RaidClient.Tick);
            Timed("Battlegrounds.BgServer", Battlegrounds.BgServer.Tick);
            Timed("Battlegrounds.BgClient", Battlegrounds.BgClient.Tick);
            Timed("BattlegroundPanel", UI.BattlegroundPanel.Tick);
            Timed("BattlegroundHud", UI.BattlegroundHud.Tick);
            Timed("Finder.FinderServer", Finder.FinderServer.Tick);
            Timed("Finder.FinderClient", Finder.FinderClient.Tick);
            Timed("FinderPanel", UI.FinderPanel.Tick);
            Timed("FinderHud", UI.FinderHud.Tick);
            // Last phase of the client frame; after it, control returns to Update, which adds
            // modTick.
            Timed("UnwardedWarning", Building.UnwardedWarning.Tick);
        }

        // One phase, timed: its time lands in a per-name counter, and on sampled server
        // frames its heap growth lands in a second one.
        private static void Timed(string name, System.Action tick)
        {
            // With timing off, the phase runs bare: no timestamp, no lookup and no counter. A
            // client with the bridge disabled pays nothing extra per phase.
            if (!_timeTicks)
            {
                tick();
                return;
            }
            // The start timestamp is taken before the heap reading, so on sampled frames the
            // GetTotalMemory call counts toward the phase's own time.
            long before = System.Diagnostics.Stopwatch.GetTimestamp();
            long alloc = _sampleHeap ? System.GC.GetTotalMemory(false) : 0;
            tick();
            // The lookup comes after the phase has run but before elapsed is computed. On the
            // first call for a label, the two Get calls that create the entry therefore fall
            // inside that call's measured time.
            if (!TimedCounters.TryGetValue(name, out var entry))
            {
                entry = TimedCounters[name] = new TimedEntry {
                    Counter = Server.ServerPerf.Get("tick:" + name),
                    Sys = Server.Prof.Get("tick:" + name)
                };
            }
            // Converts Stopwatch ticks to milliseconds. With a Frequency of 10,000,000 per second,
            // 25,000 elapsed ticks give 25,000 × 1000 / 10,000,000 = 2.5 ms. Prof.Record receives
            // the raw tick count, not the milliseconds.
            long elapsed = System.Diagnostics.Stopwatch.GetTimestamp() - before;
            double ms = elapsed * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // The Add happens under a lock on the counter object itself, so any other code that
            // locks the same counter never sees a half-done update.
            lock (entry.Counter) entry.Counter.Add(ms);
            Server.Prof.Record(entry.Sys, elapsed);
            if (!_sampleHeap) return;
            // GetTotalMemory(false) does not force a collection, so the difference is net growth
            // across the phase. A negative value means memory was reclaimed meanwhile, and that
            // sample is dropped; zero is still recorded.
            long grew = System.GC.GetTotalMemory(false) - alloc;
            if (grew < 0) return;
            // Heap counters are created on the first kept sample for a label, under allocKB: plus
            // the label, separate from the tick: time counter. Bytes become kilobytes, so 51,200
            // bytes are recorded as 50.
            if (!AllocCounters.TryGetValue(name, out var counter))
                AllocCounters[name] = counter = Server.ServerPerf.Get("allocKB:" + name);
            lock (counter) counter.Add(grew / 1024.0);
        }

        /// <summary>
        /// Runs after every Update in the frame. There is no role check here, so these seven phases
        /// also run in the server role, using the timing flags set by this frame's Update.
        /// </summary>
        private void LateUpdate()
        {
            // The late. prefix keeps these counters apart from Update phases of the same class:
            // VanillaHudHider's Tick records under tick:WowHud.VanillaHudHider, while its LateTick
            // records under tick:late.VanillaHudHider.
            Timed("late.VanillaHudHider", WowHud.VanillaHudHider.LateTick);
            Timed("late.InteriorMap", Map.InteriorMap.LateTick);
            Timed("late.RoundMinimap", Map.RoundMinimap.LateTick);
            Timed("late.HudAvoid", WowHud.HudAvoid.LateTick);
            Timed("late.ChatLayout", UI.ChatLayout.LateTick);
            Timed("late.BagLayout", UI.BagLayout.LateTick);
            Timed("late.ScreenGuard", UI.ScreenGuard.LateTick);
        }

        /// <summary>
        /// Undoes Awake's startup in reverse order of effect: it stops the test bridge started
        /// during configuration, then removes the patches applied after it.
        /// </summary>
        private void OnDestroy()
        {
            Automation.TestBridge.Stop();
            _harmony?.UnpatchAll(Guid);
        }
    }
}
