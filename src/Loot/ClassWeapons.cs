/*
 * Registers the Runeguard's class swords and shields as items cloned from vanilla prefabs, holds
 * the casters' stave definitions that CasterWeapons builds, and maps every class item prefab to
 * its class id. Register hooks AddItems to Jotunn's vanilla-prefabs event. Each Runeguard item
 * there gets its name, zero value, cleared set fields, a loot tier and, when all its ingredients
 * exist, a recipe. Outside headless runs, Dress swaps in an own model and icon and records what it
 * hid in a Dressed entry kept in Looks. Apply later switches every such entry and every tracked
 * recipe together when the setting changes.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;

namespace ValheimMMO.Loot
{
    /// Class equipment with its own models from the "classweapons" look set: the Runeguard's
    /// swords and shields in four tiers, and the casters' staves (item classes in CasterWeapons).
    /// The own models and icons are shown only while the OwnArmorModels setting allows them.
    public static class ClassWeapons
    {
        /// <summary>
        /// The look set name passed to every ItemModels icon and dressing call in this class.
        /// </summary>
        public const string Set = "classweapons";

        /// <summary>Grip position handed to ItemModels.DressAlong for swords.</summary>
        public const float SwordGrip = 0.1f;
        /// <summary>Grip position handed to ItemModels.DressAlong for staves.</summary>
        public const float StaffGrip = 0.8f;

        /// <summary>
        /// Shields are dressed by ItemModels.DressShield; swords and staves by DressAlong, with
        /// SwordGrip or StaffGrip as their grip.
        /// </summary>
        public enum Kind { Sword, Shield, Staff }

        /// <summary>
        /// The state Apply last switched to. It starts false, which is why AddItems forces the
        /// first Apply.
        /// </summary>
        private static bool _shown;

        /// The glow strength taken from the tier digit at the end of a class item key;
        /// keys without a trailing digit count as tier 0.
        public static float GlowOf(string key)
        {
            // A null or empty key gives n = 0, so the digit test is skipped and the tier is 0.
            var n = key != null ? key.Length : 0;
            // For example, "MMO_SwordRuneguardT2" ends in '2', and '2' - '0' gives tier 2, so this
            // returns ArmorMasks.Strength(2, 2). A key ending in a letter gives Strength(0, 2).
            return ArmorMasks.Strength(n > 0 && char.IsDigit(key[n - 1]) ? key[n - 1] - '0' : 0, 2);
        }

        /// <summary>
        /// Shorthand for one recipe ingredient: prefab name and amount.
        /// </summary>
        private static KeyValuePair<string, int> C(string item, int n) => new KeyValuePair<string, int>(item, n);
 
        /// <summary>
        /// Shorthand for a Runeguard Def, with arguments in the order the list below reads.
        /// </summary>
        private static Def D(string prefab, string name, string desc, string cls, Kind kind, int tier, string baseItem,
            string station, int level, params KeyValuePair<string, int>[] cost) =>
            new Def { Prefab = prefab, Name = name, Description = desc, ClassId = cls, Kind = kind, Tier = tier,
                      Base = baseItem, Station = station, StationLevel = level, Cost = cost };

        // The Runeguard look: seax and swords, round shields, four tiers each.
        public static readonly List<Def> Runeguard = new List<Def>
        {
            // Swords
            D("MMO_SwordRuneguardT0", "Fieldwarden Seax",
              "A short seax of hardened oak edged with set flint, a plait carved down its blade.",
              "runeguard", Kind.Sword, 0, "SwordBronze", CraftingStations.Workbench, 1,
              C("Wood", 6), C("Flint", 6), C("LeatherScraps", 2)),
            D("MMO_SwordRuneguardT1", "Wolfwarden Sword", "A bronze blade with a plait carved in its fuller.",
              "runeguard", Kind.Sword, 1, "SwordBronze", CraftingStations.Forge, 1,
              C("Bronze", 8), C("FineWood", 2), C("LeatherScraps", 2)),
            D("MMO_SwordRuneguardT2", "Ravenwarden Sword", "A dark iron blade with a plait carved in its fuller and a lobed pommel.",
              "runeguard", Kind.Sword, 2, "SwordIron", CraftingStations.Forge, 2,
              C("Iron", 10), C("ElderBark", 2), C("Root", 2)),
            D("MMO_SwordRuneguardT3", "Bergwarden Sword", "A silver blade with a wide plait carved in its fuller, wolf heads on the guard.",
              "runeguard", Kind.Sword, 3, "SwordSilver", CraftingStations.Forge, 3,
              C("Silver", 8), C("FineWood", 2), C("WolfPelt", 1)),
            // Shields
            D("MMO_ShieldRuneguardT0", "Fieldward Shield", "A round oak board laced with rawhide, a narrow plait carved round its face.",
              "runeguard", Kind.Shield, 0, "ShieldWood", CraftingStations.Workbench, 1,
              C("Wood", 10), C("Flint", 3), C("LeatherScraps", 2)),
            D("MMO_ShieldRuneguardT1", "Wolfward Shield", "A round board with a bronze boss and rim, a ring-chain carved round its face.",
              "runeguard", Kind.Shield, 1, "ShieldBronzeBuckler", CraftingStations.Forge, 1,
              C("FineWood", 8), C("Bronze", 6), C("LeatherScraps", 2)),
            D("MMO_ShieldRuneguardT2", "Ravenward Shield", "An iron-clamped round board, a plait carved round its face.",
              "runeguard", Kind.Shield, 2, "ShieldBanded", CraftingStations.Forge, 2,
              C("ElderBark", 8), C("Iron", 8), C("Root", 3)),
            D("MMO_ShieldRuneguardT3", "Bergward Shield", "A silver-rimmed round board, a wide plait and a serpent interlace carved round its face.",
              "runeguard", Kind.Shield, 3, "ShieldSilver", CraftingStations.Forge, 3,
              C("FineWood", 6), C("Silver", 8), C("WolfPelt", 2)),
        };

        // Stave definitions of the casters' classes (base prefab, tint, element, per-tier
        // recipes); the staves themselves are built by CasterWeapons.
        public static List<CasterWeapons.Def> StaffDefs() => new List<CasterWeapons.Def>
        {
            Stave("MMO_StaffVolvaT0", "Bone Distaff", "A birch distaff: a basket of bent bands round a bone bead, feathers hanging below.",
                  "volva", 0, CraftingStations.Workbench, 1, "#c8b890", WandElement.Spirit,
                  C("Wood", 8), C("BoneFragments", 4), C("Feathers", 3)),
            Stave("MMO_StaffVolvaT1", "Amberbead Distaff", "A bronze-bound distaff holding a bead of amber, hung with amber beads and feathers.",
                  "volva", 1, CraftingStations.Forge, 1, "#d8a850", WandElement.Spirit,
                  C("FineWood", 8), C("Bronze", 4), C("AmberPearl", 2), C("Feathers", 4)),
            Stave("MMO_StaffVolvaT2", "Bogglass Distaff", "An iron-bound distaff holding a green bog-glass, hung with dark raven feathers.",
                  "volva", 2, CraftingStations.Forge, 2, "#6a9060", WandElement.Spirit,
                  C("ElderBark", 8), C("Iron", 4), C("AmberPearl", 3), C("Feathers", 4)),
            Stave("MMO_StaffVolvaT3", "Moonsilver Distaff", "A silver distaff holding a pale frost-glass, hung with white feathers and bone.",
                  "volva", 3, CraftingStations.Forge, 3, "#b8c8e0", WandElement.Spirit,
                  C("FineWood", 8), C("Silver", 5), C("FreezeGland", 2), C("Feathers", 4)),
            Stave("MMO_StaffStormcallerT0", "Emberbranch Staff", "A charred fork holding a smouldering ember, ember-coloured thread wrapped below.",
                  "stormcaller", 0, CraftingStations.Workbench, 1, "#d88040", WandElement.Fire,
                  C("Wood", 8), C("Resin", 4), C("Flint", 3)),
            Stave("MMO_StaffStormcallerT1", "Embercrown Staff", "A bronze-banded crown holding an ember, copper thread wrapped round the shaft.",
                  "stormcaller", 1, CraftingStations.Forge, 1, "#e08a40", WandElement.Fire,
                  C("FineWood", 8), C("Bronze", 4), C("Resin", 4), C("GreydwarfEye", 3)),
            Stave("MMO_StaffStormcallerT2", "Stormglass Staff", "An iron-banded crown clasping a storm-glass, blue thread wrapped round the shaft.",
                  "stormcaller", 2, CraftingStations.Forge, 2, "#8cb0e8", WandElement.Lightning,
                  C("ElderBark", 8), C("Iron", 4), C("SurtlingCore", 2)),
            Stave("MMO_StaffStormcallerT3", "Rimeglass Staff", "A silver-banded crown clasping a frost crystal, blue thread wrapped round the shaft.",
                  "stormcaller", 3, CraftingStations.Forge, 3, "#90d0f0", WandElement.Frost,
                  C("FineWood", 8), C("Silver", 5), C("FreezeGland", 3), C("Crystal", 2)),
        };

        /// <summary>
        /// Every stave shares the same kind, base prefab, reference prefabs and look set. Only the
        /// text, tier, station, tint, element, class and cost vary per call.
        /// </summary>
        private static CasterWeapons.Def Stave(string prefab, string name, string desc, string cls, int tier, string station, int level,
            string tint, WandElement element, params KeyValuePair<string, int>[] cost) => new CasterWeapons.Def
        {
            Prefab = prefab, Name = name, Description = desc, Tier = tier, Kind = CasterWeapons.WeaponKind.Quarterstaff,
            Station = station, StationLevel = level, Tint = tint, Refs = new[] { "Club", "KnifeFlint" }, Element = element,
            Cost = cost, Base = "AtgeirBronze", ClassId = cls, Look = Set,
        };

        /// Every class item prefab, Runeguard gear and staves alike.
        public static IEnumerable<string> Prefabs => ClassByPrefab.Keys;

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below Runeguard or
        /// Runeguard would still be null here. ToDictionary throws on a repeated key, so prefab
        /// names must be unique within and across both lists, or the whole class fails to
        /// initialize.
        /// </summary>
        private static readonly Dictionary<string, string> ClassByPrefab = Runeguard
            .ToDictionary(d => d.Prefab, d => d.ClassId)
            .Concat(StaffDefs().ToDictionary(d => d.Prefab, d => d.ClassId))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        /// The class id a class item belongs to (Classes.cs), or null.
        public static string ClassOf(string prefab) => prefab != null && ClassByPrefab.TryGetValue(prefab, out var c) ? c : null;

        /// Same, an inventory item's own class.
        public static string ClassOf(ItemDrop.ItemData item) => ClassOf(item?.m_dropPrefab != null ? item.m_dropPrefab.name : null);

        /// "<Class> item", the tooltip's class line, or null for items of no class.
        public static string RoleLabel(ItemDrop.ItemData item)
        {
            // Null when the item has no drop prefab or its prefab is not a class item.
            var c = ClassOf(item);
            // Falls back to the raw class id when the registry has no entry. For example,
            // "runeguard" with no registered class gives "runeguard item".
            return c == null ? null : (ClassRegistry.Get(c)?.Name ?? c) + " item";
        }

        /// Whether the own models are the ones shown. Public: the staves' own model (CasterWeapons) keys on it too.
        public static bool Enabled => ClassSetModels.Enabled;

        /// <summary>Every item dressed with an own model; switched when the setting changes.</summary>
        private static readonly List<Dressed> Looks = new List<Dressed>();
        /// <summary>
        /// Every class recipe added through TrackRecipe, enabled or disabled by Apply together with
        /// the models.
        /// </summary>
        private static readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();

        public static void Register()
        {
            // The items can only be cloned once vanilla prefabs exist, so the work waits for this
            // event.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
            // Without the setting entry, nothing reapplies after load, and the state set in
            // AddItems stays.
            if (Plugin.OwnArmorModels != null)
            {
                Plugin.OwnArmorModels.SettingChanged += (s, e) => Apply();
                // A config sync can change the effective setting without a local SettingChanged.
                // Repeated deliveries with no change stop at Apply's early return.
                SynchronizationManager.OnConfigurationSynchronized += (s, e) => Apply();
            }
        }

        private static void AddItems()
        {
            // Unsubscribes itself so the items are registered only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            int added = 0;
            // Each definition is guarded on its own, so one failing item is logged and the rest
            // still register. Only items for which AddItem returns true are counted.
            foreach (var d in Runeguard)
                try { if (AddItem(d)) added++; }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Class weapons: {d.Prefab} failed: {e.Message}"); }
            // Forced so the recorded state and every recipe match the setting, even when it equals
            // _shown's initial false.
            Apply(force: true);
            Plugin.Log.LogInfo($"Class weapons: {added} Runeguard item prefabs registered ({Looks.Count} with own models, shown with [Classes] OwnArmorModels)");
        }

        /// <summary>
        /// Returns false only when the base prefab is missing. An item registered without a recipe
        /// still counts as added.
        /// </summary>
        private static bool AddItem(Def d)
        {
            var basePrefab = PrefabManager.Instance.GetPrefab(d.Base);
            if (basePrefab == null) { Plugin.Log.LogWarning($"Class weapons: base prefab {d.Base} not found for {d.Prefab}"); return false; }

            var customItem = new CustomItem(d.Prefab, d.Base);
            var sh = customItem.ItemDrop.m_itemData.m_shared;
            sh.m_name = d.Name;
            sh.m_description = d.Description;
            sh.m_value = 0; // class gear is earned, not sold
            // The clone would otherwise carry the base item's set name, size and set effect.
            sh.m_setName = "";
            sh.m_setSize = 0;
            sh.m_setStatusEffect = null;
            if (d.Kind == Kind.Sword && d.Tier == 0)
            {
                // The tier-0 seax clones the bronze sword, so its damage is scaled down
                // to the club's total.
                var knife = PrefabManager.Instance.GetPrefab("Club")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                float bladeTotal = sh.m_damages.GetTotalDamage();
                if (knife != null && bladeTotal > 0f)
                {
                    // For example, with a blade total of 40 and a club total of 20, f = 0.5. Both
                    // the damages and the per-level damages are halved. Each copy is scaled and
                    // then assigned back to the shared data.
                    float f = knife.m_damages.GetTotalDamage() / bladeTotal;
                    var damages = sh.m_damages; damages.Modify(f); sh.m_damages = damages;
                    var perLevel = sh.m_damagesPerLevel; perLevel.Modify(f); sh.m_damagesPerLevel = perLevel;
                }
            }

            // The own model and icon; without them the item keeps its base's look.
            if (!Headless.Is)
            {
                // A failure in the look leaves the item registered with its base's look.
                try
                {
                    var ownIcon = ItemModels.Icon(Set, d.Prefab);
                    var look = new Dressed {
                        Shared = sh,
                        VanillaIcons = sh.m_icons,
                        OwnIcons = ownIcon != null ? new[] { ownIcon } : null,
                    };
                    // Only items that really got an own model are tracked, so Apply never touches
                    // items that still show their base look.
                    if (Dress(customItem.ItemPrefab, d.Prefab, d.Kind, look)) Looks.Add(look);
                    else Plugin.Log.LogWarning($"Class weapons: no own model for {d.Prefab}: it keeps {d.Base}'s look");
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Class weapons: look of {d.Prefab} failed: {e.Message}"); }
            }

            ItemManager.Instance.AddItem(customItem);
            // Gives the item the loot tier of its definition.
            LootRoller.SetPrefabTier(d.Prefab, d.Tier);

            // The recipe is added only when every ingredient prefab exists. Otherwise the item is
            // still registered but cannot be crafted.
            var missing = d.Cost.Select(kv => kv.Key).Where(n => PrefabManager.Instance.GetPrefab(n) == null).ToArray();
            if (missing.Length > 0) { Plugin.Log.LogWarning($"Class weapons: {d.Prefab} has no recipe, ObjectDB lacks {string.Join(", ", missing)}"); return true; }
            TrackRecipe(CasterWeapons.AddRecipe(d.Prefab, d.Station, d.StationLevel, d.Cost));
            return true;
        }

        /// Keeps a class recipe so the setting switches it along with the own models.
        public static void TrackRecipe(CustomRecipe r)
        {
            // A null recipe or a recipe without its Recipe object is ignored.
            if (r?.Recipe == null) return;
            Recipes.Add(r);
            // New recipes take the current setting at once, so they match before the next Apply.
            r.Recipe.m_enabled = Enabled;
        }


        /// <summary>
        /// Gives a stave built elsewhere its own model and icon, the same way AddItem does for
        /// Runeguard gear. It does nothing on a headless run.
        /// </summary>
        public static void DressStaff(GameObject prefab, string key, ItemDrop.ItemData.SharedData sh)
        {
            if (Headless.Is) return;
            var icon = ItemModels.Icon(Set, key);
            var look = new Dressed { Shared = sh, VanillaIcons = sh.m_icons, OwnIcons = icon != null ? new[] { icon } : null };
            if (Dress(prefab, key, Kind.Staff, look)) Looks.Add(look);
            else Plugin.Log.LogWarning($"Class weapons: no own model for {key}: it keeps the generic pole");
        }

        private static bool Dress(GameObject prefab, string key, Kind kind, Dressed look)
        {
            // These snapshots must be taken before dressing. Afterwards they tell which renderers
            // the dressing disabled and which transforms it added.
            var vanilla = prefab.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList();
            var known = new HashSet<Transform>(prefab.GetComponentsInChildren<Transform>(true));
            if (!(kind == Kind.Shield ? ItemModels.DressShield(prefab, Set, key, GlowOf(key))
                                      : ItemModels.DressAlong(prefab, Set, key, kind == Kind.Sword ? SwordGrip : StaffGrip,
                                                              GlowOf(key))))
                return false;
            // The vanilla renderers are those that were enabled before dressing and are disabled
            // now. Only these are switched back on when own models are off.
            look.Vanilla = vanilla.Where(r => r != null && !r.enabled).ToList();
            // New objects named "MMO_Model" that did not exist before dressing are the own model
            // parts.
            look.Own = prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => !known.Contains(t) && t.name == "MMO_Model").Select(t => t.gameObject).ToList();
            // Brings the newly dressed item in line with the current setting straight away.
            Show(look, Enabled);
            return true;
        }

        private static void Show(Dressed d, bool own)
        {
            // Null checks skip renderers or objects that no longer exist. Own on means vanilla
            // renderers off and own parts active, and off means the reverse.
            foreach (var r in d.Vanilla) if (r != null) r.enabled = !own;
            foreach (var o in d.Own) if (o != null) o.SetActive(own);
            // An item without an own icon keeps its vanilla icons even while own models are shown.
            if (d.Shared != null) d.Shared.m_icons = own && d.OwnIcons != null ? d.OwnIcons : d.VanillaIcons;
        }

        /// Switch every own model (the setting, on apply and on each sync delivery).
        public static void Apply(bool force = false)
        {
            var own = Enabled;
            // Without force, nothing runs when the setting equals the state last applied.
            if (!force && own == _shown) return; // nothing changed since the last switch
            _shown = own;
            foreach (var d in Looks) Show(d, own);
            // Class recipes can be crafted only while own models are shown.
            foreach (var r in Recipes) if (r?.Recipe != null) r.Recipe.m_enabled = own; // class gear's recipes follow the setting
            Plugin.Log.LogInfo($"Class weapons: own models {(own ? "on" : "off")} ({Looks.Count} items)");
        }

        /// <summary>
        /// One dressed item: its shared data, both icon sets, the vanilla renderers dressing hid
        /// and the own model objects it added, so Show can switch between them.
        /// </summary>
        private sealed class Dressed
        {
            public ItemDrop.ItemData.SharedData Shared;
            public Sprite[] VanillaIcons, OwnIcons;
            public List<Renderer> Vanilla = new List<Renderer>();
            public List<GameObject> Own = new List<GameObject>();
        }

        /// <summary>
        /// One Runeguard item: new prefab name, display text, class id, kind, tier, cloned base
        /// prefab, crafting station with its level, and ingredient costs.
        /// </summary>
        public class Def
        {
            public string Prefab, Name, Description, ClassId, Base, Station;
            public Kind Kind;
            public int Tier, StationLevel;
            public KeyValuePair<string, int>[] Cost;
        }

    }
}
