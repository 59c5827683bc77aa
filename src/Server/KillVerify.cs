using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Server
{
    // A kill reported by a client is trusted only once the server sees the creature dead too: at once, or
    // within Wait seconds; otherwise the report is refused.
    public static class KillVerify
    {
        public const float Wait = 5f;             // seconds

        /// <summary>
        /// Counts reports that timed out while the creature was still alive.
        /// </summary>
        public static int Refused;

        struct Pending
        {
            public ZDOID Id;
            public float Until;
            public string What;
            public Action Accept;
        }

        static readonly List<Pending> Waiting = new List<Pending>();

        // True when the server simulation is on and not in hybrid mode, so the server sees creature deaths itself.
        public static bool ServerSeesDeaths
        {
            get { return ServerSimulation.Enabled && !ServerSimulation.HybridNow; }
        }

        // Accepts right away when the creature is already dead, otherwise queues it (once per creature)
        // until it dies or Wait runs out.
        public static void WhenDead(ZDOID id, string what, Action accept)
        {
            // A creature already dead is accepted at once, without queueing.
            if (Dead(id)) { accept(); return; }
            // A second report for a creature already waiting is dropped, and its accept never
            // runs.
            foreach (Pending p in Waiting) if (p.Id == id) return;
            Waiting.Add(new Pending { Id = id, Until = Time.time + Wait, What = what, Accept = accept });
        }

        public static void Tick()
        {
            if (Waiting.Count == 0) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                Pending p = Waiting[i];
                bool dead = Dead(p.Id);
                if (!dead && Time.time < p.Until) continue;
                // Removed before Accept runs, so an Accept that throws is logged once and never
                // retried.
                Waiting.RemoveAt(i);
                if (dead) try { p.Accept(); } catch (Exception ex) { Plugin.Log.LogError("KillVerify: " + p.What + ": " + ex); }
                else
                {
                    Refused++;
                    Plugin.Log.LogWarning("KillVerify: refused '" + p.What + "': the creature is still alive on the server " + Wait + " s after the report");
                }
            }
        }

        // No ZDO, or health at 0 or below.
        static bool Dead(ZDOID id)
        {
            // Without a ZDO manager nothing counts as dead, so waiting reports time out and are
            // refused.
            if (ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // A missing ZDO counts as dead. A missing health value defaults to 1, which counts as
            // alive.
            return zdo == null || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f;
        }
    }
}
