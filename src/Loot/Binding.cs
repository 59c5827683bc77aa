using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Quests;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>Bind rules, soulbinding, and the guards that keep soulbound items with their owner.</summary>
    [HarmonyPatch]
    public static class Binding
    {
        /// <summary>
        /// These two keys are stored in item custom data and persist with the item. Renaming them
        /// orphans existing bindings.
        /// </summary>
        public const string KeyBind = "ValheimMMO.Bind";
        public const string KeyBoundTo = "ValheimMMO.BoundTo";
        /// <summary>
        /// These are the only stored rule strings. Get reads any other value as None.
        /// </summary>
        private const string BoP = "BoP", BoE = "BoE";
        public const BindType BindOnPickup = BindType.Pickup, BindOnEquip = BindType.Equip;

        /// <summary>Next time the bind scan in Tick runs.</summary>
        private static float _nextScan;
        private const string QuestItemText = "Quest items stay in your bags.";

        /// <summary>
        /// The item mid-<c>Inventory.AddItem</c> (either overload), for the stacking
        /// guard below. Set in a prefix and restored in a finalizer, so an exception
        /// inside can't leave a stale item steering later stacks.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData _adding;

        public static bool IsBound(ItemDrop.ItemData item)
        {
            // IsBound(null) is false, while CanTrade(null) is also false, so null is neither bound
            // nor tradeable.
            return item != null && !CanTrade(item);
        }

        /// <summary>True when raw custom data names an owner or a bind-on-pickup rule.</summary>
        public static bool IsBoundData(IDictionary<string, string> data)
        {
            string owner, rule;
            // An empty owner counts as unowned. A bind-on-equip rule alone doesn't make the data
            // bound.
            return data != null
                && ((data.TryGetValue(KeyBoundTo, out owner) && !string.IsNullOrEmpty(owner))
                    || (data.TryGetValue(KeyBind, out rule) && rule == BoP));
        }

        public static BindType RuleFor(string source, Rarity rarity)
        {
            // The int that BindFor returns is cast straight to BindType, so its values must line
            // up with the enum.
            return (BindType)Currency.EconomyRules.BindFor(source, (int)rarity);
        }

        public static BindType Assign(ItemDrop.ItemData item, string source)
        {
            if (item == null) { return BindType.None; }
            var rule = RuleFor(source, LootRoller.GetRarity(item));
            var current = Get(item);
            // Pickup always overwrites the stored rule. Equip is written only when no rule is
            // stored, so an existing BoP is never downgraded. A None rule leaves the item
            // unchanged.
            if (rule == BindType.Pickup || (rule == BindType.Equip && current == BindType.None))
            {
                Set(item, rule);
            }
            return Get(item);
        }

        /// <summary>True when the item isn't bound yet but will bind when equipped.</summary>
        public static bool WillBindOnEquip(ItemDrop.ItemData item)
        {
            return item != null && !IsSoulbound(item) && Get(item) == BindType.Equip;
        }

        /// <summary>The item's bind rule, as stored in its custom data.</summary>
        public static BindType Get(ItemDrop.ItemData item)
        {
            string rule;
            if (item == null || !item.m_customData.TryGetValue(KeyBind, out rule)) { return BindType.None; }
            return rule == BoP ? BindType.Pickup : (rule == BoE ? BindType.Equip : BindType.None);
        }

        public static void Set(ItemDrop.ItemData item, BindType type)
        {
            if (item == null) { return; }
            // None is stored as the absence of the key, not as a value.
            if (type == BindType.None) { item.m_customData.Remove(KeyBind); return; }
            item.m_customData[KeyBind] = type == BindType.Pickup ? BoP : BoE;
        }

        public static string BoundTo(ItemDrop.ItemData item)
        {
            string owner;
            // An empty owner string is treated the same as no owner.
            return item == null || !item.m_customData.TryGetValue(KeyBoundTo, out owner) || string.IsNullOrEmpty(owner) ? null : owner;
        }

        public static bool IsSoulbound(ItemDrop.ItemData item)
        {
            return BoundTo(item) != null;
        }

        public static bool IsBoundTo(ItemDrop.ItemData item, string character)
        {
            // Names are compared case-insensitively. An unbound item with a null character
            // compares equal.
            return string.Equals(BoundTo(item), character, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Tradeable unless soulbound or bind-on-pickup.</summary>
        public static bool CanTrade(ItemDrop.ItemData item)
        {
            // A bind-on-equip item that isn't worn yet stays tradeable.
            return item != null && !IsSoulbound(item) && Get(item) != BindType.Pickup;
        }

        /// <summary>
        /// True for an item that can't be traded; the drop, store and stand guards
        /// below all apply this one test.
        /// </summary>
        private static bool Blocked(ItemDrop.ItemData item)
        {
            return item != null && !CanTrade(item);
        }

        /// <summary>Soulbinds the item to the player once (BoP at pickup, BoE on equip). Returns true when it just became soulbound.</summary>
        public static bool Bind(ItemDrop.ItemData item, Player player)
        {
            // Binding happens at most once. An item without a rule never soulbinds, and an owned
            // item never changes owner.
            if (item == null || player == null || IsSoulbound(item) || Get(item) == BindType.None) { return false; }
            // The owner is recorded by character name. Every comparison against it ignores case.
            item.m_customData[KeyBoundTo] = player.GetPlayerName();
            if (player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.TopLeft, ItemCodec.DisplayName(item) + " is now soulbound");
            }
            return true;
        }

        public static string TooltipLine(ItemDrop.ItemData item)
        {
            if (IsSoulbound(item)) { return "Soulbound"; }
            var rule = Get(item);
            return rule == BindType.Pickup ? "Binds when picked up" : (rule == BindType.Equip ? "Binds when equipped" : null);
        }

        /// <summary>Twice a second, binds the local player's bind-on-pickup items and equipped bind-on-equip items.</summary>
        public static void Tick()
        {
            // The scan is throttled to twice a second.
            if (UnityEngine.Time.time < _nextScan) { return; }
            _nextScan = UnityEngine.Time.time + 0.5F;
            var local = Player.m_localPlayer;
            if (local == null || local.GetInventory() == null) { return; }
            var all = local.GetInventory().GetAllItems();
            foreach (var item in all)
            {
                if (IsSoulbound(item)) { continue; }
                var rule = Get(item);
                if (rule == BindType.Pickup) { Bind(item, local); }
                else if (rule == BindType.Equip && (item.m_equipped || LootRoller.IsJewelryEquipped(item))) { Bind(item, local); }
            }
        }

        private static void Refuse(Player p, string text)
        {
            if (p != null) { p.Message(MessageHud.MessageType.Center, text); }
        }

        // Foreign: any inventory other than the local player's own and the bank.

        private static bool IsForeign(Inventory inv)
        {
            var local = Player.m_localPlayer;
            // The bank is never foreign, which is why soulbound items may be stored there. With no
            // local player, nothing is foreign.
            return local != null && inv != null && inv != local.GetInventory() && !BankClient.IsBankInventory(inv);
        }

        private static bool IsMine(Inventory inv)
        {
            return Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory();
        }

        /// <summary>Quest items never leave the local player's inventory.</summary>
        private static bool QuestItemOut(Inventory target, Inventory from, ItemDrop.ItemData item)
        {
            // This applies to every quest item, bound or not. Moves within the player's own
            // inventory are allowed.
            return target != null && IsMine(from) && !IsMine(target) && QuestItems.Is(item);
        }

        /// <summary>Binds bind-on-pickup items as soon as they reach the local player's inventory.</summary>
        [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
        [HarmonyPostfix]
        private static void Player_OnInventoryChanged(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.GetInventory() == null) { return; }
            var all = __instance.GetInventory().GetAllItems().ToList();
            for (var i = 0; i < all.Count; i++)
            {
                var item = all[i];
                if (Get(item) == BindType.Pickup && !IsSoulbound(item))
                {
                    Bind(item, __instance);
                }
            }
        }

        /// <summary>Where BoE items become owned: equipping is the trigger, so the item doesn't bind until it's actually worn.</summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPostfix]
        private static void Humanoid_EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only successful equips by the local player bind.
            if (!__result || __instance != Player.m_localPlayer || item == null) { return; }
            // A bind-on-pickup item that somehow isn't bound yet also binds here.
            if (Get(item) != BindType.None && !IsSoulbound(item)) { Bind(item, (Player)__instance); }
        }

        /// <summary>Soulbound items can't be dropped.</summary>
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        [HarmonyPrefix]
        private static bool Humanoid_DropItem(Humanoid __instance, Inventory inventory,
            ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !Blocked(item)) { return true; }
            Refuse((Player)__instance, "Soulbound items can't be dropped.");
            // The drop is reported to the caller as failed.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        [HarmonyPrefix]
        private static bool InventoryGrid_DropItem(InventoryGrid __instance, Inventory fromInventory,
            ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            var target = __instance.GetInventory();
            // The quest-item check runs before the soulbound check, so quest items get their own
            // message.
            if (QuestItemOut(target, fromInventory, item))
            {
                Refuse(Player.m_localPlayer, QuestItemText);
                __result = false;
                return false;
            }
            // Storing: off the local player's inventory into a foreign container.
            var blocked = IsForeign(target) && IsMine(fromInventory) && Blocked(item);
            if (!blocked && IsForeign(fromInventory) && IsMine(target))
            {
                // Taking: dropping onto a slot that holds a soulbound item would
                // swap that item out into the foreign container.
                var occupant = target.GetItemAt(pos.x, pos.y);
                // Dropping an item onto its own slot is not a swap.
                blocked = occupant != null && occupant != item && Blocked(occupant);
            }
            if (!blocked) { return true; }
            Refuse(Player.m_localPlayer, "Soulbound items can only be stored in your own bank.");
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        private static bool Inventory_MoveItemToThis(Inventory __instance, Inventory fromInventory,
            ItemDrop.ItemData item)
        {
            if (QuestItemOut(__instance, fromInventory, item))
            {
                Refuse(Player.m_localPlayer, QuestItemText);
                return false;
            }
            // Storing in the bank passes here, since the bank is not foreign.
            if (!IsForeign(__instance) || !IsMine(fromInventory) || !Blocked(item)) { return true; }
            Refuse(Player.m_localPlayer, "Soulbound items can only be stored in your own bank.");
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
            new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        private static bool Inventory_MoveItemToThisAt(Inventory __instance, Inventory fromInventory,
            ItemDrop.ItemData item, ref bool __result)
        {
            if (QuestItemOut(__instance, fromInventory, item))
            {
                Refuse(Player.m_localPlayer, QuestItemText);
                __result = false;
                return false;
            }
            if (!IsForeign(__instance) || !IsMine(fromInventory) || !Blocked(item)) { return true; }
            Refuse(Player.m_localPlayer, "Soulbound items can only be stored in your own bank.");
            __result = false;
            return false;
        }

        /// <summary>Items only stack with the same bind rule and the same owner.</summary>
        public static bool SameBinding(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Rules must match exactly, so BoE and BoP never stack. Two unbound items with the
            // same rule do stack.
            return Get(a) == Get(b)
                && string.Equals(BoundTo(a), BoundTo(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Binding identity, plus one carve-out: in the local player's own inventory,
        /// two bind-on-pickup items stack when both are bound to that player or still
        /// unbound (a missing owner counts as this player, since BoP binds on receipt).
        /// </summary>
        private static bool StacksWith(ItemDrop.ItemData have, ItemDrop.ItemData adding, bool mine)
        {
            if (SameBinding(have, adding)) { return true; }
            // Outside the local player's own inventory, only an exact binding match stacks.
            if (!mine || Get(have) != BindType.Pickup || Get(adding) != BindType.Pickup) { return false; }
            // mine is true only when a local player exists, so this can't be null here.
            var name = Player.m_localPlayer.GetPlayerName();
            // For example, a BoP stack owned by this player and an incoming unbound BoP item both
            // resolve to the player's name and stack. A stack owned by another name never does.
            var hod = BoundTo(have) ?? name;
            var due = BoundTo(adding) ?? name;
            return string.Equals(hod, name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(due, name, StringComparison.OrdinalIgnoreCase);
        }

        // AddItem re-stacks onto an existing stack through FindFreeStackItem,
        // inside both overloads. The item being added rides a prefix/finalizer
        // pair into the search.

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Inventory_AddItem_Pre(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            // The outer item is kept in __state, so a nested AddItem restores it on the way out.
            __state = _adding;
            _adding = item;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        [HarmonyFinalizer]
        private static void Inventory_AddItem_Post(ItemDrop.ItemData __state)
        {
            // A finalizer runs even when AddItem throws, so _adding is always restored.
            _adding = __state;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Inventory_AddItemAt_Pre(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = _adding;
            _adding = item;
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        [HarmonyFinalizer]
        private static void Inventory_AddItemAt_Post(ItemDrop.ItemData __state)
        {
            _adding = __state;
        }

        [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
        [HarmonyPrefix]
        private static bool Inventory_FindFreeStackItem(Inventory __instance, string name, int quality,
            float worldLevel, List<ItemDrop.ItemData> ___m_inventory, ref ItemDrop.ItemData __result)
        {
            var adding = _adding;
            // Outside AddItem, or with no list, the original search runs.
            if (adding == null || ___m_inventory == null) { return true; }
            var mine = Player.m_localPlayer != null && Player.m_localPlayer.GetInventory() == __instance;
            // A null result makes the caller put the item in a free slot instead.
            __result = null;
            foreach (var item in ___m_inventory)
            {
                // The item being added is skipped so it is never stacked onto itself. Full stacks
                // are skipped too.
                if (item == adding || item.m_shared.m_name != name || item.m_quality != quality
                    || item.m_stack >= item.m_shared.m_maxStackSize || item.m_worldLevel != worldLevel
                    || !StacksWith(item, adding, mine))
                {
                    continue;
                }
                __result = item;
                break;
            }
            // While an item is being added, the original search never runs.
            return false;
        }

        /// <summary>Stack-all into a foreign container leaves soulbound items behind.</summary>
        [HarmonyPatch(typeof(Inventory), "StackAll")]
        [HarmonyPrefix]
        private static bool Inventory_StackAll(Inventory __instance, Inventory fromInventory,
            bool message, ref int __result)
        {
            // This replacement runs only when a foreign container is being filled from the
            // player's inventory and at least one blocked item is present. Otherwise the original
            // StackAll runs.
            if (!IsForeign(__instance) || !IsMine(fromInventory)
                || !fromInventory.GetAllItems().Any(Blocked)) { return true; }
            var local = Player.m_localPlayer;
            var before = __instance.CountItems(null);
            foreach (var item in fromInventory.GetAllItems().ToList())
            {
                // Blocked and equipped items are left behind, as are items the container has no
                // same-named entry for.
                if (Blocked(item) || local.IsItemEquiped(item) || !__instance.ContainsItemByName(item.m_shared.m_name)) { continue; }
                if (__instance.AddItem(item)) { fromInventory.RemoveItem(item); }
            }
            // The result is the growth in the target's item count. For example, 10 items before
            // and 14 after gives 4.
            __result = __instance.CountItems(null) - before;
            if (message)
            {
                local.Message(MessageHud.MessageType.Center,
                    __result > 0 ? "$msg_stackall " + __result : "$msg_stackall_none");
            }
            // Changed is invoked by reflection on both inventories because the original StackAll
            // was skipped.
            InventoryChanged.Invoke(__instance, new object[] { false, false });
            InventoryChanged.Invoke(fromInventory, new object[] { false, false });
            return false;
        }

        /// <summary>Soulbound items can't be put on item stands.</summary>
        [HarmonyPatch(typeof(ItemStand), "UseItem")]
        [HarmonyPrefix]
        private static bool ItemStand_UseItem(Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (user != Player.m_localPlayer || !Blocked(item)) { return true; }
            Refuse((Player)user, "Soulbound items can't be placed on stands.");
            __result = true;
            return false;
        }

        /// <summary>Same rule for armor stands — gear is gear.</summary>
        [HarmonyPatch(typeof(ArmorStand), "UseItem")]
        [HarmonyPrefix]
        private static bool ArmorStand_UseItem(Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Unlike the item-stand guard, a null item is passed straight to the original here.
            if (item == null || user != Player.m_localPlayer || !Blocked(item)) { return true; }
            Refuse((Player)user, "Soulbound items can't be placed on stands.");
            __result = true;
            return false;
        }

        /// <summary>Puts the bind line at the top of the tooltip; runs last.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData),
            typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            var line = item == null ? null : TooltipLine(item);
            // Priority.Last keeps this line above any text prepended by earlier postfixes.
            if (line != null) { __result = "<color=#ffffff>" + line + "</color>\n" + __result; }
        }

        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed", null, null);

        /// <summary>Loot sources the bind rules are looked up by.</summary>
        public static class Source
        {
            /// <summary>
            /// These strings are passed to RuleFor as the source, so changing one changes which
            /// rule it looks up.
            /// </summary>
            public const string BossSignature = "bossSignature";
            public const string RaidLoot = "raidLoot", Quest = "quest", SpecCraft = "specCraft";
            public const string WorldDrop = "worldDrop";
            public const string CraftedGear = "craftedGear";
            public const string Pvp = "pvp";
            public const string Material = "material";
            public const string Consumable = "consumable";
        }
    }
}
