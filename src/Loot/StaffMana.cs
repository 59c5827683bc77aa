/*
 * Makes the local player's eitr costs draw on the class resource instead of eitr, through Harmony
 * prefixes. For the local player, HaveEitr and UseEitr are replaced: the eitr amount is converted
 * with ManaCost, then checked or spent as Mana when the class resource is Mana; otherwise a
 * positive cost fails and nothing is spent. A StartAttack prefix refuses casting-staff attacks
 * when the player is too tired or not facing the target. Word re-adds the no-eitr message text per
 * Localization instance and language, and Audit logs once which non-caster items carry eitr costs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ValheimMMO.Classes;
using UnityEngine;

namespace ValheimMMO.Loot
{
    // What a weapon that throws magic costs: Mana classes pay a staff's eitr cost in Mana.
    [HarmonyPatch]
    public static class StaffMana
    {
        /// <summary>
        /// Mana per point of eitr, keyed by the drop prefab's name; prefabs not listed use
        /// DefaultManaPerEitr.
        /// </summary>
        public static readonly Dictionary<string, float> ManaPerEitr = new Dictionary<string, float>();
        public const float DefaultManaPerEitr = 1f;

        static float _lastNotice = -10f;

        /// <summary>
        /// Eitr 20 with a ratio of 1.5 costs 30 Mana; with no weapon, no drop prefab or an unlisted
        /// name, 20 stays 20. Zero or negative eitr costs nothing.
        /// </summary>
        public static float ManaCost(ItemDrop.ItemData weapon, float eitr)
        {
            if (eitr <= 0f) return 0f;
            var drop = weapon != null ? weapon.m_dropPrefab : null;
            string prefab = drop != null ? drop.name : null;
            return eitr * (prefab != null && ManaPerEitr.TryGetValue(prefab, out float ratio)
                ? ratio : DefaultManaPerEitr);
        }

        static bool Pays(Player p)
        {
            // Only the local player is redirected; other Player instances keep the original
            // methods.
            return p != null && p == Player.m_localPlayer;
        }

        static bool IsMana
        {
            get { return ClassResource.Type == ResourceType.Mana; }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        static bool Humanoid_StartAttack(Humanoid __instance, ref bool __result)
        {
            // Non-players, other players and weapons that are not casting staffs keep the original
            // attack.
            if (!(__instance is Player p) || !Pays(p) || !CasterWeapons.IsCastingStaff(__instance.GetCurrentWeapon())) return true;
            var reason = Combat.TooTiredToCast(p) ? "Too tired to cast."
                : Combat.TargetBehind(p, false) ? "You must face your target." : null;
            if (reason == null) return true;
            Combat.RefuseCast(p, reason);
            // Setting __result to false and returning false skips the original, so the attack does
            // not start.
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), "HaveEitr")]
        [HarmonyPrefix]
        static bool Player_HaveEitr(Player __instance, float amount, ref bool __result)
        {
            if (!Pays(__instance)) return true;
            Word();
            // An amount of zero or less always succeeds; a class without Mana fails any positive
            // cost.
            __result = amount <= 0f || (IsMana && ClassResource.Has(ManaCost(__instance.GetCurrentWeapon(), amount)));
            // The center message is shown at most once every 1.5 seconds.
            if (!__result && Time.time - _lastNotice > 1.5f)
            {
                _lastNotice = Time.time;
                __instance.Message(MessageHud.MessageType.Center,
                    IsMana ? "Not enough Mana" : "You have no Mana to cast it");
            }
            return false;
        }

        [HarmonyPatch(typeof(Player), "UseEitr")]
        [HarmonyPrefix]
        static bool Player_UseEitr(Player __instance, float v)
        {
            if (!Pays(__instance)) return true;
            // Returning false skips the original, so eitr itself is never drained; classes without
            // Mana spend nothing here.
            if (v > 0f && IsMana) ClassResource.Spend(ManaCost(__instance.GetCurrentWeapon(), v));
            return false;
        }

        static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");
        static Localization _worded;
        static string _wordedLanguage;
        static void Word()
        {
            Localization loc = Localization.instance;
            if (loc == null || AddWord == null) return;
            string language = loc.GetSelectedLanguage();
            // Skipped while the same Localization instance and language are current, so the word
            // is added once per change.
            if (_worded == loc && _wordedLanguage == language) return;
            _worded = loc;
            _wordedLanguage = language;
            AddWord.Invoke(loc, new object[] { "msg_noeitr", "Not enough Mana" });
        }

        static bool _audited;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        static void ObjectDB_Awake() { Audit(); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        static void ObjectDB_CopyOtherDB() { Audit(); }

        // Logged once: every non-caster item whose attacks carry an eitr cost.
        static void Audit()
        {
            // Waits for ObjectDB to hold at least 50 items; an earlier call returns without
            // setting _audited, so a later Awake or CopyOtherDB postfix tries again.
            if (_audited || ObjectDB.instance == null || ObjectDB.instance.m_items.Count < 50) return;
            _audited = true;
            var casting = new List<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                var item = go != null ? go.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                ItemDrop.ItemData.SharedData s = item.m_itemData.m_shared;
                if (QuarterstaffSkill.IsCasterWeaponSkill(s.m_skillType)) continue;
                var beams = new Attack[] { s.m_attack, s.m_secondaryAttack };
                foreach (Attack beam in beams)
                {
                    // An attack, draw or reload eitr value above zero marks the item; break keeps
                    // the second attack from adding it twice.
                    if (beam != null && (beam.m_attackEitr > 0f || beam.m_drawEitrDrain > 0f || beam.m_reloadEitrDrain > 0f))
                    {
                        casting.Add(go.name);
                        break;
                    }
                }
            }
            // Distinct drops item names that appear more than once.
            Plugin.Log.LogInfo(casting.Count == 0
                ? "Staff Mana: every eitr cost belongs to a magic weapon"
                : "Staff Mana: non-staff items with an eitr cost (paid in Mana by Mana classes, refused for the rest): "
                    + string.Join(", ", casting.Distinct().ToArray()));
        }
    }
}
