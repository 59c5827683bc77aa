/*
 * Turns some creatures into event bosses and tracks damage to rift objects. Register waits for
 * vanilla prefabs, then builds one networked rift by cloning a destructible. Harmony patches read
 * each creature's tag and boss values from its ZDO, so every peer sees the same name, max health
 * and damage scale. Rift hits are measured with a pair of damage patches that share the static
 * _riftHit field: the prefix records health before the hit and the postfix reports the loss to
 * WorldEventServer.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.World;
using static ZDOVars;

namespace ValheimMMO.WorldEvents
{
    [HarmonyLib.HarmonyPatch]
    public static class WorldEventPatches
    {
        public const string RiftPrefab = "MMO_WorldRift";
        /// <summary>
        /// While true, Character_Damage leaves hits unchanged.
        /// </summary>
        public static bool ApplyingMechanic;
        /// <summary>
        /// Holds the error text when no prefab could be cloned for the rift, and stays null
        /// otherwise.
        /// </summary>
        public static string RiftProblem;

        public static void Register()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += AddRift;
        }

        private static void AddRift()
        {
            // Unsubscribes first, so the rift is built at most once even if the event fires again.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= AddRift;
            var table = WorldEventDefs.Data.riftPrefab;
            GameObject found = null;
            // Candidates come from the pipe-separated riftPrefab setting, with
            // Spawner_GreydwarfNest tried last; the first prefab that has a Destructible wins.
            foreach (var nameRaw in (table ?? "").Split('|').Concat(new[] { "Spawner_GreydwarfNest" }))
            {
                var name = nameRaw.Trim();
                found = PrefabManager.Instance.GetPrefab(name);
                if (found != null && found.GetComponent<Destructible>() != null)
                {
                    break;
                }

                found = null;
            }

            if (found == null)
            {
                RiftProblem = "no destructible to clone for the rift: " + table;
                Plugin.Log.LogError("World events: " + RiftProblem);
                return;
            }

            var prefab = PrefabManager.Instance.CreateClonedPrefab(RiftPrefab, found);
            // Strips spawning and loot behaviour from the clone, so destroying a rift neither
            // spawns creatures nor drops items. ToArray takes the list before any component is
            // destroyed.
            foreach (var comp in prefab.GetComponentsInChildren<Component>(true)
                         .Where(c => c is SpawnArea || c is DropOnDestroyed || c is CreatureSpawner).ToArray())
            {
                Object.DestroyImmediate(comp);
            }

            var dest = prefab.GetComponent<Destructible>();
            // Any tool tier can damage it, no damage modifiers apply, and with m_ttl at zero it
            // has no lifetime limit.
            dest.m_health = 1000f;
            dest.m_minToolTier = 0;
            dest.m_damages = default(HitData.DamageModifiers);
            dest.m_spawnWhenDestroyed = null;
            dest.m_triggerPrivateArea = false;
            dest.m_ttl = 0f;
            var hover = prefab.GetComponent<HoverText>() ?? prefab.AddComponent<HoverText>();
            hover.m_text = "Rift";

            // visual: a glowing light so it reads as an event
            var glow = new GameObject("RiftGlow");
            glow.transform.SetParent(prefab.transform, false);
            glow.transform.localPosition = Vector3.up * 1.5f;
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.3f, 1f);
            light.range = 14f;
            light.intensity = 2.5f;

            var nview = prefab.GetComponent<ZNetView>();
            if (nview != null)
            {
                // A persistent ZDO keeps the rift in the world save.
                nview.m_persistent = true;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            Plugin.Log.LogInfo("World events: rift prefab from " + found.name);
        }

        /// <summary>
        /// Reads the event tag string from the creature's ZDO, and returns an empty string when
        /// there is no component, no valid view or no tag.
        /// </summary>
        private static string Tag(Component c)
        {
            var nview = c != null ? c.GetComponent<ZNetView>() : null;

            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo?.GetString(WorldEventServer.TagKey) ?? "";
        }

        public static string TagOf(Character c) => Tag(c);

        public static bool IsEventCreature(Character c) => Tag(c).Length > 0;

        public static string BossIdOf(Character c)
        {
            var tag = Tag(c);
            // A tag of "boss|troll" gives "troll"; any tag without the "boss|" prefix gives null.
            return tag.StartsWith("boss|", System.StringComparison.Ordinal) ? tag.Substring(5) : null;
        }

        public static void Setup(Character c)
        {
            // Does nothing unless the boss id has a definition.
            var def = WorldEventDefs.Boss(BossIdOf(c));
            if (def == null)
            {
                return;
            }

            c.m_boss = true;
            c.m_name = def.name;
            c.m_defeatSetGlobalKey = "";
            c.m_bossEvent = "";
            // Only grows the creature: with scale 2, a local x of 1 becomes 2, while 2.5 stays as
            // it is.
            if (def.scale > 0f && c.transform.localScale.x < def.scale * 0.99f)
            {
                c.transform.localScale = Vector3.one * def.scale;
            }

            // The vanilla boss controller is removed. Untamable also strips taming and breeding.
            var old = c.GetComponent<BossController>();
            if (old != null)
            {
                Object.Destroy(old);
            }

            Untamable(c);
        }

        public static void Untamable(Character c)
        {
            var tame = c.GetComponent<Tameable>();
            if (tame != null)
            {
                Object.Destroy(tame);
            }

            var proc = c.GetComponent<Procreation>();
            if (proc != null)
            {
                Object.Destroy(proc);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Character_Awake(Character __instance)
        {
            // Players and creatures without a boss tag keep their vanilla setup.
            if (__instance.IsPlayer() || BossIdOf(__instance) == null)
            {
                return;
            }

            Setup(__instance);
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            if (!__instance.m_boss)
            {
                return;
            }

            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            // A stored value above zero replaces the vanilla max health on every peer. Zero or a
            // missing value keeps the vanilla result.
            var health = nview.GetZDO().GetFloat("ValheimMMO.WBHealth", 0f);
            if (health > 0f)
            {
                __result = health;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyLib.HarmonyPrefix]
        private static void Character_Damage(HitData hit)
        {
            if (ApplyingMechanic || hit == null)
            {
                return;
            }

            // The multiplier belongs to the attacking creature, so only hits dealt by a non-player
            // boss are scaled.
            var defender = hit.GetAttacker();
            if (defender == null || !defender.m_boss || defender.IsPlayer())
            {
                return;
            }

            var nview = defender.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            var multi = nview.GetZDO().GetFloat("ValheimMMO.WBDamage", 0f);
            // Values of zero or below, and values within 0.001 of 1, leave the hit untouched.
            if (multi > 0f && Mathf.Abs(multi - 1f) > 0.001f)
            {
                hit.m_damage.Modify(multi);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyLib.HarmonyPrefix]
        private static void Character_OnDeath(Character __instance)
        {
            if (__instance == null || !__instance.m_boss || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Reports the kill only on the server and only from the instance that owns the boss.
            var id = BossIdOf(__instance);
            if (id != null && __instance.IsOwner())
            {
                WorldEventServer.OnBossDeath(id, __instance);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        [HarmonyLib.HarmonyPrefix]
        private static void Destructible_RPC_Damage_Prefix(Destructible __instance, out float __state)
        {
            // -1 tells the postfix that this hit was not on a tracked rift. _riftHit is cleared on
            // every call.
            __state = -1f;
            _riftHit = ZDOID.None;
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || !WorldEventServer.Tracked(nview.GetZDO().m_uid))
            {
                return;
            }

            _riftHit = nview.GetZDO().m_uid;
            // Health before the hit, read from the ZDO, with the prefab's m_health used if nothing
            // is stored yet.
            __state = nview.GetZDO().GetFloat(s_health, __instance.m_health);
        }

        [HarmonyLib.HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        [HarmonyLib.HarmonyPostfix]
        private static void Destructible_RPC_Damage_Postfix(HitData hit, float __state)
        {
            if (__state < 0f || hit == null || _riftHit.IsNone())
            {
                return;
            }

            var zdo = ZDOMan.instance.GetZDO(_riftHit);
            var after = zdo?.GetFloat(s_health, 0f) ?? 0f;
            // Dealt damage is the health lost, clamped at zero on both ends: before 1000 and after
            // -50 gives 1000.
            var dealt = Mathf.Max(0f, __state - Mathf.Max(0f, after));
            var riftUid = _riftHit;
            // Cleared before any early return, so a stale id cannot reach a later hit.
            _riftHit = ZDOID.None;
            var attacker = hit.m_attacker.IsNone() ? null : ZDOMan.instance.GetZDO(hit.m_attacker);
            // Damage is credited only when the attacker's ZDO is a player prefab, matched by
            // stable hash of the prefab name, and is reported against that ZDO's owner.
            if (attacker == null ||
                attacker.GetPrefab() != Game.instance.m_playerPrefab.name.GetStableHashCode())
            {
                return;
            }

            WorldEventServer.OnDamage(riftUid, attacker.GetOwner(), dealt);
        }

        /// <summary>
        /// Set by the prefix and read by the postfix of the same RPC_Damage call.
        /// </summary>
        private static ZDOID _riftHit = ZDOID.None;
    }
}
