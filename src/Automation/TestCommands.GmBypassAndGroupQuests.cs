/*
 * Turns named automation commands with JSON arguments into game and server calls for testing GM
 * bypass and group quests, and returns each answer as an anonymous object. TryHandleGmBypass
 * returns false for a command it does not know and leaves result null. TryHandleGroupQuests hands
 * any command it does not match to TryHandleCapitalProjects, so both handlers belong in one
 * dispatch chain. Most missing arguments fall back to defaults through nullable casts. The helpers
 * at the end turn pathfinding output and raycasts into path lengths, distances from a path and
 * line-of-sight answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        static bool TryHandleGmBypass(string cmd, JObject args, out object result)
        {
            // The out parameter must be set on every path; null is what a non-matching command
            // leaves behind.
            result = null;
            switch (cmd)
            {
                case "gmbypass_server":
                {
                    // Authority probe for /gm bypass testing.
                    string who = (string)args["name"];
                    // A peer of 0 means the name is not in the world. The owner and admin checks
                    // go through inWorld, so they never run with peer 0. ownerName and forName are
                    // checked by name alone and are evaluated even for offline names.
                    long peer = CharacterServer.PeerOf(who);
                    bool local = GmBypass.Enabled;
                    bool on = GmServer.Enabled;
                    bool inWorld = peer != 0L;
                    bool ownerPeer = inWorld && CharacterServer.IsGmPeer(peer);
                    bool ownerName = CharacterServer.IsGmName(who);
                    bool admin = inWorld && RealmRules.IsAdmin(CharacterServer.AccountOf(peer));
                    result = new
                    {
                        local, on, inWorld, ownerPeer, ownerName, admin,
                        forPeer = GmBypass.ForPeer(peer, true),
                        forName = GmBypass.ForName(who),
                        counts = GmBypass.Counts
                    };
                    return true;
                }
                case "gmbypass_set":
                    // A missing or null on argument enables the bypass; only an explicit false
                    // disables it.
                    GmBypass.SetEnabledForTest(((bool?)args["on"]) ?? true);
                    result = new { enabled = GmBypass.Enabled };
                    return true;
                case "gmbypass_reset":
                    GmBypass.ResetNotesForTest();
                    result = new { ok = true };
                    return true;
                case "gmbypass_probe":
                {
                    // Raw ward math for /gm ward: who, where, and what it'd say.
                    string who = (string)args["name"];
                    long peer = CharacterServer.PeerOf(who);
                    // Unlike gmbypass_server, this probe needs a live peer and throws for a name
                    // that is not in the world.
                    if (peer == 0) throw new ArgumentException("not in the world");
                    // Only x and z come from the arguments; the height is fixed at zero for the
                    // ward check.
                    var pos = new Vector3((float)args["x"], 0f, (float)args["z"]);
                    // perm is read as an integer and cast to WardPerm, with Build as the default.
                    // Both the soft and the strict check use the same peer, position and
                    // permission, so their answers can be compared directly.
                    WardPerm perm = args["perm"] != null ? (WardPerm)(int)args["perm"] : WardPerm.Build;
                    result = new
                    {
                        softAllowed = TerritoryServer.AllowedFor(peer, pos, perm),
                        strictAllowed = TerritoryServer.AllowedForStrict(peer, pos, perm)
                    };
                    return true;
                }
                case "gmbypass_ward_on":
                {
                    // Does writing enabled=true into a ward read back as true?
                    var zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]));
                    if (zdo == null) throw new ArgumentException("no such object");
                    // The value is written and then read back from the same object, so readsTrue
                    // reports whether the write took effect; the false default is only used if the
                    // key reads as absent.
                    zdo.Set(ZDOVars.s_enabled, true);
                    result = new { readsTrue = zdo.GetBool(ZDOVars.s_enabled, false) };
                    return true;
                }
                case "gmbypass_client":
                {
                    var me = Me;
                    // An explicit x/z point replaces the local player's position, and its height
                    // is zero. Without x, the player's real position is used, height included.
                    Vector3 p = args["x"] != null
                        ? new Vector3((float)args["x"], 0f, (float)args["z"])
                        : me.transform.position;
                    string why;
                    var nb    = CampNoBuild.AreaAt(p);
                    // AllowedHere fills why through its out parameter. nb is null outside any
                    // no-build area, so the nb field is then null.
                    var allow = TerritoryClient.AllowedHere(p, WardPerm.Build, out why);
                    result = new
                    {
                        mine    = GmClient.Mine,
                        on      = GmClient.BypassOn,
                        local   = GmBypass.Local,
                        allowed = allow,
                        why,
                        nb      = nb?.Name
                    };
                    return true;
                }
            }
            return false;
        }

        // Group quests, end to end.
        static bool TryHandleGroupQuests(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "grq_state":
                {
                    // Bar text, milestone claim status and title as data.
                    if (((bool?)args["refresh"]) == true) GroupQuestClient.Request("state", "");
                    var p = Player.m_localPlayer;
                    // Passing track toggles that entry's tracking as a side effect, so repeating
                    // the same call flips it back. The toggle's return value is reported as track.
                    var trk = args["track"] != null
                        ? GroupQuestClient.ToggleTracked(p, (string)args["track"]) : null;
                    // Without a local player, nm is null, and the achievement, active-buff and
                    // title-based fields become null. gold becomes 0 and note becomes an empty
                    // string.
                    string nm = p != null ? p.GetPlayerName() : null;
                    result = new
                    {
                        state = GroupQuestClient.State,
                        version = GroupQuestClient.Version,
                        xpFactor = GroupQuestClient.XpFactor(),
                        xpPct = GroupQuestClient.BuffPct("xp"),
                        gatherPct = GroupQuestClient.BuffPct("gather"),
                        activeBuffs = p == null ? null : new[] { "xp", "gather" }
                            .Where(k => GroupQuestClient.BuffLeft(k) > 0)
                            .ToArray(),
                        title = GroupQuestClient.TitleOf(nm),
                        titledName = nm != null ? Honor.TitledName(nm) : null,
                        rewards = GroupQuestClient.Rewards.ToArray(),
                        log = GroupQuestClient.Log.ToArray(),
                        extra = GroupQuestClient.Extra,
                        deltas = GroupQuestClient.Deltas,
                        tracker = GroupQuestClient.TrackerText(),
                        hasTracked = GroupQuestClient.HasTracked,
                        tracked = GroupQuestClient.Tracked(p).ToArray(),
                        track = trk,
                        note = p != null && p.m_customData.TryGetValue("ValheimMMO.GroupQuestRewards", out var note) ? note : "",
                        achievements = p == null ? null : new
                        {
                            guild = Achievements.Counter(p, "guildquests"),
                            realmQuests = Achievements.Counter(p, "realmquests"),
                            top = Achievements.Counter(p, "realmtop"),
                            titles = new[] { "grq_guild_1", "grq_guild_10", "grq_realm_1", "grq_realm_top" }
                                .Where(id => Achievements.IsEarned(p, id))
                                .ToArray()
                        },
                        gold = p != null ? Gold.Get(p) : 0L
                    };
                    return true;
                }
                case "grq_gather":
                {
                    // OnGathered over N gathers of one kind; returns the
                    // credits earned and the gather buff.
                    var pl = Me;
                    int before = GroupQuestClient.Extra;
                    // tries is clamped to 1..500; for example, 0 becomes 1 and 1000 becomes 500.
                    // The prefab defaults to Wood and the stack to 1.
                    int n = Mathf.Clamp((int?)args["tries"] ?? 1, 1, 500);
                    for (int i = 0; i < n; i++)
                        GroupQuestClient.OnGathered(pl, (string)args["prefab"] ?? "Wood", (int?)args["stack"] ?? 1);
                    // extra is reported as the difference from before the loop, so credits earned
                    // by earlier calls are left out.
                    result = new { extra = GroupQuestClient.Extra - before, gatherPct = GroupQuestClient.BuffPct("gather") };
                    return true;
                }
                case "grq_server":
                {
                    // Server-side read (no peer).
                    result = GroupQuestServer.Status((string)args["name"]) ?? (object)new { error = "not running" };
                    return true;
                }
                case "grq_week":
                {
                    // /gq week <n>: move the board a week (0 = live board)
                    // and report the week and its realm quests.
                    GroupQuestServer.SetWeekOffset((int?)args["offset"] ?? 0);
                    result = new
                    {
                        week = GroupQuestServer.WeekKey,
                        end = GroupQuestServer.WeekEnd,
                        realm = GroupQuestServer.Store?.Realm.Select(q => q.Id).ToArray()
                    };
                    return true;
                }
                case "grq_force":
                {
                    // /gq add: set a guild's board entry from a pool of ids.
                    var pool = (args["ids"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
                    var err = GroupQuestServer.ForceSet((string)args["guild"] ?? "", pool,
                        (long?)args["goal"] ?? 0L);
                    result = new { error = err };
                    return true;
                }
                case "grq_contribute":
                {
                    // Directly scored contribution for a group of names; an
                    // optional x/z places it on the map.
                    var names = (args["names"] as JArray)?.Select(t => (string)t).ToList()
                        ?? new List<string> { (string)args["name"] };
                    Vector3? cell = args["x"] != null
                        ? new Vector3((float)args["x"], 0f, (float)args["z"]) : (Vector3?)null;
                    // With a world generator, the point's height is snapped to the terrain height
                    // at x/z. Otherwise it stays at zero, and without x there is no cell at all.
                    if (cell != null && WorldGenerator.instance != null)
                        cell = new Vector3(cell.Value.x, WorldGenerator.instance.GetHeight(cell.Value.x, cell.Value.z), cell.Value.z);
                    // names is the names array, or else a one-element list holding name. kind
                    // defaults to kill, target to an empty string and amount to 1. The value
                    // ContributeGroup returns is reported as scored.
                    long scored = GroupQuestServer.ContributeGroup(names,
                        (string)args["kind"] ?? "kill", (string)args["target"] ?? "",
                        (long?)args["amount"] ?? 1L, cell, "bridge");
                    result = new { scored };
                    return true;
                }
                case "grq_kill":
                {
                    // Killed end to end for the named player's peer: a
                    // Level-5 Greydwarf by default at an optional x/z; reports
                    // realm progress before and after.
                    long peer = ServerPlayers.PeerOf((string)args["name"] ?? "");
                    // A missing x or z falls back to 0, and the kill height is fixed at 30.
                    float kx = (float?)args["x"] ?? 0f, kz = (float?)args["z"] ?? 0f;
                    var info = new KillInfo { Prefab = (string)args["prefab"] ?? "Greydwarf", Name = "", Level = 5,
                        Position = new Vector3(kx, 30f, kz) };
                    info.Cheated = (bool?)args["cheated"] ?? false;
                    // Realm progress is summed over all realm quests before and after the kill, so
                    // realm minus realmBefore is this kill's effect. Both sums are 0 when there is
                    // no Store. The guild field carries the peer id.
                    long realmBefore = GroupQuestServer.Store?.Realm.Sum(q => q.Progress) ?? 0L;
                    GroupQuestServer.Killed(info, peer, ZDOID.None, 0L, true);
                    result = new
                    {
                        guild = peer,
                        realmBefore,
                        realm = GroupQuestServer.Store?.Realm.Sum(q => q.Progress) ?? 0L
                    };
                    return true;
                }
                case "grq_hold":
                {
                    // Add a name to or remove it from the held set.
                    string hn = (string)args["name"];
                    // A missing on argument adds the name; only an explicit false removes it.
                    if ((bool?)args["on"] ?? true) GroupQuestServer.Held.Add(hn);
                    else GroupQuestServer.Held.Remove(hn);
                    result = new { held = GroupQuestServer.Held.ToArray() };
                    return true;
                }
                case "grq_caps":
                {
                    // Cap testing: clear, set a kind's cap, or reset one.
                    if ((bool?)args["clear"] == true) GroupQuestServer.TestCaps.Clear();
                    if (args["kind"] != null && args["cap"] != null)
                        GroupQuestServer.TestCaps[(string)args["kind"]] = (int)args["cap"];
                    if (args["reset"] != null) GroupQuestServer.ResetCaps((string)args["reset"]);
                    result = new { caps = GroupQuestServer.TestCaps };
                    return true;
                }
                case "grq_snapshot":
                    GroupQuestServer.Snapshot(); result = new { ok = true }; return true;
                case "grq_restore":
                    result = new { ok = GroupQuestServer.Restore() }; return true;
                case "grq_push":
                    GroupQuestServer.PushNow(); result = new { ok = true }; return true;
            }
            // Commands not matched here go on to the capital-project handler, which decides the
            // final true or false.
            return TryHandleCapitalProjects(cmd, args, out result);
        }

        // --- Navigation -------------------------------------------------------
        // Read-only path queries: null when there is no path of at least two
        // points.

        static List<Vector3> NavPath(Vector3 from, Vector3 to)
        {
            // There is no path when no pathfinding instance exists yet.
            if (Pathfinding.instance == null) return null;
            var path = new List<Vector3>();
            bool ok = Pathfinding.instance.GetPath(from, to, path, Pathfinding.AgentType.Humanoid, true, true, false);
            // A result with fewer than two points counts as no path, so callers can take two or
            // more points for granted.
            return ok && path.Count >= 2 ? path : null;
        }

        static float LengthXZ(List<Vector3> pts)
        {
            float d = 0f;
            // Only horizontal distance is summed. For (0,0,0), (3,5,4), (3,0,10), the XZ gaps are
            // 5 and 6, giving 11. Lists of zero or one point give 0.
            for (int i = 1; i < pts.Count; i++) d += Utils.DistanceXZ(pts[i], pts[i - 1]);
            return d;
        }

        /// <summary>
        /// Gives the shortest horizontal distance from q to the polyline by projecting q onto each
        /// segment and keeping the smallest gap.
        /// </summary>
        static float OffLine(List<Vector3> line, Vector3 q)
        {
            float best = float.MaxValue;
            var p = new Vector2(q.x, q.z);
            for (int i = 1; i < line.Count; i++)
            {
                var a = new Vector2(line[i - 1].x, line[i - 1].z);
                var seg = new Vector2(line[i].x, line[i].z) - a;
                // t is clamped to 0..1 so the nearest point stays on the segment. For the segment
                // (0,0)-(10,0) and q at (4,3), t is 0.4 and the distance is 3. A near-zero-length
                // segment falls back to its start point.
                float t = seg.sqrMagnitude > 1e-4f ? Mathf.Clamp01(Vector2.Dot(p - a, seg) / seg.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (a + seg * t - p).magnitude);
            }
            // With fewer than two points the loop never runs, so 0 is returned instead of
            // float.MaxValue.
            return line.Count < 2 ? 0f : best;
        }

        // Eye-to-eye cast over the view-blocking layers: true when nothing
        // blocks the line from the post to the spot.
        static bool OpenLine(Vector3 post, Vector3 spot)
        {
            // The layer mask is built on first use and cached, with 0 meaning "not yet built".
            if (_guardViewBlock == 0)
                _guardViewBlock = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            // The ray starts 1.6 above the post and aims 1 above the spot, roughly eye to body
            // height.
            Vector3 eye = post + Vector3.up * 1.6f;
            Vector3 d = (spot + Vector3.up) - eye;
            // The ray length equals the distance to the target, so hits beyond the spot do not
            // count as blocking.
            return !Physics.Raycast(eye, d.normalized, d.magnitude, _guardViewBlock);
        }
    }
}
