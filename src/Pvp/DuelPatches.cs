using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Pvp;

/// <summary>
/// The combat rules themselves (client side, where the local hero's hits are taken). A hit from
/// my opponent is allowed through. A hit from anything else is nullified for the duration of the duel.
/// </summary>
[HarmonyPatch]
public static class DuelPatches
{
    /// <summary>A player who is fighting a duel counts as PvP-enabled.</summary>
    [HarmonyPatch(typeof(Player), "IsPVPEnabled")]
    [HarmonyPostfix]
    private static void Player_IsPVPEnabled(Player __instance, ref bool __result)
    {
        // This can only turn PvP on and never turns it off.
        if (!__result && DuelClient.Any && DuelClient.Fighting(__instance)) __result = true;
    }

    /// <summary>
    /// A hit that does nothing: no damage, no push, no stagger, no status, no leeched health back.
    /// </summary>
    internal static bool Void(HitData hit)
    {
        // default clears every damage type at once.
        hit.m_damage = default;
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
        hit.m_statusEffectHash = 0;
        hit.m_healthReturn = 0f;
        // Returning false lets a prefix end with "return Void(hit)" and skip the game's method.
        return false;
    }

    /// <summary>Runs before other mods' damage rules: a duelled player takes no damage from anywhere else.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Character_RPC_Damage(Character __instance, HitData hit)
    {
        if (hit == null || !DuelClient.Any) return true;
        var attacker = hit.GetAttacker();
        if (__instance is Player victim)
        {
            if (victim != Player.m_localPlayer) return true;        // my client judges only my own hero
            bool endorsed = DuelClient.InDuel(victim);
            if (attacker is Player intruder && intruder != victim)
            {
                // Neither side is duelling: Valheim's own PvP applies.
                if (!endorsed && !DuelClient.InDuel(intruder)) return true;
                if (endorsed && DuelClient.AreFighting(victim, intruder) && !DuelClient.Defeated)
                {
                    // Note the opponent's hit so the damage rules can recognise it.
                    DuelClient.NoteOpponentHit(hit);
                    // The hit goes on to ApplyDamage, where the 1 health limit applies.
                    return true;
                }
                return Void(hit);
            }
            // Drownings, falls and the like come with no attacker at all.
            return !endorsed || attacker == null || attacker is Player || DuelGuards.IsGuard(attacker) || Void(hit);
        }
        // A player's hit on a creature that is immune to them while they duel.
        return !(attacker is Player friend && DuelClient.CreatureImmune(__instance, friend)) || Void(hit);
    }

    /// <summary>
    /// The last gate on damage to my hero, after every mod has changed it: the first opponent hit
    /// that would bring it below 1hp is converted into a defeat.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static void Character_ApplyDamage(Character __instance, HitData hit)
    {
        if (hit == null || __instance != Player.m_localPlayer || !DuelClient.Any || !DuelClient.InDuel((Player)__instance)) return;
        float full = hit.GetTotalDamage();
        // Hits with no damage after the other mods' changes are neither noted nor judged.
        if (full <= 0f) return;
        bool fromOpponent = DuelClient.FromOpponent(hit);
        // Every damaging hit is noted, whoever dealt it, before the opponent check.
        DuelClient.NoteHitTaken(fromOpponent);
        if (!fromOpponent) return;
        // After the defeat, later opponent hits do nothing at all.
        if (DuelClient.Defeated) { hit.m_damage.Modify(0f); return; }
        float health = __instance.GetHealth();
        // A hit that leaves at least 1 health passes unchanged, even from the opponent.
        if (health - full >= 1f) return;
        // Scales every damage type so exactly health - 1 lands. With 30 health and 45 incoming,
        // the factor is 29/45, 29 damage is taken and 1 health is left. At 1 health or below, the
        // factor is 0.
        hit.m_damage.Modify(Mathf.Max(0f, health - 1f) / full);
        DuelClient.LocalDefeated();
    }

    /// <summary>If anything did reach 0, the hero does not die - it yields.</summary>
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Character_CheckDeath(Character __instance)
    {
        if (__instance != Player.m_localPlayer || __instance.IsDead() || __instance.GetHealth() > 0f) return true;
        // Only an opponent hit within the last 3 seconds turns a death into a yield.
        if (!DuelClient.OpponentJustHitMe(3f)) return true;     // not a duel hit: a death is a death
        // Skipping CheckDeath at 1 health keeps the hero alive.
        __instance.SetHealth(1f);
        DuelClient.LocalDefeated();
        return false;
    }

    /// <summary>
    /// The hero dies after all. Without a penalty the duel is simply marked lost; otherwise the
    /// duel is forfeited.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    [HarmonyPostfix]
    private static void Player_OnDeath(Player __instance)
    {
        if (__instance != Player.m_localPlayer || DuelClient.Mine == null) return;
        if (DuelClient.PenaltyFree(__instance))
        {
            DuelClient.LocalDefeated();
            return;
        }
        DuelClient.Forfeit("died");
    }
}

/// <summary>
/// While my hero is in a duel, heals sent by other players are refused.
/// </summary>
[HarmonyPatch]
public static class DuelHealPatch
{
    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    [HarmonyPrefix]
    private static bool Character_RPC_Heal(Character __instance, long sender)
    {
        // Heals with no sender, or from my own session, are never refused.
        if (!DuelClient.Any || __instance != Player.m_localPlayer || sender == 0L || sender == ZDOMan.GetSessionID()) return true;
        return !DuelClient.InDuel((Player)__instance);
    }
}

/// <summary>
/// Duels do not wear armour down: hits from another player skip the durability loss while my
/// hero is in a duel.
/// </summary>
[HarmonyPatch]
public static class DuelWearPatch
{
    [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
    [HarmonyPrefix]
    private static bool Player_DamageArmorDurability(Player __instance, HitData hit)
    {
        if (!DuelClient.Any || __instance != Player.m_localPlayer || hit == null) return true;
        // Self-inflicted hits and hits from creatures still wear armour.
        return hit.GetAttacker() is not Player fighter || fighter == __instance || !DuelClient.InDuel(__instance);
    }
}

/// <summary>Teleporting away forfeits the duel.</summary>
[HarmonyPatch]
public static class DuelTeleportPatch
{
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    [HarmonyPrefix]
    private static void Player_TeleportTo(Player __instance)
    {
        // A teleport while the hero is dead does not forfeit.
        if (__instance == Player.m_localPlayer && !__instance.IsDead() && DuelClient.Mine != null)
            DuelClient.Forfeit("teleported");
    }
}

/// <summary>
/// Creatures that are immune to a player in mid-duel neither sense that player nor keep them as
/// their target. Everyone else fights this player as before.
/// </summary>
[HarmonyPatch]
public static class DuelAiPatches
{
    private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new[] { typeof(Character) })]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void BaseAI_CanSenseTarget(BaseAI __instance, Character target, ref bool __result)
    {
        if (__result && DuelClient.Any && target is Player player && DuelClient.CreatureImmune(AiCharacter(__instance), player))
            __result = false;
    }

    /// <summary>A target already chosen is dropped again.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void MonsterAI_UpdateTarget(MonsterAI __instance)
    {
        if (!DuelClient.Any || AiTarget(__instance) is not Player player) return;
        // The target is cleared through the field reference, so the monster picks again on a later
        // update.
        if (DuelClient.CreatureImmune(AiCharacter(__instance), player)) AiTarget(__instance) = null;
    }
}
