using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.WowHud;

namespace ValheimMMO.World
{
    // Attack.DoMeleeAttack fires its ray along the attacker's facing, so on slopes and steps a swing passes over or under an enemy standing higher or lower.
    // Before a melee attack this picks the attacker's target: the player's tracked enemy or the nearest enemy in front, or a creature's own target.
    // It finds a point on that target in plain view and bends the swing toward it by at most MeleeAssistAngle degrees. It also lengthens the reach a little for the slant.
    // A level target or no target leaves the attack as it was, and 0 turns the assist off.
    [HarmonyPatch]
    public static class SlopeCombat
    {
        internal static ConfigEntry<float> MeleeAssistAngle;
        internal static ConfigEntry<float> MeleeReachHeight;

        // TEST ONLY, set by the selftest: true switches the assist off for the player only.
        public static bool TestOff;

        // The last assisted attack for diagnostics: target, angle, height, reach, what the ray meets first, and whether the bend and a hit followed.
        public static string LastAssist = "";

        private static Attack _attack;
        private static Vector3 _dir;
        private static float _range;
        private static int _viewMask;

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly System.Func<Attack, Transform> AttackOrigin = AccessTools.MethodDelegate<System.Func<Attack, Transform>>(AccessTools.Method(typeof(Attack), "GetAttackOrigin", null, null));
        private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<int> AttackMask = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Attack), "m_attackMask"));

        public static void Bind(ConfigFile config)
        {
            MeleeAssistAngle = ServerConfig.Bind(config, "Combat", "MeleeAssistAngle", 50f, "Melee swings (players' and creatures') bend up or down toward their target by at most this many degrees on slopes and steps (0 = vanilla)");
            MeleeReachHeight = ServerConfig.Bind(config, "Combat", "MeleeReachHeight", 2.5f, "Melee abilities reach a creature this many metres above or below you");
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPrefix]
        private static void Attack_DoMeleeAttack_Prefix(Attack __instance)
        {
            // Cleared first so no earlier attack's state carries over; the direction, damage and
            // restore hooks all act only while this is set.
            _attack = null;
            // Before Bind has run, the default of 50 degrees applies.
            float maxAngle = MeleeAssistAngle?.Value ?? 50f;
            if (maxAngle <= 0f || (__instance.m_attackType != Attack.AttackType.Horizontal && __instance.m_attackType != Attack.AttackType.Vertical)) return;
            Humanoid attacker = AttackCharacter(__instance);
            // Only characters this peer owns are bent; on other peers the attack runs unchanged.
            if (attacker == null || !attacker.IsOwner()) return;
            // Other players' attacks are skipped here, and TestOff skips only the local player, so
            // creatures still bend.
            if (attacker is Player player && (player != Player.m_localPlayer || TestOff)) return;
            Character target = TargetOf(attacker, __instance.m_attackRange);
            if (target == null) return;
            Transform origin = AttackOrigin(__instance);
            Vector3 from = (origin != null ? origin.position : attacker.transform.position) + Vector3.up * __instance.m_attackHeight;
            Vector3 toCenter = target.GetCenterPoint() - from;
            // Under 0.5 m of height counts as level. Under 0.05 m of flat distance the target is
            // almost straight above or below and no facing can be bent toward it.
            if (Mathf.Abs(toCenter.y) < 0.5f || new Vector3(toCenter.x, 0f, toCenter.z).magnitude < 0.05f) return;
            // Creatures only bend their swings upward.
            if (!(attacker is Player) && toCenter.y < 0f) return;
            float width = Mathf.Max(0.05f, __instance.m_attackRayWidth);
            Vector3 aim = Vector3.zero;
            bool seen = false;
            // Tries the centre, then 0.35 m and 0.7 m higher, each lift capped at 45% of the
            // target's height; a 1 m tall target tries 0, 0.35 and 0.45 m. The first point in
            // plain view wins.
            foreach (float lift in new[] { 0f, 0.35f, 0.7f })
            {
                Vector3 point = target.GetCenterPoint() + Vector3.up * Mathf.Min(lift, target.GetHeight() * 0.45f);
                if (InPlainView(from, point, width, target))
                {
                    aim = point - from;
                    seen = true;
                    break;
                }
            }
            if (!seen) return;
            float height = aim.y;
            float flat = new Vector3(aim.x, 0f, aim.z).magnitude;
            // Height 2 m over flat 2 m gives 45 degrees; height 3 m over 1 m gives about 72,
            // clamped to 50.
            float angle = Mathf.Clamp(Mathf.Atan2(height, flat) * Mathf.Rad2Deg, -maxAngle, maxAngle);
            Vector3 forward = attacker.transform.forward;
            // The facing is flattened so the angle is measured from the horizontal, not added to
            // any pitch it already had.
            forward.y = 0f;
            forward.Normalize();
            float cos = Mathf.Cos(angle * Mathf.Deg2Rad);
            // Unit length, since the flattened forward is normalised and cos² + sin² = 1.
            _dir = forward * cos + Vector3.up * Mathf.Sin(angle * Mathf.Deg2Rad);
            _range = __instance.m_attackRange;
            // Adds the extra length of the slant, range * (1/cos - 1), with cos floored at 0.5 and
            // at most 1 m. Range 2 at 45 degrees gives 2.83; range 3 at 50 degrees would gain
            // 1.67, capped to 4.
            __instance.m_attackRange = _range + Mathf.Min(1f, _range * (1f / Mathf.Max(0.5f, cos) - 1f));
            // Set only after every early return, so an unassisted attack is never restored or
            // redirected.
            _attack = __instance;
            string who = attacker is Player asPlayer ? asPlayer.GetPlayerName() : attacker.m_name;
            LastAssist = string.Format("{0} -> {1}: {2:0} deg, height {3:0.0} m, reach {4:0.0}", who, target.m_name, angle, height, __instance.m_attackRange)
                + string.Format(", flat {0:0.00} m, first in line: {1}", flat, FirstInLine(attacker, from, _dir, __instance.m_attackRange));
        }

        // The first collider the bent ray meets, other than the attacker itself.
        private static string FirstInLine(Character who, Vector3 from, Vector3 dir, float range)
        {
            RaycastHit[] hits = Physics.RaycastAll(from, dir, range, AttackMask(), QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.GetComponentInParent<Character>() == who) continue;
                return string.Format("{0} ({1}) at {2:0.00} m", hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance);
            }
            return "nothing";
        }

        [HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
        [HarmonyPostfix]
        private static void Attack_GetMeleeAttackDir(Attack __instance, ref Vector3 attackDir)
        {
            // Only the attack prepared by the prefix gets the bent direction.
            if (_attack != null && __instance == _attack)
            {
                attackDir = _dir;
                LastAssist += ", applied";
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            // Only hits from the assisted attacker while that attack is in progress are added to
            // the diagnostics.
            if (_attack != null && hit != null && hit.GetAttacker() == AttackCharacter(_attack))
            {
                LastAssist += string.Format(", hit {0} for {1:0}", __instance.m_name, hit.GetTotalDamage());
            }
        }

        /// <summary>
        /// A finalizer runs even when DoMeleeAttack throws, so the lengthened range is always put
        /// back.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyFinalizer]
        private static void Attack_DoMeleeAttack_Finalizer(Attack __instance)
        {
            if (_attack != null && __instance == _attack)
            {
                __instance.m_attackRange = _range;
            }
            _attack = null;
        }

        // A player's target is the tracked enemy, else the nearest enemy in front; a creature's is its own AI target.
        private static Character TargetOf(Humanoid who, float range)
        {
            if (who is Player player)
            {
                Character target = TargetTracker.Enemy(player);
                // A tracked enemy that fails the checks falls through to the nearest-enemy search.
                if (target != null && !Ok(player, target, range)) target = null;
                if (target == null)
                {
                    List<Character> near = new List<Character>();
                    // Gathers 5 m wider than the reach; Ok does the real filtering.
                    Character.GetCharactersInRange(player.transform.position, range + 5f, near);
                    float best = float.MaxValue;
                    foreach (Character c in near)
                    {
                        if (c == player || !Ok(player, c, range)) continue;
                        // Nearest is by flat distance; height does not count.
                        float dist = Utils.DistanceXZ(c.transform.position, player.transform.position);
                        if (dist < best)
                        {
                            best = dist;
                            target = c;
                        }
                    }
                }
                return target;
            }
            MonsterAI ai = who.GetComponent<MonsterAI>();
            Character aiTarget = ai != null ? AiTarget(ai) : null;
            if (aiTarget == null || !Ok(who, aiTarget, range)) return null;
            return aiTarget;
        }

        // A living enemy within 4 m of height, in reach and within 60 degrees of the attacker's facing.
        private static bool Ok(Character who, Character t, float range)
        {
            if (t == null || t.IsDead() || !BaseAI.IsEnemy(who, t)) return false;
            Vector3 offset = t.transform.position - who.transform.position;
            if (Mathf.Abs(offset.y) > 4f) return false;
            offset.y = 0f;
            // Reach is measured to the target's edge, with 0.5 m to spare.
            if (offset.magnitude - t.GetRadius() > range + 0.5f) return false;
            // A target almost exactly above or below has no flat direction and counts as in front.
            return offset.sqrMagnitude < 0.01f || Vector3.Angle(who.transform.forward, offset) < 60f;
        }

        // True when nothing solid other than the target itself lies between the two points.
        private static bool InPlainView(Vector3 from, Vector3 to, float width, Character target)
        {
            // 0 means the mask has not been looked up yet.
            if (_viewMask == 0)
            {
                _viewMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            }
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.05f) return true;
            // The cast stops one sphere width short of the point, and meeting the target's own
            // collider still counts as in view.
            return !Physics.SphereCast(from, width, delta / distance, out RaycastHit hit, Mathf.Max(0f, distance - width), _viewMask, QueryTriggerInteraction.Ignore)
                || hit.collider.GetComponentInParent<Character>() == target;
        }
    }
}
