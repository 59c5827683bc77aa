using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server {

// Removes world objects carrying our mod's own tags whose owner no longer knows them: event creatures and rifts, boss
// props, raid creatures, bandit and quest guards. A crash at the wrong moment can leave them stranded in the world.
// The census runs once at start and then every few minutes (30 by default), in slices, destroying at most 5000 per pass.
// Membership is decided per ZDO from its own tags (the prefab candidate set only rejects most objects with one integer
// test), and the destructive step names its reason in the log. Objects with a creator or a tamed flag are kept.
public static class OrphanCleanup {
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<float> _minutes;
    private static readonly List<KeyValuePair<ZDOID, string>> Kill = new List<KeyValuePair<ZDOID, string>>();
    private static HashSet<ZDOID> _suspects = new HashSet<ZDOID>();
    private static HashSet<ZDOID> _seen = new HashSet<ZDOID>();
    private static float _readyAt = -1f;

    public static void Bind(ConfigFile config) {
        _enabled = ServerConfig.Bind(config, "Server", "OrphanCleanup", true,
            "The server removes leftovers of the mod's own systems (event creatures and rifts, boss props, raid creatures, bandit and quest guards whose owner no longer knows them) once at start and then slowly. Never player builds or vanilla objects");
        _minutes = ServerConfig.Bind(config, "Server", "OrphanCleanupMinutes", 30f,
            "Minutes between the passes after the one at start; 0 = only at start");
    }

    public static bool IsCandidate(int prefab) { return _candidates != null && _candidates.Contains(prefab); }

    // The prefabs that may carry one of our tags; the tag's value decides which system owns an object and whether its
    // owner still knows it.
    private static HashSet<int> _candidates, _propPrefabs;

    public static void Prepare() {
        // Runs once. Before the scene exists it does nothing, and with no candidates nothing is
        // removed.
        if (_candidates != null || ZNetScene.instance == null) return;
        _candidates = new HashSet<int>();
        _propPrefabs = new HashSet<int> {
            "MMO_NornStone".GetStableHashCode(),
            "MMO_FallenBody".GetStableHashCode(),
            "MMO_WorldRift".GetStableHashCode(),
        };
        // Every creature prefab other than the player, plus the props.
        foreach (var p in ZNetScene.instance.m_prefabs)
            if (p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null)
                _candidates.Add(p.name.GetStableHashCode());
        // The props carry no Character, so they are added by name.
        foreach (var h in _propPrefabs) _candidates.Add(h);
    }

    // Which of our systems owns this object, whether that system still knows it, and what to call it in the log.
    public static string Inspect(ZDO z, out bool orphan, out string detail) {
        orphan = false; detail = null;
        // Before Prepare nothing is a candidate.
        if (_candidates == null || !_candidates.Contains(z.GetPrefab())) return null;

        string value = z.GetString("ValheimMMO.WorldEvent", "");
        // The first tag found decides the owning system, so each object is judged by one system
        // only.
        if (value.Length > 0) { orphan = Guarded(z) && !WorldEvents.WorldEventServer.Knows(z.m_uid); detail = value; return "worldevent"; }

        value = z.GetString("ValheimMMO.MechProp", "");
        if (value.Length > 0) {
            // A stand-in goes whether claimed or not; a real arena object only when unclaimed.
            bool standIn = value.StartsWith("standin|", System.StringComparison.Ordinal);
            orphan = (standIn || Guarded(z)) && !World.BossMechanics.KnowsProp(z.m_uid, value);
            detail = value;
            return "mechprop";
        }

        value = z.GetString("ValheimMMO.RaidMob", "");
        if (value.Length > 0) {
            var parts = value.Split('|');
            // The tag reads "name|day". With a missing or unparsable day the object counts as
            // orphaned, provided it is unclaimed.
            int day; orphan = Guarded(z) && (parts.Length < 2 || !int.TryParse(parts[1], out day) || !Raids.RaidServer.CopyLive(parts[0], day)); detail = value; return "raid";
        }
        value = z.GetString("ValheimMMO.BanditCamp", "");
        if (value.Length > 0) { orphan = Guarded(z) && Humans.BanditCamps.IsOrphan(z.m_uid, value); detail = value; return "bandit"; }
        value = z.GetString("ValheimMMO.QuestGuard", "");
        if (value.Length > 0) { orphan = Guarded(z) && Quests.QuestGuards.IsOrphan(z.m_uid, value); detail = value; return "guard"; }
        // The extra guards an active quest summons on the approaches to its camp.
        value = z.GetString("ValheimMMO.Approach", "");
        if (value.Length > 0) { orphan = Guarded(z) && World.ApproachElites.IsOrphan(z.m_uid, value); detail = value; return "approach"; }
        value = z.GetString("ValheimMMO.CampGuard", "");
        if (value.Length > 0) { orphan = Guarded(z) && World.GuardServer.IsOrphan(z.m_uid, value); detail = value; return "campguard"; }
        // Objects tied to a quest run that is no longer known.
        value = z.GetString("ValheimMMO.QuestRun", "");
        if (value.Length > 0) {
            orphan = Guarded(z) && !Quests.QuestRuns.Knows(z.m_uid);
            detail = value; return "questrun";
        }
        value = z.GetString("ValheimMMO.OceanFind", "");
        if (value.Length > 0) { orphan = Guarded(z) && Sailing.OceanFindServer.IsOrphan(z.m_uid, value); detail = value; return "oceanfind"; }
        return null;
    }

    // Only objects without a creator that nobody has tamed are ours to remove.
    private static bool Guarded(ZDO z) {
        return z.GetLong(ZDOVars.s_creator, 0L) == 0L && !z.GetBool(ZDOVars.s_tamed, false);
    }

    public static int TotalRemoved { get; private set; }
    public static int Passes { get; private set; }

    private static float _nextPass;
    private static ZdoWalker _walk;
    private static bool _firstDone, _firstPass;
    private static long _scanned;

    // Seconds to wait after the server is ready before the first pass.
    private const float StartDelay = 90f;

    private const double NormalBudgetMs = 1.0;
    private static double BudgetMs { get { return IdleMaintenance.Budget(NormalBudgetMs); } }
    /// <summary>
    /// At 60 per tick a full list of 5000 takes 84 ticks to destroy.
    /// </summary>
    private const int MaxPerPass = 5000, DestroyPerFrame = 60;

    public static void Tick() {
        // A request from the router is served whatever the automatic pass is doing.
        if (_now != null) StepNow();
        if (_enabled == null || !_enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
        if (_walk != null) { Step(); return; }
        // A new pass waits until the previous pass's removals have drained.
        if (Kill.Count > 0) { DestroySome(); return; }
        // The first server tick only stamps the ready time; the start delay counts from here.
        if (_readyAt < 0f) { _readyAt = Time.realtimeSinceStartup; return; }
        if (Time.realtimeSinceStartup < _nextPass) return;
        if (!_firstDone && Time.realtimeSinceStartup - _readyAt < StartDelay) return;
        if (ZdoCensus.Running) return; // the walk is not re-entrant; the next tick gets in
        Begin(!_firstDone);
    }

    public static void PullForward(float minSecondsSinceLast) {
        // Never during a walk, nor before the first pass, which keeps its own start delay.
        if (_walk != null || !_firstDone) return;
        float per = _minutes != null ? _minutes.Value : 30f;
        if (per <= 0) return;
        // The time the last pass finished, worked back from the schedule. With 30 minutes and
        // _nextPass at 2000 s it gives 200 s; at 900 s and minSecondsSinceLast 600 the pass is
        // moved to the next tick.
        float last = _nextPass - per * 60f;
        if (Time.realtimeSinceStartup - last >= minSecondsSinceLast) _nextPass = 0f;
    }

    private static void Begin(bool first) {
        Prepare();
        _firstPass = first;
        _walk = new ZdoWalker();
        _seen = new HashSet<ZDOID>();
        _scanned = 0;
        Kill.Clear();
    }

    private static void Step() {
        var sw = Stopwatch.StartNew();
        bool done = _walk.Step(BudgetMs, Check);
        ServerPerf.Add("orphanCleanup", sw);
        if (!done) return;
        _scanned = _walk.Visited;
        Finish(_walk);
    }

    private static void Check(ZDO z) {
        var what = Inspect(z, out bool orphan, out string detail);
        if (what == null || !orphan) return;
        // After the first pass an object goes only once it was seen orphaned in the previous pass as well.
        if (!_firstPass && !_suspects.Contains(z.m_uid)) { _seen.Add(z.m_uid); return; }
        if (Kill.Count < MaxPerPass) Kill.Add(new KeyValuePair<ZDOID, string>(z.m_uid, what + " " + detail));
        // Recorded even when Kill is full, so the overflow beyond MaxPerPass is already confirmed
        // and goes in the next pass.
        _seen.Add(z.m_uid);
    }

    private static void Finish(ZdoWalker w) {
        _walk = null;
        Passes++;
        // This pass's orphans become the set the next pass confirms against. Anything no longer
        // orphaned drops out.
        _suspects = _seen;
        _seen = new HashSet<ZDOID>();
        _firstDone = true;
        float per = _minutes != null ? _minutes.Value : 30f;
        // With 0 minutes the pass never comes again, so only the pass at start runs.
        _nextPass = per > 0 ? Time.realtimeSinceStartup + per * 60f : float.MaxValue;
        LastPass = $"{System.DateTime.UtcNow:u}: {w.Visited} objects in {w.TotalMs:0} ms over {w.Frames} slices (longest {w.MaxSliceMs:0.0} ms), {Kill.Count} to remove, {_suspects.Count} seen orphaned";
        if (Kill.Count >= MaxPerPass) Plugin.Log.LogWarning($"Orphan cleanup: {MaxPerPass} or more leftovers in one pass; removed the first {MaxPerPass}, the rest next pass");
    }

    /// <summary>
    /// Counts only removals by the automatic pass. Admin runs add to TotalRemoved alone.
    /// </summary>
    private static readonly Dictionary<string, int> RemovedBy = new Dictionary<string, int>();

    private static void DestroySome() {
        int budget = DestroyPerFrame;
        var count = new Dictionary<string, int>();
        while (Kill.Count > 0 && budget-- > 0) {
            // Taken from the end so removal does not shift the list; objects go in reverse scan
            // order.
            var v = Kill[Kill.Count - 1]; Kill.RemoveAt(Kill.Count - 1);
            // The ZDO may have gone since the scan. Such an entry is dropped and not counted.
            if (!Remove(v.Key)) continue;
            TotalRemoved++;
            // The system name never holds a space, so the text before the first space is the key,
            // whatever the detail holds.
            var what = v.Value.Substring(0, v.Value.IndexOf(' '));
            count.TryGetValue(what, out int n); count[what] = n + 1;
            RemovedBy.TryGetValue(what, out int m); RemovedBy[what] = m + 1;
        }
        if (count.Count > 0) Plugin.Log.LogInfo("Orphan cleanup: removed " + string.Join(", ", count.Select(kv => $"{kv.Value} {kv.Key}")) + (Kill.Count > 0 ? $" ({Kill.Count} to go)" : ""));
    }

    // Destroys through the loaded instance when there is one, claiming it first; otherwise the ZDO itself is taken
    // over and destroyed.
    private static bool Remove(ZDOID id) {
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null) return false;
        var nv = ZNetScene.instance.FindInstance(zdo);
        // Claimed first so this server owns the object when its instance is destroyed.
        if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(nv.gameObject); return true; }
        // Taken over so this server may destroy a ZDO that has no loaded instance.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
        return true;
    }

    // ------- Run it now, from the router -------
    // The same membership rule as the pass, on demand and with the list back, walked in slices over later frames.
    // It is not the automatic pass, so that one's schedule stays where it was.
    private sealed class NowRun {
        public ZdoWalker Walk;
        public bool DryRun;
        public int Removed;
        public float StartedAt;
        public readonly List<object> Found = new List<object>();
        public readonly List<KeyValuePair<ZDOID, string>> Kill = new List<KeyValuePair<ZDOID, string>>();
        public readonly List<KeyValuePair<System.Action<object>, float>> Waiters = new List<KeyValuePair<System.Action<object>, float>>();
    }
    private static NowRun _now;
    private const float NowWaitSeconds = 25f;

    public static void RequestRun(bool dryRun, System.Action<object> ok) {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) { ok(new { error = "the world is not loaded yet" }); return; }
        // Only the first request starts a run and sets its dry-run mode. Later callers join it in
        // that mode.
        if (_now == null) {
            Prepare();
            _now = new NowRun { Walk = new ZdoWalker(), DryRun = dryRun, StartedAt = Time.realtimeSinceStartup };
        }
        // A request while a run is in flight joins it; each caller gets the result, or the progress once its wait runs out.
        _now.Waiters.Add(new KeyValuePair<System.Action<object>, float>(ok, Time.realtimeSinceStartup + NowWaitSeconds));
    }

    private static void StepNow() {
        var n = _now;
        // The world going away mid walk leaves it nothing to complete.
        if (ZDOMan.instance == null || ZNetScene.instance == null) { _now = null; foreach (var w in n.Waiters) w.Key(new { error = "the world went away" }); return; }
        if (!n.Walk.Done) {
            var sw = Stopwatch.StartNew();
            n.Walk.Step(BudgetMs, z => {
                var what = Inspect(z, out bool orphan, out string detail);
                // Found is capped at 5000, and Kill grows only alongside it, so one run removes at
                // most that many.
                if (what == null || !orphan || n.Found.Count >= MaxPerPass) return;
                n.Found.Add(new { id = z.m_uid.ToString(), what, detail, prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name });
                n.Kill.Add(new KeyValuePair<ZDOID, string>(z.m_uid, what + " " + detail));
            });
            ServerPerf.Add("orphanCleanup", sw);
        } else if (!n.DryRun && n.Kill.Count > 0) {
            for (int i = 0; i < DestroyPerFrame && n.Kill.Count > 0; i++) {
                var v = n.Kill[n.Kill.Count - 1]; n.Kill.RemoveAt(n.Kill.Count - 1);
                if (Remove(v.Key)) { n.Removed++; TotalRemoved++; }
            }
        } else {
            // Cleared before the callbacks, so a callback that asks again starts a fresh run.
            _now = null;
            object done = new { done = true, scanned = n.Walk.Visited, walkMs = System.Math.Round(n.Walk.TotalMs, 1), slices = n.Walk.Frames, longestSliceMs = System.Math.Round(n.Walk.MaxSliceMs, 2), callSeconds = System.Math.Round(Time.realtimeSinceStartup - n.StartedAt, 1), dryRun = n.DryRun, found = n.Found.ToArray(), removed = n.Removed };
            if (n.Removed > 0) Plugin.Log.LogInfo($"Orphan cleanup (Admin API): removed {n.Removed}");
            foreach (var w in n.Waiters) w.Key(done);
            return;
        }
        // Whoever has waited out their window gets the progress instead of nothing; the run goes on.
        var now = Time.realtimeSinceStartup;
        // Walked backwards because entries are removed. A caller that gets progress here is
        // dropped and receives no final result.
        for (int i = n.Waiters.Count - 1; i >= 0; i--) if (now > n.Waiters[i].Value) { n.Waiters[i].Key(new { done = false, inProgress = true, progress = Mathf.Round(n.Walk.Progress * 100f), dryRun = n.DryRun, found = n.Found.Count, removed = n.Removed, hint = "the pass continues; ask again with run: true for the result" }); n.Waiters.RemoveAt(i); }
    }

    public static object RunNow(bool dryRun) {
        Prepare();
        var kill = new List<KeyValuePair<ZDOID, string>>();
        var w = new ZdoWalker();
        var found = new List<object>();
        var sw = Stopwatch.StartNew();
        // With an unlimited budget the whole walk happens in this one call.
        w.Step(double.MaxValue, z => {
            var what = Inspect(z, out bool orphan, out string detail);
            if (what == null || !orphan || found.Count >= MaxPerPass) return;
            found.Add(new { id = z.m_uid.ToString(), what, detail, prefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name });
            kill.Add(new KeyValuePair<ZDOID, string>(z.m_uid, what + " " + detail));
        });
        int removed = 0;
        if (!dryRun) {
            // All removals happen at once, without the per-tick limit.
            foreach (var v in kill) if (Remove(v.Key)) removed++;
            TotalRemoved += removed;
        }
        kill.Clear();
        return new { scanned = w.Visited, walkMs = System.Math.Round(sw.Elapsed.TotalMilliseconds, 1), dryRun, found = found.ToArray(), removed };
    }

    // The cleanup's settings, counters and current state.
    public static object Status() {
        return new {
            enabled = _enabled != null && _enabled.Value,
            minutesBetween = _minutes != null ? _minutes.Value : 0f,
            passes = Passes, totalRemoved = TotalRemoved, removedBy = RemovedBy,
            inProgress = _walk != null, scheduled = Kill.Count, lastPass = LastPass,
            nowBusy = _now != null,
        };
    }

    public static string LastPass = "none yet";
}
}
