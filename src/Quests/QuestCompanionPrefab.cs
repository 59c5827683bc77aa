using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Humans;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// The companion body for escort, defend and rescue quests: the Player prefab turned into a
    /// friendly humanoid, driven by a copy of the Fuling's AI.
    /// </summary>
    public static class QuestCompanionPrefab
    {
        public const string Prefab = "MMO_QuestCompanion";
        public const string Group = "ValheimMMO_QuestCompanions";

        /// <summary>Why there is no companion, for the one message that tells a player the difference.</summary>
        public static string Problem;

        // What it must not keep from being a player, matched by type name.
        private static readonly string[] PlayerOnly = { "Player", "PlayerController", "Skills", "Talker" };

        public static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;

        private static GameObject Find(string name)
        {
            GameObject g = PrefabManager.Instance.GetPrefab(name);
            // Jotunn's prefab list is searched first, then the scene's registered prefabs.
            if (g == null && ZNetScene.instance != null) g = ZNetScene.instance.GetPrefab(name);
            return g;
        }

        private static void AddPrefab()
        {
            // Unsubscribing first means the prefab is built at most once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;

            GameObject player = Find("Player");
            // Falls back to the Draugr's AI when no Goblin prefab is found.
            MonsterAI aiTemplate = Find("Goblin")?.GetComponent<MonsterAI>() ?? Find("Draugr")?.GetComponent<MonsterAI>();

            if (player == null || player.GetComponent<Player>() == null || aiTemplate == null)
            {
                // Problem is set only on the paths that build no prefab.
                Problem = "no Player prefab or no Fuling AI to copy";
                Plugin.Log.LogError("Quest companions: the Player prefab or the Fuling AI is missing; no escort, defend or rescue quests this session");
                return;
            }

            // An exception is logged and kept in Problem instead of escaping into Jotunn's event.
            try { Add(player, aiTemplate); }
            catch (Exception e) { Problem = e.Message; Plugin.Log.LogError($"Quest companions: {e}"); }
        }

        private static void Add(GameObject player, MonsterAI aiTemplate)
        {
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(Prefab, player);
            if (go == null) { Problem = "clone failed"; return; }

            // A plain Humanoid carrying the Player's serialized settings.
            Player playerComp = go.GetComponent<Player>();
            Humanoid h = go.AddComponent<Humanoid>();
            // The Humanoid takes the Player's fields first, because the Player component is
            // destroyed next along with its settings. Its own type name is not in PlayerOnly, so
            // it survives the removal.
            HumanPrefabs.CopySerialized(playerComp, h, typeof(Humanoid));

            // The player-only components go.
            foreach (string type in PlayerOnly)
                foreach (Component c in go.GetComponents<Component>().Where(c => c != null && c.GetType().Name == type).ToArray())
                    UnityEngine.Object.DestroyImmediate(c);

            // No drops of its own.
            foreach (CharacterDrop cd in go.GetComponents<CharacterDrop>()) UnityEngine.Object.DestroyImmediate(cd);

            // A friendly, ordinary traveller: on the players' side, no boss bar, no boss event.
            h.m_name = "Traveller";
            h.m_group = Group;
            h.m_faction = Character.Faction.Players;
            h.m_boss = false;
            h.m_bossEvent = "";
            h.m_defeatSetGlobalKey = "";
            h.m_dreamCinematic = "";
            h.m_hideHud = false;

            h.m_aiSkipTarget = false;
            h.m_aiCannotTargetOthers = true;
            h.m_deathAnimation = false;
            h.m_health = 200f;

            // Walking pace, capped so an escort does not outrun its party.
            h.m_runSpeed = Mathf.Min(h.m_runSpeed > 0f ? h.m_runSpeed : 6f, 6f);
            h.m_speed = Mathf.Min(h.m_speed > 0f ? h.m_speed : 4f, 3.6f);
            h.m_walkSpeed = Mathf.Min(h.m_walkSpeed > 0f ? h.m_walkSpeed : 2f, 2f);

            h.m_staggerDamageFactor = 0.5f;
            h.m_tolerateWater = true;
            h.m_tolerateFire = false;

            // No gear handed over from the template.
            h.m_defaultItems = new GameObject[0];
            // These are empty arrays rather than null, so anything iterating them finds nothing.
            h.m_randomWeapon = new GameObject[0];
            h.m_randomArmor = new GameObject[0];
            h.m_randomShield = new GameObject[0];
            h.m_randomSets = new Humanoid.ItemSet[0];
            h.m_randomItems = new Humanoid.RandomItem[0];

            // AI: a creature that follows and defends, but never attacks us and is never repelled by us.
            MonsterAI ai = go.AddComponent<MonsterAI>();
            // This copies the Fuling AI's serialized settings; the lines after override only what
            // must differ.
            HumanPrefabs.CopySerialized(aiTemplate, ai, typeof(MonsterAI));

            // Empty effect lists keep the copied sounds and effects from ever playing.
            ai.m_idleSound = new EffectList();
            ai.m_alertedEffects = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_sleeping = false;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = true;
            ai.m_avoidWater = true;
            ai.m_aggravatable = false;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";

            // Stays close instead of wandering off.
            ai.m_randomMoveRange = 1f;
            // It escorts and defends; it does not flee.
            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            // This is the same Humanoid agent type GuardGround uses for its path checks.
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;

            ai.m_mistVision = true;

            go.AddComponent<QuestCompanion>();

            // Not saved with the world.
            ZNetView view = go.GetComponent<ZNetView>();
            // The companion's network object is non-persistent, so it is not kept in the world
            // save.
            if (view != null) view.m_persistent = false;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            Plugin.Log.LogInfo("Quest companions: prefab registered");
        }
    }
}
