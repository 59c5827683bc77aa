using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ValheimMMO.Server
{
    // One writer thread that queued saves of this plugin go through. Writes arrive whole as in-memory bytes
    // (the caller serializes), so a slow disk never stands the main thread still, and a burst of saves of
    // the same file collapses into the last one. Synchronous writes wait for whatever is queued for their
    // file, so they never overtake the queue.
    // A failed write takes the job back a few times, spaced out; after GiveUpAfter failures in a row the file
    // is broken and further saves of it are refused by the queue, so the caller writes them on its own thread
    // and an error there goes to the game's own handler. A later successful write mends the file.
    public sealed class SaveQueue
    {
        public sealed class Job
        {
            public string Path;
            public byte[] Bytes;
            public bool KeepMap;
            public byte[] MapFrom;          // while a map refresh is wanted: the map the job replaces
            public bool KeepBackup;
            public bool Fsync;
            public long Seq;                // the last job for the path wins
            public int Tries;
            /// <summary>
            /// Stopwatch ticks, not milliseconds; 0 means at once.
            /// </summary>
            public long Due;                // stopwatch time a written job waits for before the next try

            /// <summary>
            /// Counts the held map too, so MaxPendingBytes covers it.
            /// </summary>
            internal long Size { get { return (Bytes != null ? Bytes.Length : 0) + (MapFrom != null ? MapFrom.Length : 0); } }
        }

        public delegate byte[] PrepareFn(Job job);
        public delegate void WriteFn(string path, byte[] bytes, bool keepBackup, bool fsync);

        // Gives up on a file after this many failures in a row: later saves of it are then refused by
        // Enqueue and written on the caller's thread.
        public int GiveUpAfter = 5;
        /// <summary>
        /// Indexed by tries - 1, with the last entry repeating: waits of 1, 2 and 5 s, then 10 s
        /// from the fourth failure on.
        /// </summary>
        public static readonly int[] RetrySeconds = new int[] { 1, 2, 5, 10 };

        // Room in memory for writes not yet on disk. A save that would grow the queue past it is refused,
        // and the caller writes it at once instead.
        public long MaxPendingBytes = 64L << 20;

        // Test hooks: hold the writer, delay each write, fail the next writes.
        public volatile bool Hold;
        public volatile int DelayMs;
        public int FailNext;

        private readonly object _gate = new object();
        /// <summary>
        /// _io serializes file writes: the writer thread, Write, Flush, Drop and FlushAll each hold
        /// it while writing. It is always taken before _gate and never while _gate is held.
        /// </summary>
        private readonly object _io = new object();
        private readonly Dictionary<string, Job> _pending = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths in first-queued order. It can hold paths no longer pending (Take leaves them) and
        /// the same path twice; TakeDue prunes them and FlushAll skips the repeat.
        /// </summary>
        private readonly List<string> _order = new List<string>();
        private readonly List<string> _messages = new List<string>();
        private readonly Dictionary<string, long> _lastLogged = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly PrepareFn _prepare;
        private readonly WriteFn _write;
        private readonly string _name;
        private readonly Stats _stats = new Stats();
        private readonly HashSet<string> _broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _newlyBroken = new List<string>();
        private Thread _thread;
        private string _inFlight;
        private bool _stopped;
        private long _seq;
        private long _pendingBytes;
        private int _dropped;
        private const int MaxMessages = 200;

        public SaveQueue(string name, PrepareFn prepare, WriteFn write)
        {
            _name = name; _prepare = prepare; _write = write;
        }

        // Takes the bytes as they are: the caller must not change them afterwards. A repeat of one path
        // replaces it. The thread starts with the first queued file, not before.
        public bool Enqueue(string path, byte[] bytes, bool keepMap, bool keepBackup, bool fsync)
        {
            lock (_gate)
            {
                if (_stopped || _broken.Contains(path)) { _stats.Refused++; return false; }
                Job old; _pending.TryGetValue(path, out old);
                var job = new Job { Path = path, Bytes = bytes, KeepMap = keepMap, KeepBackup = keepBackup, Fsync = fsync, Seq = ++_seq };
                // The new job carries the older job's map: its MapFrom if it kept one, otherwise
                // the bytes it would have written.
                if (keepMap && old != null) job.MapFrom = old.KeepMap ? old.MapFrom : old.Bytes;
                long growth = job.Size - (old != null ? old.Size : 0);
                // Growth is negative when a smaller save replaces a larger one. Only growth is
                // refused, so a shrinking replacement always goes in, even over the limit.
                if (_pendingBytes + growth > MaxPendingBytes && growth > 0)
                {
                    _stats.Refused++;
                    Note(path, string.Format("{0}: {1} MB waiting to be written: {2} is written at once instead", _name, _pendingBytes >> 20, path));
                    return false;
                }
                if (old != null) _stats.Coalesced++;
                else _order.Add(path);
                _pending[path] = job; _pendingBytes += growth;
                _stats.Queued++;
                if (_pending.Count > _stats.MaxPending) _stats.MaxPending = _pending.Count;
                if (_pendingBytes > _stats.MaxPendingBytes) _stats.MaxPendingBytes = _pendingBytes;
                if (_thread == null)
                {
                    // A background thread does not keep the process alive at exit.
                    _thread = new Thread(Run) { IsBackground = true, Name = "ValheimMMO " + _name, Priority = ThreadPriority.BelowNormal };
                    _thread.Start();
                }
                _wake.Set();
            }
            return true;
        }

        // Synchronous, after whatever is being written for the file has finished: a sync write must not
        // overtake the queue, and the job it replaces is not written as well. The replaced job's map is
        // handed on to the prepare step.
        public void Write(string path, byte[] bytes, bool keepBackup, bool fsync, bool keepMap = false)
        {
            // Nothing is queued or being written for the path, so the write goes ahead without
            // waiting on _io.
            if (Untouched(path)) { WriteNow(path, bytes, keepBackup, fsync, keepMap, null); return; }
            // Holding _io waits out the writer's current write, and nothing else can start one
            // meanwhile.
            lock (_io)
            {
                Job was;
                // The taken job is not written separately.
                lock (_gate) { was = Take(path); if (was != null) _stats.Superseded++; }
                WriteNow(path, bytes, keepBackup, fsync, keepMap, was);
            }
        }
        private void WriteNow(string path, byte[] bytes, bool keepBackup, bool fsync, bool keepMap, Job was)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                if (keepMap && _prepare != null) bytes = _prepare(new Job { Path = path, Bytes = bytes, KeepMap = true, MapFrom = was != null && was.KeepMap ? was.MapFrom : (was != null ? was.Bytes : null) });
                _write(path, bytes, keepBackup, fsync);
            }
            catch (Exception) { if (was != null) Requeue(was, false); throw; }
            // A sync success also mends a broken file, so Enqueue accepts its saves again.
            lock (_gate) { _stats.SyncWrites++; Timed(sw); Mended(path); }
        }

        private bool Untouched(string path)
        {
            // _inFlight counts too: a job taken by the writer is no longer in _pending while it is
            // written.
            lock (_gate) return !_pending.ContainsKey(path) && !string.Equals(_inFlight, path, StringComparison.OrdinalIgnoreCase);
        }

        // Writes everything queued for the path now, on the caller's thread; true when there was nothing to write.
        public bool Flush(string path)
        {
            if (Untouched(path)) return true;
            Job job;
            // False when the write failed; the job is then back in the queue with its retry delay.
            lock (_io) { lock (_gate) job = Take(path); return job == null || WriteJob(job); }
        }
        // Drops what is queued for a file that is about to go away: the writer must not write it again afterwards.
        public void Drop(string path)
        {
            if (Untouched(path)) return;
            // Taking _io first waits out a write in progress, so a failed job that write put back
            // is dropped too.
            lock (_io) lock (_gate) { if (Take(path) != null) _stats.Dropped++; }
        }

        // Writes everything queued, on the caller's thread. Returns how many files are still queued, which is
        // nothing on a healthy disk; failed writes are queued again for their next try.
        public int FlushAll()
        {
            lock (_io)
            {
                List<Job> jobs;
                lock (_gate)
                {
                    jobs = new List<Job>();
                    // A path can sit in _order twice; the Contains check keeps its job from being
                    // written twice.
                    foreach (string path in _order) { Job j; if (_pending.TryGetValue(path, out j) && !jobs.Contains(j)) jobs.Add(j); }
                    // Everything is taken out before writing, so the count below sees only failed
                    // jobs put back and saves enqueued meanwhile.
                    _pending.Clear(); _order.Clear(); _pendingBytes = 0;
                }
                // Retry delays and Hold do not apply here: every job is tried now.
                foreach (Job job in jobs) WriteJob(job);
                lock (_gate) return _pending.Count;
            }
        }

        // Lets go of the queue itself at shutdown: retries what was left, then closes. Late saves of a
        // stopped queue are refused. Returns the paths still not on disk after the last try.
        public List<string> Stop(int tries = 3)
        {
            // Set first, so Enqueue refuses saves that arrive during the final flushes.
            bool first;
            lock (_gate) { first = !_stopped; _stopped = true; }
            for (int i = 0; i < tries; i++)
            {
                if (FlushAll() == 0) break;
                // Gives a failing disk 200 ms between rounds.
                Thread.Sleep(200);
            }
            if (first)
            {
                Thread t;
                lock (_gate) { t = _thread; _wake.Set(); }
                if (t != null) t.Join();
                lock (_gate) _wake.Close();
            }
            lock (_gate) return new List<string>(_pending.Keys);
        }

        // Whatever is waiting for its next try gets the writer at once.
        public void Hurry()
        {
            lock (_gate) { foreach (var job in _pending.Values) job.Due = 0; if (!_stopped) _wake.Set(); }
        }

        public bool IsPending(string path) { lock (_gate) return _pending.ContainsKey(path); }
        public Job Peek(string path)       // a copy; null when nothing is queued for the path
        {
            lock (_gate)
            {
                Job j; if (!_pending.TryGetValue(path, out j)) return null;
                // Only the Job is new: Bytes and MapFrom are the queued arrays themselves and must
                // not be written into.
                return new Job { Path = j.Path, Bytes = j.Bytes, KeepMap = j.KeepMap, MapFrom = j.MapFrom,
                    KeepBackup = j.KeepBackup, Fsync = j.Fsync, Seq = j.Seq, Tries = j.Tries, Due = j.Due };
            }
        }

        public int PendingCount { get { lock (_gate) return _pending.Count; } }
        public sealed class Stats
        {
            public long Queued, Written, Coalesced, Failed, Retried, Superseded, Dropped, SyncWrites, Refused;
            public int Pending, MaxPending, Broken;
            public long PendingBytes, MaxPendingBytes;
            public double MaxWriteMs, LastWriteMs;
            public string LastError = "";
            public bool Hold;
            public bool Stopped, Running;
        }
        public Stats Snapshot()
        {
            // Taken under one lock, so the counters agree with each other.
            lock (_gate) return new Stats { Queued = _stats.Queued, Written = _stats.Written, Coalesced = _stats.Coalesced, Failed = _stats.Failed, Retried = _stats.Retried, Superseded = _stats.Superseded, Dropped = _stats.Dropped, SyncWrites = _stats.SyncWrites, Refused = _stats.Refused, Pending = _pending.Count, MaxPending = _stats.MaxPending, Broken = _broken.Count, PendingBytes = _pendingBytes, MaxPendingBytes = _stats.MaxPendingBytes, MaxWriteMs = _stats.MaxWriteMs, LastWriteMs = _stats.LastWriteMs, LastError = _stats.LastError, Hold = Hold, Stopped = _stopped, Running = _thread != null };
        }

        // Messages for the game thread's log.
        public List<string> TakeMessages()
        {
            lock (_gate)
            {
                var copy = new List<string>(_messages);
                // Adds the count of lines lost to the cap, then resets it.
                if (_dropped > 0) copy.Add(string.Format("{0}: {1} more messages were left out", _name, _dropped));
                _messages.Clear(); _dropped = 0;
                return copy;
            }
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    int wait = WaitMs();
                    // Enqueue and Hurry signal the event. Otherwise this polls at least once a
                    // second, which is also how a lifted Hold is noticed.
                    if (wait > 0) _wake.WaitOne(wait);
                    lock (_gate) if (_stopped) return;
                    lock (_io)
                    {
                        Job job;
                        // _inFlight is set in the same lock as the take, so Untouched never finds
                        // the path neither queued nor in flight.
                        lock (_gate) { job = Hold ? null : TakeDue(Stopwatch.GetTimestamp()); _inFlight = job != null ? job.Path : null; }
                        if (job == null) continue;
                        try
                        {
                            if (DelayMs > 0) Thread.Sleep(DelayMs);
                            WriteJob(job);
                        }
                        finally { lock (_gate) _inFlight = null; }
                    }
                }
                catch (Exception e) { lock (_gate) { Note(null, _name + ": the writer hit " + e.GetType().Name + ": " + e.Message); } Thread.Sleep(100); }
            }
        }

        private int WaitMs()
        {
            lock (_gate)
            {
                if (_pending.Count == 0 || Hold) return 1000;
                long now = Stopwatch.GetTimestamp();
                long soonest = long.MaxValue;
                foreach (var job in _pending.Values) if (job.Due < soonest) soonest = job.Due;
                if (soonest <= now) return 0;
                // Ticks to milliseconds, clamped to 1..1000: with a frequency of 10,000,000, a job
                // due 2,500,000 ticks ahead waits 250 ms.
                return (int)Math.Min(1000, Math.Max(1, (soonest - now) * 1000 / Stopwatch.Frequency));
            }
        }

        private Job TakeDue(long now)
        {
            // Oldest first, but a job waiting for its retry does not hold back later paths.
            for (int i = 0; i < _order.Count; i++)
            {
                string path = _order[i];
                Job job;
                // A stale entry left by Take is pruned here.
                if (!_pending.TryGetValue(path, out job)) { _order.RemoveAt(i); i--; continue; }
                if (job.Due <= now) { _order.RemoveAt(i); _pending.Remove(path); _pendingBytes -= job.Size; return job; }
            }
            return null;
        }

        private Job Take(string path)
        {
            Job job;
            if (!_pending.TryGetValue(path, out job)) return null;
            // Leaves _order alone; TakeDue prunes the entry.
            _pending.Remove(path); _pendingBytes -= job.Size;
            return job;
        }

        // One write. Failures go back for a retry or are dropped without clobbering a job that arrived since.
        private bool WriteJob(Job job)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // A test failure takes the same path as a real one, through Requeue.
                bool fail; lock (_gate) { fail = FailNext > 0; if (fail) FailNext--; }
                if (fail) throw new IOException("test: this write fails (FailNext)");
                byte[] bytes = _prepare != null ? _prepare(job) : job.Bytes;
                _write(job.Path, bytes, job.KeepBackup, job.Fsync);
            }
            catch (Exception e) { Requeue(job, true, e); return false; }
            lock (_gate)
            {
                _stats.Written++; Mended(job.Path); Timed(sw);
                // Retried counts jobs that got through after failing. Clearing the rate limit lets
                // the next failure of this path be logged at once.
                if (job.Tries > 0) { _stats.Retried++; _lastLogged.Remove(job.Path); Note(null, string.Format("{0}: {1} written after {2} failed tries", _name, job.Path, job.Tries)); }
            }
            return true;
        }

        // Puts a job back in the queue: a failed one for a later try, one whose sync replacement failed at
        // once. A newer job for the path wins and only takes over the old map.
        private void Requeue(Job job, bool failed, Exception e = null)
        {
            lock (_gate)
            {
                if (failed)
                {
                    job.Tries++;
                    _stats.Failed++; _stats.LastError = job.Path + ": " + (e != null ? e.Message : null);
                    Note(job.Path, string.Format("{0}: could not write {1} (try {2}, kept and tried again): {3}", _name, job.Path, job.Tries, e != null ? e.Message : null));
                    // _broken.Add is true only the first time, so each breaking is reported once.
                    // A broken path's queued job is still retried by the writer.
                    if (job.Tries >= GiveUpAfter && _broken.Add(job.Path))
                        _newlyBroken.Add(string.Format("{0}: {1} writes failed in a row ({2}); saves of it are written on the caller's thread until one works", job.Path, job.Tries, e != null ? e.Message : null));
                }
                Job newer;
                if (_pending.TryGetValue(job.Path, out newer))
                {
                    // A job enqueued while this one was being written found nothing to take a map
                    // from. It gets this job's map here, and the byte count grows with it.
                    if (newer.KeepMap && newer.MapFrom == null)
                    {
                        byte[] map = job.KeepMap ? job.MapFrom : job.Bytes;
                        if (map != null) { newer.MapFrom = map; _pendingBytes += map.Length; }
                    }
                    _stats.Superseded++;
                    return;       // a newer save replaced it while it was being written: that one is next
                }
                // Tries of 0, from a job put back by a failed sync write, clamp to the first
                // entry.
                int after = RetrySeconds[Math.Min(Math.Max(job.Tries, 1), RetrySeconds.Length) - 1];
                job.Due = failed ? Stopwatch.GetTimestamp() + after * Stopwatch.Frequency : 0;
                _pending[job.Path] = job; _order.Add(job.Path);
                _pendingBytes += job.Size;
            }
        }
        // A write succeeded: any broken state of the file is gone.
        private void Mended(string path)
        {
            if (_broken.Remove(path)) Note(null, _name + ": " + path + " could be written again; saves of it go to the writer again");
        }
        public List<string> TakeBroken()
        {
            lock (_gate) { var copy = new List<string>(_newlyBroken); _newlyBroken.Clear(); return copy; }
        }

        // A broken file's saves are refused by Enqueue until one of its writes succeeds.
        public bool IsBroken(string path) { lock (_gate) return _broken.Contains(path); }

        private void Timed(Stopwatch sw)
        {
            double ms = sw.Elapsed.TotalMilliseconds;
            _stats.LastWriteMs = ms;
            if (ms > _stats.MaxWriteMs) _stats.MaxWriteMs = ms;
        }
        // Bounded, and at most one line per path a minute, so a dead disk cannot flood the game thread's log.
        private void Note(string path, string message)
        {
            // A null path skips the per-minute limit; such lines count only against MaxMessages.
            if (path != null)
            {
                long now = Stopwatch.GetTimestamp();
                long last;
                if (_lastLogged.TryGetValue(path, out last) && now - last < 60 * Stopwatch.Frequency) return;
                _lastLogged[path] = now;
            }
            // Past 200 waiting lines, new ones are only counted; TakeMessages reports the count.
            if (_messages.Count >= MaxMessages) { _dropped++; return; }
            _messages.Add(message);
        }

        // "queued 12, written 12, coalesced 4, failed 0, pending 0": the one line a save health readout needs.
        public override string ToString()
        {
            var s = Snapshot();
            return string.Format("queued {0}, written {1}, coalesced {2}, failed {3}, pending {4}", s.Queued, s.Written, s.Coalesced, s.Failed, s.Pending);
        }
    }
}
