/*
 * Harmony patches that tidy vanilla HUD output when UiMode owns the matching feature: floating
 * damage numbers with decimals are rounded to whole numbers, and status effect entries get wider
 * spacing and name text that shrinks and wraps to fit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimMMO.UI;

namespace ValheimMMO.WowHud
{
    [HarmonyPatch]
    public static class HudPolish
    {
        private const float EffectSpacing = 84f;

        /// <summary>
        /// Instance IDs of texts already configured, so each text is set up once rather than on
        /// every status update.
        /// </summary>
        private static readonly HashSet<int> Fitted = new HashSet<int>();
        /// <summary>
        /// Accessor for Hud's m_statusEffects list, the entries reached from the
        /// UpdateStatusEffects postfix.
        /// </summary>
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Effects =
            AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        [HarmonyPrefix]
        private static void DamageText_AddInworldText(ref string text)
        {
            if (!UiMode.Owns(Feature.DamageTextRound))
            {
                return;
            }

            // Text without a '.' is left as it is, so whole numbers and non-numeric text pass
            // unchanged.
            if (string.IsNullOrEmpty(text) || text.IndexOf('.') < 0)
            {
                return;
            }

            float v;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                return;
            }

            int r = Mathf.RoundToInt(v);
            // A positive value that rounds to 0 is shown as 1, so "0.3" becomes "1" while "12.6"
            // becomes "13".
            text = (r == 0 && v > 0f ? 1 : r).ToString(CultureInfo.InvariantCulture);
        }

        [HarmonyPatch(typeof(Hud), "Awake")]
        [HarmonyPostfix]
        private static void Hud_Awake(Hud __instance)
        {
            if (__instance != null && UiMode.Owns(Feature.StatusEffectFit))
            {
                __instance.m_statusEffectSpacing = EffectSpacing;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        [HarmonyPostfix]
        private static void Hud_UpdateStatusEffects(Hud __instance)
        {
            if (__instance == null || !UiMode.Owns(Feature.StatusEffectFit))
            {
                return;
            }

            List<RectTransform> entries = Effects(__instance);
            if (entries == null)
            {
                return;
            }

            foreach (RectTransform entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }

                foreach (TMP_Text txt in entry.GetComponentsInChildren<TMP_Text>())
                {
                    // TimeText is skipped; only the other texts are refitted.
                    if (txt.name == "TimeText" || !Fitted.Add(txt.GetInstanceID()))
                    {
                        continue;
                    }

                    txt.enableAutoSizing = true;
                    // The existing max (or the font size when the max is unset) is capped at the
                    // font size; the minimum is 70% of it but at least 10, e.g. 18 gives 12.6.
                    txt.fontSizeMax = Mathf.Min(txt.fontSizeMax > 0f ? txt.fontSizeMax : txt.fontSize, txt.fontSize);
                    txt.fontSizeMin = Mathf.Max(10f, txt.fontSize * 0.7f);
                    txt.enableWordWrapping = true;
                    txt.overflowMode = TextOverflowModes.Truncate;
                    txt.alignment = TextAlignmentOptions.Top;
                    RectTransform rect = txt.rectTransform;
                    // The world position is saved before the anchors are centred horizontally and
                    // the width is set to 78, then restored so the text doesn't jump.
                    Vector3 keep = rect.position;
                    rect.anchorMin = new Vector2(0.5f, rect.anchorMin.y);
                    rect.anchorMax = new Vector2(0.5f, rect.anchorMax.y);
                    rect.sizeDelta = new Vector2(78f, rect.sizeDelta.y);
                    rect.position = keep;
                }
            }
        }
    }
}
