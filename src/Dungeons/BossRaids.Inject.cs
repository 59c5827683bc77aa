/*
 * Builds the boss raid events for an event system. For each enabled random army event, it picks
 * the strongest boss among that event's required defeat keys, clones the event under the prefixed
 * name, and appends a single boss spawn to the clone's spawn list. The clones are not random, so
 * they start only when ServerTick requests them by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Dungeons
{
    internal static partial class BossRaids
    {
        /// <summary>
        /// Clona cada evento aleatorio "army_*" com o boss de maior ordem entre as chaves exigidas (um evento por boss), somando o boss aos spawns.
        /// </summary>
        internal static void Inject(RandEventSystem sys)
        {
            if (!ModConfig.BossRaidEnabled.Value || sys == null || ZNetScene.instance == null)
            {
                return;
            }
            foreach (RandomEvent ev in sys.m_events)
            {
                // A prefixed event already present means injection already ran on this system;
                // returning prevents duplicates.
                if (ev != null && ev.m_name.StartsWith(Prefix))
                {
                    return;
                }
            }
            List<RandomEvent> added = new List<RandomEvent>();
            HashSet<string> used = new HashSet<string>();
            foreach (RandomEvent ev in sys.m_events)
            {
                if (ev == null || !ev.m_enabled || !ev.m_random || !ev.m_name.StartsWith("army_"))
                {
                    continue;
                }
                BossRef boss = null;
                // Example: required keys defeated_gdking and defeated_bonemass pick Bonemass,
                // since Order 3 beats 2. Keys that match no table entry leave boss null, and the
                // event is skipped.
                foreach (string key in ev.m_requiredGlobalKeys)
                {
                    foreach (BossRef b in Bosses)
                    {
                        if (string.Equals(b.Key, key, StringComparison.OrdinalIgnoreCase) && (boss == null || b.Order > boss.Order))
                        {
                            boss = b;
                        }
                    }
                }
                // used keeps one event per boss, so for each prefab the first army event in list
                // order wins.
                if (boss == null || used.Contains(boss.Prefab))
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(boss.Prefab);
                // Skips bosses whose prefab is not registered in the scene or has no Character
                // component.
                if (prefab == null || prefab.GetComponent<Character>() == null)
                {
                    continue;
                }
                RandomEvent clone = ev.Clone();
                clone.m_name = Prefix + boss.Prefab;
                clone.m_startMessage = boss.Title + " retorna para se vingar!";
                clone.m_endMessage = "";
                // Example: an original duration of 90 with a configured minimum of 300 gives 300.
                clone.m_duration = Mathf.Max(ev.m_duration, ModConfig.BossRaidMinDuration.Value);
                clone.m_random = false;
                // Complementing None sets every biome bit, so the clone is not restricted to the
                // original event's biome.
                clone.m_biome = ~Heightmap.Biome.None;
                SpawnSystem.SpawnData first = ev.m_spawn.Count > 0 ? ev.m_spawn[0] : null;
                SpawnSystem.SpawnData bossSpawn = new SpawnSystem.SpawnData
                {
                    m_name = "MMO " + boss.Title,
                    m_enabled = true,
                    m_prefab = prefab,
                    m_maxSpawned = 1,
                    m_groupSizeMin = 1,
                    m_groupSizeMax = 1,
                    m_spawnChance = 100f,
                    m_spawnInterval = 1f,
                    m_spawnDistance = 40f,
                    m_spawnRadiusMin = first != null ? first.m_spawnRadiusMin : 0f,
                    m_spawnRadiusMax = first != null ? first.m_spawnRadiusMax : 0f,
                    m_biome = ~Heightmap.Biome.None,
                    m_biomeArea = Heightmap.BiomeArea.Edge | Heightmap.BiomeArea.Median,
                    m_spawnAtDay = true,
                    m_spawnAtNight = true,
                    m_minAltitude = -1000f,
                    m_maxAltitude = 1000f,
                    m_minTilt = 0f,
                    m_maxTilt = 60f,
                    m_groupRadius = 5f
                };
                // Builds a new list from the original, so adding the boss leaves ev.m_spawn
                // unchanged.
                clone.m_spawn = new List<SpawnSystem.SpawnData>(ev.m_spawn) { bossSpawn };
                added.Add(clone);
                used.Add(boss.Prefab);
            }
            // Events are added only after the loop because adding to sys.m_events while
            // enumerating it would throw.
            foreach (RandomEvent ev in added)
            {
                sys.m_events.Add(ev);
            }
            if (added.Count > 0)
            {
                Plugin.Log.LogInfo("[Raid de boss] " + added.Count + " eventos criados: " + string.Join(", ", added.ConvertAll(e => e.m_name)));
            }
        }
    }
}
