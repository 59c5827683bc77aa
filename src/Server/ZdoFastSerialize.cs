using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Keeps every world object's saved bytes ready between saves on a dedicated server: each
    /// frame, right before the spread save's phase, a budget of objects whose data changed since
    /// they were last written is serialized again, so the bytes a save needs are mostly made
    /// before the save starts. The cache is keyed by ZDOID and stamped with the data revision it
    /// was made from, so a stale entry is never used; it survives the world-end sweep of ZDOID
    /// tables (Core.ZdoidStatics skips this class) and is dropped with the world instead.
    /// Check compares the cached bytes with a fresh write.
    /// </summary>
    public static class ZdoFastSerialize
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> BudgetMs;

        private struct Entry
        {
            public uint Revision;
            public byte[] Bytes;
        }

        private static readonly Dictionary<ZDOID, Entry> Cache = new Dictionary<ZDOID, Entry>();
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        private static readonly ZPackage Scratch = new ZPackage();
        private static readonly Stopwatch Clock = new Stopwatch();
        private static ZDOMan _for;
        private static IEnumerator<KeyValuePair<ZDOID, ZDO>> _walk;

        public static int Prepared { get; private set; }
        public static int Cached => Cache.Count;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Performance", "ZdoFastSerialize", true,
                "Dedicated server: serialize changed world objects a little every frame between saves, so a save has less to write at once");
            BudgetMs = ServerConfig.Bind(config, "Performance", "ZdoFastSerializeBudgetMs", 1f,
                "Milliseconds per frame the serializing may take");
        }

        private static bool On => Enabled != null && Enabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated()
                                  && ZDOMan.instance != null;

        /// <summary>Per frame, before the spread save: serialize changed objects within the budget.</summary>
        public static void Prepare()
        {
            if (!On)
            {
                if (ZDOMan.instance == null && Cache.Count > 0) { Cache.Clear(); _walk = null; _for = null; }
                return;
            }
            if (!ReferenceEquals(_for, ZDOMan.instance))
            {
                _for = ZDOMan.instance;
                Cache.Clear();
                _walk = null;
            }
            Dictionary<ZDOID, ZDO> all = ObjectsById(ZDOMan.instance);
            if (all == null) return;
            float budget = BudgetMs?.Value ?? 1f;
            Clock.Restart();
            try
            {
                while (Clock.Elapsed.TotalMilliseconds < budget)
                {
                    if (_walk == null) _walk = new List<KeyValuePair<ZDOID, ZDO>>(all).GetEnumerator();
                    if (!_walk.MoveNext())
                    {
                        _walk = null;
                        // One pass over the world done: forget objects that are gone.
                        if (Cache.Count > all.Count)
                        {
                            var gone = new List<ZDOID>();
                            foreach (ZDOID id in Cache.Keys) if (!all.ContainsKey(id)) gone.Add(id);
                            foreach (ZDOID id in gone) Cache.Remove(id);
                        }
                        return;
                    }
                    ZDO z = _walk.Current.Value;
                    if (z == null || !z.IsValid()) continue;
                    if (Cache.TryGetValue(z.m_uid, out Entry e) && e.Revision == z.DataRevision) continue;
                    Cache[z.m_uid] = new Entry { Revision = z.DataRevision, Bytes = Bytes(z) };
                    Prepared++;
                }
            }
            finally
            {
                Clock.Stop();
            }
        }

        private static byte[] Bytes(ZDO z)
        {
            Scratch.Clear();
            z.Save(Scratch);
            return Scratch.GetArray();
        }

        /// <summary>
        /// The cached bytes of an object, when they were made from its current data; null when
        /// it has to be written afresh.
        /// </summary>
        public static byte[] Get(ZDO z)
        {
            return z != null && Cache.TryGetValue(z.m_uid, out Entry e) && e.Revision == z.DataRevision ? e.Bytes : null;
        }

        /// <summary>
        /// Test: for up to <paramref name="max"/> objects, cached bytes against a fresh write.
        /// Entries whose object changed since are counted as stale, not as wrong.
        /// </summary>
        public static object Check(int max)
        {
            int looked = 0, same = 0, differ = 0, stale = 0, missing = 0;
            var examples = new List<string>();
            Dictionary<ZDOID, ZDO> all = ZDOMan.instance != null ? ObjectsById(ZDOMan.instance) : null;
            if (all != null)
            {
                foreach (var kv in all)
                {
                    if (looked >= max) break;
                    looked++;
                    if (!Cache.TryGetValue(kv.Key, out Entry e)) { missing++; continue; }
                    if (e.Revision != kv.Value.DataRevision) { stale++; continue; }
                    byte[] fresh = Bytes(kv.Value);
                    bool eq = fresh.Length == e.Bytes.Length;
                    for (int i = 0; eq && i < fresh.Length; i++) eq = fresh[i] == e.Bytes[i];
                    if (eq) same++;
                    else
                    {
                        differ++;
                        if (examples.Count < 8) examples.Add(kv.Key.ToString());
                    }
                }
            }
            return new { on = On, cached = Cache.Count, prepared = Prepared, looked, same, differ, stale, missing, examples };
        }
    }
}
