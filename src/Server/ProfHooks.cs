using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimMMO.Server
{
    // Times the hottest game methods (combat, spawning, AI ticks, networking,
    // saving) without editing any of them. The prefix takes a Stopwatch
    // timestamp, the finalizer adds the delta to Prof under "hook:Type.Method".
    //
    // Both halves bail out with one static read when Prof is off. Methods that
    // don't exist on this game build are skipped with a line in the boot log
    // rather than throwing.
    public static class ProfHooks
    {
        private static Harmony _harmony;
        public static bool Installed { get; private set; }
        // Number of timed methods.
        public static int Count { get { return Map.Count; } }

        // Method -> its Prof entry.
        private static readonly Dictionary<MethodBase, Prof.Sys> Map = new Dictionary<MethodBase, Prof.Sys>();
        // Patch targets as type/method-name pairs.
        private static readonly object[] Targets = new object[]{
            typeof(Character), "RPC_Damage", typeof(Character), "Awake", typeof(Character), "CustomFixedUpdate",
            typeof(MonsterAI), "UpdateAI", typeof(AnimalAI), "UpdateAI", typeof(MonsterAI), "UpdateTarget",
            typeof(SpawnSystem), "UpdateSpawning", typeof(SpawnSystem), "Spawn",
            typeof(ZDOMan), "Update", typeof(ZDOMan), "SendZDOs", typeof(ZDOMan), "RPC_ZDOData",
            typeof(ZDOMan), "CreateSyncList", typeof(ZDOMan), "ReleaseNearbyZDOS", typeof(ZDOMan), "PrepareSave",
            typeof(ZNetScene), "CreateDestroyObjects", typeof(ZNetScene), "Update", typeof(ZNetScene), "CreateObject",
            typeof(ZNet), "Update", typeof(ZNet), "SaveWorld", typeof(ZNet), "RPC_PeerInfo", typeof(ZRoutedRpc), "RPC_RoutedRPC",
            typeof(ZNetView), "Awake",
            // Container open, attacks, building damage, resource picking,
            // death loot, zone and game ticks.
            typeof(Container), "RPC_RequestOpen", typeof(Attack), "DoMeleeAttack", typeof(Attack), "DoAreaAttack",
            typeof(Attack), "ProjectileAttackTriggered", typeof(WearNTear), "RPC_Damage", typeof(WearNTear), "UpdateWear",
            typeof(Destructible), "RPC_Damage", typeof(Pickable), "RPC_Pick", typeof(Piece), "Awake",
            typeof(Ragdoll), "SaveLootList", typeof(ZoneSystem), "Update", typeof(Game), "Update",
            // Transform and animation sync of every synced object.
            typeof(ZSyncTransform), "CustomFixedUpdate", typeof(ZSyncAnimation), "CustomFixedUpdate",
        };
        private static readonly List<string> Skipped = new List<string>();

        public static void Install()
        {
            // Marked installed before any patching, so a second call does nothing even if some
            // targets were skipped.
            if (Installed) return;
            Installed = true;
            _harmony = new Harmony("com.dalromex.valheimmmo.prof");
            MethodInfo pre = AccessTools.Method(typeof(ProfHooks), "Pre");
            MethodInfo fin = AccessTools.Method(typeof(ProfHooks), "Fin");
            // Targets alternates type and method name. Stepping by two with i + 1 bounds means a
            // trailing unpaired entry is ignored.
            for (int i = 0; i + 1 < Targets.Length; i += 2)
            {
                Type t = (Type)Targets[i]; string n = (string)Targets[i + 1];
                try
                {
                    MethodInfo m = AccessTools.Method(t, n);
                    // An abstract method has no body to patch, so it is logged as not found like a
                    // missing one.
                    if (m == null || m.IsAbstract) { Skipped.Add(t.Name + "." + n + " (not found)"); continue; }
                    // The entry is in Map before the patch goes live, so Fin can find it from the
                    // first timed call.
                    Map[m] = Prof.Get("hook:" + t.Name + "." + n);
                    // Priority 800 runs this prefix ahead of default-priority prefixes, so their
                    // time is counted. The priority-0 finalizer runs late and also runs when the
                    // method throws, so failing calls are timed too.
                    try
                    {
                        _harmony.Patch(m,
                            prefix: new HarmonyMethod(pre) { priority = 800 },
                            finalizer: new HarmonyMethod(fin) { priority = 0 });
                    }
                    catch { Map.Remove(m); throw; }
                }
                catch (Exception e) { Skipped.Add(t.Name + "." + n + " (" + e.GetType().Name + ")"); }
            }
            Plugin.Log.LogInfo("Prof: " + Map.Count + " hot methods timed" + (Skipped.Count > 0 ? ", skipped " + string.Join(", ", Skipped) : ""));
        }

        // Other patches on the timed methods, per method: a patch counts as
        // ours when its owner contains "valheimmmo"; the profiler's own
        // patches are left out.
        public static object PatchCounts()
        {
            List<object> rows = new List<object>();
            foreach (KeyValuePair<MethodBase, Prof.Sys> kv in Map)
            {
                Patches info = Harmony.GetPatchInfo(kv.Key); if (info == null) continue;
                int ours = 0, others = 0;
                foreach (Patch pt in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    // The profiler's own prefix and finalizer are not counted.
                    if (pt.owner == "com.dalromex.valheimmmo.prof") continue;
                    others++;
                    // A patch whose owner contains "valheimmmo" counts in both ours and others, so
                    // ours never exceeds others.
                    if (pt.owner != null && pt.owner.IndexOf("valheimmmo", StringComparison.OrdinalIgnoreCase) >= 0) ours++;
                }
                if (others > 0) rows.Add(new { method = kv.Value.Name, ours = ours, others = others });
            }
            return rows;
        }

        // Found by name in Install, so they carry no Harmony attributes.
        private static void Pre(MethodBase __originalMethod, out long __state)
        {
            // Zero means "not timing". Fin skips it, so a call that starts while Prof is off is
            // never recorded.
            __state = Prof.On ? Stopwatch.GetTimestamp() : 0;
        }

        private static void Fin(MethodBase __originalMethod, long __state)
        {
            // Also skips when Prof is switched off between prefix and finalizer.
            if (__state == 0 || !Prof.On) return;
            Prof.Sys s;
            // The recorded delta is in raw Stopwatch ticks, whose length depends on
            // Stopwatch.Frequency.
            if (Map.TryGetValue(__originalMethod, out s)) Prof.Record(s, Stopwatch.GetTimestamp() - __state);
        }
    }
}
