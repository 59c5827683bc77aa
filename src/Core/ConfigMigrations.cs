/*
 * Moves config options off old default values once per config file, and records each finished
 * change in an internal "SettingsMigrated" entry. Sweep handles the options already bound, and
 * OnBound handles options bound later. Both pass each matching Change to Apply, which binds the
 * marker lazily through EnsureMarker and shares static state for the config it last saw. An entry
 * is rewritten to its current code default only while its value still equals one of the listed old
 * defaults, so a player's own value stays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ValheimMMO.Core
{
    /// <summary>
    /// Changed defaults for existing configs. An internal marker makes each change run once
    /// per config file: fresh files already carry the new value, and a changed value afterwards
    /// counts as the player's own choice.
    /// </summary>
    public static class ConfigMigrations
    {
        /// <summary>
        /// One migration: the marker ID, the option it targets, the serialized old defaults and the
        /// reason that is written to the log.
        /// </summary>
        public sealed class Change
        {
            /// <summary>
            /// Stored in the comma-separated marker, so an ID must not contain a comma. A repeated
            /// ID would make the later entry skip, because the first one already recorded it.
            /// </summary>
            public readonly string Id;
            public readonly string Section;
            public readonly string Key;
            public readonly string Why;
            /// <summary>
            /// Serialized old defaults, compared through Same against both the current value and
            /// the new default.
            /// </summary>
            public readonly string[] From;
            /// <summary>
            /// When set, Apply never writes the value. It only logs when the value still equals an
            /// old default, and then records the ID.
            /// </summary>
            public readonly bool NewConfigsOnly; // for options that only new configs should start with

            public Change(string id, string section, string key, string[] from, string why, bool newConfigsOnly = false)
            {
                // From is kept as given; F just turns its arguments into this array.
                Id = id; Section = section; Key = key; From = from; Why = why; NewConfigsOnly = newConfigsOnly;
            }
        }

        // Each entry lists the old defaults: a value still equal to one of them is moved over
        private static string[] F(params string[] values) => values;

        /// <summary>
        /// Sweep walks these changes in array order. An entry can list several old values, for
        /// example NoBuildMargin moves over from either 150 or 75.
        /// </summary>
        public static readonly Change[] Changes =
        {
            new Change("2026-11-23.loot.gems", "Loot", "Gems", F("false"),
                "gems, sockets, Gemcutting and the Jeweler's punches are on for 0.39.0 (owner)"),
            new Change("2026-11-23.loot.itemizationrework", "Loot", "ItemizationRework", F("false"),
                "signature items, set bonuses, item effects and name affixes are on for 0.39.0 (owner)"),
            new Change("2026-11-23.classes.newarmorsets", "Classes", "NewArmorSets", F("false"),
                "the Swamp cloth and plate sets and the class sets are on for 0.39.0 (owner)"),
            new Change("2026-11-23.classes.ownarmormodels", "Classes", "OwnArmorModels", F("false"),
                "our own armor models and icons are on for 0.39.0 (owner)"),
            new Change("2026-11-23.combattable.enabled", "CombatTable", "Enabled", F("false"),
                "the attack table (Hit, Expertise, Defense, Armor by level, partial resists) is on for 0.39.0 (owner)"),
            new Change("2026-11-23.allybuffs.enabled", "AllyBuffs", "Enabled", F("false"),
                "shields, Guardian Spirit, Rallying Cry and the Thul's Iron Words reach other players from 0.39.0 (owner)"),
            new Change("2026-11-23.world.locationresetnever", "World", "LocationResetNever",
                F("StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,FaderLocation,Vendor,Hildir,BogWitch",
                  "StartTemple,Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,Mistlands_DvergrBossEntrance,FaderLocation,Vendor,Hildir,BogWitch"),
                "Hildir's three quest dungeons reset like every dungeon (their key chests and bosses were one-time for the whole realm); only her camp stays"),
            new Change("2026-11-23.resources.pickableprefabs", "Resources", "PickablePrefabs",
                F("Pickable_Stone,Pickable_Flint,Pickable_Branch"),
                "wild bog iron, tin, obsidian, Mistlands mushrooms, wild barley and flax and wild crop seeds are destroyed when picked and come back too"),
            new Change("2026-11-23.ferry.speed", "Ferry", "SpeedMetresPerSecond", F("12"),
                "a believable sailing speed: the ride at 12 m/s outran the zone loading (and cut closed coasts)"),
            new Change("2026-11-23.building.nobuildmargin", "Building", "NoBuildMargin", F("150", "75"),
                "new players can build their first base closer to the camps; the 20 g ward price at the edge keeps the land dear (owner)"),
            new Change("2026-11-23.building.banditcampnobuild", "Building", "BanditCampNoBuild", F("60"),
                "smaller no-build zones now that wards are priced by distance (owner)"),
            new Change("2026-11-23.building.entrancenobuild", "Building", "EntranceNoBuild", F("50"),
                "smaller no-build zones now that wards are priced by distance (owner)"),
            new Change("2026-11-22.dungeons.requireroles", "Dungeons", "RequireRoles", F("true"),
                "dungeons are open to any group (fixed 5-player difficulty, a warning instead of a role check)"),
            new Change("2026-11-22.finder.raidsizes", "Finder", "RaidSizes", F("10,20"),
                "raids have fixed sizes (10/20/30) with no player-count scaling: the finder forms each raid's own size"),
            new Change("2026-11-18.quiver.enabled", "Quiver", "Enabled", F("false"),
                "the Rangers' quiver is on for 0.38.0 (owner)"),
            new Change("2026-11-18.guildvault.enabled", "GuildVault", "Enabled", F("false"),
                "the guild vault is on since 0.37.9 (owner, patch notes)"),
            new Change("2026-11-18.guildvault.tabprices", "GuildVault", "TabPrices", F("500,2000,5000"),
                "vault v2: the treasury prices of tabs 2 to 6"),
            new Change("2026-11-17.performance.asyncsaves", "Performance", "AsyncCharacterSaves", F("true"),
                "saves settle on disk before the confirm hooks (save writer review): off by default"),
            new Change("2026-11-15.progression.fatiguefreekills", "Progression", "FatigueFreeKills", F("8"),
                "a big camp at normal pace stays clear of spawner fatigue"),
            new Change("2026-11-12.mana.poolperintellect", "Mana", "PoolPerIntellect", F("0.5"),
                "Mana is the only magic pool (eitr removed); the caster balance assumes 0.75"),
            new Change("2026-11-11.territory.camptripprice", "Territory", "CampTripPriceFactor", F("1.5"),
                "dearer portal trips with the flight network"),
            new Change("2026-11-09.server.maxplayers", "Server", "MaxPlayers", F("150"),
                "the realm VM's capacity goal is 80-100 players"),
            new Change("2026-11-07.balance.keepdays", "Balance", "KeepDays", F("30"),
                "balance telemetry keeps 120 days (older days roll up into weekly files)"),
            new Change("2026-11-01.minigames.maxstake", "MiniGames", "MaxStake", F("100000"),
                "wagers capped at 1 gold"),
            new Change("2026-11-01.sailrace.maxstake", "SailRace", "MaxStake", F("50000"),
                "wagers capped at 1 gold"),
            new Change("2026-11-01.sailrace.boatspacing", "SailRace", "BoatSpacing", F("14"),
                "race boats start further apart"),
            new Change("2026-11-01.sailrace.gatherseconds", "SailRace", "GatherSeconds", F("240"),
                "a shorter gathering time at the start"),
            new Change("2026-11-01.sailrace.helmgrace", "SailRace", "HelmGrace", F("20"),
                "a shorter grace away from the helm"),
            new Change("2026-10-29.worldevents.minminutes", "WorldEvents", "MinMinutes", F("45"),
                "world events are rarer"),
            new Change("2026-10-29.worldevents.maxminutes", "WorldEvents", "MaxMinutes", F("90"),
                "world events are rarer"),
            new Change("2026-10-29.worldevents.warnminutes", "WorldEvents", "WarnMinutes", F("3"),
                "a longer warning before a world event"),
            new Change("2026-10-29.worldevents.bossminhours", "WorldEvents", "BossMinHours", F("3"),
                "world bosses are rarer"),
            new Change("2026-10-29.worldevents.bossmaxhours", "WorldEvents", "BossMaxHours", F("6"),
                "world bosses are rarer"),
            new Change("2026-10-28.rested.percent", "Rested", "PercentPer8Hours", F("5"),
                "rested XP per comfort point was ten times too much"),
            new Change("2026-11-22.hud.secondactionbar", "Hud", "SecondActionBar", F("true"),
                "players who use bar 2 keep it; only new configs start with it off", newConfigsOnly: true),
        };

        /// <summary>
        /// The marker entry for _file; its Value is rewritten after every recorded change.
        /// </summary>
        private static ConfigEntry<string> _done;
        /// <summary>
        /// Parsed copy of the marker, used by Apply for lookups and new additions.
        /// </summary>
        private static HashSet<string> _doneIds;
        /// <summary>
        /// The config that the marker belongs to; a different config makes EnsureMarker bind and
        /// parse again.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>Migrations already applied to this config file.</summary>
        public static IEnumerable<string> Applied => _doneIds ?? Enumerable.Empty<string>();

        /// <summary>
        /// Catch-up sweep: applies the changes to every option the config already knows;
        /// options bound later are handled when they are bound.
        /// </summary>
        public static int Sweep(ConfigFile config)
        {
            int done = 0;
            foreach (Change c in Changes)
            {
                // Definitions are built from the change's own section and key, so the lookup
                // matches exactly.
                ConfigDefinition def = new ConfigDefinition(c.Section, c.Key);
                // Its ID is not recorded here, so OnBound can still migrate the option once it is
                // bound.
                if (!config.ContainsKey(def)) continue; // bound later
                // Counts only the entries whose value was rewritten, not the changes that were
                // merely recorded.
                if (Apply(config, config[def], c)) done++;
            }
            return done;
        }

        /// <summary>Applies the changes that match a freshly bound entry.</summary>
        public static void OnBound(ConfigFile config, ConfigEntryBase entry)
        {
            // A null config or entry makes this do nothing.
            if (config == null || entry == null) return;
            // Section and key must match exactly, with case-sensitive ordinal comparison; every
            // matching change is applied.
            foreach (Change c in Changes)
                if (c.Section == entry.Definition.Section && c.Key == entry.Definition.Key)
                    Apply(config, entry, c);
        }

        private static void EnsureMarker(ConfigFile config)
        {
            // Reuses the loaded marker only while it belongs to this same config.
            if (_done != null && _file == config) return;
            _file = config;
            // On a fresh file the marker starts empty, so every change is still pending there.
            _done = config.Bind<string>("Internal", "SettingsMigrated", "",
                "Changed defaults already moved over in this file (Core/ConfigMigrations; don't change)");
            // Empty pieces are dropped and names trimmed, so "" gives an empty set and "a, b"
            // gives {a, b}.
            _doneIds = new HashSet<string>(_done.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
        }

        /// <summary>True when the entry's value changed (so the next save writes it).</summary>
        private static bool Apply(ConfigFile config, ConfigEntryBase entry, Change c)
        {
            try
            {
                EnsureMarker(config);
                // A change already recorded leaves the value alone and reports no write.
                if (_doneIds.Contains(c.Id)) return false;
                bool wrote = false;

                // The current value in the same text form as From.
                string now = entry.GetSerializedValue();
                // The code default turned into that same text form, so it can be compared with
                // From and written back.
                string target = TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType);
                // True when the player never moved the option off one of its old defaults.
                bool untouched = c.From.Any(f => Same(f, now));

                // Order of checks: a new-configs-only change never writes. A code default that is
                // one of the old values again skips the change. Only after both is an untouched
                // value moved. For example, RequireRoles at "true" becomes the new default, while
                // a player's "false" stays.
                if (c.NewConfigsOnly)
                {
                    // the existing value stays; only new configs start with the code default
                    if (untouched) Plugin.Log?.LogInfo($"Config: [{c.Section}] {c.Key} = {now} kept (the new default {target} is for new configs only: {c.Why})");
                }
                else if (c.From.Any(f => Same(f, target)))
                    Plugin.Log?.LogWarning($"Config: migration {c.Id} skipped: [{c.Section}] {c.Key}'s default is {target} again (one of the old values)");
                else if (untouched)
                {
                    // Saved on the next config save, as the summary of Apply states.
                    entry.SetSerializedValue(target);
                    wrote = true;
                    Plugin.Log?.LogWarning($"Config: [{c.Section}] {c.Key} was {now}, the old default; now {target}, the new default ({c.Why}). Set it again to keep the old value: this runs once");
                }

                // Recorded even when nothing was written, so a value set afterwards counts as the
                // player's choice and is not moved again.
                _doneIds.Add(c.Id);
                // Sorted ordinally so the same set of IDs always gives the same marker text.
                _done.Value = string.Join(",", _doneIds.OrderBy(s => s, StringComparer.Ordinal).ToArray());
                return wrote;
            }
            catch (Exception ex)
            {
                // If the exception comes before the ID is added, the change stays pending and a
                // later call tries it again.
                Plugin.Log?.LogError($"Config: migration {c.Id} failed: {ex.Message}");
                // A failed change reports no write, so Sweep does not count it.
                return false;
            }
        }

        /// <summary>Numeric equality ("30" vs "30.0"), with case-insensitive string equality first.</summary>
        public static bool Same(string a, string b)
        {
            // Null counts as empty, and surrounding spaces are ignored on both sides.
            a = (a ?? "").Trim(); b = (b ?? "").Trim();
            // Case is ignored, so "True" matches "true".
            if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
            // Both sides must parse as invariant-culture numbers: "30" and "30.0" both parse to 30
            // and match, while "8" against "abc" fails to parse and does not match. The tolerance
            // is an absolute 1e-6.
            return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                && Math.Abs(x - y) < 1e-6;
        }
    }
}
