/*
 * Builds one network prefab per camp for its guard. Register only subscribes to Jotunn's
 * vanilla-prefabs event, and the work happens once in AddPrefabs. AddPrefabs clones the Player
 * prefab, replaces the player component with a plain Humanoid copy of its fields, strips
 * player-only components and drops, then attaches a MonsterAI copied from the Goblin prefab (or
 * Draugr) plus a CampGuard. Each guard's health, weapon damage, level floor and display name come
 * from its band and zone through the static helpers, with fixed fallbacks when a camp has no band.
 * Outcomes are recorded in Registered and Problems.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Humans;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;

namespace ValheimMMO.World
{
    /// <summary>
    /// Patrolling camp guards. Each camp's guard is a cloned Player with a copied Fuling AI,
    /// wired to <c>CampGuard</c>.
    /// </summary>
    public static class CampGuardPrefabs
    {
        /// <summary>Prefab name prefix of a camp's guard.</summary>
        public const string PrefabPrefix = "MMO_CampGuard_";

        /// <summary>Character group shared by every guard.</summary>
        public const string Group = "ValheimMMO_CampGuards";

        /// <summary>How far above their zone's average monster each guard is levelled.</summary>
        public const int LevelAbove = 6;

        /// <summary>Prefab name of a camp's guard.</summary>
        public static string PrefabName(string campId)
        {
            // The camp id is appended unchanged, and TryParse strips the prefix off again.
            return PrefabPrefix + campId;
        }

        /// <summary>Clone-aware parse: only camps with a guard band count.</summary>
        public static bool TryParse(string prefab, out string campId)
        {
            // campId is set whenever the prefix matches, even when false is returned because no
            // band exists, so callers that ignore the result still get the id.
            campId = null;
            if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal))
                return false;
            string clean = prefab.Substring(PrefabPrefix.Length);
            // Instantiated objects carry Unity's (Clone) suffix: for example,
            // MMO_CampGuard_x(Clone) yields x.
            int clone = clean.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0)
                clean = clean.Substring(0, clone).Trim();
            campId = clean;
            return HumanRoster.GuardBand(clean) != null;
        }

        /// <summary>The zone of the camp's band; the first zone when it has none.</summary>
        public static Zones.Zone ZoneOf(string campId)
        {
            HumanRoster.Band band = HumanRoster.GuardBand(campId);
            // Without a band, the first entry of Zones.All is used, so LevelOf and DamageOf still
            // get a zone.
            return band == null ? Zones.All[0] : Zones.ForBiome(band.Biome);
        }

        public static int LevelOf(string campId)
        {
            // Example: a zone whose Max is 20 gives level 26, and any Max of 57 or more is capped
            // at 63.
            return Mathf.Min(ZoneOf(campId).Max + LevelAbove, 63);
        }

        /// <summary>The band's health times 15 (30 for a camp without a band).</summary>
        public static float HealthOf(string campId)
        {
            HumanRoster.Band band = HumanRoster.GuardBand(campId);
            // Example: band health 40 gives 600, and no band gives 30 × 15 = 450.
            return (band == null ? 30f : band.Health) * 15f;
        }

        /// <summary>The band's health scaled by the zone's monster health.</summary>
        public static float DamageOf(string campId)
        {
            HumanRoster.Band band = HumanRoster.GuardBand(campId);
            // Example: band health 40 in a zone with MobHealth 1.5 gives 60. CampGuard passes this
            // value to HumanGear.Weapon when it builds the weapon.
            return (band == null ? 30f : band.Health) * ZoneOf(campId).MobHealth;
        }

        /// <summary>Name shown over a guard's head.</summary>
        public static string DisplayName(string campId)
        {
            // The capital uses a fixed name. Other camps use their reputation entry's name, or
            // Camp when there is none, and the result always ends in Guard.
            return (campId == "capital"
                ? "Jarlsheim"
                : Reputation.Get(campId)?.Name ?? "Camp") + " Guard";
        }

        /// <summary>
        /// Names of the added prefabs and messages for the failed ones, both cleared at the start
        /// of AddPrefabs.
        /// </summary>
        public static readonly System.Collections.Generic.List<string> Registered = new System.Collections.Generic.List<string>();
        public static readonly System.Collections.Generic.List<string> Problems = new System.Collections.Generic.List<string>();
        /// <summary>Builds the guard prefabs once the vanilla prefabs are available.</summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
        }

        private static GameObject Find(string name)
        {
            // Tries Jotunn's prefab lookup first, then the live ZNetScene when one exists, and
            // returns null when neither has the name.
            GameObject found = PrefabManager.Instance.GetPrefab(name);
            return found != null ? found : (ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name));
        }

        private static void AddPrefabs()
        {
            // Unsubscribing first means the prefabs are built once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            Registered.Clear();
            Problems.Clear();
            GameObject player = Find("Player");
            // The Goblin prefab's AI is the template, with Draugr as the fallback. Without a
            // Player prefab and one of these, no guard is registered.
            MonsterAI aiTemplate = Find("Goblin")?.GetComponent<MonsterAI>() ?? Find("Draugr")?.GetComponent<MonsterAI>();
            if (player == null || player.GetComponent<Player>() == null || aiTemplate == null)
            {
                Problems.Add("no Player prefab or no Fuling AI to copy");
                Plugin.Log.LogError("Camp guards: the Player prefab or the Fuling AI is missing; the camps keep the old sanctuary ward");
                return;
            }

            // One guard per distinct band camp, plus the capital, which is added whether or not it
            // has a band.
            string[] camps = Enumerable.Concat(HumanRoster.All.Select(b => b.Camp), new[] { "capital" }).Distinct().ToArray();
            foreach (string campId in camps)
            {
                string name = PrefabName(campId);
                // Each camp runs inside its own try/catch, so a failure is recorded in Problems
                // without stopping the rest.
                try
                {
                    if (AddPrefab(campId, name, player, aiTemplate))
                        Registered.Add(name);
                }
                catch (Exception e)
                {
                    Problems.Add($"{name}: {e.Message}");
                    Plugin.Log.LogError($"Camp guards: {name} failed: {e}");
                }
                // The level floor is added even when the prefab failed.
                MobLevels.AddFloor(name, LevelOf(campId));
            }
            Plugin.Log.LogInfo($"Camp guards: {Registered.Count} prefabs registered");
        }

        /// <summary>AI settings the clone needs beyond the copy: no hunting, no drops, wide horizon.</summary>
        private static bool AddPrefab(string camp, string name, GameObject player, MonsterAI aiTemplate)
        {
            // A failed clone is the only case that returns false; exceptions thrown further down
            // reach the caller's catch.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, player);
            if (prefab == null)
            {
                Problems.Add($"{name}: clone failed");
                return false;
            }
            Player source = prefab.GetComponent<Player>();
            Humanoid body = prefab.AddComponent<Humanoid>();
            // The Humanoid fields are copied from the Player component before the loop below
            // destroys it, since Player is listed in PlayerOnly.
            HumanPrefabs.CopySerialized(source, body, typeof(Humanoid));
            foreach (string type in PlayerOnly)
            {
                foreach (Component component in prefab.GetComponents<Component>().Where(k => k != null && k.GetType().Name == type).ToArray())
                    UnityEngine.Object.DestroyImmediate(component);
            }
            // Removing every CharacterDrop leaves the clone without drop tables.
            foreach (CharacterDrop drop in prefab.GetComponents<CharacterDrop>())
                UnityEngine.Object.DestroyImmediate(drop);

            body.m_name = DisplayName(camp);
            body.m_group = Group;
            body.m_faction = Character.Faction.Players;
            body.m_boss = false;
            body.m_bossEvent = "";
            body.m_defeatSetGlobalKey = "";
            body.m_dreamCinematic = "";
            body.m_hideHud = false;
            body.m_aiSkipTarget = false;
            body.m_aiCannotTargetOthers = false;
            body.m_deathAnimation = false;
            body.m_health = HealthOf(camp);
            // Run speed is raised to at least 7 and walk speed capped at 2.2, with an unset 0
            // first replaced by 6 or 2. For example, a run speed of 5 becomes 7.
            body.m_runSpeed = Mathf.Max(body.m_runSpeed > 0f ? body.m_runSpeed : 6f, 7f);
            body.m_walkSpeed = Mathf.Min(body.m_walkSpeed > 0f ? body.m_walkSpeed : 2f, 2.2f);
            body.m_staggerDamageFactor = 0.6f;
            body.m_staggerWhenBlocked = true;
            body.m_tolerateWater = true;
            body.m_tolerateFire = true;
            // Empty item lists give the Humanoid no default or random gear; CampGuard.Arm supplies
            // the weapon and shield instead.
            body.m_defaultItems = new GameObject[0];
            body.m_randomWeapon = new GameObject[0];
            body.m_randomArmor = new GameObject[0];
            body.m_randomShield = new GameObject[0];
            body.m_randomSets = new Humanoid.ItemSet[0];
            body.m_randomItems = new Humanoid.RandomItem[0];

            MonsterAI ai = prefab.AddComponent<MonsterAI>();
            // Copies the template's serialized AI settings, then empties its sound and effect
            // lists and its list of items to consume.
            HumanPrefabs.CopySerialized(aiTemplate, ai, typeof(MonsterAI));
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
            ai.m_sleeping = false;
            // Hunting players, attacking player objects, fear of fire and fleeing are turned off,
            // while water avoidance stays on.
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
            ai.m_avoidWater = true;
            ai.m_aggravatable = false;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            // Sight 45, hearing 30 and alert 25 replace the template's sensing ranges.
            ai.m_viewRange = 45f;
            ai.m_hearRange = 30f;
            ai.m_alertRange = 25f;
            ai.m_randomMoveRange = 0.5f;             // patrol wander while idle, sticking to the circle
            ai.m_randomMoveInterval = 30f;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_circulateWhileCharging = false;
            ai.m_circulateWhileChargingFlying = false;
            ai.m_circleTargetInterval = 0f;
            ai.m_interceptTimeMin = 0f;
            ai.m_interceptTimeMax = 0f;
            ai.m_jumpInterval = 0f;
            ai.m_maxChaseDistance = 0f;              // unlimited
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_smoothMovement = false;
            ai.m_moveMinAngle = 30f;                 // turn in place instead of arcing off circle

            // the clone turns at least 360 deg/s
            body.m_turnSpeed = Mathf.Max(body.m_turnSpeed, 360f);
            body.m_runTurnSpeed = Mathf.Max(body.m_runTurnSpeed, 360f);
            ai.m_mistVision = true;

            prefab.AddComponent<CampGuard>();
            ZNetView net = prefab.GetComponent<ZNetView>();
            // Marked persistent so the guard's ZDO is kept rather than discarded.
            if (net != null)
                net.m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            return true;
        }
        /// <summary>
        /// Checked against component type names rather than types.
        /// </summary>
        private static readonly string[] PlayerOnly = { "Player", "PlayerController", "Skills", "Talker" };
    }
}
