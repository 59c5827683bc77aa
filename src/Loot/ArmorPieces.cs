/*
 * Builds a catalog of armor pieces from a material table and registers each one as an item with a
 * crafting recipe once the vanilla prefabs exist. It also grants class-fitting starter pieces and
 * adds the armor of worn pieces to the player's body armor. A piece counts as worn when it sits in
 * the inventory with its slot name stored under the "ValheimMMO.JewelrySlot" custom-data key.
 * Every lookup (worn, armor, weight, tooltip) goes through Resolve, which maps a catalog prefab or
 * a reward copy to its Def. The static publish cache and timer belong to the local player's update
 * tick alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Loot
{
    // Worn pieces for the four extra armor slots: shoulders, feet, hands and wrists. A worn piece is
    // item data marked with its slot, and the worn set is published on the player's ZDO as one key.
    [HarmonyLib.HarmonyPatch]
    public static class ArmorPieces
    {
        /// <summary>
        /// The readable name of the ZDO entry. The ZDO itself is written under the stable hash of
        /// this name (ZdoKey), so any reader must hash the same string.
        /// </summary>
        public const string KeyPieces = "MMO_Pieces";
        /// <summary>
        /// A custom-data flag set to "1" once a kit has been handled. Its presence alone stops both
        /// GiveStarterKit and StarterKit from running again.
        /// </summary>
        public const string KeyKit = "ValheimMMO.StarterKit";
        /// <summary>
        /// Custom data holding the given slot names joined by '|'. It starts with '!' when some
        /// pieces went to the overflow, and KitMessage turns it into the announcement.
        /// </summary>
        public const string KeyKitNotice = "ValheimMMO.StarterKitNotice";
        public const string KeyStarter = "ValheimMMO.StarterPieces";

        /// <summary>
        /// The fixed slot order used for the kit, the worn-piece walk and the published string.
        /// Reordering it moves positions inside the ZDO value.
        /// </summary>
        public static readonly PieceSlot[] AllSlots =
        {
            PieceSlot.Shoulders, PieceSlot.Feet, PieceSlot.Hands, PieceSlot.Wrists
        };

        /// <summary>
        /// A delegate to Character's private m_nview field, built once so that each tick reaches
        /// the player's ZDO without a new reflection lookup.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<Character, ZNetView> NView =
            HarmonyLib.AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// The last string written and the ZDO it went to. Together with the ZDO's current value,
        /// they decide whether Player_Update writes again.
        /// </summary>
        static string _published;
        static ZDO _publishedTo;
        /// <summary>
        /// The Time.time before which Player_Update returns at once, which gives the half-second
        /// rhythm.
        /// </summary>
        static float _next;
        static readonly int ZdoKey = KeyPieces.GetStableHashCode();
        /// <summary>
        /// Station names are read from Jotunn at type load. Make maps a material's "forge" to Forge
        /// and any other station text to Bench.
        /// </summary>
        static readonly string Bench = CraftingStations.Workbench;
        static readonly string Forge = CraftingStations.Forge;
        /// <summary>
        /// The profession names each material hands to the recipe builder, along with the minimum
        /// skill in that profession.
        /// </summary>
        const string Smith = "Blacksmithing";
        const string Leather = "Leatherworking";
        const string Tailor = "Tailoring";

        /// <summary>
        /// The material table; Make turns each entry into one piece per slot. Items and Amounts
        /// price the feet, hands and wrists pieces, and PadItems and PadAmounts price the
        /// shoulders. Art, when set, names the model to borrow instead of the material's own Id.
        /// Ids must be unique, because the prefab names built from them key ByPrefab.
        /// </summary>
        static readonly Mat[] Mats =
        {
            new Mat
            {
                // Level is the station level the recipe needs and Skill the profession skill. Tier
                // sets the armor rate and decides which starter piece a level maps to.
                Id = "Leather", Tier = 0, Weight = ArmorWeight.Leather, Station = "bench", Level = 1,
                Profession = Leather, Skill = 1,
                Items = new[] { "LeatherScraps", "DeerHide" }, Amounts = new[] { 6, 2 },
                PadItems = new[] { "LeatherScraps", "DeerHide" }, PadAmounts = new[] { 6, 2 },
                Pad = "Deerhide Mantlets", Boot = "Deerhide Boots", Glove = "Deerhide Gloves", Wrist = "Deerhide Bracers",
                PadText = "Two curved pieces of boiled deer leather, laced together across the back.",
                BootText = "Soft deer leather boots, stitched at the heel.",
                GloveText = "Plain deer leather gloves, cut for a working hand.",
                WristText = "Strips of deer leather wound and laced over the forearm."
            },
            new Mat
            {
                Id = "Wool", Tier = 0, Weight = ArmorWeight.Cloth, Station = "bench", Level = 1,
                Profession = Tailor, Skill = 1,
                Items = new[] { "Feathers", "LeatherScraps" }, Amounts = new[] { 6, 3 },
                PadItems = new[] { "Feathers", "LeatherScraps" }, PadAmounts = new[] { 6, 3 },
                Pad = "Down-quilted Wraps", Boot = "Down-lined Boots", Glove = "Down-lined Mitts", Wrist = "Down-quilted Cuffs",
                PadText = "Feather down sewn between two layers of rag cloth. Warm, light, and almost no help against a tusk.",
                BootText = "Cloth boots lined with feather down: quiet on a meadow path.",
                GloveText = "Mittens of rag cloth, stuffed with feather down.",
                WristText = "Quilted cuffs that keep the wind out of a sleeve."
            },
            new Mat
            {
                Id = "Ring", Art = "Bronze", Tier = 0, Weight = ArmorWeight.Mail, Station = "bench", Level = 1,
                Profession = Leather, Skill = 3,
                Items = new[] { "LeatherScraps", "Flint" }, Amounts = new[] { 5, 3 },
                PadItems = new[] { "LeatherScraps", "Flint", "DeerHide" }, PadAmounts = new[] { 4, 4, 1 },
                Pad = "Flint-ring Pauldrons", Boot = "Flint-ring Boots", Glove = "Flint-ring Gloves", Wrist = "Flint-ring Bracers",
                PadText = "Rings of resin-hardened leather with flint scales, laced over the shoulder on a deer-hide strap.",
                BootText = "Leather boots with rows of flint-scale rings laced up the shin.",
                GloveText = "Leather gloves with flint scales sewn over the back of the hand.",
                WristText = "Hardened leather rings and flint scales, laced over the forearm."
            },
            new Mat
            {
                Id = "Bronze", Tier = 1, Weight = ArmorWeight.Mail, Station = "forge", Level = 1,
                Profession = Smith, Skill = 5,
                Items = new[] { "LeatherScraps", "TrollHide" }, Amounts = new[] { 4, 2 },
                PadItems = new[] { "Bronze", "LeatherScraps" }, PadAmounts = new[] { 3, 4 },
                Pad = "Bronze Pauldrons", Boot = "Bronze-shod Boots", Glove = "Bronze Gauntlets", Wrist = "Bronze Bracers",
                PadText = "Cast bronze plates, riveted to a leather harness.",
                BootText = "Leather boots with a bronze toecap and greave plates.",
                GloveText = "Leather gloves with riveted bronze plates over the knuckles and the back of the hand.",
                WristText = "Cast bronze bands, hinged and strapped over the forearm."
            },
            new Mat
            {
                Id = "Troll", Tier = 1, Weight = ArmorWeight.Leather, Station = "bench", Level = 2,
                Profession = Leather, Skill = 8,
                Items = new[] { "TrollHide", "LeatherScraps" }, Amounts = new[] { 2, 3 },
                PadItems = new[] { "TrollHide", "LeatherScraps" }, PadAmounts = new[] { 2, 3 },
                Pad = "Troll-hide Spaulders", Boot = "Troll-hide Boots", Glove = "Troll-hide Gloves", Wrist = "Troll-hide Bracers",
                PadText = "Layered troll hide, tough as bark and nearly as heavy as it looks.",
                BootText = "Troll hide cut and sewn to the shin, thick-soled.",
                GloveText = "Thick troll hide, sewn tight over the fingers.",
                WristText = "Troll hide wound around the forearm and pinned with bone."
            },
            new Mat
            {
                Id = "Linen", Tier = 1, Weight = ArmorWeight.Cloth, Station = "bench", Level = 2,
                Profession = Tailor, Skill = 10,
                Items = new[] { "Thistle", "GreydwarfEye", "LeatherScraps" }, Amounts = new[] { 5, 2, 2 },
                PadItems = new[] { "Thistle", "GreydwarfEye", "LeatherScraps" }, PadAmounts = new[] { 5, 2, 2 },
                Pad = "Thistle-linen Mantle", Boot = "Thistle-linen Boots", Glove = "Thistle-linen Gloves", Wrist = "Thistle-linen Cuffs",
                PadText = "Thistle fibre spun and woven into a stiff cloth mantle, a greydwarf eye stitched at each clasp.",
                BootText = "Woven thistle fibre wrapped to the knee and laced tight.",
                GloveText = "Woven thistle gloves, close-fitting and cool.",
                WristText = "Woven thistle cuffs, laced from wrist to elbow."
            },
            new Mat
            {
                Id = "Iron", Tier = 2, Weight = ArmorWeight.Mail, Station = "forge", Level = 2,
                Profession = Smith, Skill = 20,
                Items = new[] { "LeatherScraps", "TrollHide", "Entrails" }, Amounts = new[] { 4, 2, 2 },
                PadItems = new[] { "Iron", "Chain" }, PadAmounts = new[] { 3, 1 },
                Pad = "Iron Pauldrons", Boot = "Iron Greaves and Boots", Glove = "Iron Gauntlets", Wrist = "Iron Vambraces",
                PadText = "Hammered iron domes on chain, built to turn a draugr's axe.",
                BootText = "Iron shin guards riveted to a heavy boot.",
                GloveText = "Iron-plated gauntlets on chain mail cuffs.",
                WristText = "Iron vambraces, hinged and buckled."
            },
            new Mat
            {
                Id = "Root", Tier = 2, Weight = ArmorWeight.Leather, Station = "bench", Level = 2,
                Profession = Leather, Skill = 22,
                Items = new[] { "Root", "ElderBark", "LeatherScraps" }, Amounts = new[] { 3, 2, 2 },
                PadItems = new[] { "Root", "ElderBark", "LeatherScraps" }, PadAmounts = new[] { 3, 2, 2 },
                Pad = "Rootwood Mantlets", Boot = "Rootwood Boots", Glove = "Rootwood Gloves", Wrist = "Rootwood Bracers",
                PadText = "Elder bark and living roots, bound while still green. They keep growing, slowly.",
                BootText = "Elder bark soles and root-bound uppers. They grip like a living thing.",
                GloveText = "Gloves of woven root fibre, strong and slightly rough.",
                WristText = "Bark bands bound with root over the forearm."
            },
            new Mat
            {
                Id = "Bog", Tier = 2, Weight = ArmorWeight.Cloth, Station = "bench", Level = 2,
                Profession = Tailor, Skill = 24,
                Items = new[] { "Guck", "Entrails", "Ooze" }, Amounts = new[] { 3, 2, 2 },
                PadItems = new[] { "Guck", "Entrails", "Ooze" }, PadAmounts = new[] { 3, 2, 2 },
                Pad = "Bogweave Mantle", Boot = "Bogweave Boots", Glove = "Bogweave Gloves", Wrist = "Bogweave Cuffs",
                PadText = "Swamp fibre and ooze-stiffened cloth. It smells of the bog, and it holds.",
                BootText = "Cloth boots stiffened with swamp ooze, proof against the mud.",
                GloveText = "Cloth gloves stiffened with swamp ooze.",
                WristText = "Cuffs of bog-cured cloth, stiff and damp."
            },
            new Mat
            {
                Id = "IronPlate", Tier = 2, Weight = ArmorWeight.Plate, Station = "forge", Level = 2,
                Profession = Smith, Skill = 24,
                Items = new[] { "LeatherScraps", "TrollHide", "Entrails" }, Amounts = new[] { 4, 2, 2 },
                PadItems = new[] { "Iron", "Chain" }, PadAmounts = new[] { 4, 1 },
                Pad = "Plate Pauldrons", Boot = "Plate Sabatons", Glove = "Plate Gauntlets", Wrist = "Plate Vambraces",
                PadText = "Overlapping iron plates on a leather harness, the Swamp smiths' answer to the draugr.",
                BootText = "Plate-shod leather boots with articulated iron toecaps.",
                GloveText = "Leather gloves under riveted iron plates, joint by joint.",
                WristText = "Iron plate forearm guards, hinged and strapped over leather."
            },
            new Mat
            {
                Id = "Rime", Tier = 3, Weight = ArmorWeight.Cloth, Station = "bench", Level = 3,
                Profession = Tailor, Skill = 30,
                Items = new[] { "WolfPelt", "LeatherScraps" }, Amounts = new[] { 2, 3 },
                PadItems = new[] { "WolfPelt", "FreezeGland", "LeatherScraps" }, PadAmounts = new[] { 2, 2, 2 },
                Pad = "Rimeweave Mantle", Boot = "Rimeweave Boots", Glove = "Rimeweave Gloves", Wrist = "Rimeweave Cuffs",
                PadText = "Frost-grey cloth with a ruff of white wolf fur at the neck. Light, and warm against the Mountain wind.",
                BootText = "Grey cloth boots wrapped in wolf fur at the ankle.",
                GloveText = "Frost-grey cloth gloves with a wolf-fur cuff.",
                WristText = "Cuffs of grey cloth edged in white wolf fur."
            },
            new Mat
            {
                Id = "Frostfur", Tier = 3, Weight = ArmorWeight.Leather, Station = "bench", Level = 3,
                Profession = Leather, Skill = 30,
                Items = new[] { "WolfPelt", "LeatherScraps" }, Amounts = new[] { 2, 3 },
                PadItems = new[] { "WolfPelt", "LeatherScraps" }, PadAmounts = new[] { 3, 3 },
                Pad = "Frostfur Spaulders", Boot = "Frostfur Boots", Glove = "Frostfur Gloves", Wrist = "Frostfur Bracers",
                PadText = "Thick wolf pelts over boiled leather, hair out. Built for the snow line.",
                BootText = "Wolf-pelt boots, hair out, with a hard leather sole.",
                GloveText = "Pelt-backed leather gloves, thick against the cold.",
                WristText = "Strips of wolf pelt bound over leather around the forearm."
            },
            new Mat
            {
                Id = "Silver", Tier = 3, Weight = ArmorWeight.Mail, Station = "forge", Level = 3,
                Profession = Smith, Skill = 30,
                Items = new[] { "LeatherScraps", "WolfPelt" }, Amounts = new[] { 4, 1 },
                PadItems = new[] { "Silver", "LeatherScraps" }, PadAmounts = new[] { 3, 4 },
                Pad = "Silvermail Pauldrons", Boot = "Silvermail Boots", Glove = "Silvermail Gauntlets", Wrist = "Silvermail Bracers",
                PadText = "Overlapping silver scales on a leather harness, bright as the snow.",
                BootText = "Leather boots with silver scale greaves and a silvered toecap.",
                GloveText = "Leather gloves with silver scales over the back of the hand.",
                WristText = "Silver scale bands, strapped over the forearm."
            },
            new Mat
            {
                Id = "SilverPlate", Tier = 3, Weight = ArmorWeight.Plate, Station = "forge", Level = 3,
                Profession = Smith, Skill = 30,
                Items = new[] { "LeatherScraps", "WolfPelt" }, Amounts = new[] { 4, 1 },
                PadItems = new[] { "Silver", "Chain" }, PadAmounts = new[] { 4, 1 },
                Pad = "Silverplate Pauldrons", Boot = "Silverplate Sabatons", Glove = "Silverplate Gauntlets", Wrist = "Silverplate Vambraces",
                PadText = "Overlapping plates of polished silver steel on a frost-blue harness.",
                BootText = "Plate-shod boots with silver-steel toecaps and a ridged greave.",
                GloveText = "Frost-blue leather gloves under riveted silver plates, joint by joint.",
                WristText = "Silver-steel forearm plates, hinged and strapped in blue leather."
            }
        };

        /// <summary>
        /// Model set names, indexed in Make by the slot's integer value, so their order must follow
        /// the PieceSlot numbering. Static initializers run in text order, so this array,
        /// PrefabWord and Mats must stay above Defs.
        /// </summary>
        static readonly string[] Sets = { "shoulders", "boots", "gloves", "bracers" };

        /// <summary>
        /// The word placed into each prefab name as "MMO_" + word + material Id. It is indexed like
        /// Sets.
        /// </summary>
        static readonly string[] PrefabWord = { "Shoulders", "Boots", "Gloves", "Bracers" };

        /// <summary>
        /// One catalog entry: a single slot's piece in a single material, as Make builds it and as
        /// Get and Resolve return it.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// The registered item name and the ByPrefab key. It can differ from Art when the
            /// material borrows another material's model.
            /// </summary>
            public string Prefab;
            public string Name;
            public string Description;
            public string Set;       // the model set: shoulders, boots, gloves or bracers
            public string Art;       // the model prefab to borrow
            public PieceSlot Slot;
            public string Material;
            public int Tier;
            public ArmorWeight Weight;
            /// <summary>
            /// Computed once from slot, tier and weight, and copied into the item's m_armor by
            /// AddItems.
            /// </summary>
            public float Armor;
            public string Station;
            public int StationLevel;
            public string Profession;
            public int MinSkill;
            /// <summary>
            /// The recipe cost, already scaled to the slot by Make.
            /// </summary>
            public RequirementConfig[] Requirements;
        }

        // A material's four pieces: names, descriptions, station, profession and costs.
        class Mat
        {
            public string Id;
            public string Art;
            public string Station;
            public string Profession;
            public string Pad;
            public string Boot;
            public string Glove;
            public string Wrist;
            public string PadText;
            public string BootText;
            public string GloveText;
            public string WristText;
            public int Tier;
            public int Level;
            public int Skill;
            public ArmorWeight Weight;
            /// <summary>
            /// Items and Amounts run in parallel: Amounts[c] is the count of Items[c]. PadItems and
            /// PadAmounts work the same way, and each pair must have equal lengths or Make reads
            /// past the shorter array.
            /// </summary>
            public string[] Items;
            public int[] Amounts;
            public string[] PadItems;
            public int[] PadAmounts;
        }

        // The armor weights a class's starter pieces come in, first choice first.
        public static ArmorWeight[] StarterWeights(ClassDef cls)
        {
            // Mail is checked first, so a class whose flags include both mail and cloth gets mail
            // then leather. A null class falls through to leather.
            if (cls != null && (cls.Armor & ArmorKinds.Mail) != 0)
                return new[] { ArmorWeight.Mail, ArmorWeight.Leather };
            if (cls != null && (cls.Armor & ArmorKinds.Cloth) != 0)
                return new[] { ArmorWeight.Cloth };
            return new[] { ArmorWeight.Leather };
        }

        // The slot's piece at the highest open tier at or below the given one, in the first starter
        // weight the class may wear.
        public static ArmorPieces.Def StarterDef(ClassDef cls, PieceSlot slot, int tier)
        {
            var soft = StarterWeights(cls);
            // Starts no higher than the highest open tier and walks down to tier 0. A negative
            // tier skips the loop and yields null.
            int t = Mathf.Min(tier, LootRoller.MaxOpenTier);
            for (; t >= 0; t--)
                foreach (var w in soft)
                {
                    // Within a tier, weights are tried in StarterWeights order, and the first
                    // allowed def in Mats order wins. Example: a mail class at tier 1 gets the
                    // Bronze piece. If tier 1 had no allowed mail or leather piece, tier 0 is
                    // tried, where Ring is the mail entry.
                    var m = Defs.FirstOrDefault(x => x.Slot == slot && x.Tier == t && x.Weight == w
                        && ArmorWeights.Allows(cls, w));
                    if (m != null) return m;
                }
            // Null when no tier down to 0 holds an allowed piece. Both kit methods treat that as
            // not ready yet.
            return null;
        }

        /// <summary>
        /// A fresh starter item at the tier the level maps to, with levels below 1 counted as 1.
        /// Returns null when no def fits or the item can't be created.
        /// </summary>
        public static ItemDrop.ItemData NewStarter(ClassDef cls, PieceSlot slot, int level)
        {
            var d = StarterDef(cls, slot, LootRoller.TierForLevel(Mathf.Max(1, level)));
            var item = d != null ? ItemCodec.NewItem(d.Prefab, 1, 1) : null;
            if (item == null) return null;
            // The item is bound on pickup and rolled as Common at the piece's own tier with the
            // class's item role. A null class gets the default role.
            Binding.Set(item, BindType.Pickup);
            LootRoller.ApplyRarity(item, Rarity.Common, d.Tier,
                cls != null ? ItemRoles.RoleOfClass(cls.Id) : default(ItemRole), null, true, true);
            return item;
        }

        // A slot counts as taken when an armor piece marked for it sits among the items.
        static bool SlotTaken(IEnumerable<ItemDrop.ItemData> items, PieceSlot slot)
        {
            // Compared with the slot's enum name, the same string stored when a piece is marked
            // worn. A marked item that doesn't resolve to a piece leaves the slot free.
            string key = SlotName(slot);
            return items.Any(i => i.m_customData.TryGetValue(
                "ValheimMMO.JewelrySlot", out var w) && w == key && IsPiece(i));
        }

        // The announcement for a kit notice: it names the slots, and says so when some pieces were mailed.
        public static string KitMessage(string notice)
        {
            // A leading '!' records that something overflowed when the kit was given. It is
            // stripped before the text is split on '|', and empty parts are dropped.
            bool late = notice != null && notice.StartsWith("!");
            var parts = (notice ?? "").TrimStart('!').Split(new[] { '|' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.ToLowerInvariant()).ToArray();
            // A null or empty notice, or one holding only '!' and separators, gives no message.
            if (parts.Length == 0) return null;
            // Example: "!Shoulders|Feet|Hands" becomes "shoulders, feet and hands" plus the mailed
            // sentence. A single part is used as it is.
            string list = parts.Length == 1 ? parts[0]
                : string.Join(", ", parts.Take(parts.Length - 1)) + " and " + parts.Last();
            return "New armor slots: you received starter pieces for " + list
                + (late ? ". What didn't fit in your bags was mailed to you." : "");
        }

        // The starter pieces into an inventory and its custom data, a local or an offline character:
        // one for each free slot, and what doesn't fit goes to the overflow.
        public static bool GiveStarterKit(Inventory inv, IDictionary<string, string> custom,
            out int added, out List<ItemDrop.ItemData> overflow)
        {
            // The outputs are set first, so every early return leaves added at 0 and an empty
            // overflow.
            added = 0;
            overflow = new List<ItemDrop.ItemData>();
            if (custom.ContainsKey(KeyKit) || ObjectDB.instance == null) return false; // already given, or the game isn't up yet
            // Class and level come from custom data, not from a live player, which is what lets
            // this run for an offline character.
            var cls = custom.TryGetValue("ValheimMMO.Class", out var cid) ? ClassRegistry.Get(cid) : null;
            if (cls == null || inv.GetAllItems().Any(InventoryExt.Bags.IsLegacy)) return false; // no class yet, or old bags still to migrate
            // A missing or unparsable level falls back to 1.
            int level = custom.TryGetValue("ValheimMMO.Level", out var lv) && int.TryParse(lv, out var li) ? li : 1;
            var made = new List<ItemDrop.ItemData>();
            var given = new List<string>();
            // Only slots with no marked piece in the inventory get a new one, so pieces already
            // worn are kept.
            foreach (var slot in AllSlots) if (!SlotTaken(inv.GetAllItems(), slot))
            {
                var item = NewStarter(cls, slot, level);
                if (item == null) return false; // the catalog not built yet: try next open
                // The item is marked worn before it enters the inventory, so it is worn as soon as
                // it lands.
                item.m_customData["ValheimMMO.JewelrySlot"] = SlotName(slot);
                made.Add(item);
                given.Add(SlotName(slot));
            }
            // The kit counts as given from here on, even when every slot was already filled and
            // nothing was made; no notice is written then.
            custom[KeyKit] = "1";
            custom[KeyStarter] = "1";
            if (made.Count == 0) return true;
            var leftovers = new List<ItemDrop.ItemData>();
            // Pieces that AddItem refuses are kept aside rather than dropped.
            foreach (var item in made) if (!inv.AddItem(item)) leftovers.Add(item);
            // Normalize's overflow replaces the empty list, so whatever the bag layout can't hold
            // joins the refused pieces.
            overflow = InventoryExt.BagMigration.Normalize(inv).Overflow;
            // Refused pieces lose their worn mark before they go out, so they arrive as plain
            // items.
            foreach (var item in leftovers) { item.m_customData.Remove("ValheimMMO.JewelrySlot"); overflow.Add(item); }
            // Counts every piece made, including those sent to the overflow.
            added = made.Count;
            // Example: when wrists and hands were given and something overflowed, the notice is
            // "!Hands|Wrists" in AllSlots order.
            custom[KeyKitNotice] = (overflow.Count > 0 ? "!" : "") + string.Join("|", given.ToArray());
            return true;
        }

        // On the server or a local game, a player gets the class's starter pieces once, worn in each
        // free slot, and a notice naming those slots.
        public static void StarterKit(Player p)
        {
            // Runs only on the server or when no ZNet instance exists, such as a game with no
            // network.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            var cls = ClassRegistry.Of(p);
            if (cls == null || p.m_customData.ContainsKey(KeyKit) || ObjectDB.instance == null) return;
            var inv = p.GetInventory();
            // Slots with nothing worn. Filled slots get no piece but are still covered by the flag
            // set below.
            var slots = AllSlots.Where(s => Worn(p, s) == null).ToArray();
            if (inv.GetEmptySlots() < slots.Length) return; // no room for them all: wait
            // Every piece is made before any is added, so a null from NewStarter leaves the
            // inventory and the flags untouched, and the whole kit is retried on a later tick.
            var firsts = new List<ItemDrop.ItemData>();
            foreach (var s in slots)
            {
                var item = NewStarter(cls, s, ProgressionData.Get(p).Level);
                if (item == null) return; // the catalog not built yet: try next open
                firsts.Add(item);
            }
            for (int i = 0; i < firsts.Count; i++)
            {
                // slots and firsts share indices: each piece is added, then worn through the
                // character menu in the matching gear slot.
                inv.AddItem(firsts[i]);
                CharacterMenu.Equip(p, GearSlotOf(slots[i]), firsts[i]);
            }
            p.m_customData[KeyKit] = "1";
            p.m_customData[KeyStarter] = "1";
            // No '!' prefix here, because the room check above means every piece fits.
            if (firsts.Count > 0) p.m_customData[KeyKitNotice] = string.Join("|",
                slots.Select(SlotName).ToArray());
        }

        // Twice a second for the local player: take off pieces the class may not wear, hand out the
        // starter kit, and publish the worn pieces on the player's ZDO when they change.
        [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
        [HarmonyLib.HarmonyPostfix]
        static void Player_Update(Player __instance)
        {
            // Acts only for the local player, and at most once every half second.
            if (__instance != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 0.5f;
            // ToList takes a snapshot of the worn pieces, so unmarking one doesn't disturb the
            // lazy walk over the slots.
            foreach (var worn in AllWorn(__instance).ToList())
                if (ArmorWeights.Blocks(ClassRegistry.Of(__instance), worn))
                {
                    // Removing the mark takes the piece off, but it stays in the inventory. The
                    // player is told why, and stats are invalidated so the lost armor shows.
                    worn.m_customData.Remove("ValheimMMO.JewelrySlot");
                    __instance.Message(MessageHud.MessageType.Center, ArmorWeights.Why(
                        ClassRegistry.Of(__instance), worn));
                    StatCalculator.Invalidate();
                }
            StarterKit(__instance); // before the published check, so the round's first values carry it
            var published = Published(__instance);
            var nv = NView(__instance);
            // Without a valid view there is no ZDO to write to, so the next tick tries again.
            if (nv == null || !nv.IsValid()) return;
            var zdo = nv.GetZDO();
            // The write is skipped only when the string, the target ZDO and the value already in
            // it all match. A different ZDO object, or a ZDO value that differs from the last one
            // sent, forces a rewrite.
            if (published == _published && zdo == _publishedTo && zdo.GetString(ZdoKey, "") == published)
                return;
            // The cache is updated only after an actual write.
            zdo.Set(ZdoKey, published);
            _published = published;
            _publishedTo = zdo;
        }

        // A recipe's amounts scale with the slot's share of the set, the shoulders' 0.4 being full.
        static float RecipeScale(PieceSlot slot)
        {
            // Example: a slot with a share of 0.2 would get a scale of 0.5, halving every amount.
            // The shoulders pay their table amounts unchanged.
            return SlotShares.Of(slot) / 0.4f;
        }

        /// <summary>
        /// Recover is true, so the game marks these resources as returned when the piece is
        /// deconstructed.
        /// </summary>
        static RequirementConfig R(string item, int amount)
        {
            return new RequirementConfig { Item = item, Amount = amount, Recover = true };
        }

        // A worn piece's protection: its region's share of the set, at the tier's rate and weight bonus.
        public static float ArmorFor(PieceSlot slot, int tier, ArmorWeight weight)
        {
            return SlotShares.ArmorFor(SlotShares.Of(slot), tier, weight);
        }

        /// <summary>
        /// Builds one Def for one slot and material, picking the slot's name, text and cost list
        /// from the material. Slots other than hands, feet and shoulders take the wrist fields.
        /// </summary>
        static Def Make(PieceSlot slot, Mat m)
        {
            int i = (int)slot;
            string name;
            switch (slot)
            {
                case PieceSlot.Hands: name = m.Glove; break;
                case PieceSlot.Feet: name = m.Boot; break;
                case PieceSlot.Shoulders: name = m.Pad; break;
                default: name = m.Wrist; break;
            }
            string text;
            switch (slot)
            {
                case PieceSlot.Hands: text = m.GloveText; break;
                case PieceSlot.Feet: text = m.BootText; break;
                case PieceSlot.Shoulders: text = m.PadText; break;
                default: text = m.WristText; break;
            }
            // Only the shoulders pay PadItems; the other three slots share Items.
            bool body = slot == PieceSlot.Shoulders;
            var costSource = body ? m.PadItems : m.Items;
            var costAmount = body ? m.PadAmounts : m.Amounts;
            var cost = new RequirementConfig[costSource.Length];
            for (int c = 0; c < cost.Length; c++)
                cost[c] = R(costSource[c], Math.Max(1, (int)Math.Ceiling(costAmount[c] * RecipeScale(slot) - 0.001f)));
            // Art falls back to the material's own Id. Ring sets Art to Bronze, so its pieces have
            // their own prefab names but borrow the bronze models.
            return new Def
            {
                Prefab = "MMO_" + PrefabWord[i] + m.Id, Art = "MMO_" + PrefabWord[i] + (m.Art ?? m.Id),
                Name = name, Description = text, Set = Sets[i],
                Slot = slot, Material = m.Id, Tier = m.Tier, Weight = m.Weight,
                Armor = ArmorFor(slot, m.Tier, m.Weight), Station = m.Station == "forge" ? Forge : Bench,
                StationLevel = m.Level, Profession = m.Profession, MinSkill = m.Skill, Requirements = cost
            };
        }

        // Every slot's piece in every material.
        public static readonly Def[] Defs =
            new[] { PieceSlot.Shoulders, PieceSlot.Feet, PieceSlot.Hands, PieceSlot.Wrists }
            .SelectMany(s => Mats.Select(m => Make(s, m)))
            .ToArray();

        /// <summary>
        /// Built at type load from Defs, which must be initialized first. ToDictionary throws on a
        /// repeated prefab name, which would fail the whole type.
        /// </summary>
        static readonly Dictionary<string, Def> ByPrefab = Defs.ToDictionary(d => d.Prefab);

        /// <summary>
        /// The enum name is the string stored in custom data and in kit notices. Renaming a
        /// PieceSlot member would leave existing marks unmatched.
        /// </summary>
        public static string SlotName(PieceSlot s)
        {
            return s.ToString();
        }

        /// <summary>
        /// Maps a piece slot to the character menu's gear slot used by Equip. Wrists is the result
        /// for any other value.
        /// </summary>
        public static GearSlot GearSlotOf(PieceSlot s)
        {
            switch (s)
            {
                case PieceSlot.Hands: return GearSlot.Hands;
                case PieceSlot.Feet: return GearSlot.Feet;
                case PieceSlot.Shoulders: return GearSlot.Shoulders;
                default: return GearSlot.Wrists;
            }
        }

        /// <summary>
        /// Returns the same enum name as SlotName, but serves the player-facing text in
        /// descriptions and tooltips.
        /// </summary>
        public static string DisplaySlot(PieceSlot s)
        {
            return s.ToString();
        }

        // The piece's catalog def, or null: its display name, slot, material, weight and cost.
        public static Def Get(string prefab)
        {
            // A null prefab or an unknown name gives null rather than an exception.
            return prefab != null && ByPrefab.TryGetValue(prefab, out var d) ? d : null;
        }

        // The catalog def behind a prefab, a reward copy's or its own: a reward copy is read through
        // the base it was made from.
        public static Def Resolve(string prefab)
        {
            // A catalog prefab resolves to itself. Otherwise the reward definition's Base names
            // the catalog prefab to read, and an unknown prefab gives null.
            var own = Get(prefab);
            if (own != null) return own;
            var copy = QuestRewards.DefOfPrefab(prefab);
            return copy == null ? null : Get(copy.Base);
        }

        public static Def Resolve(ItemDrop.ItemData item)
        {
            // A null item, or one without a drop prefab, resolves to null.
            return Resolve(item?.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        }

        public static bool IsPiecePrefab(string prefab)
        {
            return Resolve(prefab) != null;
        }

        /// <summary>
        /// Catalog prefabs and reward copies both count as pieces.
        /// </summary>
        public static bool IsPiece(ItemDrop.ItemData item)
        {
            return Resolve(item) != null;
        }

        // Which jewelry slot a piece files under: its own slot, None for a prefab that isn't one.
        public static JewelryKind KindOf(string prefab)
        {
            var d = Resolve(prefab);
            if (d == null) return JewelryKind.None;
            switch (d.Slot)
            {
                case PieceSlot.Shoulders: return JewelryKind.Shoulders;
                case PieceSlot.Feet: return JewelryKind.Feet;
                case PieceSlot.Hands: return JewelryKind.Hands;
                default: return JewelryKind.Wrists;
            }
        }

        // What the piece counts as in a class's armor-weight lists: a reward copy carries the weight its
        // reward names, if any, else the base piece's.
        public static ArmorWeight WeightOfPrefab(string prefab)
        {
            var d = Resolve(prefab);
            if (d == null) return ArmorWeight.None;
            // For a catalog prefab the reward lookup is skipped. A reward copy's weight text is
            // parsed ignoring case, and empty or unknown text falls back to the base def's weight.
            var rw = d.Prefab == prefab ? null : QuestRewards.DefOfPrefab(prefab);
            return rw != null && !string.IsNullOrEmpty(rw.ArmorWeight)
                && Enum.TryParse(rw.ArmorWeight, true, out ArmorWeight w) ? w : d.Weight;
        }

        public static IEnumerable<string> OfTier(int tier)
        {
            // Catalog prefabs only, not reward copies. The sequence is lazy and filters Defs each
            // time it is enumerated.
            return Defs.Where(d => d.Tier == tier).Select(d => d.Prefab);
        }

        // A piece's share of the set's protection: its slot's fraction.
        public static float StatShare(ItemDrop.ItemData item)
        {
            // The item must resolve to a piece; otherwise Resolve returns null and Slot can't be
            // read.
            return SlotShares.Of(Resolve(item).Slot);
        }

        // Builds the items once the vanilla prefabs are available.
        public static void Register()
        {
            // Must be called before the vanilla-prefabs event fires, or AddItems never runs.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        static void AddItems()
        {
            // Unhooking first makes the build run only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            int n = 0;
            foreach (var d in Defs)
                try
                {
                    // Each piece is a clone of the vanilla Ruby item, with its shared data
                    // overwritten below.
                    var ci = new CustomItem(d.Prefab, "Ruby");
                    var s = ci.ItemDrop.m_itemData.m_shared;
                    s.m_name = d.Name;
                    s.m_description = d.Description + " Wear it in the " + DisplaySlot(d.Slot)
                        + " slot of the character menu (K).";
                    s.m_itemType = ItemDrop.ItemData.ItemType.Misc; // the character menu wears it, not the game's equip
                    s.m_maxStackSize = 1;
                    s.m_maxQuality = 1;
                    s.m_useDurability = false;
                    // Carry weight by slot: 2 for feet, 1.5 for shoulders, and 0.5 for hands and
                    // wrists.
                    s.m_weight = d.Slot == PieceSlot.Feet ? 2f : d.Slot == PieceSlot.Shoulders ? 1.5f : 0.5f;
                    s.m_value = 0;
                    s.m_teleportable = true;
                    s.m_armor = d.Armor; // item.GetArmor() reads this field
                    s.m_armorPerLevel = 0f;
                    // Nothing inherited from the base item: no equip effect and no set.
                    s.m_equipStatusEffect = null;
                    s.m_setName = "";
                    s.m_setSize = 0;
                    s.m_setStatusEffect = null;
                    // Headless runs skip icons and ground models; the item, tier and recipe are
                    // still registered.
                    if (!Headless.Is)
                    {
                        // the model's icon, or a placeholder
                        var icon = PieceModels.Icon(d.Set, d.Art) ?? PieceModels.Placeholder(d);
                        // With neither a model icon nor a placeholder, the icons inherited from
                        // the base item are left in place.
                        if (icon != null) s.m_icons = new[] { icon };
                        // the look of the dropped item
                        PieceModels.DressGround(ci.ItemPrefab, d);
                    }
                    ItemManager.Instance.AddItem(ci);
                    // The tier and recipe are registered only after AddItem succeeds, because an
                    // exception skips the rest of this def.
                    LootRoller.SetPrefabTier(d.Prefab, d.Tier);
                    Professions.Crafting.AddGearRecipe(d.Prefab, d.Station, d.StationLevel, d.Profession,
                        d.MinSkill, d.Requirements);
                    // n counts only defs that got through every step. A failure is logged and the
                    // loop moves on to the next def.
                    n++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Armor pieces: " + d.Prefab + " failed: " + e.Message); }
            Plugin.Log.LogInfo($"Armor pieces: {n} item prefabs registered");
        }

        // A character's worn piece in a slot: inventory items flagged with the slot key.
        public static ItemDrop.ItemData Worn(Player p, PieceSlot slot)
        {
            // The slot's enum name is the mark a worn piece carries.
            string key = SlotName(slot);
            var inv = p?.GetInventory();
            // The first inventory item carrying the mark that also resolves to a piece. A marked
            // non-piece is ignored, and a null player or inventory gives null.
            return inv?.GetAllItems().FirstOrDefault(i => i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var w) && w == key && IsPiece(i));
        }

        // Every worn armor piece, once.
        public static IEnumerable<ItemDrop.ItemData> AllWorn(Player p)
        {
            // Yields at most one piece per slot, in AllSlots order. It is lazy, so each
            // enumeration reads the inventory again.
            foreach (var s in AllSlots)
            {
                var w = Worn(p, s);
                if (w != null) yield return w;
            }
        }

        // The worn prefabs slot by slot, joined by ';', or empty when none is worn.
        public static string Published(Player p)
        {
            // Each slot keeps its position even when empty. Example: only feet worn gives ";X;;",
            // where X is the feet prefab. Worn only returns items that resolve, which needs a drop
            // prefab, so reading .name is reached only with one present.
            var names = AllSlots.Select(s => Worn(p, s)?.m_dropPrefab.name ?? "").ToArray();
            // With nothing worn, the result is "" rather than ";;;".
            return names.All(x => x.Length == 0) ? "" : string.Join(";", names);
        }

        // A piece's armor, capped at the level-sync reference piece while level sync is on.
        public static float ArmorOf(Player p, ItemDrop.ItemData item)
        {
            float answer = item.GetArmor();
            // Under level sync, the armor is capped at the reference piece for the sync tier, this
            // slot and the piece's weight; a weaker piece keeps its own value. Outside sync, the
            // item's own value stands.
            if (Progression.LevelSync.Active(p))
                answer = Mathf.Min(answer, Progression.LevelSync.RefPieceArmor(
                    Progression.LevelSync.Current.Tier, Resolve(item).Slot, ArmorWeights.Of(item)));
            return answer;
        }

        // The extra protection the worn pieces give, for the Player_GetBodyArmor postfix.
        public static float TotalArmor(Player p)
        {
            // Broken pieces add nothing; every other worn piece adds its armor, capped when level
            // sync is on.
            return AllWorn(p).Where(i => !World.DeathSystem.IsBroken(i)).Sum(i => ArmorOf(p, i));
        }

        // Add the worn pieces' protection to what the player reports.
        [HarmonyLib.HarmonyPatch(typeof(Player), "GetBodyArmor")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(600)]
        static void Player_GetBodyArmor(Player __instance, ref float __result)
        {
            // Priority 600 is above Harmony's default, so this postfix runs before
            // default-priority postfixes on the same method. Without an inventory there is nothing
            // worn, and the result is left alone.
            if (__instance == null || __instance.GetInventory() == null) return;
            __result += TotalArmor(__instance);
        }

        // The slot, armor and weight of a piece, under its own text in the hover.
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyLib.HarmonyPostfix]
        static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Only pieces, catalog entries or reward copies, get the extra lines.
            var d = Resolve(item);
            if (d == null) return;
            // The weight line appears only when armor weights are enabled and the name isn't
            // "free". Its first letter is upper-cased.
            var weight = ArmorWeights.Enabled ? ArmorWeights.Name(ArmorWeights.Of(item)) : null;
            // Armor prints with at most one decimal, so 12 shows as "12" and 4.5 as "4.5".
            __result += string.Format("\n<color=#c8c8c8>{0} armor</color>\nArmor: <color=orange>{1:0.#}</color>",
                    DisplaySlot(d.Slot), item.GetArmor())
                + (weight != null && weight != "free"
                    ? string.Format("\n<color=#c8c8c8>{0}{1} armor</color>", char.ToUpperInvariant(weight[0]), weight.Substring(1))
                    : "");
        }
    }
}
