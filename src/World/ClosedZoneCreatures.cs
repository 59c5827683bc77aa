using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Progression;

namespace ValheimMMO.World
{
    /// <summary>
    /// Creatures spawned in a closed zone: they are no enemies of players standing on open land,
    /// and they are despawned when they stay on open land. A creature is from a closed zone if its
    /// spawn point lies there. Tamed, summoned, dungeon, raid and world-event creatures are exempt.
    /// </summary>
    [HarmonyPatch]
    public static class ClosedZoneCreatures
    {
        /// <summary>How many creatures were despawned for staying on open land.</summary>
        public static int Despawned;

        /// <summary>How long a closed-zone creature may stay on open land before it is despawned.</summary>
        public const float OutsideSeconds = 5f;
        private const float OutsideCheckEvery = 1f;
        private const float PlayerCheckEvery = 0.5f;
        private static readonly Dictionary<int, Seen> Creatures = new Dictionary<int, Seen>();
        private static readonly Dictionary<int, Seen> Players = new Dictionary<int, Seen>();
        private static readonly Dictionary<int, float> OutsideSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextOutsideCheck = new Dictionary<int, float>();

        private static ConfigEntry<bool> _on;
        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Progression", "LockClosedZoneCreatures", true,
                "A closed zone's creatures (spawned in its biome) and players on open land don't fight; they give no XP, loot, quest credit or achievements and can't be tamed");
        }

        /// <summary>
        /// Whether a creature is from a closed zone, cached per creature for a few seconds and as
        /// long as the number of open zones is unchanged.
        /// </summary>
        public static bool IsLocked(Character c)
        {
            // When every zone is open, no creature can be from a closed one.
            if (c == null || c.IsPlayer() || (_on != null && !_on.Value) ||
                OpenZones.Count >= Zones.All.Length)
            {
                return false;
            }

            int id = c.GetInstanceID();
            Seen seen;
            // A verdict is reused only while the open-zone count matches and it is under 10 s old.
            // Opening a zone invalidates it at once.
            if (Creatures.TryGetValue(id, out seen) && seen.Zones == OpenZones.Count && Time.time < seen.Until)
            {
                return seen.Value;
            }
            // Entries for destroyed creatures are never removed one by one, so the whole cache is
            // dropped past this size.
            if (Creatures.Count > 4096)
            {
                Creatures.Clear();
            }

            bool locked = Compute(c);
            Creatures[id] = new Seen { Value = locked, Zones = OpenZones.Count, Until = Time.time + 10f };
            return locked;
        }

        /// <summary>The verdict itself, uncached.</summary>
        private static bool Compute(Character c)
        {
            if (c.IsTamed() || MobLevels.IsSummoned(c) || DungeonMobs.IsDungeonMob(c))
            {
                return false;
            }

            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a valid ZDO there is no spawn point, and the creature is treated as not
            // locked.
            if (zdo == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(zdo.GetString("ValheimMMO.RaidMob", "")) ||
                !string.IsNullOrEmpty(zdo.GetString("ValheimMMO.WorldEvent", "")))
            {
                return false;
            }
            // Without a stored spawn point the creature is judged by where it stands now.
            return !OpenAt(zdo.GetVec3(ZDOVars.s_spawnPoint, c.transform.position));
        }

        /// <summary>Whether a position lies in an open zone.</summary>
        public static bool OpenAt(Vector3 p)
        {
            return OpenZones.IsOpenAt(p);
        }

        /// <summary>Whether a player stands on open land, cached briefly.</summary>
        private static bool OnOpenLand(Character player)
        {
            int id = player.GetInstanceID();
            float now = Time.time;
            Seen seen;
            if (Players.TryGetValue(id, out seen) && now < seen.Until)
            {
                return seen.Value;
            }
            // Cleared wholesale for the same reason as the creature cache.
            if (Players.Count > 512)
            {
                Players.Clear();
            }

            bool open = OpenAt(player.transform.position);
            Players[id] = new Seen { Value = open, Until = now + PlayerCheckEvery };
            return open;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPostfix]
        private static void MonsterAI_UpdateAI(MonsterAI __instance)
        {
            if (_on != null && !_on.Value)
            {
                return;
            }
            Character c = __instance.GetComponent<Character>();
            if (c == null || c.IsDead())
            {
                return;
            }
            int id = c.GetInstanceID();
            float now = Time.time;
            float next;
            // Each creature is examined at most once per OutsideCheckEvery.
            if (NextOutsideCheck.TryGetValue(id, out next) && now < next)
            {
                return;
            }
            if (NextOutsideCheck.Count > 4096)
            {
                // Both are cleared together, so a despawn timer never outlives its check schedule.
                NextOutsideCheck.Clear();
                OutsideSince.Clear();
            }
            NextOutsideCheck[id] = now + OutsideCheckEvery;
            if (!IsLocked(c))
            {
                // An unlocked creature, including one tamed since, loses any running timer.
                OutsideSince.Remove(id);
                return;
            }
            // On closed ground (or above 1000 m) a closed-zone creature is left alone; on open
            // land, the five seconds are counted.
            if (c.transform.position.y > 1000f || !OpenAt(c.transform.position))
            {
                OutsideSince.Remove(id);
                return;
            }
            float at;
            if (!OutsideSince.TryGetValue(id, out at))
            {
                // The first sighting on open land only starts the timer.
                OutsideSince[id] = now;
                return;
            }
            // Checks run once a second. A creature first seen at 10.0 goes at the check at or
            // after 15.0.
            if (now - at < OutsideSeconds)
            {
                return;
            }
            // Only the owner of the creature despawns it.
            ZNetView view = c.GetComponent<ZNetView>();
            // Non-owners keep the timer and look again next second, so a creature whose ownership
            // moves here is still handled.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            OutsideSince.Remove(id);
            NextOutsideCheck.Remove(id);
            Despawned++;
            // ZNetScene.Destroy removes the networked object for every peer, not just here.
            ZNetScene.instance.Destroy(c.gameObject);
        }

        [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
        [HarmonyPostfix]
        private static void BaseAI_IsEnemy(Character a, Character b, ref bool __result)
        {
            // This only ever turns hostility off; it never makes two characters enemies.
            if (!__result)
            {
                return;
            }
            if (a == null || b == null)
            {
                return;
            }

            bool aPlayer = a.IsPlayer();
            bool bPlayer = b.IsPlayer();
            if (aPlayer == bPlayer)
            {
                // Creature–creature and player–player pairs are left alone.
                return;
            }

            Character creature = aPlayer ? b : a;
            Character player = aPlayer ? a : b;

            // The pair is symmetric, so a player on open land also stops targeting the creature.
            if (IsLocked(creature) && OnOpenLand(player))
            {
                __result = false;
            }
        }

        /// <summary>Tests: forgets the cached verdicts.</summary>
        public static void TestForget()
        {
            Creatures.Clear();
        }

        public static object Stats()
        {
            return new { despawned = Despawned, cached = Creatures.Count };
        }

        /// <summary>
        /// Tests: a dry closed-zone spot near <paramref name="at"/>, searched in rings outwards;
        /// null when there is none.
        /// </summary>
        public static Vector3? TestClosedLandNear(Vector3 at)
        {
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null || ZoneSystem.instance == null)
            {
                return null;
            }
            // 80 rings 50 m apart, the nearest first.
            for (float r = 50f; r <= 4000f; r += 50f)
            {
                for (int i = 0; i < 48; i++)
                {
                    // Steps of π/24 give 48 points 7.5° apart on each ring.
                    float a = i * Mathf.PI / 24f;
                    float x = at.x + Mathf.Cos(a) * r;
                    float z = at.z + Mathf.Sin(a) * r;
                    Heightmap.Biome ck = wg.GetBiome(x, z, 0.02f, false);
                    if (ck == Heightmap.Biome.Ocean || OpenZones.IsOpen(ck))
                    {
                        continue;
                    }
                    float y = wg.GetHeight(x, z);
                    // Must stand at least 1.5 m above the water level, so the spot is dry.
                    if (y < ZoneSystem.instance.m_waterLevel + 1.5f)
                    {
                        continue;
                    }
                    return new Vector3(x, y, z);
                }
            }
            return null;
        }

        /// <summary>
        /// Tests: moves the creature's spawn point to the nearest closed land and forgets its cached
        /// verdict; null when there is none.
        /// </summary>
        public static Vector3? TestMarkFromClosedZone(Character c)
        {
            WorldGenerator wg = WorldGenerator.instance;
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (wg == null || view == null || !view.IsValid())
            {
                return null;
            }
            Vector3 at = c.transform.position;
            for (float r = 100f; r <= 4000f; r += 100f)
            {
                for (int i = 0; i < 36; i++)
                {
                    // Steps of π/18 give 36 points 10° apart on rings 100 m apart. Only the biome
                    // is tested here.
                    float a = i * Mathf.PI / 18f;
                    Vector3 p = new Vector3(at.x + Mathf.Cos(a) * r, 0f, at.z + Mathf.Sin(a) * r);
                    Heightmap.Biome biome = wg.GetBiome(p.x, p.z, 0.02f, false);
                    if (biome == Heightmap.Biome.Ocean || OpenZones.IsOpen(biome))
                    {
                        continue;
                    }
                    p.y = wg.GetHeight(p.x, p.z);
                    view.GetZDO().Set(ZDOVars.s_spawnPoint, p);
                    // Forgetting the cached verdict makes the next IsLocked recompute it from the
                    // new spawn point.
                    Creatures.Remove(c.GetInstanceID());
                    return p;
                }
            }
            return null;
        }

        public static object Describe(Character c)
        {
            if (c == null)
            {
                return null;
            }
            ZNetView view = c.GetComponent<ZNetView>();
            // Falls back to the current position when there is no ZDO or no stored spawn point.
            Vector3 spawn = view?.GetZDO()?.GetVec3(ZDOVars.s_spawnPoint, c.transform.position) ?? c.transform.position;
            return new { locked = IsLocked(c), open = OpenAt(spawn), ground = OpenAt(c.transform.position) };
        }

        private sealed class Seen
        {
            public bool Value;
            public int Zones;
            public float Until;
        }
    }
}
