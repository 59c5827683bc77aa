using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Quests;

namespace ValheimMMO.World
{
    // Creatures respawn faster where players with a kill quest for them are. Each player publishes their unfinished kill targets and their level on their ZDO.
    // Before a spawn system updates, a spawner whose creature is wanted by at least MinPlayers players within Range gets a shorter interval and a higher cap, as long as fewer than two per holder are alive.
    // Meadows spawners speed up near new characters, and Greydwarf spawners follow the number of players near. Every changed value is restored after the update.
    [HarmonyPatch]
    public static class SpawnDemand
    {
        /// <summary>
        /// Publish writes these keys and Apply on other peers reads them; both must use the same
        /// names.
        /// </summary>
        public const string KeyDemand = "ValheimMMO.KillDemand";
        public const string KeyLevel = "ValheimMMO.KillDemandLevel";
        public const float Range = 100f;
        // Creatures of its kind inside this range, per holder, at which the demand counts as met.
        public const int WantedPerPlayer = 2;
        // At most this many extra creatures per spawner from demand.
        public const int ExtraCap = 3;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinPlayers;
        internal static ConfigEntry<int> StarterMaxLevel;
        internal static ConfigEntry<float> MaxSpeedup;
        internal static ConfigEntry<float> StarterSpeedup;
        // Greydwarf tuning for one player near. Set SoloShare to 1 to keep vanilla counts.
        internal static ConfigEntry<float> GreydwarfSoloShare;
        internal static ConfigEntry<bool> GreydwarfByPlayers;

        private static string _published;
        private static int _publishedLevel;
        private static ZDOID _publishedId;
        private static bool _warned;
        // Read by the selftest: how many spawner entries had their timers or caps changed.
        public static int Sped;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Quests", "DemandSpawns", true, "Creatures that several players have a kill quest for respawn faster where those players are, and starting-area Meadows creatures respawn faster for new characters");
            MinPlayers = ServerConfig.Bind(config, "Quests", "DemandMinPlayers", 2, "Players near each other with the same kill target before its creatures respawn faster");
            MaxSpeedup = ServerConfig.Bind(config, "Quests", "DemandMaxSpeedup", 3f, "The most a creature's respawn is sped up by quest demand (3 = a third of the normal wait). 1 turns demand off");
            StarterSpeedup = ServerConfig.Bind(config, "Quests", "StarterSpeedup", 1.6f, "Respawn speed-up of Meadows creatures while a character of StarterMaxLevel or lower is near (1 = off)");
            StarterMaxLevel = ServerConfig.Bind(config, "Quests", "StarterMaxLevel", 5, "Characters up to this level count as new for StarterSpeedup");
            GreydwarfByPlayers = ServerConfig.Bind(config, "Spawns", "GreydwarfByPlayers", true, "Greydwarf spawns follow the players near: fewer for one player, vanilla for two, more for each player beyond");
            GreydwarfSoloShare = ServerConfig.Bind(config, "Spawns", "GreydwarfSoloShare", 0.6f, "With one player near: this share of vanilla's greydwarves at once (at least one), and the respawn this much slower");
        }

        // The unfinished kill targets of one player's active quests, unique regardless of case, joined by '|'.
        public static string TargetsOf(Player p)
        {
            // Sorted and case-insensitive, so the same targets always give the same string and
            // Publish's change check holds even when quest order differs.
            SortedSet<string> targets = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            QuestState state = QuestState.Get(p);
            foreach (string id in state.Active.Keys)
            {
                QuestDef d = QuestManager.Get(id);
                if (d == null) continue;
                for (int i = 0; i < d.objectives.Count; i++)
                {
                    ObjectiveDef o = d.objectives[i];
                    if (o.type != "kill" || string.IsNullOrEmpty(o.target)) continue;
                    // Objectives already at their count no longer ask for kills.
                    if (QuestManager.Progress(p, d, i) >= o.count) continue;
                    foreach (string t in o.target.Split('|'))
                    {
                        if (t.Length > 0) targets.Add(t.Trim());
                    }
                }
            }
            return string.Join("|", targets.ToArray());
        }

