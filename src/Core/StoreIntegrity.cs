using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ValheimMMO.Core;

/// <summary>
/// Opens every JSON store once at load and says aloud which of them does not read back.
///
/// Scan, never repair: a file that is wrong is renamed (AtomicFile.Quarantine), not
/// rewritten, and the report names the backup the store will load instead, if there is one.
/// </summary>
internal static class StoreIntegrity
{
    internal static Report LastReport { get; private set; }

    internal sealed class Report
    {
        public long At;
        public int Files;
        public long Bytes;
        public double Ms;
        public List<Problem> Problems = new List<Problem>();
    }

    internal sealed class Problem
    {
        public string File;
        public string Kind;
        public string Detail;
        public string Fallback;
        public string KeptAs;
    }

    /// <summary>
    /// Checks every .json file under the given folder, by default the mod's folder in
    /// BepInEx's config folder.
    /// </summary>
    internal static Report Run(string root = null)
    {
        var sw = Stopwatch.StartNew();
        // Unix seconds, UTC.
        var report = new Report { At = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        try
        {
            root = root ?? Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO");
            if (!Directory.Exists(root))
            {
                // A missing folder still gives an empty report, stored as LastReport.
                return LastReport = report;
            }
            foreach (var file in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories))
            {
                report.Files++;
                long bytes = 0;

                try
                {
                    // A size that cannot be read counts as 0 bytes.
                    bytes = new FileInfo(file).Length;
                }
                catch (Exception)
                {
                }
                report.Bytes += bytes;

                var error = Check(file);
                if (error != null)
                {
                    // Quarantined, never repaired: the bytes that say what was lost.
                    var kept = AtomicFile.Quarantine(file);
                    AtomicFile.MarkCorrupt(file);

                    // The first candidate is the file itself.
                    var fallback = AtomicFile.Candidates(file).Skip(1).FirstOrDefault(p => File.Exists(p) && Check(p) == null);
                    report.Problems.Add(new Problem
                    {
                        File = Rel(root, file),
                        Kind = "corrupt",
                        Detail = error,
                        Fallback = fallback != null ? Path.GetFileName(fallback) : null,
                        KeptAs = kept != null ? Path.GetFileName(kept) : null,
                    });
                    Plugin.Log?.LogError(fallback != null
                        ? "Store check: " + file + " is unreadable (" + error + "); it is kept as "
                          + Path.GetFileName(kept) + " and the store will load " + Path.GetFileName(fallback)
                        : "Store check: " + file + " is unreadable (" + error + ") and has no good backup; it is kept as "
                          + Path.GetFileName(kept) + "; the store may start empty - restore it from the nightly backup (docs/RELIABILITY.md)");
                    // A corrupt file is not also checked for a leftover .tmp.
                    continue;
                }

                // A leftover .tmp means a write did not finish; the store file itself read back fine.
                var tmp = file + ".tmp";
                if (File.Exists(tmp))
                {
                    report.Problems.Add(new Problem
                    {
                        File = Rel(root, file),
                        Kind = "leftover-tmp",
                        Detail = "a write did not finish (crash or power cut); the store file itself is fine",
                    });
                    Plugin.Log?.LogWarning("Store check: " + tmp + " is left from a write that did not finish; the store file is fine and is used");
                }
            }
        }
        catch (Exception e)
        {
            // An error while walking the folder ends the scan. Problems found so far stay in the
            // report.
            report.Problems.Add(new Problem { Kind = "check-failed", Detail = e.Message });
            Plugin.Log?.LogError("Store check failed: " + e.Message);
        }

        report.Ms = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        // Integer division: 1500 bytes shows as 1 KiB.
        Plugin.Log?.LogInfo("Store check: " + report.Files + " stores ("
            + (report.Bytes / 1024) + " KiB) in " + report.Ms + " ms, "
            + report.Problems.Count(p => p.Kind == "corrupt") + " unreadable");
        return LastReport = report;
    }

    /// <summary>Null when the file is a JSON value that ends where the data ends.</summary>
    internal static string Check(string path)
    {
        try
        {
            using (var reader = new JsonTextReader(new StreamReader(path)))
            {
                // An empty or whitespace-only file has no first token.
                if (!reader.Read())
                {
                    return "the file is empty";
                }
                // Skip moves over a whole object or array; a cut-off file leaves it unclosed.
                var start = reader.TokenType;
                reader.Skip();
                // A top-level scalar is not moved by Skip and counts as whole. A constructor never
                // does.
                var ok = start == JsonToken.StartObject
                    ? reader.TokenType == JsonToken.EndObject
                    : start == JsonToken.StartArray
                        ? reader.TokenType == JsonToken.EndArray
                        : start != JsonToken.StartConstructor;
                if (!ok || reader.Depth != 0)
                {
                    return "the file ends in the middle (line " + reader.LineNumber + ")";
                }
                // A second token means a second value after the first. Trailing whitespace reads
                // as the end.
                if (reader.Read())
                {
                    return "data after the end at line " + reader.LineNumber;
                }
                return null;
            }
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Root "C:\cfg\ValheimMMO" and "C:\cfg\ValheimMMO\a\b.json" give "a/b.json". A file outside
    /// the root keeps its full path.
    /// </summary>
    private static string Rel(string root, string file)
        => file.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? file.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/') : file;
}
