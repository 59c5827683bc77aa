/*
 * Records what a character has discovered as short prefixed tokens joined by commas under one
 * customData key, and answers known-or-hidden queries for biomes, zones, camps, dungeons, raids,
 * bosses, creatures, items, events, legendaries and raid sets. Most queries check for a stored
 * token first, then fall back to live sensors such as achievement counters, found entrances, pets,
 * map pins and the game's known-biome set. Tick runs a throttled scan of nearby characters, raid
 * entrances, running events and the inventory, and Mark turns what it finds into tokens. Reveal
 * and TokenOf map guide conditions of the form kind:what onto these checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Events;
using ValheimMMO.Pets;
using ValheimMMO.Raids;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    // Discovery facts live in the Player's customData, one comma-separated key of
    // tokens.
    //
    // Tokens: z:<Heightmap.Biome> m:<creature> b:<boss> b:<dungeon or raid id>/<boss id>
    // d:<dungeon id> r:<raid id> c:<camp id> e:<event id> i:<item prefab> l:<legendary id>
    // s:<raid set id>.
    public static class Seen
    {
        public const string KeyData = "ValheimMMO.Seen";
        /// <summary>
        /// Parsed cache of the tokens for the player in _for. The comparer ignores case, so
        /// "m:Wolf" and "m:wolf" count as one token.
        /// </summary>
        private static readonly HashSet<string> Set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null until set; Version bumps whenever the bridge changes.
        public static bool? BridgeShowAll;

        /// <summary>
        /// Rises on each bridge change, each reparse in Load, each new token in Mark and each
        /// Forget call, even one that removed nothing, so anything computed at an older Version may
        /// be stale.
        /// </summary>
        public static int Version { get; private set; }

        public static void Bind(ConfigFile config)
        {
        }

        /// <summary>
        /// Only an explicit true counts; null and false both hide. In this class only TierOpen
        /// reads it.
        /// </summary>
        public static bool ShowAll => BridgeShowAll == true;

        // Tokens listed here skip the fallback sensors. In memory only, never persisted.
        public static readonly HashSet<string> TestUnseen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the fallback sensors consult this, after the stored token is checked, so listing
        /// "z:Swamp" hides the swamp only while no such token is stored.
        /// </summary>
        private static bool Pretend(string token) => TestUnseen.Count > 0 && TestUnseen.Contains(token);

        /// <summary>
        /// An existing choice, including an explicit false, is kept; only the unset state becomes
        /// true, and only then does Version rise.
        /// </summary>
        public static void BridgeDefault()
        {
            if (BridgeShowAll.HasValue)
                return;
            BridgeShowAll = true;
            Version++;
        }

        /// <summary>
        /// Unlike BridgeDefault this overwrites any value, null included.
        /// </summary>
        public static void SetBridge(bool? showAll)
        {
            BridgeShowAll = showAll;
            Version++;
        }

        /// <summary>
        /// A null player empties the cache and forgets its owner, so the returned set is empty. The
        /// cached set is reused only when the same player object holds the same raw string. Any
        /// other string, including one written outside this class, forces a reparse that drops
        /// empty pieces: "z:Swamp,,m:Wolf" yields two tokens.
        /// </summary>
        private static HashSet<string> Load(Player p)
        {
            if (p == null)
            {
                Set.Clear();
                _for = null;
                _raw = null;
                return Set;
            }
            p.m_customData.TryGetValue(KeyData, out var raw);
            raw = raw ?? "";
            if (ReferenceEquals(_for, p) && _raw == raw)
                return Set;
            _for = p;
            _raw = raw;
            Set.Clear();
            foreach (string t in raw.Split(','))
                if (t.Length > 0)
                    Set.Add(t);
            Version++;
            return Set;
        }

        public static bool Has(Player p, string token) =>
            p != null && !string.IsNullOrEmpty(token) && Load(p).Contains(token);

        public static bool Mark(Player p, string token)
        {
            // A comma is the separator, so a token containing one would split into two tokens on
            // the next load.
            if (p == null || string.IsNullOrEmpty(token) || token.IndexOf(',') >= 0)
                return false;
            var set = Load(p);
            // A duplicate, compared ignoring case, returns false and leaves customData and Version
            // untouched.
            if (!set.Add(token))
                return false;
            // Setting _raw to exactly what is stored keeps the next Load a cache hit, so the many
            // Mark calls in one scan never reparse. The join follows the set's enumeration order,
            // not sorted order.
            _raw = string.Join(",", set.ToArray());
            p.m_customData[KeyData] = _raw;
            Version++;
            return true;
        }

        // token=null clears everything.
        public static bool Forget(Player p, string token)
        {
            if (p == null)
                return false;
            var set = Load(p);
            // With a null token, had reports whether anything existed before the clear; otherwise
            // it reports whether that one token was present.
            bool had = token == null ? set.Count > 0 : set.Remove(token);
            if (token == null)
                set.Clear();
            _raw = string.Join(",", set.ToArray());
            // An empty set removes the key rather than storing an empty string; Load reads a
            // missing key as "" either way.
            if (_raw.Length > 0)
                p.m_customData[KeyData] = _raw;
            else
                p.m_customData.Remove(KeyData);
            Version++;
            return had;
        }

        // Sorted copy.
        public static IEnumerable<string> Tokens(Player p) => Load(p).OrderBy(t => t).ToArray();

        /// <summary>
        /// If the field cannot be resolved, Field returns null instead of throwing, and Biome then
        /// skips this sensor.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, HashSet<Heightmap.Biome>> KnownBiomes =
            Field<HashSet<Heightmap.Biome>>("m_knownBiome");

        private static AccessTools.FieldRef<Player, T> Field<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Player, T>(name); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Order: Meadows or a null player counts as known; then the "z:" token; then a TestUnseen
        /// entry vetoes the rest; then a positive "biome:" achievement counter; last the game's
        /// known-biome set, with any exception read as unknown.
        /// </summary>
        public static bool Biome(Player p, Heightmap.Biome b)
        {
            if (b == Heightmap.Biome.Meadows || p == null)
                return true;
            if (Has(p, "z:" + b))
                return true;
            if (Pretend("z:" + b))
                return false;
            if (Achievements.Counter(p, "biome:" + b) > 0)
                return true;
            try
            {
                var kb = KnownBiomes?.Invoke(p);
                if (kb != null && kb.Contains(b))
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        // A zone is known when its biome is; null shows.
        public static bool Zone(Player p, Zones.Zone z) => z == null || Biome(p, z.Biome);

        // Tiers the world ladder has not unlocked stay dark.
        public static bool TierOpen(Player p, int tier)
        {
            if (ShowAll || tier <= 0)
                return true;
            // A tier with no gating key counts as open; otherwise the progression key must be held
            // locally.
            string key = ProgressionGates.KeyForTier(tier);
            return string.IsNullOrEmpty(key) || ProgressionKeys.HasLocal(key);
        }

        /// <summary>
        /// The name must match exactly, case included. An unmatched name gives a null zone, which
        /// Zone reports as known.
        /// </summary>
        public static bool ZoneNamed(Player p, string zoneName) =>
            Zone(p, Zones.All.FirstOrDefault(x => x.Name == zoneName));

        // The starter camp is always known; any other by token or discovery.
        public static bool Camp(Player p, string campId) =>
            p == null || campId == "starter" || Has(p, "c:" + campId)
                      || (!Pretend("c:" + campId) && Camps.Discovered(p).Contains(campId));

        // Known by token or by a found entrance of that dungeon.
        public static bool Dungeon(Player p, DungeonDef d)
        {
            if (d == null || p == null)
                return true;
            if (Has(p, "d:" + d.id))
                return true;
            if (Pretend("d:" + d.id))
                return false;
            // The dungeon counts as known when any registered entrance whose Def has this id is
            // among the player's found entrances. An empty found set skips the scan.
            var found = DungeonEntrances.Found(p);
            return found.Count > 0 && DungeonEntrances.All.Values
                .Any(x => x.Def != null && x.Def.id == d.id && found.Contains(x.Key));
        }

        /// <summary>
        /// A stored token is the only way to know a raid, so TestUnseen has no effect here.
        /// </summary>
        public static bool Raid(Player p, RaidDef r) => r == null || p == null ||
            Has(p, "r:" + r.id);

        // A boss is known by token, its defeat key, a personal kill, or a boss pin on the map.
        public static bool Boss(Player p, string bossName)
        {
            if (p == null || string.IsNullOrEmpty(bossName))
                return true;
            if (Has(p, "b:" + bossName))
                return true;
            if (Pretend("b:" + bossName))
                return false;
            // The key derived from the name must be held locally and also be a boss key.
            if (ProgressionKeys.HasLocal(ProgressionKeys.KeyOfName(bossName)) &&
                ProgressionKeys.IsBossKey(ProgressionKeys.KeyOfName(bossName)))
                return true;
            // Kill counters are keyed by prefab, so the display name is first resolved to a
            // prefab. A null prefab falls through to the map-pin check.
            string prefab = BossPrefab(bossName);
            if (prefab != null && Achievements.Counter(p, "kill:" + prefab) > 0)
                return true;
            return BossPinned(bossName);
        }

        /// <summary>
        /// Only "b:&lt;dungeon id&gt;/&lt;boss id&gt;" tokens count, such as those LookAround and
        /// OnDungeonCleared write.
        /// </summary>
        public static bool DungeonBoss(Player p, DungeonDef d, Dungeons.BossDef b) =>
            p == null || d == null || b == null || Has(p, "b:" + d.id + "/" + b.id);

        public static bool RaidBoss(Player p, RaidDef r, Raids.BossDef b) =>
            p == null || r == null || b == null || Has(p, "b:" + r.id + "/" + b.id);

        // A creature is known by token, a kill, or owning one as a pet.
        public static bool Creature(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab))
                return true;
            if (Has(p, "m:" + prefab))
                return true;
            if (Pretend("m:" + prefab))
                return false;
            // Any positive kill counter, or owning a pet of that prefab, reveals the creature.
            return Achievements.Counter(p, "kill:" + prefab) > 0 || PetClient.Owns(prefab);
        }

        // Items are known by token, or as tier gear the character has discovered.
        public static bool Item(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab))
                return true;
            if (Has(p, "i:" + prefab))
                return true;
            if (Pretend("i:" + prefab))
                return false;
            // Without a token, only prefabs LootRoller treats as tier gear can be revealed, and
            // only once discovered.
            return Loot.LootRoller.IsTierGear(prefab) && Loot.Discovery.IsDiscovered(p, prefab);
        }

        public static bool Legendary(Player p, string id) => p == null || Has(p, "l:" + id);

        public static bool RaidSet(Player p, string id) => p == null || Has(p, "s:" + id);

        public static bool Event(Player p, string id) =>
            p == null || Has(p, "e:" + id)
                      || (!Pretend("e:" + id) && Achievements.Counter(p, "event:" + id) > 0);

        // One known-check for a guide condition string "kind:what"; unknown kinds show.
        public static bool Reveal(Player p, string condition)
        {
            if (string.IsNullOrEmpty(condition))
                return true;
            int colon = condition.IndexOf(':');
            // A missing colon or a colon at index 0 makes the condition unparseable, and
            // unparseable conditions show.
            if (colon <= 0)
                return true;
            // Only the kind is lower-cased. The value keeps its case, and ids such as dungeon ids
            // are compared exactly.
            string kind = condition.Substring(0, colon).ToLowerInvariant();
            string what = condition.Substring(colon + 1);
            switch (kind)
            {
                case "zone":
                case "biome":
                {
                    // A zone name wins. Otherwise the value is parsed as a Heightmap.Biome
                    // ignoring case, so "biome:swamp" becomes Biome(p, Swamp). A value that is
                    // neither shows as known.
                    var z = Zones.All.FirstOrDefault(x => string.Equals(x.Name, what, StringComparison.OrdinalIgnoreCase));
                    if (z != null)
                        return Zone(p, z);
                    return !System.Enum.TryParse<Heightmap.Biome>(what, true, out var canon) || Biome(p, canon);
                }
                case "boss":
                    // A bare name becomes an enemy key: "boss:Eikthyr" checks "$enemy_eikthyr". A
                    // value already starting with "$", or a "dungeon/boss" pair, passes through
                    // unchanged.
                    return Boss(p, what.StartsWith("$", StringComparison.Ordinal)
                        || what.Contains("/") ? what : "$enemy_" + what.ToLowerInvariant());
                case "dungeon":
                    // An id not among the enabled dungeons gives null, which Dungeon reports as
                    // known.
                    return Dungeon(p, DungeonData.Enabled.FirstOrDefault(d => d.id == what));
                case "raid":
                    return Raid(p, RaidDefs.Get(what));
                case "camp":
                    return Camp(p, what);
                case "event":
                    return Event(p, what);
                case "creature":
                    return Creature(p, what);
                case "pet":
                    // Alternatives are separated by "|", and the pet counts as known when any one
                    // is a known creature: "pet:Wolf|Boar".
                    return what.Split('|').Any(x => Creature(p, x));
                case "item":
                    return Item(p, what);
                case "puzzle":
                    return Puzzles.PuzzleClient.Revealed(p, what);
                // Unlisted kinds show as known, including "legendary" and "set", which TokenOf
                // does map.
                default:
                    return true;
            }
        }

        // The token a condition string stands for; null when the kind has none.
        public static string TokenOf(string condition)
        {
            if (string.IsNullOrEmpty(condition))
                return null;
            int colon = condition.IndexOf(':');
            if (colon <= 0)
                return null;
            string kind = condition.Substring(0, colon).ToLowerInvariant();
            string what = condition.Substring(colon + 1);
            switch (kind)
            {
                case "zone":
                case "biome":
                {
                    var z = Zones.All.FirstOrDefault(x => string.Equals(x.Name, what, StringComparison.OrdinalIgnoreCase));
                    // A named zone yields the token of its biome, so a zone and its biome produce
                    // the same "z:" token that Biome checks.
                    if (z != null)
                        return "z:" + z.Biome;
                    return !System.Enum.TryParse<Heightmap.Biome>(what, true, out var canon) ? null : "z:" + canon;
                }
                case "boss":
                    // Uses the same rewrite as Reveal: "boss:Eikthyr" gives "b:$enemy_eikthyr",
                    // the m_name form LookAround stores for open-world bosses.
                    return "b:" + (what.StartsWith("$", StringComparison.Ordinal)
                        || what.Contains("/") ? what : "$enemy_" + what.ToLowerInvariant());
                case "dungeon":
                    // The id is used as given, without checking that such a dungeon exists.
                    return "d:" + what;
                case "raid":
                    return "r:" + what;
                case "camp":
                    return "c:" + what;
                case "event":
                    return "e:" + what;
                case "creature":
                    return "m:" + what;
                case "pet":
                    // Only the first alternative becomes the token: "pet:Wolf|Boar" gives
                    // "m:Wolf".
                    return "m:" + what.Split('|')[0];
                case "item":
                    return "i:" + what;
                case "legendary":
                    return "l:" + what;
                case "set":
                    return "s:" + what;
                default:
                    return null;
            }
        }

        private static readonly Dictionary<string, string> PrefabOfBoss = new Dictionary<string, string>();

        public static string BossPrefab(string bossName)
        {
            // Misses are cached as null too, so each name is scanned at most once while a scene
            // exists. With no scene nothing is cached, and the next call tries again.
            if (PrefabOfBoss.TryGetValue(bossName, out string prefab))
                return prefab;
            if (ZNetScene.instance == null)
                return null;
            // Takes the first prefab whose Character has this m_name and the boss flag.
            var go = ZNetScene.instance.m_prefabs.FirstOrDefault(g => g != null
                && g.GetComponent<Character>() is var c && c != null && c.m_name == bossName && c.m_boss);
            string name = go != null ? go.name : null;
            PrefabOfBoss[bossName] = name;
            return name;
        }

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        public static bool BossPinned(string bossName)
        {
            if (Minimap.instance == null)
                return false;
            var pins = MapPins(Minimap.instance);
            if (pins == null)
                return false;
            // Only Boss pins count. A pin matches by its raw name or by comparing both names after
            // localisation, so a pin holding either the key or the translated text is found.
            string local = Localization.instance != null ? Localization.instance.Localize(bossName) : bossName;
            return pins.Any(pin => pin.m_type == Minimap.PinType.Boss
                && (string.Equals(pin.m_name, bossName, StringComparison.OrdinalIgnoreCase)
                    || (Localization.instance != null
                        && string.Equals(Localization.instance.Localize(pin.m_name), local, StringComparison.OrdinalIgnoreCase))));
        }

        // --- Local sensors -------------------------------------------------------------
        // One client-side scan, at most once per second; bags every three seconds.
        public const float BossRange = 35f;
        public const float CreatureRange = 30f;
        public const float RaidGateRange = 60f;
        private static float _next;

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Runs only for the local player, at most once per second of game time. _next advances
            // before the work, so a scan that throws waits a full second before the next try.
            if (p == null || Time.time < _next)
                return;
            _next = Time.time + 1f;
            try
            {
                LookAround(p);
                if (Time.time >= _nextBags)
                {
                    // The bag scan runs inside the one-second gate, on the first scan at least
                    // three seconds after the last one.
                    _nextBags = Time.time + BagsEvery;
                    LookInBags(p);
                }
            }
            catch (Exception e)
            {
                // Errors are logged at debug level and swallowed. Any sensors later in that scan
                // are skipped until the next Tick.
                Plugin.Log.LogDebug("Seen: " + e.Message);
            }
        }

        private static float _nextBags;
        private const float BagsEvery = 3f;
        /// <summary>
        /// Owner and raw string of the cached Set. Load compares both, and Mark and Forget keep
        /// _raw equal to what they store.
        /// </summary>
        private static Player _for;
        private static string _raw;

        private static readonly List<Character> Near = new List<Character>();

        private static void LookAround(Player p)
        {
            Vector3 at = p.transform.position;
            Near.Clear();
            // The query uses the larger BossRange, and plain creatures are trimmed to
            // CreatureRange below. A boss 32 m away is marked, but an ordinary creature at that
            // distance is not.
            Character.GetCharactersInRange(at, BossRange, Near);
            foreach (Character c in Near)
            {
                if (c == null || c is Player || c.IsDead())
                    continue;
                ZDO z = DungeonMobs.Zdo(c);
                if (z == null)
                    continue;
                // A dungeon mob marks its dungeon, and its dungeon boss id when it has one. It is
                // never also treated as a raid mob or an open-world boss.
                string dungeon = z.GetString("ValheimMMO.D5.Dungeon", "");
                if (dungeon.Length > 0)
                {
                    Mark(p, "d:" + dungeon);
                    string boss = DungeonMobs.BossId(c);
                    if (boss != null)
                        Mark(p, "b:" + dungeon + "/" + boss);
                }
                else
                {
                    string raidMark = z.GetString("ValheimMMO.RaidMob", "");
                    if (raidMark.Length > 0)
                    {
                        // The raid mark is pipe-separated: field 0 is the raid id, field 2 the
                        // boss id and field 3 reads "boss" for bosses. "R|x|B|boss" marks "r:R"
                        // and "b:R/B"; marks with fewer than four fields are ignored.
                        var parts = raidMark.Split('|');
                        if (parts.Length >= 4)
                        {
                            Mark(p, "r:" + parts[0]);
                            if (parts[3] == "boss")
                                Mark(p, "b:" + parts[0] + "/" + parts[2]);
                        }
                    }
                    else if (c.IsBoss())
                    {
                        // Stored under the display name m_name, the same form Boss(p, bossName)
                        // checks.
                        Mark(p, "b:" + c.m_name);
                    }
                    else if (Utils.DistanceXZ(c.transform.position, at) <= CreatureRange)
                    {
                        PetDef d = PetCatalog.ForCharacter(c);
                        // Only untamed creatures with a pet catalog entry are marked, under the
                        // catalog id rather than the prefab name.
                        if (d != null && !c.IsTamed())
                            Mark(p, "m:" + d.Id);
                    }
                }
            }
            // Coming near a raid's entrance names it.
            foreach (RaidDef r in RaidDefs.All)
            {
                // Raids already known, or with no anchor camp, are skipped. Any other raid is
                // named when the player is strictly under 60 m (XZ) from its entrance.
                if (Has(p, "r:" + r.id) || string.IsNullOrEmpty(r.anchor?.camp))
                    continue;
                if (Utils.DistanceXZ(RaidDefs.Entrance(r), at) < RaidGateRange)
                    Mark(p, "r:" + r.id);
            }
            // Seasonal events running now.
            foreach (var ev in SeasonalEvents.RunningNow)
            {
                if (ev?.Def != null)
                    Mark(p, "e:" + ev.Def.id);
            }
        }

        private static HashSet<string> _named;

        private static void LookInBags(Player p)
        {
            var inv = p.GetInventory();
            if (inv == null)
                return;
            // Raid loot and reagent prefabs.
            if (_named == null)
            {
                // Built on the first bag scan and never rebuilt: every raid boss loot-pool entry
                // with no colon and no "MMO_" prefix, plus each named reagent prefab.
                _named = new HashSet<string>(RaidDefs.All
                    .SelectMany(r => r.bosses).SelectMany(b => b.loot.pool)
                    .Where(x => !x.Contains(":") && !x.StartsWith("MMO_", StringComparison.Ordinal)),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var r in Professions.Consumables.Reagents)
                    if (!string.IsNullOrEmpty(r.prefab))
                        _named.Add(r.prefab);
            }

            var all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                string prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                // The drop prefab name is matched ignoring case. Items without a drop prefab can
                // still yield legendary or raid-set tokens below.
                if (prefab != null && _named.Contains(prefab))
                    Mark(p, "i:" + prefab);
                Loot.Legendaries.Def l = Loot.Legendaries.DefOf(it);
                if (l != null)
                    Mark(p, "l:" + l.Id);
                // A raid-set id stored on the item itself marks that set.
                if (it.m_customData.TryGetValue("ValheimMMO.RaidSet", out string set) && !string.IsNullOrEmpty(set))
                    Mark(p, "s:" + set);
            }
        }

        // A cleared dungeon reveals itself and its bosses.
        public static void OnDungeonCleared(Player p, string dungeonName)
        {
            // Either the dungeon's name or its id matches. A null player, or a dungeon that is not
            // enabled, does nothing.
            var d = DungeonData.Enabled.FirstOrDefault(x => x.name == dungeonName || x.id == dungeonName);
            if (p == null || d == null)
                return;
            Mark(p, "d:" + d.id);
            // Every boss of the dungeon is marked, whether or not the player met it.
            foreach (var b in d.bosses)
                Mark(p, "b:" + d.id + "/" + b.id);
        }
    }
}
