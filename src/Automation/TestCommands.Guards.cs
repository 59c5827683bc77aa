/*
 * Handles the guard-related test commands. TryHandleGuards matches the command name, reads its
 * options from the JSON arguments, acts on the running game (spawning, moving or hitting
 * creatures, switching weapons, probing ground, colliders and paths) and puts an anonymous object
 * or list in `result`. It returns false for any other name. Creatures spawned here get a rising
 * tag kept in `_guardTestTag` and registered in GuardTestSpawns and GuardServer.TestWatch, so
 * guard_spawn_hostile has to run before the tag-based commands; those default to the newest tag.
 * Several commands throw unless this peer is the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Test console commands that let scripted checks drive the running game.
    /// </summary>
    public static partial class TestCommands
    {
        // Returns true when `cmd` is one of the guard commands, filling `result`.
        private static bool TryHandleGuards(string cmd, JObject args, out object result)
        {
            // `result` stays null on every path until a case sets it, so the default case returns
            // false with it still null.
            result = null;
            switch (cmd)
            {
                case "guards_state":
                    // Passes the local player's position, or null when there is no local player,
                    // so the report can also be taken where no player exists.
                    result = GuardServer.Report(Player.m_localPlayer == null ? (Vector3?)null
                        : Player.m_localPlayer.transform.position);
                    return true;

                // Respawns any missing or dead guard now.
                case "guards_respawn":
                    // Only the side effect matters here; the result is a fixed confirmation and
                    // does not say whether any guard was actually missing.
                    GuardServer.TestRespawnNow();
                    result = new { respawned = true };
                    return true;

                // Spawns one hostile creature near a camp. By default it lands
                // at half the patrol area along `angle`; with a `slot` (and no
                // `distance`) it lands `inward` of that guard's post, and with
                // `clear` side offsets are tried until the path there is open.
                case "guard_spawn_hostile":
                {
                    // Spawning and the ZDO marks below are done on the server. A client, or a game
                    // with no ZNet at all, gets an exception instead.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new InvalidOperationException("server only");
                    // The camp id defaults to "starter". An unknown id makes Camps.Get return
                    // null, and the `?? throw` turns that into an ArgumentException.
                    var camp = Camps.Get((string)args["camp"] ?? "starter")
                        ?? throw new ArgumentException("no such camp");
                    var prefab = (string)args["prefab"] ?? "Greydwarf";
                    // The prefab is looked up by name in ZNetScene, defaulting to Greydwarf. An
                    // unknown name throws before anything is spawned.
                    var source = ZNetScene.instance.GetPrefab(prefab)
                        ?? throw new ArgumentException("no prefab '" + prefab + "'");
                    var area = GuardServer.AreaOf(camp);
                    // The default distance is half of AreaOf. For example, an area of 40 places
                    // the creature 20 m from the camp centre.
                    var distance = (float?)args["distance"] ?? area * 0.5f;
                    // The angle is given in degrees and measured from +Z toward +X, because sin
                    // feeds x and cos feeds z. For example, 90° at a distance of 20 gives an
                    // offset of (20, 0, 0); the default of 45° splits it evenly between +X and +Z.
                    var angle    = ((float?)args["angle"] ?? 45f) * Mathf.Deg2Rad;
                    var spot = camp.Position + new Vector3(
                        Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                    // These are what the result reports when no slot is used: -1 lengths mean not
                    // measured, a side offset of 0 and an open line.
                    var pathLength = -1f;
                    var lineLength = -1f;
                    var sideOffset = 0f;
                    var open = true;
                    // Slot placement applies only when no explicit `distance` is given. With both
                    // present, the angle/distance spot wins, and the slot is used only for `solo`.
                    if (args["slot"] != null && args["distance"] == null)
                    {
                        // The slot's post comes back through `post`. A zero vector is taken to
                        // mean the slot does not exist.
                        GuardServer.TestGuard(camp.Id, (int)args["slot"], out var post);
                        if (post == Vector3.zero)
                            throw new ArgumentException("no such slot");
                        // `inward` points from the post toward the camp centre. `across` is that
                        // direction turned a quarter turn in the ground plane, (x, z) → (z, -x);
                        // for example, inward (0, 0, 1) gives across (1, 0, 0).
                        var inward  = GuardAI.Outward(camp.Position, post) * -1f;
                        var across  = new Vector3(inward.z, 0f, -inward.x);
                        // The defaults put the creature 12 m inward of the post, straight in with
                        // no sideways shift.
                        var depth   = (float?)args["inward"] ?? 12f;
                        var lateral = (float?)args["side"] ?? 0f;
                        // The post is dropped to ground height, falling back to WorldGenerator's
                        // height where ZoneSystem has none, so the path and line checks start at
                        // the ground.
                        post.y = ZoneSystem.instance.GetGroundHeight(post, out var postY)
                            ? postY : WorldGenerator.instance.GetHeight(post.x, post.z);
                        var clear = (bool?)args["clear"] ?? false;
                        // Without `clear` there is a single offset of 0 (a new float[1] holds one
                        // zero). With `clear`, the offsets alternate from side to side out to 8 m.
                        var offsets = clear
                            ? new[] { 0f, 2f, -2f, 4f, -4f, 6f, -6f, 8f, -8f }
                            : new float[1];
                        foreach (var offset in offsets)
                        {
                            // Each candidate sits `depth` metres inward and `lateral + offset`
                            // metres across, then is grounded the same way as the post.
                            var candidate = post + inward * depth + across * (lateral + offset);
                            candidate.y = ZoneSystem.instance.GetGroundHeight(candidate, out var candidateY)
                                ? candidateY : WorldGenerator.instance.GetHeight(candidate.x, candidate.z);
                            var path     = NavPath(post, candidate);
                            var walked   = path != null ? LengthXZ(path) : -1f;
                            var straight = Utils.DistanceXZ(post, candidate);
                            var lineOpen = OpenLine(post, candidate);
                            // A candidate is good only when a path exists, the walked length is at
                            // most 10% over the straight distance, and OpenLine agrees. For
                            // example, a straight distance of 12 allows up to 13.2 walked.
                            var good     = path != null && walked <= straight * 1.1f && lineOpen;
                            // Offset 0 comes first and is always recorded, so it is the fallback
                            // if no later offset is good. With `clear`, the first good offset
                            // overwrites it and ends the loop; without `clear`, the loop ends
                            // after its single offset.
                            if (offset == 0f || good)
                            {
                                spot       = candidate;
                                pathLength = walked;
                                lineLength = straight;
                                sideOffset = lateral + offset;
                                open       = lineOpen;
                                if (!clear || good)
                                    break;
                            }
                        }
                        // The reported distance is recomputed as the horizontal distance from the
                        // chosen spot to the camp centre.
                        distance = Utils.DistanceXZ(spot, camp.Position);
                    }

                    // The spot is set 0.5 m above the ground height found here, so the creature
                    // starts just above the surface rather than at it.
                    spot.y = (ZoneSystem.instance.GetGroundHeight(spot, out float gh)
                        ? gh : WorldGenerator.instance.GetHeight(spot.x, spot.z)) + 0.5f;
                    // A prefab without a `Character` is destroyed again and throws here.
                    var spawned = UnityEngine.Object.Instantiate(source, spot, Quaternion.identity);
                    var creature = spawned.GetComponent<Character>();
                    if (creature == null) { ZNetScene.instance.Destroy(spawned); throw new ArgumentException("'" + prefab + "' is no creature"); }
                    // `level` is optional and applied through MobLevels.SetZoneLevel only when
                    // given.
                    if (args["level"] != null)
                        MobLevels.SetZoneLevel(creature, (int)args["level"]);
                    if ((bool?)args["still"] == true)
                    {
                        // Stands where dropped: its AI is switched off.
                        var ai = creature.GetBaseAI();
                        // The null check covers characters without a BaseAI; those are left as
                        // they are.
                        if (ai != null)
                            ai.enabled = false;
                    }
                    // Tied to one posted guard of this camp.
                    if (args["slot"] != null && (bool?)args["solo"] == true)
                    {
                        // With `solo`, the creature is paired with the slot's living guard in
                        // GuardServer.TestSolo. If the slot has no guard, no pairing is made and
                        // nothing is thrown.
                        var posted = GuardServer.TestGuard(camp.Id, (int)args["slot"], out _);
                        if (posted != null)
                            GuardServer.TestSolo[creature] = posted;
                    }
                    // The ZDO marks need a valid view. The GuardTestKey flag is what guard_clear
                    // later searches for, so flagged creatures are found even if they are no
                    // longer in GuardTestSpawns.
                    var mznv = creature.GetComponent<ZNetView>();
                    if (mznv != null && mznv.IsValid())
                    {
                        mznv.GetZDO().Set(GuardTestKey, true);
                        if ((bool?)args["event"] == true)
                            mznv.GetZDO().Set("ValheimMMO.WorldEvent", "event|guardtest");
                        if ((bool?)args["summoned"] == true)
                            MobLevels.MarkSummoned(creature);
                    }
                    // The pre-increment means the first tag is 1. GuardTestSpawns maps tag to
                    // creature for the later commands, and TestWatch maps the creature back to its
                    // tag.
                    var tag = ++_guardTestTag;
                    GuardTestSpawns[tag] = creature;
                    GuardServer.TestWatch[creature] = tag;
                    // `side` is the total sideways shift actually used (lateral plus the chosen
                    // offset), so callers can tell which clear offset won.
                    result = new
                    {
                        tag,
                        prefab,
                        x = spot.x,
                        z = spot.z,
                        distance,
                        area,
                        health = creature.GetHealth(),
                        zdoid = creature.GetZDOID().ToString(),
                        pathLength,
                        lineLength,
                        side = sideOffset,
                        open,
                    };
                    return true;
                }

                // Destroys every leftover test creature and clears the test
                // peace, then lists what is still standing near the camp.
                case "guard_clear":
                {
                    // This has the same server-only rule as spawning, because the destroy calls
                    // below act on networked objects.
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new InvalidOperationException("server only");
                    var camp = Camps.Get((string)args["camp"] ?? "starter")
                        ?? throw new ArgumentException("no such camp");

                    // The count returned by TestPeace.Clear is reported as `cleared`.
                    var cleared = TestPeace.Clear(TestPeace.Radius);

                    var destroyed = 0;
                    // This walks a copy of the character list, because destroying characters can
                    // change the collection while it is being walked.
                    foreach (var ch in Character.GetAllCharacters().ToArray())
                    {
                        // Players are never touched. Only characters whose valid ZDO carries
                        // GuardTestKey are destroyed.
                        if (ch == null || ch is Player) continue;
                        var znv = ch.GetComponent<ZNetView>();
                        if (znv == null || !znv.IsValid() || !znv.GetZDO().GetBool(GuardTestKey)) continue;
                        // Ownership is taken first when another peer holds the view, so the
                        // destroy is issued by the owner.
                        if (!znv.IsOwner()) znv.ClaimOwnership();
                        ZNetScene.instance.Destroy(ch.gameObject);
                        destroyed++;
                    }
                    // Both maps are emptied no matter how many creatures were destroyed.
                    // `_guardTestTag` is not reset, so later spawns keep counting up.
                    GuardTestSpawns.Clear();
                    GuardServer.TestSolo.Clear();

                    // Anything within the camp edge plus 5 m counts as near, guards and players
                    // included. The distance is measured in 3D, not just horizontally.
                    var reach = GuardServer.EdgeOf(camp) + 5f;
                    var leftNear = Character.GetAllCharacters()
                        .Where(c => c != null && Vector3.Distance(c.transform.position, camp.Position) <= reach)
                        .Select(c => Utils.GetPrefabName(c.gameObject))
                        .ToArray();
                    result = new { cleared, destroyed, leftNear, peace = TestPeace.Active };
                    return true;
                }

                // This sets a GuardServer test timer from `seconds`, defaulting to 0, and echoes
                // back the stored value.
                case "guard_stray_seconds":
                    GuardServer.TestStrayBossSeconds = (float?)args["seconds"] ?? 0f;
                    result = new { seconds = GuardServer.TestStrayBossSeconds };
                    return true;

                case "guard_creature":
                {
                    // The tag defaults to the newest spawn. Before any spawn this is 0, which is
                    // never a key, so the creature reports as gone.
                    var tag = (int?)args["tag"] ?? _guardTestTag;
                    // A failed lookup leaves `crw` null, which makes `gone` true and `live` false.
                    GuardTestSpawns.TryGetValue(tag, out var crw);
                    // TestDeaths is keyed by the same tag. The death fields below stay false, zero
                    // or null until an entry exists for it.
                    GuardServer.TestDeaths.TryGetValue(tag, out var officialDeath);
                    var live = crw != null && !crw.IsDead();
                    // `guardDamage` is -1 when there is no valid view, which separates "unknown"
                    // from a stored 0.
                    var crv = crw != null ? crw.GetComponent<ZNetView>() : null;
                    result = new
                    {
                        tag,
                        live,
                        gone = crw == null,
                        health = live ? crw.GetHealth() : 0f,
                        maxHealth = live ? crw.GetMaxHealth() : 0f,
                        guardDamage = crv != null && crv.IsValid()
                            ? crv.GetZDO().GetFloat("ValheimMMO.GuardDamage", 0f) : -1f,
                        dead      = officialDeath != null,
                        claimed   = officialDeath != null && officialDeath.Claimed,
                        byGuard   = officialDeath != null && officialDeath.LastByGuard,
                        share     = officialDeath != null ? officialDeath.GuardShare : 0f,
                        killer    = officialDeath != null ? officialDeath.Killer : null,
                        postedGuards = live ? CampGuard.All.Count(g => g.Camp == GuardServer.CampOf(crw)) : 0,
                    };
                    return true;
                }

                // Moves a living test creature beyond the edge of the named
                // camp (edge + 25m by default).
                case "guard_move_creature":
                {
                    // As in guard_creature, the tag defaults to the newest spawn, but here a
                    // missing or dead creature throws instead of being reported.
                    var tag = (int?)args["tag"] ?? _guardTestTag;
                    if (!GuardTestSpawns.TryGetValue(tag, out var crw)
                        || crw == null || crw.IsDead())
                        throw new ArgumentException("no living test creature " + tag);
                    var camp = Camps.Get((string)args["camp"] ?? "starter")
                        ?? throw new ArgumentException("no such camp");
                    // The default places the creature 25 m past the camp edge, using the same
                    // angle convention as the spawn (sin for x, cos for z, 45° by default).
                    var dist = (float?)args["distance"] ?? GuardServer.EdgeOf(camp) + 25f;
                    var ang  = ((float?)args["angle"] ?? 45f) * Mathf.Deg2Rad;
                    var spot = camp.Position + new Vector3(
                        Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * dist;
                    spot.y = (ZoneSystem.instance.GetGroundHeight(spot, out float gh)
                        ? gh : WorldGenerator.instance.GetHeight(spot.x, spot.z)) + 0.5f;
                    var crv = crw.GetComponent<ZNetView>();
                    // Ownership is taken before moving, since a non-owner's change to the
                    // transform can be replaced by the owner's synced position.
                    if (crv != null && crv.IsValid() && !crv.IsOwner())
                        crv.ClaimOwnership();
                    // The transform, the rigidbody and the ZDO all get the same spot, so the
                    // physics body and the networked position agree with the new transform.
                    crw.transform.position = spot;
                    var crb = crw.GetComponent<Rigidbody>();
                    if (crb != null)
                    {
                        crb.position = spot;
                        // Velocity is zeroed only on non-kinematic bodies, so the creature does
                        // not carry momentum into its new spot.
                        if (!crb.isKinematic) crb.linearVelocity = Vector3.zero;
                    }
                    if (crv != null && crv.IsValid())
                        crv.GetZDO().SetPosition(spot);
                    result = new { tag, toX = spot.x, toZ = spot.z, dist };
                    return true;
                }

                // Ground under each living guard: terrain height, a raycast
                // against solid layers, the camp shaper's height and the gap
                // between the guard and the ground.
                case "guard_ground":
                {
                    // An optional camp id limits the rows to that camp's guards; without it, every
                    // living guard is listed.
                    var only = (string)args["camp"];
                    // The layer mask is built once and cached. A value of 0 means it has not been
                    // built yet.
                    if (_guardSolid == 0)
                        _guardSolid = LayerMask.GetMask("Default", "static_solid",
                            "Default_small", "piece", "terrain");
                    var rows = new List<object>();
                    // This iterates a copy of CampGuard.All, and skips null guards and guards
                    // whose body is missing or dead.
                    foreach (var g in CampGuard.All.ToList())
                    {
                        if (g == null || g.Body == null || g.Body.IsDead()) continue;
                        if (only != null && g.Camp != only) continue;
                        var view = g.Net;
                        var pos  = g.transform.position;
                        var okG  = ZoneSystem.instance.GetGroundHeight(pos, out float terrain);
                        // The ray starts 0.5 m above the guard and looks down up to 50 m, so it
                        // can hit a floor the guard is standing on.
                        var rayG = Physics.Raycast(pos + Vector3.up * 0.5f,
                            Vector3.down, out var rayHush, 50f, _guardSolid);
                        var ray  = rayG ? rayHush.point.y : float.NaN;
                        // `ground` is the higher of terrain and ray hit when both exist, terrain
                        // alone when the ray missed, and the ray (possibly NaN) when ZoneSystem
                        // had no height. For example, terrain 30.2 with a floor hit at 31.0 gives
                        // a ground of 31.0; a guard at y 31.05 then shows a gap of 0.05.
                        var ground = okG ? (float.IsNaN(ray) ? terrain : Mathf.Max(terrain, ray))
                                        : ray;
                        var camp  = g.Camp;
                        // The camp's build site is found by camp id. `rock` is the site shaper's
                        // height at the guard, and null when the site, its build or its shaper is
                        // absent.
                        var site  = camp == null ? null : CampBuilder.AllSites
                            .FirstOrDefault(x => x.Camp != null && x.Camp.Id == camp);
                        var model = site?.Build?.Shaper == null ? float.NaN
                            : site.Build.Shaper.Height(pos.x, pos.z);
                        rows.Add(new
                        {
                            camp,
                            zdo  = view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : null,
                            owner = view != null && view.IsValid() && view.IsOwner(),
                            x = Math.Round(pos.x, 2),
                            y = Math.Round(pos.y, 3),
                            z = Math.Round(pos.z, 2),
                            terrain = okG ? (double?)Math.Round(terrain, 3) : null,
                            ray     = float.IsNaN(ray) ? (double?)null : Math.Round(ray, 3),
                            ground  = float.IsNaN(ground) ? (double?)null : Math.Round(ground, 3),
                            gap     = float.IsNaN(ground) ? (double?)null : Math.Round(pos.y - ground, 3),
                            below = float.IsNaN(ray) || rayHush.collider == null
                                ? null : rayHush.collider.name + " (" + LayerMask.LayerToName(rayHush.collider.gameObject.layer) + ")",
                            vy  = Math.Round(g.Body.GetVelocity().y, 2),
                            rock = float.IsNaN(model) ? (double?)null : Math.Round(model, 3),
                            from_camp = Math.Round(Utils.DistanceXZ(pos, g.Center), 1),
                            // Only the owner of the guard's view reports its state.
                            state = view != null && view.IsValid() && view.IsOwner()
                                ? g.State.ToString() : null,
                            speed = Math.Round(g.Body.GetVelocity().magnitude, 2),
                        });
                    }
                    result = rows;
                    return true;
                }

                // One guard's state, post, target, counters and weapon.
                case "guard_info":
                {
                    // The slot defaults to 0. When the slot has no living guard, only `living =
                    // false` and the post returned by TestGuard are reported.
                    var camp = (string)args["camp"] ?? "starter";
                    var g0 = GuardServer.TestGuard(camp,
                        (int?)args["slot"] ?? 0, out var post);
                    if (g0 == null)
                        result = new { living = false, postX = post.x, postZ = post.z };
                    else
                    {
                        // `targetDist` is -1 and `target` is null when the guard's AI has no
                        // target.
                        var target = CampGuard.AiTarget(g0.Ai);
                        var at = g0.transform.position;
                        var wep = g0.Body.GetCurrentWeapon();
                        result = new
                        {
                            living = true,
                            state = g0.State.ToString(),
                            x = at.x, z = at.z,
                            postX = post.x, postZ = post.z,
                            dist   = Utils.DistanceXZ(at, post),
                            fromCamp = Utils.DistanceXZ(at, g0.Center),
                            area = g0.Area, reach = g0.Edge,
                            facingError = GuardAI.FacingError(g0),
                            target = target != null ? Utils.GetPrefabName(target.gameObject) : null,
                            targetDist = target != null ? Vector3.Distance(target.transform.position, at) : -1f,
                            inReach = g0.InReach,
                            visible = g0.CanSee,
                            dropReason  = g0.DropReason,
                            engagements = g0.Engagements,
                            swings      = g0.Swings,
                            leashes     = g0.Leashes,
                            velocity = g0.Body.GetVelocity().magnitude,
                            walkSpeed = g0.Body.m_walkSpeed,
                            posts = g0.Pat != null ? g0.Pat.Points.Count : 0,
                            trips = g0.Pat != null ? g0.Pat.Trips : 0,
                            phase = g0.Pat != null ? g0.Pat.Phase.ToString() : null,
                            reaches = g0.Reaches,
                            hp    = g0.Body.GetHealth(),
                            maxHp = g0.Body.GetMaxHealth(),
                            alerted = g0.Ai.IsAlerted(),
                            weapon = wep != null ? wep.m_shared.m_name : null,
                            reach_weapon = wep != null ? wep.m_shared.m_aiAttackRange : 0f,
                        };
                    }
                    return true;
                }

                // Where the guard has been: `on` starts a fresh trail, `off`
                // stops it and returns the walked length, reversals, how far
                // the walk sat off the straight line and off the nav route.
                case "guard_trail":
                {
                    var camp = (string)args["camp"] ?? "starter";
                    var g0 = GuardServer.TestGuard(camp, (int?)args["slot"] ?? 0, out _)
                        ?? throw new InvalidOperationException("no living guard in that slot");
                    // `on` defaults to true, so only an explicit false stops the trail and
                    // produces the analysis.
                    if ((bool?)args["on"] ?? true)
                    {
                        // The trail is emptied before sampling starts, so every run measures from
                        // a fresh start.
                        g0.Trail.Clear();
                        g0.TrailOn = true;
                        result = new { on = true };
                    }
                    else
                    {
                        // Sampling stops first, then the trail is copied, so the points analysed
                        // no longer change.
                        g0.TrailOn = false;
                        var pts = g0.Trail.ToList();
                        float length = 0f, beyond = 0f;
                        int flips = 0;
                        var last = Vector3.zero;
                        // Steps are measured horizontally. A skipped short step adds no length and
                        // leaves `last` unchanged, so the next real step is compared with the
                        // previous real one.
                        for (var i = 1; i < pts.Count; i++)
                        {
                            var step = pts[i] - pts[i - 1];
                            step.y = 0f;
                            if (step.magnitude < 0.15f)  // creep/turn noise, not a walked leg
                                continue;
                            length += step.magnitude;
                            // A reversal is a turn of more than 90° between consecutive counted
                            // steps; the first counted step only sets `last`. For example, (1, 0,
                            // 0) followed by (-1, 0, 0.2) turns about 169° and counts as one
                            // reversal.
                            if (last != Vector3.zero && Vector3.Angle(last, step) > 90f)
                                flips++;
                            last = step;
                        }
                        // Worst lateral distance from the straight line between
                        // the trail's ends.
                        var first = pts.Count > 0 ? pts[0] : Vector3.zero;
                        // With no samples, both ends are zero, the span is 0, and the line and
                        // route checks below are skipped.
                        var lastPt = pts.Count > 0 ? pts[pts.Count - 1] : Vector3.zero;
                        var axis = lastPt - first;
                        axis.y = 0f;
                        var straightDelta = axis.magnitude;
                        // The cross product of the unit axis with each offset gives the point's
                        // distance from the end-to-end line. For example, with the axis along x, a
                        // point at (3, 0, 2) from the start is 2 off.
                        if (straightDelta > 0.01f)
                        {
                            foreach (var p in pts)
                            {
                                var off = p - first;
                                off.y = 0f;
                                beyond = Mathf.Max(beyond, Vector3.Cross(axis.normalized, off).magnitude);
                            }
                        }

                        // The nav route between the ends, and the worst the
                        // walked points sat off it.
                        var route = pts.Count >= 2 && straightDelta > 0.5f
                            ? NavPath(first, lastPt) : null;
                        // Here `straight` means the route's length, or -1 when there is no route;
                        // it is not the straight-line span.
                        var straight = route != null ? LengthXZ(route) : -1f;
                        float routeOff = 0f;
                        if (route != null)
                            foreach (var p in pts)
                                routeOff = Mathf.Max(routeOff, OffLine(route, p));
                        // The denominator is the larger of the span and the route length. For
                        // example, 30 m walked over a 20 m span with a 25 m route gives 1.5 for
                        // efficiency and 1.2 against the route.
                        var denom = Mathf.Max(straightDelta, straight);
                        result = new
                        {
                            samples = pts.Count,
                            length,
                            straight_delta = straightDelta,
                            efficiency = straightDelta > 0.01f ? length / straightDelta : 0f,
                            beyond_line = beyond,
                            reversals = flips,
                            straight,
                            efficiency_vs_route = denom > 0.01f ? length / denom : 0f,
                            beyond_route = route != null ? routeOff : beyond,
                            route = route != null
                                ? route.Select(q => new float[] { Mathf.Round(q.x * 10f) / 10f, Mathf.Round(q.z * 10f) / 10f }).ToArray()
                                : null,
                            points = pts.Select(q => new float[] { Mathf.Round(q.x * 10f) / 10f, Mathf.Round(q.z * 10f) / 10f }).ToArray(),
                        };
                    }
                    return true;
                }

                // Switches a guard between its weapons (kind: bow, melee).
                case "guard_arm":
                {
                    var camp = (string)args["camp"] ?? "starter";
                    var g0 = GuardServer.TestGuard(camp, (int?)args["slot"] ?? 0, out _)
                        ?? throw new InvalidOperationException("no living guard in that slot");
                    // `kind` defaults to "bow". TestArm's return value is reported as `held`, next
                    // to the weapon the body actually holds afterwards.
                    var held = g0.TestArm((string)args["kind"] ?? "bow");
                    var wep  = g0.Body.GetCurrentWeapon();
                    result = new
                    {
                        held,
                        weapon = wep != null ? wep.m_shared.m_name : null,
                        reach  = wep != null ? wep.m_shared.m_aiAttackRange : 0f,
                    };
                    return true;
                }

                // Damages a test creature the way a player's hit does;
                // `noPlayer` strips the attacker from the hit.
                case "guard_player_hit":
                {
                    // The player is looked up by `name` through OnlinePlayer, and the creature
                    // must be a living test spawn.
                    var pl = OnlinePlayer((string)args["name"]);
                    var tag = (int?)args["tag"] ?? _guardTestTag;
                    if (!GuardTestSpawns.TryGetValue(tag, out var creature)
                        || creature == null || creature.IsDead())
                        throw new ArgumentException("no living test creature " + tag);
                    var before = creature.GetHealth();
                    // The hit is built as if the player struck, with 20 damage by default.
                    var hit    = PlayerHit(pl, creature, (float?)args["damage"] ?? 20f);
                    // `noPlayer` clears the attacker and hit type before the hit lands, so the
                    // creature takes the same damage with no attacker on record.
                    if ((bool?)args["noPlayer"] == true)
                    {
                        hit.m_attacker = ZDOID.None;
                        hit.m_hitType  = HitData.HitType.Undefined;
                    }
                    creature.Damage(hit);
                    result = new { before, after = creature.GetHealth() };
                    return true;
                }

                // Hits a guard's body with a blunt blow attributed to a test
                // creature, and reports whether the creature became provoked.
                case "guard_hit_by":
                {
                    var tag = (int?)args["tag"] ?? _guardTestTag;
                    if (!GuardTestSpawns.TryGetValue(tag, out var creature)
                        || creature == null || creature.IsDead())
                        throw new ArgumentException("no living test creature " + tag);
                    var camp = (string)args["camp"] ?? "starter";
                    var g0 = GuardServer.TestGuard(camp, (int?)args["slot"] ?? 0, out _)
                        ?? throw new InvalidOperationException("no living guard in that slot");
                    // As in the other hit commands, ownership of the guard's view is taken first
                    // when another peer holds it.
                    var nv = g0.Body.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && !nv.IsOwner())
                        nv.ClaimOwnership();
                    var before = g0.Body.GetHealth();
                    // The blow is pure blunt damage (20 by default), attributed to the creature's
                    // ZDOID and aimed along the line from creature to guard.
                    g0.Body.Damage(new HitData
                    {
                        m_damage = new HitData.DamageTypes { m_blunt = (float?)args["damage"] ?? 20f },
                        m_attacker = creature.GetZDOID(),
                        m_point = g0.Body.GetCenterPoint(),
                        m_dir = (g0.transform.position - creature.transform.position).normalized,
                    });
                    result = new
                    {
                        before,
                        after = g0.Body.GetHealth(),
                        provoked = GuardServer.IsProvoked(creature),
                        dist = Vector3.Distance(creature.transform.position, g0.transform.position),
                    };
                    return true;
                }

                // Damages a camp's first guard the way a player's blow does;
                // `kill` keeps landing `blow`-sized hits (up to 400) until it dies.
                case "guard_hit":
                {
                    var pl = OnlinePlayer((string)args["name"]);
                    var camp = (string)args["camp"] ?? "starter";
                    // Only the first guard GuardsOfCamp returns is hit; the camp's other guards
                    // are untouched.
                    var g0 = GuardServer.GuardsOfCamp(camp).FirstOrDefault()
                        ?? throw new InvalidOperationException("no living guard at " + camp);
                    var gv = g0.GetComponent<ZNetView>();
                    // `weOwn` is captured before any claim, so it reports whether this peer
                    // already owned the guard.
                    var weOwn = gv != null && gv.IsValid() && gv.IsOwner();
                    if (gv != null && gv.IsValid() && !weOwn)
                        gv.ClaimOwnership();
                    var kill = (bool?)args["kill"] ?? false;
                    var before = g0.GetHealth();
                    var n      = 1;
                    // With `kill`, blows land until the guard dies, its health reaches 0, or 400
                    // hits have landed, and `n` counts them. For example, if each 150 blow took
                    // off its full value, a 1000 hp guard would fall on the 7th hit. Without
                    // `kill`, a single 50 hit lands and `n` stays 1.
                    if (kill)
                    {
                        var blow = (float?)args["blow"] ?? 150f;
                        n = 0;
                        while (n < 400 && !g0.IsDead() && g0.GetHealth() > 0f)
                        {
                            g0.Damage(PlayerHit(pl, g0, blow));
                            n++;
                        }
                    }
                    else
                    {
                        g0.Damage(PlayerHit(pl, g0, (float?)args["damage"] ?? 50f));
                    }
                    result = new
                    {
                        hits = n,
                        pvp  = pl.IsPVPEnabled(),
                        weOwn,
                        spirit = SpiritRules.IsSpirit(pl),
                        playerDead = pl.IsDead(),
                        before,
                        health = g0.IsDead() ? 0f : g0.GetHealth(),
                        dead   = g0.IsDead() || g0.GetHealth() <= 0f,
                        hostile = GuardServer.IsHostileTo(pl.GetZDOID(), camp),
                        totalKills = GuardServer.GuardKills,
                    };
                    return true;
                }

                // How the living guards (of one camp, or all) stand toward a player.
                case "guard_enemy_check":
                {
                    var pl = OnlinePlayer((string)args["name"]);
                    var camp = (string)args["camp"];
                    // Without `camp`, every CampGuard body is taken. Null and dead guards are then
                    // dropped in both cases.
                    var gd = (camp == null ? CampGuard.All.Select(g => (Character)g.Body) : GuardServer.GuardsOfCamp(camp))
                        .Where(g => g != null && !g.IsDead()).ToList();
                    result = new
                    {
                        pvp     = pl.IsPVPEnabled(),
                        counted = GuardServer.IsGuardTarget(pl),
                        guards  = gd.Count,
                        safe    = gd.Count(g => GuardServer.GuardSafeFromPlayer(pl, g)),
                        strange = gd.Count(g => GuardServer.GuardTargetsPlayer(pl, g)),
                        near    = gd.Count(g => Vector3.Distance(pl.transform.position, g.transform.position)
                                             <= GuardServer.Witness(g.m_nview.GetZDO())),
                    };
                    return true;
                }

                // The local player's XP, level, gold, loot and kill credit.
                case "guard_rewards":
                {
                    // The rewards read from the local player; KillCredit.Credited is copied into
                    // an array for the result.
                    var pl = Me;
                    result = new
                    {
                        xp     = ProgressionData.Get(pl).Xp,
                        level  = ProgressionData.Get(pl).Level,
                        gold   = Gold.Get(pl),
                        loot   = LootWindow.Entries.Count,
                        credit = KillCredit.Credited.ToArray(),
                        pvp    = pl.IsPVPEnabled(),
                    };
                    return true;
                }

                // Enabled, non-trigger colliders around a point, nearest first.
                case "colliders_near":
                {
                    // `x`, `y` and `z` are required, since a missing one makes its cast throw. The
                    // radius defaults to 2 m.
                    var at = new Vector3((float)args["x"], (float)args["y"], (float)args["z"]);
                    var radius = (float?)args["r"] ?? 2f;
                    // The overlap tests every layer (~0) and skips trigger colliders. Disabled
                    // colliders are then dropped.
                    result = Physics.OverlapSphere(at, radius, ~0, QueryTriggerInteraction.Ignore)
                        .Where(c => c.enabled)
                        .Select(c => new
                        {
                            name = c.name,
                            kind = c is MeshCollider ? "mesh" : c is BoxCollider ? "box" : c is CapsuleCollider ? "capsule" : c.GetType().Name,
                            layer = LayerMask.LayerToName(c.gameObject.layer),
                            solid = CampSolids.Solid(c),
                            // Relative to the asked point.
                            center = new[] { c.bounds.center.x - at.x, c.bounds.center.y - at.y, c.bounds.center.z - at.z }.Select(v => Math.Round(v, 2)).ToArray(),
                            size = new[] { c.bounds.size.x, c.bounds.size.y, c.bounds.size.z }.Select(v => Math.Round(v, 2)).ToArray(),
                        })
                        .OrderBy(c => Math.Abs(c.center[0]) + Math.Abs(c.center[2]))
                        .ToArray();
                    return true;
                }

                // The static_solid set built for a camp; `points` are checked
                // for support with `margin`, and `boxes` lists every planned box.
                case "camp_solids":
                {
                    var camp   = (string)args["camp"];
                    var margin = (float?)args["margin"] ?? 0.15f;
                    // `badPoints` stays null unless `points` is a JSON array. Each point maps to
                    // CampSolids.Unstable's answer for it at the given margin.
                    List<string> bad = null;
                    if (args["points"] is JArray pts)
                        bad = pts.Select(p =>
                        {
                            var pt = new Vector3((float)p["x"], (float)p["y"], (float)p["z"]);
                            return CampSolids.Unstable(pt, m: margin);
                        }).ToList();
                    // Without `camp`, the planned and active sets are null, so `planned` reports
                    // -1 and `activeSet` reports 0.
                    var plan  = camp != null ? CampSolids.Planned(camp, out var skipped) : null;
                    var armed = camp != null ? CampSolids.Active(camp) : null;
                    // The full box list is produced only when `boxes` is true and a plan exists.
                    var boxes = (bool?)args["boxes"] ?? false;
                    result = new
                    {
                        server = ZNet.instance != null && ZNet.instance.IsServer(),
                        layer = "static_solid",
                        layerInNavmesh = CampSolids.LayerInNavmesh,
                        active = camp != null && CampSolids.IsActive(camp),
                        activeSet = armed?.Count ?? 0,
                        planned = plan?.Count ?? -1,
                        report = CampSolids.Report(camp),
                        badPoints = bad,
                        all = boxes && plan != null
                            ? plan.Select(b => new
                            {
                                kind = b.Kind,
                                id = b.Id,
                                cx = Math.Round(b.Center.x, 2),
                                cy = Math.Round(b.Center.y, 2),
                                cz = Math.Round(b.Center.z, 2),
                                yaw = Math.Round(b.Yaw, 1),
                                hx = Math.Round(b.Half.x, 2),
                                hy = Math.Round(b.Half.y, 2),
                                hz = Math.Round(b.Half.z, 2),
                            }).ToList()
                            : null,
                    };
                    return true;
                }

                // Looks for a walkable nav path from a guard post to a point on
                // the far side of one of the camp's solid boxes within `range`,
                // and reports which boxes that path crosses.
                case "camp_solid_path":
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                        throw new InvalidOperationException("server only");
                    var camp = Camps.Get((string)args["camp"] ?? "starter")
                        ?? throw new ArgumentException("no such camp");
                    // The camp's active solid set is required; null means it is not standing on
                    // the server.
                    var solids = CampSolids.Active(camp.Id)
                        ?? throw new InvalidOperationException("the camp's shapes don't stand on the server (its zone is not loaded)");
                    // First throws when no build site matches the camp id.
                    var site = CampBuilder.AllSites.First(s => s.Camp != null && s.Camp.Id == camp.Id);
                    var plan = CampBuilder.Plan(camp.Id);
                    var posts = Gates.GuardPosts(plan, site.Build.Theme, 7)
                        ?? throw new InvalidOperationException("the camp has no gates");
                    // The slot is clamped into the post list; for example, slot 9 with 4 posts
                    // becomes 3.
                    var slot = Mathf.Clamp((int?)args["slot"] ?? 0, 0, posts.Count - 1);
                    var range = (float?)args["range"] ?? 40f;
                    // Without a palisade, the edge is taken as 1000 m, which in practice removes
                    // the edge limit.
                    var edge = plan.palisade?.radius ?? 1000f;
                    var origin = site.Build.Origin;
                    // Guard posts are offsets from the build origin, so the post becomes a world
                    // point and is then set to ground height where one is found.
                    var post = origin + posts[slot];
                    post.y = ZoneSystem.instance.GetGroundHeight(post, out var postY) ? postY : post.y;
                    var tried = new List<object>();
                    // Boxes whose centres lie within `range` of the post are tried, nearest first.
                    foreach (var box in solids
                        .Where(b => Utils.DistanceXZ(b.Center, post) <= range)
                        .OrderBy(b => Utils.DistanceXZ(b.Center, post)))
                    {
                        var outward = box.Center - post;
                        outward.y = 0f;
                        // A box centred within 1 m of the post gives no usable direction and is
                        // skipped.
                        if (outward.sqrMagnitude < 1f)
                            continue;
                        outward.Normalize();
                        // Targets are tried at 2.5, 4 and 6 m past the box's radius, straight out
                        // from the post through the box centre.
                        foreach (var gap in new[] { 2.5f, 4f, 6f })
                        {
                            var beyond = box.Center + outward * (box.Radius + gap);
                            // Targets with no ground, or with ground less than 0.3 m above water
                            // level, are skipped.
                            if (!ZoneSystem.instance.GetGroundHeight(beyond, out var groundY)
                                || groundY < ZoneSystem.instance.m_waterLevel + 0.3f)
                                continue;
                            beyond.y = groundY;
                            // A target is kept only if it lies more than 2 m inside the palisade
                            // edge, is not inside any solid (checked with -0.8), and the straight
                            // line from the post crosses this box.
                            if (Utils.DistanceXZ(beyond, origin) > edge - 2f
                                || CampSolids.Inside(beyond, -0.8f) != null
                                || !box.Crosses(post, beyond, 0.1f))
                                continue;
                            var path = NavPath(post, beyond);
                            // If the path's first or last point lies more than 1.5 m from the
                            // asked ends, it counts as snapped elsewhere. Such an attempt is still
                            // logged in `tried` but not used.
                            var startGap = path != null ? Utils.DistanceXZ(path[0], post) : -1f;
                            var endGap = path != null ? Utils.DistanceXZ(path[path.Count - 1], beyond) : -1f;
                            var snapped = path != null && (startGap > 1.5f || endGap > 1.5f);
                            tried.Add(new
                            {
                                box = box.Id,
                                x = Math.Round(beyond.x, 1),
                                z = Math.Round(beyond.z, 1),
                                path = path != null,
                                startGap = Math.Round(startGap, 1),
                                endGap = Math.Round(endGap, 1),
                            });
                            if (path == null || snapped)
                                continue;
                            var crossed = new List<string>();
                            // Every segment is checked against every solid with a 0.15 margin. The
                            // first usable path ends the search even when `crossed` comes out
                            // empty.
                            for (var i = 1; i < path.Count; i++)
                                foreach (var other in solids)
                                    if (other.Crosses(path[i - 1], path[i], 0.15f))
                                        crossed.Add(string.Format("segment {0}: {1}:{2}", i, other.Kind, other.Id));
                            result = new
                            {
                                found = true,
                                camp = camp.Id,
                                slot,
                                box = box.Id,
                                half = new[] { Math.Round(box.Half.x, 2), Math.Round(box.Half.z, 2) },
                                post = new[] { Math.Round(post.x, 2), Math.Round(post.z, 2) },
                                target = new[] { Math.Round(beyond.x, 2), Math.Round(beyond.z, 2) },
                                straight = Utils.DistanceXZ(post, beyond),
                                walked = LengthXZ(path),
                                reachable = true,
                                crossed,
                                path = path.Select(q => new[] { Math.Round(q.x, 2), Math.Round(q.z, 2) }).ToList(),
                                tried,
                            };
                            return true;
                        }
                    }
                    // When no box yields a usable path, the report lists the post and every
                    // attempt made.
                    result = new
                    {
                        found = false,
                        camp = camp.Id,
                        slot,
                        post = new[] { Math.Round(post.x, 2), Math.Round(post.z, 2) },
                        tried,
                    };
                    return true;
                }

                // Turns the local player's PvP on or off.
                case "guard_pvp":
                {
                    // `on` defaults to true. The result reads the PvP state back from the player
                    // after the change.
                    Me.SetPVP((bool?)args["on"] ?? true);
                    result = new { pvp = Me.IsPVPEnabled() };
                    return true;
                }

                // Any other command is left unhandled, with `result` still null.
                default:
                    return false;
            }
        }
    }
}
