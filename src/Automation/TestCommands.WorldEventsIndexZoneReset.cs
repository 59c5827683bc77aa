/*
 * Test command handlers that act on the local player (`Me`) and on the world event, world index
 * and zone reset servers, returning anonymous objects that the caller serialises for specs to
 * assert on. Three handlers change the player: one buys mastery nodes, one trains abilities, and
 * one sets level and xp, then each reports the resulting state. Each `TryHandle*` dispatcher
 * switches on the command name, sets `result` and returns true when it owns the command, or
 * returns false so the caller can try another handler. The world event commands force, stop and
 * schedule events and bosses through `WorldEventServer`, and `Validate` checks the event and boss
 * definitions against zones, camps, creatures and sites.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.World;
using ValheimMMO.WorldEvents;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test handlers. They return structured data, so specs assert on values
    /// instead of scraping chat output.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Spend everything available, starting with the chosen branch's line.
        /// </summary>
        private static object MasteryAuto(int mainBranch)
        {
            var p = Me;
            // The tree set comes from the player's class id, so a class with no mastery tree fails
            // at once rather than returning an empty purchase list.
            var trees = MasteryTrees.For(ProgressionData.Get(p).ClassId);
            if (trees == null) throw new InvalidOperationException("no mastery tree");

            // The requested index is clamped into range: with three branches, 7 picks the last and
            // -1 picks the first.
            MasteryTrees.Branch main = trees[Mathf.Clamp(mainBranch, 0, trees.Length - 1)];
            var order = new List<MasteryTrees.Branch> { main };
            // The main branch goes first and the others follow in tree order, excluding the one
            // already placed at the front.
            order.AddRange(trees.Where(b => b != main));

            var bought = new List<string>();
            bool any = true;
            // `any` ends the loop when points remain but no branch has a learnable node; without
            // it, leftover points with nothing learnable would loop forever.
            while (MasteryTrees.Available(p) > 0 && any)
            {
                any = false;
                foreach (MasteryTrees.Branch b in order)
                {
                    // Learnable nodes of tier 5 or higher sort first, deepest tier first; all
                    // lower tiers share the key -1 and then go lowest tier, then lowest column.
                    // Learnable tiers {1,3,5,6} give tier 6; learnable tiers {1,3} give tier 1.
                    var node = b.Nodes
                        .Where(n => MasteryTrees.CanLearn(p, b, n, out _))
                        .OrderByDescending(n => n.Tier >= 5 ? n.Tier : -1)
                        .ThenBy(n => n.Tier).ThenBy(n => n.Col)
                        .FirstOrDefault();
                    if (node == null) continue;
                    MasteryTrees.Learn(p, b, node);
                    bought.Add(node.Id); any = true;
                    // Each purchase restarts the scan from the main branch, so it takes every
                    // point it can use before any other branch gets one.
                    break;
                }
            }
            // Called once after all purchases rather than once for each node bought.
            StatCalculator.Invalidate();
            // `deepestTier` is -1 for a branch with no ranks, and `maxPoints` sums every node's
            // rank cap, so spent against maxPoints shows how full each branch is.
            return new
            {
                bought,
                available = MasteryTrees.Available(p),
                totalPoints = MasteryTrees.TotalPoints(p),
                // How deep each line actually got, against what each branch
                // offers.
                branches = trees.Select(b => new
                {
                    name = b.Name,
                    spent = MasteryTrees.SpentInBranch(p, b),
                    maxPoints = b.Nodes.Sum(n => n.MaxRanks),
                    deepestTier = b.Nodes.Where(n => MasteryTrees.Rank(p, n.Id) > 0)
                                         .Select(n => n.Tier).DefaultIfEmpty(-1).Max(),
                    availableTiers = b.Nodes.Max(n => n.Tier),
                }).ToArray(),
            };
        }

        /// <summary>
        /// Train every ability as far as the character's level allows.
        /// Returns what was trained, what was skipped and why, and what was
        /// spent.
        /// </summary>
        private static object TrainAll()
        {
            var p = Me;
            var cls = ClassRegistry.Of(p) ?? throw new InvalidOperationException("no class");
            // The gold is read before any training, so `spent` is the difference between that
            // figure and the balance afterwards.
            long purse = Gold.Get(p);
            var rises = new List<string>();
            var seen = new List<string>();
            int level = ProgressionData.Get(p).Level;
            // `RankLevels` is indexed by the current rank to get the level needed for the next
            // one. With RankLevels {1,10,20} at level 12 and rank 0, the loop trains to rank 1 and
            // then to rank 2, then stops because 20 > 12.
            foreach (AbilityDef a in cls.Abilities)
                while (Spellbook.Rank(p, a) < a.MaxRank && a.RankLevels[Spellbook.Rank(p, a)] <= level)
                {
                    int before = Spellbook.Rank(p, a);
                    // A failed train records its reason and breaks to the next ability; without
                    // the break, a rank that never rises would keep the while condition true
                    // forever.
                    if (!Spellbook.Train(p, a, out string why, null))
                    {
                        seen.Add(a.Name + ": " + why);
                        break;
                    }
                    // Records the rank just reached, which is the rank read before the call plus
                    // one.
                    rises.Add(a.Name + " " + (before + 1));
                }
            // `known` counts abilities with at least one rank, against `of`, the class's total.
            return new
            {
                rises,
                skipped = seen,
                spent = purse - Gold.Get(p),
                known = cls.Abilities.Count(a => Spellbook.Rank(p, a) > 0),
                of = cls.Abilities.Count,
            };
        }

        private static object ProgressAction(JObject args)
        {
            var p = Me;
            // Level and xp are both optional; if both are given, the level is set first and the xp
            // is added on top of it.
            if (args["level"] != null)
            {
                int target = (int)args["level"];
                int cap = OpenZones.LevelCap;
                // Only raising the level above the cap is refused, and force=true overrides that.
                // With cap 15 at level 10, a target of 20 throws, while at level 25 the same
                // target passes because it is not above the current level.
                if (target > ProgressionData.Get(p).Level && target > cap && args["force"]?.Value<bool?>() != true)
                    throw new InvalidOperationException(
                        $"level {target} is above the realm's cap of {cap}: open the zones first, " +
                        $"or char_trust the save on the server and pass force=true");
                XpSystem.SetLevel(p, target);
            }
            if (args["xp"] != null) XpSystem.AddXp(p, (long)args["xp"], XpSource.Admin);
            // Progression is read only after both changes, so the reply reflects them.
            var d = ProgressionData.Get(p);
            StatCalculator.Invalidate();
            // At level 1 the range is empty and `totalXp` is just the current xp; at level 3 it is
            // XpToNext(1) + XpToNext(2) + xp.
            return new
            {
                level = d.Level,
                xp = d.Xp,
                toLevel = XpSystem.XpToNext(d.Level),
                classId = d.ClassId,
                // The cumulative total over all earlier levels plus the xp
                // into the current one.
                totalXp = Enumerable.Range(1, d.Level - 1).Sum(l => XpSystem.XpToNext(l)) + d.Xp,
                gold = Gold.Get(p),
                masteryPoints = MasteryTrees.TotalPoints(p),
                masteryAvailable = MasteryTrees.Available(p),
                trainable = Spellbook.Trainable(p),
                zone = Zones.ForLevel(d.Level).Name,
            };
        }

        // -- world events --------------------------------------------------------
        //
        // These drive the world event scheduler and read back its state.

        static bool TryHandleWorldEvents(string cmd, JObject args, out object result)
        {
            // `result` stays null for commands this handler does not own.
            result = null;
            switch (cmd)
            {
                // -- schedule ------------------------------------------------

                case "worldevents":
                    // A position is passed only when `x` is given, with y fixed at 0 and z
                    // defaulting to 0; otherwise null is passed.
                    result = WorldEventServer.Describe(
                        args["x"] != null ? (Vector3?)new Vector3((float)args["x"], 0, (float?)args["z"] ?? 0f) : null);
                    return true;

                case "worldevent_validate":
                    result = Validate();
                    return true;

                // -- force ---------------------------------------------------
                //
                // Starts one regardless of the schedule, so a scenario can
                // exercise the wiring without waiting for a roll. `spot` picks
                // the site; otherwise it resolves as a scheduled event would.
                case "worldevent_start":
                {
                    // An explicit `id` wins. Otherwise the first event whose resolved zone matches
                    // `zone` and whose type matches `type` (default "assault") is used, and if
                    // nothing matches the command throws.
                    EventDef d = WorldEventDefs.Event((string)args["id"])
                        ?? WorldEventDefs.Data.events.FirstOrDefault(e =>
                               WorldEventDefs.ZoneOf(e.zone) == WorldEventDefs.ZoneOf((string)args["zone"] ?? "")
                            && e.type == ((string)args["type"] ?? "assault"))
                        ?? throw new ArgumentException("no such event");
                    // Unlike `worldevents`, `z` has no default here.
                    Vector3? spot = args["x"] != null
                        ? new Vector3((float)args["x"], 0, (float)args["z"]) : (Vector3?)null;
                    // `warn` defaults to 0. A null `err` marks success, and `run` may be null, so
                    // each run field falls back to 0.
                    string err = WorldEventServer.Start(d, (float?)args["warn"] ?? 0f, spot,
                                                        out WorldEventServer.Run run);
                    result = new
                    {
                        ok = err == null, error = err,
                        key = run?.Key,
                        x = run?.Spot.x ?? 0, y = run?.Spot.y ?? 0, z = run?.Spot.z ?? 0,
                        fromX = run?.From.x ?? 0, fromZ = run?.From.z ?? 0,
                    };
                    return true;
                }

                case "worldevent_stop":
                {
                    // With an `id`, only that run is stopped, or nothing if it is not running;
                    // without one, every run is stopped. The list is built before any Stop call.
                    var runs = args["id"] != null
                        ? new[] { WorldEventServer.RunOf((string)args["id"]) }.Where(r => r != null).ToList()
                        : WorldEventServer.Runs.ToList();
                    // `won` defaults to false.
                    foreach (var r in runs) WorldEventServer.Stop(r, (bool?)args["won"] ?? false);
                    result = new { ended = runs.Select(r => r.Key).ToArray() };
                    return true;
                }

                // Drive a wave by hand.
                case "worldevent_wave":
                {
                    // Fails if the event is not currently running; the wave number is read after
                    // the advance.
                    var run = WorldEventServer.RunOf((string)args["id"])
                        ?? throw new ArgumentException("no such event running");
                    WorldEventServer.NextWave(run);
                    result = new { wave = run.Wave };
                    return true;
                }

                // Point a zone's next event at `seconds` in the future, so a
                // test does not wait out a day.
                case "worldevent_schedule":
                {
                    // The zone argument is resolved to the zone's own name before it is passed on,
                    // and `seconds` defaults to 0.
                    string zone = WorldEventDefs.ZoneOf((string)args["zone"])?.Name
                        ?? throw new ArgumentException("no such zone");
                    WorldEventServer.SetNextEvent(zone, (float?)args["seconds"] ?? 0);
                    result = new { ok = true };
                    return true;
                }

                // -- world bosses --------------------------------------------
                //
                // Test aids. They drive the real awaken path, so a scenario
                // exercises what the scheduler does.

                case "worldboss_spawn":
                {
                    WorldBossDef b = WorldEventDefs.Boss((string)args["id"])
                        ?? throw new ArgumentException("no such boss");
                    Vector3? spot = args["x"] != null
                        ? new Vector3((float)args["x"], 0, (float)args["z"]) : (Vector3?)null;
                    // Only one boss awake at a time: the others go back to sleep.
                    foreach (var other in WorldEventServer.Bosses.Values.Where(x => x.Def != b).ToList())
                        WorldEventServer.Slumber(other, null);
                    // `home` is read back from the awake set after the awaken, and is null if the
                    // boss did not register there.
                    string err = WorldEventServer.Awaken(b, spot);
                    result = new
                    {
                        ok = err == null, error = err,
                        home = WorldEventServer.Bosses.TryGetValue(b.id, out var r)
                            ? new[] { r.Home.x, r.Home.y, r.Home.z } : (float[])null,
                    };
                    return true;
                }

                // Put a boss back in its sleep (death is the normal way; a
                // test sometimes needs it undone without a full scenario).
                case "worldboss_sleep":
                {
                    WorldBossDef b = WorldEventDefs.Boss((string)args["id"])
                        ?? throw new ArgumentException("no such boss");
                    // `ok` reports whether the boss was awake before the call.
                    bool was = WorldEventServer.Bosses.TryGetValue(b.id, out var r);
                    if (was) WorldEventServer.Slumber(r, null);
                    result = new { ok = was };
                    return true;
                }

                // Bring a boss's own timer forward or back, so a scenario
                // does not wait out a days-long cooldown.
                case "worldboss_timer":
                {
                    WorldBossDef b = WorldEventDefs.Boss((string)args["id"])
                        ?? throw new ArgumentException("no such boss");
                    // `seconds` defaults to 0. The state is saved at once and the file is read
                    // back, so the reply shows the persisted timer; `json` is null when there is
                    // no path or no file.
                    WorldEventServer.SetBossTimer(b, (float?)args["seconds"] ?? 0);
                    WorldEventServer.SaveNow();
                    string p = WorldEventServer.StatePath;
                    result = new { path = p, json = p != null && File.Exists(p) ? File.ReadAllText(p) : null };
                    return true;
                }

                // Fire a mechanic immediately, so a scenario can assert on its
                // effect without waiting out an encounter's phase timer.
                case "worldboss_mechanic":
                {
                    WorldBossDef b = WorldEventDefs.Boss((string)args["id"])
                        ?? throw new ArgumentException("no such boss");
                    // A mechanic can only fire on an awake boss; `type` defaults to "slam".
                    if (!WorldEventServer.Bosses.TryGetValue(b.id, out var r))
                        throw new ArgumentException("not awake");
                    string err = WorldEventServer.Force(r, (string)args["type"] ?? "slam");
                    result = new { ok = err == null, error = err };
                    return true;
                }

                // The lockout view: which bosses are due for a named character.
                case "worldboss_lockouts":
                    // The day offset and the optional clear are applied before the due list is
                    // computed, so the list reflects both.
                    if (args["dayOffset"] != null)
                        WorldEventServer.TestDayOffset = (int)args["dayOffset"];
                    if (args["clear"]?.Value<bool?>() == true)
                        WorldEventServer.ClearLockouts((string)args["name"]);
                    {
                        // Without a name, `dueFor` is null while `dayOffset` is still returned.
                        string who = (string)args["name"];
                        result = new
                        {
                            dayOffset = WorldEventServer.TestDayOffset,
                            dueFor = who == null ? null : WorldEventDefs.Data.bosses
                                .Where(b => !WorldEventServer.Saved(who, b.id)).Select(b => b.id).ToArray(),
                        };
                    }
                    return true;

                // The gold credited to a named character.
                case "worldevent_credit":
                    // Reports the gold credited to the character named in `name`.
                    result = new
                    {
                        gold = Server.CharacterServer.CreditedGold((string)args["name"]),
                    };
                    return true;

                // What the client sees of the world events.
                case "worldevent_client":
                    result = WorldEventClient.Describe();
                    return true;

                // Deal blunt damage to event creatures, bosses or the rift near
                // the local player. `behind` strikes along the victim's facing.
                case "worldevent_hit":
                {
                    // Defaults: target "mobs", 100 blunt damage, a 60-unit range and at most 50
                    // hits.
                    var p = Me;
                    string target = (string)args["target"] ?? "mobs";
                    float damage = (float?)args["damage"] ?? 100f;
                    float range = (float?)args["range"] ?? 60f;
                    int max = (int?)args["max"] ?? 50;
                    int hit = 0;
                    var bosses = new List<object>();
                    if (target == "rift")
                    {
                        // The rift is a Destructible, not a Character, so it
                        // is found and hit by prefab name.
                        foreach (var d in UnityEngine.Object.FindObjectsOfType<Destructible>())
                        {
                            if (hit >= max) break;
                            // The rift is picked out by prefab name and by distance from the
                            // player.
                            if (Utils.GetPrefabName(d.gameObject) != "MMO_WorldRift") continue;
                            if (Vector3.Distance(d.transform.position, p.transform.position) > range) continue;
                            // The hit lands one unit above the rift's origin and points straight
                            // down, with tool tier 10.
                            var hd = new HitData { m_point = d.transform.position + Vector3.up, m_dir = Vector3.down, m_toolTier = 10 };
                            hd.m_damage.m_blunt = damage;
                            hd.SetAttacker(p);
                            d.Damage(hd);
                            hit++;
                        }
                    }
                    else
                    {
                        var near = new List<Character>();
                        Character.GetCharactersInRange(p.transform.position, range, near);
                        foreach (var c in near)
                        {
                            // Once `max` is reached, later creatures are skipped rather than the
                            // loop ending early; players, dead characters and nulls are always
                            // skipped.
                            if (hit >= max || c == null || c.IsPlayer() || c.IsDead()) continue;
                            if (!WorldEventPatches.IsEventCreature(c)) continue;
                            bool isBoss = WorldEventPatches.BossIdOf(c) != null;
                            // "boss" hits only boss creatures, while any other target value,
                            // "mobs" included, hits only non-boss event creatures.
                            if ((target == "boss") != isBoss) continue;
                            bool behind = args["behind"]?.Value<bool?>() == true;
                            // With `behind`, the strike follows the victim's flattened facing;
                            // otherwise it runs from the player towards the victim.
                            Vector3 dir = behind
                                ? new Vector3(c.transform.forward.x, 0, c.transform.forward.z).normalized
                                : (c.transform.position - p.transform.position).normalized;
                            var hd = new HitData { m_point = c.GetCenterPoint(), m_dir = dir, m_toolTier = 10 };
                            hd.m_damage.m_blunt = damage;
                            hd.SetAttacker(p);
                            // Each entry is recorded before the damage, so `hp` and `dead` are
                            // pre-hit values. The list is filled for every creature hit, whatever
                            // the target, not only for bosses.
                            bosses.Add(new
                            {
                                id = c.GetZDOID().ToString(),
                                owner = c.GetComponent<ZNetView>().GetZDO().GetOwner(),
                                hp = c.GetHealth(), maxhp = c.GetMaxHealth(), dead = c.IsDead(),
                            });
                            // The test, not a player, deals this damage, so it
                            // is flagged as raw for the duration of the hit.
                            Classes.Combat.RawDamage = true;
                            // `finally` clears the flag even if Damage throws, so it cannot stay
                            // set for later hits.
                            try { c.Damage(hd); } finally { Classes.Combat.RawDamage = false; }
                            hit++;
                        }
                    }
                    result = new { hit, bosses };
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks that every world event and boss refers to zones, camps and
        /// creatures that exist, and that the open ones find a site.
        /// </summary>
        static object Validate()
        {
            // Every problem found goes into `bad`, and the reply reports ok only when the list is
            // empty.
            var bad = new List<string>();

            void Need(string where, string spec)
            {
                // Records an entry whenever a creature spec fails to resolve.
                if (WorldEventDefs.Resolve(spec, out _) == null) bad.Add(where + ": no creature " + spec);
            }

            foreach (EventDef e in WorldEventDefs.Data.events)
            {
                if (WorldEventDefs.ZoneOf(e.zone) == null) bad.Add(e.id + ": no zone " + e.zone);
                // Camp names are checked only when the camp list has entries.
                if (Camps.All.Count > 0 && Camps.Get(e.camp) == null) bad.Add(e.id + ": no camp " + e.camp);
                if (e.mobs.Count == 0) bad.Add(e.id + ": no creatures");
                // Both the regular creatures and the final wave are resolved.
                foreach (string m in e.mobs.Concat(e.finalWave)) Need(e.id, m);
            }
            foreach (WorldBossDef b in WorldEventDefs.Data.bosses)
            {
                if (WorldEventDefs.ZoneOf(b.zone) == null) bad.Add(b.id + ": no zone " + b.zone);
                Need(b.id, b.prefab);
                foreach (MechanicDef m in b.mechanics)
                    foreach (string a in m.adds) Need(b.id + " adds", a);
            }
            // Names the reason the rift prefab failed, as given by `RiftProblem`.
            if (ZNetScene.instance?.GetPrefab("MMO_WorldRift") == null)
                bad.Add("no rift prefab: " + WorldEventPatches.RiftProblem);

            // Every open event and boss should find somewhere to happen.
            var spots = new List<object>();
            // The site search runs only on a server with a world generator; elsewhere `spots`
            // stays empty and no "no spot" entries are added.
            if (ZNet.instance != null && ZNet.instance.IsServer() && WorldGenerator.instance != null)
            {
                // Only events and bosses in open zones are searched for a site.
                foreach (EventDef e in WorldEventDefs.Data.events
                                        .Where(e => OpenZones.IsOpen(WorldEventDefs.ZoneOf(e.zone))))
                {
                    Vector3? s = WorldEventServer.SpotFor(e);
                    if (s == null) bad.Add(e.id + ": no spot");
                    spots.Add(new { id = e.id, found = s != null, x = s?.x ?? 0, z = s?.z ?? 0 });
                }
                foreach (WorldBossDef b in WorldEventDefs.Data.bosses
                                            .Where(b => OpenZones.IsOpen(WorldEventDefs.ZoneOf(b.zone))))
                {
                    Vector3? s = WorldEventServer.BossSpot(b);
                    if (s == null) bad.Add(b.id + ": no spot");
                    spots.Add(new { id = b.id, found = s != null, x = s?.x ?? 0, z = s?.z ?? 0 });
                }
            }

            return new
            {
                events = WorldEventDefs.Data.events.Count,
                bosses = WorldEventDefs.Data.bosses.Count,
                rift = ZNetScene.instance?.GetPrefab("MMO_WorldRift") != null,
                spots,
                missing = bad,
                ok = bad.Count == 0,
            };
        }

        // -- world index (test/diagnostic commands) -----------------------------
        static bool TryHandleWorldIndex(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "world_index":
                    // With no world loaded, an error object is returned, yet the command still
                    // counts as handled.
                    if (ZDOMan.instance == null) { result = new { error = "no world" }; return true; }
                    // `verify` defaults to false, `set` to null and `ids` to 0.
                    result = Server.WorldIndex.Describe(verify: (bool?)args["verify"] == true,
                                                        only: (string)args["set"], ids: (int?)args["ids"] ?? 0);
                    return true;

                // Track an extra prefab as a named set of the caller's choosing.
                case "world_index_track":
                {
                    string prefab = (string)args["prefab"];
                    // A missing or empty prefab returns an error without tracking anything.
                    if (string.IsNullOrEmpty(prefab)) { result = new { error = "prefab needed" }; return true; }
                    // The set name defaults to "test:" plus the prefab name, and the prefab is
                    // tracked by its stable hash.
                    var set = Server.WorldIndex.Track((string)args["name"] ?? "test:" + prefab,
                                                      prefab.GetStableHashCode());
                    result = new { set.Name, set.Ready, set.Count };
                    return true;
                }

                default:
                    return false;
            }
        }

        // -- zone reset (test/diagnostic commands) ------------------------------
        static bool TryHandleZoneReset(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // These commands pass their arguments straight to the zone reset and save
                // integrity servers.
                case "zone_needs":
                    result = Server.ZoneReset.Poll(args);
                    return true;
                case "zone_reset":
                    result = Server.ZoneReset.Reset(args);
                    return true;
                case "save_integrity":
                    result = Server.SaveIntegrity.Status(args);
                    return true;
                case "save_integrity_test":
                    result = Server.SaveIntegrity.TestOp(args);
                    return true;
                case "zone_info":
                    // Zone coordinates default to 0,0 when missing.
                    result = Server.ZoneReset.ZoneInfo((int?)args["x"] ?? 0, (int?)args["y"] ?? 0);
                    return true;
                case "zone_regen":
                    result = Server.ZoneReset.Regenerate((int?)args["x"] ?? 0, (int?)args["y"] ?? 0);
                    return true;
                case "heap_full":
                    result = Server.ZoneReset.Heap();
                    return true;
                case "world_save":
                {
                    // Times only the Save call itself.
                    var sw = Stopwatch.StartNew();
                    ZNet.instance.Save(false, false, false);
                    // Reports whether the save is still in progress when the
                    // call returns.
                    result = new { ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1), saving = ZNet.instance.IsSaving() };
                    return true;
                }
                case "maintenance_set":
                    // Sets maintenance mode without a kick pass.
                    result = Server.RealmRules.SetMaintenance((bool?)args["on"] == true, "test", 0, false);
                    return true;
                default:
                    return false;
            }
        }
    }
}
