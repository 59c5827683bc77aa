using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using ValheimMMO.Classes;
using ValheimMMO.Professions;
using ValheimMMO.Quests;
using ValheimMMO.Progression;

namespace ValheimMMO.World
{
    /// <summary>
    /// Whether the player is fighting right now, and which timed effects survive a logout.
    /// </summary>
    [HarmonyPatch]
    public static class LogoutGuard
    {
        /// <summary>
        /// Starts far in the past, so no fight counts before the first blow. EndFight puts it back
        /// here.
        /// </summary>
        static float _lastFight = -1000f;

        // The battle ends 10 seconds after the last blow, and is checked only when something asks.
        const float CombatSeconds = 10f;

        public const float BuildSeconds = 5f;

        /// <summary>
        /// This key is written into the local player's m_customData on every save and removed on
        /// the next spawn.
        /// </summary>
        const string KeyEffects = "ValheimMMO.Effects";

        /// <summary>
        /// These private fields are read by name. m_time is how long an effect has run, so the time
        /// left is m_ttl minus m_time.
        /// </summary>
        static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        static readonly AccessTools.FieldRef<SE_Poison, float> PoisonLeft = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        static readonly AccessTools.FieldRef<SE_Burning, float> FireLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft = AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");
        /// <summary>
        /// The chill comes first, then the consumable slots. Restore handles "helschill" apart from
        /// the slots.
        /// </summary>
        static readonly string[] KeptBuffs = new[] { "helschill" }.Concat(Consumables.KeptSlots).ToArray();

        /// <summary>
        /// Both short forms use the default ten seconds and the game's own IsTargeted. Only the
        /// form with explicit seconds uses the strict hunter test.
        /// </summary>
        public static bool InCombat(Player p, out string why) { return InCombat(p, out why, true); }

        public static bool InCombat(Player p, out string why, bool targeted)
        {
            return InCombat(p, out why, targeted, CombatSeconds, false);
        }

        public static bool InCombat(Player p, out string why, bool targeted, float seconds)
        {
            return InCombat(p, out why, targeted, seconds, true);
        }

        /// <summary>
        /// `strictHunter` decides how being targeted is read: false takes the game's own
        /// `IsTargeted()`, true asks GuardGround whether the creature really is hunting the player.
        /// </summary>
        static bool InCombat(Player p, out string why, bool targeted, float seconds, bool strictHunter)
        {
            why = null;
            // A missing or dead player is never in combat, and why stays null.
            if (p == null || p.IsDead()) return false;

            if (targeted)
            {
                // This is tested before the recent blow, so when both hold, the reason names the
                // hunter.
                if (strictHunter ? HunterCounts(p) : p.IsTargeted())
                {
                    why = "a creature is hunting you"; return true;
                }
            }

            // A recent blow, given or taken.
            if (Time.time - _lastFight < seconds)
            {
                why = "you fought just now"; return true;
            }
            return false;
        }

        #region The hunter test, held for a quarter second

        static bool _hunter;
        static float _hunterAt = -1000f;

        /// <summary>
        /// Asks GuardGround at most every quarter second and caches the answer in between.
        /// </summary>
        static bool HunterCounts(Player p)
        {
            // The cheap game checks run first and leave the cache untouched when they fail.
            if (!p.IsTargeted() || !p.IsSensed()) return false;
            // One cached value serves whoever is asked. The first call always asks, since
            // _hunterAt starts far in the past.
            if (Time.time - _hunterAt > 0.25f)
            {
                _hunterAt = Time.time;
                _hunter = GuardGround.RealHunter(p);
            }
            return _hunter;

        }

        #endregion

        #region recording: who is being hit

        /// <summary>
        /// Self-hits never count, and neither does a hit between two other characters.
        /// </summary>
        public static bool IsFightHit(Character attacker, Character victim, Player local)
        {
            return local != null && attacker != null && victim != null
                && attacker != victim
                && (attacker == local || victim == local);
        }

        public static void MarkFight()
        {
            _lastFight = Time.time;
        }

        public static void EndFight()
        {
            _lastFight = -1000f;
        }

        // Both hooks: Damage catches blows on creatures and on the player, OnDamaged catches
        // what reaches the local player.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPostfix]
        static void Character_Damage(Character __instance, HitData hit)
        {
            // Zero-damage hits and hits on tamed creatures start no fight.
            if (hit == null || hit.GetTotalDamage() <= 0f || __instance.IsTamed()) return;
            Character atk = hit.GetAttacker();
            if (IsFightHit(atk, __instance, Player.m_localPlayer)) MarkFight();
        }

        [HarmonyPatch(typeof(Character), "OnDamaged")]
        [HarmonyPostfix]
        static void Character_OnDamaged(Character __instance, HitData hit)
        {
            if (hit == null || hit.GetTotalDamage() <= 0f || __instance != Player.m_localPlayer) return;
            Character atk = hit.GetAttacker();
            if (IsFightHit(atk, __instance, Player.m_localPlayer)) MarkFight();
        }

