using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.Server;

// Raid preparation rules: attunement seals and world-buff stripping on entry.
namespace ValheimMMO.Raids
{
    public static class RaidEntryRules
    {
        public static List<AttunementDef> Attunements = new List<AttunementDef>();
        // Item names created so far.
        public static readonly List<string> Registered = new List<string>();

        // Register + arm the creation; registering again does not double the handler.
        public static void Register(List<AttunementDef> defs)
        {
            Attunements = defs ?? new List<AttunementDef>();
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        // Each attunement is a clone of a vanilla base item, made a single,
        // teleportable misc item.
        private static void AddItems()
        {
            // The handler unhooks itself, so the items are created once for each Register call.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            foreach (AttunementDef d in Attunements)
            {
                try
                {
                    // Ids that already exist as prefabs, vanilla or from an earlier pass, are
                    // skipped so no duplicate item is added.
                    if (string.IsNullOrEmpty(d.item) || Registered.Contains(d.item)
                        || PrefabManager.Instance.GetPrefab(d.item) != null) continue;
                    if (PrefabManager.Instance.GetPrefab(d.baseItem ?? "") == null)
                    {
                        Plugin.Log.LogWarning("Raids: no base item '" + d.baseItem
                            + "' for the attunement " + d.item);
                        continue;
                    }
                    CustomItem ci = new CustomItem(d.item, d.baseItem);
                    ItemDrop.ItemData.SharedData s = ci.ItemDrop.m_itemData.m_shared;
                    s.m_name = d.name ?? d.item;
                    s.m_description = d.description
                        + "\n<color=#e8c872>Raid attunement: carry it to enter.</color>";
                    s.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                    s.m_maxStackSize = 1;
                    s.m_teleportable = true;
                    // Cleared so that a consumable base item gives no effect through its clone.
                    s.m_consumeStatusEffect = null;
                    ItemManager.Instance.AddItem(ci);
                    Registered.Add(d.item);
                }
                catch (Exception e)
                {
                    // A bad definition is logged and the rest are still created. It is never added
                    // to Registered.
                    Plugin.Log.LogError("Raids: attunement item " + d.item + " failed: " + e.Message);
                }
            }
        }

        // The display name the seal asks for: the raid's own name, else the
        // attunements list, else the vanilla item's name, else the item id.
        public static string ItemName(RaidDef r)
        {
            if (!string.IsNullOrEmpty(r.attunementItemName)) return r.attunementItemName;
            AttunementDef d = Attunements.FirstOrDefault(x => x.item == r.attunementItem);
            if (!string.IsNullOrEmpty(d?.name)) return d.name;
            GameObject it = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(r.attunementItem) : null;
            // Without ObjectDB or a matching prefab, the raw item id is shown.
            string raw = it != null ? it.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null;
            return raw == null ? r.attunementItem
                : (Localization.instance != null ? Localization.instance.Localize(raw) : raw);
        }

        // ---------------------------------------------------------------- gates
        // A raid is sealed behind an attunement item only while "AttunementOn"
        // is set and the raid names one.
        public static bool Needs(RaidDef r)
        {
            return r != null && RaidServer.AttunementOn
                && !string.IsNullOrEmpty(r.attunementItem);
        }

        public static bool CarriesLocal(RaidDef r)
        {
            Player p = Player.m_localPlayer;
            if (r == null || string.IsNullOrEmpty(r.attunementItem) || p == null) return false;
            // Items without a drop prefab never count.
            return p.GetInventory().GetAllItems().Any(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == r.attunementItem);
        }

        // The seal's words, or null when the raider is cleared. The last save
        // decides when there is one; without a save, gameSays does.
        public static string AttunementRefusal(string name, RaidDef r, bool gameSays = false)
        {
            if (!Needs(r)) return null;
            SaveSummary s = null;
            // Any failure reading the summary counts as no save, so gameSays decides.
            try { s = CharacterServer.SummaryOf(name); }
            catch (Exception) { }
            bool cleared = s != null
                ? s.Stacks.Keys.Any(k => k.StartsWith(r.attunementItem + "|", StringComparison.Ordinal))
                : gameSays;
            if (cleared) return null;
            return r.name + " is sealed: carry " + ItemName(r) + " in your bags to enter."
                + (s != null
                    ? " (The realm reads your last save: if you just got it, try again in a moment.)" : "");
        }

        // Matches a name against a pattern list; a trailing "*" matches a
        // prefix, both case-insensitively.
        private static bool Matches(string name, IEnumerable<string> patterns)
        {
            foreach (string pat in patterns ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(pat)) continue;
                // A lone "*" keeps an empty prefix and so matches every name.
                if (pat.EndsWith("*")
                    ? name.StartsWith(pat.Substring(0, pat.Length - 1), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(name, pat, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Whether a status effect counts as a world buff.
        public static bool IsWorldEffect(string seName)
        {
            if (string.IsNullOrEmpty(seName)) return false;
            // A capital project's bonus: its reward's worldBuff decides; an
            // unknown project counts as a world buff.
            if (seName.StartsWith("ValheimMMO_cpb_", StringComparison.Ordinal))
                return ValheimMMO.Quests.CapitalProjectData.Get(
                    seName.Substring("ValheimMMO_cpb_".Length))
                    ?.reward?.worldBuff ?? true;
            // The mod's own buffs carry the "ValheimMMO_" prefix.
            if (seName.StartsWith("ValheimMMO_", StringComparison.Ordinal)
                && IsWorldBuffId(seName.Substring("ValheimMMO_".Length)))
                return true;
            return Matches(seName, RaidDefs.WorldBuffs.statusEffects);
        }

        // A buff id listed among the world buffs, or a shared/ally buff that
        // counts as a world buff.
        public static bool IsWorldBuffId(string id)
        {
            return !string.IsNullOrEmpty(id) && (Matches(id, RaidDefs.WorldBuffs.buffs)
                || ValheimMMO.Classes.SharedBuffs.IsWorldBuff(id)
                || ValheimMMO.Classes.AllyBuffs.IsWorldBuff(id));
        }
        public static readonly List<string> LastStripped = new List<string>();

        // Removes the world status effects and the mod's running world buffs,
        // returning the names (as the badge reads them) for the welcome line.
        public static List<string> StripWorldBuffs(Player p, RaidDef r)
        {
            List<string> stripped = new List<string>();
            if (p == null || r == null || !r.stripWorldBuffs) return stripped;
            SEMan se = p.GetSEMan();
            // The effects are copied to a list first because removing them changes the collection
            // being walked.
            foreach (StatusEffect so in se.GetStatusEffects().ToList())
            {
                if (so == null || !IsWorldEffect(so.name)) continue;
                string label = Localization.instance != null
                    ? Localization.instance.Localize(so.m_name ?? so.name)
                    : (so.m_name ?? so.name);
                se.RemoveStatusEffect(so.NameHash(), true);
                stripped.Add(string.IsNullOrEmpty(label) ? so.name : label);
            }
            // The mod's timed buffs: clear the running ones that count as world buffs.
            foreach (string id in ValheimMMO.Classes.Buffs.All
                .Where(kv => Time.time < kv.Value).Select(kv => kv.Key).ToList())
            {
                if (!IsWorldBuffId(id)) continue;
                ValheimMMO.Classes.Buffs.Add(id, 0f);
                if (!stripped.Contains(id)) stripped.Add(id);
            }
            // Stats are recalculated only when something was removed.
            if (stripped.Count > 0) ValheimMMO.Stats.StatCalculator.Invalidate();
            LastStripped.Clear();
            LastStripped.AddRange(stripped);
            return stripped;
        }
    }
}
