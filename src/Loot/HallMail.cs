/*
 * Defines twelve mail armour pieces, four sets of helmet, chest and legs at tiers 0 to 3, and
 * reads them back by prefab or item. Each row goes through P, which builds a definition with
 * ArmorSets.Make at Mail weight and then stamps the Hall role on it; C only pairs a material name
 * with a count for the recipe. ForcedRole resolves a prefab name through ArmorSets.Get. Is tests a
 * live item by its weight and role.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Classes;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// "Hall" mail: the chanters' wear, mail-weight sets that carry the Hall role. Prefabs
    /// HallRing/HallBronze/HallScale/HallSilver, tiers 0-3. The ring set is made at the workbench,
    /// the metal sets at the forge, the upper two gated. Pieces are built through ArmorSets.
    /// </summary>
    public static class HallMail
    {
        /// <summary>
        /// Bench and Forge must stay declared above Defs: static initializers run in textual order,
        /// so if they came later, P would receive null station names while building the rows.
        /// </summary>
        private static readonly string Bench = Jotunn.Configs.CraftingStations.Workbench;
        private static readonly string Forge = Jotunn.Configs.CraftingStations.Forge;

        /// <summary>
        /// These aliases only shorten the rows; each row passes the slot both as a string and as an
        /// ItemType, and the two must agree.
        /// </summary>
        const ItemType Helm = ItemType.Helmet, Chest = ItemType.Chest, Legs = ItemType.Legs;

        /// <summary>
        /// Builds one recipe cost entry; for example, C("Bronze", 8) asks for eight Bronze.
        /// </summary>
        private static KeyValuePair<string, int> C(string item, int n) { return new KeyValuePair<string, int>(item, n); }

        /// <summary>
        /// Every Hall row is built through this helper, so all of them share Mail weight and the
        /// Hall role. The gated flag and skill threshold go to ArmorSets.Make unchanged: the ring
        /// set asks for Leatherworking 3, and the Scale and Silver sets (skill 24 and 30) are the
        /// gated ones.
        /// </summary>
        private static ArmorSets.Def P(string id, string slot, ItemType type, string name,
            string text, string baseName, string tint, int tier, string station, string prof,
            int skill, bool gated, params KeyValuePair<string, int>[] cost)
        {
            // The weight is fixed to ArmorWeight.Mail here rather than taken per row.
            ArmorSets.Def d = ArmorSets.Make(id, slot, type, name, text, baseName, tint, tier,
                ArmorWeight.Mail, station, prof, skill, gated, cost);
            // The role is set on the returned definition after Make, so each entry in Defs carries
            // Hall whatever role Make gave it.
            d.Role = ItemRole.Hall;
            return d;
        }

        /// <summary>
        /// The role a set prefab is forced to, or null when the prefab is no set piece or has no role.
        /// </summary>
        public static ItemRole? ForcedRole(string prefab)
        {
            // A null prefab short-circuits before ArmorSets.Get is called; an unknown prefab
            // leaves d null if Get returns null for it.
            ArmorSets.Def d = prefab == null ? null : ArmorSets.Get(prefab);
            // A role of None is folded into null, so callers see "not a set piece" and "set piece
            // without a role" the same way. Each Hall def has its Role set to Hall, so it reports
            // Hall if Get returns that def.
            return d == null || d.Role == ItemRole.None ? null : d.Role;
        }

        /// <summary>True for a Hall-set mail piece.</summary>
        public static bool Is(ItemDrop.ItemData item)
        {
            // The checks run in order: null first, then IsWeighted, so Of is only asked about
            // weighted items. The test reads the item's own weight and role rather than its
            // prefab, so any weighted mail item whose role is Hall passes, not only the prefabs
            // listed in Defs.
            return item != null && ArmorWeights.IsWeighted(item)
                && ArmorWeights.Of(item) == ArmorWeight.Mail
                && ItemRoles.RoleOf(item) == ItemRole.Hall;
        }

        /// <summary>The Hall sets: ring and the metal mails. Tier band 0..3.</summary>
        public static readonly ArmorSets.Def[] Defs = new[]
        {
            P("HallRing",   "Helmet", Helm,  "Chanter's Ring Coif", "A coif of hardened leather rings, open at the throat so the voice carries.",
              "HelmetBronze", "#7a6a4e", 0, Bench, "Leatherworking", 3, false,
              C("LeatherScraps", 4), C("Resin", 3), C("Flint", 2), C("Feathers", 2)),
            P("HallRing",   "Chest",  Chest, "Chanter's Ring Shirt", "Flint-ring mail laced on a long deer-hide shirt, lighter than a warrior's, with quills sewn along the collar.",
              "ArmorBronzeChest", "#7a6a4e", 0, Bench, "Leatherworking", 3, false,
              C("LeatherScraps", 8), C("DeerHide", 2), C("Resin", 5), C("Flint", 3), C("Feathers", 3)),
            P("HallRing",   "Legs",   Legs,  "Chanter's Ring Leggings", "Leather leggings with a few rows of flint rings down the thigh.",
              "ArmorBronzeLegs", "#7a6a4e", 0, Bench, "Leatherworking", 3, false,
              C("LeatherScraps", 6), C("DeerHide", 1), C("Resin", 3), C("Flint", 2), C("Feathers", 2)),
            P("HallBronze", "Helmet", Helm,  "Chanter's Bronze Coif", "A bronze mail coif with a nasal, cut so the chanter's words are never muffled.",
              "HelmetBronze", "#b08a4a", 1, Forge, "Blacksmithing", 10, false,
              C("Bronze", 4), C("DeerHide", 1), C("GreydwarfEye", 2)),
            P("HallBronze", "Chest",  Chest, "Chanter's Bronze Hauberk", "A bronze hauberk to mid-thigh over a long tunic, a cloak pin on the right shoulder to keep the spear arm free.",
              "ArmorBronzeChest", "#b08a4a", 1, Forge, "Blacksmithing", 10, false,
              C("Bronze", 8), C("DeerHide", 2), C("GreydwarfEye", 3)),
            P("HallBronze", "Legs",   Legs,  "Chanter's Bronze Leggings", "Bronze mail leggings over wool wraps.",
              "ArmorBronzeLegs", "#b08a4a", 1, Forge, "Blacksmithing", 10, false,
              C("Bronze", 6), C("DeerHide", 2), C("GreydwarfEye", 2)),
            P("HallScale",  "Helmet", Helm,  "Chanter's Scale Coif", "An iron-scale coif lined with oxblood wool, a horn's cord knotted at the brow.",
              "HelmetBronze", "#8c7a5a", 2, Forge, "Blacksmithing", 24, true,
              C("Iron", 4), C("LeatherScraps", 2), C("Guck", 2)),
            P("HallScale",  "Chest",  Chest, "Chanter's Scale Hauberk", "Iron scale over a long oxblood tunic, belted low, with a loop at the hip for a horn.",
              "ArmorIronChest", "#8c7a5a", 2, Forge, "Blacksmithing", 24, true,
              C("Iron", 8), C("LeatherScraps", 4), C("Guck", 3)),
            P("HallScale",  "Legs",   Legs,  "Chanter's Scale Leggings", "Iron-scale leggings over padded wool.",
              "ArmorIronLegs", "#8c7a5a", 2, Forge, "Blacksmithing", 24, true,
              C("Iron", 6), C("LeatherScraps", 3), C("Guck", 2)),
            P("HallSilver", "Helmet", Helm,  "Chanter's Silver Coif", "A silver mail coif under a fur cap, warm enough for a winter's telling.",
              "HelmetDrake", "#9aa4b0", 3, Forge, "Blacksmithing", 30, true,
              C("Silver", 4), C("WolfPelt", 1), C("Crystal", 1)),
            P("HallSilver", "Chest",  Chest, "Chanter's Silver Hauberk", "Bright silver mail over a long blue tunic, a wolf-fur collar pinned on the right shoulder.",
              "ArmorWolfChest", "#9aa4b0", 3, Forge, "Blacksmithing", 30, true,
              C("Silver", 8), C("WolfPelt", 2), C("Crystal", 2)),
            P("HallSilver", "Legs",   Legs,  "Chanter's Silver Leggings", "Silver mail leggings with fur wraps at the knee.",
              "ArmorWolfLegs", "#9aa4b0", 3, Forge, "Blacksmithing", 30, true,
              C("Silver", 6), C("WolfPelt", 2), C("Crystal", 1)),
        };

        /// <summary>The Hall set ids.</summary>
        public static readonly string[] SetIds = new[] { "HallRing", "HallBronze", "HallScale", "HallSilver" };

        /// <summary>The class keys that want Hall pieces.</summary>
        public static readonly string[] Needers = new[] { "thul", "runeguard" };

        /// <summary>All Hall prefabs.</summary>
        public static IEnumerable<string> Prefabs { get { return Defs.Select(d => d.Prefab); } }
    }
}
