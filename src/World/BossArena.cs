using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // while a boss is in a fight its owner publishes the fight's spot on the boss's zdo; no creature spawns within the arena's radius of it
    [HarmonyPatch]
    public static class BossArena
    {
        public const string UntilKey = "ValheimMMO.ArenaUntil";
        public const string AtKey = "ValheimMMO.ArenaAt";

        // distance from the fight's spot the arena covers
        public const float Radius = 60f;
        // seconds the arena holds after it was last published
        public const float Hold = 20f;

        static float _next;

        // how many spawns an arena has refused
        public static int Blocked { get; private set; }

        // called while the fight goes on: stores the arena's spot and how long it holds on the boss's zdo
        public static void Publish(Character boss, Vector3 home)
        {
            ZNetView view = boss != null ? boss.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ZNet.instance == null) return;
            ZDO z = view.GetZDO();
            // Network time, so every peer reads the same expiry. It lapses 20 s after the last
            // publish; the controller republishes every 0.5 s.
            z.Set(UntilKey, (float)ZNet.instance.GetTimeSeconds() + Hold);
            z.Set(AtKey, home);
        }

        static void Refresh()
        {
            // The list is rebuilt at most once a second, so an arena may linger up to 1 s after it
            // expires.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            Active.Clear();
            if (ZNet.instance == null) return;
            float now = (float)ZNet.instance.GetTimeSeconds();
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || !ch.IsBoss() || ch.IsDead()) continue;
                ZNetView view = ch.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                ZDO z = view.GetZDO();
                if (z.GetFloat(UntilKey, 0f) <= now) continue;
                // Without a stored spot, the boss's own position is used.
                Active.Add(z.GetVec3(AtKey, ch.transform.position));
            }
        }

        public static bool Any { get { Refresh(); return Active.Count > 0; } }

        public static bool Inside(Vector3 p)
        {
            Refresh();
            foreach (Vector3 at in Active)
            {
                // Horizontal distance only; height is ignored.
                if (Utils.DistanceXZ(at, p) < Radius) return true;
            }
            return false;
        }

        // a creature inside an arena that is not the boss, a player, tamed, summoned or under its own rules
        public static bool Bystander(Character c)
        {
            // The cheap checks and Any come first, so most calls end before scanning arenas.
            if (c == null || c is Player || c.IsBoss() || c.IsTamed() || !Any) return false;
            if (CreatureAI.OwnRules(c) || MobLevels.IsSummoned(c)) return false;
            return Inside(c.transform.position);
        }

        // both the world spawner and spawn areas are refused inside an arena
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        [HarmonyPrefix]
        static bool SpawnSystem_Spawn_Pre(Vector3 spawnPoint)
        {
            if (!Inside(spawnPoint)) return true;
            Blocked++;
            return false;
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        [HarmonyPrefix]
        static bool SpawnArea_SpawnOne_Pre(SpawnArea __instance, ref bool __result)
        {
            // Spawn areas are judged by their own position, not where the creature would appear.
            if (!Inside(__instance.transform.position)) return true;
            Blocked++;
            // Reports no spawn to the caller.
            __result = false;
            return false;
        }

        static readonly List<Vector3> Active = new List<Vector3>();
    }
}
