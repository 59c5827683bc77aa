/*
 * While pets are enabled, Harmony prefixes skip vanilla taming, procreation, item use and saddle
 * interaction, and force hatched eggs untamed. The local player's interaction with a creature goes
 * to PetClient.TryFeed, and hover text comes from PetClient when it supplies any. Calm reads a
 * soothed-until tick value from the creature's ZDO. While that value lies ahead of network time,
 * monster and animal UpdateAI is skipped, targets and alert are cleared and movement stops. Damage
 * on any character is passed on to PetServer.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Pets
{
    // Stops domestication (progress, tame, hunger, breeding) without changing the tameable
    // flag - PetServer is the only thing that calms a pet.
    [HarmonyPatch]
    public static class PetTaming
    {
        /// <summary>
        /// A config entry that is not yet bound counts as enabled, so the patches stay active until
        /// Enabled is bound and set false.
        /// </summary>
        private static bool On
        {
            get { return PetServer.Enabled == null || PetServer.Enabled.Value; }
        }

        /// <summary>
        /// Refs to private fields, resolved once by name, give direct read and write access on any
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<MonsterAI, Character> MonsterTarget =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> MonsterStatic =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<AnimalAI, Character> AnimalTarget =
            AccessTools.FieldRefAccess<AnimalAI, Character>("m_target");
        private static readonly System.Action<BaseAI, bool> SetAlerted =
            AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(
                AccessTools.Method(typeof(BaseAI), "SetAlerted"));

        public static void Register()
        {
            // Hooks once; AddEggDrop removes itself when it runs.
            PrefabManager.OnVanillaPrefabsAvailable += AddEggDrop;
        }

        private static void AddEggDrop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddEggDrop;

            // The chicken only lays an egg when it procreates, which is off
            GameObject hen = PrefabManager.Cache.GetPrefab<GameObject>("Hen");
            GameObject egg = PrefabManager.Cache.GetPrefab<GameObject>("ChickenEgg");
            CharacterDrop drop = hen != null ? hen.GetComponent<CharacterDrop>() : null;
            // Exits if the hen, its CharacterDrop or the egg prefab is missing, or if the egg is
            // already listed, so no duplicate drop is added.
            if (drop == null || egg == null || drop.m_drops.Exists(d => d.m_prefab == egg))
            {
                return;
            }

            // A dying hen then drops one egg with a 50% chance.
            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = egg,
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = 0.5f
            });
        }

        /// <summary>
        /// A prefix returning false skips the original, so each of these skips vanilla behaviour
        /// while On and lets it run when off.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        [HarmonyPrefix]
        private static bool Tameable_TamingUpdate()
        {
            return !On;
        }

        [HarmonyPatch(typeof(Tameable), "Tame")]
        [HarmonyPrefix]
        private static bool Tameable_Tame()
        {
            return !On;
        }

        [HarmonyPatch(typeof(Tameable), "TameAllInArea")]
        [HarmonyPrefix]
        private static bool Tameable_TameAllInArea()
        {
            return !On;
        }

        [HarmonyPatch(typeof(MonsterAI), "MakeTame")]
        [HarmonyPrefix]
        private static bool MonsterAI_MakeTame()
        {
            return !On;
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        [HarmonyPrefix]
        private static bool Procreation_Procreate()
        {
            return !On;
        }

        // EggGrow re-reads m_tamed on each grow update
        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        [HarmonyPrefix]
        private static void EggGrow_GrowUpdate(EggGrow __instance)
        {
            if (On)
            {
                // Set before the original runs, so a hatched chick comes out untamed.
                __instance.m_tamed = false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "UseItem")]
        [HarmonyPrefix]
        private static bool Tameable_UseItem(ref bool __result)
        {
            if (!On)
            {
                return true;
            }

            // Reports the item as not used and skips vanilla handling.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Sadle), "Interact")]
        [HarmonyPrefix]
        private static bool Sadle_Interact(ref bool __result)
        {
            if (!On)
            {
                return true;
            }

            __result = false;
            return false;
        }

        // Routes the local player's interaction with a creature to feeding
        [HarmonyPatch(typeof(Player), "Interact")]
        [HarmonyPrefix]
        private static bool Player_Interact(Player __instance, GameObject go, bool hold)
        {
            // Hold-interactions, null targets, players other than the local one, and the disabled
            // state all fall back to vanilla Interact.
            if (hold || go == null || __instance != Player.m_localPlayer || !On)
            {
                return true;
            }

            Character ch = go.GetComponentInParent<Character>();
            if (ch == null || ch == __instance)
            {
                return true;
            }

            // Vanilla Interact runs only when TryFeed returns false.
            return !PetClient.TryFeed(__instance, ch);
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        [HarmonyPostfix]
        private static void Character_GetHoverText(Character __instance, ref string __result)
        {
            // A null from PetClient keeps the vanilla text.
            string hover = PetClient.HoverText(__instance);
            if (hover != null)
            {
                __result = hover;
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        [HarmonyPostfix]
        private static void Tameable_GetHoverText(Tameable __instance, ref string __result)
        {
            Character ch = __instance.GetComponent<Character>();
            string hover = ch != null ? PetClient.HoverText(ch) : null;
            if (hover != null)
            {
                __result = hover;
            }
            else if (On && ch != null && !ch.IsTamed())
            {
                // A wild tameable with no pet text shows only its localized name, which replaces
                // the vanilla hover text.
                __result = Localization.instance.Localize(ch.m_name);
            }
        }

        public static bool Calm(BaseAI ai)
        {
            // A server with no pet jobs never soothes, so a stale soothed key cannot calm
            // wild creatures there.
            if (ZNet.instance == null || (ZNet.instance.IsServer() && PetServer.Jobs.Count == 0))
            {
                return false;
            }

            ZNetView nview = AiView(ai);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            // The key holds a tick count; 0, or a value at or before the current network time,
            // means not soothed.
            long until = nview.GetZDO().GetLong(PetServer.SoothedKey, 0L);
            return until > 0L && until > ZNet.instance.GetTime().Ticks;
        }

        // Soothed monsters must drop their aggro, since only UpdateAI is skipped.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool MonsterAI_UpdateAI(MonsterAI __instance, ref bool __result)
        {
            if (!Calm(__instance))
            {
                return true;
            }

            // Both targets are cleared on every skipped update, so the creature holds none when
            // soothing ends.
            MonsterTarget(__instance) = null;
            MonsterStatic(__instance) = null;
            Hold(__instance);
            // Reports the update as done while the original is skipped.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        [HarmonyPrefix]
        private static bool AnimalAI_UpdateAI(AnimalAI __instance, ref bool __result)
        {
            if (!Calm(__instance))
            {
                return true;
            }

            AnimalTarget(__instance) = null;
            Hold(__instance);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        private static void Character_RPC_Damage(Character __instance)
        {
            // Runs after vanilla damage handling for every character; PetServer.OnHurt receives
            // each hit.
            PetServer.OnHurt(__instance);
        }

        // Clears the alert and stops movement while soothed.
        private static void Hold(BaseAI ai)
        {
            // The alert is cleared only when it is set.
            if (ai.IsAlerted())
            {
                SetAlerted?.Invoke(ai, false);
            }

            ai.StopMoving();
        }
    }
}
