/*
 * Harmony patches on Character read per-creature values from the creature's network ZDO and apply
 * them: health and outgoing damage multipliers, a shield cut on incoming hits, pack engagement, a
 * coloured proper name in the hover text, and body scale and faction at Awake. Each patch resolves
 * the ZDO through Zdo, and most return early for players or when no ZDO is found. A creature
 * counts as trash when its run int is nonzero and its boss string is empty, and a non-empty boss
 * string marks a boss. Threat and targeting calls forward to world-level helpers.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.Dungeons
{
    // Runtime half of the boss/elite system. The world seeds the creatures with ZDO floats/ints/strings at spawn; these
    // patches read them — scaled health, raised damage, a renamed hover plate, a resized and re-factioned body.
    [HarmonyPatch]
    public static class DungeonMobs
    {
        // ZDO-backed run state.
        public const string RunKey = "ValheimMMO.D5.Run";
        public const string DungeonKey = "ValheimMMO.D5.Dungeon";
        public const string BossKey = "ValheimMMO.D5.Boss";
        public const string NameKey = "ValheimMMO.D5.Name";
        public const string PackKey = "ValheimMMO.D5.Pack";
        public const string HealthKey = "ValheimMMO.D5.Health";
        public const string DamageKey = "ValheimMMO.D5.Damage";
        public const string EnrageKey = "ValheimMMO.D5.Enrage";
        public const string ShieldKey = "ValheimMMO.D5.Shield";
        public const string ScaleKey = "ValheimMMO.D5.Scale";
        public const string FactionKey = "ValheimMMO.D5.Faction";
        public const float MaxBodyScale = 1.2f;

        public static ZDO Zdo(Character c)
        {
            // A null character, a missing network view or an invalid view all yield a null ZDO,
            // which callers treat as an unseeded creature.
            if (c == null) return null;
            var nview = c.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        /// <summary>
        /// With no ZDO the lifted comparison null &gt; 0 is false, so unnetworked creatures are
        /// never dungeon mobs.
        /// </summary>
        public static bool IsDungeonMob(Character c) => !(c is Player) && Zdo(c)?.GetInt(RunKey, 0) > 0;
        /// <summary>
        /// Returns null rather than an empty string, so callers can null-check for a boss.
        /// </summary>
        public static string BossId(Character c)     { ZDO z = Zdo(c); string b = z != null ? z.GetString(BossKey, "") : ""; return b.Length > 0 ? b : null; }

        // ---- combat -----------------------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase)), HarmonyPostfix]
        private static void Character_GetMaxHealthBase(Character __instance, ref float __result)
        {
            if (__instance is Player) return;
            ZDO z = Zdo(__instance);
            if (z == null) return;

            float h = z.GetFloat(HealthKey, 1f);
            // The default of 1 and any non-positive value leave the base health untouched. For
            // example, h = 2.5 turns 400 into 1000.
            if (h > 0f && h != 1f) __result *= h;
            // Trash is served at the configured health multiplier; bosses keep their own number. The mythic tier and the
            // heroic boost ride on top for trash only.
            if (z.GetInt(RunKey, 0) != 0 && z.GetString(BossKey, "").Length == 0)
                __result *= Mathf.Max(0.1f, DungeonServer.TrashHealth?.Value ?? 1f);
            int mythic = z.GetInt("ValheimMMO.D5.Mythic", 0);
            // The mythic and heroic factors check only the empty boss string, not the run int, so
            // a seeded non-boss outside a run still gets them.
            if (mythic > 0 && z.GetString(BossKey, "").Length == 0) __result *= Dungeons.Mythic.HealthFactor(mythic);
            int boost = Dungeons.Heroic.BoostOf(z);
            if (boost > 0 && z.GetString(BossKey, "").Length == 0)  __result *= Dungeons.Heroic.HealthFactor(boost);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            // A null hit gives a null attacker, so the method returns here before any read of hit.
            Character attacker = hit?.GetAttacker();
            if (attacker == null || attacker is Player) return;
            ZDO z = Zdo(attacker);
            if (z == null) return;

            int mythicTier = z.GetInt("ValheimMMO.D5.Mythic", 0);
            float hit_ = z.GetFloat(DamageKey, 0f);
            bool trash    = z.GetInt(RunKey, 0) != 0 && z.GetString(BossKey, "").Length == 0;
            int heroicBoost = Dungeons.Heroic.BoostOf(z);
            // Leaves the hit untouched when no multiplier would apply.
            if (hit_ <= 0f && mythicTier <= 0 && !trash && heroicBoost <= 0) return;

            if (hit_ > 0f)
            {
                // Example: a stored damage of 2 with enrage 1.5 gives 3, and a boss damage setting
                // of 0.5 then gives 1.5.
                hit_ *= z.GetFloat(EnrageKey, 1f);
                // Boss hits are served at the configured multiplier.
                if (z.GetString(BossKey, "").Length > 0) hit_ *= Mathf.Max(0.1f, DungeonServer.BossDamage?.Value ?? 1f);

                // Hits on players get the encounter's own factor, unless the hit is itself a mechanic hit.
                Player defender = __instance as Player;
                // Hits on non-player defenders skip the encounter factor entirely.
                if (defender != null && !DungeonEncounters.MechanicHit) hit_ *= DungeonEncounters.OnBossHit(attacker, defender);
            }
            else hit_ = 1f;

            // Trash is served at the configured rate.
            if (trash) hit_ *= Mathf.Max(0.1f, DungeonServer.TrashDamage?.Value ?? 1f);

            // Called even when the tier or boost is zero, so Mythic and Heroic decide what factor
            // those values produce.
            hit_ *= Dungeons.Mythic.DamageFactor(mythicTier);
            hit_ *= Dungeons.Heroic.DamageFactor(heroicBoost);
            // A single combined factor scales every damage type in the hit.
            hit.m_damage.Modify(hit_);
        }

        // Boss shields soak the hit before the engine applies it.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPrefix]
        private static void Character_RPC_Damage_Shield(Character __instance, HitData hit)
        {
            if (hit == null || __instance is Player) return;
            ZDO z = Zdo(__instance);
            float remaining = z != null ? z.GetFloat(ShieldKey, 0f) : 0f;
            // Any non-player with a stored shield is affected, run or not. A shield of 0.4 leaves
            // 60% of the hit, and a shield of 1 or more zeroes it.
            if (remaining > 0f) hit.m_damage.Modify(Mathf.Clamp01(1f - remaining));
        }

        // Whoever lands a blow on a packmate engages the whole pack. Only the owning instance does this.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPostfix]
        private static void Character_RPC_Damage_Pack(Character __instance, HitData hit)
        {
            // Restricting this to the owner means the pack is engaged once, not once per client
            // that sees the hit.
            if (hit == null || __instance is Player || !__instance.IsOwner()) return;
            Player player = hit.GetAttacker() as Player;
            if (player == null) return;
            ZDO z = Zdo(__instance);
            if (z == null || z.GetInt(RunKey, 0) <= 0) return;
            int pack = z.GetInt(PackKey, 0);
            // A pack id of 0 means the creature belongs to no pack.
            if (pack != 0) DungeonEncounters.EngagePack(pack, player);
        }

        // ---- presentation -------------------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName)), HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void Character_GetHoverName(Character __instance, ref string __result)
        {
            // Low priority makes this postfix run after higher-priority ones, so their decoration
            // is already in the string it edits.
            if (__instance is Player || __result == null) return;
            ZDO z = Zdo(__instance);
            string proper = z != null ? z.GetString(NameKey, "") : "";
            if (proper.Length == 0) return;

            // The species name is localized so it matches the already-localized hover text that
            // Replace searches.
            string species = Localization.instance != null ? Localization.instance.Localize(__instance.m_name) : __instance.m_name;
            // Replace the species name in place where it appears so surrounding decoration stays intact; prefix when it doesn't.
            __result = species.Length > 0 && __result.Contains(species)
                ? __result.Replace(species, "<color=#ff9933>" + proper + "</color>")
                : "<color=#ff9933>" + proper + "</color> " + __result;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake)), HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            if (__instance is Player) return;
            // Scale and faction come from the ZDO at creation, so every instance that spawns the
            // creature applies the same values.
            ApplyScale(__instance);
            ApplyFaction(__instance);
        }

        // Scale is applied from the ZDO; ApplyScale is idempotent.
        public static void ApplyScale(Character c)
        {
            ZDO z = Zdo(c);
            float scale = z != null ? z.GetFloat(ScaleKey, 0f) : 0f;
            // An unset value reads as 0, and anything at or below 0.1 is ignored so the body is
            // never shrunk to near nothing.
            if (scale <= 0.1f) return;

            c.transform.localScale = Vector3.one * scale;
            // Up to the cap, the collider simply scales with the transform.
            if (scale <= MaxBodyScale) return;

            // Past the ceiling, resize the collider relative to the prefab's own capsule so the collision body stays at the
            // capped size rather than compounding.
            CapsuleCollider cap  = c.GetComponent<CapsuleCollider>();
            // z is non-null here, because reaching this line needs a stored scale above 0.1.
            GameObject      prefabGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            CapsuleCollider template = prefabGo != null ? prefabGo.GetComponent<CapsuleCollider>() : null;
            // If either capsule is missing, the collider keeps scaling with the full body size.
            if (cap == null || template == null) return;

            // Example: at scale 1.5 the ratio is 0.8, and the 1.5 transform scale then brings the
            // capsule to 1.2 times the prefab's size.
            float ratio = MaxBodyScale / scale;
            cap.radius = template.radius * ratio;
            cap.height = template.height * ratio;
            cap.center = template.center * ratio;
        }

        public static void ApplyFaction(Character c)
        {
            ZDO z = Zdo(c);
            int faction = z != null ? z.GetInt(FactionKey, 0) : 0;
            // Factions are stored as the enum value plus one, so 0 means unset. A stored 1 becomes
            // enum value 0.
            if (faction > 0) c.m_faction = (Character.Faction)(faction - 1);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPrefix]
        private static void Character_OnDeath(Character __instance)
        {
            if (__instance is Player) return;
            ZDO z = Zdo(__instance);
            // As a prefix, this runs before the engine's own death handling, while the ZDO can
            // still be read.
            if (z == null || z.GetInt(RunKey, 0) <= 0) return;
            // The threat entry is dropped first, then death hooks run, and the boss hook runs only
            // for creatures with a boss id.
            DungeonMobs.Threat.Forget(__instance);
            DungeonSystems.OnMobDeath(__instance, z);
            if (z.GetString(BossKey, "").Length > 0) DungeonServer.OnBossDeath(__instance, z);
        }

        // ---- targeting helpers ---------------------------

        static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        public static Character TargetOf(Character c) => CreatureAI.TargetOf(c);

        public static void SetTarget(Character c, Character target)
        {
            MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
            if (ai == null) return;
            // Writes MonsterAI's private target field directly through the cached field reference.
            AiTarget(ai) = target;
            // Passing null clears the target without alerting the AI.
            if (target != null) ai.Alert();
        }

        /// <summary>
        /// Who a dungeon creature is chasing; forwards to the world-level threat table.
        /// </summary>
        public static class Threat
        {
            public static int               Count                                    => ValheimMMO.World.Threat.Count;
            /// <summary>
            /// Every member here forwards unchanged to ValheimMMO.World.Threat, so behaviour on
            /// null or unknown creatures is whatever that class does.
            /// </summary>
            public static ValheimMMO.World.Threat.Table Of(Character c)              => ValheimMMO.World.Threat.Of(c);
            public static void              Add(Character creature, Character player, float amount) => ValheimMMO.World.Threat.Add(creature, player, amount);
            public static void              Taunt(Character creature, Character player)              => ValheimMMO.World.Threat.Taunt(creature, player);
            public static void              Forget(Character creature)               => ValheimMMO.World.Threat.Forget(creature);
            public static void              Clear()                                  => ValheimMMO.World.Threat.Clear();
            public static Character         Top(Character self)                      => ValheimMMO.World.Threat.Top(self);
            public static object            Describe(Character creature)             => ValheimMMO.World.Threat.Describe(creature);
        }
    }
}
