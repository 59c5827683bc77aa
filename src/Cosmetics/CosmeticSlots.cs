using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.UI;

namespace ValheimMMO.Cosmetics
{
    /// Shirt and tabard slots for the character menu. Items worn in these slots change how the
    /// character looks and do nothing else: no stats, no set bonus, no status effect. The worn
    /// prefabs and the guild colour are published on the local player's ZDO.
    [HarmonyPatch]
    public static class CosmeticSlots
    {
        /// The ZDO key carrying "<shirt prefab>;<tabard prefab>;<RRGGBB>", or an empty string when
        /// nothing is worn.
        public const string KeyPublished = "MMO_Cosmetics";
        /// <summary>
        /// Marks in the player's custom data that the guild tabard was handed out; Tick grants one
        /// only while this key is absent.
        /// </summary>
        public const string KeyTabard = "ValheimMMO.GuildTabard";
        /// The prefab given to every guild member.
        public const string TabardPrefab = "MMO_TabardGuild";

        public class Def
        {
            public string Prefab;
            public string Name;
            public string Description;
            public ValheimMMO.UI.GearSlot Slot;
            public string Tint;
            public int Price;
        }

        /// Three shirts and one tabard.
        public static readonly CosmeticSlots.Def[] Defs = new CosmeticSlots.Def[]{new CosmeticSlots.Def{Prefab="MMO_ShirtLinen", Name="Linen Shirt", Slot=ValheimMMO.UI.GearSlot.Shirt, Tint="#e4dcc4", Price=60, Description="A plain linen shirt, worn under armor. It changes how you look, nothing else."}, new CosmeticSlots.Def{Prefab="MMO_ShirtWool", Name="Woolen Shirt", Slot=ValheimMMO.UI.GearSlot.Shirt, Tint="#9a8c78", Price=90, Description="A coarse woolen shirt in undyed brown, worn under armor. It changes how you look, nothing else."}, new CosmeticSlots.Def{Prefab="MMO_ShirtHunter", Name="Hunter\'s Shirt", Slot=ValheimMMO.UI.GearSlot.Shirt, Tint="#5a7a4a", Price=120, Description="A green shirt dyed with forest moss, worn under armor. It changes how you look, nothing else."}, new CosmeticSlots.Def{Prefab="MMO_TabardGuild", Name="Guild Tabard", Slot=ValheimMMO.UI.GearSlot.Tabard, Tint="#c8c8c8", Price=0, Description="A cloth tabard in your guild\'s colour, worn over the chest. Given to every guild member. It changes how you look, nothing else."}};
        /// <summary>
        /// ToDictionary throws on a repeated key, so every Prefab in Defs must be unique or the
        /// class fails to initialise.
        /// </summary>
        private static readonly Dictionary<string, CosmeticSlots.Def> ByPrefab = Defs.ToDictionary(d => d.Prefab, d => d);

        /// <summary>
        /// Reads the private m_nview field of Character, the view whose ZDO carries the published
        /// outfit.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> NView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// Hashed once; the ZDO is written under this hash, so readers must hash the same key
        /// string.
        /// </summary>
        private static readonly int ZdoKey = KeyPublished.GetStableHashCode();
        /// <summary>
        /// _next throttles Tick; _published and _publishedTo remember the last value written and
        /// the ZDO it went to.
        /// </summary>
        private static float _next;
        private static string _published;
        private static ZDO _publishedTo;

        public static CosmeticSlots.Def Get(string prefab)
        {
            CosmeticSlots.Def d;
            // A null prefab returns null without reaching TryGetValue, which throws on a null key.
            return prefab != null && ByPrefab.TryGetValue(prefab, out d) ? d : null;
        }

        public static CosmeticSlots.Def Of(ItemDrop.ItemData item)
        {
            // Matched by the drop prefab's name, so an item without a drop prefab is never
            // cosmetic.
            return CosmeticSlots.Get((item != null && item.m_dropPrefab != null) ? item.m_dropPrefab.name : null);
        }

        public static bool Is(ItemDrop.ItemData item)
        {
            return CosmeticSlots.Of(item) != null;
        }

        /// The master switch for the Shirt and Tabard slots, the guild tabard and the worn-cosmetics publish.
        public static bool Enabled
        {
            get
            {
                return Plugin.ShirtTabard != null && Plugin.ShirtTabard.Value;
            }
        }

        /// The body slot a piece is cosmetic for, or null when it is ordinary gear or the slots are off.
        public static ValheimMMO.UI.GearSlot? SlotOf(ItemDrop.ItemData item)
        {
            if (!CosmeticSlots.Enabled) return null;
            CosmeticSlots.Def d = CosmeticSlots.Of(item);
            return (d != null) ? new ValheimMMO.UI.GearSlot?(d.Slot) : null;
        }

        /// Whether a gear slot is one of the two cosmetic body slots.
        public static bool IsCosmeticSlot(ValheimMMO.UI.GearSlot s)
        {
            return s == ValheimMMO.UI.GearSlot.Shirt || s == ValheimMMO.UI.GearSlot.Tabard;
        }

        /// Whether a cosmetic slot is hidden by the shirt/tabard switch.
        public static bool Hidden(ValheimMMO.UI.GearSlot s)
        {
            return !CosmeticSlots.Enabled && CosmeticSlots.IsCosmeticSlot(s);
        }

        public static bool Sold(string prefab)
        {
            // Ordinary items always pass this check; cosmetic ones pass only while the slots are
            // on.
            return CosmeticSlots.Enabled || CosmeticSlots.Get(prefab) == null;
        }

        public static ItemDrop.ItemData Worn(Player p, ValheimMMO.UI.GearSlot slot)
        {
            return CharacterMenu.ItemIn(p, slot);
        }

