using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ValheimMMO.Core;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    // Keeps the on-disk logs to the last 365 days, because they only ever grow.
    //
    // - anticheat.log and minigames.log: timestamped lines, so the lines older than the cutoff are removed.
    // - access_audit_*.log (plus any rolled copy): one JSON object per line with a `t` field in epoch seconds.
    // - Reports and bug reports: aged out by their own JSON time.
    public static class LogRetention
    {
        public const int Days = 365; // the maximum age of any log line

        /// <summary>
        /// The first run is 30 s after startup, and later runs come 86400 s (one day) apart.
        /// </summary>
        private static float _next = 30f; // first run shortly after start; then once a day at most

        public static void Tick()
        {
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 86400f;

            // Computed once, so the worker and the game thread prune against the same cutoff.
            DateTime cutoff = DateTime.UtcNow.AddDays(-Days);
            // File I/O runs on a worker thread so it can never stall the game tick.
            System.Threading.Tasks.Task.Run(() =>
            {
                try { int gone = RunFiles(cutoff); if (gone > 0) Plugin.Log.LogInfo($"Retention: removed {gone} log lines older than {Days} days"); }
                catch (Exception e) { Plugin.Log.LogWarning($"Retention: {e.Message}"); }
            });
            // The files are already handled by the worker, so only the stored records are pruned
            // here.
            try { Run(cutoff, files: false); }
            catch (Exception e) { Plugin.Log.LogWarning($"Retention: {e.Message}"); }
        }

        private static int RunFiles(DateTime cutoff)
        {
            string dir = Path.Combine(Paths.ConfigPath, "ValheimMMO");
            // The first 19 characters are read as a UTC time; shorter lines or lines in any other
            // format give null and are kept.
            Func<string, DateTime?> stamp = line =>
            {
                DateTime t;
                return line.Length >= 19 && DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : (DateTime?)null;
            };

            int gone = 0;
            gone += Trim(Path.Combine(dir, "anticheat.log"), stamp, cutoff);
            gone += Trim(Path.Combine(dir, "minigames.log"), stamp, cutoff);
            // The pattern also matches rolled copies such as a .log.1 file; lines that do not
            // parse or have no t are kept.
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "access_audit_*.log*"))
                    gone += Trim(f, line => { try { var t = (long?)JObject.Parse(line)["t"]; return t == null ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(t.Value).UtcDateTime; } catch { return (DateTime?)null; } }, cutoff);
            return gone;
        }

        // files: false leaves the log files alone and prunes only the stored records.
        public static int Run(DateTime cutoffUtc, bool files = true)
        {
            // Epoch seconds for the stores that keep their time that way.
            long cutoffSeconds = new DateTimeOffset(cutoffUtc).ToUnixTimeSeconds();

            int gone = files ? RunFiles(cutoffUtc) : 0;

            using (AtomicFile.Erasing())
            {
                gone += Reports.PruneOlderThan(cutoffSeconds);
                gone += BugReports.PruneOlderThan(cutoffSeconds);
            }
            // The anti-cheat timeline and the item audit are kept at most 90 days.
            DateTime tlCutoff = DateTime.UtcNow.AddDays(-90);
            // Uses the later of the two cutoffs, so with Days at 365 the 90-day cutoff applies.
            gone += ValheimMMO.Server.AntiCheatTimeline.PruneOlderThan(cutoffUtc > tlCutoff ? cutoffUtc : tlCutoff);
            DateTime iaCutoff = DateTime.UtcNow.AddDays(-90);
            gone += ValheimMMO.Server.ItemAudit.PruneOlderThan(cutoffUtc > iaCutoff ? cutoffUtc : iaCutoff);

            // Incidents follow the full cutoff, not the 90-day one.
            gone += AntiCheatIncidents.PruneOlderThan(cutoffUtc);

            if (gone > 0) Plugin.Log.LogInfo($"Retention: removed {gone} log entries and reports older than {Days} days");
            return gone;
        }

        // Rewrites the file keeping only the lines stamped inside the window; lines with no timestamp stay.
        private static int Trim(string path, Func<string, DateTime?> timeOf, DateTime cutoff)
        {
            if (!File.Exists(path)) return 0;
            string[] lines = File.ReadAllLines(path);
            string[] kept = lines.Where(l => { DateTime? t = timeOf(l); return t == null || t.Value >= cutoff; }).ToArray();
            // A file with nothing to remove is not rewritten.
            if (kept.Length == lines.Length) return 0;
            // An emptied .1 copy is deleted; any other file is rewritten, even when empty, so it
            // stays in place.
            if (kept.Length == 0 && path.EndsWith(".1")) File.Delete(path);
            else File.WriteAllLines(path, kept);
            return lines.Length - kept.Length;
        }
    }
}