        // A player's published value only changes as their list and level change; each player writes their own copy and every other peer sees it.
        public static void Publish(Player p)
        {
            if (p == null || !(Enabled?.Value ?? true) || QuestState.Loading) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            string list = TargetsOf(p);
            int level = ProgressionData.Get(p).Level;
            // The first call always writes, since the stored list starts null, and an empty list
            // still differs from null.
            ZDOID id = nv.GetZDO().m_uid;
            if (list == _published && level == _publishedLevel && id == _publishedId) return;
            _published = list;
            _publishedLevel = level;
            _publishedId = id;
            nv.GetZDO().Set(KeyDemand, list);
            nv.GetZDO().Set(KeyLevel, level);
        }

        // Respawn divisor for one creature type: 1 where nothing is asked for or enough are alive, otherwise 1 + 0.5 per extra player. The starter rule can only raise it; MaxSpeedup is the cap for both.
        public static float Speedup(int holders, int alive, bool starter, int minPlayers, float maxSpeedup, float starterSpeedup)
        {
            float s = 1f;
            // Three holders with 4 alive and MinPlayers 2 gives min(3, 2) = 2; five holders reach
            // the default cap of 3. MaxSpeedup 1 or below keeps demand at 1.
            if (holders >= Mathf.Max(1, minPlayers) && alive < holders * WantedPerPlayer)
            {
                s = Mathf.Min(Mathf.Max(1f, maxSpeedup), 1f + 0.5f * (holders - 1));
            }
            // The starter speed-up of 1.6 is kept between 1 and the cap and never lowers a larger
            // demand value.
            if (starter) s = Mathf.Max(s, Mathf.Clamp(starterSpeedup, 1f, Mathf.Max(1f, maxSpeedup)));
            return Mathf.Max(1f, s);
        }

        // Greydwarf scaling by the number of players near: one player gets max = vanillaMax * soloShare (at least one) and a wait 1 / soloShare longer, two is vanilla, and each player beyond, up to three, adds a quarter to the respawn rate and one to the max.
        public static void GreydwarfScale(int players, int vanillaMax, float soloShare, out float waitFactor, out int max)
        {
            // Clamped, so one player's wait is at most 5 times vanilla. With share 0.6 and a
            // vanilla max of 3: wait 1.67 times, max RoundToInt(1.8) = 2. Four players: wait two
            // thirds, max 5; five or more add 3.
            soloShare = Mathf.Clamp(soloShare, 0.2f, 1f);
            if (players <= 1) { waitFactor = 1f / soloShare; max = Mathf.Max(1, Mathf.RoundToInt(vanillaMax * soloShare)); return; }
            int extra = Mathf.Min(3, players - 2);
            waitFactor = 1f / (1f + 0.25f * extra);
            max = vanillaMax + extra;
        }

        public static bool IsGreydwarf(string prefab)
        {
            return prefab != null && prefab.StartsWith("Greydwarf", StringComparison.Ordinal);
        }

