/*
 * Static table of enemy bands, one per biome, plus the helpers that derive names, health and
 * damage from it. Each Band holds a camp key, a level floor, display names, base Health and
 * Damage, gear names with '|' separating alternatives, three Outfits and drop strings. PrefabName
 * and TryParse are inverses: a band Id and archetype form MMO_Human_<Id>_<Archetype>, and TryParse
 * recovers both from a spawned object's name. HealthOf and DamageOf scale a band's warrior values,
 * and ItemNames lists every item string the table refers to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Humans
{
    /// <summary>
    /// The camp bandits: one band per biome, each with its fiction, gear,
    /// loot and toughness.
    /// </summary>
    public static class HumanRoster
    {
        /// <summary>Every human prefab has this prefix.</summary>
        public const string PrefabPrefix = "MMO_Human_";
        /// <summary>The character group all human enemies share.</summary>
        public const string Group = "ValheimMMO_Humans";

        /// <summary>
        /// One camp's fiction, gear and loot. The warrior, the archer, the
        /// caster and the leader are the roster's four archetypes.
        /// </summary>
        public sealed class Band
        {
            /// <summary>
            /// The key for Get, which compares it case-insensitively. PrefabName upper-cases its
            /// first letter, and TryParse splits at the first '_', so an Id holding '_' could not
            /// be parsed back.
            /// </summary>
            public string Id;
            /// <summary>
            /// Matched exactly and case-sensitively by ForCamp. GuardBand maps "capital" to
            /// "starter" before the lookup.
            /// </summary>
            public string Camp;              // which bandit camp they spawn at
            /// <summary>
            /// Each biome appears once in All, so ForBiome has only one possible match.
            /// </summary>
            public Heightmap.Biome Biome;
            public string Name;
            public string Lore;
            /// <summary>
            /// HumanPrefabs.Add copies this into the Humanoid's faction.
            /// </summary>
            public Character.Faction Faction;
            /// <summary>
            /// Used as the level floor for warriors, archers and casters; leaders take their zone's
            /// Max instead when Zones has one.
            /// </summary>
            public int Floor;                // the band's minimum level
            public string WarriorName, ArcherName, CasterName, LeaderName;
            public int LeaderModel;          // 0 male, 1 female
            /// <summary>
            /// HealthOf scales this by 1.5 for leaders, 0.8 for archers and 0.75 for casters.
            /// </summary>
            public float Health;             // the warrior's; the other archetypes scale it
            /// <summary>
            /// DamageOf scales this by attack kind.
            /// </summary>
            public float Damage;             // the warrior's melee line
            public string[] Melee;
            /// <summary>
            /// A band that sets nothing here gets 0.6; meadows sets 0.4.
            /// </summary>
            public string Shield; public float ShieldChance = 0.6f;
            /// <summary>
            /// The Caster archetype requires Staff as well as CasterName; see Archetypes.
            /// </summary>
            public string Bow, Arrow, Knife, Staff;
            public Outfit Heavy, Light, Cloth;
            /// <summary>
            /// HumanPrefabs.Add parses all four fields of each entry, while ItemNames takes only
            /// the part before the first ':'.
            /// </summary>
            public string[] Drops;           // item:min:max:chance
        }

        /// <summary>
        /// A fixed set of armour names. Chest, Legs and the entries in Helmets and Capes may be
        /// null; the Cloth outfits below pass one-element arrays holding null, and ItemNames skips
        /// every null.
        /// </summary>
        public sealed class Outfit
        {
            public readonly string Chest, Legs;
            public readonly string[] Helmets, Capes; // "A|B" lists alternatives
            public Outfit(string chest, string legs, string[] helmets, string[] capes)
            {
                Chest = chest; Legs = legs; Helmets = helmets; Capes = capes;
            }
        }

        /// <summary>
        /// Shorthand that returns its params array, keeping the inline lists below short.
        /// </summary>
        private static string[] A(params string[] s) => s;

        /// <summary>
        /// Order matters: Get, ForBiome and ForCamp return the first match, and AddPrefabs and
        /// ItemNames walk the bands in this order. Floors rise 3, 11, 20, 29, 37, 45, 52 and 57,
        /// and base Health rises from 30 to 550.
        /// </summary>
        public static readonly Band[] All =
        {
            new Band
            {
                // The starter band, which GuardBand also returns for the "capital" camp.
                Id = "meadows", Camp = "starter", Biome = Heightmap.Biome.Meadows,
                Name = "Greyfield Bandits", Faction = Character.Faction.ForestMonsters, Floor = 3,
                Lore = "Cutthroats who rob the newly arrived before they find their feet.",
                WarriorName = "Bandit Cutthroat", ArcherName = "Bandit Poacher", CasterName = "Bandit Hedge-Witch",
                LeaderName = "Brynja the Fox", LeaderModel = 1,
                Health = 30f, Damage = 8f,
                Melee = A("AxeFlint", "Club", "SpearFlint"),
                Shield = "ShieldWood", ShieldChance = 0.4f, Bow = "Bow", Arrow = "ArrowFlint|ArrowWood",
                Knife = "KnifeFlint", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorLeatherChest", "ArmorLeatherLegs", A("HelmetLeather", "HelmetBronze|HelmetLeather"), A("CapeDeerHide")),
                Light = new Outfit("ArmorRagsChest|ArmorLeatherChest", "ArmorLeatherLegs", A("HelmetLeather", null), A("CapeDeerHide", null)),
                Cloth = new Outfit("ArmorRagsChest", "ArmorRagsLegs", new string[1], new string[1]),
                Drops = A("LeatherScraps:1:2:0.5", "CookedMeat:1:1:0.25"),
            },
            new Band
            {
                Id = "forest", Camp = "forest", Biome = Heightmap.Biome.BlackForest,
                Name = "Blackwood Outlaws", Faction = Character.Faction.ForestMonsters, Floor = 11,
                Lore = "Exiles and poachers who hide under the dark pines and rob the copper trains.",
                WarriorName = "Outlaw Raider", ArcherName = "Outlaw Hunter", CasterName = "Outlaw Galdr-Singer",
                LeaderName = "Hroald Ironjaw", LeaderModel = 0,
                Health = 45f, Damage = 18f,
                Melee = A("SwordBronze", "AxeBronze", "MaceBronze"),
                Shield = "ShieldBronzeBuckler|ShieldWood", ShieldChance = 0.6f,
                Bow = "BowFineWood", Arrow = "ArrowBronze|ArrowFlint",
                Knife = "KnifeCopper", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorBronzeChest", "ArmorBronzeLegs", A("HelmetBronze"), A("CapeTrollHide", null)),
                Light = new Outfit("ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", A("HelmetTrollLeather", null), A("CapeTrollHide", null)),
                Cloth = new Outfit("ArmorLeatherChest", "ArmorTrollLeatherLegs", new string[1], new string[1]),
                Drops = A("LeatherScraps:1:3:0.5", "QueensJam:1:1:0.2"),
            },
            new Band
            {
                Id = "swamp", Camp = "swamp", Biome = Heightmap.Biome.Swamp,
                Name = "Mire Reavers", Faction = Character.Faction.Undead, Floor = 20,
                Lore = "Grave robbers who loot the sunken crypts and drown anyone who follows them in.",
                WarriorName = "Reaver Gravebreaker", ArcherName = "Reaver Bogshot", CasterName = "Reaver Bog-Seer",
                LeaderName = "Asvor the Grave-Queen", LeaderModel = 1,
                Health = 100f, Damage = 40f,
                Melee = A("SwordIron", "AxeIron", "MaceIron"),
                Shield = "ShieldBanded|ShieldIronBuckler", ShieldChance = 0.6f,
                Bow = "BowHuntsman", Arrow = "ArrowIron", Knife = "KnifeChitin", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorIronChest", "ArmorIronLegs", A("HelmetIron"), A("CapeTrollHide", null)),
                Light = new Outfit("ArmorRootChest", "ArmorRootLegs", A("HelmetRoot", null), A("CapeTrollHide", null)),
                Cloth = new Outfit("ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", new string[1], new string[1]),
                Drops = A("Guck:1:2:0.25", "Sausages:1:1:0.2"),
            },
            new Band
            {
                Id = "mountain", Camp = "mountain", Biome = Heightmap.Biome.Mountain,
                Name = "Peak Marauders", Faction = Character.Faction.MountainMonsters, Floor = 29,
                Lore = "Raiders who winter in the high passes and take what the silver miners dig.",
                WarriorName = "Marauder Axeman", ArcherName = "Marauder Skirmisher", CasterName = "Marauder Frost-Caller",
                LeaderName = "Vigr Ice-Beard", LeaderModel = 0,
                Health = 120f, Damage = 55f,
                Melee = A("SwordSilver", "MaceSilver", "SpearWolfFang"),
                Shield = "ShieldSilver|ShieldSerpentscale", ShieldChance = 0.6f,
                Bow = "BowDraugrFang", Arrow = "ArrowObsidian|ArrowIron", Knife = "KnifeSilver", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorWolfChest", "ArmorWolfLegs", A("HelmetDrake"), A("CapeWolf", null)),
                Light = new Outfit("ArmorFenringChest", "ArmorFenringLegs", A("HelmetFenring", null), A("CapeWolf", null)),
                Cloth = new Outfit("ArmorFenringChest", "ArmorFenringLegs", new string[1], new string[1]),
                Drops = A("WolfPelt:1:1:0.2", "OnionSoup:1:1:0.2"),
            },
            new Band
            {
                Id = "plains", Camp = "plains", Biome = Heightmap.Biome.Plains,
                Name = "Oathbreakers", Faction = Character.Faction.PlainsMonsters, Floor = 37,
                Lore = "Deserters of the Fuling Front who now burn the farms they swore to guard.",
                WarriorName = "Oathbreaker Warrior", ArcherName = "Oathbreaker Archer", CasterName = "Oathbreaker Seer",
                LeaderName = "Hallgerd the Turncoat", LeaderModel = 1,
                Health = 180f, Damage = 75f,
                Melee = A("SwordBlackmetal", "AxeBlackMetal", "MaceNeedle"),
                Shield = "ShieldBlackmetal", ShieldChance = 0.6f,
                Bow = "BowDraugrFang", Arrow = "ArrowNeedle|ArrowIron", Knife = "KnifeBlackMetal", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorPaddedCuirass", "ArmorPaddedGreaves", A("HelmetPadded"), A("CapeLinen|CapeLox", null)),
                Light = new Outfit("ArmorLoxChest|ArmorPaddedCuirass", "ArmorLoxLegs|ArmorPaddedGreaves", A("HelmetLox|HelmetPadded", null), A("CapeLox|CapeLinen", null)),
                Cloth = new Outfit("ArmorLoxChest", "ArmorLoxLegs", new string[1], new string[1]),
                Drops = A("Bread:1:1:0.2", "Barley:1:3:0.3"),
            },
            new Band
            {
                Id = "mistlands", Camp = "mistlands", Biome = Heightmap.Biome.Mistlands,
                Name = "Shroud Cult", Faction = Character.Faction.MistlandsMonsters, Floor = 45,
                Lore = "Mist-worshippers who dig up the dvergr's relics and offer travellers to the fog.",
                WarriorName = "Shroud Zealot", ArcherName = "Shroud Stalker", CasterName = "Shroud Mystic",
                LeaderName = "Eyvind Mistborn", LeaderModel = 0,
                Health = 230f, Damage = 85f,
                Melee = A("SwordMistwalker", "AxeJotunBane", "SpearCarapace"),
                Shield = "ShieldCarapace|ShieldCarapaceBuckler", ShieldChance = 0.6f,
                Bow = "BowSpineSnap", Arrow = "ArrowCarapace|ArrowNeedle", Knife = "KnifeBlackMetal", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorCarapaceChest", "ArmorCarapaceLegs", A("HelmetCarapace"), A("CapeFeather", null)),
                Light = new Outfit("ArmorCarapaceChest", "ArmorCarapaceLegs", A("HelmetCarapace", null), A("CapeFeather", null)),
                Cloth = new Outfit("ArmorMageChest", "ArmorMageLegs", A("HelmetMage", null), A("CapeFeather", null)),
                Drops = A("Sap:1:2:0.25", "MisthareSupreme:1:1:0.15"),
            },
            new Band
            {
                Id = "ashlands", Camp = "ashlands", Biome = Heightmap.Biome.AshLands,
                Name = "Cinder Cult", Faction = Character.Faction.Demon, Floor = 52,
                Lore = "Zealots who bow to Muspelheim's fire and burn every boat that reaches the shore.",
                WarriorName = "Cinder Zealot", ArcherName = "Cinder Archer", CasterName = "Cinder Pyromancer",
                LeaderName = "Kolfinna Ashmother", LeaderModel = 1,
                Health = 500f, Damage = 120f,
                Melee = A("SwordNiedhogg|SwordDyrnwyn", "MaceEldner", "SpearSplitner"),
                Shield = "ShieldFlametal", ShieldChance = 0.6f,
                Bow = "BowAshlands", Arrow = "ArrowCharred|ArrowCarapace", Knife = "KnifeBlackMetal", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorFlametalChest", "ArmorFlametalLegs", A("HelmetFlametal"), A("CapeAsh", null)),
                Light = new Outfit("ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", A("HelmetAshlandsMediumHood", null), A("CapeAsksvin", null)),
                Cloth = new Outfit("ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", A("HelmetMage_Ashlands", null), A("CapeAsh", null)),
                Drops = A("CharredBone:1:2:0.3", "Blackwood:1:2:0.2"),
            },
            new Band
            {
                Id = "deepnorth", Camp = "deepnorth", Biome = Heightmap.Biome.DeepNorth,
                Name = "Rimesworn", Faction = (Character.Faction)13, Floor = 57,
                Lore = "Thralls who swore to the Frozen King for a place in his endless winter.",
                WarriorName = "Rimesworn Warrior", ArcherName = "Rimesworn Archer", CasterName = "Rimesworn Witch",
                LeaderName = "Thorgrim Rimeheart", LeaderModel = 0,
                Health = 550f, Damage = 150f,
                Melee = A("SwordGold|SwordNiedhogg", "AxeGold|AxeJotunBane", "MaceGold|MaceEldner"),
                Shield = "ShieldGold|ShieldFlametal", ShieldChance = 0.6f,
                Bow = "BowGold|BowAshlands", Arrow = "ArrowBloodGold|ArrowCharred", Knife = "KnifeGold|KnifeBlackMetal", Staff = "StaffFireball",
                Heavy = new Outfit("ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", A("HelmetDNHeavy"), A("CapeDeepNorth", null)),
                Light = new Outfit("ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", A("HelmetDNMediumHood", null), A("CapeDeepNorth", null)),
                Cloth = new Outfit("ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", A("HelmetDNMage", null), A("CapeDeepNorthMage", null)),
                Drops = A("Frostwood:1:2:0.25", "Ice:1:2:0.25"),
            },
        };

        /// <summary>
        /// Case-insensitive, so the capitalised "Forest" that TryParse extracts finds the band
        /// whose Id is "forest"; the result is null when nothing matches.
        /// </summary>
        public static Band Get(string id) =>
            All.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        /// <summary>The band of a given biome.</summary>
        public static Band ForBiome(Heightmap.Biome biome) =>
            All.FirstOrDefault(b => b.Biome == biome);

        /// <summary>The band holding a given bandit camp.</summary>
        public static Band ForCamp(string camp) =>
            All.FirstOrDefault(b => b.Camp == camp);

        /// <summary>Which band guards a camp — the capital's guards are starter bandits.</summary>
        public static Band GuardBand(string camp) =>
            ForCamp(camp == "capital" ? "starter" : camp);

        /// <summary>
        /// Every band in All sets both CasterName and Staff, so each yields all four archetypes,
        /// with Leader last. A band lacking either one would yield three.
        /// </summary>
        public static IEnumerable<Archetype> Archetypes(Band b)
        {
            yield return Archetype.Warrior;
            yield return Archetype.Archer;
            if (b.CasterName != null && b.Staff != null) yield return Archetype.Caster;
            yield return Archetype.Leader;
        }

        /// <summary>
        /// The archetype enum's name is appended by concatenation; for example, swamp plus Caster
        /// gives "MMO_Human_Swamp_Caster".
        /// </summary>
        public static string PrefabName(Band b, Archetype a) => PrefabPrefix + Capital(b.Id) + "_" + a;
        /// <summary>
        /// Upper-cases only the first character; null and empty strings are returned unchanged.
        /// </summary>
        private static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Splits a spawned prefab's name back into its band and archetype. A
        /// "(Clone)" suffix is ignored.
        /// </summary>
        public static bool TryParse(string prefab, out Band band, out Archetype archetype)
        {
            // Both out values are set before any return. On failure, band is null and archetype is
            // Warrior.
            band = null;
            archetype = Archetype.Warrior;
            if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal))
                return false;
            string tail = prefab.Substring(PrefabPrefix.Length);
            // A spawned instance is named, for example, "MMO_Human_Swamp_Caster(Clone)".
            // Everything from "(Clone)" on is cut and the remainder is trimmed.
            int clone = tail.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) tail = tail.Substring(0, clone).Trim();
            // Splits at the first underscore. "Deepnorth_Leader" gives the band part "Deepnorth"
            // and the archetype part "Leader".
            int split = tail.IndexOf('_');
            // A result of -1 means there is no underscore, and 0 means nothing comes before it;
            // both fail.
            if (split <= 0) return false;
            band = Get(tail.Substring(0, split));
            // Needs both a known band and a name that Enum.TryParse accepts. This overload is
            // case-sensitive, so "leader" in lower case fails.
            return band != null && Enum.TryParse(tail.Substring(split + 1), out archetype);
        }

        /// <summary>
        /// Both helpers go through TryParse, so they also accept the "(Clone)" form of a name.
        /// </summary>
        public static bool IsHuman(string prefab) { Band b; Archetype a; return TryParse(prefab, out b, out a); }
        public static bool IsLeader(string prefab) { Band b; Archetype a; return TryParse(prefab, out b, out a) && a == Archetype.Leader; }

        /// <summary>
        /// The Caster falls back to the warrior name when CasterName is null. Warrior, and any
        /// value not listed, gets WarriorName.
        /// </summary>
        public static string DisplayName(Band b, Archetype a)
        {
            switch (a)
            {
                case Archetype.Archer: return b.ArcherName;
                case Archetype.Caster: return b.CasterName ?? b.WarriorName;
                case Archetype.Leader: return b.LeaderName;
                default: return b.WarriorName;
            }
        }

        /// <summary>
        /// For example, mountain (Health 120) gives 180 for the leader, 96 for an archer, 90 for a
        /// caster and 120 for a warrior.
        /// </summary>
        public static float HealthOf(Band b, Archetype a)
        {
            switch (a)
            {
                case Archetype.Leader: return b.Health * 1.5f;
                case Archetype.Caster: return b.Health * 0.75f;
                case Archetype.Archer: return b.Health * 0.8f;
                default: return b.Health;
            }
        }

        /// <summary>
        /// The kind is an exact, case-sensitive string key: "bow" 0.8, "staff" 0.9, "knife" 0.6 and
        /// "leader" 1.3, with any other string getting the base value. For example, a plains bow
        /// does 75 * 0.8 = 60.
        /// </summary>
        public static float DamageOf(Band b, string kind)
        {
            switch (kind)
            {
                case "bow": return b.Damage * 0.8f;
                case "staff": return b.Damage * 0.9f;
                case "knife": return b.Damage * 0.6f;
                case "leader": return b.Damage * 1.3f;
                default: return b.Damage;
            }
        }

        /// <summary>
        /// Every item name the roster can ask for, alternatives still joined by '|'.
        /// </summary>
        public static IEnumerable<string> ItemNames()
        {
            // Yields lazily, band by band, and repeats names across bands; "StaffFireball" comes
            // once per band.
            foreach (Band b in All)
            {
                foreach (string s in b.Melee) yield return s;
                // Gear slots left null are skipped.
                foreach (string s in new[] { b.Shield, b.Bow, b.Arrow, b.Knife, b.Staff })
                    if (s != null) yield return s;
                foreach (Outfit o in new[] { b.Heavy, b.Light, b.Cloth })
                    if (o != null)
                    {
                        if (o.Chest != null) yield return o.Chest;
                        if (o.Legs != null) yield return o.Legs;
                        // Null arrays and null entries are skipped, which covers the one-null
                        // arrays of the Cloth outfits.
                        foreach (string s in o.Helmets ?? new string[0]) if (s != null) yield return s;
                        foreach (string s in o.Capes ?? new string[0]) if (s != null) yield return s;
                    }
                // Yields only the item part of each drop string. A string with no ':' would be
                // yielded whole.
                foreach (string s in b.Drops ?? new string[0])
                    yield return s.Split(':')[0];
            }
        }
    }
}
