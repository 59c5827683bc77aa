/*
 * Harmony patches drive a satiety system for the local player. Each stats update ticks
 * HungerSystem, eating can be vetoed, and health, stamina and eitr regen multipliers are scaled by
 * the current satiety state. Waking from sleep can fully heal the player. HungerStatusIcon builds
 * two stat effects and adds them to ObjectDB on both Awake and CopyOtherDB, then switches the buff
 * or debuff on the player to match the state. Apply does nothing until Register has created both
 * effects.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Progression;
using ValheimMMO.Quests;

namespace ValheimMMO.Hunger
{
    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class Player_UpdateStats_HungerPatch
    {
        private static void Postfix(Player __instance, float dt) { HungerSystem.Tick(__instance, dt); }
    }

    // Ao acordar, se configurado, cura a vida toda.
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class Player_SetSleeping_HealPatch
    {
        /// <summary>
        /// Prefix records whether the player was asleep before SetSleeping changes it, so Postfix
        /// can tell that sleep has just ended.
        /// </summary>
        private static bool _wasSleeping;

        private static void Prefix(Player __instance) { _wasSleeping = __instance.IsSleeping(); }

        private static void Postfix(Player __instance, bool sleep)
        {
            // Healing needs five things: sleep now false, asleep before the call, the local
            // player, the config option on, and not dead.
            if (!sleep && _wasSleeping && __instance == Player.m_localPlayer
                && ModConfig.SleepHealsFully.Value && !__instance.IsDead())
            {
                __instance.Heal(__instance.GetMaxHealth());
                __instance.Message(MessageHud.MessageType.TopLeft, "Voce acordou recuperado.");
            }
        }
    }

    // O HungerSystem pode vetar a refeicao; o resto decidem as regras vanilla
    [HarmonyPatch(typeof(Player), "CanEat")]
    internal static class Player_CanEat_Patch
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, bool showMessages, ref bool __result)
        {
            // With hunger disabled the prefix returns true at once, so vanilla CanEat alone
            // decides.
            if (!ModConfig.HungerEnabled.Value) return true;
            // Returning false skips vanilla CanEat only when HungerSystem refuses. Otherwise the
            // vanilla food checks still run.
            if (HungerSystem.CanEatNow(__instance, item, showMessages)) return true;
            __result = false;
            return false;
        }
    }

    // Penalidade: regen de vida e stamina no estado atual de saciedade
    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    internal static class SEMan_ModifyHealthRegen_Patch
    {
        private static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            if (!TryGetTrackedPlayer(__instance, out Player p)) return;
            PlayerProgress pp = PlayerProgress.Get(p);
            if (pp == null || pp.Satiety < 0f) return; // saciedade ainda indefinida
            // Multiplying instead of assigning keeps modifiers that were already applied. A prior
            // 1.2 times a state factor of 0.5 gives 0.6.
            regenMultiplier *= HungerSystem.HealthRegenMultiplier(HungerSystem.StateOf(pp.Satiety));
        }

        /// <summary>
        /// The three regen patches share this filter, so regen is scaled only for the local player
        /// and only while hunger is enabled.
        /// </summary>
        internal static bool TryGetTrackedPlayer(SEMan seman, out Player player)
        {
            player = null;
            if (!ModConfig.HungerEnabled.Value) return false;
            if (seman?.m_character is Player p && p == Player.m_localPlayer)
            {
                player = p;
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    internal static class SEMan_ModifyStaminaRegen_Patch
    {
        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            if (!SEMan_ModifyHealthRegen_Patch.TryGetTrackedPlayer(__instance, out Player p)) return;
            PlayerProgress pp = PlayerProgress.Get(p);
            if (pp == null || pp.Satiety < 0f) return;
            staminaMultiplier *= HungerSystem.StaminaRegenMultiplier(HungerSystem.StateOf(pp.Satiety));
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
    internal static class SEMan_ModifyEitrRegen_Patch
    {
        private static void Postfix(SEMan __instance, ref float eitrMultiplier)
        {
            if (!SEMan_ModifyHealthRegen_Patch.TryGetTrackedPlayer(__instance, out Player p)) return;
            PlayerProgress pp = PlayerProgress.Get(p);
            if (pp == null || pp.Satiety < 0f) return;
            eitrMultiplier *= HungerSystem.EitrRegenMultiplier(HungerSystem.StateOf(pp.Satiety));
        }
    }

    // Status effect visível na barra: estados altos/baixos de saciedade aparecem como
    // buff/debuff com ícone e tooltip.
    internal static class HungerStatusIcon
    {
        /// <summary>
        /// These names become each effect's name, and their NameHash is the key Apply uses to add,
        /// find and remove the effect.
        /// </summary>
        private const string BuffName = "MMO_BemAlimentado";
        private const string DebuffName = "MMO_Fome";

        private static SE_Stats _buff;
        private static SE_Stats _debuff;
        /// <summary>
        /// Icons are set lazily and only once, because the HUD food sprite may not exist yet when
        /// ObjectDB is registered.
        /// </summary>
        private static bool _iconsSet;

        private static SE_Stats Make(string name, string display, string tooltip)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            se.m_name = display;
            se.m_tooltip = tooltip;
            // A zero time-to-live keeps the effect from expiring by itself, so Apply alone removes
            // it.
            se.m_ttl = 0f;
            se.m_category = "mmo_hunger";
            return se;
        }

        internal static void Register(ObjectDB db)
        {
            if (db == null) return;
            // The percentage is fixed when the effect is first created. A WellFedRegenMult of 1.25
            // gives the text "+25%".
            if (_buff == null) _buff = Make(BuffName, "Bem alimentado", $"Saciedade alta. +{(ModConfig.WellFedRegenMult.Value - 1f) * 100f:0}% de regeneracao de vida e stamina.");
            if (_debuff == null) _debuff = Make(DebuffName, "Com fome", "Regeneracao reduzida. Coma algo.");
            // The Contains checks keep the same instances from being added twice when Awake and
            // CopyOtherDB both run on one database.
            if (!db.m_StatusEffects.Contains(_buff)) db.m_StatusEffects.Add(_buff);
            if (!db.m_StatusEffects.Contains(_debuff)) db.m_StatusEffects.Add(_debuff);
        }

        private static void EnsureIcons()
        {
            // This returns early until the HUD food icon has a sprite, so each Apply retries.
            if (_iconsSet || Hud.instance?.m_foodIcon?.sprite == null) return;
            Sprite icon = Hud.instance.m_foodIcon.sprite;
            if (_buff != null) _buff.m_icon = icon;
            if (_debuff != null) _debuff.m_icon = icon;
            _iconsSet = true;
        }

        internal static void Apply(Player player, HungerState state)
        {
            if (!ModConfig.HungerStatusIcons.Value || player == null || _buff == null || _debuff == null) return;
            EnsureIcons();
            SEMan se = player.GetSEMan();
            if (se == null) return;
            bool wellFed = state == HungerState.WellFed;
            // Hungry, Starving and Starved get the debuff, WellFed gets the buff, and every other
            // state gets neither.
            bool hungry = state == HungerState.Hungry || state == HungerState.Starving || state == HungerState.Starved;
            int buffHash = _buff.NameHash();
            int debuffHash = _debuff.NameHash();
            // Checking before each add or remove lets Apply run on every tick without stacking or
            // churning effects.
            if (wellFed && !se.HaveStatusEffect(buffHash)) se.AddStatusEffect(buffHash);
            if (!wellFed && se.HaveStatusEffect(buffHash)) se.RemoveStatusEffect(buffHash, true);
            if (hungry && !se.HaveStatusEffect(debuffHash)) se.AddStatusEffect(debuffHash);
            if (!hungry && se.HaveStatusEffect(debuffHash)) se.RemoveStatusEffect(debuffHash, true);
            if (hungry)
            {
                StatusEffect active = se.GetStatusEffect(debuffHash);
                if (active != null)
                {
                    // The active debuff instance is relabeled on each call so its name and tooltip
                    // follow the state. The default branch covers Starved.
                    active.m_name = HungerSystem.DisplayName(state);
                    active.m_tooltip = state switch
                    {
                        HungerState.Hungry => "Regeneracao de vida e stamina reduzida. Coma algo.",
                        HungerState.Starving => "Sem regeneracao de vida. Stamina e eitr lentos. Coma agora.",
                        _ => "Voce esta morrendo de fome. Perdendo vida.",
                    };
                }
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_HungerIconPatch
    {
        /// <summary>
        /// Register returns early on a null database and skips effects that are already present, so
        /// this call can repeat.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => HungerStatusIcon.Register(__instance);
    }

    // O loader do ObjectDB chama só CopyOtherDB a partir do 2º carregamento de mundo (não Awake):
    // sem este patch os SEs ficariam fora do pool de status effects de todos depois do 1º mundo.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_HungerIconPatch
    {
        private static void Postfix(ObjectDB __instance) => HungerStatusIcon.Register(__instance);
    }
}
