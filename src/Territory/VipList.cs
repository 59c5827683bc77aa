/*
 * Keeps a per-account list of extra wards, extra portals and cosmetics in a JSON file under the
 * BepInEx config folder, held in memory between reads. Every read and write first calls Refresh,
 * which checks the file at most once per 60 seconds of real time and reloads it only when its last
 * write time differs from the loaded one. Set and Remove change the held list and save it at once,
 * recording the new write time so the next check doesn't reload their own write. For and ExtraOf
 * give nothing while non-commercial mode is on, while Recorded still returns the stored entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Territory
{
    // Extra wards and portals per player
    public static class VipList
    {
        public class Entry
        {
            public string Account = "";
            public string Note = "";
            public int ExtraWards;
            public int ExtraPortals;
            /// <summary>
            /// Unix seconds in UTC, compared with the current time in Recorded.
            /// </summary>
            public long Expires; // 0 = no expiry
            public List<string> Cosmetics; // purchased looks
        }

        public static ConfigEntry<bool> NonCommercial;

        public static void Bind(ConfigFile config)
        {
            NonCommercial = ServerConfig.Bind(config, "VIP", "NonCommercialMode", true,
                "On: real-money support (VIP tiers, donations) gives nothing in the game: no extra wards or " +
                "portals, no cosmetics, no badges. Entries stay recorded and apply again when this is off");
        }

        private static List<Entry> _entries = new List<Entry>();
        private static DateTime _loadedWrite;
        private static float _nextCheck;

        /// <summary>
        /// Counts as on before Bind has run, so nothing is given while the setting is missing.
        /// </summary>
        public static bool IsNonCommercial { get { return NonCommercial == null || NonCommercial.Value; } }

        private static string FilePath
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "vip.json"); }
        }

        public static IEnumerable<Entry> All { get { Refresh(); return _entries; } }
        public static Entry For(string account)
        {
            // nothing for sale, nothing given
            return IsNonCommercial ? null : Recorded(account);
        }

        // The recorded entry, ignoring the sale switch
        public static Entry Recorded(string account)
        {
            Refresh();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // An entry whose Expires equals now, say both 100, is already skipped, and then null
            // comes back for that account.
            return _entries.FirstOrDefault(e =>
                e.Account == account && (e.Expires == 0 || e.Expires > now));
        }

        public static void Set(Entry entry)
        {
            Refresh();
            // Replacing by account leaves at most one entry per account after each Set.
            _entries.RemoveAll(e => e.Account == entry.Account);
            _entries.Add(entry);
            Save();
        }

        public static bool Remove(string account)
        {
            Refresh();
            bool removed = _entries.RemoveAll(e => e.Account == account) > 0;
            if (removed) Save();
            return removed;
        }

        private static void Refresh()
        {
            if (Time.realtimeSinceStartup < _nextCheck) return;

            _nextCheck = Time.realtimeSinceStartup + 60f;
            try
            {
                // A deleted file empties the held list.
                if (!File.Exists(FilePath))
                {
                    _entries = new List<Entry>();
                    return;
                }

                DateTime write = File.GetLastWriteTimeUtc(FilePath);
                if (write == _loadedWrite) return;

                List<Entry> loaded;
                bool unreadable;
                loaded = AtomicFile.Load(FilePath, "VIP", t => JsonConvert.DeserializeObject<List<Entry>>(t), out unreadable);
                // When the file and its backups all fail to parse, the held list and the old write
                // time stay, so the check after the next 60 seconds tries again.
                if (loaded == null && unreadable)
                {
                    Plugin.Log.LogError("VIP: " + FilePath + " and its backups are unreadable: the list held is kept (restore it, docs/RELIABILITY.md)");
                    return;
                }
                _entries = loaded ?? new List<Entry>();
                _loadedWrite = write;
                Plugin.Log.LogInfo(string.Format("VIP: {0} accounts", _entries.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("VIP: could not read " + FilePath + ": " + e.Message);
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_entries, Formatting.Indented));
            _loadedWrite = File.GetLastWriteTimeUtc(FilePath);
        }

        // The extra assets an entry gives, none in non-commercial mode
        public static int ExtraOf(bool nonCommercial, Entry e, bool ward)
        {
            // A null entry also gives 0, so the result of For can be passed straight in.
            return nonCommercial || e == null ? 0 : (ward ? e.ExtraWards : e.ExtraPortals);
        }
    }
}
