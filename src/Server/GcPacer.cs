using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Scripting;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    // Garbage collection on our own schedule.
    //
    // With a headroom set, Unity's automatic collection is switched off
    // (GCMode Manual) and a collection starts only once managed memory has
    // grown that much over what survived the last one:
    //   - Full mode: one GC.Collect in that frame.
    //   - Incremental mode: the collection is advanced in GcSliceMs slices,
    //     one per Tick, until it finishes.
    //
    // If the heap passes twice the headroom while we are slicing, a full
    // Collect() ends the cycle. A background guard thread forces a full
    // collection when the heap has grown GcHardCapMB over the last
    // collection, even while the main thread is stuck in one long frame.
    public static class GcPacer
    {
        // Off when there is no headroom, which restores Unity's own
        // collection triggers exactly.
        public static ConfigEntry<float> HeadroomMB;
        // Unity's own incremental slice (live property); 0 = leave.
        public static ConfigEntry<float> BuiltInSliceMs;
        /// <summary>
        /// Clamped to at least 0.5 ms when used, so 0 still makes progress.
        /// </summary>
        public static ConfigEntry<float> SliceMs;
        /// <summary>
        /// 0 turns the guard off. The guard is also idle while GcHeadroomMB is 0.
        /// </summary>
        public static ConfigEntry<float> HardCapMB;
        public static ConfigEntry<string> Mode;

        // Full = one GC.Collect when the headroom is reached: a single stop
        // instead of many slow slice frames.
        private static readonly string[] Modes = { "Incremental", "Full" };

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            HeadroomMB = ServerConfig.Bind(config, "Performance", "GcHeadroomMB", 1024f,
                "Collect garbage only after memory has grown this much (MB) since the last " +
                    "collection: fewer of the server-wide stops every collection ends with, for more RAM. " +
                    "0 = Unity decides (every 30-60 s on a realm). 1024 by default: a realm has RAM to spare, " +
                    "not CPU");
            Mode = ServerConfig.BindChoice(config, "Performance", "GcMode", "Full", Modes,
                "How a collection started by GcHeadroomMB runs: Incremental (GcSliceMs a frame " +
                    "over several frames) or Full (one GC.Collect in a single frame: one stop instead of many " +
                    "slow slice frames). Full by default: on a copy of Midgard a whole incremental cycle " +
                    "stalled 6.9 s, one full collection 0.27 s");
            SliceMs = ServerConfig.Bind(config, "Performance", "GcSliceMs", 3f,
                "Milliseconds per frame a collection started by GcHeadroomMB may use (it runs " +
                    "over several frames)");
            BuiltInSliceMs = ServerConfig.Bind(config, "Performance", "GcBuiltInSliceMs", 0f,
                "Unity's own incremental slice per frame (ms; the build's is 3); 0 = leave");
            HardCapMB = ServerConfig.Bind(config, "Performance", "GcHardCapMB", 3072f,
                "Guard against a runaway heap while Unity's own collections are off (GcHeadroomMB): " +
                    "a background thread forces a full collection when managed memory has grown this much (MB) since " +
                    "the last collection, even when the main thread is stuck in one long frame (the pacer only runs " +
                    "between frames). 0 = off");
        }

        // Bytes the heap has grown since the last collection; 0 until the
        // first baseline is taken.
        public static long GrownBytes => _baseline < 0 ? 0 : System.GC.GetTotalMemory(false) - _baseline;
        public static bool Collecting => _collecting;
        /// <summary>
        /// Any value other than "Full", including no config at all, runs as Incremental.
        /// </summary>
        static bool FullMode => Mode != null && Mode.Value == "Full";

        // The guard: a background thread that forces a full collection when
        // managed memory has grown GcHardCapMB since the last collection, even
        // while the main thread is stuck inside one long frame (so the pacer,
        // which only runs between frames, cannot help). Logs when the main
        // thread has not finished a frame for seconds; once at 5 s and again
        // each doubling (5/10/20 s and so on), so a long stall stays visible
        // without writing a line every poll.
        static Thread _guard;
        static void StartGuard()
        {
            // Tick calls this every frame; only the first call starts the thread.
            if (_guard != null) return;
            // A background thread does not keep the process alive at shutdown.
            _guard = new Thread(GuardLoop) { IsBackground = true, Name = "ValheimMMO GC guard" };
            _guard.Start();
        }
        static void GuardLoop()
        {
            int logged = 0;
            while (true)
            {
                try
                {
                    // Polls four times a second, so the cap can be overshot by up to 250 ms of
                    // allocation.
                    Thread.Sleep(250);
                    float capMB = HardCapMB != null ? HardCapMB.Value : 0f;
                    // With no cap or no headroom, Unity's own collection is on and the guard has
                    // nothing to do. Resetting logged restarts the stall messages from 5 s next
                    // time.
                    if (capMB <= 0 || HeadroomMB == null || HeadroomMB.Value <= 0) { logged = 0; continue; }
                    long now = System.GC.GetTotalMemory(false);
                    long baseline = Interlocked.Read(ref _guardBaseline);
                    // Seconds since the last Tick. For example, 3 × Stopwatch.Frequency ticks
                    // gives 3.0 s.
                    double staleSec = (Clock.ElapsedTicks - Interlocked.Read(ref _tickStamp)) / (double)Stopwatch.Frequency;

                    // Log when the main thread looks stuck. One line at 5 s and
                    // then one per doubling (5/10/20 s ...), not one a second for
                    // the whole stall.
                    if (staleSec >= 5 && (int)staleSec >= logged * 2)
                    {
                        // logged is half the next threshold: a line at 5.3 s sets 5, so the next
                        // is at 10 s; at 10.2 s it sets 10, so the next is at 20 s.
                        logged = System.Math.Max(5, (int)staleSec);
                        Plugin.Log.LogWarning(string.Format(
                            "GC guard: the main thread has not finished a frame for {0:0.0} s (managed heap {1} MB)",
                            staleSec, now >> 20));
                    }
                    else if (staleSec < 1.0) logged = 0;

                    // The baseline stays -1 until the first Tick records one.
                    if (baseline < 0) continue; // no collection seen yet
                    // For example, 3072 MB is 3,221,225,472 bytes of growth.
                    if (now - baseline < (long)(capMB * 1048576f)) continue;

                    // Forced while the main thread may be stuck: that is the point.
                    var sw = Stopwatch.StartNew();
                    System.GC.Collect();
                    sw.Stop();
                    long after = System.GC.GetTotalMemory(false);
                    // Both threads write this 64-bit field. Interlocked keeps reads and writes
                    // whole on 32-bit runtimes too.
                    Interlocked.Exchange(ref _guardBaseline, after);
                    Interlocked.Increment(ref _guardCollections);
                    Plugin.Log.LogWarning(string.Format(
                        "GC guard: managed heap {0} MB, {1} MB over the last collection (cap {2:0} MB); ",
                        now >> 20, (now - baseline) >> 20, capMB) +
                        string.Format("forced a full collection from the guard thread ({0} ms, now {1} MB; main thread {2})",
                            sw.ElapsedMilliseconds, after >> 20,
                            staleSec >= 1.0 ? string.Format("stuck for {0:0.0} s", staleSec) : "running"));
                }
                catch (ThreadAbortException) { break; }
                catch (System.Exception e)
                {
                    // Logging itself may throw here; swallowing it keeps the guard loop alive.
                    try { Plugin.Log.LogWarning("GC guard: " + e.Message); } catch { }
                    // Back off after an error so a repeating failure logs every 5 s, not four
                    // times a second.
                    Thread.Sleep(5000);
                }
            }
        }

        // Record one collection's pause, in the totals and the recent list.
        static void Note(float ms, bool ours, int frames = 1, float worstMs = -1f)
        {
            // _lastAt is 0 until the first collection, so the first one records no interval.
            float t = Time.realtimeSinceStartup;
            if (_lastAt > 0) ServerPerf.Get("gc.intervalSeconds").Add(t - _lastAt);
            _lastAt = t;
            _lastPauseMs = ms;
            ServerPerf.Get("gc.pauseMs").Add(ms);
            ServerPerf.Get("gc.cycleFrames").Add(frames);
            // Worst frame during a cycle = the hitch the player saw.
            ServerPerf.Get("gc.worstFrameMs").Add(worstMs < 0 ? ms : worstMs);
            // Only the newest 100 entries are kept for Status.
            Recent.Enqueue(new { at = System.Math.Round(t, 1), ms = System.Math.Round(ms, 1), frames,
                                worstMs = System.Math.Round(worstMs < 0 ? ms : worstMs, 1), ours });
            while (Recent.Count > 100) Recent.Dequeue();
        }

        public static void Tick()
        {
            // The guard thread reads this to tell whether the main thread is stuck.
            Interlocked.Exchange(ref _tickStamp, Clock.ElapsedTicks);
            // The guard starts with the first Tick, after config is bound.
            StartGuard();
            // Applied here instead of a config settings hook: the runtime's
            // own incremental slice is a live property; set it whenever it
            // drifts.
            if (BuiltInSliceMs.Value > 0)
            {
                // ms to ns: 2.5 ms gives 2,500,000.
                ulong slice = (ulong)(BuiltInSliceMs.Value * 1000000f);
                if (GarbageCollector.incrementalTimeSliceNanoseconds != slice)
                    GarbageCollector.incrementalTimeSliceNanoseconds = slice;
            }

            // Bookkeeping of our own cycle: the frame whose collection just
            // finished, and the sliced frames in flight.
            if (_ended)
            {
                _ended = false;
                // Our own final collect can be the worst frame of the whole
                // cycle - count it with the slice frames rather than alone.
                float worst = Mathf.Max(_cycleWorstMs, Time.unscaledDeltaTime * 1000f);
                // Cycle cost is every slice frame plus the frame that finished it, so frames is
                // one more than the slice count.
                Note(_cycleMs + Time.unscaledDeltaTime * 1000f, true, _cycleFrames + 1, worst);
                _cycleMs = 0;
                _cycleWorstMs = 0;
                _cycleFrames = 0;
            }
            else if (_sliced)
            {
                _sliced = false;
                float ms = Time.unscaledDeltaTime * 1000f;
                _cycleMs += ms;
                _cycleFrames++;
                if (ms > _cycleWorstMs) _cycleWorstMs = ms;
            }

            // Collections we did not start here (Unity's own, the guard
            // thread's). The count increments when a collection has run.
            int count = System.GC.CollectionCount(0);
            // Skipped on the first Tick and while our own cycle runs, because our slices move the
            // count too. The guard thread's collections land here as Unity's.
            if (_lastCount >= 0 && count != _lastCount && !_collecting)
            {
                _unity++;
                Note(Time.unscaledDeltaTime * 1000f, false);
                _baseline = System.GC.GetTotalMemory(false);
                Interlocked.Exchange(ref _guardBaseline, _baseline);
            }
            _lastCount = count;
            // The first Tick takes the starting baseline.
            if (_baseline < 0)
            {
                _baseline = System.GC.GetTotalMemory(false);
                Interlocked.Exchange(ref _guardBaseline, _baseline);
            }

            float headroom = HeadroomMB.Value;
            var target = headroom > 0 ? GarbageCollector.Mode.Manual : GarbageCollector.Mode.Enabled;
            // Manual stops Unity's automatic collections; headroom 0 switches them back on. It is
            // assigned only on a change.
            if (GarbageCollector.GCMode != target) GarbageCollector.GCMode = target;
            // Turning headroom off abandons any cycle in flight.
            if (headroom <= 0) { _collecting = false; _sliced = false; return; }

            // Start condition. With 1024 MB headroom and a 400 MB baseline, a cycle starts once
            // the heap reaches 1424 MB.
            if (!_collecting && System.GC.GetTotalMemory(false) - _baseline < (long)(headroom * 1048576)) return;

            if (!_collecting)
            {
                _collecting = true;
                _sliced = false;
                _cycleMs = 0;
                _cycleWorstMs = 0;
                _cycleFrames = 0;
                // Full mode: one GC.Collect for the whole cycle.
                if (FullMode)
                {
                    FullCollect("headroom");
                    return;
                }
            }
            // The emergency threshold is twice the headroom. With the same numbers that is 400 +
            // 2048 = 2448 MB.
            if (System.GC.GetTotalMemory(false) - _baseline > (long)(headroom * 2 * 1048576))
            {
                // Pathological: the heap has grown twice the headroom since
                // the baseline while slicing - a full Collect is better than a
                // piled-up one. Counts as ours but not as a "full idle collection".
                Sw.Restart();
                System.GC.Collect();
                Sw.Stop();
                ServerPerf.Add("gc.forced", Sw);
                Plugin.Log.LogWarning(string.Format(
                    "GC pacer: heap passed twice the headroom ({0:0} MB) during a collection; forced a full collection ({1} ms, now {2} MB)",
                    headroom, Sw.ElapsedMilliseconds, System.GC.GetTotalMemory(false) >> 20));
                // _ended makes the next Tick note the cycle, including this frame.
                _collecting = false;
                _ended = true;
                _ours++;
                // Taken after our collect, so its own count change is not reported as Unity's on
                // the next Tick.
                _lastCount = System.GC.CollectionCount(0);
                _baseline = System.GC.GetTotalMemory(false);
                Interlocked.Exchange(ref _guardBaseline, _baseline);
                return;
            }

            _sliced = true;
            Sw.Restart();
            // CollectIncremental returns true while work remains. With incremental collection off,
            // one slice is a full collection.
            bool inFlight = GarbageCollector.isIncremental
                ? GarbageCollector.CollectIncremental((ulong)(Mathf.Max(0.5f, SliceMs.Value) * 1000000))
                : CollectAll();
            Sw.Stop();
            ServerPerf.Add("gc.slice", Sw);

            if (!inFlight)
            {
                // Finished; the next cycle starts at the next headroom.
                _collecting = false;
                _ended = true;
                _ours++;
                _lastCount = System.GC.CollectionCount(0);
                _baseline = System.GC.GetTotalMemory(false);
                Interlocked.Exchange(ref _guardBaseline, _baseline);
            }
        }

        // Force a full collection now. Returns its cost in ms.
        public static float FullCollect(string why)
        {
            Sw.Restart();
            System.GC.Collect();
            Sw.Stop();
            float ms = (float)Sw.Elapsed.TotalMilliseconds;
            ServerPerf.Get("gc.full").Add(ms);
            // Cancels any sliced cycle. _ended is not set because this collection is noted right
            // here.
            _collecting = false;
            _sliced = false;
            _ours++;
            // Any reason other than "headroom" counts as an idle collection.
            if (why != "headroom") _idleCollections++;
            _lastCount = System.GC.CollectionCount(0);
            _baseline = System.GC.GetTotalMemory(false);
            Interlocked.Exchange(ref _guardBaseline, _baseline);
            // Only headroom-triggered collections are marked as ours in the recent list.
            Note(ms, why == "headroom");
            return ms;
        }

        // Without incremental collection a slice is a whole collection.
        static bool CollectAll()
        {
            System.GC.Collect();
            return false;
        }

        public static object Status()
        {
            return new
            {
                headroomMB = HeadroomMB.Value,
                mode = Mode.Value,
                idle = _idleCollections,
                collecting = _collecting,
                gcMode = GarbageCollector.GCMode.ToString(),
                incremental = GarbageCollector.isIncremental,
                maintenance = IdleMaintenance.Status(),
                builtInSliceMs = GarbageCollector.incrementalTimeSliceNanoseconds / 1e6,
                ours = _ours,
                unity = _unity,
                collections = System.GC.CollectionCount(0),
                lastPauseMs = System.Math.Round(_lastPauseMs, 1),
                managedMB = System.Math.Round(System.GC.GetTotalMemory(false) / 1048576.0, 1),
                baselineMB = System.Math.Round(_baseline / 1048576.0, 1),
                recent = Recent.ToArray(),
                hardCapMB = HardCapMB?.Value ?? 0f,
                guardRunning = _guard != null && _guard.IsAlive,
                guardCollections = _guardCollections
            };
        }

        static float _cycleMs;
        static float _cycleWorstMs;
        static int _cycleFrames;
        static bool _sliced;
        static bool _collecting;
        static bool _ended;
        static int _ours;
        static int _unity;
        static float _lastAt;
        static float _lastPauseMs;
        static int _idleCollections;

        static readonly System.Diagnostics.Stopwatch Sw = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// -1 means no baseline yet. GrownBytes reports 0 until one exists.
        /// </summary>
        static long _baseline = -1;
        static int _lastCount = -1;
        static readonly Queue<object> Recent = new Queue<object>();

        // State shared with the guard thread: a stamp the main thread advances
        // every tick, and the managed size at the last collection, so the
        // guard can act without touching Unity's API.
        static long _guardBaseline = -1;
        /// <summary>
        /// Ticks of Clock, written by Tick and read by the guard.
        /// </summary>
        static long _tickStamp;
        /// <summary>
        /// One clock gives both threads the same time base for the stall check.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Incremented by the guard thread with Interlocked.
        /// </summary>
        static int _guardCollections;
    }
}
