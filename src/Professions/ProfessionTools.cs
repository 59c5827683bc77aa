/*
 * Defines five profession tools, registers them as cloned items, checks whether a character
 * carries them, and hands them out or sells them. Init must be called so that AddItems builds each
 * tool from the first base prefab that exists, once the vanilla prefabs are available. Gating
 * looks for a tool's prefab either on a Player or through a count function that takes a prefab
 * name. About six seconds after the local player spawns, Tick gives a tool for each known
 * profession that has none. A custom-data key records each tool given or bought, so the automatic
 * grant never repeats for a tool that is later lost.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// Profession tools. A tool is never used up: carrying one in your bags is what lets
    /// a Blacksmith salvage and reforge metal. Enchanting needs a rod, Gemcutting needs a
    /// loupe. A character is handed one for each profession they have trained, and tools
    /// can also be bought.
    /// </summary>
    [HarmonyPatch]
    public static class ProfessionTools
    {
        /// <summary>
        /// Tool instances are compared by reference in Group, so only the Rod and Loupe objects
        /// themselves report "enchant" and "gems"; any other Tool, even with equal fields, reports
        /// "reforge".
        /// </summary>
        public sealed class Tool
        {
            public string Prefab;
            public string Name;
            public string Profession;
            public string About;
            /// <summary>Prefabs to clone the tool from, '|'-separated; the first one found is used.</summary>
            public string Base;
            /// <summary>What the tool is carried for: "enchant" (the rod), "gems" (the loupe), else "reforge".</summary>
            public string Group => this == EnchantTool ? "enchant" : this == GemTool ? "gems" : "reforge";
        }

        /// <summary>
        /// With Base "Flint|Stone", AddItems clones Flint when that prefab exists and falls back to
        /// Stone only when it does not.
        /// </summary>
        public static readonly Tool Hammer = new Tool { Prefab = "MMO_SmithsHammer", Name = "Smith's Hammer", Profession = "Blacksmithing", Base = "Flint|Stone",
            About = "A Blacksmith's tool. Carry it in your bags to salvage and reforge metal gear. It is never used up." };
        public static readonly Tool Awl = new Tool { Prefab = "MMO_LeatherworkersAwl", Name = "Leatherworker's Awl", Profession = "Leatherworking", Base = "Flint|Stone",
            About = "A Leatherworker's tool. Carry it in your bags to salvage and reforge leather, hide and root gear. It is never used up." };
        public static readonly Tool Shears = new Tool { Prefab = "MMO_TailorsShears", Name = "Tailor's Shears", Profession = "Tailoring", Base = "Flint|Stone",
            About = "A Tailor's tool. Carry it in your bags to salvage and reforge capes and cloth gear. It is never used up." };
        public static readonly Tool Rod = new Tool { Prefab = "MMO_EnchantingRod", Name = "Enchanting Rod", Profession = "Enchanting", Base = "Flint|Stone",
            About = "An Enchanter's tool. Carry it in your bags to enchant gear (your own or a partner's in a trade). It is never used up." };
        public static readonly Tool Loupe = new Tool { Prefab = "MMO_GemcuttersLoupe", Name = "Gemcutter's Loupe", Profession = "Gemcutting", Base = "Flint|Stone",
            About = "A Gemcutter's tool. Carry it in your bags to cut and combine gems, set them, take them out and punch sockets. It is never used up." };

        /// <summary>
        /// This order decides the order in which GrantAll hands out tools, and which match Find and
        /// OfProfession return first.
        /// </summary>
        public static readonly Tool[] All = { Hammer, Awl, Shears, Rod, Loupe };

        /// <summary>
        /// Matches the exact, case-sensitive prefab name and returns null when no tool has it.
        /// </summary>
        public static Tool Find(string prefab) => All.FirstOrDefault(t => t.Prefab == prefab);
        public static Tool OfProfession(string profession) => All.FirstOrDefault(t => t.Profession == profession);

        /// <summary>
        /// An item counts as a tool only through its drop prefab's name, so an item with no drop
        /// prefab is never a tool.
        /// </summary>
        public static bool IsTool(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && Find(item.m_dropPrefab.name) != null;

        /// <summary>The enchanting tool.</summary>
        public static Tool EnchantTool => Rod;
        /// <summary>The gemcutting tool.</summary>
        public static Tool GemTool => Loupe;

        /// <summary>The tool that covers salvaging or reforging an item; the hammer when no other fits.</summary>
        public static Tool ForSalvageOrReforge(ItemDrop.ItemData item) =>
            OfProfession((item == null ? default(CraftProfession) : Reforge.ProfessionOf(item)).ToString()) ?? Hammer;

        // ---------------------------------------------------------------- gating

        public static string Missing(Tool t, string verb) =>
            "You need a " + t.Name + " to " + verb + ".";

        /// <summary>
        /// Returns null when the player carries at least one of the tool, otherwise the refusal
        /// text; a null player always gets the refusal.
        /// </summary>
        public static string Problem(Player p, Tool t, string verb) =>
            (p != null && Reforge.CountOf(p, t.Prefab) > 0) ? null : Missing(t, verb);

        /// <summary>
        /// The server form takes a function that maps a prefab name to a carried count; a null
        /// function counts as carrying nothing.
        /// </summary>
        public static string ServerProblem(Func<string, int> have, Tool t, string verb) =>
            (have != null && have(t.Prefab) > 0) ? null : Missing(t, verb);

        public static bool CarriesAny(Player p) =>
            p != null && All.Any(t => Reforge.CountOf(p, t.Prefab) > 0);

        // ------------------------------------------------------------- grant & buy

        private const string KeyGrant = "ValheimMMO.ToolGrant.";

        /// <summary>
        /// Only the key's presence matters; Give and Buy store "1" but any value would count.
        /// </summary>
        public static bool Granted(Player p, Tool t) =>
            p != null && p.m_customData.ContainsKey(KeyGrant + t.Prefab);

        /// <summary>
        /// For example, knows=true, granted=false and carried=0 gives true, while carried=1 or
        /// granted=true gives false.
        /// </summary>
        public static bool GrantDue(bool knows, bool granted, int carried) =>
            knows && !granted && carried <= 0;

        public static bool Give(Player p, Tool t)
        {
            if (p == null || t == null) { return false; }
            var item = ItemCodec.NewItem(t.Prefab, 1, 1);
            // When the item cannot be created or the inventory rejects it, nothing is recorded, so
            // a later GrantAll tries again.
            if (item == null || !p.GetInventory().AddItem(item)) { return false; }
            // The grant is marked only after the item is really in the bags.
            p.m_customData[KeyGrant + t.Prefab] = "1";
            return true;
        }

        /// <summary>Hand over a tool for every trained profession not carrying one yet. Returns how many.</summary>
        public static int GrantAll(Player p)
        {
            // Returns 0 with no player or inventory instead of letting Give fail on each tool.
            if (p == null || p.GetInventory() == null) { return 0; }
            var n = 0;
            foreach (var t in All)
            {
                // Skips tools for untrained professions, tools granted before and tools already
                // carried.
                if (!GrantDue(Crafting.Knows(p, t.Profession), Granted(p, t), Reforge.CountOf(p, t.Prefab))) { continue; }
                if (Give(p, t)) { n++; }
            }
            return n;
        }

        /// <summary>Called once a profession is learned: hands over its tool unless it was
        /// granted before or is already carried.</summary>
        public static void OnLearned(Player p, string profession)
        {
            // An unknown profession has no tool, so the call does nothing.
            var t = OfProfession(profession);
            if (t != null && !Granted(p, t) && Reforge.CountOf(p, t.Prefab) <= 0) { Give(p, t); }
        }

        public static bool Buy(Player p, Tool t, out string message)
        {
            // Buying is refused only while one is carried; a granted tool that was since lost can
            // still be bought.
            if (Reforge.CountOf(p, t.Prefab) > 0)
            {
                message = "You already carry a " + t.Name;
                return false;
            }
            // The price is checked and taken in one call, and when it fails the message states the
            // price.
            if (!Currency.Gold.TrySpend(p, Price))
            {
                message = "A " + t.Name + " costs " + Currency.Economy.Format(Price, false);
                return false;
            }
            var item = ItemCodec.NewItem(t.Prefab, 1, 1);
            if (item == null || !p.GetInventory().AddItem(item))
            {
                // The gold is given back because the spend already happened before the item was
                // added.
                Currency.Gold.Add(p, Price, true);
                message = item == null ? "That tool doesn't exist in this game" : "Your bags are full";
                return false;
            }
            // Recording the purchase as a grant stops GrantAll from handing over a second, free
            // copy later.
            p.m_customData[KeyGrant + t.Prefab] = "1";
            message = "You bought a " + t.Name;
            return true;
        }

        // --------------------------------------------------------------- hooks

        private static float _grantAt;

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Player_OnSpawned(Player __instance)
        {
            // Only the local player's spawn arms the grant, six seconds ahead.
            if (__instance == Player.m_localPlayer) { _grantAt = Time.time + 6f; }
        }

        public const int Price = 100;

        public static void Tick()
        {
            // A _grantAt of 0 means no grant is pending; Tick does nothing until the armed time is
            // reached.
            if (_grantAt <= 0f || Time.time < _grantAt) { return; }
            var p = Player.m_localPlayer;
            // With no player or ObjectDB yet, the timer stays armed and the next Tick tries again.
            if (p == null || ObjectDB.instance == null) { return; }
            // The timer is cleared before granting, so each spawn grants at most once.
            _grantAt = 0f;
            var n = GrantAll(p);
            if (n > 0)
            {
                p.Message(MessageHud.MessageType.TopLeft, n == 1
                    ? "A profession tool was added to your bags" : "Profession tools were added to your bags");
            }
        }

        // --------------------------------------------------------------- prefabs

        public static void Init() => PrefabManager.OnVanillaPrefabsAvailable += AddItems;

        private static void AddItems()
        {
            // Unsubscribing first makes the registration run once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            foreach (var t in All)
            {
                // Takes the first '|'-separated name that resolves to a prefab; when none does,
                // that tool is skipped with a warning.
                var baseName = t.Base.Split('|').FirstOrDefault(c => PrefabManager.Instance.GetPrefab(c) != null);
                if (baseName == null)
                {
                    Plugin.Log.LogWarning("Profession tools: no base prefab for " + t.Prefab);
                    continue;
                }
                // The tool is a clone of the base prefab, and the shared data below overrides its
                // name, text and handling.
                var ci = new CustomItem(t.Prefab, baseName);
                var shared = ci.ItemDrop.m_itemData.m_shared;
                // Without a tool icon the base item's icon is kept.
                var icon = Core.Headless.Is ? null : Classes.Icons.Get("tools/" + t.Prefab);
                if (icon != null) { shared.m_icons = new[] { icon }; }
                shared.m_name = t.Name;
                shared.m_description = t.About;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                // One per stack, light, worth nothing to sell and allowed through portals.
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.5f;
                shared.m_value = 0;
                shared.m_teleportable = true;
                ItemManager.Instance.AddItem(ci);
            }
        }
    }
}
