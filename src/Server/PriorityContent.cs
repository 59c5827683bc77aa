/*
 * Two static helpers for the dedicated server. PriorityContent decides whether a ZDO counts as
 * priority content by its height, its prefab hash and the presence of tagged string or int values;
 * the boss half of that test stays empty until Warm fills it from the prefab list. Prof times
 * named systems into a ring of 64 ten-second slices, holding per-slice counters and a latency
 * histogram for each. FrameTick drives it: it records the frame, samples process gauges once a
 * second, rolls to the next slice and throttles log output. Aggregate sums the newest slices for
 * Snapshot and the over-budget log.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ValheimMMO.Automation;
using ValheimMMO.Sailing;
using ValheimMMO.Pets;
using ValheimMMO.Core;
namespace ValheimMMO.Server {
// The owner predicate the schedulers consult: a priority object (a boss, an event or
// camp member, a quest guard, a trader, a mech prop, a tame, an ocean find, anything in
// an interior) is one whose cell ordinary objects must not be placed in.
public static class PriorityContent {
    /// <summary>
    /// When this entry is null or false, every Is overload returns false, so nothing counts as
    /// priority content.
    /// </summary>
    public static ConfigEntry<bool> Enabled;

    private static readonly int EventTag = "ValheimMMO.WorldEvent".GetStableHashCode(); // WorldEvent
    private static readonly int CampTag = "ValheimMMO.BanditCamp".GetStableHashCode();
    private static readonly int GuardTag = "ValheimMMO.QuestGuard".GetStableHashCode();
    private static readonly int CampGuardTag = "ValheimMMO.CampGuard".GetStableHashCode();
    private static readonly int TraderTag = "ValheimMMO.Trader".GetStableHashCode();
    private static readonly int PropTag = "ValheimMMO.MechProp".GetStableHashCode();
    private static readonly int RunTag = "ValheimMMO.D5.Run".GetStableHashCode();
    private static readonly int RaidTag = "ValheimMMO.RaidMob".GetStableHashCode();
    private static readonly int OceanTag = "ValheimMMO.OceanFind".GetStableHashCode();
    /// <summary>
    /// Taken from PetServer rather than hashed here; like the other string tags, Is checks it with
    /// GetString, so a ZDO with a non-empty value under this key counts as a tame.
    /// </summary>
    private static readonly int TameTag = PetServer.TamerKey;
    private static readonly int QuestRunTag = "ValheimMMO.QuestRun".GetStableHashCode();

    // Anything above this height is in an interior, unless it is a basement.
    private const float InteriorHeight = 1000f;
    // Prefabs whose Character is flagged m_boss, warmed from the ZNetScene prefab list.
    private static volatile HashSet<int> _bosses;

    /// <summary>
    /// Cheaper variant for callers that already know whether the object is a creature. A
    /// non-creature passes only on interior height, a mech-prop tag, the rift prefab or the
    /// ocean-find prefab; a creature goes through the full check in Is(ZDO).
    /// </summary>
    public static bool Is(ZDO z, bool creature) {
        if (Enabled == null || !Enabled.Value || z == null) return false;
        if (Interior(z.GetPosition().y)) return true;
        if (!creature)
            return z.GetString(PropTag, "").Length > 0
                || z.GetPrefab() == RiftHash
                || z.GetPrefab() == ValheimMMO.Sailing.OceanFinds.PrefabHash;
        return Is(z);
    }

    private static readonly int RiftHash = "MMO_WorldRift".GetStableHashCode(); // WorldRift
    /// <summary>
    /// Example: y = 1200 counts as interior unless Building.Basements.IsBasement(1200) is true; y =
    /// 1000 exactly never counts, because the test is strictly greater.
    /// </summary>
    private static bool Interior(float y) { return y > InteriorHeight && !Building.Basements.IsBasement(y); }

    /// <summary>
    /// A ZDO counts when any single test holds: interior height, a boss prefab, a non-zero run int,
    /// or a non-empty string under any of the other tags. The tests short-circuit, so the cheap
    /// position check runs first.
    /// </summary>
    public static bool Is(ZDO z) {
        if (Enabled == null || !Enabled.Value || z == null) return false;
        if (Interior(z.GetPosition().y)) return true;
        // Returns false for every prefab until Warm has run, so before then bosses are caught only
        // by their tags or height.
        if (BossPrefab(z.GetPrefab())) return true;
        return z.GetString(EventTag, "").Length > 0
            || z.GetString(CampTag, "").Length > 0
            || z.GetString(GuardTag, "").Length > 0
            || z.GetString(PropTag, "").Length > 0
            || z.GetInt(RunTag, 0) != 0
            || z.GetString(RaidTag, "").Length > 0
            || z.GetString(TameTag, "").Length > 0
            || z.GetString(CampGuardTag, "").Length > 0
            || z.GetString(TraderTag, "").Length > 0
            || z.GetString(QuestRunTag, "").Length > 0
            || z.GetString(OceanTag, "").Length > 0;
    }

    /// <summary>
    /// Reads the volatile field once into a local so the null check and the lookup use the same
    /// set.
    /// </summary>
    private static bool BossPrefab(int hash) { var b = _bosses; return b != null && b.Contains(hash); }

    /// <summary>
    /// Builds the boss set at most once. The set is filled in full before it is assigned to
    /// _bosses, so a reader sees either null or the complete set.
    /// </summary>
    public static void Warm() {
        // Bails out while the scene or its prefab list is missing or empty, so an early call
        // leaves _bosses null and a later call can still fill it.
        if (_bosses != null || ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null || ZNetScene.instance.m_prefabs.Count == 0) return;
        var b = new HashSet<int>();
        foreach (var prefab in ZNetScene.instance.m_prefabs) {
            var c = prefab != null ? prefab.GetComponent<Character>() : null;
            if (c != null && c.m_boss) b.Add(prefab.name.GetStableHashCode());
        }
        _bosses = b;
    }

    // The predicate for a scheduler that already holds the component.
    public static bool Is(UnityEngine.Component c) {
        // A component without a ZNetView, or with an invalid one, is never priority content.
        var view = c != null ? c.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && Is(view.GetZDO());
    }
}

// The per-system profiler of the dedicated server: calls, total, max and p95 per system
// in 10 s slices, plus process gauges (GC collections, allocation, ZDOs, instances,
// peers, send/receive rates), aggregated over the last minute and ten minutes.
public static class Prof {
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> HotPatches;
    public static ConfigEntry<float> SlowMs;
    public static ConfigEntry<float> FrameBudgetMs;
    public static ConfigEntry<float> LogEveryMinutes;

    /// <summary>
    /// Copied from Enabled only on a server, so a client never records anything. Every Begin,
    /// Record and FrameTick checks this field first.
    /// </summary>
    public static bool On; // the entire gate: one bool read per call site when off

    /// <summary>
    /// Bucket i ends at 10 µs × 1.3^i. Bucket 50 ends near 5 s (1.3^50 ≈ 4.99e5), and bucket 51 is
    /// the catch-all.
    /// </summary>
    public const int Buckets = 52; // 10 µs .. ~5 s, 1.3 growth
    /// <summary>
    /// Aggregate never reads more than RingSize - 1 slices, which is 630 s, so a window never
    /// includes the slot Roll clears next.
    /// </summary>
    public const int RingSize = 64; // 10 s slices = 10.7 min
    public const double SliceSeconds = 10.0;

    private static readonly double Freq = System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// Must stay below Freq: static fields start in textual order, and MakeBounds reads Freq.
    /// </summary>
    private static readonly long[] Bounds = MakeBounds();
    private static System.Object RegLock = new System.Object();
    private static Dictionary<string, Sys> _byName = new Dictionary<string, Sys>();
    private static Sys[] _all = new Sys[0];
    /// <summary>
    /// Locked on itself and kept apart from _byName, so "perf:" counter systems get registered
    /// through Get only once per name.
    /// </summary>
    private static Dictionary<string, Sys> ByCounter = new Dictionary<string, Sys>();
    private static long[] SliceStart = new long[RingSize];
    /// <summary>
    /// _cur is the slice being written; _filled counts the slices that hold data, capped at
    /// RingSize.
    /// </summary>
    private static int _cur, _filled = 1;
    /// <summary>
    /// Starts at 25 ms and is reset from SlowMs on every FrameTick, so a config change takes effect
    /// on the next frame.
    /// </summary>
    private static long _slowTicks = (long)(0.025 * System.Diagnostics.Stopwatch.Frequency), _lastSlowLog;
    /// <summary>
    /// These calls to Get need RegLock, _byName and _all to be set already, so these fields must
    /// stay below them.
    /// </summary>
    private static Sys FrameSys = Get("frame"), SelfSys = Get("prof.self");
    private static float _hooksAt = -1f;

    /// <summary>
    /// Per-slice gauge sums indexed like the Sys arrays. GSecs counts the one-second samples added
    /// into the others, so Aggregate can turn the sums into averages.
    /// </summary>
    private static long[] GAlloc = new long[RingSize], GSecs = new long[RingSize];
    private static int[] GGc0 = new int[RingSize], GGc1 = new int[RingSize], GGc2 = new int[RingSize];
    private static long[] GZdos = new long[RingSize], GPeers = new long[RingSize];
    private static long[] GSent = new long[RingSize], GRecv = new long[RingSize], GInst = new long[RingSize];
    private static long _lastFrameMem;
    private static int _lastGc0, _lastGc1, _lastGc2;
    private static long _nextSecond;
    private static bool _started;
    private static float _nextLog;
    private static double _nsPerRecord;

    /// <summary>
    /// One timed system. Each array is indexed by slice; Hist holds Buckets counters per slice,
    /// starting at slot × Buckets.
    /// </summary>
    public sealed class Sys {
        public readonly string Name;
        internal readonly long[] Calls = new long[RingSize], Ticks = new long[RingSize], Max = new long[RingSize], Slow = new long[RingSize];
        internal readonly int[] Hist = new int[RingSize * Buckets];
        internal Sys(string name) { Name = name; }
        internal void Clear(int slot) {
            Calls[slot] = Ticks[slot] = Max[slot] = Slow[slot] = 0;
            System.Array.Clear(Hist, slot * Buckets, Buckets);
        }
    }

    /// <summary>
    /// HotPatches is read only by FrameTick before an install, and nothing removes hooks, so
    /// switching it off needs a restart.
    /// </summary>
    public static void Bind(ConfigFile config) {
        Enabled = ServerConfig.Bind(config, "Perf", "Profiler", true, "Per-system profiler on the dedicated server (docs/PROFILER.md): calls, total, max and p95 per system over the last minute and ten minutes, read with the admin command perf_profile. Costs about 0.03 ms of a frame; off records nothing");
        SlowMs = ServerConfig.Bind(config, "Perf", "SlowMs", 25f, "One call of a system longer than this many ms is counted as slow and (at most once every 5 seconds) named in the log, with what it was doing when the system says");
        FrameBudgetMs = ServerConfig.Bind(config, "Perf", "FrameBudgetMs", 50f, "A server frame p95 over this many ms (the status page's Smooth limit) makes the profiler write its top systems to the log");
        LogEveryMinutes = ServerConfig.Bind(config, "Perf", "LogEveryMinutes", 5f, "At most one over-budget line this often (minutes); 0 = never");
        HotPatches = ServerConfig.Bind(config, "Perf", "HotPatches", true, "Also time Valheim's own hot server methods (damage, creature AI, ZDO sync, object creation, spawning) as 'hook:' systems: vanilla plus every patch of this mod on them. Takes effect at the next start");
        // SettingChanged keeps On in step with Enabled at runtime; the IsServer test is applied
        // again, so a client stays off.
        On = Enabled.Value && TestBridge.IsServer;
        Enabled.SettingChanged += (s, e) => On = Enabled.Value && TestBridge.IsServer;
    }

    private static long[] MakeBounds() {
        var b = new long[Buckets];
        double us = 10.0; // 10 µs
        for (int i = 0; i < Buckets; i++) {
            b[i] = (long)(us * 1e-6 * Freq);
            us *= 1.3;
        }
        // The final bound is replaced with long.MaxValue so that BucketOf always finds a bucket,
        // however long a call takes.
        b[Buckets - 1] = long.MaxValue;
        return b;
    }

    /// <summary>
    /// Registration is copy-on-write. Lookups read _byName without locking, and a new name gets a
    /// fresh dictionary and a fresh array that are swapped in under the lock, so any reader or
    /// Aggregate loop sees a complete, unchanging snapshot.
    /// </summary>
    public static Sys Get(string name) {
        Sys s;
        if (_byName.TryGetValue(name, out s)) return s;
        lock (RegLock) {
            // Checked again under the lock so that two threads registering one name create only
            // one Sys.
            if (_byName.TryGetValue(name, out s)) return s;
            s = new Sys(name);
            var d = new Dictionary<string, Sys>(_byName) { [name] = s };
            var arr = new Sys[_all.Length + 1];
            System.Array.Copy(_all, arr, _all.Length);
            arr[arr.Length - 1] = s;
            _all = arr;
            _byName = d;
            return s;
        }
    }

    /// <summary>
    /// Maps a counter name to a system named "perf:" plus that name, creating it through Get on
    /// first use.
    /// </summary>
    internal static Sys ForCounter(string name) { lock (ByCounter) { Sys s; if (!ByCounter.TryGetValue(name, out s)) ByCounter[name] = s = Get("perf:" + name); return s; } }

    public static int SystemCount { get { return _all.Length; } }

    /// <summary>
    /// Dispose calls End, so a using block times its body. The default value has _t == 0, and End
    /// does nothing for it, which is how a scope begun while the profiler was off costs nothing
    /// when closed.
    /// </summary>
    public readonly struct Scope : System.IDisposable {
        private readonly Sys _s;
        private readonly long _t;
        private readonly string _detail;
        internal Scope(Sys s, long t, string detail) { _s = s; _t = t; _detail = detail; }
        public void End() { if (_t != 0) Record(_s, System.Diagnostics.Stopwatch.GetTimestamp() - _t, _detail); }
        public void Dispose() { End(); }
    }

    /// <summary>
    /// Returns default(Scope) while the profiler is off; no timestamp is taken.
    /// </summary>
    public static Scope Begin(Sys s) { return On ? new Scope(s, System.Diagnostics.Stopwatch.GetTimestamp(), null) : default(Scope); }
    public static Scope Begin(Sys s, string detail) { return On ? new Scope(s, System.Diagnostics.Stopwatch.GetTimestamp(), detail) : default(Scope); }
    /// <summary>
    /// Goes through Get on every call while the profiler is on, so the other overloads with a
    /// cached Sys skip a dictionary lookup.
    /// </summary>
    public static Scope Begin(string name) { return On ? new Scope(Get(name), System.Diagnostics.Stopwatch.GetTimestamp(), null) : default(Scope); }

    /// <summary>
    /// Callable from any thread. Every counter is updated with Interlocked, and a negative duration
    /// is clamped to 0 so the sums never go down.
    /// </summary>
    public static void Record(Sys s, long ticks, string detail = null) {
        if (!On || s == null) return;
        if (ticks < 0) ticks = 0;
        // Read once, so all four counters of one call land in the same slice even if Roll moves
        // _cur partway through.
        int slot = _cur;
        System.Threading.Interlocked.Increment(ref s.Calls[slot]);
        System.Threading.Interlocked.Add(ref s.Ticks[slot], ticks);
        {
            long m = s.Max[slot];
            // Compare-and-swap loop: it retries only while ticks is still larger than the stored
            // max, so concurrent callers leave the largest value in place.
            while (ticks > m) { long prev = System.Threading.Interlocked.CompareExchange(ref s.Max[slot], ticks, m); if (prev == m) break; m = prev; }
        }
        System.Threading.Interlocked.Increment(ref s.Hist[slot * Buckets + BucketOf(ticks)]);
        if (ticks >= _slowTicks) NoteSlow(s, slot, ticks, detail);
    }

    /// <summary>
    /// Binary search for the smallest bucket whose bound is at or above ticks. Example: 15 µs is
    /// above bound 0 (10 µs) and bound 1 (13 µs) but below bound 2 (16.9 µs), so it lands in bucket
    /// 2.
    /// </summary>
    private static int BucketOf(long ticks) {
        int lo = 0, hi = Buckets - 1;
        while (lo < hi) {
            int mid = (lo + hi) >> 1;
            if (ticks <= Bounds[mid]) hi = mid; else lo = mid + 1;
        }
        return lo;
    }

    // Counts a slow call and names it in the log at most once every 5 seconds.
    private static void NoteSlow(Sys s, int slot, long ticks, string detail) {
        // Always counted, even when the log line is throttled.
        System.Threading.Interlocked.Increment(ref s.Slow[slot]);
        if (s == FrameSys) return; // slow frames are reported by the budget log
        long now = System.Diagnostics.Stopwatch.GetTimestamp(), prev = System.Threading.Interlocked.Read(ref _lastSlowLog);
        // prev == 0 means nothing has been logged yet; otherwise a later slow call within 5 s of
        // the last line is counted but not named.
        if (prev != 0 && now - prev < 5 * System.Diagnostics.Stopwatch.Frequency) return;
        if (System.Threading.Interlocked.CompareExchange(ref _lastSlowLog, now, prev) != prev) return; // another thread won this line
        try { Plugin.Log?.LogWarning("Prof: slow " + s.Name + " " + (ticks * 1000.0 / Freq).ToString("F1") + " ms" + (detail != null ? " (" + detail + ")" : "") + " [slow limit " + (SlowMs?.Value ?? 25f) + " ms]"); } catch (System.Exception) { /* a log line never crosses to gameplay code */ }
    }

    /// <summary>
    /// Called once per frame on the main thread. Without it no slice ever rolls, no gauge is
    /// sampled and nothing goes to the budget log.
    /// </summary>
    public static void FrameTick() {
        if (!On) return;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first tick after the profiler turns on sets slice 0's start and the GC baselines, so
        // later deltas are measured from here rather than from process start.
        if (!_started) {
            _started = true;
            SliceStart[0] = now;
            _nextSecond = now + System.Diagnostics.Stopwatch.Frequency;
            _lastGc0 = System.GC.CollectionCount(0);
            _lastGc1 = System.GC.CollectionCount(1);
            _lastGc2 = System.GC.CollectionCount(2);
            _lastFrameMem = System.GC.GetTotalMemory(false);
            CalibrateOnce();
        }
        _slowTicks = (long)((SlowMs != null ? SlowMs.Value : 25f) * 0.001 * Freq);
        Record(FrameSys, (long)(UnityEngine.Time.unscaledDeltaTime * Freq));
        // Allocation per frame, without forcing a collection.
        long mem = System.GC.GetTotalMemory(false);
        // Only a rise is added. A frame in which a collection freed memory adds nothing, and the
        // new lower reading becomes the next baseline.
        if (mem > _lastFrameMem) System.Threading.Interlocked.Add(ref GAlloc[_cur], mem - _lastFrameMem);
        _lastFrameMem = mem;
        // Schedules the next sample one second from now, not from the missed mark, so a long frame
        // never leads to catch-up samples.
        if (now >= _nextSecond) {
            _nextSecond = now + System.Diagnostics.Stopwatch.Frequency;
            SampleSecond();
        }
        // Slices roll by elapsed wall time, so one long frame moves only one slice however long it
        // took.
        if (now - SliceStart[_cur] >= (long)(SliceSeconds * Freq)) Roll(now);
        // Waits until 20 s after start-up and installs the hooks only once, since Installed stays
        // true after that.
        if (HotPatches != null && HotPatches.Value && !ProfHooks.Installed && UnityEngine.Time.realtimeSinceStartup > 20f)
            ProfHooks.Install();
        BudgetLog();
        // prof.self times the whole of this tick, including any roll, hook install and budget log
        // it did.
        Record(SelfSys, System.Diagnostics.Stopwatch.GetTimestamp() - now);
    }

    /// <summary>
    /// Each call adds one sample to the current slice. GC counts go in as differences from the
    /// previous sample; ZDOs, instances, peers and byte rates go in as current readings, which
    /// Aggregate divides by GSecs.
    /// </summary>
    private static void SampleSecond() {
        int slot = _cur;
        int g0 = System.GC.CollectionCount(0), g1 = System.GC.CollectionCount(1), g2 = System.GC.CollectionCount(2);
        GGc0[slot] += g0 - _lastGc0;
        GGc1[slot] += g1 - _lastGc1;
        GGc2[slot] += g2 - _lastGc2;
        _lastGc0 = g0; _lastGc1 = g1; _lastGc2 = g2;
        GSecs[slot]++;
        try {
            if (ZDOMan.instance != null) GZdos[slot] += ZDOMan.instance.NrOfObjects();
            if (ZNetScene.instance != null) GInst[slot] += ZNetScene.instance.NrOfInstances();
            if (ZNet.instance != null) GPeers[slot] += ZNet.instance.GetPeerConnections();
            long sent = 0, recv = 0;
            // Locked on PeerRates itself while it is read.
            lock (ServerPerf.PeerRates) foreach (var r in ServerPerf.PeerRates.Values) { sent += r.SentPerSec; recv += r.RecvPerSec; }
            GSent[slot] += sent;
            GRecv[slot] += recv;
        } catch (System.Exception) { /* diagnostics never take down a tick */ }
    }

    /// <summary>
    /// The next slot is cleared before _cur moves to it, so records that already hold the old slot
    /// finish there and new records start on zeros.
    /// </summary>
    private static void Roll(long now) {
        int next = (_cur + 1) % RingSize;
        foreach (var s in _all) s.Clear(next);
        GAlloc[next] = GSecs[next] = GZdos[next] = GPeers[next] = GSent[next] = GRecv[next] = GInst[next] = 0;
        GGc0[next] = GGc1[next] = GGc2[next] = 0;
        SliceStart[next] = now;
        if (_filled < RingSize) _filled++;
        _cur = next;
    }

    // ---- aggregation ----

    public sealed class Row {
        public string name;
        public long calls, slow;
        public double totalMs, avgMs, maxMs, p95Ms, msPerSec, sharePct;
    }

    public sealed class Window {
        public double seconds;
        public long frames;
        public double frameAvgMs, frameP95Ms, frameMaxMs, framesOverBudgetPct;
        public double gcGen0PerSec, gcGen1PerSec, gcGen2PerSec, allocKBPerSec;
        public double zdos, instances, peers, sentKBPerSec, recvKBPerSec;
        // ms per frame spent in the mod's "tick:" systems
        public double modMsPerFrame;
        public List<Row> rows;
    }

    /// <summary>
    /// Sums the newest slices, up to `slices` of them, into one window. Per-second rates divide by
    /// real elapsed time, which includes the current partial slice, and rows are kept only for
    /// systems with calls whose names start with prefix.
    /// </summary>
    public static Window Aggregate(int slices, string prefix = null) {
        int newest = _cur;
        // Example: with the ring full, Aggregate(7) reads six full slices plus the current one,
        // about 60 to 70 s; RingSize - 1 caps the ten-minute window at 63 slices.
        int take = System.Math.Min(System.Math.Min(slices, _filled), RingSize - 1);
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        var w = new Window { rows = new List<Row>() };
        // Example: newest = 2 and take = 7 give (2 - 6 + 64) % 64 = 60, the slot six steps back
        // around the ring.
        int oldest = (newest - (take - 1) % RingSize + RingSize) % RingSize;
        // At least 1 s, so a window read just after a Reset or a roll does not divide by nearly
        // zero.
        w.seconds = System.Math.Max(1.0, (now - SliceStart[oldest]) / Freq);
        long budgetTicks = (long)((FrameBudgetMs != null ? FrameBudgetMs.Value : 50f) * 0.001 * Freq);
        long secs = 0;
        double zd = 0, inst = 0, peers = 0, sent = 0, recv = 0, alloc = 0, g0 = 0, g1 = 0, g2 = 0;
        for (int k = 0; k < take; k++) {
            int x = ((newest - k) % RingSize + RingSize) % RingSize;
            secs += GSecs[x]; zd += GZdos[x]; inst += GInst[x]; peers += GPeers[x];
            sent += GSent[x]; recv += GRecv[x]; alloc += GAlloc[x];
            g0 += GGc0[x]; g1 += GGc1[x]; g2 += GGc2[x];
        }
        // Gauges are averages per sampled second: ten samples summing 5,000 ZDOs give 500. With no
        // samples they stay 0.
        if (secs > 0) { w.zdos = System.Math.Round(zd / secs); w.instances = System.Math.Round(inst / secs); w.peers = System.Math.Round(peers / secs, 1); w.sentKBPerSec = System.Math.Round(sent / secs / 1024, 1); w.recvKBPerSec = System.Math.Round(recv / secs / 1024, 1); }
        // GC counts and allocation are rates over the window's wall time, not over the sample
        // count.
        w.gcGen0PerSec = System.Math.Round(g0 / w.seconds, 2);
        w.gcGen1PerSec = System.Math.Round(g1 / w.seconds, 2);
        w.gcGen2PerSec = System.Math.Round(g2 / w.seconds, 3);
        w.allocKBPerSec = System.Math.Round(alloc / w.seconds / 1024);

        var hist = new int[Buckets];
        double modTick = 0;
        foreach (var s in _all) {
            if (prefix != null && !s.Name.StartsWith(prefix, System.StringComparison.Ordinal)) continue;
            long calls = 0, ticks = 0, slow = 0, mx = 0;
            System.Array.Clear(hist, 0, Buckets);
            for (int k = 0; k < take; k++) {
                int x = ((newest - k) % RingSize + RingSize) % RingSize;
                calls += s.Calls[x]; ticks += s.Ticks[x]; slow += s.Slow[x];
                if (s.Max[x] > mx) mx = s.Max[x];
                int o = x * Buckets;
                for (int b = 0; b < Buckets; b++) hist[b] += s.Hist[o + b];
            }
            if (calls == 0) continue;
            double maxMs = mx * 1000.0 / Freq;
            var r = new Row {
                name = s.Name, calls = calls, slow = slow,
                totalMs = System.Math.Round(ticks * 1000.0 / Freq, 2),
                avgMs = System.Math.Round(ticks * 1000.0 / Freq / calls, 3),
                maxMs = System.Math.Round(maxMs, 2),
                p95Ms = System.Math.Round(System.Math.Min(Percentile(hist, calls, 0.95), maxMs), 3),
                msPerSec = System.Math.Round(ticks * 1000.0 / Freq / w.seconds, 2),
            };
            // If prefix leaves out "frame", this branch never runs, so the frame fields, the
            // over-budget share and modMsPerFrame all stay 0.
            if (s == FrameSys) {
                w.frames = calls; w.frameAvgMs = r.avgMs; w.frameP95Ms = r.p95Ms; w.frameMaxMs = r.maxMs;
                long over = 0;
                // Counts only buckets whose lower bound is at or above the budget. With 50 ms the
                // bucket from about 44.3 to 57.6 ms is left out, so the first counted bucket
                // starts near 57.6 ms.
                for (int b = 0; b < Buckets; b++) if (b > 0 && Bounds[b - 1] >= budgetTicks) over += hist[b];
                w.framesOverBudgetPct = System.Math.Round(100.0 * over / calls, 1);
            }
            if (s.Name.StartsWith("tick:", System.StringComparison.Ordinal)) modTick += ticks;
            w.rows.Add(r);
        }
        double wall = w.seconds * 1000.0;
        // Share of wall time; systems running on several threads can add up to more than 100%.
        foreach (var r in w.rows) r.sharePct = System.Math.Round(100.0 * r.totalMs / wall, 2);
        // Sorted by total time, largest first, which is the order the report and the log take
        // their top rows from.
        w.rows.Sort((a, b) => b.totalMs.CompareTo(a.totalMs));
        if (w.frames > 0) w.modMsPerFrame = System.Math.Round(modTick * 1000.0 / Freq / w.frames, 3);
        return w;
    }

    /// <summary>
    /// Walks the cumulative counts to the first bucket reaching ceil(total × q). Example: 20 calls
    /// at q = 0.95 need 19, and the answer is that bucket's upper bound in ms. The last bucket has
    /// no finite bound, so the previous bound × 1.3 is used.
    /// </summary>
    private static double Percentile(int[] hist, long total, double q) {
        long need = (long)System.Math.Ceiling(total * q);
        long acc = 0;
        for (int b = 0; b < Buckets; b++) {
            acc += hist[b];
            if (acc >= need) return (b == Buckets - 1 ? Bounds[b - 1] * 1.3 : Bounds[b]) * 1000.0 / Freq;
        }
        return 0;
    }

    // ---- overhead ----

    // Measures a record + both clock calls on the calling thread.
    public static double MeasureRecordNs(int n = 100000) {
        // Turns On on for the loop so that Begin returns real scopes, then restores it.
        bool saved = On;
        On = true;
        // Not registered through Get, so the benchmark calls never appear in _all or in any
        // report.
        var s = new Sys("bench");
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        for (int i = 0; i < n; i++) Begin(s).End();
        // Average ns for one Begin plus End, both timestamps included.
        double ns = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1e9 / Freq / n;
        On = saved;
        return ns;
    }

    /// <summary>
    /// Runs once from the first FrameTick; the result feeds Overhead's recordNsCold.
    /// </summary>
    private static void CalibrateOnce() { _nsPerRecord = MeasureRecordNs(20000); }

    public static object Overhead(Window w) {
        double profileCalls = 0;
        foreach (var r in w.rows) if (r.name != "frame" && r.name != "prof.self") profileCalls += r.calls;
        double recordsPerFrame = w.frames > 0 ? profileCalls / w.frames : 0;
        var selfRow = System.Linq.Enumerable.FirstOrDefault(w.rows, r => r.name == "prof.self");
        // Estimate: records per frame × cost per record, plus prof.self's own average. Example:
        // 300 records at 50 ns gives 0.015 ms, plus the FrameTick time.
        double selfPerFrame = recordsPerFrame * _nsPerRecord / 1e6 + (selfRow != null ? selfRow.avgMs : 0);
        return new { recordNsCold = System.Math.Round(_nsPerRecord), recordsPerFrame = System.Math.Round(recordsPerFrame, 1), selfAvgMs = selfRow != null ? selfRow.avgMs : 0.0, selfMsPerFrame = System.Math.Round(selfPerFrame, 4), systemsTracked = SystemCount };
    }

    // ---- reports ----

    private static object WindowJson(Window w, int top) {
        // The frame row is left out of rows because its numbers are already in the frame fields;
        // the rest are Row objects, largest total first.
        return new {
            seconds = System.Math.Round(w.seconds), frames = w.frames, frameAvgMs = w.frameAvgMs, frameP95Ms = w.frameP95Ms, frameMaxMs = w.frameMaxMs, framesOverBudgetPct = w.framesOverBudgetPct,
            gcPerSec = new { gen0 = w.gcGen0PerSec, gen1 = w.gcGen1PerSec, gen2 = w.gcGen2PerSec }, allocKBPerSec = w.allocKBPerSec,
            zdos = w.zdos, instances = w.instances, peers = w.peers, sentKBPerSec = w.sentKBPerSec, recvKBPerSec = w.recvKBPerSec,
            modMsPerFrame = w.modMsPerFrame,
            rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(w.rows, r => r.name != "frame"), top)),
        };
    }

    public static object Snapshot(int top = 15, string prefix = null) {
        // Clamped to 1–200 rows.
        top = System.Math.Max(1, System.Math.Min(top, 200));
        // The minute view is 7 slices and the ten-minute view is 63; see the take cap in
        // Aggregate.
        Window minute = Aggregate(7, prefix), ten = Aggregate(RingSize - 1, prefix);
        return new {
            on = On, hotPatches = ProfHooks.Installed, hooks = ProfHooks.Count, slowMs = SlowMs != null ? SlowMs.Value : 25f,
            frameBudgetMs = FrameBudgetMs != null ? FrameBudgetMs.Value : 50f, systems = SystemCount,
            overhead = Overhead(minute),
            minute = WindowJson(minute, top), tenMinutes = WindowJson(ten, top),
            patches = ProfHooks.PatchCounts(),
        };
    }

    /// <summary>
    /// Writes at most one warning per LogEveryMinutes, and only when the last minute's frame p95 is
    /// over budget.
    /// </summary>
    private static void BudgetLog() {
        float every = LogEveryMinutes != null ? LogEveryMinutes.Value : 5f;
        if (every <= 0 || UnityEngine.Time.realtimeSinceStartup < _nextLog) return;
        // Checks only every 60th frame, which bounds the cost of the Aggregate call below.
        if (UnityEngine.Time.frameCount % 60 != 0) return;
        // The first time past the gate, it arms _nextLog 120 s ahead and logs nothing, so start-up
        // frames do not trigger a warning.
        if (_nextLog == 0) { _nextLog = UnityEngine.Time.realtimeSinceStartup + 120; return; } // skip the boot slice
        var minute = Aggregate(7);
        float budget = FrameBudgetMs != null ? FrameBudgetMs.Value : 50f;
        // Needs at least 100 frames. When the budget holds, _nextLog is left alone, so the check
        // runs again 60 frames later.
        if (minute.frames < 100 || minute.frameP95Ms <= budget) return;
        _nextLog = UnityEngine.Time.realtimeSinceStartup + every * 60;
        var sb = new System.Text.StringBuilder();
        sb.Append("Prof: frame p95 ").Append(minute.frameP95Ms.ToString("F0")).Append(" ms over the ").Append(budget.ToString("F0")).Append(" ms budget (avg ").Append(minute.frameAvgMs.ToString("F1")).Append(", max ").Append(minute.frameMaxMs.ToString("F0")).Append(", ").Append(minute.peers.ToString("F0")).Append(" peers, ").Append(minute.zdos.ToString("F0")).Append(" ZDOs, gc0 ").Append(minute.gcGen0PerSec).Append("/s, alloc ").Append(minute.allocKBPerSec).Append(" KB/s). Top:");
        // Top six rows, leaving out the frame, the profiler itself and the perf:modTick counters.
        foreach (var r in System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(minute.rows, x => x.name != "frame" && x.name != "prof.self" && !x.name.StartsWith("perf:modTick", System.StringComparison.Ordinal)), 6))
            sb.Append(' ').Append(r.name).Append(' ').Append(r.msPerSec.ToString("F0")).Append(" ms/s").Append(" (p95 ").Append(r.p95Ms.ToString("F1")).Append(", max ").Append(r.maxMs.ToString("F0")).Append(");");
        Plugin.Log?.LogWarning(sb.ToString());
    }

    /// <summary>
    /// Clears every slice and gauge but keeps _cur. Only the current slice restarts, at now, so the
    /// next Aggregate reads just that slice.
    /// </summary>
    public static void Reset() {
        foreach (var s in _all) for (int k = 0; k < RingSize; k++) s.Clear(k);
        for (int k = 0; k < RingSize; k++) GAlloc[k] = GSecs[k] = GZdos[k] = GPeers[k] = GSent[k] = GRecv[k] = GInst[k] = GGc0[k] = GGc1[k] = GGc2[k] = 0;
        SliceStart[_cur] = System.Diagnostics.Stopwatch.GetTimestamp();
        _filled = 1;
    }
}
}
