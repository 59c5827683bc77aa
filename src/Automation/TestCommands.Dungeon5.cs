/*
 * Test commands for the automation harness that inspect dungeon data, start and drive dungeon runs
 * on a chosen host copy, and read back what server and client recorded. TryHandleDungeon5
 * dispatches on the command name and falls through to the built-dungeon handler for any name it
 * doesn't match. Dungeon5Host resolves the id and copy arguments shared by most commands.
 * DescribeHost gives a common snapshot shape for results. KillBoss backs both the single-boss and
 * whole-run kill commands. Starting a run temporarily flips several static test switches on
 * DungeonServer, ProgressionGates, DungeonResets and Heroic, and restores them afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Server;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test-only commands the automation harness can drive. They reach into server internals on purpose.
    /// </summary>
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with a result object when the command is one of the dungeon5 names;
        /// otherwise the answer comes from TryHandleDungeonBuilt. Missing runs, bosses or players
        /// surface as thrown exceptions rather than as a false return.
        /// </summary>
        private static bool TryHandleDungeon5(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "dungeon5_list":
                {
                    // A read-only dump of every dungeon definition, including disabled ones, with
                    // its current host copies and per-boss detail. Each boss's reported level is
                    // the dungeon level plus that boss's levelBonus, so a level 20 dungeon with a
                    // bonus of 2 reports 22.
                    result = new
                    {
                        problems = DungeonData.Problems(),
                        dungeons = DungeonData.Db.dungeons.Select(d => new
                        {
                            id = d.id,
                            name = d.name,
                            zone = d.zone,
                            enabled = d.enabled,
                            minLevel = d.minLevel,
                            maxLevel = d.maxLevel,
                            level = d.level,
                            maxPlayers = d.maxPlayers,
                            tier = d.Zone.Tier,
                            ilvl = d.Zone.ItemLevel,
                            bosses = d.bosses.Select(b => b.id).ToArray(),
                            trashPacks = d.trash.Count,
                            hosts = DungeonServer.HostsOf(d).Select(DescribeHost).ToArray(),
                            host = d.host,
                            hostGenerator = d.hostGenerator,
                            anchorCamp = d.anchorCamp,
                            faction = d.faction,
                            copies = d.copies,
                            bossDetail = d.bosses.Select(b => new
                            {
                                id = b.id,
                                name = b.name,
                                prefab = b.prefab,
                                health = b.health,
                                levelBonus = b.levelBonus,
                                level = d.level + b.levelBonus,
                                items = b.loot != null ? b.loot.items : 2,
                                mechanics = b.mechanics.Select(m => new
                                {
                                    type = m.type,
                                    name = m.name,
                                    text = m.text
                                }).ToArray()
                            }).ToArray()
                        }).ToArray()
                    };
                    return true;
                }
                case "dungeon5_validate":
                {
                    // Check every prefab the data names against the game; anything unknown won't spawn.
                    var unknown = new List<string>();
                    // Names are collected per dungeon: trash mob prefabs, boss prefabs and the
                    // adds each mechanic summons.
                    foreach (var d in DungeonData.Db.dungeons)
                    {
                        var names = d.trash.SelectMany(p => p.mobs.Select(m => m.prefab))
                            .Concat(d.bosses.Select(b => b.prefab))
                            .Concat(d.bosses.SelectMany(b => b.mechanics.SelectMany(m => m.adds)));
                        // Distinct only removes repeats within one dungeon, so a bad prefab shared
                        // by two dungeons is listed once for each. A name counts as unknown when
                        // the scene has no such prefab or the prefab carries no Character
                        // component.
                        foreach (var n in names.Distinct().Where(n =>
                            ZNetScene.instance.GetPrefab(n)?.GetComponent<Character>() == null))
                        {
                            unknown.Add(d.id + ": " + n);
                        }
                        // The host's generator must be a prefab the game knows.
                        if (!string.IsNullOrEmpty(d.hostGenerator) &&
                            ZNetScene.instance.GetPrefab(d.hostGenerator)?.GetComponent<DungeonGenerator>() == null)
                        {
                            unknown.Add(d.id + ": generator " + d.hostGenerator);
                        }
                    }
                    // Problems from the built dungeon pieces are appended to the same list.
                    unknown.AddRange(BuiltPieceProblems(null));
                    // ok needs both an empty unknown list and no data problems.
                    result = new { ok = unknown.Count == 0 && DungeonData.Problems().Count == 0,
                        unknown = unknown, problems = DungeonData.Problems() };
                    return true;
                }
                case "dungeon5_start":
                {
                    // Start a run through the module; a run already going on is ended only on request.
                    var host = Dungeon5Host(args);
                    // An existing run is ended only when end is true; otherwise the next line
                    // throws and the existing run is left alone.
                    if (host.Run != null && (bool?)args["end"] == true) DungeonServer.EndRun(host, "test");
                    if (host.Run != null) throw new InvalidOperationException("a run is going on there (end: true ends it)");
                    // A members array takes precedence over a single name, and the first entry
                    // becomes the leader. An empty array or a missing name leaves no leader, and
                    // the next line throws.
                    var roster = args["members"] as JArray != null
                        ? ((JArray)args["members"]).Select(x => (string)x).ToList()
                        : new List<string> { (string)args["name"] };
                    var leader = (roster.FirstOrDefault() ?? throw new ArgumentException("members or name"));
                    // Each static switch is saved before it is changed so the finally block can
                    // put it back even if TryEnter throws.
                    bool oldSkip = DungeonServer.SkipRoleCheck;
                    DungeonServer.SkipRoleCheck = true; // the host account isn't in the server's party register
                    bool oldKeys = ProgressionGates.TestAllKeys;
                    // No account log to look up: every key has, whichever account the run enters under -
                    // except the one test about the requirement itself.
                    bool fullKeyring = (args["name"] == null && args["members"] != null &&
                        CharacterServer.ByName(leader) == null);
                    ProgressionGates.TestAllKeys = fullKeyring;
                    bool oldExempt = DungeonResets.TestExempt;
                    DungeonResets.TestExempt = fullKeyring; // any copy may enter; no shared save to disturb
                    bool oldOff = Heroic.TestOff;
                    // heroic true turns the off switch false; heroic false or absent leaves heroic
                    // mode off.
                    Heroic.TestOff = !(bool?)args["heroic"] ?? true;
                    bool ok;
                    string why;
                    // Entry defaults to level 60 and an empty class, and passes no raid flag and
                    // an empty roster list; extra members are added afterwards.
                    try { ok = DungeonServer.TryEnter(host, leader,
                        (int?)args["level"] ?? 60, (string)args["class"] ?? "", false, new List<string>(), out why); }
                    finally { DungeonServer.SkipRoleCheck = oldSkip; ProgressionGates.TestAllKeys = oldKeys;
                        DungeonResets.TestExempt = oldExempt; Heroic.TestOff = oldOff; }
                    // The run is marked as entered unless neverEntered is true, so tests can
                    // reproduce a run nobody has stepped into yet.
                    if (ok && host.Run != null && (bool?)args["neverEntered"] != true) host.Run.Entered = true;
                    // Extra roster names after the leader are added as bare members (name only)
                    // when the run doesn't already list them.
                    if (ok) foreach (string extra in roster.Skip(1))
                        if (host.Run.Find(extra) == null)
                            host.Run.Members.Add(new DungeonServer.Member { Name = extra });
                    result = new { ok, why, host = DescribeHost(host) };
                    return true;
                }
                // Unlike dungeon5_start, this goes through TryEnter with the role check and all
                // gates as they stand, with level defaulting to 1, so it tests refusals as well as
                // entries.
                case "dungeon5_try":
                {
                    var host = Dungeon5Host(args);
                    var roster = args["roster"] as JArray != null
                        ? ((JArray)args["roster"]).Select(x => (string)x).ToList() : new List<string>();
                    // roles: name -> role name; a name that isn't a role falls back to the default one.
                    var roles = args["roles"] as JObject;
                    // Role names are parsed ignoring case.
                    if (roles != null) foreach (var kv in roles)
                        Territory.PartyRegistry.SetRoleForTest(kv.Key,
                            Enum.TryParse((string)kv.Value, true, out Party.PartyRole r) ? r : default(Party.PartyRole));
                    bool ok = DungeonServer.TryEnter(host, (string)args["name"], (int?)args["level"] ?? 1,
                        (string)args["class"] ?? "", (bool?)args["raid"] ?? false, roster, out string why);
                    result = new { ok, why, host = DescribeHost(host) };
                    return true;
                }
                case "dungeon5_inspect":
                {
                    var host = Dungeon5Host(args);
                    var run = host.Run;
                    result = new
                    {
                        host = DescribeHost(host),
                        run = run == null ? null : new
                        {
                            id = run.Id, leader = run.Leader, spawned = run.Spawned, completed = run.Completed,
                            killed = run.Killed.ToArray(),
                            members = run.Members.Select(m => new { name = m.Name, kind = m.ClassId,
                                level = m.Level, idleInside = Math.Round(Time.time - m.LastInside, 1) }).ToArray(),
                            packs = run.Packs.Select(kv => new {
                                room = kv.Key,
                                total = kv.Value.Count,
                                alive = kv.Value.Count(id =>
                                {
                                    // A pack member whose object is loaded counts as alive unless
                                    // its Character is dead. An unloaded one counts as alive while
                                    // its ZDO still exists.
                                    var go = ZNetScene.instance.FindInstance(id);
                                    var c = go != null ? go.GetComponent<Character>() : null;
                                    return c != null ? !c.IsDead() : ZDOMan.instance.GetZDO(id) != null;
                                }),
                                ids = kv.Value.Select(id => id.ToString()).ToArray()
                            }).ToArray(),
                            bosses = run.Bosses.Select(DungeonEncounters.Describe).ToArray(),
                            live = run.Packs.Values.SelectMany(ids => ids)
                                .Concat(run.Bosses.Select(b => b.Zdo))
                                .Select(id => id.IsNone() ? null : ZDOMan.instance.GetZDO(id))
                                .Count(z => z != null),
                            // What the tests assert against instead of guessing at module internals.
                            fallbacks = new
                            {
                                rooms = DungeonEncounters.RoomFallbacks,
                                spots = DungeonEncounters.SpotFallbacks
                            }
                        },
                        lastLoot = DungeonServer.LastLoot.ToArray()
                    };
                    return true;
                }
                case "dungeon5_kill":
                {
                    // End a boss as a player would (a real hit sets the killer); dead is dead whoever
                    // asks. The fight's end is whatever DungeonEncounters decides.
                    var host = Dungeon5Host(args);
                    // Both the run and the boss must exist; the boss is matched on its definition
                    // id.
                    var run = host.Run ?? throw new InvalidOperationException("no run there");
                    var b = run.Bosses.FirstOrDefault(x => x.Def?.id == (string)args["boss"])
                        ?? throw new ArgumentException("no such boss");
                    // killed is false when the boss isn't loaded on the server or is already dead.
                    result = new { killed = KillBoss(run, b, (string)args["by"]) };
                    return true;
                }
                case "dungeon5_complete":
                {
                    // Only bosses not yet marked killed are tried; the result lists the ids
                    // KillBoss actually killed, dropping those that weren't loaded or were already
                    // dead.
                    var run = Dungeon5Host(args).Run ?? throw new InvalidOperationException("no run there");
                    result = new
                    {
                        killed = run.Bosses.Where(b => !b.Killed)
                            .Select(b => KillBoss(run, b, (string)args["by"]) ? b.Def.id : null)
                            .Where(x => x != null).ToArray()
                    };
                    return true;
                }
                case "dungeon5_mechanic":
                {
                    // Run one boss mechanic now (event-triggered ones take a monster hit), so tests
                    // needn't wait out game seconds. Still the module's mechanic entry.
                    var host = Dungeon5Host(args);
                    var run = host.Run ?? throw new InvalidOperationException("no run there");
                    var b = run.Bosses.FirstOrDefault(x => x.Def.id == (string)args["boss"])
                        ?? throw new ArgumentException("no such boss");
                    // fired reports ForceMechanic's result for the given mechanic type, and the
                    // boss description is read after it ran.
                    result = new { fired = DungeonEncounters.ForceMechanic(run, b, (string)args["type"]),
                        boss = DungeonEncounters.Describe(b) };
                    return true;
                }
                case "dungeon5_threat":
                {
                    // Give a player threat on a boss (or taunt) without landing a hit - threat moves
                    // by amounts, so there's nothing to do damage for. Executed on the server.
                    var host = Dungeon5Host(args);
                    var run = host.Run ?? throw new InvalidOperationException("no run there");
                    var b = run.Bosses.FirstOrDefault(x => x.Def.id == (string)args["boss"])
                        ?? throw new ArgumentException("no such boss");
                    // Threat needs the live character, so a boss that isn't loaded on the server
                    // is an error rather than a no-op.
                    var c = DungeonEncounters.Instance(b) ?? throw new InvalidOperationException("the boss isn't loaded on the server");
                    // The player is matched with DungeonServer.Same among online players, and the
                    // body is the threat source.
                    var me = DungeonServer.OnlinePlayers().FirstOrDefault(p =>
                        DungeonServer.Same(p.Name, (string)args["player"]))?.Body
                        ?? throw new ArgumentException("no such player here");
                    // taunt takes precedence over amount; the default amount is 100.
                    if ((bool?)args["taunt"] == true) DungeonMobs.Threat.Taunt(c, me);
                    else DungeonMobs.Threat.Add(c, me, (float?)args["amount"] ?? 100f);
                    result = DungeonEncounters.Describe(b);
                    return true;
                }
                case "dungeon5_end":
                {
                    var host = Dungeon5Host(args);
                    // had is read first because EndRun is called whether or not a run exists, and
                    // ended only tells whether there was one.
                    bool had = host.Run != null;
                    DungeonServer.EndRun(host, "test");
                    // removed is whatever DungeonEncounters.Cleanup returns for this host.
                    result = new { ended = had, removed = DungeonEncounters.Cleanup(host, 0, false) };
                    return true;
                }
                case "dungeon5_lockout":
                {
                    // The record a returning player is told about: read it as the server reads it, so
                    // a client message or a boss-chest loot rule can be asserted against truth.
                    string ch = (string)args["name"] ?? throw new ArgumentException("name");
                    // Clearing drops the lockout for the named dungeon, and unless resets is
                    // false, also clears the account's reset record.
                    if ((bool?)args["clear"] == true)
                    {
                        DungeonServer.Lockouts.Clear(ch, (string)args["dungeon"]);
                        if ((bool?)args["resets"] != false)
                            DungeonResets.Clear(DungeonResets.AccountOf(ch));
                    }
                    // A save value is stored for the given dungeon, or the first dungeon in the
                    // data when none is given; the description is read after any clear and save.
                    if (args["save"] != null)
                        DungeonServer.Lockouts.Save(ch, (string)args["dungeon"] ?? DungeonData.Db.dungeons.First().id,
                            (string)args["save"]);
                    result = DungeonServer.Lockouts.Describe(ch);
                    return true;
                }
                case "dungeon5_client":
                {
                    // What a player's screen has been told, plus a fresh exchange on request.
                    if ((bool?)args["lockouts"] == true) DungeonClient.AskInfo();
                    result = new
                    {
                        last = DungeonClient.LastReply,
                        ok = DungeonClient.LastReplyOk,
                        lootReceived = DungeonClient.LootReceived,
                        rewardsReceived = DungeonClient.RewardsReceived,
                        expelled = DungeonClient.Expelled,
                        log = DungeonClient.Log.Skip(Math.Max(0, DungeonClient.Log.Count - ((int?)args["count"] ?? 15))).ToArray(),
                        inside = Player.m_localPlayer != null && Player.m_localPlayer.InInterior()
                    };
                    return true;
                }
            }
            return TryHandleDungeonBuilt(cmd, args, out result);
        }

        private static DungeonServer.Host Dungeon5Host(JObject args)
        {
            // Without an id, the first enabled dungeon is used; an unknown id or no enabled
            // dungeon throws.
            var d = args["id"] != null ? DungeonData.Get((string)args["id"]) : DungeonData.Enabled.FirstOrDefault();
            if (d == null) throw new ArgumentException("no such dungeon");
            int copy = (int?)args["copy"] ?? 0;
            var all = DungeonServer.HostsOf(d);
            // copy is an index into the host list, 0 by default; an index past the end throws,
            // which also happens before the server has found any hosts.
            return all.ElementAtOrDefault(copy)
                ?? throw new ArgumentException(d.name + " has no copy " + copy +
                    " (the server finds them once the world's locations exist)");
        }

        /// <summary>
        /// Positions are rounded to one decimal. The generator position is given only once the host
        /// is loaded, and run is null when the host has no run.
        /// </summary>
        private static object DescribeHost(DungeonServer.Host h) => new
        {
            copy = h.Index,
            location = h.Key,
            place = h.LocationName,
            x = Math.Round((double)h.Position.x, 1),
            y = Math.Round((double)h.Position.y, 1),
            z = Math.Round((double)h.Position.z, 1),
            found = h.Loaded,
            generator = h.Loaded ? new[] { Math.Round((double)h.GeneratorPos.x, 1),
                Math.Round((double)h.GeneratorPos.y, 1), Math.Round((double)h.GeneratorPos.z, 1) } : null,
            interior = Math.Round((double)h.InteriorRadius, 1),
            run = h.Run == null ? null : new
            {
                id = h.Run.Id,
                leader = h.Run.Leader,
                members = h.Run.Members.Select(m => m.Name).ToArray(),
                spawned = h.Run.Spawned,
                completed = h.Run.Completed,
                killed = h.Run.Killed.ToArray()
            }
        };

        /// <summary>
        /// Kill a boss through the game's own path: put a hit on it that names the killer, then drop
        /// its health - the character's death runs with that attacker.
        /// </summary>
        private static bool KillBoss(DungeonServer.Run run, DungeonEncounters.BossState b, string by)
        {
            // Returns false, touching nothing, when the boss has no live instance or is already
            // dead.
            var c = DungeonEncounters.Instance(b);
            if (c == null || c.IsDead()) return false;
            // An explicit by name picks that online player; without it, the first online player
            // listed in the run is the killer. Either may find nobody, and the kill then goes
            // ahead without an attacker.
            var who = by != null
                ? DungeonServer.OnlinePlayers().FirstOrDefault(p => DungeonServer.Same(p.Name, by))
                : DungeonServer.OnlinePlayers().FirstOrDefault(p => run.Find(p.Name) != null);
            Player attacker = who?.Body;
            ZNetView zv = c.GetComponent<ZNetView>();
            // Ownership is claimed first so the health write below comes from the owner of the
            // boss's network object.
            if (zv.IsOwner() == false) zv.ClaimOwnership();
            var hit = new HitData { m_point = c.GetCenterPoint() };
            if (attacker != null) hit.SetAttacker(attacker);
            // m_lastHit is set through Traverse because it isn't reachable directly. It must be in
            // place before health drops to zero, so the death that follows sees this hit and its
            // attacker.
            Traverse.Create(c).Field("m_lastHit").SetValue(hit);
            c.SetHealth(0f);
            return true;
        }
    }
}
