using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server
{
    // Cost attribution, not speed: how much garbage each part of the vanilla
    // server loop allocates, in KB per call, so the garbage-collector work can
    // be targeted. Sampled every 20th frame only - GC.GetTotalMemory is a
    // runtime call.
    [HarmonyPatch]
    public static class GarbageSampling
    {
        private static readonly Dictionary<string, ServerPerf.Counter> Counters = new Dictionary<string, ServerPerf.Counter>();

        static long Begin()
        {
            // -1 marks an unsampled call, and End drops it, so only every 20th frame on the server
            // is measured.
            if (!Automation.TestBridge.IsServer || Time.frameCount % 20 != 0) return -1;
            return System.GC.GetTotalMemory(false);
        }

        static void End(long start, string name)
        {
            if (start < 0) return;
            // Negative means the collector ran during the call, not that the
            // call made no garbage.
            long grew = System.GC.GetTotalMemory(false) - start;
            if (grew < 0) return;
            ServerPerf.Counter c;
            // One counter per stage name, created on first use and reused after that. Its key is
            // "allocKB:" plus the name.
            if (!Counters.TryGetValue(name, out c)) Counters[name] = c = ServerPerf.Get("allocKB:" + name);
            // Bytes to KB: 2048 bytes of growth adds 2.0.
            lock (c) c.Add(grew / 1024.0);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        [HarmonyPrefix]
        static void ZNet_Update_Pre(out long __state) { __state = Begin(); }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        [HarmonyPostfix]
        static void ZNet_Update_Post(long __state) { End(__state, "vanilla.ZNet.Update"); }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        [HarmonyPrefix]
        static void ZDOMan_Update_Pre(out long __state) { __state = Begin(); }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        [HarmonyPostfix]
        static void ZDOMan_Update_Post(long __state) { End(__state, "vanilla.ZDOMan.Update"); }

        // Inside Update as well; measured separately.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
        [HarmonyPrefix]
        static void ZDOMan_SendZDOs_Pre(out long __state) { __state = Begin(); }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
        [HarmonyPostfix]
        static void ZDOMan_SendZDOs_Post(long __state) { End(__state, "vanilla.ZDOMan.SendZDOs"); }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
        [HarmonyPrefix]
        static void ZNetScene_Update_Pre(out long __state) { __state = Begin(); }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Update))]
        [HarmonyPostfix]
        static void ZNetScene_Update_Post(long __state) { End(__state, "vanilla.ZNetScene.Update"); }
    }
}
