using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.World;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Progression
{
    // Gear, ammo and food have a level: it comes from the tier of the material
    // it is made of, read from progression.json, or from an explicit entry in
    // itemLevels for drops and boss gear. The character that uses it is held
    // to it: equipping and eating are refused below the level, worn pieces are
    // rechecked about once a second, and saves that break any of this are
    // refused.
    [HarmonyPatch]
    public static class ProgressionGuard
    {
        internal static ConfigEntry<bool> RequiredLevels;
        internal static ConfigEntry<int> RequiredLevelGrace;
        internal static ConfigEntry<int> FreeTier;
        internal static ConfigEntry<bool> GateConsumables;
        internal static ConfigEntry<int> PartyXpFullGap;
        internal static ConfigEntry<float> PartyXpLossPerLevel;
        internal static ConfigEntry<int> PartyQuestMaxGap;
        internal static ConfigEntry<float> MinGroupDamageShare;
        internal static ConfigEntry<bool> NoRewardsFromCheated;
        internal static ConfigEntry<bool> SaveCheck;

        public static bool TestStrictCheated;

        public static void Bind(ConfigFile config)
        {
            RequiredLevels = ServerConfig.Bind(config, "Progression", "RequiredLevels", true,
                "Gear, ammo and food have a required level from their tier (zone start minus RequiredLevelGrace): shown in tooltips, enforced on equip and eat, checked in saves");
            RequiredLevelGrace = ServerConfig.Bind(config, "Progression", "RequiredLevelGrace", 2,
                "How many levels before a zone starts its gear can be used (Black Forest starts at 10: its gear needs level 8)");
            FreeTier = ServerConfig.Bind(config, "Progression", "FreeTier", 0,
                "Gear tiers up to this one have no required level (0 = Meadows)");
            GateConsumables = ServerConfig.Bind(config, "Progression", "GateConsumables", true,
                "Food, meads and elixirs need the level of their tier too");
            PartyXpFullGap = ServerConfig.Bind(config, "Progression", "PartyXpFullGap", 5,
                "Party kill XP is full while you are at most this many levels below the highest member nearby");
            PartyXpLossPerLevel = ServerConfig.Bind(config, "Progression", "PartyXpLossPerLevel", 0.15f,
                "Share of kill XP lost per level of gap beyond PartyXpFullGap (0.15: 25% left at a 10-level gap, none from 12)");
            PartyQuestMaxGap = ServerConfig.Bind(config, "Progression", "PartyQuestMaxGap", 15,
                "Party members more than this many levels below the highest member nearby get no quest kills from the group (0 = no limit)");
            MinGroupDamageShare = ServerConfig.Bind(config, "Progression", "MinGroupDamageShare", 0.5f,
                "XP, gold and loot from a kill need the killer's group to have done at least this share of the damage (players outside the group, traps, turrets and tamed animals count against it). In a crowd less: 1 / the player groups that each did 5%+, none for the group that did the most");
            NoRewardsFromCheated = ServerConfig.Bind(config, "Progression", "NoRewardsFromCheated", true,
                "No XP, gold, loot or quest credit from creatures Valheim marked as cheated (spawned with the console, or hit in god/ghost mode or debug flight)");
            SaveCheck = ServerConfig.Bind(config, "Progression", "SaveCheck", true,
                "The server refuses saves that wear gear or ate food above the character's level, or handed in quests above it");
            // Boss keys and the damage ledger have their own settings
            ProgressionKeys.Bind(config);
            DamageLedger.Bind(config);
        }


        private static readonly Dictionary<string, int> MaterialTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> ItemLevelOverride = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> TierCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> PrefabOfShared = new Dictionary<ItemDrop.ItemData.SharedData, string>();
        /// <summary>
        /// -1 never equals a count, so the first call always builds the map.
        /// </summary>
        private static int _sharedBuiltFor = -1;

        public static void Load(string path)
        {
            try
            {
                // A missing file keeps whatever tables were loaded before.
                if (!DataFiles.Exists(path)) { Plugin.Log.LogWarning("Progression gates: " + path + " not found"); return; }
                JObject json = JObject.Parse(DataFiles.Text(path));
                MaterialTier.Clear();
                ItemLevelOverride.Clear();
                if (json["materialTiers"] is JObject byTier)
                {
                    foreach (var p in byTier)
                        if (int.TryParse(p.Key, out int tier)) foreach (var l in p.Value) MaterialTier[(string)l] = tier;
                }
                if (json["itemLevels"] is JObject overrides)
                    foreach (var p in overrides)
                    {
                        try { ItemLevelOverride[p.Key] = (int)p.Value; }
                        catch (Exception e) { Plugin.Log.LogWarning("Progression gates: item level of " + p.Key + " skipped: " + e.Message); }
                    }
                ProgressionKeys.LoadBosses(json["bosses"] as JArray);
                ProgressionGates.Load(json);
                WorldKeys.LoadNames(json["worldKeysOff"] as JArray);
                // Tiers may have changed, so cached answers from the old tables are dropped.
                TierCache.Clear();
                PrefabTierCache.Clear();
                Plugin.Log.LogInfo($"Progression gates: {MaterialTier.Count} materials, {ItemLevelOverride.Count} item levels");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not load progression gates from " + path + ": " + e.Message); }
        }

        // Jewelry is equipable but not weapon/armor: it is gated like any
        // other gear.
        public static bool IsGated(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            if (Jewelry.IsJewelry(item)) return true;
            // Bags are never level-gated here.
            if (Bags.IsBag(item)) return false;   // its own is enough
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // The fishing rod is a tool, everyone has one
                    return item.m_shared.m_skillType != Skills.SkillType.Fishing;
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Before Bind, consumables are gated. Only ones that feed or apply a status
                    // effect count.
                    return GateConsumables == null || GateConsumables.Value
                        ? item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f
                          || item.m_shared.m_consumeStatusEffect != null
                        : false;
                default:
                    return false;
            }
        }

        // A level override of 0 or less means always usable
        internal static bool NeverRestricted(string prefab)
        {
            // A prefab with no override returns false.
            return ItemLevelOverride.TryGetValue(prefab, out int l) && l <= 0;
        }

        internal static string PrefabOf(ItemDrop.ItemData item)
        {
            // The drop prefab's name is preferred over any lookup.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (ObjectDB.instance != null && item.m_shared != null)
            {
                // Memo per ObjectDB count: PrefabOf runs for every inventory
                // item on every check, scanning all item prefabs per call is
                // too slow
                if (_sharedBuiltFor != ObjectDB.instance.m_items.Count)
                {
                    PrefabOfShared.Clear();
                    foreach (var go in ObjectDB.instance.m_items)
                    {
                        var d = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (d != null && d.m_itemData.m_shared != null) PrefabOfShared[d.m_itemData.m_shared] = go.name;
                    }
                    _sharedBuiltFor = ObjectDB.instance.m_items.Count;
                }
                if (PrefabOfShared.TryGetValue(item.m_shared, out string name)) return name;
            }
            // Last resort: when no prefab matches, the shared name itself becomes the lookup key
            // for overrides and caches.
            var prefab = ObjectDB.instance?.GetItemPrefab(item.m_shared.m_name);
            return prefab != null ? prefab.name : item.m_shared.m_name;
        }

        // A piece's tier: whatever it can reach through its recipe (its
        // material, or what it can be made from), else where it drops, as a
        // tier the starting zones turn into a level
        public static int TierOf(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            int stored = 0;
            bool hasStored = item.m_customData.TryGetValue("ValheimMMO.Tier", out string s) && int.TryParse(s, out stored);
            // Jewelry takes the tier it was rolled at: re-running the recipe
            // scan would undo that
            if (hasStored && Jewelry.IsJewelry(item)) return Mathf.Clamp(stored, 0, Zones.TierCount - 1);
            int derived = BaseTier(item);
            if (!hasStored) return derived;
            // The stored tier is what item levels were displayed with: an item
            // never drops below it.
            return Mathf.Clamp(Mathf.Max(stored, derived), 0, Zones.TierCount - 1);
        }
        private static int BaseTier(ItemDrop.ItemData item)
        {
            string prefab = PrefabOf(item);
            if (TierCache.TryGetValue(prefab, out int cached)) return cached;
            int tier = TierOfPrefab(prefab, 0);
            if (tier < 0)
            {
                // No recipe, no material, no conversion from a material: a drop
                // or boss piece, estimated by the loot roller
                if (item.IsWeapon() || item.IsEquipable()) tier = LootRoller.EstimateTier(item);
            }
            tier = Mathf.Clamp(Mathf.Max(0, tier), 0, Zones.TierCount - 1);
            // Cache only against a fully-ready DB: at the title screen the
            // scan sees an empty DB
            if (ObjectDB.instance != null && ZNetScene.instance != null) TierCache[prefab] = tier;
            return tier;
        }

        // -1 until something proves an origin: the prefab being a material,
        // a requirement of its recipe, or an item a station converts into it
        private static readonly Dictionary<string, int> PrefabTierCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Materials answer at once; recipes and conversions are followed at
        // most five steps deep
        private static int TierOfPrefab(string prefab, int depth)
        {
            if (MaterialTier.TryGetValue(prefab, out int materialTier)) return materialTier;
            // The material lookup above runs before this limit, so a material is still found at
            // depth 5. Only further recipe or conversion hops stop there, which also ends loops
            // where recipes or conversions lead back to themselves.
            if (depth > 4 || ObjectDB.instance == null) return -1;
            if (PrefabTierCache.TryGetValue(prefab, out int cachedPrefabTier)) return cachedPrefabTier;
            int tier = RecipeTier(prefab, depth);
            // Without the scene, Conversions() is empty, so a -1 here may be premature: it is
            // cached only once the scene exists.
            if (ZNetScene.instance != null) PrefabTierCache[prefab] = tier;
            return tier;
        }
        private static int RecipeTier(string prefab, int depth)
        {
            int tier = -1;
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                // Every recipe producing this prefab counts, and the highest requirement tier
                // wins.
                if (recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != prefab) continue;
                if (recipe.m_resources == null) continue;
                // Upgrader requirements do not make a piece its tier
                foreach (var req in recipe.m_resources)
                {
                    // The match is an ordinal, case-sensitive prefix test on the prefab name.
                    if (req == null || req.m_resItem == null || req.m_resItem.gameObject.name.StartsWith("Upgrader", StringComparison.Ordinal)) continue;
                    tier = Mathf.Max(tier, TierOfPrefab(req.m_resItem.gameObject.name, depth + 1));
                }
            }
            // No recipe answer: whatever a station turns into THIS is as much
            // of an origin as a material
            if (tier < 0 && Conversions().TryGetValue(prefab, out var sources))
                foreach (var source in sources) tier = Mathf.Max(tier, TierOfPrefab(source, depth + 1));
            return tier;
        }

        // Result prefab -> source prefabs, over every fermenter, cooking
        // station and smelter: built once the prefab list is there
        private static Dictionary<string, List<string>> _conversions;
        private static Dictionary<string, List<string>> Conversions()
        {
            if (_conversions != null) return _conversions;
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Returned without being stored, so a call after the scene loads still builds the real
            // map.
            if (ZNetScene.instance == null) return map;
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                var f = go.GetComponent<Fermenter>();
                if (f != null) foreach (var c in f.m_conversion) Add(c.m_from, c.m_to, map);
                var cs = go.GetComponent<CookingStation>();
                if (cs != null) foreach (var c in cs.m_conversion) Add(c.m_from, c.m_to, map);
                var s = go.GetComponent<Smelter>();
                if (s != null) foreach (var c in s.m_conversion) Add(c.m_from, c.m_to, map);
            }
            return _conversions = map;
        }
        private static void Add(ItemDrop from, ItemDrop to, Dictionary<string, List<string>> map)
        {
            if (from == null || to == null) return;
            if (!map.TryGetValue(to.gameObject.name, out var l)) map[to.gameObject.name] = l = new List<string>();
            if (!l.Contains(from.gameObject.name)) l.Add(from.gameObject.name);
        }

        public static int RequiredLevel(ItemDrop.ItemData item)
        {
            // Before Bind, RequiredLevels is null and levels are enforced.
            if (RequiredLevels != null && !RequiredLevels.Value) return 1;
            if (!IsGated(item)) return 1;
            // An explicit override sets it alone: no grace offset
            if (ItemLevelOverride.TryGetValue(PrefabOf(item), out int overridden)) return UnityEngine.Mathf.Max(1, overridden);
            int tier = TierOf(item);
            // With FreeTier 0, tier 0 items and items of unknown origin need only level 1.
            if (tier <= (FreeTier?.Value ?? 0)) return 1;
            // Worked example: a zone whose Min is 10 with the default grace of 2 gives level 8. A
            // first zone starting at level 1 would give -1, so the Max keeps every answer at 1 or
            // more.
            return Mathf.Max(1, Zones.All[tier].Min - (RequiredLevelGrace?.Value ?? 2));
        }

        public static int LevelOf(Player p) { return p != null ? ProgressionData.Get(p).Level : 1; }

        // Gear of a zone that is not open yet cannot be used at all,
        // whatever the level.
        public static Zones.Zone ClosedZone(ItemDrop.ItemData item)
        {
            if (item == null || !IsGated(item) || OpenZones.All) return null;
            int tier = TierOf(item);
            // Above the highest open tier. If no zone has this tier, the result is null, and the
            // item counts as open.
            if (tier <= LootRoller.MaxOpenTier) return null;
            return Zones.All.FirstOrDefault(z => z.Tier == tier);
        }

        public static bool CanUse(Player p, ItemDrop.ItemData item)
        {
            // Dev mode: the client is left alone
            if (Server.GmClient.Mine) return true;
            // Unlike AllowEquip, this does not consult ProgressionData.Loading.
            return RequiredLevel(item) <= LevelOf(p) && ProgressionGates.MissingKey(p, item) == null && ClosedZone(item) == null;
        }

        // Equipping and eating are refused with a message (throttled: the
        // GUI can retry while somebody holds the click)
        private static float _nextMessage;
        private static string _lastMessage;

        private static float _nextCheck;

        private static float _nextNote;

        internal static void Say(Player p, string text)
        {
            // Only a repeat of the same text is held back for 1.5 s; a different text shows at
            // once and resets the timer.
            if (p == null || (text == _lastMessage && Time.time < _nextMessage)) return;
            _lastMessage = text; _nextMessage = Time.time + 1.5f;
            p.Message(MessageHud.MessageType.Center, text);
        }
        private static void Refuse(Player p, ItemDrop.ItemData item, string verb)
        {
            Say(p, "You must be level " + RequiredLevel(item) + " to " + verb + " " + Localization.instance.Localize(item.m_shared.m_name));
        }

        // Every way into a slot passes through here (inventory grid,
        // hotbar, the custom character window)
        public static bool AllowEquip(Player p, ItemDrop.ItemData item)
        {
            // A dev-mode client wears whatever the server gave it
            if (p == null || item == null || Server.GmClient.Mine) return true;
            if (LevelGateRule.Blocks(RequiredLevel(item), LevelOf(p), ProgressionData.Loading))
            { Refuse(p, item, "use"); return false; }
            Zones.Zone closed = ClosedZone(item);
            if (closed != null)
            {
                Say(p, Localization.instance.Localize(item.m_shared.m_name) + " is " + closed.Name + " gear: it can be used when the " + closed.Name + " opens");
                return false;
            }
            string key = ProgressionGates.MissingKey(p, item);   // trophy or global key
            if (key == null) return true;
            Say(p, ProgressionGates.RequiresText(key));
            return false;
        }


        // Every swap (ready in hand, sets, quick use, equipment slot) lands here
        // eventually
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player is checked
            if (!(__instance is Player p)) return true;
            // Other characters' equips pass untouched here.
            if (p != Player.m_localPlayer) return true;
            if (AllowEquip(p, item)) return true;
            // Returning false skips the engine's EquipItem, so the refusal is its result.
            __result = false;
            return false;
        }

        // The character menu's own slot click
        [HarmonyPatch(typeof(UI.CharacterMenu), nameof(UI.CharacterMenu.Equip)), HarmonyPrefix]
        private static bool CharacterMenu_Equip(Player p, ItemDrop.ItemData item)
        {
            if (item == null) return true;
            return AllowEquip(p, item);
        }

        [HarmonyPatch(typeof(WeaponSets), nameof(WeaponSets.Assign)), HarmonyPrefix]
        private static bool WeaponSets_Assign(Player p, ItemDrop.ItemData item)
        {
            if (item == null) return true;
            return AllowEquip(p, item);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem)), HarmonyPrefix]
        private static bool Player_CanConsumeItem(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only the local player's eating is refused; other characters pass through.
            if (__instance != Player.m_localPlayer || item == null || CanUse(__instance, item)) return true;
            Zones.Zone closed = ClosedZone(item);
            if (RequiredLevel(item) > LevelOf(__instance)) Refuse(__instance, item, "consume");
            else if (closed != null) Say(__instance, Localization.instance.Localize(item.m_shared.m_name) + " can be used when the " + closed.Name + " opens");
            else Say(__instance, ProgressionGates.RequiresText(ProgressionGates.MissingKey(__instance, item)));
            __result = false;
            return false;
        }

        // Ammo: the engine takes the first matching stack; one above the
        // level is replaced by the first usable one in grid order
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem)), HarmonyPostfix]
        private static void Inventory_GetAmmoItem(Inventory __instance, string ammoName, string matchPrefabName,
            ref ItemDrop.ItemData __result)
        {
            Player p = Player.m_localPlayer;
            // The engine's pick is kept when usable, and other inventories are left alone.
            if (__result == null || p == null || __instance != p.GetInventory() || CanUse(p, __result)) return;
            // First usable item in grid order; nothing usable left: none
            ItemDrop.ItemData keep = null;
            int best = int.MaxValue;   // earliest grid position
            foreach (var it in __instance.GetAllItems())
            {
                // Consumables with a matching ammo type are candidates too.
                if (it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable
                    && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) continue;
                if (it.m_shared.m_ammoType != ammoName) continue;
                // A null matchPrefabName accepts any prefab of the ammo type.
                if (matchPrefabName != null && (it.m_dropPrefab == null || it.m_dropPrefab.name != matchPrefabName)) continue;
                if (CanUse(p, it))
                {
                    // Row-major position: in a grid 8 wide, (x 3, y 1) is 11, which comes before
                    // (x 0, y 2) at 16.
                    int p2 = it.m_gridPos.y * __instance.GetWidth() + it.m_gridPos.x;
                    if (p2 < best) { keep = it; best = p2; }
                }
            }
            // Null when nothing usable matches, so no ammo is used at all.
            __result = keep;
        }

        // Tooltips show the required level, the missing gate and a closed zone
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            if (item == null) return;
            int required = RequiredLevel(item);
            if (required > 1)
            {
                Player me = Player.m_localPlayer;
                // Without a local player, the line shows as met.
                bool ok = me == null || LevelOf(me) >= required;
                __result += "\n" + (ok ? "<color=#ffffff>Requires level " + required + "</color>"
                                       : "<color=#ff6060>Requires level " + required + "</color>");
            }
            string gate = ProgressionGates.TooltipLine(item);
            if (gate != null) __result += "\n" + gate;
            Zones.Zone closed = ClosedZone(item);
            if (closed != null) __result += "\n<color=#ff6060>Usable when the " + closed.Name + " opens</color>";
        }

        // Anything the character may not use gets unequipped: equipped
        // items, jewelry and weapon sets, checked about once a second
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Time.time < _nextCheck || p.GetInventory() == null
                || ProgressionData.Loading) return;
            // The next check is scheduled before the work, so it stays about one second apart even
            // if the work below throws.
            _nextCheck = Time.time + 1f;
            ProgressionGates.Tick(p);
            bool grade = RequiredLevels == null || RequiredLevels.Value;
            int level = LevelOf(p);
            // ToList takes a snapshot, because unequipping and removing from sets changes the
            // flags this filter reads.
            foreach (var it in p.GetInventory().GetAllItems().Where(i => i.m_equipped || LootRoller.IsJewelryEquipped(i) || WeaponSets.InSet(i)).ToList())
            {
                // With RequiredLevels off, only keys and closed zones can still unequip a piece.
                int required = grade ? RequiredLevel(it) : 1;
                string missing = ProgressionGates.MissingKey(p, it);
                Zones.Zone closed = ClosedZone(it);
                if (required <= level && missing == null && closed == null) continue;
                // Dev mode: whatever the server gave stays in the slot
                if (Server.GmClient.Mine) continue;
                string name = Localization.instance.Localize(it.m_shared.m_name);
                WeaponSets.Remove(p, it);
                it.m_customData.Remove("ValheimMMO.JewelrySlot");   // takes jewelry out of its slot
                if (it.m_equipped) p.UnequipItem(it, false);
                // Stats are invalidated after each removal so the next read sees the lighter
                // loadout.
                Stats.StatCalculator.Invalidate();
                // Only one reason is shown, in this order: level, then closed zone, then missing
                // key.
                p.Message(MessageHud.MessageType.TopLeft,
                    required > level ? name + " needs level " + required + ": unequipped"
                    : closed != null ? name + " is " + closed.Name + " gear, usable when the " + closed.Name + " opens: unequipped"
                    : name + " requires defeating " + ProgressionGates.BossTitle(missing) + ": unequipped");
            }
        }


        // Party kills: XP follows the level gap. Full while you are
        // close to the strongest member nearby, then fewer percent per
        // level beyond that (configurable): a lowbie sharing with a
        // highbie gets crumbs instead of half the kill.
        public static float PartyXpFactor(int myLevel, int highestNearby)
        {
            int gap = highestNearby - myLevel;
            int full = PartyXpFullGap?.Value ?? 5;
            if (gap <= full) return 1f;
            return UnityEngine.Mathf.Clamp01(1f - (gap - full) * (PartyXpLossPerLevel?.Value ?? 0.15f));
        }

        // Quests ride the kill too: crediting a party member who could not
        // have soloed the mob is how lowbies ride highbie "boss" quests
        public static bool PartyQuestCredit(int myLevel, int highestNearby)
        {
            int gap = PartyQuestMaxGap?.Value ?? 15;
            // A setting of 0 or less means no limit. With 15, level 30 next to 45 still gets
            // credit, and next to 46 does not.
            return gap <= 0 || highestNearby - myLevel <= gap;
        }

        // Creatures Valheim marked as cheated give nothing
        public static bool CheatedGivesNothing(bool cheated)
        {
            return cheated && (NoRewardsFromCheated?.Value ?? true)
                // Tests kill creatures through the console, which Valheim also
                // flags cheated: under the test bridge this only applies when
                // switched on
                && (!Automation.TestBridge.Enabled || TestStrictCheated);
        }
        // Creatures of a locked zone and cheated creatures drop nothing
        public static bool DropsNothing(Character c) { return c != null && (ClosedZoneCreatures.IsLocked(c) || CheatedGivesNothing(DamageLedger.IsCheated(c))); }

        // The group that did the kill must have done at least the configured
        // share of the damage: others can't leech XP/loot/quests off one
        // friend's kill any more. Returns the reason for a chat note.
        public static string DenyRewards(KillInfo info, out bool questToo)
        {
            questToo = false;
            // Only cheating also takes quest credit; a low group share leaves questToo false.
            if (CheatedGivesNothing(info.Cheated)) { questToo = true; return "This creature was fought with cheats: no rewards"; }
            if (!GroupQualifies(info))
                return $"Others did most of the damage ({info.GroupShare * 100f:0}% was yours): no XP, gold or loot";
            return null;
        }

        // The killer's group share must have reached what it needed: the
        // fixed share, or less when the kill says less was needed.
        public static float MinShare => UnityEngine.Mathf.Clamp01(MinGroupDamageShare?.Value ?? 0.5f);
        public static bool GroupQualifies(KillInfo info)
        {
            // A negative share means nothing was measured, and the kill is let through.
            if (info.GroupShare < 0f) return true;   // nothing measured
            // ShareNeeded is what the group really had to reach (less than
            // the configured share when there was nobody to steal from)
            float needed = info.ShareNeeded >= 0f ? UnityEngine.Mathf.Min(info.ShareNeeded, MinShare) : MinShare;
            // The 0.0001 slack lets a share that lands exactly on the threshold pass despite float
            // rounding. A share of 0 never qualifies, even when nothing was needed.
            return info.GroupShare > 0f && info.GroupShare >= needed - 0.0001f;
        }

        // The strongest level among the nearby party members, the caller
        // included
        public static int HighestNearby(Player me, System.Collections.Generic.IEnumerable<long> nearbyPeers)
        {
            // Starting from the caller's own level keeps the result at least that level. With no
            // peers the gap is 0, so full XP.
            int high = LevelOf(me);
            foreach (long peer in nearbyPeers)
                if (Party.PartyManager.Status.TryGetValue(peer, out var st) && LevelSync.PartyLevel(peer, st.Level) > high) high = LevelSync.PartyLevel(peer, st.Level);
            return high;
        }

        // A note for the player, at most every 20 seconds
        public static void Note(Player p, string text)
        {
            // One timer serves every note: a note inside the 20 s window is dropped, not queued.
            if (p == null || Time.time < _nextNote) return;
            _nextNote = Time.time + 20f;
            p.Message(MessageHud.MessageType.TopLeft, text);
        }


        // Armor weights: plate is learned by quest; heavier class armor stays
        // blocked until the quest flag is in the save (see ArmorWeights.PlateLearned)
        public static string ArmorProblem(Server.SaveSummary before,
                                                   Server.SaveSummary now)
        {
            if (!Classes.ArmorWeights.Enabled) return null;
            var classDef = string.IsNullOrEmpty(now.ClassId) ? null : Classes.ClassRegistry.Get(now.ClassId);
            bool plate = Classes.ArmorWeights.PlateLearned(now.Custom);
            // Learning plate raises what the character may wear; the flag must then
            // be backed by a class quest (cw_plate / cg_plate) — not armor class alone.
            if (plate && !Classes.ArmorWeights.PlateLearned(before.Custom))
            {
                if (classDef == null || !Classes.ArmorWeights.Allows(classDef, Classes.ArmorWeight.Plate))
                    return "learned plate armor as a " + now.ClassId;
                if (!now.QuestsDone.Contains("cw_plate") && !now.QuestsDone.Contains("cg_plate"))
                    return "learned plate armor without the class quest";
            }
            if (classDef == null) return null;
            // Pieces already worn in the previous save, matched by signature, are not held against
            // the new rules.
            var wasWorn = new HashSet<string>(before.Equipped.Select(Reforge.Signature));
            foreach (var it in now.Equipped)
                if (Classes.ArmorWeights.Blocks(classDef, it, plate) && !wasWorn.Contains(Reforge.Signature(it)))
                    return "wears " + PrefabOf(it) + " (" + Classes.ArmorWeights.Name(Classes.ArmorWeights.Of(it)) + " armor"
                        + (Classes.ArmorWeights.Allows(classDef, Classes.ArmorWeights.Of(it)) ? ", plate not learned" : "")
                        + ") as a " + classDef.Id;
            return null;
        }

        // The server's check of a saved character against the one before:
        // returns why it is refused, or null
        public static string CheckSave(Server.SaveSummary before,
                                                Server.SaveSummary now)
        {
            // A null entry (not bound) counts as switched on, as with the other settings.
            if (SaveCheck != null && !SaveCheck.Value) return null;
            if (RequiredLevels == null || RequiredLevels.Value)
            {
                foreach (var it in now.Equipped)
                {
                    int required = RequiredLevel(it);
                    // The first offending piece ends the check, so one reason is reported.
                    if (required > now.Level) return "wears " + PrefabOf(it) + " (needs level " + required + ") at level " + now.Level;
                }
                // Only foods new since the earlier save are checked. Foods already eaten are not
                // checked again after a level loss.
                foreach (string food in now.Foods.Where(f => !before.Foods.Contains(f)))
                {
                    // A temporary item is built just to read its required level; an unknown food
                    // name yields null and is skipped.
                    var prefab = ItemCodec.NewItem(food, 1, 1);
                    if (prefab != null)
                    {
                        int required = RequiredLevel(prefab);
                        if (required > now.Level) return "ate " + food + " (needs level " + required + ") at level " + now.Level;
                    }
                }
            }
            string armor = ArmorProblem(before, now);
            if (armor != null) return armor;
            // Profession ranks are checked outside test runs
            if (!Automation.TestBridge.Enabled)
            {
                string professionProblem = Professions.ProfessionRanks.CheckSave(before, now);
                if (professionProblem != null) return professionProblem;
            }
            // Newly handed-in quests must fit the character's level and class
            foreach (string quest in now.QuestsDone)
                if (!before.QuestsDone.Contains(quest))
                {
                    var def = Quests.QuestManager.Get(quest);
                    if (def != null && def.minLevel > now.Level)
                        return "quest " + quest + " needs level " + def.minLevel + ", character is " + now.Level;
                    // An empty classId means any class; the class comparison ignores case.
                    if (def != null && !string.IsNullOrEmpty(def.classId)
                        && !string.Equals(def.classId, now.ClassId, StringComparison.OrdinalIgnoreCase))
                        return "quest " + quest + " is for the " + def.classId + " class, character is "
                            + (string.IsNullOrEmpty(now.ClassId) ? "classless" : now.ClassId);
                }
            return null;
        }
    }
}