        // Extra creatures a spawner may hold: one per holder beyond the first, up to ExtraCap, while the demand is not met.
        public static int ExtraMax(int holders, int alive, int minPlayers)
        {
            // Three holders with 2 alive may have 2 extra; once 6 are alive there are none.
            if (holders < Mathf.Max(1, minPlayers) || alive >= holders * WantedPerPlayer) return 0;
            return Mathf.Min(ExtraCap, holders - 1);
        }

        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        [HarmonyPrefix]
        private static void UpdateSpawning_Pre(SpawnSystem __instance, out List<Saved> __state)
        {
            // Null until Apply saves something, so an early return leaves the finalizer nothing to
            // restore.
            __state = null;
            try { Apply(__instance, ref __state); }
            catch (Exception e)
            {
                // Whatever was already changed goes back at once, and the update then runs with
                // vanilla values. The warning is logged once per session.
                Restore(__state);
                __state = null;
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Spawn demand: " + e.Message);
                }
            }
        }

        private static void Apply(SpawnSystem __instance, ref List<Saved> __state)
        {
            if (!(Enabled?.Value ?? true) || __instance == null || __instance.m_spawnLists == null) return;
            Vector3 center = __instance.transform.position;
            List<string[]> lists = new List<string[]>();
            bool starter = false;
            int nearby = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Utils.DistanceXZ(p.transform.position, center) > Range) continue;
                nearby++;
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null) continue;
                string list = z.GetString(KeyDemand, "");
                if (list.Length > 0) lists.Add(list.Split('|'));
                // A missing level reads as 99 and never counts as new; the character must also
                // stand in the Meadows.
                if (z.GetInt(KeyLevel, 99) <= (StarterMaxLevel?.Value ?? 5) && Heightmap.FindBiome(p.transform.position) == Heightmap.Biome.Meadows) starter = true;
            }
            // Two players near means vanilla greydwarf counts, so only one or three and more
            // scale.
            bool greydwarfScaled = (GreydwarfByPlayers?.Value ?? true) && nearby > 0 && nearby != 2;
            if (lists.Count == 0 && !starter && !greydwarfScaled) return;
            int minPlayers = MinPlayers?.Value ?? 2;
            float maxSpeedup = MaxSpeedup?.Value ?? 3f;
            float starterSpeedup = StarterSpeedup?.Value ?? 1.6f;
            List<Character> near = null;
            foreach (SpawnSystemList list in __instance.m_spawnLists)
            {
                if (list?.m_spawners == null) continue;
                foreach (SpawnSystem.SpawnData sd in list.m_spawners)
                {
                    if (sd == null || !sd.m_enabled || sd.m_prefab == null) continue;
                    string prefab = sd.m_prefab.name;
                    string token = sd.m_prefab.GetComponent<Character>()?.m_name ?? "";
                    // Counts players, not targets; one player listing several matching names
                    // counts once.
                    int holders = lists.Count(l => l.Any(t => QuestManager.KillMatches(t, prefab, token)));
                    // The spawner's biome is a flag mask; any Meadows bit counts.
                    bool boost = starter && ((int)sd.m_biome & (int)Heightmap.Biome.Meadows) != 0;
                    bool scaled = greydwarfScaled && IsGreydwarf(prefab);
                    if (holders < 1 && !boost && !scaled) continue;
                    int alive = 0;
                    if (holders >= 1)
                    {
                        if (near == null)
                        {
                            // Built once per update, and only when some spawner has holders.
                            near = Character.GetAllCharacters()
                                .Where(c => c != null && !c.IsPlayer() && Utils.DistanceXZ(c.transform.position, center) <= Range)
                                .ToList();
                        }
                        alive = near.Count(c => Utils.GetPrefabName(c.gameObject) == prefab);
                    }
                    float speedup = Speedup(holders, alive, boost, minPlayers, maxSpeedup, starterSpeedup);
                    int extraMax = ExtraMax(holders, alive, minPlayers);
                    float greydwarfWaitFactor = 1f;
                    int greydwarfMax = sd.m_maxSpawned;
                    if (scaled) GreydwarfScale(nearby, sd.m_maxSpawned, GreydwarfSoloShare?.Value ?? 0.6f, out greydwarfWaitFactor, out greydwarfMax);
                    if (speedup <= 1.001f && extraMax == 0 && !scaled) continue;
                    if (__state == null) __state = new List<Saved>();
                    // The original values are saved before any change, so Restore gets them back.
                    __state.Add(new Saved { Data = sd, Interval = sd.m_spawnInterval, Max = sd.m_maxSpawned });
                    // An interval of 100 with one player near (factor 1.67) becomes 167; a
                    // speed-up of 2 alone makes it 50.
                    sd.m_spawnInterval = sd.m_spawnInterval * greydwarfWaitFactor / speedup;
                    // When not scaled, greydwarfMax is the spawner's own max.
                    sd.m_maxSpawned = greydwarfMax + extraMax;
                }
            }
            if (__state != null) Sped += __state.Count;
        }

        /// <summary>
        /// Runs even when UpdateSpawning throws, so no change outlives the update.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
        [HarmonyFinalizer]
        private static void UpdateSpawning_Fin(List<Saved> __state)
        {
            Restore(__state);
        }

        private static void Restore(List<Saved> __state)
        {
            if (__state == null) return;
            foreach (Saved s in __state)
            {
                s.Data.m_spawnInterval = s.Interval;
                s.Data.m_maxSpawned = s.Max;
            }
        }

        private sealed class Saved
        {
            public SpawnSystem.SpawnData Data;
            public float Interval;
            public int Max;
        }
    }
}
