/*
 * Builds a network prefab for each configured trader and one for its escort by cloning the Player
 * prefab. On each clone the Player component is swapped for a Humanoid, and a MonsterAI is copied
 * from a Goblin or Draugr template. Register hooks AddPrefabs to Jotunn's vanilla-prefabs event,
 * and AddPrefabs unhooks itself so the clones are made once. Level, health and damage all come
 * from the strongest camp on the trader's route. Registered and Problems record what happened, and
 * TryParse maps a spawned object's name back to its trader id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.World;

namespace ValheimMMO.Npcs.Traders
{
    public static class TraderPrefabs
    {
        public const string TraderPrefix = "MMO_Trader_";
        public const string EscortPrefix = "MMO_TraderEscort_";
        public const string Group = "ValheimMMO_Traders";
        public const int LevelAbove = 4;
        public const float EscortHealthScale = 12f;
        public const float RoadWander = 1.5f;

        /// <summary>
        /// For example, id "t1" gives "MMO_Trader_t1" for the trader and "MMO_TraderEscort_t1" for
        /// its escort.
        /// </summary>
        public static string TraderPrefab(string id) => TraderPrefix + id;
        public static string EscortPrefab(string id) => EscortPrefix + id;

        // Gives back the trader's id and whether the prefab is an escort
        public static bool TryParse(string prefab, out string trader, out bool escort)
        {
            // "MMO_TraderEscort_t1(Clone)" gives trader "t1" and escort true. It returns true only
            // when "t1" is a configured trader; otherwise trader still holds the parsed text.
            trader = null; escort = false;
            if (string.IsNullOrEmpty(prefab)) return false;
            string rest;
            if (prefab.StartsWith(EscortPrefix, StringComparison.Ordinal)) { escort = true; rest = prefab.Substring(EscortPrefix.Length); }
            else if (prefab.StartsWith(TraderPrefix, StringComparison.Ordinal)) rest = prefab.Substring(TraderPrefix.Length);
            else return false;
            // Unity adds "(Clone)" to instance names, so it is cut off before the lookup.
            int clone = rest.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) rest = rest.Substring(0, clone).Trim();
            trader = rest;
            return TraderData.IsTrader(trader);
        }

        // The camp on the route with the highest zone tier
        public static string StrongCamp(TraderDef t)
            => t.route.OrderByDescending(c => TraderData.ZoneOfCamp(c)?.Tier ?? 0).FirstOrDefault() ?? "starter";

        // Four above their route's strongest camp
        public static int LevelOf(TraderDef t)
            => Mathf.Min((TraderData.ZoneOfCamp(StrongCamp(t))?.Max ?? 9) + LevelAbove, 63);

        /// <summary>
        /// Health of the strongest camp's guard band, or 30 when that camp has no band.
        /// </summary>
        private static float BandHealth(TraderDef t)
            => HumanRoster.GuardBand(StrongCamp(t))?.Health ?? 30f;

        /// <summary>
        /// With band health 100, a trader with healthScale 30 gets 3000 and its escort gets 1200; a
        /// healthScale of 2 is raised to 5, giving 500.
        /// </summary>
        public static float HealthOf(TraderDef t, bool escort)
            => BandHealth(t) * (escort ? EscortHealthScale : Mathf.Max(5f, t.healthScale));

        // The strongest camp's guard damage, scaled down
        public static float DamageOf(TraderDef t, bool escort)
            => CampGuardPrefabs.DamageOf(StrongCamp(t)) * (escort ? 0.8f : 0.35f);

        public static readonly List<string> Registered = new List<string>();
        public static readonly List<string> Problems = new List<string>();

        // Every trader and escort is a clone of the Player prefab
        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;

        /// <summary>
        /// Looks in Jotunn's prefab cache first, then in the game's scene registry once that
        /// exists.
        /// </summary>
        private static GameObject Find(string name)
            => PrefabManager.Instance.GetPrefab(name) ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);

        // Player-only components stripped from the clone
        private static readonly string[] PlayerOnly = { "Player", "PlayerController", "Skills", "Talker" };

        private static void AddPrefabs()
        {
            // Unhooking at once means a later raise of the event does not build duplicate clones.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            Registered.Clear(); Problems.Clear();

            var player = Find("Player");
            // Goblin's AI is the template, with Draugr used if Goblin is missing.
            var enemy = Find("Goblin")?.GetComponent<MonsterAI>() ?? Find("Draugr")?.GetComponent<MonsterAI>();
            // Without both templates no trader can be built, so the whole batch stops here.
            if (player == null || player.GetComponent<Player>() == null || enemy == null)
            {
                Problems.Add("no Player prefab or no Fuling AI to copy");
                Plugin.Log.LogError("Traders: the Player prefab or the Fuling AI is missing; no wandering traders");
                return;
            }

            foreach (var t in TraderData.Data.traders)
            {
                foreach (bool escort in new[] { false, true })
                {
                    string name = escort ? EscortPrefab(t.id) : TraderPrefab(t.id);
                    try
                    {
                        // Each prefab is built in its own try, so one bad trader only adds a
                        // Problems entry and the rest still register.
                        if (Add(t, escort, name, player, enemy)) Registered.Add(name);
                    }
                    catch (Exception e) { Problems.Add(name + ": " + e.Message); Plugin.Log.LogError(string.Format("Traders: {0} failed: {1}", name, e)); }
                    // The floor is the route's strongest zone maximum plus four, capped at 63, or
                    // 13 when there is no zone; it is added even if the prefab failed to build.
                    MobLevels.AddFloor(name, LevelOf(t)); // a trader's level never goes below this
                }
            }
            Plugin.Log.LogInfo(string.Format("Traders: {0} prefabs registered", Registered.Count));
        }

        private static bool Add(TraderDef t, bool escort, string name, GameObject player, MonsterAI aiTemplate)
        {
            var go = PrefabManager.Instance.CreateClonedPrefab(name, player);
            if (go == null) { Problems.Add(name + ": clone failed"); return false; }

            // The Player's inherited Humanoid fields must be copied to the new Humanoid before the
            // Player component is destroyed below.
            var p = go.GetComponent<Player>();
            var h = go.AddComponent<Humanoid>();
            HumanPrefabs.CopySerialized(p, h, typeof(Humanoid));
            // Matches components by type name; ToArray takes a snapshot so that destroying
            // components does not change the sequence being walked.
            foreach (var type in PlayerOnly)
                foreach (var c in go.GetComponents<UnityEngine.Component>().Where(c => c != null && c.GetType().Name == type).ToArray())
                    UnityEngine.Object.DestroyImmediate(c);
            foreach (var dropper in go.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(dropper);

            // An escort takes the first word of the trader's name, so "Ulf Trader" gives "Ulf's
            // Sellsword".
            h.m_name = escort ? t.name.Split(' ')[0] + "'s Sellsword" : t.name;
            h.m_group = Group;
            h.m_faction = Character.Faction.Players;
            h.m_boss = false;
            h.m_bossEvent = "";
            h.m_defeatSetGlobalKey = "";
            h.m_dreamCinematic = "";
            h.m_hideHud = false;
            h.m_aiSkipTarget = false;
            h.m_aiCannotTargetOthers = false;
            h.m_deathAnimation = false;
            h.m_health = HealthOf(t, escort);
            h.m_runSpeed = escort ? 7f : 6.5f;
            h.m_walkSpeed = 1.9f;
            h.m_staggerDamageFactor = 0.6f;
            h.m_staggerWhenBlocked = true;
            h.m_tolerateWater = true;
            h.m_tolerateFire = true;
            // Empty lists mean the clone gets no default or random gear from the Humanoid itself.
            h.m_defaultItems = new GameObject[0];
            h.m_randomWeapon = new GameObject[0];
            h.m_randomArmor = new GameObject[0];
            h.m_randomShield = new GameObject[0];
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_randomItems = new Humanoid.RandomItem[0];

            var ai = go.AddComponent<MonsterAI>();
            // The template's settings are copied first, and the lines below then override the ones
            // that matter for a road trader.
            HumanPrefabs.CopySerialized(aiTemplate, ai, typeof(MonsterAI));
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_sleeping = false;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_avoidWater = true;
            ai.m_aggravatable = false;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            // Escorts see, hear and alert from farther away than the trader they guard.
            ai.m_viewRange = escort ? 35 : 20;
            ai.m_hearRange = escort ? 25 : 15;
            ai.m_alertRange = escort ? 20 : 10;
            ai.m_randomMoveRange = RoadWander;
            // The trader flees at 20% health and when hurt by a target it cannot reach; escorts
            // never flee.
            ai.m_fleeIfLowHealth = escort ? 0f : 0.2f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = !escort;
            ai.m_circulateWhileCharging = true;
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_mistVision = true;

            // Only the trader itself is a quest NPC; both trader and escort get TraderUnit.
            if (!escort) go.AddComponent<QuestNpc>();
            go.AddComponent<TraderUnit>();

            var zn = go.GetComponent<ZNetView>();
            if (zn != null) zn.m_persistent = false; // not saved with the world

            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            return true;
        }
    }
}
