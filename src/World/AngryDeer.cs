/*
 * Turns a deer killed by a player into a charging stag, by chance. Register waits for the vanilla
 * prefabs and builds the stag as a clone of Deer. The death prefix runs only on the deer's owner,
 * spawns the stag where the deer fell and stamps the network time in its ZDO. On every AI tick,
 * the UpdateAI prefix reads that stamp. For AngrySeconds after it, the stag runs at the closest
 * player and rams them on a per-instance cooldown; after that, ordinary AnimalAI takes over again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // A deer that remembers being shot. A deer a player kills has a small chance of
    // leaving a "Vengeful Stag". For a minute, the stag charges the closest player
    // within reach.
    //
    // The stag is a new object spawned where the deer fell. It is a real prefab, cloned
    // from the Deer, so it can be saved with a world and its ZNetView owner handed around.
    //
    // AnimalAI only knows how to flee. While the stag is angry, the prefix replaces that
    // with a charge.
    [HarmonyPatch]
    public static class AngryDeer
    {
        public const string Prefab = "MMO_AngryDeer";
        public const string KeyAngryAt = "ValheimMMO.AngryAt";
        public const float AngrySeconds = 60f;
        public const float ChaseRange = 30f;
        public const float RamInterval = 2f;
        public const float RamDamage = 12f;
        public const float RamPush = 60f;

        public static ConfigEntry<float> ChanceEntry;
        public static float Chance => Mathf.Clamp01(ChanceEntry?.Value ?? 0.05f);

        public static void Bind(ConfigFile config)
        {
            ChanceEntry = ServerConfig.Bind<float>(config, "World", "AngryDeerChance", 0.05f,
                "Chance (0 to 1) that a deer a player kills leaves a Vengeful Stag that charges them (0 = never)");
        }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
        }

        static void AddPrefab()
        {
            // Unsubscribing first means the clone is built once, even if the event fires again
            // later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
            if (PrefabManager.Instance.GetPrefab("Deer") == null)
            {
                Plugin.Log.LogWarning("Angry deer: no Deer prefab");
                return;
            }
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Deer");
            go.GetComponent<Character>().m_name = "Vengeful Stag";
            Tameable tame = go.GetComponent<Tameable>();
            // With the Tameable gone, the stag keeps no taming component from the Deer it was
            // cloned from.
            if (tame != null) UnityEngine.Object.DestroyImmediate(tame);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
        }

        public static bool IsAngry(Character c)
        {
            // This matches by prefab name only, so a stag counts as angry even after its minute is
            // over; the time check is made in UpdateAI.
            return c != null && Utils.GetPrefabName(c.gameObject) == Prefab;
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        static void Character_OnDeath(Character __instance)
        {
            if (__instance == null || Utils.GetPrefabName(__instance.gameObject) != "Deer") return;
            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the owner of the dying deer goes on, so one death spawns at most one stag
            // across all machines.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // With Chance 0.05, Random.value falls below it about once in twenty kills; with
            // Chance 0, the roll always fails.
            if (!(LastHit(__instance)?.GetAttacker() is Player) || UnityEngine.Random.value >= Chance) return;
            Spawn(__instance.transform.position, __instance.transform.rotation, __instance.GetLevel());
        }

        public static Character Spawn(Vector3 at, Quaternion rot, int level)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefab) : null;
            if (prefab == null) return null;
            // The stag is spawned 0.3 m above the point where the deer fell.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.3f, rot);
            Character c = go.GetComponent<Character>();
            // A level above 1 is copied from the deer, so a two-star deer leaves a two-star stag.
            if (c != null && level > 1) c.SetLevel(level);
            ZNetView nview = go.GetComponent<ZNetView>();
            // The stamp is network time in ticks, so it is the same on every machine; a later
            // owner of the ZDO measures the minute from the same moment.
            if (nview != null && nview.IsValid()) nview.GetZDO().Set(KeyAngryAt, ZNet.instance.GetTime().Ticks);
            return c;
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        [HarmonyPrefix]
        static bool AnimalAI_UpdateAI(AnimalAI __instance, float dt, ref bool __result)
        {
            Character c = __instance.GetComponent<Character>();
            if (!IsAngry(c) || c.IsDead()) return true;
            ZNetView nview = c.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;

            long at = nview.GetZDO().GetLong(KeyAngryAt, 0L);
            // A stamp of 0 means the stag was never stamped. For example, a stamp from 61 s ago is
            // over AngrySeconds, so the original AI runs.
            if (at == 0L || (ZNet.instance.GetTime() - new DateTime(at)).TotalSeconds > AngrySeconds) return true;

            Player p = Player.GetClosestPlayer(c.transform.position, ChaseRange);
            if (p == null || p.IsDead()) return true;

            Vector3 to = p.transform.position - c.transform.position;
            // For example, a radius of 0.5 gives a reach of 2.1; MoveTo then stops at 1.68 m, and
            // a ram lands within 2.5 m.
            float reach = 1.6f + c.GetRadius();
            // MoveTo is called through reflection with dt, the player's position, the stop
            // distance and true.
            MoveTo?.Invoke(__instance, new object[] { dt, p.transform.position, reach * 0.8f, true });

            if (to.magnitude <= reach + 0.4f)
            {
                int id = c.GetInstanceID();
                float next;
                // A stag with no entry yet rams at once; after that, it rams at most once per
                // RamInterval.
                if (!NextRam.TryGetValue(id, out next) || Time.time >= next)
                {
                    NextRam[id] = Time.time + RamInterval;
                    // Zeroing y keeps the push horizontal.
                    to.y = 0f;
                    HitData hit = new HitData
                    {
                        m_point = p.GetCenterPoint(),
                        m_dir = to.normalized,
                        m_pushForce = RamPush,
                        m_staggerMultiplier = 1f,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    hit.m_damage.m_blunt = RamDamage;
                    hit.SetAttacker(c);
                    p.Damage(hit);
                }
            }

            // Returning false with __result set skips the original UpdateAI for this tick.
            __result = true;
            return false; // nothing of the original AI is wanted now
        }

        static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        static readonly System.Reflection.MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo");
        /// <summary>
        /// Next ram time per stag, keyed by Unity instance ID, so it is local to this machine.
        /// </summary>
        static readonly Dictionary<int, float> NextRam = new Dictionary<int, float>();
    }
}
