using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Repairs the no-build sweep's record of what it keeps (CampNoBuild): pieces kept on the
    /// first look carry a kept mark and are listed in nobuild_kept.json. A piece that lost its
    /// mark (a ZDO copied, restored or migrated without it) would be swept as new; Restore puts
    /// the mark back on every listed piece, a dry run by default. Strict also demands that the
    /// piece still stands inside a protected area; force keeps every player piece standing in
    /// the areas now (a second first look). Pieces are named by KeyOf: prefab, place, builder.
    /// </summary>
    public static class NoBuildRestore
    {
        private static string KeptPath => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "nobuild_kept.json");

        /// <summary>A piece's name that survives a new ZDO id: "prefab@x,y,z#creator", whole metres.</summary>
        public static string KeyOf(string prefab, Vector3 at, long creator)
            => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}@{1},{2},{3}#{4}",
                prefab ?? "?", Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.y), Mathf.RoundToInt(at.z), creator);

        private static string KeyOf(ZDO z) => KeyOf(CampNoBuild.PrefabName(z), z.GetPosition(), z.GetLong(ZDOVars.s_creator, 0L));

        private static HashSet<string> ReadKept(out string problem)
        {
            problem = null;
            try
            {
                if (!File.Exists(KeptPath)) return new HashSet<string>();
                return new HashSet<string>(JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(KeptPath)) ?? new List<string>());
            }
            catch (Exception e)
            {
                problem = "could not read " + KeptPath + ": " + e.Message;
                return null;
            }
        }

        /// <summary>What the record and the world hold for these piece keys.</summary>
        public static object Dump(string[] keys)
        {
            var wanted = new HashSet<string>(keys ?? new string[0]);
            HashSet<string> kept = ReadKept(out string problem) ?? new HashSet<string>();
            var found = CampNoBuild.PiecesInAreas()
                .Where(z => wanted.Contains(KeyOf(z)))
                .Select(z => new
                {
                    key = KeyOf(z),
                    zdo = z.m_uid.ToString(),
                    listed = kept.Contains(z.m_uid.ToString()),
                    marked = z.GetBool(CampNoBuild.KeptKey, false),
                })
                .ToList();
            return new
            {
                problem,
                keys = wanted.Select(k => new { key = k, pieces = found.Where(f => f.key == k).ToArray() }).ToArray(),
            };
        }

        /// <summary>
        /// Puts the kept mark back on the listed pieces that lost it (force: on every player piece
        /// in the areas, and lists them). A dry run only counts.
        /// </summary>
        public static object Restore(bool dryRun, bool strict, bool force)
        {
            HashSet<string> kept = ReadKept(out string problem);
            if (kept == null) return new { ok = false, problem };
            int seen = 0, restored = 0, listed = 0, already = 0;
            var sample = new List<string>();
            foreach (ZDO z in CampNoBuild.PiecesInAreas())
            {
                if (z == null || !z.IsValid() || z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                if (strict && CampNoBuild.AreaAt(z.GetPosition()) == null) continue;
                seen++;
                string uid = z.m_uid.ToString();
                bool inRecord = kept.Contains(uid);
                if (!inRecord && !force) continue;
                if (z.GetBool(CampNoBuild.KeptKey, false) && inRecord)
                {
                    already++;
                    continue;
                }
                if (sample.Count < 20) sample.Add(KeyOf(z));
                if (!z.GetBool(CampNoBuild.KeptKey, false)) restored++;
                if (!inRecord) listed++;
                if (dryRun) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(CampNoBuild.KeptKey, true);
                kept.Add(uid);
            }
            if (!dryRun && listed > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeptPath));
                Core.AtomicFile.WriteAllText(KeptPath, JsonConvert.SerializeObject(kept.OrderBy(x => x).ToList(), Formatting.Indented));
            }
            if (!dryRun && (restored > 0 || listed > 0))
                Plugin.Log.LogInfo($"No-build areas: restore put the kept mark back on {restored} pieces ({listed} newly listed)");
            return new { ok = true, dryRun, strict, force, seen, already, restored, listed, sample };
        }
    }
}
