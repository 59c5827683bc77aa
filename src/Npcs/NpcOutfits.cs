/*
 * Chooses an NPC's body model, hair, colours, armour and held gear from its data, so the same NPC
 * always looks the same. Resolve derives a biome, a kit and a model, fills the armour and hand
 * slots from per-biome or per-class tables by kit, and rolls hair and colours from a hash of the
 * id. It then applies any per-slot overrides from the NPC's look data and narrows each slot's
 * '|'-separated alternatives to the first prefab the game's ObjectDB knows, then fixes which hand
 * holds what. Style lists and a one-time validation flag are cached in static fields, and the
 * ObjectDB-backed helpers return empty or false until ObjectDB.instance exists.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ValheimMMO.Quests;

namespace ValheimMMO.Npcs
{
    public static class NpcOutfits
    {
    /// <summary>
    /// Armour for one weight class; each string is a spec of '|'-separated prefab names tried left
    /// to right, and a null Helmet leaves the head bare.
    /// </summary>
    private class Set
        {
            public readonly string Helmet, Chest, Legs, Cape;

            public Set(string helmet, string chest, string legs, string cape)
            {
                Helmet = helmet;
                Chest = chest;
                Legs = legs;
                Cape = cape;
            }
        }

        /// <summary>
        /// One biome's armour sets and item specs; Staff and HealStaff are only filled from
        /// mistlands onward, so earlier biomes yield null for them and Resolve falls back from
        /// that.
        /// </summary>
        private class BiomeGear
        {
            public Set Heavy, Light, Cloth;
            /// <summary>
            /// Weapon specs; an entry can end in a fallback of another weapon type, as meadows'
            /// Sword does with AxeFlint.
            /// </summary>
            public string Sword, Axe, Spear, Mace, Knife, Bow, Shield, Staff, HealStaff;
            /// <summary>
            /// Tool specs read by the worker and profession kits.
            /// </summary>
            public string Pick, Farm, Lantern;
        }

        /// <summary>
        /// Keyed by the lower-case biome names that BiomeOf returns, with lookups ignoring case;
        /// Resolve and GuardKit fall back to the meadows entry for any key not present.
        /// </summary>
        private static readonly Dictionary<string, BiomeGear> Biomes = new Dictionary<string, BiomeGear>(StringComparer.OrdinalIgnoreCase)
        {
            ["meadows"] = new BiomeGear
            {
                Heavy = new Set(
                    "HelmetBronze|HelmetLeather", "ArmorBronzeChest|ArmorLeatherChest",
                    "ArmorBronzeLegs|ArmorLeatherLegs", "CapeDeerHide"),
                Light = new Set("HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide"),
                Cloth = new Set(null, "ArmorRagsChest", "ArmorRagsLegs", "CapeDeerHide"),
                Sword = "SwordBronze|AxeFlint", Axe = "AxeFlint", Spear = "SpearFlint", Mace = "Club",
                Knife = "KnifeFlint", Bow = "Bow", Shield = "ShieldWood",
                Pick = "PickaxeAntler", Farm = "Hoe", Lantern = "Torch"
            },
            ["forest"] = new BiomeGear
            {
                Heavy = new Set("HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide"),
                Light = new Set("HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide"),
                Cloth = new Set(null, "ArmorLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide"),
                Sword = "SwordBronze", Axe = "AxeBronze", Spear = "SpearBronze", Mace = "MaceBronze",
                Knife = "KnifeCopper", Bow = "BowFineWood", Shield = "ShieldBronzeBuckler",
                Pick = "PickaxeBronze", Farm = "Hoe", Lantern = "Torch"
            },
            ["swamp"] = new BiomeGear
            {
                Heavy = new Set("HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide"),
                Light = new Set("HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeTrollHide"),
                Cloth = new Set(null, "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide"),
                Sword = "SwordIron", Axe = "AxeIron", Spear = "SpearElderbark", Mace = "MaceIron",
                Knife = "KnifeChitin", Bow = "BowHuntsman", Shield = "ShieldBanded|ShieldIronBuckler",
                Pick = "PickaxeIron", Farm = "Cultivator", Lantern = "Torch"
            },
            ["mountain"] = new BiomeGear
            {
                Heavy = new Set("HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf"),
                Light = new Set("HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf"),
                Cloth = new Set(null, "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf"),
                Sword = "SwordSilver", Axe = "AxeIron", Spear = "SpearWolfFang", Mace = "MaceSilver",
                Knife = "KnifeSilver", Bow = "BowDraugrFang", Shield = "ShieldSilver|ShieldSerpentscale",
                Pick = "PickaxeIron", Farm = "Cultivator", Lantern = "Torch"
            },
            ["plains"] = new BiomeGear
            {
                Heavy = new Set("HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox|CapeLinen"),
                Light = new Set("HelmetLox|HelmetPadded", "ArmorLoxChest|ArmorPaddedCuirass", "ArmorLoxLegs|ArmorPaddedGreaves", "CapeLinen"),
                Cloth = new Set(null, "ArmorLoxChest|ArmorFenringChest", "ArmorLoxLegs|ArmorFenringLegs", "CapeLinen"),
                Sword = "SwordBlackmetal", Axe = "AxeBlackMetal", Spear = "AtgeirBlackmetal", Mace = "MaceNeedle",
                Knife = "KnifeBlackMetal", Bow = "BowDraugrFang", Shield = "ShieldBlackmetal",
                Pick = "PickaxeBlackMetal", Farm = "Scythe|Cultivator", Lantern = "Torch"
            },
            ["mistlands"] = new BiomeGear
            {
                Heavy = new Set("HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather"),
                Light = new Set("HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather"),
                Cloth = new Set("HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather"),
                Sword = "SwordMistwalker", Axe = "AxeJotunBane", Spear = "SpearCarapace", Mace = "MaceNeedle|MaceSilver",
                Knife = "KnifeBlackMetal", Bow = "BowSpineSnap", Shield = "ShieldCarapace|ShieldCarapaceBuckler",
                Staff = "StaffFireball|StaffIceShards", HealStaff = "StaffShield",
                Pick = "PickaxeBlackMetal", Farm = "Scythe|Cultivator", Lantern = "Lantern|Torch"
            },
            ["ashlands"] = new BiomeGear
            {
                Heavy = new Set("HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh"),
                Light = new Set("HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "CapeAsksvin"),
                Cloth = new Set("HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "CapeAsh"),
                Sword = "SwordNiedhogg|SwordDyrnwyn", Axe = "AxeBerzerkr|AxeJotunBane", Spear = "SpearSplitner",
                Mace = "MaceEldner", Knife = "KnifeBlackMetal", Bow = "BowAshlands", Shield = "ShieldFlametal",
                Staff = "StaffLightning|StaffClusterbomb", HealStaff = "StaffGreenRoots",
                Pick = "PickaxeBlackMetal", Farm = "Scythe|Cultivator", Lantern = "Lantern|Torch"
            },
            ["deepnorth"] = new BiomeGear
            {
                Heavy = new Set("HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "CapeDeepNorth"),
                Light = new Set("HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "CapeDeepNorth"),
                Cloth = new Set("HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "CapeDeepNorthMage"),
                Sword = "SwordGold|SwordNiedhogg", Axe = "AxeGold|AxeJotunBane", Spear = "SpearGold|SpearSplitner",
                Mace = "MaceGold|MaceEldner", Knife = "KnifeGold|KnifeBlackMetal", Bow = "BowGold|BowAshlands",
                Shield = "ShieldGold|ShieldFlametal", Staff = "StaffThunderBlood|StaffLightning",
                HealStaff = "StaffFrostOrbs|StaffGreenRoots",
                Pick = "PickaxeBlackMetal", Farm = "Scythe|Cultivator", Lantern = "Lantern_DN|Lantern|Torch"
            }
        };

        /// <summary>
        /// A fixed outfit for a class trainer; slots left unset stay null and so stay empty.
        /// </summary>
        private class TrainerKit
        {
            /// <summary>
            /// These are copied as they stand, and Finish later moves items between hands by their
            /// item type.
            /// </summary>
            public string Helmet, Chest, Legs, Cape, Right, Left, RightBack;
            public bool HideHelmet;
        }

        /// <summary>
        /// Keys are matched against NpcDef.classId ignoring case; a trainer whose classId is null
        /// or absent here gets the biome's light set instead.
        /// </summary>
        private static readonly Dictionary<string, TrainerKit> Trainers = new Dictionary<string, TrainerKit>(StringComparer.OrdinalIgnoreCase)
        {
            ["warrior"] = new TrainerKit
            {
                Helmet = "HelmetBronze", Chest = "ArmorBronzeChest", Legs = "ArmorBronzeLegs",
                Cape = "CapeTrollHide", Right = "AxeBronze", Left = "ShieldBronzeBuckler"
            },
            ["ranger"] = new TrainerKit
            {
                Helmet = "HelmetTrollLeather", Chest = "ArmorTrollLeatherChest", Legs = "ArmorTrollLeatherLegs",
                Cape = "CapeTrollHide", Left = "BowFineWood", RightBack = "KnifeCopper", HideHelmet = true
            },
            ["runeguard"] = new TrainerKit
            {
                Helmet = "HelmetIron", Chest = "ArmorIronChest", Legs = "ArmorIronLegs",
                Cape = "CapeTrollHide", Right = "MaceIron|MaceBronze", Left = "ShieldBanded|ShieldBronzeBuckler"
            },
            ["volva"] = new TrainerKit
            {
                Helmet = "HelmetMage", Chest = "ArmorMageChest|ArmorRagsChest", Legs = "ArmorMageLegs|ArmorRagsLegs",
                Cape = "CapeDeerHide", Right = "StaffShield|StaffGreenRoots", HideHelmet = true
            },
            ["stormcaller"] = new TrainerKit
            {
                Helmet = "HelmetMage", Chest = "ArmorMageChest|ArmorRagsChest", Legs = "ArmorMageLegs|ArmorRagsLegs",
                Cape = "CapeLinen", Right = "StaffLightning|StaffFireball", HideHelmet = true
            },
            ["thul"] = new TrainerKit
            {
                Helmet = "HelmetBronze", Chest = "ArmorBronzeChest", Legs = "ArmorBronzeLegs",
                Cape = "CapeDeerHide", Right = "SpearBronze|SpearFlint", Left = "ShieldWood", HideHelmet = true
            }
        };

        /// <summary>
        /// First names that give the female model before the ending rule is tried.
        /// </summary>
        private static readonly HashSet<string> Female = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sigrun", "Astrid", "Hilda", "Eyra", "Groa", "Vigdis", "Gunnhild", "Sif", "Ingrid", "Kari",
            "Thyra", "Yrsa", "Dagny", "Solveig", "Eldrid", "Valka", "Ragna", "Gudrun", "Bera", "Tove",
            "Alfhild", "Asa", "Gyda", "Tofa", "Una", "Ragnfrid", "Ragnhild", "Sigrid", "Ylva", "Hervor",
            "Saga", "Eir", "Skuld", "Hlokk", "Gondul", "Mist", "Hrist", "Svipul", "Freydis", "Helga", "Runa", "Embla"
        };

        /// <summary>
        /// First names that give the male model; checked after Female, so a name in both sets would
        /// count as female.
        /// </summary>
        private static readonly HashSet<string> Male = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bjorn", "Ulf", "Torvald", "Hakon", "Sten", "Orm", "Hallvard", "Kolbein", "Geir", "Vali",
            "Hrafn", "Sindri", "Brand", "Audun", "Leif", "Ragnvald", "Hjalmar", "Ketil", "Solvi", "Hrolf",
            "Bersi", "Orvar", "Grimkell", "Sigvat", "Thorgest"
        };

        /// <summary>
        /// Suffixes that mark a first name as female when neither set holds it; any match counts,
        /// so their order has no effect.
        /// </summary>
        private static readonly string[] FemaleEndings =
        {
            "hild", "hildr", "run", "rid", "frid", "dis", "veig", "gerd", "borg", "laug", "unn", "ny", "ey", "ja", "a"
        };

        /// <summary>
        /// Hair tints for NPCs whose titles do not mark them as aged, chosen by a hash roll.
        /// </summary>
        private static readonly Vector3[] HairColours =
        {
            new Vector3(1.00f, 0.90f, 0.70f), // bleached
            new Vector3(0.92f, 0.74f, 0.45f), // fair
            new Vector3(0.84f, 0.52f, 0.30f), // ginger
            new Vector3(0.62f, 0.28f, 0.12f), // copper brown
            new Vector3(0.45f, 0.22f, 0.11f), // ash brown
            new Vector3(0.38f, 0.26f, 0.16f), // medium brown
            new Vector3(0.22f, 0.15f, 0.10f), // dark brown
            new Vector3(0.09f, 0.08f, 0.07f), // near black
        };

        /// <summary>
        /// Starting tint for aged hair, which is blended from here toward white.
        /// </summary>
        private static readonly Vector3 Grey = new Vector3(0.66f, 0.64f, 0.62f);
        /// <summary>
        /// Darkest skin tint; skin is blended from white toward this by at most 75 percent.
        /// </summary>
        private static readonly Vector3 DarkSkin = new Vector3(0.45f, 0.33f, 0.25f);

        /// <summary>
        /// Sorted style names cached by Styles; they stay null or empty until ObjectDB has loaded.
        /// </summary>
        private static List<string> _hair;
        private static List<string> _beards;
        /// <summary>
        /// Set by ValidateOnce so the prefab check and its log line happen once per process.
        /// </summary>
        private static bool _validated;

        /// <summary>
        /// These specs are also fed to Validate so their prefabs are checked along with the tables.
        /// </summary>
        private const string FlightCape = "CapeFeather|CapeLinen";
        private const string SmithTool = "Hammer"; // held in hand like a tool
        private const string SmithBelt = "BeltStrength";

        /// <summary>
        /// Returns 1 for the female model and 0 for the male, and reports in source which rule
        /// decided: "data" for an explicit look.model, "name" for the name sets, "ending"
        /// otherwise. An explicit model starting with f or F, or exactly "1", gives 1; any other
        /// given value, such as "male" or "0", gives 0.
        /// </summary>
        public static int ModelOf(NpcDef def, out string source)
        {
            string m = def.look?.model;
            if (!string.IsNullOrEmpty(m))
            {
                source = "data";
                return m.StartsWith("f", StringComparison.OrdinalIgnoreCase) || m == "1" ? 1 : 0;
            }
            // Only the first word of the name, or of the id when the name is null, is used; a
            // blank value becomes "", which matches no set or ending and gives 0.
            string first = (def.name ?? def.id ?? "").Trim().Split(' ')[0];
            if (Female.Contains(first)) { source = "name"; return 1; }
            if (Male.Contains(first)) { source = "name"; return 0; }
            string lower = first.ToLowerInvariant();
            source = "ending";
            // The name must be at least two letters longer than the ending, so "Thora" ending in
            // "a" has 5 > 2 and gives 1, while a two-letter name such as "Ea" gives 0.
            return FemaleEndings.Any(e => lower.Length > e.Length + 1 && lower.EndsWith(e)) ? 1 : 0;
        }

        /// <summary>
        /// True when any word occurs anywhere in text ignoring case, so "Huntmaster" matches
        /// "hunt"; an empty word list gives false.
        /// </summary>
        private static bool Has(string text, params string[] words)
        {
            return words.Any(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Picks the kit name that Resolve switches on. An explicit look.kit wins, lowercased but
        /// not checked, so an unknown kit lands in Resolve's default case; otherwise the role is
        /// matched exactly and with case, and a missing or unlisted role falls through to the title
        /// rules.
        /// </summary>
        public static string KitOf(NpcDef def)
        {
            if (!string.IsNullOrEmpty(def.look?.kit)) return def.look.kit.ToLowerInvariant();
            switch (string.IsNullOrEmpty(def.role) ? "quest" : def.role)
            {
                case "classtrainer": return "trainer";
                case "dualspec": return "elder";
                case "trainer": return "profession";
                case "flight": return "flight";
                case "riding": return "hunter";
                case "harbour":
                case "ferry": return "worker";
                case "banker":
                case "games":
                case "auctioneer":
                case "guildsteward":
                case "mailbox":
                case "noticeboard":
                case "repeatables":
                case "transmog":
                case "vendor":
                    return "town";
                case "dailies": return "hunter";
            }

            string t = def.title ?? "";
            // Title tests run in this order and the first hit wins, so "Woodwarden" becomes hunter
            // before "warden" can make it a guard, "Lorewarden" becomes mystic, and "Elder Smith"
            // becomes smith.
            if (Has(t, "hunt", "woodwarden", "ranger", "tracker", "scout", "trapper")) return "hunter";
            if (Has(t, "smith", "armorer", "armourer")) return "smith";
            if (Has(t, "seer", "lore", "alchem", "rune", "witch", "sage", "priest", "healer", "volva", "völva", "mystic", "shaman", "herbal")) return "mystic";
            if (Has(t, "elder", "chief", "chieftain")) return "elder";
            if (Has(t, "captain", "warden", "jarl", "guard", "spear", "sentinel", "watch", "champion", "warrior", "marshal", "thane")) return "guard";
            if (Has(t, "prospector", "miner", "farmer", "fisher", "envoy", "cook", "carpenter", "builder", "woodcutter", "merchant")) return "worker";
            // Titles matching none of the words, empty ones included, give the adventurer kit
            // handled by Resolve's default case.
            return "adventurer";
        }

        /// <summary>A guard's kit for a camp: the heavy set, sword and shield of the camp's biome.</summary>
        public static void GuardKit(string campId, out string helmet, out string chest, out string legs, out string cape, out string weapon, out string shield)
        {
            // "starter" becomes a null camp, which BiomeOf treats as meadows; an unknown camp id
            // falls through to the world biome at the origin. The returned strings are raw specs
            // that may still hold '|' alternatives, since no First pass runs here.
            string biome = BiomeOf(new NpcDef { camp = campId == "starter" ? null : campId }, Vector3.zero);
            var gear = Biomes.TryGetValue(biome, out var g) ? g : Biomes["meadows"];
            helmet = gear.Heavy.Helmet;
            chest = gear.Heavy.Chest;
            legs = gear.Heavy.Legs;
            cape = gear.Heavy.Cape;
            weapon = gear.Sword;
            shield = gear.Shield;
        }

        /// <summary>
        /// Decides which Biomes entry dresses the NPC: a look.biome that is a known key wins and is
        /// returned lowercased, then the camp name matched with case, then the world generator's
        /// biome at pos.
        /// </summary>
        public static string BiomeOf(NpcDef def, Vector3 pos)
        {
            if (!string.IsNullOrEmpty(def.look?.biome) && Biomes.ContainsKey(def.look.biome))
                return def.look.biome.ToLowerInvariant();
            switch (string.IsNullOrEmpty(def.camp) ? "starter" : def.camp)
            {
                case "starter":
                case "capital": return "meadows";
                case "forest": return "forest";
                case "swamp": return "swamp";
                case "mountain": return "mountain";
                case "plains": return "plains";
                case "mistlands": return "mistlands";
                case "ashlands": return "ashlands";
                case "deepnorth": return "deepnorth";
            }

            // Without a WorldGenerator instance the position is ignored and meadows is used; any
            // biome not listed below also maps to meadows.
            return WorldGenerator.instance == null ? "meadows"
                : WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f) switch
                {
                    Heightmap.Biome.BlackForest => "forest",
                    Heightmap.Biome.Swamp => "swamp",
                    Heightmap.Biome.Mountain => "mountain",
                    Heightmap.Biome.Plains => "plains",
                    Heightmap.Biome.Mistlands => "mistlands",
                    Heightmap.Biome.AshLands => "ashlands",
                    Heightmap.Biome.DeepNorth => "deepnorth",
                    _ => "meadows"
                };
        }

        /// <summary>FNV-1a with a final mix, so an outfit stays the same across processes, unlike string.GetHashCode.</summary>
        public static uint Hash(string s)
        {
            // Each UTF-16 char is folded in as one unit rather than as bytes, and a null string
            // hashes like ""; the multiply relies on uint arithmetic wrapping.
            uint h = 2166136261;
            foreach (char c in s ?? "") { h ^= c; h *= 16777619; }
            // The shifts and multiply mix upper bits into the lower ones, which Pick's modulo and
            // Unit's 16-bit mask read.
            h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
            return h;
        }

        /// <summary>
        /// Gives a stable roll in 0..count-1 by hashing the decimal h and the salt as text: for h =
        /// 42 and salt 7 it hashes "42:7" and takes the result mod count. Each salt gives a
        /// separate roll from the same NPC hash, and a count of zero or less gives 0.
        /// </summary>
        private static int Pick(uint h, int salt, int count)
        {
            return count <= 0 ? 0 : (int)(Hash(h + ":" + salt) % (uint)count);
        }

        /// <summary>
        /// Maps the low 16 bits of a salted hash to 0..1 inclusive, with 0xFFFF giving exactly 1.
        /// </summary>
        private static float Unit(uint h, int salt)
        {
            return (Hash(h + ":" + salt) & 0xFFFF) / 65535f;
        }

        /// <summary>
        /// Copies a set onto the four armour slots; passing cape as false clears the cape rather
        /// than keeping an earlier value.
        /// </summary>
        private static void Wear(NpcAppearance a, Set s, bool cape = true)
        {
            a.Helmet = s.Helmet; a.Chest = s.Chest; a.Legs = s.Legs;
            a.Cape = cape ? s.Cape : null;
        }

        /// <summary>
        /// Builds an appearance in a fixed order: biome, kit and model, then the kit's gear, then
        /// hair and colours, then data overrides, then Finish. Overrides come after the rolled gear
        /// so data wins, and Finish runs last so override specs are also narrowed to existing
        /// prefabs and the hand rules see the final items.
        /// </summary>
        public static NpcAppearance Resolve(NpcDef def, Vector3 pos)
        {
            var a = new NpcAppearance();
            // Every roll is seeded from the id, or from the name when the id is null, so an NPC
            // with an id keeps its look if renamed.
            uint h = Hash(def.id ?? def.name);
            a.Biome = BiomeOf(def, pos);
            a.Kit = KitOf(def);
            a.Model = ModelOf(def, out string src);
            a.ModelSource = src;
            var gear = Biomes.TryGetValue(a.Biome, out var g) ? g : Biomes["meadows"];
            string t = def.title ?? "";

            switch (a.Kit)
            {
                case "guard":
                    Wear(a, gear.Heavy);
                    a.HideHelmet = false;
                    // A title containing "spear" takes precedence over "jarl" or "axe"; every
                    // other guard gets the sword spec.
                    a.Right = Has(t, "spear") ? gear.Spear : Has(t, "jarl", "axe") ? gear.Axe : gear.Sword;
                    a.Left = gear.Shield;
                    break;
                case "hunter":
                    Wear(a, gear.Light);
                    a.HideHelmet = false;
                    a.Left = gear.Bow;
                    a.RightBack = gear.Knife;
                    break;
                case "smith":
                    // Smiths wear the light set without a cape, hold the hammer, and wear the belt
                    // in the utility slot.
                    Wear(a, gear.Light, false);
                    a.HideHelmet = true;
                    a.Right = SmithTool;
                    a.Utility = SmithBelt;
                    break;
                case "mystic":
                    Wear(a, gear.Cloth);
                    a.HideHelmet = true;
                    // Healing titles prefer the heal staff and others the attack staff, each
                    // falling back to the other; before mistlands both are null.
                    a.Right = Has(t, "seer", "healer", "alchem", "volva", "völva", "witch", "herbal") ? gear.HealStaff ?? gear.Staff : gear.Staff ?? gear.HealStaff;
                    // With no staff at all, the knife goes on the back instead.
                    if (a.Right == null) a.RightBack = gear.Knife;
                    break;
                case "worker":
                    Wear(a, gear.Cloth);
                    a.HideHelmet = true;
                    // The first matching title word picks the tool; a worker whose title matches
                    // none leaves the right hand unset.
                    if (Has(t, "prospector", "miner")) a.Right = gear.Pick;
                    else if (Has(t, "farmer")) a.Right = gear.Farm;
                    else if (Has(t, "fisher")) a.Right = "FishingRod";
                    else if (Has(t, "envoy", "merchant")) a.Right = gear.Lantern;
                    else if (Has(t, "carpenter", "builder")) a.Right = SmithTool;
                    else if (Has(t, "woodcutter")) a.Right = gear.Axe;
                    break;
                case "elder":
                    Wear(a, gear.Light);
                    // Elders wear the light set under the heavy set's cape.
                    a.Cape = gear.Heavy.Cape;
                    a.HideHelmet = true;
                    a.RightBack = gear.Sword;
                    break;
                case "trainer":
                    // classId is checked for null first because Dictionary lookups throw on a null
                    // key.
                    if (def.classId != null && Trainers.TryGetValue(def.classId, out var k))
                    {
                        a.Helmet = k.Helmet; a.Chest = k.Chest; a.Legs = k.Legs; a.Cape = k.Cape;
                        a.Right = k.Right; a.Left = k.Left; a.RightBack = k.RightBack;
                        a.HideHelmet = k.HideHelmet;
                    }
                    else
                    {
                        // Without a kit entry the trainer wears the light set with sword and
                        // shield on the back, and HideHelmet is left as created.
                        Wear(a, gear.Light);
                        a.RightBack = gear.Sword; a.LeftBack = gear.Shield;
                    }
                    break;
                case "profession":
                    Wear(a, gear.Cloth);
                    a.HideHelmet = true;
                    a.RightBack = gear.Pick;
                    break;
                case "flight":
                    Wear(a, gear.Light);
                    // The biome cape is replaced by FlightCape, which tries the feather cape
                    // before linen.
                    a.Cape = FlightCape;
                    a.HideHelmet = true;
                    break;
                case "town":
                    // Pick(h, 7, 3) is 0 for about one townsperson in three, and that one goes
                    // without a cape.
                    Wear(a, gear.Cloth, Pick(h, 7, 3) != 0);
                    a.HideHelmet = true;
                    // Meadows townsfolk wear one of ten tunic or dress recolours
                    if (a.Biome == "meadows")
                    {
                        // v runs from 1 to 10, so a female model with v = 4 gets
                        // "ArmorDress4|ArmorRagsChest" and falls back to rags if that recolour is
                        // absent; Validate lists the same ten names of each kind.
                        int v = 1 + Pick(h, 8, 10);
                        a.Chest = (a.Model == 1 ? "ArmorDress" : "ArmorTunic") + v + "|ArmorRagsChest";
                        a.Legs = "ArmorLeatherLegs|ArmorRagsLegs";
                    }
                    break;
                default:
                    // Adventurers roll heavy or light armour about evenly.
                    Wear(a, Pick(h, 9, 2) == 0 ? gear.Heavy : gear.Light);
                    a.HideHelmet = false;
                    // Both calls use salt 10 and so return the same roll: 0 gives the axe, 1 the
                    // mace and 2 the sword.
                    a.RightBack = Pick(h, 10, 3) == 0 ? gear.Axe : Pick(h, 10, 3) == 1 ? gear.Mace : gear.Sword;
                    a.LeftBack = gear.Shield;
                    break;
            }

            HairAndColours(a, def, h);
            Override(a, def.look);
            Finish(a);
            return a;
        }

        /// <summary>
        /// Returns customization item names with the given prefix, leaving out ones ending in
        /// "None", sorted by length and then ordinally, so "Hair2" comes before "Hair10" and a hash
        /// index picks the same style whenever the item list is the same. Only "Hair" uses the hair
        /// cache; any other prefix reads and writes the beard cache.
        /// </summary>
        public static List<string> Styles(string prefix)
        {
            // This empty list is not cached, so a later call scans again.
            if (ObjectDB.instance == null) return new List<string>();
            var cached = prefix == "Hair" ? _hair : _beards;
            // An empty cached list counts as not cached, so the scan repeats until ObjectDB yields
            // at least one style.
            if (cached != null && cached.Count > 0) return cached;
            cached = ObjectDB.instance.m_items
                .Where(go => go != null && go.name.StartsWith(prefix, StringComparison.Ordinal)
                    && !go.name.EndsWith("None", StringComparison.Ordinal))
                .Where(go =>
                {
                    var id = go.GetComponent<ItemDrop>();
                    return id != null && id.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization;
                })
                .Select(go => go.name).OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).ToList();
            if (prefix == "Hair") _hair = cached; else _beards = cached;
            return cached;
        }

        /// <summary>
        /// Rolls hair, beard, hair colour and skin tone, each with its own salt, so they vary
        /// independently for one hash.
        /// </summary>
        private static void HairAndColours(NpcAppearance a, NpcDef def, uint h)
        {
            // Elders and sages are grey; everyone else gets a rolled hair colour
            bool aged = Has(def.title ?? "", "elder", "seer", "lore", "jarl", "sage");
            // With no styles found, both lists are empty and hair and beard end up null.
            var hair = Styles("Hair");
            var beard = Styles("Beard");

            // Women always get hair; a few men go bald
            a.Hair = hair.Count > 0 && (a.Model == 1 || Pick(h, 1, 100) >= 6) ? hair[Pick(h, 2, hair.Count)] : null;
            // Men get a beard when aged or when Pick(h, 3, 100) is below 80, about four in five,
            // and the female model never does; the line above keeps hair for a man whose salt-1
            // roll is 6 or more, 94 of the 100 values.
            a.Beard = a.Model == 0 && beard.Count > 0 && (aged || Pick(h, 3, 100) < 80)
                ? beard[Pick(h, 4, beard.Count)] : null;

            // Aged hair is blended from Grey at most halfway toward white; everyone else gets one
            // of the eight tints.
            a.HairColor = aged ? Vector3.Lerp(Grey, Vector3.one, Unit(h, 5) * 0.5f) : HairColours[Pick(h, 5, HairColours.Length)];

            // Squared, so most are fair and deep skin is rare, not a coin flip
            float u = Unit(h, 6);
            // With u = 0.5 the blend is 0.25 * 0.75 = 0.1875 toward DarkSkin, and even u = 1 stops
            // at 75 percent.
            a.SkinColor = Vector3.Lerp(Vector3.one, DarkSkin, u * u * 0.75f);
        }

        /// <summary>
        /// A null override keeps the rule's choice, "" or "none" in any case clears the slot, and
        /// any other value replaces it whole, alternatives included.
        /// </summary>
        private static string Slot(string over, string current)
        {
            if (over == null) return current; // absent: keep
            return over.Length == 0 || over.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : over;
        }

        /// <summary>A named look from data overrides whatever the rules chose; an empty name or "none" clears the slot.</summary>
        private static void Override(NpcAppearance a, NpcLook o)
        {
            // A null look leaves the rolled appearance as it is.
            if (o == null) return;
            a.Hair = Slot(o.hair, a.Hair);
            a.Beard = Slot(o.beard, a.Beard);
            // A colour is applied only when its string parses; a malformed one keeps the rolled
            // colour.
            if (TryColour(o.skinColor, out var s)) a.SkinColor = s;
            if (TryColour(o.hairColor, out var hc)) a.HairColor = hc;
            a.Helmet = Slot(o.helmet, a.Helmet);
            a.Chest = Slot(o.chest, a.Chest);
            a.Legs = Slot(o.legs, a.Legs);
            a.Cape = Slot(o.cape, a.Cape);
            a.Utility = Slot(o.utility, a.Utility);
            a.Right = Slot(o.right, a.Right);
            a.Left = Slot(o.left, a.Left);
            a.RightBack = Slot(o.rightBack, a.RightBack);
            a.LeftBack = Slot(o.leftBack, a.LeftBack);
            // hideHelmet is nullable, so data can force either value or leave the kit's choice.
            if (o.hideHelmet.HasValue) a.HideHelmet = o.hideHelmet.Value;
        }

        /// <summary>
        /// Accepts "#" HTML colours through Unity's parser with alpha dropped, or three
        /// comma-separated invariant-culture floats such as "0.8,0.6,0.4", which are not clamped.
        /// On failure c is white and false is returned; a "#" string Unity rejects still gets tried
        /// as the comma form.
        /// </summary>
        public static bool TryColour(string s, out Vector3 c)
        {
            c = Vector3.one;
            if (string.IsNullOrEmpty(s)) return false;
            if (s.StartsWith("#") && ColorUtility.TryParseHtmlString(s, out var col)) { c = new Vector3(col.r, col.g, col.b); return true; }
            var p = s.Split(',');
            if (p.Length == 3 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) { c = new Vector3(r, g, b); return true; }
            return false;
        }

        /// <summary>
        /// True only for a non-empty name that ObjectDB resolves to an item prefab; false whenever
        /// ObjectDB.instance is null.
        /// </summary>
        public static bool Exists(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null
                && ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        /// <summary>
        /// Item data for a prefab, or null when the name is empty, ObjectDB is absent, the prefab
        /// is unknown or it has no ItemDrop; Finish reads item types from it.
        /// </summary>
        public static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            return ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        }

        /// <summary>
        /// Narrows a spec to its first existing name and records every name tried before it in
        /// missing: "SwordBronze|AxeFlint" with only AxeFlint present adds SwordBronze and returns
        /// AxeFlint. Blank parts are skipped, and if no name exists it returns null, leaving the
        /// slot empty.
        /// </summary>
        private static string First(string spec, List<string> missing)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            foreach (var c in spec.Split('|'))
            {
                string name = c.Trim();
                if (name.Length == 0) continue;
                if (Exists(name)) return name;
                missing.Add(name);
            }
            return null;
        }

        private static void Finish(NpcAppearance a)
        {
            // Missing names are added straight into the appearance's own list.
            var missing = a.Missing;
            a.Hair = First(a.Hair, missing);
            a.Beard = First(a.Beard, missing);
            a.Helmet = First(a.Helmet, missing);
            a.Chest = First(a.Chest, missing);
            a.Legs = First(a.Legs, missing);
            a.Cape = First(a.Cape, missing);
            a.Utility = First(a.Utility, missing);
            a.Right = First(a.Right, missing);
            a.Left = First(a.Left, missing);
            a.RightBack = First(a.RightBack, missing);
            a.LeftBack = First(a.LeftBack, missing);

            // Left-hand gear moves to a free left hand; a two-handed left item sends the right hand's item to the back.
            if (a.Right != null && IsLeftHanded(Shared(a.Right)) && a.Left == null) { a.Left = a.Right; a.Right = null; }
            // When the left item is a bow or a left two-handed weapon, the right item moves to the
            // right back slot if that is free, and is dropped if not.
            if (a.Left != null && IsTwoHandedLeft(Shared(a.Left)) && a.Right != null)
            {
                if (a.RightBack == null) a.RightBack = a.Right;
                a.Right = null;
            }

            // A two-handed weapon in the right hand takes the left hand too; a shield there goes on the back.
            if (a.Right != null && Shared(a.Right)?.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && a.Left != null)
            {
                // Only a shield is kept, and only when LeftBack is free; any other left item is
                // dropped.
                if (a.LeftBack == null && Shared(a.Left)?.m_itemType == ItemDrop.ItemData.ItemType.Shield) a.LeftBack = a.Left;
                a.Left = null;
            }
        }

        /// <summary>
        /// Item types that belong in the left hand; a null item counts as none of them.
        /// </summary>
        private static bool IsLeftHanded(ItemDrop.ItemData.SharedData s)
        {
            return s != null && (s.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || s.m_itemType == ItemDrop.ItemData.ItemType.Shield
                || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        }

        /// <summary>
        /// The left-hand types that also take up the right hand.
        /// </summary>
        private static bool IsTwoHandedLeft(ItemDrop.ItemData.SharedData s)
        {
            return s != null && (s.m_itemType == ItemDrop.ItemData.ItemType.Bow
                || s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        }

        /// <summary>
        /// Lists every prefab name that the tables, constants, tunic and dress recolours and NPC
        /// look data could ask for but ObjectDB lacks, without duplicates and sorted. "none"
        /// entries are skipped since they only clear a slot; QuestManager.Db must be loaded, and
        /// with no ObjectDB every name counts as missing.
        /// </summary>
        public static List<string> Validate()
        {
            var names = new List<string>();
            void Add(string spec)
            {
                if (!string.IsNullOrEmpty(spec))
                    names.AddRange(spec.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.Equals("none", StringComparison.OrdinalIgnoreCase)));
            }

            foreach (var b in Biomes.Values)
            {
                foreach (var s in new[] { b.Heavy, b.Light, b.Cloth })
                { Add(s.Helmet); Add(s.Chest); Add(s.Legs); Add(s.Cape); }
                foreach (var w in new[] { b.Sword, b.Axe, b.Spear, b.Mace, b.Knife, b.Bow, b.Shield, b.Staff, b.HealStaff, b.Pick, b.Farm, b.Lantern })
                    Add(w);
            }
            foreach (var k in Trainers.Values)
                foreach (var s in new[] { k.Helmet, k.Chest, k.Legs, k.Cape, k.Right, k.Left, k.RightBack })
                    Add(s);
            Add(FlightCape); Add(SmithTool); Add(SmithBelt); Add("FishingRod");
            // Mirrors the ten recolours the town case can pick for either model.
            for (int v = 1; v <= 10; v++) { Add("ArmorTunic" + v); Add("ArmorDress" + v); }
            Add("ArmorLeatherLegs"); Add("ArmorRagsLegs"); Add("ArmorRagsChest");
            foreach (var def in QuestManager.Db.npcs)
            {
                var o = def.look;
                if (o == null) continue;
                foreach (var s in new[] { o.hair, o.beard, o.helmet, o.chest, o.legs, o.cape, o.utility, o.right, o.left, o.rightBack, o.leftBack })
                    Add(s);
            }
            // Distinct runs before Exists so each name is looked up once.
            return names.Distinct().Where(n => !Exists(n)).OrderBy(n => n).ToList();
        }

        public static void ValidateOnce()
        {
            // Waits until ObjectDB has items so an early call does not report every prefab as
            // missing; the flag is set before Validate runs, so the check is not repeated even if
            // Validate throws.
            if (_validated || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            _validated = true;
            var missing = Validate();
            if (missing.Count > 0)
                Plugin.Log.LogWarning("NPC looks: " + missing.Count + " prefab(s) not in this game, using fallbacks: " + string.Join(", ", missing.ToArray()));
            else
                Plugin.Log.LogInfo("NPC looks: every gear prefab exists (" + Styles("Hair").Count + " hair and " + Styles("Beard").Count + " beard styles)");
        }
    }
}
