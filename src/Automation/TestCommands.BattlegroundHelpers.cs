/*
 * Test-automation handlers that inspect and drive the battleground layer. They validate the loaded
 * definitions, report the local client's battleground state, teleport the local player inside an
 * arena copy, measure how far built arena pieces sit above the terrain, and apply server-side
 * overrides. They share no state of their own; each reads or writes the static state held by
 * BgDefs, BgClient, BgArena and BgServer and returns an anonymous object describing the result.
 * Positions move between arena-local and world space through BgDefs.ToLocal and BgDefs.ToWorld,
 * always paired with a map and a copy index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Raids;
using ValheimMMO.UI;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation;

/// <summary>Remote control and inspection of the battleground layer, for automated testing.</summary>
public static partial class TestCommands
{
    /// <summary>The battleground definitions as loaded: problems found, replaced prefabs, and how close each arena copy comes to a raid.</summary>
    private static object BgValidate()
    {
        // The spread builds a new list, so problems added below never land in BgDefs.Problems
        // itself.
        List<string> problems = [..BgDefs.Problems];
        List<string> replaced = [];
        // Prefab resolution is only attempted when a scene is loaded; without one, only the stored
        // problems and the distance checks are reported.
        if (ZNetScene.instance != null)
        {
            foreach (BgMapDef map in BgDefs.Db.maps)
            {
                // Empty ids are skipped and repeated ids are checked once per map.
                foreach (string id in BgDefs.Prefabs(map).Where(c => !string.IsNullOrEmpty(c)).Distinct())
                {
                    string now = PieceShape.Resolve(id);
                    // An id holding an empty '|' alternative, such as "a|" or "a||b", is not
                    // reported when nothing resolves.
                    bool cluster = id.Split('|').Any(x => x.Trim().Length == 0);
                    if (now == null && !cluster)
                    {
                        problems.Add($"{map.id}: no prefab of '{id}'");
                    }
                    else if (now != null && now != id.Split('|')[0].Trim())
                    {
                        // Records a substitution when Resolve settled on something other than the
                        // first listed alternative; for example, "a|b" resolving to "b" gives "a|b
                        // -> b".
                        replaced.Add(id + " -> " + now);
                    }
                }
            }
        }
        foreach (TeamDef t in BgDefs.Db.teams)
        {
            foreach (string id in new[] { t.torch, t.brazier, t.cloth, t.carving }.Where(c => !string.IsNullOrEmpty(c)))
            {
                // Team decoration ids follow the same rule as map prefabs, with the scene check
                // made per id.
                if (ZNetScene.instance != null && PieceShape.Resolve(id) == null && !id.Split('|').Any(x => x.Trim().Length == 0))
                {
                    problems.Add($"team {t.name}: no prefab of '{id}'");
                }
            }
        }

        // Starts at MaxValue so that, with no map copy and raid copy pairs, the output reports -1
        // instead of a distance.
        float worst = float.MaxValue;
        foreach (BgMapDef map in BgDefs.Db.maps)
        {
            for (int copy = 0; copy < map.copies; copy++)
            {
                foreach (RaidDef raid in RaidDefs.All)
                {
                    for (int rc = 0; rc < raid.copies; rc++)
                    {
                        RaidDefs.Bounds(raid, rc, out Vector3 o, out float radius);
                        // Edge-to-edge gap between the two footprints: centre distance minus both
                        // radii. Centres 1200 m apart with a raid radius of 300 and an arena
                        // radius of 250 give 650 m; a negative value means they overlap.
                        float near = Utils.DistanceXZ(o, BgDefs.Origin(map, copy)) - radius - BgDefs.Radius(map);
                        worst = Mathf.Min(worst, near);
                        // Every pair feeds the nearest distance, but pairs under 500 m become
                        // problems only when a zone system exists.
                        if (ZoneSystem.instance != null && near < 500f)
                        {
                            problems.Add($"{map.id} copy {copy + 1} is {near:0} m from raid {raid.id} copy {rc + 1}");
                        }
                    }
                }
            }
        }
        // Map origins are listed per copy as world x, y, z, and most geometry lists are reported
        // only as counts.
        return new
        {
            loadedFrom = BgDefs.LoadedFrom,
            problems,
            replaced,
            minLevel = BgDefs.Db.minLevel,
            brackets = BgDefs.Db.brackets.Select(b => b.Label).ToArray(),
            teams = BgDefs.Db.teams.Select(t => t.name).ToArray(),
            nearestRaid = worst == float.MaxValue ? -1f : Mathf.Round(worst),
            maps = BgDefs.Db.maps.Select(m => new
            {
                id = m.id,
                name = m.name,
                kind = m.kind,
                enabled = m.enabled,
                teamSize = m.teamSize,
                minPerSide = m.minPerSide,
                scoreToWin = m.scoreToWin,
                copies = m.copies,
                size = new[] { m.width, m.depth },
                height = m.height,
                origins = Enumerable.Range(0, m.copies).Select(c => { Vector3 o = BgDefs.Origin(m, c); return new[] { o.x, o.y, o.z }; }).ToArray(),
                blocks = m.blocks.Count,
                ramps = m.ramps.Count,
                walls = m.walls.Count,
                props = m.props.Count,
                flags = m.flags.Count,
                points = m.points.Select(p => p.id).ToArray(),
            }).ToArray(),
        };
    }

    /// <summary>The client's view of the battleground: status, entry, match and the player's own state.</summary>
    private static object BgState()
    {
        // Me is dereferenced directly, so a local player is required.
        Player me = Me;
        BgStatus s = BgClient.Status;
        BgMapDef map = BgClient.MapDef;
        BgEnter enter = BgClient.Entered;
        Vector3 at = me.transform.position;
        // With no map definition the local position is reported as zero.
        Vector3 local = map != null ? BgDefs.ToLocal(map, enter.copy, at) : Vector3.zero;
        BgMatchView match = BgClient.Match;
        // fallenLeft is the seconds until RespawnAt, rounded to one decimal; notices keep only the
        // last 30 entries.
        return new
        {
            status = new
            {
                queued = s.queued,
                map = s.map,
                mapName = s.mapName,
                bracket = s.bracket,
                inMatch = s.inMatch,
                since = s.since,
                deserter = s.deserter,
                invite = s.invite == null ? null : new { match = s.invite.match, map = s.invite.map, left = BgClient.InviteLeft }
            },
            enter = enter == null ? null : new { match = enter.match, map = enter.map, copy = enter.copy, team = enter.team },
            inArena = BgClient.InArena,
            active = BgClient.Active,
            fallen = BgClient.Fallen,
            fallenLeft = BgClient.Fallen ? Math.Round((double)(BgClient.RespawnAt - Time.time), 1) : 0d,
            hasFlag = BgClient.MyFlag != null,
            speedFactor = BgClient.SpeedFactor,
            statLevel = BgClient.StatLevel(me, ProgressionData.Get(me).Level),
            level = ProgressionData.Get(me).Level,
            pvp = me.IsPVPEnabled(),
            ghost = me.InGhostMode(),
            dead = me.IsDead(),
            ghostInstance = DeathSystem.IsSpirit(me),
            hp = Math.Round((double)me.GetHealth(), 1),
            maxHp = Math.Round((double)me.GetMaxHealth(), 1),
            pos = new[] { at.x, at.y, at.z },
            localPos = new[] { local.x, local.y, local.z },
            arenaStats = map != null ? BgArena.Stats(map, enter.copy) : null,
            match,
            lastMatch = BgClient.LastMatch == null ? null : new { id = BgClient.LastMatch.id, phase = BgClient.LastMatch.phase, winner = BgClient.LastMatch.winner, score = BgClient.LastMatch.score },
            lastReturn = BgClient.LastReturn,
            info = BgClient.Info,
            notices = BgClient.Notices.Skip(Math.Max(0, BgClient.Notices.Count - 30)).ToArray(),
            panelOpen = BattlegroundPanel.IsOpen,
            settingsOpen = BattlegroundHud.ReadyOpen,
        };
    }

    [UsedImplicitly]
    private static object BgGoto(JObject args)
    {
        // Only valid while the client has a map definition, that is, while in a battleground.
        BgMapDef map = BgClient.MapDef ?? throw new InvalidOperationException("not in a battleground");
        // The copy selects which arena instance the result maps to in world space, and the team
        // indexes into the map's bases and flags.
        int copy = BgClient.Entered.copy, team = BgClient.MyTeam;
        // With no "where" argument the player goes to the team's first spawn.
        string where = (string)args["where"] ?? "start";

        static Vector3 FromPoint(PointXZ v) => new(v.x, v.y, v.z);
        static Vector3 FromFlag(FlagDef v) => new(v.x, v.y, v.z);

        // Every case yields an arena-local position. "enemy_flag" takes index 1 - team, pairing
        // team 0 with 1. "dropped" converts the live flag's world position of the given or own
        // team to local. "local" treats y as height above GroundAt. "point:" strips its
        // six-character prefix to match the id.
        Vector3 spot = where switch
        {
            "start" => FromPoint(map.bases[team].spawns[0]),
            "graveyard" => FromPoint(map.bases[team].graveyard),
            "own_flag" => FromFlag(map.flags[team]),
            "enemy_flag" => FromFlag(map.flags[1 - team]),
            "dropped" => BgClient.Match?.flags.FirstOrDefault(f => f.team == ((int?)args["team"] ?? team)) is { } flag
                ? BgDefs.ToLocal(map, copy, flag.Pos)
                : throw new InvalidOperationException("no flag state"),
            "local" => new Vector3((float?)args["x"] ?? 0f, BgDefs.GroundAt(map, (float?)args["x"] ?? 0f, (float?)args["z"] ?? 0f) + ((float?)args["y"] ?? 0f), (float?)args["z"] ?? 0f),
            _ when where.StartsWith("point:", StringComparison.Ordinal)
                => map.points.FirstOrDefault(p => p.id == where.Substring(6)) is { } point
                    ? new Vector3(point.x, point.y, point.z)
                    : throw new ArgumentException("no such point"),
            _ => throw new ArgumentException("where: start, graveyard, own_flag, enemy_flag, dropped, local, point:<id>"),
        };
        // The optional dx and dz offsets shift the spot, and a fixed 0.4 m lift is added.
        spot += new Vector3((float?)args["dx"] ?? 0f, 0.4f, (float?)args["dz"] ?? 0f);
        // Never below the arena's own ground.
        if (map.terrain != null)
        {
            // Clamps to 0.4 m above the height map; with ground at 3.0 and spot.y 2.1, spot.y
            // becomes 3.4.
            spot.y = Mathf.Max(spot.y, BgDefs.GroundAt(map, spot.x, spot.z) + 0.4f);
        }
        Vector3 world = BgDefs.ToWorld(map, copy, spot);

        // Both the body and the transform are moved.
        Rigidbody body = Me.GetComponent<Rigidbody>();
        body.position = world;
        // Carried momentum is cleared only for a non-kinematic body.
        if (!body.isKinematic)
        {
            body.linearVelocity = Vector3.zero;
        }
        Me.transform.position = world;
        // Reports both spaces so a caller can check the local-to-world conversion.
        return new { world = new[] { world.x, world.y, world.z }, local = new[] { spot.x, spot.y, spot.z } };
    }

    /// <summary>How far each thing the arena build placed sits from the terrain beneath it - the
    /// "it floats" check, measured instead of seen.</summary>
    [UsedImplicitly]
    private static object BgGround(JObject args)
    {
        BgMapDef map;
        int copy;
        // An explicit map uses copy 0 unless "copy" is given; otherwise the map and copy are found
        // from the player's position.
        if (args["map"] != null)
        {
            map = BgDefs.Get((string)args["map"]) ?? throw new ArgumentException("no such map");
            copy = (int?)args["copy"] ?? 0;
        }
        else if (!BgDefs.FindXZ(Me.transform.position, out map, out copy, 20f))
        {
            throw new InvalidOperationException("not over an arena");
        }
        // Measuring needs the built root of that copy in the scene.
        Transform arena = BgArena.Root(map, copy) ?? throw new InvalidOperationException("that copy isn't built here");
        // Pieces rising no more than gap metres count as grounded; limit caps how many floating
        // pieces are listed.
        float gap = (float?)args["gap"] ?? 0.25f;
        int limit = (int?)args["limit"] ?? 40;
        Transform terrain = arena.Find("terrain");
        // Without a terrain collider, GroundY falls back to the arena's base height.
        Collider ground = terrain != null ? terrain.GetComponent<Collider>() : null;
        List<KeyValuePair<float, object>> gaps = [];
        int measured = 0;

        // The map's own fixtures - block tops and ramp pieces - are not measured.
        HashSet<string> fixture = new(map.blocks.Select(b => b.top).Concat(map.ramps.Select(r => r.piece)).Where(x => !string.IsNullOrEmpty(x)).SelectMany(x => x.Split('|')).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);

        // Every bounds once, so "does this rest on something" has the whole arena to look at.
        List<KeyValuePair<Transform, Bounds>> boxes = [];
        // Iterating a Transform visits its direct children only, so each top-level piece gets one
        // box; terrain, gates, flags and points are left out.
        foreach (Transform t in arena)
        {
            if (t != terrain && !t.name.StartsWith("gate_") && !t.name.StartsWith("flag_") && !t.name.StartsWith("point_"))
            {
                // Inactive children are included, and particle renderers are dropped so effects do
                // not stretch the bounds.
                Renderer[] rs = [..t.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled && r is not ParticleSystemRenderer)];
                if (rs.Length > 0)
                {
                    // Seeding from the first renderer avoids encapsulating the default zero-size
                    // bounds at the world origin.
                    Bounds b = rs[0].bounds;
                    foreach (Renderer r in rs)
                    {
                        b.Encapsulate(r.bounds);
                    }
                    boxes.Add(new KeyValuePair<Transform, Bounds>(t, b));
                }
            }
        }

        // The terrain's height under a point; without a terrain collider, the arena's base height.
        float? GroundY(Vector3 p)
        {
            if (ground == null)
            {
                // The arena's local origin taken to world space gives the base height.
                return BgDefs.ToWorld(map, copy, 0f, 0f, 0f).y;
            }
            // The ray starts 60 m above the point and runs 200 m, so ground from 60 m above to 140
            // m below is found; a miss gives null.
            return ground.Raycast(new Ray(new Vector3(p.x, p.y + 60f, p.z), Vector3.down), out RaycastHit h, 200f) ? h.point.y : null;
        }

        // A box is resting when another box's top lies within 0.4 m below its bottom, that box's
        // bottom is at least 0.05 m below it, and its own centre is inside that box's XZ
        // footprint. For a bottom at 10, the other top must be at least 9.6 and the other bottom
        // at most 9.95.
        bool Resting(int self, Bounds b)
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                if (i == self)
                {
                    continue;
                }
                Bounds o = boxes[i].Value;
                if (o.max.y < b.min.y - 0.4f || o.min.y > b.min.y - 0.05f || b.center.x < o.min.x || b.center.x > o.max.x || b.center.z < o.min.z || b.center.z > o.max.z)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        List<object> spots = [];
        float worst = 0f;
        void Spot(string what, float x, float y, float z)
        {
            // ToWorld takes x, z and then y here, so the definition's height is passed last.
            Vector3 world = BgDefs.ToWorld(map, copy, x, z, y);
            float? g = GroundY(world);
            float step = 0f;
            if (ground != null && ground.Raycast(new Ray(world + Vector3.up * 60f, Vector3.down), out RaycastHit h, 200f))
            {
                // step is the terrain slope under the spot in degrees, measured from the hit
                // normal.
                step = Vector3.Angle(h.normal, Vector3.up);
            }
            // A missed ray gives NaN, which counts as 99 m toward the worst spot.
            float drop = g.HasValue ? world.y - g.Value : float.NaN;
            worst = Mathf.Max(worst, float.IsNaN(drop) ? 99f : Mathf.Abs(drop));
            spots.Add(new { what, drop = (float)Math.Round(drop, 2), step = (float)Math.Round(step, 1) });
        }

        for (int i = 0; i < boxes.Count; i++)
        {
            Transform t = boxes[i].Key;
            Bounds b = boxes[i].Value;
            // Instance names are stripped of the prefix and "(Clone)" to match the fixture ids,
            // which are compared case-insensitively.
            if (fixture.Contains(t.name.Replace("ValheimMMO_", "").Replace("(Clone)", "").Trim()))
            {
                continue;
            }
            // The smallest height above the terrain, under the centre and four inner points.
            measured++;
            // Samples are taken at the centre and at 30% of the size toward each corner; a 4 m
            // wide box is sampled 1.2 m either side of its centre.
            float rise = float.MaxValue;
            foreach (Vector2 side in new[] { Vector2.zero, new Vector2(-0.3f, -0.3f), new Vector2(0.3f, -0.3f), new Vector2(-0.3f, 0.3f),
                new Vector2(0.3f, 0.3f) })
            {
                if (GroundY(new Vector3(b.center.x + b.size.x * side.x, b.min.y, b.center.z + b.size.z * side.y)) is { } g)
                {
                    rise = Mathf.Min(rise, b.min.y - g);
                }
            }
            // A piece is skipped when no sample hit the ground, when it sits within gap, or when
            // it rests on another piece.
            if (rise == float.MaxValue || rise <= gap || Resting(i, b))
            {
                continue;
            }
            // The reported position is arena-local x and z; the bottom is measured from the copy
            // origin's height.
            Vector3 rel = BgDefs.ToLocal(map, copy, b.center);
            gaps.Add(new KeyValuePair<float, object>(rise, new
            {
                name = t.name.Replace("ValheimMMO_", ""),
                gap = (float)Math.Round(rise, 2),
                at = new[] { (float)Math.Round(rel.x, 1), (float)Math.Round(rel.z, 1) },
                bottom = (float)Math.Round(b.min.y - BgDefs.Origin(map, copy).y, 2),
            }));
        }

        // Spawns, graveyards, flags and control points are measured as spots but never counted as
        // floating pieces.
        for (int b = 0; b < map.bases.Count; b++)
        {
            foreach (PointXZ s in map.bases[b].spawns)
            {
                Spot($"spawn{b}", s.x, s.y, s.z);
            }
            Spot($"graveyard{b}", map.bases[b].graveyard.x, map.bases[b].graveyard.y, map.bases[b].graveyard.z);
        }
        for (int f = 0; f < map.flags.Count; f++)
        {
            Spot($"flag{f}", map.flags[f].x, map.flags[f].y, map.flags[f].z);
        }
        foreach (ControlPointDef p in map.points)
        {
            Spot($"point:{p.id}", p.x, p.y, p.z);
            Spot($"graveyard:{p.id}", p.graveyard.x, p.graveyard.y, p.graveyard.z);
        }

        // A sample grid over the whole terrain: how far the collider departs from the height map.
        float surface = 0f;
        if (map.terrain != null && ground != null)
        {
            // The grid runs every 10 m, starting 5 m inside each edge; a 60 m width (HalfW 30)
            // gives x = -25, -15, ..., 25.
            for (float x = -map.HalfW + 5f; x < map.HalfW; x += 10f)
            {
                for (float z = -map.HalfD + 5f; z < map.HalfD; z += 10f)
                {
                    Vector3 world = BgDefs.ToWorld(map, copy, x, z, BgDefs.GroundAt(map, x, z));
                    if (GroundY(world) is { } g)
                    {
                        // surface keeps the largest disagreement between the collider and the
                        // height map.
                        surface = Mathf.Max(surface, Mathf.Abs(g - world.y));
                    }
                }
            }
        }
        // The floating list is sorted highest gap first and cut to limit, while floating counts
        // all of them.
        return new
        {
            map = map.id,
            copy,
            arena = BgArena.IsBuilt(map, copy),
            stats = BgArena.Stats(map, copy),
            measured,
            floating = gaps.Count,
            worst = gaps.OrderByDescending(f => f.Key).Take(limit).Select(f => f.Value).ToArray(),
            spotWorst = (float)Math.Round(worst, 2),
            surface = (float)Math.Round(surface, 2),
            spots,
        };
    }

    /// <summary>Remote control for the tests.</summary>
    [UsedImplicitly]
    private static object BgAdmin(JObject args)
    {
        // A key absent from args keeps the current override value.
        float F(string k, float was) => args[k] == null ? was : (float)args[k]!;
        switch ((string)args["op"] ?? "")
        {
            case "reset":
                // Resets everything and then calls ClearDeserter with null.
                BgServer.ResetAll();
                BgServer.ClearDeserter(null);
                break;
            case "min_size":
                // A missing size is passed as -1; score_to_win does the same with its score.
                BgServer.Overrides.MinPerSide = (int?)args["size"] ?? -1;
                break;
            case "score_to_win":
                BgServer.Overrides.ScoreToWin = (int?)args["score"] ?? -1;
                break;
            case "timers":
                // Only the timer keys present in args are changed; the rest keep their values.
                BgServer.Overrides.Prep = F("prep", BgServer.Overrides.Prep);
                BgServer.Overrides.Respawn = F("respawn", BgServer.Overrides.Respawn);
                BgServer.Overrides.End = F("end", BgServer.Overrides.End);
                BgServer.Overrides.Ready = F("ready", BgServer.Overrides.Ready);
                BgServer.Overrides.FillWait = F("fillWait", BgServer.Overrides.FillWait);
                BgServer.Overrides.Capture = F("capture", BgServer.Overrides.Capture);
                BgServer.Overrides.TimeLimit = F("timeLimit", BgServer.Overrides.TimeLimit);
                BgServer.Overrides.Afk = F("afk", BgServer.Overrides.Afk);
                BgServer.Overrides.ReportIdle = F("reportIdle", BgServer.Overrides.ReportIdle);
                BgServer.Overrides.EmptyTeam = F("emptyTeam", BgServer.Overrides.EmptyTeam);
                BgServer.Overrides.DropReturn = F("dropReturn", BgServer.Overrides.DropReturn);
                BgServer.Overrides.DebuffAfter = F("debuffAfter", BgServer.Overrides.DebuffAfter);
                break;
            case "team":
                // This op alone returns SetTeam's result instead of the server description.
                return new { result = BgServer.SetTeam((string)args["name"], (int)args["team"]) };
            case "end":
                // A missing winner is passed as -1.
                BgServer.ForceEnd((int?)args["winner"] ?? -1);
                break;
            case "clear_deserter":
                BgServer.ClearDeserter((string)args["name"]);
                break;
            case "deserter":
                // A deserter mark lasts 15 minutes unless "minutes" is given.
                BgServer.SetDeserter((string)args["name"], (float?)args["minutes"] ?? 15f);
                break;
            default:
                // Unknown or missing ops throw, listing the accepted names.
                throw new ArgumentException("op: reset, min_size, score_to_win, timers, team, end, clear_deserter, deserter");
        }
        // Every other op returns the server's description after the change.
        return BgServer.Describe();
    }
}