        #endregion
        #region saving

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        [HarmonyPrefix]
        static void Player_Save(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return; // only the local player's own save
            // As a prefix, this puts the entry in place before the game writes the save. It is
            // overwritten on each save, so an empty string replaces older effects.
            __instance.m_customData[KeyEffects] = Pack(__instance);
        }

        /// <summary>
        /// `se:name:secondsRemaining:state` for the timed status effects, `buff:slot:secondsRemaining:item`
        /// for the kept buffs. State is the poison's remaining damage, or the fire and spirit damage
        /// burning has left.
        /// </summary>
        public static string Pack(Player p)
        {
            var list = new List<string>();
            // A dead player saves an empty string, which restores nothing.
            if (!p.IsDead())
            {
                foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                {
                    if (se == null || se.m_ttl <= 0f) continue;            // permanent: re-earned every login
                    if (se.name.StartsWith("ValheimMMO_") || se.name.StartsWith("GP_")) continue;
                    float left = se.m_ttl - EffectTime.Invoke(se);
                    // Less than a second left is dropped, and Restore drops it too.
                    if (left < 1f) continue;
                    // A poison with 8.5 seconds and 12.34 damage left gives "se:name:8.5:12.3".
                    // Burning is saved as "fire/spirit", for example "5/0".
                    string state = se is SE_Poison pois ? F(PoisonLeft.Invoke(pois))
                                 : se is SE_Burning burn ? F(FireLeft.Invoke(burn)) + "/" + F(SpiritLeft.Invoke(burn))
                                 : "";
                    list.Add("se:" + se.name + ":" + F(left) + ":" + state);
                }
                // Every kept buff slot, with the item behind it where it is a consumable slot.
                foreach (string slot in KeptBuffs)
                {
                    float left = Buffs.Remaining(slot);
                    if (left < 1f) continue;
                    string item = Consumables.IsSlot(slot) ? (Consumables.ActivePrefab(slot) ?? "") : "";
                    list.Add("buff:" + slot + ":" + F(left) + ":" + item);
                }
            }
            return string.Join(";", list.ToArray());
        }

        /// <summary>
        /// One decimal, in the invariant culture, so the separator is always a dot. 2.96 gives "3"
        /// and 0.04 gives "0".
        /// </summary>
        static string F(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Text that cannot be parsed reads as 0, so a broken time field fails the one-second test.
        /// </summary>
        static float P(string s) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f; }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        static void Player_OnSpawned(Player __instance)
        {
            // One-shot: removed before it is applied, so it cannot be read twice.
            if (__instance != Player.m_localPlayer || !__instance.m_customData.TryGetValue(KeyEffects, out string saved)) return;
            __instance.m_customData.Remove(KeyEffects);
            // The entry is already gone, so a dead spawn or an empty string discards it.
            if (__instance.IsDead() || string.IsNullOrEmpty(saved)) return;
            Restore(__instance, saved);
        }

        public static int Restore(Player p, string saved)
        {
            int n = 0;
            foreach (string part in saved.Split(';'))
            {
                string[] f = part.Split(':');
                if (f.Length < 3) continue;
                float left = P(f[2]);
                string val = f.Length > 3 ? f[3] : "";
                if (left < 1f) continue;

                if (f[0] == "se")
                {
                    // The effect is looked up by the stable hash of the saved name, with its time
                    // reset. A null result skips the entry without counting it.
                    StatusEffect existing = p.GetSEMan().AddStatusEffect(f[1].GetStableHashCode(), true, 0, 0f, -1);
                    if (existing == null) continue;
                    // Poison and burning are restored by the damage they have left, not by time. A
                    // zero damage still counts the effect.
                    if (existing is SE_Poison pois && P(val) > 0f) pois.AddDamage(P(val));
                    else if (existing is SE_Burning burn)
                    {
                        // Fire and spirit damage are stored separately.
                        string[] fs = val.Split('/');
                        if (fs.Length == 2)
                        {
                            if (P(fs[0]) > 0f) burn.AddFireDamage(P(fs[0]));
                            if (P(fs[1]) > 0f) burn.AddSpiritDamage(P(fs[1]));
                        }
                    }
                    else EffectTime.Invoke(existing) = Mathf.Max(0f, existing.m_ttl - left);
                    n++;
                }
                else if (f[0] == "buff")
                {
                    if (f[1] == "helschill") DeathSystem.ApplyChill(p, left); // the chill is its own remaining, not a slot
                    else if (Consumables.IsSlot(f[1]) && !Consumables.Restore(p, val, left))
                        continue; // a consumable slot whose item could not be restored
                    n++;
                }
            }
            // Logged only when something came back.
            if (n > 0) Plugin.Log.LogInfo(string.Format("Restored {0} effects from the last session", n));
            return n;
        }

        #endregion
    }
}
