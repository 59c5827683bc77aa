using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Item prefabs made for quests: not sellable, bound to the player they were given to,
    /// and lost when that player dies.
    ///
    /// Each one is a copy of a vanilla item under a new name, with the pieces that decide how
    /// it behaves set again:
    ///
    ///   m_itemType = Misc    so it cannot be equipped or used
    ///   no food or effects   nothing to eat and nothing to gain from it
    ///   m_maxStackSize = 1   one to a slot
    ///   m_value = 0          worth nothing to a trader
    ///
    /// Quest items are marked by the ValheimMMO.QuestItem entry in their custom data, holding
    /// the quest's id.
    /// </summary>
    [HarmonyPatch]
    public static class QuestItems
    {
        public const string KeyQuest = "ValheimMMO.QuestItem";   // value: quest id
        public const string KeyTaken = "ValheimMMO.QuestItemTaken";

        private sealed class Kind { public string Id, Prefab, Base, Name, Text; }

        private static readonly Kind[] Kinds =
        {
            new Kind { Id = "parcel",  Prefab = "MMO_QuestParcel",  Base = "DeerHide",      Name = "Sealed Parcel",  Text = "Wrapped in hide and tied with cord. Someone is waiting for it." },
            new Kind { Id = "draught", Prefab = "MMO_QuestDraught", Base = "MeadHealthMinor", Name = "Healing Draught", Text = "Still warm. It will not stay so for long." },
            new Kind { Id = "torch",   Prefab = "MMO_QuestTorch",   Base = "Torch",         Name = "Pitch Torch",    Text = "Soaked in resin and pitch. It catches anything it touches." },
            new Kind { Id = "herbs",   Prefab = "MMO_QuestHerbs",   Base = "Thistle",       Name = "Warding Herbs",  Text = "A bundle of thistle and juniper. Its smoke drives out what should not be there." },
            new Kind { Id = "rope",    Prefab = "MMO_QuestRope",    Base = "LeatherScraps", Name = "Binding Rope",   Text = "Strong rope with a running knot. For something too weak to fight it." },
            new Kind { Id = "chains",  Prefab = "MMO_QuestChains",  Base = "Chain",         Name = "Dvergr Chains",  Text = "Light, cold and unbreakable. The dvergr bind their prisoners with these." },
        };

        /// <summary>Prefab names of the quest items that were added.</summary>
        public static readonly List<string> Registered = new List<string>();

        public static void Register()
        {
            // Clones need their base prefab, which exists only once vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribes so the items are added only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            Registered.Clear();
            foreach (Kind k in Kinds)
            {
                // A missing base skips only that kind; it is left out of Registered, and Give
                // later fails for it.
                if (PrefabManager.Instance.GetPrefab(k.Base) == null)
                {
                    Plugin.Log.LogWarning("Quest items: no base item '" + k.Base + "' for " + k.Prefab);
                    continue;
                }
                var item = new CustomItem(k.Prefab, k.Base);
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // A headless server makes no icon, and the item keeps the base's icon.
                Sprite icon = Headless.Is ? null : ItemModels.Icon("misc", k.Prefab);
                if (icon != null) shared.m_icons = new[] { icon }; // without one it keeps the base's icon
                ItemModels.Dress(item.ItemPrefab, "misc", k.Prefab);
                shared.m_name = k.Name;
                shared.m_description = k.Text + "\n<color=#e8c872>Quest item</color>";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;      // see class summary
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_consumeStatusEffect = null;
                shared.m_equipStatusEffect = null;
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.5f;
                shared.m_value = 0;                     // never sold for anything
                shared.m_teleportable = true;
                ItemManager.Instance.AddItem(item);
                Registered.Add(k.Prefab);
            }
        }

        /// <summary>
        /// An unknown or null id gives null, and NameOf then falls back to "quest item".
        /// </summary>
        private static Kind KindOf(string id) { return Kinds.FirstOrDefault(k => k.Id == id); }
        public static bool IsKind(string id) { return KindOf(id) != null; }
        public static string NameOf(string id) { Kind k = KindOf(id); return k != null ? k.Name : "quest item"; }

        // ----- The data on an item ----------------------------------------------------------------

        public static bool Is(ItemDrop.ItemData item)
        {
            // An item counts as a quest item by this custom data key, not by its prefab.
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(KeyQuest);
        }

        private static IEnumerable<ItemDrop.ItemData> Of(Player p, string questId)
        {
            if (p == null || p.GetInventory() == null) yield break;
            foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                if (Is(i) && i.m_customData[KeyQuest] == questId) yield return i;
        }

        public static bool Has(Player p, string questId) { return Of(p, questId).Any(); }

        /// <summary>
        /// Returns -1 when the player has no such item or the time cannot be read. Parsing uses the
        /// invariant culture to match how Give writes it.
        /// </summary>
        public static double TakenAt(Player p, string questId)
        {
            ItemDrop.ItemData i = Of(p, questId).FirstOrDefault();
            string t;
            double at;
            return i != null && i.m_customData.TryGetValue(KeyTaken, out t)
                && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out at)
                ? at : -1d;
        }

        // ----- Acquire and release ------------------------------------------------------------------

        public static bool Give(Player p, QuestDef q, ObjectiveDef obj)
        {
            Kind kind = KindOf(obj != null ? obj.item : null);
            if (p == null || q == null || kind == null) return false;
            // Giving twice adds nothing and still reports success.
            if (Has(p, q.id)) return true;                 // already carrying it
            GameObject baseItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind.Prefab) : null;
            ItemDrop drop = baseItem != null ? baseItem.GetComponent<ItemDrop>() : null;
            if (drop == null) { Plugin.Log.LogWarning("Quest " + q.id + ": no quest item " + kind.Prefab); return false; }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // Dropping the item spawns the quest prefab, not its vanilla base.
            item.m_dropPrefab = baseItem;
            item.m_stack = 1;
            item.m_customData[KeyQuest] = q.id;
            // Network time in seconds, or 0 without ZNet, written with one decimal in the
            // invariant culture; for example, 1234.56 becomes "1234.6".
            item.m_customData[KeyTaken] = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d)
                .ToString("0.0", CultureInfo.InvariantCulture);
            // bound to their seeker, and gone when they die
            Binding.Set(item, BindType.Pickup);
            item.m_customData["ValheimMMO.BoundTo"] = p.GetPlayerName();
            // With full bags nothing is given, and the player is told to make room.
            if (!p.GetInventory().AddItem(item))
            {
                p.Message(MessageHud.MessageType.Center, "Your bags are full: make room for the " + kind.Name);
                return false;
            }
            p.Message(MessageHud.MessageType.TopLeft, "Received: " + kind.Name);
            return true;
        }

        /// <summary>Removes the quest's items from the player's inventory.</summary>
        public static bool Take(Player p, string questId)
        {
            // The matches are copied to a list before removal, because removing while iterating
            // the inventory's item list would break the enumeration.
            List<ItemDrop.ItemData> taken = Of(p, questId).ToList();
            foreach (ItemDrop.ItemData i in taken) p.GetInventory().RemoveItem(i);
            return taken.Count > 0;
        }

        /// <summary>
        /// Quest items are lost when the local player dies; the quest's giver can hand out another.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        private static void Player_OnDeath(Player __instance)
        {
            // Only the local player's inventory is cleared.
            if (__instance != Player.m_localPlayer || __instance.GetInventory() == null) return;
            foreach (ItemDrop.ItemData i in __instance.GetInventory().GetAllItems().Where(Is).ToList())
            {
                // If the quest no longer exists, the item is still removed, and the message gives
                // no hint about a giver.
                QuestDef q = QuestManager.Get(i.m_customData[KeyQuest]);
                __instance.GetInventory().RemoveItem(i);
                __instance.Message(MessageHud.MessageType.TopLeft,
                    "Lost when you fell: " + Localization.instance.Localize(i.m_shared.m_name)
                    + (q != null ? ". " + QuestManager.NpcName(q.npc) + " can give you another." : ""));
            }
        }
    }
}
