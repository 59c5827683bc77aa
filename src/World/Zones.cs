using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Progression;

namespace ValheimMMO.World
{
    /// <summary>
    /// The world split into progression zones, by biome, each with a level range, an item level,
    /// a boss and creature strength. Shared by everything that needs a level for a place.
    /// </summary>
    public static class Zones
    {
        /// <summary>
        /// Equals the Max of the last zone.
        /// </summary>
        public const int MaxLevel = 60;

        public class Zone
        {
            public Heightmap.Biome Biome;
            public string Name;
            public int Min, Max;              // level, Min <= level <= Max
            public int Tier;                  // progression tier, 0 for the first zone
            public int ItemLevel;             // item level of armor and weapons of this zone
            public string Boss;               // name of the biome boss
            public int BossLevel;             // his level, display and reward base
            public float MobHealth = 1f;      // creature health here, relative to the game's own values
            public float MobDamage = 1f;      // creature damage here
        }

        /// <summary>
        /// Each entry's position must equal its Tier, because ForCamp and ItemLevelForTier index by
        /// tier. Min must rise from entry to entry for ForLevel to work. Boss names must be unique
        /// and must differ from the extra phase names in BossLevels; ToDictionary throws on a
        /// duplicate while the type initializes.
        /// </summary>
        public static readonly Zone[] All =
        {
            new Zone { Biome = Heightmap.Biome.Meadows, Name = "Meadows", Min = 1, Max = 9, Tier = 0, ItemLevel = 6,
                Boss = "$enemy_eikthyr", BossLevel = 10, MobHealth = 6f, MobDamage = 1.3f },
            new Zone { Biome = Heightmap.Biome.BlackForest, Name = "Black Forest", Min = 10, Max = 19, Tier = 1, ItemLevel = 15,
                Boss = "$enemy_gdking", BossLevel = 20, MobHealth = 7f, MobDamage = 1.6f },
            new Zone { Biome = Heightmap.Biome.Swamp, Name = "Swamp", Min = 19, Max = 27, Tier = 2, ItemLevel = 24,
                Boss = "$enemy_bonemass", BossLevel = 28, MobHealth = 7f, MobDamage = 1.4f },
            new Zone { Biome = Heightmap.Biome.Mountain, Name = "Mountains", Min = 28, Max = 35, Tier = 3, ItemLevel = 32,
                Boss = "$enemy_dragon", BossLevel = 36, MobHealth = 9f, MobDamage = 1.0f },
            new Zone { Biome = Heightmap.Biome.Plains, Name = "Plains", Min = 36, Max = 43, Tier = 4, ItemLevel = 40,
                Boss = "$enemy_goblinking", BossLevel = 44, MobHealth = 7f, MobDamage = 1.0f },
            new Zone { Biome = Heightmap.Biome.Mistlands, Name = "Mistlands", Min = 44, Max = 50, Tier = 5, ItemLevel = 48,
                Boss = "$enemy_seekerqueen", BossLevel = 51, MobHealth = 4.5f, MobDamage = 1f },
            new Zone { Biome = Heightmap.Biome.AshLands, Name = "Ashlands", Min = 51, Max = 56, Tier = 6, ItemLevel = 54,
                Boss = "$enemy_fader", BossLevel = 57, MobHealth = 2f, MobDamage = 0.8f },
            new Zone { Biome = Heightmap.Biome.DeepNorth, Name = "Deep North", Min = 57, Max = 60, Tier = 7, ItemLevel = 60,
                Boss = "$enemy_frozenking", BossLevel = 60, MobHealth = 6.5f, MobDamage = 1f },
        };

        /// <summary>Total number of progression tiers.</summary>
        public static int TierCount => All.Length;

        /// <summary>
        /// Returns null for any biome not listed.
        /// </summary>
        public static Zone ForBiome(Heightmap.Biome biome) => All.FirstOrDefault(z => z.Biome == biome);

        public static Zone ForCamp(string campId)
        {
            // The zone of a camp's reputation tier
            var f = Reputation.Get(campId);
            // Returns null for an unknown camp or a tier outside the table.
            if (f == null || f.Tier < 0 || f.Tier >= All.Length) return null;
            return All[f.Tier];
        }

        public static Zone ForBoss(string bossName)
        {
            var zone = All.FirstOrDefault(z => z.Boss == bossName);
            // These phases are not listed as any zone's Boss. BossLevels gives them their own
            // levels.
            if (zone == null && (bossName == "$enemy_hive" || bossName == "$enemy_thehive" || bossName == "$enemy_frozenking_p3"))
                zone = All[All.Length - 1];   // the end boss's other phases belong to the last zone
            return zone;
        }

        /// <summary>Progression zone of a level: the last zone whose minimum it reaches, so levels above the cap get the last zone.</summary>
        public static Zone ForLevel(int level) =>
            All.Last(z => z.Min <= Mathf.Max(1, level));

        /// <summary>
        /// Always finds a zone, because Meadows starts at 1 and the level is raised to at least 1.
        /// Levels 0 and 1 give 0, 19 gives 2 (Swamp), and 75 gives 7.
        /// </summary>
        public static int TierForLevel(int level) => ForLevel(level).Tier;

        /// <summary>
        /// Out-of-range tiers are clamped: -1 gives 6 and 9 gives 60.
        /// </summary>
        public static int ItemLevelForTier(int tier) => All[Mathf.Clamp(tier, 0, All.Length - 1)].ItemLevel;

        /// <summary>Creature level of every boss (including the end boss's other phases), base for quest rewards.</summary>
        public static readonly Dictionary<string, int> BossLevels = All.ToDictionary(z => z.Boss, z => z.BossLevel)
            .Concat(new Dictionary<string, int> { { "$enemy_hive", 59 }, { "$enemy_thehive", 59 }, { "$enemy_frozenking_p3", 60 } })
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    }
}
