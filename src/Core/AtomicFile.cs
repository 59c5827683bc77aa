using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimMMO.Core
{
    /// <summary>
    /// Writes a file so a crash, or the server going down in the middle of the write, can't leave it
    /// half-done. It's written to a temp file beside it first, then swapped into place; the previous
    /// version is kept as .bak, and older backups move down to .bak2 and .bak3.
    /// </summary>
    internal static class AtomicFile
    {
        /// <summary>
        /// The most recent .bak is moved down the chain at most this often per file, so a good version stays
        /// reachable for a while after a bad one has been saved.
        /// Public and adjustable so it can be tuned to what is being rotated.
        /// </summary>
        public static TimeSpan RotateEvery = TimeSpan.FromMinutes(30);

        /// <summary>
        /// No byte-order mark, so files start directly with the text.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Guards NextRotate, Stats, Corrupt and the counters.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// The backup generations a file is kept under, newest first.
        /// </summary>
        public static readonly string[] BackupSuffixes = { ".bak", ".bak2", ".bak3" };

        /// <summary>
        /// When each file's backups may next be rotated.
        /// </summary>
        private static readonly Dictionary<string, DateTime> NextRotate =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-file outcome of the most recent write and load, for the admin-only health screen.
        /// </summary>
        internal sealed class Stat
        {
            public string Path;
            public string What, LoadResult; // how the most recent load went: "ok", "fallback:<name>", "missing", "unreadable"
            /// <summary>
            /// Unix seconds, UTC; zero means never.
            /// </summary>
            public long LoadedAt;
            public long WrittenAt;
            public long Bytes;
            public long Writes, Errors;
            public double MaxWriteMs; // slowest write of this file — how a hung mount shows up
            public string LastError;
        }

        private static readonly Dictionary<string, Stat> Stats = new Dictionary<string, Stat>(StringComparer.OrdinalIgnoreCase);

        private static long _writes;
        private static long _writeErrors;
        private static long _loadFallbacks;
        private static long _loadFailures;

        // Files found unreadable and already set aside, so the next write does not rotate the bad copy into the
        // backups over the good ones.
        private static readonly HashSet<string> Corrupt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // How many quarantined copies of a file are kept.
        public const int CorruptKeep = 5;

        /// <summary>
        /// Per thread. The scope affects only writes made on the thread that opened it, and each
        /// thread starts at zero.
        /// </summary>
        [ThreadStatic]
        private static int _erasing;

        /// <summary>
        /// WriteAllBytes normally rotates the old file into .bak before it writes. Erasure must not: the whole
        /// point is that the data is GONE, and the standing backups are exactly what would bring it back.
        /// Inside this scope a write lands and the backups of that file are deleted.
        /// </summary>
        public static IDisposable Erasing()
        {
            _erasing++;
            return new EraseScope();
        }

        private sealed class EraseScope : IDisposable
        {
            /// <summary>
            /// A second Dispose does nothing, so a scope can lower the count only once.
            /// </summary>
            private bool _done;
            public void Dispose()
            {
                if (_done)
                {
                    return;
                }
                _done = true;
                _erasing--;
            }
        }

        /// <summary>Removes every backup of a file. For erasure only — see <see cref="Erasing"/>.</summary>
        public static void DeleteBackups(string path)
        {
            foreach (var suffix in BackupSuffixes)
            {
                TryDelete(path + suffix);
            }
            // The temp file is removed too, since it can hold a full copy of the data.
            TryDelete(path + ".tmp");
            // So are the copies Load set aside.
            TryDelete(path + ".bad");
            DeleteQuarantined(path);
        }

        private static void DeleteQuarantined(string path)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir))
                {
                    dir = ".";
                }
                foreach (var c in Candidates(path))
                {
                    foreach (var f in Directory.GetFiles(dir, Path.GetFileName(c) + ".corrupt-*"))
                    {
                        TryDelete(f);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void TryDelete(string p)
        {
            try
            {
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void WriteAllText(string path, string text)
        {
            WriteAllBytes(path, Utf8.GetBytes(text), keepBackup: true, fsync: true);
        }

        public static void WriteAllLines(string path, string[] lines)
        {
            var sb = new StringBuilder();
            foreach (var l in lines)
            {
                sb.Append(l).Append(Environment.NewLine);
            }
            WriteAllText(path, sb.ToString());
        }

        public static void WriteAllBytes(string path, byte[] bytes, bool keepBackup = true, bool fsync = true)
        {
            var t0 = Stopwatch.GetTimestamp();
            try
            {
                if (_erasing > 0)
                {
                    // Erasure path: no backup of what is being erased may be left standing.
                    WriteAllBytesCore(path, bytes, keepBackup: false, fsync);
                    // This runs only after the write succeeded. If the write throws, the backups
                    // stay, and the failure is recorded and rethrown.
                    foreach (var suffix in BackupSuffixes)
                    {
                        TryDelete(path + suffix);
                    }
                    // The copies Load set aside hold the same data, so they go as well.
                    TryDelete(path + ".bad");
                    DeleteQuarantined(path);
                }
                else
                {
                    WriteAllBytesCore(path, bytes, keepBackup, fsync);
                }
                NoteWrite(path, bytes.Length, t0, null);
            }
            catch (Exception e)
            {
                NoteWrite(path, bytes.Length, t0, e.Message);
                throw;
            }
        }

        private static void WriteAllBytesCore(string path, byte[] bytes, bool keepBackup, bool fsync)
        {
            // A bare file name has no directory part and lands in the current directory.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tmp = path + ".tmp";
            // FileMode.Create truncates a .tmp left behind by an earlier torn write.
            // FileShare.None keeps anyone from opening the half-written file.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) also pushes the bytes to the disk; Flush(false) can leave them in
                // the OS cache.
                fs.Flush(fsync);
            }

            // On the first write there is nothing to back up, so the temp file is simply moved
            // into place.
            if (!File.Exists(path))
            {
                File.Move(tmp, path);
                TakeCorrupt(path); // a quarantined file stays so until it has been replaced by a good one
                return;
            }

            // A file that could not be read must not become the backup over the good one.
            if (TakeCorrupt(path))
            {
                // A plain copy over the file, with no rotation and no .bak. The unreadable copy
                // was already quarantined when the load failed, so nothing of it is kept in the
                // backup chain.
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
                return;
            }

            if (keepBackup)
            {
                // Rotation has to happen before the swap, because File.Replace overwrites .bak
                // with the current file. When rotation is throttled or finds no .bak, .bak just
                // becomes the previous save and .bak2/.bak3 are left untouched.
                Rotate(path);
            }
            try
            {
                // File.Replace swaps atomically and keeps .bak. It throws on odd (detached/network) volumes.
                File.Replace(tmp, path, keepBackup ? path + ".bak" : null);
            }
            catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException || ex is UnauthorizedAccessException)
            {
                // Warned once per process, not once per file.
                if (!_warnedReplace)
                {
                    _warnedReplace = true;
                    Plugin.Log?.LogWarning("AtomicFile: File.Replace failed (" + ex.Message + "); copying over instead");
                }
                if (keepBackup)
                {
                    // No .bak at all would leave a crash inside this window with nothing to restore.
                    try
                    {
                        // This is the only backup this path makes. Rotation has already run, so
                        // this copy replaces the .bak that rotation may have left.
                        File.Copy(path, path + ".bak", overwrite: true);
                    }
                    catch (Exception)
                    {
                    }
                }
                File.Copy(tmp, path, overwrite: true); // slower, but never leaves the target missing
                File.Delete(tmp);
            }
        }

        private static bool _warnedReplace;

        /// <summary>
        /// Moves the backups one level down: .bak2 becomes .bak3, .bak becomes .bak2, and the oldest falls off
        /// the end.
        /// </summary>
        private static void Rotate(string path)
        {
            // Throttled: one level per file per RotateEvery, judged by the age of .bak2.
            var now = DateTime.UtcNow;
            lock (Gate)
            {
                if (NextRotate.TryGetValue(path, out var at) && now < at)
                {
                    return;
                }
            }

            var b1 = path + ".bak";
            var b2 = path + ".bak2";
            var b3 = path + ".bak3";
            try
            {
                // With no .bak there is nothing to move and no throttle is set, so the next save
                // checks again.
                if (!File.Exists(b1))
                {
                    return;
                }

                // The older backup is moved down first, or the move below would fail on the file that is
                // already there.
                if (File.Exists(b2))
                {
                    var age = File.GetLastWriteTimeUtc(b2);
                    if (now - age < RotateEvery)
                    {
                        lock (Gate)
                        {
                            // Example: .bak2 stamped 12:00 and RotateEvery is 30 minutes, so the
                            // next rotation is at 12:30. Saves before then return at the
                            // dictionary check above without touching the disk, and each one
                            // simply overwrites .bak.
                            NextRotate[path] = age.Add(RotateEvery);
                        }
                        return;
                    }
                    if (File.Exists(b3))
                    {
                        // File.Move fails when the destination exists, so the oldest backup is
                        // removed first.
                        File.Delete(b3);
                    }
                    File.Move(b2, b3);
                }

                File.Move(b1, b2);
                // File.Move keeps the timestamp .bak already had, so .bak2 is stamped with the
                // rotation time. The throttle then counts from the rotation, and it still holds
                // after a restart, when NextRotate starts out empty.
                File.SetLastWriteTimeUtc(b2, now);
                lock (Gate)
                {
                    NextRotate[path] = now + RotateEvery;
                }
            }
            catch (Exception e)
            {
                // Still run the throttle on failure, or every save of a file that cannot be rotated would try
                // the whole move again.
                lock (Gate)
                {
                    NextRotate[path] = now + RotateEvery;
                }
                Plugin.Log?.LogWarning("AtomicFile: could not rotate the backups of " + path + ": " + e.Message);
            }
        }

        public static T Load<T>(string path, string what, Func<string, T> parse) where T : class
        {
            return Load(path, what, parse, out _);
        }

        /// <summary>
        /// Reads a serialized file, falling back through its backups if the file or its
        /// contents are unreadable instead of silently discarding player data — and tells the caller whether that
        /// happened.
        ///
        /// <paramref name="unreadable"/> tells a fresh start apart from a failed read: when it is true, something
        /// was there but could not be read, and callers use this to refuse to persist over it.
        /// </summary>
        public static T Load<T>(string path, string what, Func<string, T> parse, out bool unreadable) where T : class
        {
            unreadable = false;
            var readFailed = false;
            foreach (var candidate in Candidates(path))
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }
                string text;
                T value;
                try
                {
                    text = File.ReadAllText(candidate);
                    value = parse(text);
                    if (value == null)
                    {
                        // An empty or "null" document parses to null; it has to fall through to the next
                        // candidate like an unreadable one.
                        throw new InvalidDataException(text.Trim().Length == 0
                            ? "the file is empty"
                            : "the file holds no data (null)");
                    }
                    if (candidate != path)
                    {
                        Plugin.Log?.LogWarning(what + ": " + path + " was " + (readFailed ? "unreadable" : "missing")
                            + "; loaded " + Path.GetFileName(candidate) + " instead");
                        lock (Gate)
                        {
                            _loadFallbacks++;
                        }
                    }
                    NoteLoad(path, what, candidate == path ? "ok" : "fallback:" + Path.GetFileName(candidate));
                    return value;
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError(what + ": could not read " + candidate + ": " + e.Message);
                    Quarantine(candidate);
                    if (candidate == path)
                    {
                        // Only the main file is marked; a bad backup is set aside but does not
                        // block rotation. Until the next write, that write will not rotate this
                        // file into .bak.
                        MarkCorrupt(path);
                    }
                    if (!readFailed)
                    {
                        readFailed = true;
                        // Keep the bad copy for inspection rather than overwriting it.
                        try
                        {
                            // Only the first failing candidate goes to .bad, which is usually the
                            // main file. Each failed load overwrites the .bad from the previous
                            // one.
                            File.Copy(candidate, path + ".bad", overwrite: true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // True only when nothing loaded and at least one copy existed but failed. If every
            // candidate is missing, the result is null with unreadable false, which means a fresh
            // start.
            unreadable = readFailed;
            if (readFailed)
            {
                lock (Gate)
                {
                    _loadFailures++;
                }
            }
            NoteLoad(path, what, readFailed ? "unreadable" : "missing");
            return null;
        }

        /// <summary>
        /// The path itself, then its backups, then the temp file a write was torn from.
        /// It is an iterator so a file that is simply there never pays for checking the others.
        /// </summary>
        internal static IEnumerable<string> Candidates(string path)
        {
            yield return path;
            foreach (var suffix in BackupSuffixes)
            {
                yield return path + suffix;
            }
            // The temp file is tried last. It may hold a complete write that crashed before the
            // swap, or a partial one, which then fails to parse like any other bad copy.
            yield return path + ".tmp";
        }

        /// <summary>
        /// Keeps a copy of a file whose bytes could not be parsed, under a name that says when it happened, and
        /// trims the older copies to <see cref="CorruptKeep"/>. Returns where it went, or null if even that
        /// could not be done.
        /// </summary>
        internal static string Quarantine(string p)
        {
            try
            {
                // The name is stamped to the minute. A second failure within the same minute keeps
                // the first copy rather than overwriting it.
                var dest = p + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmm");
                if (!File.Exists(dest))
                {
                    File.Copy(p, dest, overwrite: false);
                }
                var dir = Path.GetDirectoryName(p);
                if (string.IsNullOrEmpty(dir))
                {
                    dir = ".";
                }
                // The stamp format sorts chronologically under ordinal order, so newest-first plus
                // Skip keeps the CorruptKeep most recent copies. Copies of a backup are named from
                // the backup's path and are trimmed separately.
                var old = Directory.GetFiles(dir, Path.GetFileName(p) + ".corrupt-*")
                    .OrderByDescending(f => f, StringComparer.Ordinal)
                    .Skip(CorruptKeep)
                    .ToArray();
                foreach (var n in old)
                {
                    TryDelete(n);
                }
                return dest;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("AtomicFile: could not keep a copy of the unreadable " + p + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Marks a file as unreadable until a write has replaced it, so that write does not rotate it into the
        /// backups.
        /// </summary>
        internal static void MarkCorrupt(string path)
        {
            lock (Gate)
            {
                Corrupt.Add(path);
            }
        }

        private static bool TakeCorrupt(string path)
        {
            lock (Gate)
            {
                return Corrupt.Remove(path);
            }
        }

        /// <summary>True if a load of this file failed and no write has replaced it since.</summary>
        internal static bool IsCorrupt(string path)
        {
            lock (Gate)
            {
                return Corrupt.Contains(path);
            }
        }

        /// <summary>
        /// Callers must hold Gate.
        /// </summary>
        private static Stat StatOf(string path)
        {
            if (!Stats.TryGetValue(path, out var s))
            {
                s = new Stat { Path = path };
                Stats[path] = s;
            }
            return s;
        }

        private static void NoteLoad(string path, string what, string result)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (Gate)
            {
                var s = StatOf(path);
                s.What = what;
                s.LoadResult = result;
                s.LoadedAt = now;
            }
        }

        private static void NoteWrite(string path, int bytes, long t0, string error)
        {
            // Converts timestamp ticks to milliseconds. Example: Frequency 10,000,000 and
            // 25,000,000 ticks elapsed gives 2500 ms.
            var ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            lock (Gate)
            {
                var s = StatOf(path);
                // A failed write changes neither WrittenAt, Bytes nor MaxWriteMs, so they always
                // describe the last successful write.
                if (error == null)
                {
                    _writes++;
                    s.Writes++;
                    s.WrittenAt = now;
                    s.Bytes = bytes;
                    if (ms > s.MaxWriteMs)
                    {
                        s.MaxWriteMs = ms;
                    }
                }
                else
                {
                    _writeErrors++;
                    s.Errors++;
                    s.LastError = DateTime.UtcNow.ToString("u") + " " + error;
                }
            }
        }

        /// <summary>
        /// What this module has to say about the files it writes, for the health screen. Paths are shown
        /// relative to the config folder.
        /// </summary>
        internal static object Health()
        {
            List<Stat> files;
            long writes, writeErrors, loadFallbacks, loadFailures;
            HashSet<string> corrupt;
            lock (Gate)
            {
                // Snapshot the Stat objects themselves, not just the collection, so NoteWrite cannot change
                // them while the report is built.
                files = Stats.Values.Select(s => new Stat
                {
                    Path = s.Path, What = s.What, LoadResult = s.LoadResult, LoadedAt = s.LoadedAt,
                    WrittenAt = s.WrittenAt, Bytes = s.Bytes, Writes = s.Writes, Errors = s.Errors,
                    MaxWriteMs = s.MaxWriteMs, LastError = s.LastError,
                }).ToList();
                writes = _writes;
                writeErrors = _writeErrors;
                loadFallbacks = _loadFallbacks;
                loadFailures = _loadFailures;
                corrupt = new HashSet<string>(Corrupt, StringComparer.OrdinalIgnoreCase);
            }

            var root = SafeRoot();

            string Relative(string p)
            {
                if (root == null || !p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFileName(p);
                }
                // Example: root "C:/cfg/ValheimMMO" and path "C:/cfg/ValheimMMO\a\b.json" give
                // "a/b.json".
                return p.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/');
            }

            var folders = new List<object>();
            foreach (var g in files.GroupBy(s => Path.GetDirectoryName(s.Path) ?? "").OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Folders with more than 20 files are summed up in one row.
                if (g.Count() > 20)
                {
                    folders.Add(new
                    {
                        path = Relative(g.Key) + "/*",
                        count = g.Count(),
                        what = g.Select(s => s.What).FirstOrDefault(w => w != null),
                        bytes = g.Sum(s => s.Bytes),
                        writes = g.Sum(s => s.Writes),
                        errors = g.Sum(s => s.Errors),
                        lastWrite = g.Max(s => s.WrittenAt),
                        maxMs = Math.Round(g.Max(s => s.MaxWriteMs), 1),
                        lastError = g.Where(s => s.LastError != null).Select(s => Relative(s.Path) + ": " + s.LastError).LastOrDefault(),
                        corrupt = g.Count(s => corrupt.Contains(s.Path)),
                        loadResult = (string)null,
                        loadedAt = 0L,
                    });
                    continue;
                }
                foreach (var s in g.OrderBy(s => s.Path, StringComparer.OrdinalIgnoreCase))
                {
                    // The file's own size on disk where it can be read, else the size last written.
                    var bytes = s.Bytes;
                    // The file's size as it is now, not the size last recorded.
                    try { if (File.Exists(s.Path)) { bytes = new FileInfo(s.Path).Length; } } catch (Exception) { }
                    folders.Add(new
                    {
                        path = Relative(s.Path),
                        count = 1,
                        what = s.What,
                        bytes = bytes,
                        writes = s.Writes,
                        errors = s.Errors,
                        lastWrite = s.WrittenAt,
                        maxMs = Math.Round(s.MaxWriteMs, 1),
                        lastError = s.LastError,
                        corrupt = corrupt.Contains(s.Path) ? 1 : 0,
                        loadResult = s.LoadResult,
                        loadedAt = s.LoadedAt,
                    });
                }
            }

            return new
            {
                writes,
                writeErrors,
                loadFallbacks,
                loadFailures,
                corrupt = corrupt.Select(Relative).OrderBy(s => s, StringComparer.Ordinal).ToArray(),
                integrity = StoreIntegrity.LastReport,
                files = folders,
            };
        }

        private static string SafeRoot()
        {
            try { return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"); } catch (Exception) { return null; }
        }
    }
}