        // ---- items: three shirts (under the armor) and one tabard (over it) -
        public static void Register()
        {
            // The items are cloned from a vanilla prefab, so they are added once vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        private static void AddItems()
        {
            // Unsubscribing first keeps the items from being added twice if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            int n = 0;
            foreach (var d in Defs)
            {
                try
                {
                    // Each item has its own try, so one failing prefab still lets the rest
                    // register; n counts only those added.
                    CustomItem c = new CustomItem(d.Prefab, "Ruby");
                    ItemDrop.ItemData.SharedData s = c.ItemDrop.m_itemData.m_shared;
                    s.m_name = d.Name;
                    s.m_description = d.Description + string.Format(" Wear it in the {0} slot of the character menu (K).", d.Slot);
                    // Misc type, zero armour and no set or equip effects keep the piece look-only.
                    s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                    // A stack and quality of 1 keep every piece a single item that cannot be
                    // upgraded.
                    s.m_maxStackSize = 1;
                    s.m_maxQuality = 1;
                    s.m_useDurability = false;
                    s.m_weight = 0.2f;
                    s.m_value = 0;
                    s.m_teleportable = true;
                    s.m_armor = 0f;
                    s.m_armorPerLevel = 0f;
                    s.m_equipStatusEffect = null;
                    s.m_setName = "";
                    s.m_setSize = 0;
                    s.m_setStatusEffect = null;
                    // The icon is borrowed from the rag chest when it is available; a headless server skips it.
                    if (!Headless.Is)
                    {
                        GameObject rag = PrefabManager.Instance.GetPrefab("ArmorRagsChest");
                        Sprite[] icons = ((rag != null) ? rag.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons : null);
                        if (icons != null && icons.Length > 0 && icons[0] != null)
                        {
                            s.m_icons = new Sprite[] { icons[0] };
                        }
                    }
                    ItemManager.Instance.AddItem(c);
                    n++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Cosmetic slots: " + d.Prefab + " failed: " + e.Message);
                }
            }
            Plugin.Log.LogInfo(string.Format("Cosmetic slots: {0} item prefabs registered (no models yet: art flag)", n));
        }

        // ---- the publish --------------------------------------------------
        public static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (me == null || Time.time < _next)
            {
                return;
            }
            // Runs at most once every 2 seconds of game time.
            _next = Time.time + 2f;
            // Drop the slot marker from shirts and tabards that no longer count as cosmetic in that slot.
            foreach (ItemDrop.ItemData item in Enumerable.ToList(me.GetInventory().GetAllItems()))
            {
                string slot;
                if (item.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out slot) && (slot == "Shirt" || slot == "Tabard"))
                {
                    GearSlot? s = CosmeticSlots.SlotOf(item);
                    // With the slots off SlotOf is null, so every Shirt or Tabard marker is
                    // dropped; a marker naming the wrong slot goes too.
                    if (((s != null) ? s.GetValueOrDefault().ToString() : null) != slot)
                    {
                        item.m_customData.Remove("ValheimMMO.JewelrySlot");
                    }
                }
            }
            // Publish the outfit; an empty string clears it.
            string val = CosmeticSlots.Published(me);
            ZNetView nview = CosmeticSlots.NView(me);
            // Publish only a changed value, a new ZDO, or a ZDO that does not hold the value.
            if (nview != null && nview.IsValid() && (val != _published || !ReferenceEquals(nview.GetZDO(), _publishedTo) || nview.GetZDO().GetString(ZdoKey, "") != val))
            {
                nview.GetZDO().Set(ZdoKey, val);
                _published = val;
                _publishedTo = nview.GetZDO();
            }
            // The guild tabard: grant one when you have a guild and have not been given one yet.
            if (!Enabled) return;
            // Needs a named guild and the once-only marker still absent.
            if (Guilds.GuildClient.State == null || string.IsNullOrEmpty(Guilds.GuildClient.State.Name) || me.m_customData.ContainsKey(CosmeticSlots.KeyTabard) || ObjectDB.instance == null)
            {
                return;
            }
            ItemDrop.ItemData tabard = ItemCodec.NewItem(CosmeticSlots.TabardPrefab, 1, 1);
            // When the inventory is full nothing is marked, so the grant is tried again on a later
            // tick.
            if (tabard == null || !me.GetInventory().AddItem(tabard))
            {
                return;
            }
            // Marked only after the item was added, so each character receives the tabard once.
            me.m_customData[CosmeticSlots.KeyTabard] = "1";
            me.Message(MessageHud.MessageType.Center, "You were given your guild's tabard");
            // A worn tabard is never replaced; the new one goes on only into an empty slot.
            if (CharacterMenu.ItemIn(me, GearSlot.Tabard) == null)
            {
                CharacterMenu.Equip(me, GearSlot.Tabard, tabard);
            }
        }

        /// The published payload "shirt;tabard;RRGGBB", or an empty string when neither slot holds
        /// a piece or the slots are off.
        public static string Published(Player p)
        {
            if (!CosmeticSlots.Enabled) return "";
            string sh = CosmeticSlots.Worn(p, GearSlot.Shirt)?.m_dropPrefab?.name ?? "";
            string ta = CosmeticSlots.Worn(p, GearSlot.Tabard)?.m_dropPrefab?.name ?? "";
            // An empty slot keeps its field: a linen shirt alone gives "MMO_ShirtLinen;;" followed
            // by the colour.
            return ((sh.Length > 0 || ta.Length > 0) ? sh + ";" + ta + ";" + Guilds.GuildClient.ColourHex : "");
        }
    }
}
