/*
 * Holds the shared dungeon database and checks it for mistakes. Load fills Db from a JSON override
 * file or the built-in resource, merges extra blocks through DungeonBuilt.LoadExtra, and then logs
 * every problem that validation finds. Problems walks each dungeon's ids, levels, bosses and
 * mechanics, then adds the findings of DungeonBuilt.Problems and SystemsProblems. Problems are
 * only reported as strings: a dungeon with problems stays loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using ValheimMMO.Raids;
using ValheimMMO.World;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// Static holder, so every caller sees the same Db, and it is replaced as a whole on each Load.
    /// </summary>
    public static class DungeonData
    {
        // Mechanics the engine knows. Anything else fails validation rather than
        // silently doing nothing.
        public static readonly string[] MechanicTypes =
        { "rend", "pulse", "crush", "slam", "adds", "shield", "enrage", "cleave", "nova", "debuff" };

        // What a mob can cast, on a timer. Anything else fails validation rather
        // than silently doing nothing.
        public static readonly string[] SpellTypes =
        { "heal", "fear", "bolt", "frenzy", "shield", "summon" };

        // The kinds a debuff can be.
        public static readonly string[] DebuffKinds = { "magic", "curse", "poison", "disease" };

        // What a dungeon quest can ask for. Anything else fails validation — and a
        // typed boss, pack or chest has to exist in the dungeon.
        public static readonly string[] ObjectiveTypes = { "boss", "pack", "kill", "trash", "interrupt", "chest" };

        /// <summary>
        /// Problems reports a dungeon with more bosses than this, and also one with none.
        /// </summary>
        public const int MaxBosses = 4;

        /// <summary>
        /// Starts empty and is swapped by Load. Load can set a fresh empty Db on failure, or leave
        /// the previous Db in place when there is no built-in resource.
        /// </summary>
        public static DungeonDb Db = new DungeonDb();

        /// <summary>
        /// The filter runs when the result is enumerated, but against the Db that was current when
        /// the property was read.
        /// </summary>
        public static IEnumerable<DungeonDef> Enabled { get { return Db.dungeons.Where(d => d.enabled); } }

        public static DungeonDef Get(string id)
        {
            // Matches ids without regard to case and returns the first match, or null when there
            // is none. If ids are duplicated, only the first is reachable, which is why Problems
            // flags them.
            return Db.dungeons.FirstOrDefault(d => string.Equals(d.id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A named file wins only when it is non-empty and exists. Otherwise the embedded resource
        /// is read, so a wrong override path falls back to the built-in data without a warning.
        /// </summary>
        public static void Load(string overridePath)
        {
            try
            {
                string json;
                string source;
                if (!string.IsNullOrEmpty(overridePath) && File.Exists(overridePath))
                {
                    json = File.ReadAllText(overridePath);
                    source = overridePath;
                }
                else
                {
                    var assembly = typeof(DungeonData).Assembly;
                    // Read from the manifest resource compiled into the plugin's own assembly.
                    using (var stream = assembly.GetManifestResourceStream("ValheimMMO.dungeons.json"))
                    {
                        if (stream == null)
                        {
                            Plugin.Log.LogWarning("Dungeons: no dungeons.json built in");
                            // Returning here leaves the previous Db untouched and skips both the
                            // merge and validation.
                            return;
                        }
                        using (var reader = new StreamReader(stream)) json = reader.ReadToEnd();
                    }
                    source = "built in";
                }
                // JSON that deserializes to null, such as the literal null, gives an empty
                // database instead of a null Db.
                Db = JsonConvert.DeserializeObject<DungeonDb>(json) ?? new DungeonDb();

                // Merges in the extra blocks the file holds for dungeons not built
                // in code.
                DungeonBuilt.LoadExtra(Db, overridePath);

                // Each problem gets its own error line, and the database is kept regardless.
                foreach (var problem in Problems()) Plugin.Log.LogError("Dungeons: " + problem);
                // Two dungeons from the resource would log, for example, "Dungeons: 2 loaded
                // (built in): " followed by their names joined by ", ".
                Plugin.Log.LogInfo(string.Format("Dungeons: {0} loaded ({1}): ", Db.dungeons.Count, source) +
                    string.Join(", ", Db.dungeons.Select(d => d.name).ToArray()));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Dungeons: could not read dungeons.json: " + e.Message);
                // Any exception while reading, parsing, merging or validating discards what was
                // loaded, leaving an empty database.
                Db = new DungeonDb();
            }
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first one, so a single load reports
        /// them all.
        /// </summary>
        public static List<string> Problems()
        {
            var list = new List<string>();
            var mechanics = new HashSet<string>(MechanicTypes);
            // Compared without case, the same way Get matches. "Crypt" and "crypt" collapse to one
            // distinct id, so the counts differ and the error is added.
            if (Db.dungeons.Select(d => d.id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Db.dungeons.Count)
                list.Add("dungeon ids must be unique");

            // A missing mythic block is checked as a default MythicDef.
            var myth = Db.mythic ?? new MythicDef();
            if (myth.maxTier < 0 || myth.maxTier > 20)
                list.Add(string.Format("mythic.maxTier {0} (0-20)", myth.maxTier));
            if (myth.healthPerTier < 0 || myth.damagePerTier < 0 || myth.copperPerTier < 0 || myth.itemLevelsPerTier < 0)
                list.Add("mythic: per-tier numbers can't be negative");

            foreach (var d in Db.dungeons)
            {
                if (string.IsNullOrEmpty(d.id) || string.IsNullOrEmpty(d.host))
                    list.Add(d.name + ": id and host are needed");
                Character.Faction f;
                // The faction is checked only when one is given.
                if (!string.IsNullOrEmpty(d.faction) && !d.Faction(out f))
                    list.Add(d.id + ": unknown faction '" + d.faction + "'");
                // A level of 12 in 10-15 passes. A minLevel above maxLevel fails even if the level
                // itself lies between the two.
                if (d.minLevel > d.maxLevel || d.level < d.minLevel || d.level > d.maxLevel)
                    list.Add(string.Format("{0}: level {1} is outside its range {2}-{3}",
                        d.id, d.level, d.minLevel, d.maxLevel));
                // A trash mob's effective level is the dungeon level plus its own bonus.
                foreach (var p in d.trash)
                foreach (var m in p.mobs)
                    CheckFloor(list, d, m.prefab, d.level + m.levelBonus);
                foreach (var b in d.bosses)
                {
                    CheckFloor(list, d, b.prefab, d.level + b.levelBonus);
                    // Adds summoned by a mechanic are checked one level below the dungeon.
                    foreach (var m in b.mechanics)
                    foreach (var add in m.adds)
                        CheckFloor(list, d, add, d.level - 1);
                }

                if (d.maxPlayers < 1 || d.maxPlayers > 5)
                    list.Add(string.Format("{0}: maxPlayers {1} (a dungeon is for 1-5 players)", d.id, d.maxPlayers));
                if (d.bosses.Count == 0) list.Add(d.id + ": no bosses");
                if (d.bosses.Count > MaxBosses)
                    list.Add(string.Format("{0}: {1} bosses (at most {2})", d.id, d.bosses.Count, MaxBosses));
                // Boss ids are compared with the default, case-sensitive comparer, unlike dungeon
                // ids.
                if (d.bosses.Select(b => b.id).Distinct().Count() != d.bosses.Count)
                    list.Add(d.id + ": boss ids must be unique");
                foreach (var b in d.bosses)
                foreach (var m in b.mechanics)
                {
                    // A missing type is looked up as "", which is never in the set, so it is
                    // reported.
                    if (!mechanics.Contains(m.type ?? ""))
                        list.Add(d.id + "/" + b.id + ": unknown mechanic '" + m.type + "'");
                }

                // What the world around the bosses holds: the walked route, the
                // respawning packs, the debuffs, the extra quests.
                list.AddRange(DungeonBuilt.Problems(d));
                list.AddRange(SystemsProblems(d));
            }
            return list;
        }

        /// <summary>The patrol routes, the mob spells, the timed debuffs, the
        /// dungeon's own quests and its chests and doors.</summary>
        public static List<string> SystemsProblems(DungeonDef d)
        {
            var list = new List<string>();
            // Packs without an id count as "". Two such packs, or any repeated id, make the set
            // smaller than the list. The same set is reused below for links, pack objectives and
            // chest rules.
            var ids = new HashSet<string>(d.trash.Select(p => p.id ?? ""));
            if (ids.Count != d.trash.Count) list.Add(d.id + ": pack ids must be unique");

            foreach (var p in d.trash)
            {
                foreach (var other in p.link ?? new List<string>())
                {
                    // A link must name a different pack of the same dungeon, so a pack linking to
                    // itself is also reported.
                    if (!ids.Contains(other) || other == p.id)
                        list.Add(d.id + "/" + p.id + ": link '" + other + "' is not another pack of this dungeon");
                }
                if (p.aggro < 0 || p.aggro > 40)
                    list.Add(string.Format("{0}/{1}: aggro {2} (0-40 m)", d.id, p.id, p.aggro));
                if (p.patrol != null)
                {
                    if (p.patrol.points.Count < 2)
                        list.Add(d.id + "/" + p.id + ": a patrol needs at least 2 waypoints");
                    if (p.patrol.speed < 0.2f || p.patrol.speed > 6f)
                        list.Add(string.Format("{0}/{1}: patrol speed {2} (0.2-6 m/s)", d.id, p.id, p.patrol.speed));
                    if (p.patrol.mode != "loop" && p.patrol.mode != "pingpong")
                        list.Add(d.id + "/" + p.id + ": patrol mode '" + p.patrol.mode + "' (loop | pingpong)");
                    // Waypoints are placed against rooms only when the dungeon is built and has a
                    // layout. Otherwise only count, speed and mode are checked.
                    if (DungeonBuilt.IsBuilt(d) && d.layout != null)
                    {
                        // A waypoint must stand inside its own room.
                        foreach (var at in p.patrol.points)
                        {
                            // The room comes from the waypoint first, then the patrol, then the
                            // pack itself.
                            string roomId = at.room ?? p.patrol.room ?? p.room;
                            var room = roomId != null ? d.layout.Room(roomId) : null;
                            if (room == null)
                            {
                                list.Add(d.id + "/" + p.id + ": waypoint room '" + roomId + "' not in the layout");
                                continue;
                            }
                            // Waypoint coordinates are relative to their room, so the room's
                            // origin is added before the containment test.
                            if (!room.Contains(room.x + at.x, room.z + at.z, -1f))
                                list.Add(string.Format("{0}/{1}: waypoint ({2}, {3}) is not inside room '{4}'",
                                    d.id, p.id, at.x, at.z, roomId));
                            // A pack must never walk through the boss's room: it
                            // would pull the boss.
                            else if (d.bosses.Any(b => b.room == roomId))
                                list.Add(d.id + "/" + p.id + ": the patrol walks through boss room '" + roomId + "' (it would pull the boss)");
                        }
                    }
                }
                foreach (var mob in p.mobs)
                foreach (var spell in mob.spells ?? new List<MobSpellDef>())
                {
                    // The match is exact, so case matters: "Heal" is reported.
                    if (!SpellTypes.Contains(spell.type ?? ""))
                        list.Add(d.id + "/" + p.id + ": unknown spell type '" + spell.type + "'");
                    if (spell.cast < 0 || spell.cast > 8)
                        list.Add(string.Format("{0}/{1}: {2} cast {3} s (0-8)", d.id, p.id, spell.name, spell.cast));
                    // There is only a lower bound on the interval, not an upper one.
                    if (spell.every < 3)
                        list.Add(string.Format("{0}/{1}: {2} every {3} s (at least 3)", d.id, p.id, spell.name, spell.every));
                    if (spell.type == "summon" && spell.adds.Count == 0)
                        list.Add(d.id + "/" + p.id + ": " + spell.name + " summons nothing");
                    if (spell.debuff != null)
                        list.AddRange(DebuffProblems(d.id + "/" + p.id + "/" + spell.name, spell.debuff));
                }
            }

            foreach (var b in d.bosses)
            foreach (var m in b.mechanics)
            {
                // A cleave's cone is its warning to players, so it needs a bounded angle and a
                // windup.
                if (m.type == "cleave")
                {
                    if (m.angle < 20 || m.angle > 240)
                        list.Add(string.Format("{0}/{1}: cleave angle {2} (20-240)", d.id, b.id, m.angle));
                    if (m.windup < 1)
                        list.Add(d.id + "/" + b.id + ": a cleave needs a windup of at least 1 s (its cone is the telegraph)");
                }
                if (m.type == "nova")
                {
                    if (m.windup < 1.5f)
                        list.Add(d.id + "/" + b.id + ": a nova needs a windup of at least 1.5 s (its ring is the telegraph)");
                    if (m.safe != "out" && m.safe != "in")
                        list.Add(d.id + "/" + b.id + ": nova safe '" + m.safe + "' (out | in)");
                    // The safe radius must be strictly smaller: a radius of 8 with a safeRadius of
                    // 8 is reported.
                    if (m.safe == "in" && m.safeRadius >= m.radius)
                        list.Add(d.id + "/" + b.id + ": nova safeRadius must be inside its radius");
                }
                if (m.type == "debuff")
                {
                    if (m.debuff == null)
                        list.Add(d.id + "/" + b.id + ": a debuff mechanic needs a debuff");
                    else
                        list.AddRange(DebuffProblems(d.id + "/" + b.id, m.debuff));
                }
            }

            // The dungeon's own quests: typed objectives that refer to its own
            // bosses, packs and chests.
            foreach (var q in d.quests ?? new List<DungeonQuestDef>())
            {
                // Each quest is still walked when its id is missing, so later messages can carry
                // an empty quest id.
                if (string.IsNullOrEmpty(q.id) || string.IsNullOrEmpty(q.name))
                    list.Add(d.id + ": a quest needs an id and a name");
                if (q.objectives.Count == 0) list.Add(d.id + "/" + q.id + ": a quest needs objectives");
                foreach (var o in q.objectives)
                {
                    if (!ObjectiveTypes.Contains(o.type ?? ""))
                        list.Add(d.id + "/" + q.id + ": unknown objective '" + o.type + "'");
                    // The target must name one of this dungeon's bosses, as found by d.Boss.
                    if (o.type == "boss" && d.Boss(o.target) == null)
                        list.Add(d.id + "/" + q.id + ": no boss '" + o.target + "'");
                    if (o.type == "pack" && !ids.Contains(o.target ?? ""))
                        list.Add(d.id + "/" + q.id + ": no pack '" + o.target + "'");
                    // For trash, count is a percentage of the dungeon's trash, from 1 to 100.
                    if (o.type == "trash" && (o.count < 1 || o.count > 100))
                        list.Add(string.Format("{0}/{1}: trash objective {2}% (1-100)", d.id, q.id, o.count));
                    if (o.type == "chest")
                    {
                        // A chest objective either names one chest that must exist, or, with no
                        // target, asks for a number of chests. With 3 chests, a count of 4 is
                        // reported.
                        if (!string.IsNullOrEmpty(o.target) && !(d.chests ?? new List<DungeonChestDef>()).Any(c => c.id == o.target))
                            list.Add(d.id + "/" + q.id + ": no chest '" + o.target + "'");
                        if (string.IsNullOrEmpty(o.target) && o.count > (d.chests?.Count ?? 0))
                            list.Add(string.Format("{0}/{1}: {2} chests asked, the dungeon has {3}",
                                d.id, q.id, o.count, d.chests?.Count ?? 0));
                    }
                }
            }

            // The keyed chests and the locked rooms, against the layout they sit in.
            if ((d.chests?.Count ?? 0) + (d.doors?.Count ?? 0) + (d.keys?.Count ?? 0) > 0)
            {
                // Chests, doors and keys need room data, so they are rejected outright when there
                // is no built layout. Otherwise the checks are handed to DungeonChestRules, along
                // with a room-exists test, an open-side test, boss ids, pack ids and the non-empty
                // keys dropped by bosses and packs.
                if (!DungeonBuilt.IsBuilt(d) || d.layout == null)
                    list.Add(d.id + ": chests and doors need a built dungeon");
                else
                    list.AddRange(DungeonChestRules.Problems(d.id, d.chests, d.doors, d.keys,
                        r => d.layout.Room(r) != null,
                        (r, side) => d.layout.Room(r)?.open.Contains(side) ?? false,
                        d.bosses.Select(b => b.id).ToList(), ids,
                        d.bosses.Select(b => b.key).Concat(d.trash.Select(p => p.key))
                            .Where(k => !string.IsNullOrEmpty(k)).ToList()));
            }
            return list;
        }

        /// <summary>
        /// An iterator, so its checks run only when AddRange enumerates it. Seconds must be above 0
        /// and at most 60, ticks at least 0.5 s apart, and slow and weaken within 0-0.8.
        /// </summary>
        private static IEnumerable<string> DebuffProblems(string what, DebuffDef b)
        {
            if (string.IsNullOrEmpty(b.id) || string.IsNullOrEmpty(b.name)) yield return what + ": a debuff needs an id and a name";
            if (!DebuffKinds.Contains(b.kind ?? "")) yield return what + ": debuff kind '" + b.kind + "' (magic | curse | poison | disease)";
            if (b.seconds <= 0 || b.seconds > 60) yield return string.Format("{0}: debuff seconds {1} (0-60)", what, b.seconds);
            if (b.every < 0.5f) yield return string.Format("{0}: debuff every {1} s (at least 0.5)", what, b.every);
            if (b.slow < 0 || b.slow > 0.8f || b.weaken < 0 || b.weaken > 0.8f) yield return what + ": debuff slow and weaken 0-0.8";
        }

        // A mob's level must not fall below the floor of its prefab's level
        // ladder, or it would roll a level of its own.
        private static void CheckFloor(List<string> list, DungeonDef d, string prefab, int level)
        {
            // With a floor of 10, a dungeon level of 8 and a bonus of 1 give 9, so the mob is
            // reported.
            int floor = MobLevels.FloorOf(prefab);
            if (floor > level)
                list.Add(string.Format("{0}: {1} at level {2} is below its home level {3} (it would roll a level of its own)",
                    d.id, prefab, level, floor));
        }
    }
}
