using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Progression;

namespace ValheimMMO.Dungeons
{
    /// <summary>Settings for a dungeon's heroic scaling (D.8.2).</summary>
    public class HeroicDef
    {
        public bool enabled = true;
        public int margin = 1;            // scale this many levels above the highest runner's
        public float healthPerLevel = 0.05f;
        public float damagePerLevel = 0.03f;
        public int itemLevelEvery = 3;    // +1 item level for every N levels above the floor
        public int maxItemLevels = 4;
        public int maxGap = 5;            // levels a runner may trail the highest runner
    }

    /// <summary>
    /// D.8.2 — heroic scaling of dungeon runs.
    ///
    /// A runner past a dungeon's maximum level scales the run up: its creatures
    /// fight at a higher level with more health and damage, and the loot rolls
    /// a bounded number of extra item levels.
    /// </summary>
    public static class Heroic
    {
        /// <summary>ZDO key other mods and tests can read: the run's level boost.</summary>
        public const string BoostKey = "ValheimMMO.D5.Heroic";

        /// <summary>
        /// Missing settings are created with the defaults and stored, so every later read shares
        /// that one instance.
        /// </summary>
        public static HeroicDef Def => DungeonData.Db.heroic ?? (DungeonData.Db.heroic = new HeroicDef());
        /// <summary>Test-only kill switch.</summary>
        public static bool TestOff;
        public static bool Enabled => Def.enabled && !TestOff;

        /// <summary>True for a dungeon whose maximum level the highest runner
        /// has outgrown.</summary>
        public static bool Applies(DungeonDef d, int highestLevel)
            => Enabled && d != null && highestLevel > d.maxLevel;

        /// <summary>The level the run's creatures fight at, capped by the
        /// progression's level cap.</summary>
        public static int ScaleLevel(DungeonDef d, int highestLevel)
            => Mathf.Clamp(highestLevel + Mathf.Max(0, Def.margin),
                d.maxLevel + 1, Mathf.Max(d.maxLevel + 1, OpenZones.LevelCap));

        /// <summary>The whole levels the run's creatures scale by.</summary>
        public static int Boost(DungeonDef d, int scaleLevel) => Mathf.Max(0, scaleLevel - d.level);

        /// <summary>
        /// A negative boost or per-level rate counts as zero, so neither factor drops below 1.
        /// Example: a boost of 4 gives 1.2× health and 1.12× damage.
        /// </summary>
        public static float HealthFactor(int boost) => 1f + Mathf.Max(0, boost) * Mathf.Max(0f, Def.healthPerLevel);
        public static float DamageFactor(int boost) => 1f + Mathf.Max(0, boost) * Mathf.Max(0f, Def.damagePerLevel);

        /// <summary>Item levels the run rolls loot at, bounded, growing slowly
        /// with how far the lowest runner has outgrown the floor.</summary>
        public static int ItemLevels(DungeonDef d, IEnumerable<int> memberLevels)
        {
            if (!Enabled)
            {
                return 0;
            }
            // Follows the lowest runner, and no runners counts as level 0. Example: max level 30,
            // lowest runner 37 and every 3 give 2 item levels, capped at 4.
            int over = memberLevels.DefaultIfEmpty(0).Min() - d.maxLevel;
            return over <= 0 ? 0
                : Mathf.Clamp(over / System.Math.Max(1, Def.itemLevelEvery), 0, System.Math.Max(0, Def.maxItemLevels));
        }

        /// <summary>A runner trailing the highest by more than the gap is too
        /// low.</summary>
        public static bool TooLow(int level, int highest) => highest - level > Mathf.Max(0, Def.maxGap);

        public static int BoostOf(ZDO z)
        {
            if (z == null)
            {
                return 0;
            }
            // A run without the key reads as no boost.
            return z.GetInt(BoostKey, 0);
        }

        /// <summary>The check's one-line report for a run.</summary>
        public static string Describe(DungeonServer.Run run)
        {
            // A run that isn't heroic reports an empty string, so callers can append the result
            // unconditionally.
            if (run == null || run.Heroic <= 0)
            {
                return "";
            }
            // Example: a boost of 4 at the default rates reads +20% health and +12% damage.
            int hp = Mathf.RoundToInt((HealthFactor(run.LevelBoost) - 1f) * 100f);
            int dmg = Mathf.RoundToInt((DamageFactor(run.LevelBoost) - 1f) * 100f);
            return $" Heroic: this run is scaled up to level {run.Heroic} (creatures +{hp}% health, "
                + $"+{dmg}% damage on top of their levels); "
                + "the loot is this dungeon's own.";
        }
    }
}
