/*
 * Keeps a stat weight table for each class and spec as "Stat=value" text, binds each table to an
 * editable config entry, and answers weight lookups from parsed, cached dictionaries. Defaults for
 * specs are built from their class's table with Over, where the override values replace or add to
 * the base values. A lookup prefers the bound config entry, then the built-in default, then the
 * general DefaultWeights. Any change to a bound entry empties the whole cache, so the next Get
 * parses again. A table cached before Bind runs stays until some setting changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ValheimMMO.Classes;
using ValheimMMO.Core;

namespace ValheimMMO.Stats
{
    /// <summary>
    /// The configurable value of each stat for the upgrade score: one weight list per spec,
    /// bound in the config so it can be edited there.
    ///
    /// BaseArmor and WeaponDamage weigh the base item itself: item armor and weapon base damage.
    /// </summary>
    public static class StatWeights
    {
        /// <summary>
        /// Filled by Bind and keyed by the same lowercase names as Defaults. It stays empty until
        /// Bind runs.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> Entries = new Dictionary<string, ConfigEntry<string>>();

        private const string WarriorDefault = "Strength=1.0, Stamina=0.6, Agility=0.2, Crit=1.6, Haste=1.4, Hit=2.0, Mastery=1.8, DamagePct=2.0, Armor=0.4, MoveSpeed=0.8, BaseArmor=0.5, WeaponDamage=0.4";
        private const string RangerDefault = "Agility=1.0, Stamina=0.5, Strength=0.2, Crit=1.8, Haste=1.6, Hit=2.0, Mastery=1.6, DamagePct=2.0, Armor=0.3, ArmorPct=0.5, MoveSpeed=1.2, BaseArmor=0.3, WeaponDamage=0.4";
        private const string RuneguardDefault = "Strength=1.0, Stamina=0.8, Intellect=0.6, Agility=0.1, Crit=1.2, Haste=1.4, Hit=1.6, Mastery=1.4, DamagePct=1.6, Armor=0.6, MoveSpeed=0.6, BaseArmor=0.6, WeaponDamage=0.3";
        private const string VolvaDefault = "Intellect=1.0, Stamina=0.7, Agility=0.1, Crit=1.2, Haste=1.8, Hit=1.2, Mastery=1.6, DamagePct=1.4, Armor=0.3, FireDmg=2.5, FrostDmg=2.5, LightningDmg=2.5, SpiritDmg=2.5, PoisonDmg=2.5, SpellCrit=1.6, Spirit=0.5, MoveSpeed=0.6, BaseArmor=0.3, WeaponDamage=0.0";
        private const string StormcallerDefault = "Intellect=1.0, Stamina=0.5, Agility=0.1, Crit=1.6, Haste=1.6, Hit=2.0, Mastery=1.6, DamagePct=2.0, Armor=0.2, FireDmg=3.0, FrostDmg=3.0, LightningDmg=3.0, SpiritDmg=3.0, PoisonDmg=3.0, SpellCrit=1.8, Spirit=0.5, MoveSpeed=0.8, BaseArmor=0.2, WeaponDamage=0.0";
        private const string ThulDefault = "Intellect=1.0, Strength=0.6, Stamina=0.8, Agility=0.1, Crit=1.4, Haste=1.6, Hit=1.4, Mastery=1.6, DamagePct=1.4, Armor=0.5, Spirit=0.2, MoveSpeed=0.6, BaseArmor=0.5, WeaponDamage=0.3";
        /// <summary>
        /// Used for any key that has no entry and no built-in default, such as an unknown class id
        /// or an empty key.
        /// </summary>
        private const string DefaultWeights = "Strength=0.5, Agility=0.5, Intellect=0.5, Stamina=0.6, Crit=1.2, Haste=1.2, Hit=1.5, Mastery=1.2, DamagePct=1.5, Armor=0.4, FireDmg=1.0, FrostDmg=1.0, LightningDmg=1.0, SpiritDmg=1.0, PoisonDmg=1.0, SpellCrit=1.0, Spirit=0.5, MoveSpeed=0.8, Guard=0.5, ArmorPct=0.3, FireRes=0.3, FrostRes=0.3, LightningRes=0.3, PoisonRes=0.3, SpiritRes=0.3, BaseArmor=0.4, WeaponDamage=0.3";

        // What set you choose is what a stat is worth to you. A tank leans on size, armor and
        // Guard; Mender and Seer heal and buff, so Intellect, Mastery, Spirit and Haste lead.
        private const string Tank = "Stamina=1.3, Armor=1.2, Guard=1.4, FireRes=0.5, FrostRes=0.5, LightningRes=0.5, PoisonRes=0.5, SpiritRes=0.5, Strength=0.5, Intellect=0.3, Agility=0.1, Crit=0.3, Haste=0.7, Mastery=0.8, Hit=0.8, DamagePct=0.4, MoveSpeed=0.6, BaseArmor=1.0, WeaponDamage=0.2";
        /// <summary>
        /// Spec tables add extra pairs after this text. Because Parse keeps the last value for a
        /// repeated stat, the Mender's added Crit=0.8 replaces the Crit=0.7 given here.
        /// </summary>
        private const string HealerBase = "Intellect=1.3, Mastery=2.0, Stamina=0.6, Strength=0.2, Agility=0.1, Crit=0.7, Hit=0.1, DamagePct=0.2, Armor=0.3, FireDmg=0.2, FrostDmg=0.2, LightningDmg=0.2, SpiritDmg=0.2, PoisonDmg=0.2, SpellCrit=0.0, Guard=0.0, BaseArmor=0.3, WeaponDamage=0.0";

        /// <summary>
        /// Keys are lowercase and must match what KeyFor returns. This runs during static
        /// initialization, so it may use Parse and Over but not Cache, whose initializer comes
        /// later in the source order.
        /// </summary>
        private static Dictionary<string, string> BuildDefaults() => new Dictionary<string, string>
        {
            { "warrior", WarriorDefault },
            { "ranger", RangerDefault },
            { "runeguard", RuneguardDefault },
            { "volva", VolvaDefault },
            { "stormcaller", StormcallerDefault },
            { "thul", ThulDefault },

            { "berserker", Over(WarriorDefault, "Strength=1.3, Crit=2.2, Haste=1.9, Mastery=1.2, Stamina=0.4, Armor=0.2") },
            { "shieldbearer", Over(WarriorDefault, Tank) },
            { "skald", Over(WarriorDefault, "Haste=2.2, Mastery=2.2, Strength=0.9, Crit=1.3, Stamina=0.5") },

            { "huntsman", Over(RangerDefault, "Agility=1.3, Crit=2.3, Haste=1.5, Mastery=1.4") },
            { "trapper", Over(RangerDefault, "Mastery=2.2, Hit=2.4, Agility=1.0, Crit=1.2, Haste=1.2") },
            { "wayfarer", Over(RangerDefault, "Haste=2.2, MoveSpeed=2.0, Agility=1.0, Crit=1.2, Mastery=1.0") },

            { "bulwark", Over(RuneguardDefault, Tank) },
            { "mender", Over(RuneguardDefault, HealerBase + ", Spirit=1.6, Haste=1.5, Crit=0.8") },
            { "thunderguard", Over(RuneguardDefault, "Strength=1.3, LightningDmg=2.5, Crit=1.8, Haste=1.3, Intellect=0.4, Stamina=0.5") },

            { "seer", Over(VolvaDefault, HealerBase + ", Haste=1.9, Spirit=1.6, Crit=0.6") },
            { "hexer", Over(VolvaDefault, "Intellect=1.3, PoisonDmg=3.0, SpiritDmg=3.0, Haste=1.9, FireDmg=0.3, FrostDmg=0.3, LightningDmg=0.3, Mastery=1.2, Crit=1.2, SpellCrit=1.4") },
            { "wardweaver", Over(VolvaDefault, HealerBase + ", Stamina=1.2, Haste=1.0, Spirit=0.8, Armor=0.4") },

            { "pyromancer", Over(StormcallerDefault, "Intellect=1.1, FireDmg=3.4, SpellCrit=2.2, Crit=1.9, Haste=1.5, FrostDmg=0.3, LightningDmg=0.3, SpiritDmg=0.3, PoisonDmg=0.3") },
            { "frostweaver", Over(StormcallerDefault, "Intellect=1.1, FrostDmg=3.4, Stamina=1.0, Haste=1.8, FireDmg=0.3, LightningDmg=0.3, SpiritDmg=0.3, PoisonDmg=0.3, Armor=0.4") },

            { "hallsinger", Over(ThulDefault, "Intellect=1.2, Haste=2.0, Mastery=1.9, Strength=0.7, Crit=1.3") },
            { "meadbearer", Over(ThulDefault, HealerBase + ", Haste=1.6, Spirit=0.4, Crit=0.7") },
            { "nidskald", Over(ThulDefault, "Intellect=1.3, Haste=1.8, Crit=1.6, Mastery=1.4, Strength=0.4") },
            { "stormborn", Over(StormcallerDefault, "Intellect=1.1, LightningDmg=3.4, Haste=2.2, FireDmg=0.3, FrostDmg=0.3, SpiritDmg=0.3, PoisonDmg=0.3") }
        };

        private static readonly Dictionary<string, string> Defaults = BuildDefaults();

        /// <summary>
        /// Parses both lists, lets each override value replace or add to the base, and writes the
        /// result back as text. Values are formatted with "0.0#" in invariant culture, so 1 becomes
        /// "1.0", 2.25 stays "2.25" and 1.234 becomes "1.23".
        /// </summary>
        private static string Over(string baseSet, string overrides)
        {
            Dictionary<string, float> weights = Parse(baseSet);
            foreach (KeyValuePair<string, float> kv in Parse(overrides)) weights[kv.Key] = kv.Value;
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, float> kv in weights)
                parts.Add(kv.Key + "=" + kv.Value.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture));
            return string.Join(", ", parts.ToArray());
        }

        public static void Bind(ConfigFile config)
        {
            foreach (KeyValuePair<string, string> kv in Defaults)
            {
                // Capitalizes the first letter, so "warrior" is bound as "WarriorWeights" in the
                // Theorycraft section.
                string name = char.ToUpperInvariant(kv.Key[0]) + kv.Key.Substring(1);
                ConfigEntry<string> entry = config.Bind(
                    "Theorycraft", name + "Weights", kv.Value,
                    "Value of one point of each stat for the " + name + " upgrade score. " +
                    "BaseArmor = item armor, WeaponDamage = weapon base damage.");
                // Any edit to any entry clears every cached table, not just the one for this key.
                entry.SettingChanged += delegate { Cache.Clear(); };
                Entries[kv.Key] = entry;
            }
        }

        private static readonly Dictionary<string, Dictionary<string, float>> Cache
            = new Dictionary<string, Dictionary<string, float>>();

        /// <summary>
        /// A stat missing from the table weighs 0, so it adds nothing to the score.
        /// </summary>
        public static float Get(string key, string stat)
        {
            float value;
            return For(key).TryGetValue(stat, out value) ? value : 0f;
        }

        private static Dictionary<string, float> For(string key)
        {
            // A null key is treated as "", which has no entry or default and so gets
            // DefaultWeights.
            key = key ?? "";
            Dictionary<string, float> cached;
            if (Cache.TryGetValue(key, out cached)) return cached;

            ConfigEntry<string> entry;
            string fallback;
            Dictionary<string, float> parsed = Parse(
                Entries.TryGetValue(key, out entry) ? entry.Value
                : Defaults.TryGetValue(key, out fallback) ? fallback
                : DefaultWeights);

            Cache[key] = parsed;
            return parsed;
        }

        /// <summary>
        /// Splits on commas, then on "=", trims the spaces, and parses with invariant culture, so
        /// "1.5" parses in any locale. Malformed pairs are skipped: "Crit=1.6, Bad, Hit=x" gives
        /// only Crit. Null or empty text gives an empty map, so every stat then weighs 0.
        /// </summary>
        private static Dictionary<string, float> Parse(string text)
        {
            Dictionary<string, float> map = new Dictionary<string, float>();
            foreach (string pair in (text ?? "").Split(','))
            {
                string[] kv = pair.Split('=');
                float value;
                if (kv.Length == 2 && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    map[kv[0].Trim()] = value;
            }
            return map;
        }

        /// <summary>
        /// The weight list this player is scored against: their chosen spec if it has one,
        /// otherwise their class.
        /// </summary>
        public static string KeyFor(Player p)
        {
            string spec = SpecMastery.Spec(p);
            // Lowercases the spec name and turns "í", "ð" and "á" into plain letters so it can
            // match a key in Defaults.
            if (spec != null) spec = spec.ToLowerInvariant().Replace("í", "i").Replace("ð", "d").Replace("á", "a");
            // Falls back to the class id when there is no spec or no table for it. The class id is
            // used as it is, without lowercasing.
            return spec != null && Defaults.ContainsKey(spec) ? spec : ProgressionData.Get(p).ClassId;
        }

        /// <summary>
        /// Follows the same order as the lookup (config entry, built-in default, DefaultWeights)
        /// but returns the raw text and does not use the cache.
        /// </summary>
        public static string TextFor(string key)
        {
            key = key ?? "";
            ConfigEntry<string> entry;
            return Entries.TryGetValue(key, out entry) ? entry.Value
                : (Defaults.TryGetValue(key, out string fallback) ? fallback : DefaultWeights);
        }
    }
}
