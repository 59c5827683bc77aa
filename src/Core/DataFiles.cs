using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValheimMMO.Core
{
    /// <summary>
    /// Mod data files (json/txt next to ValheimMMO.dll): an edit beside the DLL wins over the
    /// copy built into the assembly when the file is newer than the DLL, so data can be tuned
    /// without rebuilding, and a short message says where its values come from (one message
    /// per file per session). An override older than the DLL was written for an older build,
    /// so it is ignored: save it again or add its name to [Data] KeepOverrides.
    /// </summary>
    public static class DataFiles
    {
        /// <summary>
        /// Its Location's write time is the DLL timestamp that overrides are measured against, and
        /// its manifest holds the built-in copies.
        /// </summary>
        private static readonly Assembly Self = typeof(DataFiles).Assembly;
        private static ConfigEntry<string> _keep;

        /// <summary>The data (from disk when the override is used; otherwise the built-in copy).</summary>
        public static string Text(string path)
        {
            // Only the file name reaches the resource lookup. The plain name is tried first, then
            // the Assets copy, then a gzipped "ValheimMMO.{file}.gz"; the result is null when none
            // exists.
            if (UseOverride(path)) return File.ReadAllText(path);
            foreach (string prefix in new[] { "ValheimMMO.", "ValheimMMO.Assets." })
                using (Stream s = Self.GetManifestResourceStream(prefix + Path.GetFileName(path)))
                    if (s != null) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            using (Stream s = Self.GetManifestResourceStream("ValheimMMO." + Path.GetFileName(path) + ".gz"))
            {
                if (s == null) return null;
                using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress))
                using (StreamReader r = new StreamReader(gz)) return r.ReadToEnd();
            }
        }

        /// <summary>A built-in data file by name: manifest names are "ValheimMMO.{file}", with the asset folder's flat copy ("ValheimMMO.Assets.{file}") as a fallback.</summary>
        public static string BuiltIn(string name)
        {
            foreach (string prefix in new[] { "ValheimMMO.", "ValheimMMO.Assets." })
                using (Stream s = Self.GetManifestResourceStream(prefix + name))
                    if (s != null) using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            return null;
        }

        /// <summary>Why each file overrides or fails to override the built-in copy.</summary>
        public static IDictionary<string, string> OverrideVerdicts => Verdicts;

        public static void Bind(ConfigFile config)
        {
            // Until this runs, _keep is null and Kept finds nothing, so only the timestamp
            // decides.
            _keep = config.Bind("Data", "KeepOverrides", "", "Data files next to ValheimMMO.dll (e.g. factions.json) override the built-in copy only when they are newer than the DLL: an older one was written for an older build and is ignored with an error in the log. Name files here (comma separated, e.g. 'factions.json,raids.json') to use them even when older; '*' keeps every override");
        }

        /// <summary>An existing file counts as an override only when the DLL is not newer than it.</summary>
        public static bool UseOverride(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                string name = Path.GetFileName(path);
                // There is no built-in copy to fall back on, so the file is used without a
                // timestamp check or a verdict.
                if (!HasBuiltIn(name)) return true; // a file this DLL does not ship
                string verdict;
                if (Kept(name)) verdict = "used (kept by [Data] KeepOverrides)";
                else
                {
                    // Both times are UTC. An equal timestamp counts as newer, so a file written
                    // together with the DLL is used.
                    DateTime dll = File.GetLastWriteTimeUtc(Self.Location), file = File.GetLastWriteTimeUtc(path);
                    verdict = file >= dll
                        ? "used (newer than the DLL)"
                        : string.Format("ignored: written {0:yyyy-MM-dd HH:mm} UTC, before this ValheimMMO.dll ({1:yyyy-MM-dd HH:mm} UTC); the built-in copy is used. Delete it, save it again, or name it in [Data] KeepOverrides", file, dll);
                }
                // The verdict is worked out again on each call, but it is stored and logged only
                // the first time for each path (case-insensitive).
                if (!Verdicts.ContainsKey(path))
                {
                    Verdicts[path] = verdict;
                    if (verdict.StartsWith("used")) Plugin.Log?.LogWarning($"Data: {path} overrides the built-in {name}: {verdict}");
                    else Plugin.Log?.LogError($"Data: STALE OVERRIDE {path} {verdict}");
                }
                return verdict.StartsWith("used");
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"Data: can't check the override {path}: {ex.Message}"); return File.Exists(path); }
        }

        /// <summary>A file that passed the timestamp check but failed its readers (bad JSON): the built-in copy is used instead.</summary>
        public static void Rejected(string path, string why)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Replaces any earlier verdict for the path and logs on every call.
            Verdicts[path] = "ignored: " + why;
            Plugin.Log?.LogError($"Data: BAD OVERRIDE {path} ignored ({why}); the built-in copy is used");
        }

        private static bool Kept(string name)
        {
            // "*" keeps every override; names are trimmed and compared case-insensitively.
            return (_keep?.Value ?? "").Split(',').Select(x => x.Trim()).Any(x => x == "*" || string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool HasBuiltIn(string name)
        {
            // These are the same three resource names that Text looks up.
            return Self.GetManifestResourceInfo("ValheimMMO." + name) != null
                || Self.GetManifestResourceInfo("ValheimMMO.Assets." + name) != null
                || Self.GetManifestResourceInfo("ValheimMMO." + name + ".gz") != null;
        }

        /// <summary>An override next to the DLL or a built-in copy.</summary>
        public static bool Exists(string path)
            => File.Exists(path) || HasBuiltIn(Path.GetFileName(path));

        /// <summary>An embedded resource from this DLL as raw bytes.</summary>
        public static byte[] Bytes(string resource)
        {
            using (Stream s = Self.GetManifestResourceStream("ValheimMMO." + resource))
            {
                if (s == null) return null;
                // The buffer is sized from the stream length. The loop keeps reading because a
                // single Read may return fewer bytes, and it stops early at the end of the stream.
                byte[] buffer = new byte[s.Length];
                for (int offset = 0; offset < buffer.Length;) { int n = s.Read(buffer, offset, buffer.Length - offset); if (n <= 0) break; offset += n; }
                return buffer;
            }
        }

        /// <summary>Verdict per path.</summary>
        private static readonly Dictionary<string, string> Verdicts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
