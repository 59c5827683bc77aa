using System;
using System.Collections.Generic;
using System.Threading;

namespace ValheimMMO.Core
{
    /// <summary>
    /// Writes files from a worker thread, so the main thread does not wait for the disk. At most one worker
    /// writes a given file at a time, and it always writes the latest text it was handed.
    /// </summary>
    internal static class BackgroundWrite
    {
        private static readonly object Gate = new object();

        // Latest text waiting per file. A second save before the first has been made replaces the text, so the disk
        // ends up holding what was asked for last.
        private static readonly Dictionary<string, string> Waiting =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Files a worker is currently writing. Presence also means a worker will pick up whatever has
        // arrived in Waiting since, so nothing needs to restart it.
        private static readonly HashSet<string> Busy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Files whose write failed, so the saver can be told to try again.
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Files a worker has taken text for and may be writing to disk right now.
        private static readonly HashSet<string> Writing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Text(string path, string text, string what)
        {
            lock (Gate)
            {
                Waiting[path] = text;
                // Add fails only while a worker owns this file. Run checks Waiting and clears Busy
                // under this same lock, so new text is never stranded: either the running worker
                // finds it, or Busy was already cleared and a new worker is queued.
                if (!Busy.Add(path))
                {
                    return; // a worker is already on it; it will take this text when it loops round
                }
            }
            // The label passed to the first call is the one used in log lines for the whole run of
            // this worker, even if later calls pass another.
            ThreadPool.QueueUserWorkItem(_ => Run(path, what));
        }

        private static void Run(string path, string what)
        {
            for (;;)
            {
                string text;
                lock (Gate)
                {
                    // Text is taken and removed under the lock, but written outside it, so Text()
                    // never waits on the disk.
                    Writing.Remove(path);
                    if (!Waiting.TryGetValue(path, out text))
                    {
                        Busy.Remove(path);
                        return;
                    }
                    Waiting.Remove(path);
                    Writing.Add(path);
                }

                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    AtomicFile.WriteAllText(path, text);
                }
                catch (Exception e)
                {
                    lock (Gate)
                    {
                        // The failed text is not requeued; it is gone from Waiting. The saver
                        // learns of the failure through TakeFailed and must hand the text over
                        // again.
                        Failed.Add(path);
                    }
                    Plugin.Log?.LogWarning(what + ": could not save: " + e.Message);
                }
            }
        }

        // Whether the background writer has failed on this file since this was last asked. The saver calls this
        // and re-marks anything that answers true, so the file is retried on the next pass.
        public static bool TakeFailed(string path)
        {
            lock (Gate)
            {
                return Failed.Remove(path);
            }
        }

        /// <summary>
        /// Writes everything waiting that no worker is writing now, then waits up to five seconds for the workers
        /// (which take the rest) to finish. Called when the
        /// server is stopping, so no change stays in memory only.
        /// </summary>
        public static void FlushAll()
        {
            List<KeyValuePair<string, string>> left;
            lock (Gate)
            {
                left = new List<KeyValuePair<string, string>>();
                foreach (var kv in Waiting)
                {
                    if (!Writing.Contains(kv.Key))
                    {
                        left.Add(kv);
                    }
                }
                foreach (var kv in left)
                {
                    Waiting.Remove(kv.Key);
                }
            }
            foreach (var kv in left)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(kv.Key));
                    AtomicFile.WriteAllText(kv.Key, kv.Value);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("Could not save " + kv.Key + ": " + e.Message);
                }
            }
            // After five seconds this returns even if a worker is still writing. That worker writes
            // the text still waiting for its file, then exits on its own.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < until)
            {
                lock (Gate)
                {
                    if (Busy.Count == 0)
                    {
                        return;
                    }
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// True while a worker owns the file, including while newer text waits for it.
        /// </summary>
        public static bool Pending(string path)
        {
            lock (Gate)
            {
                return Busy.Contains(path);
            }
        }
    }
}
