using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Progression;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// The skill scale is 0 to 300 and the ranks cap it this way:
    /// Apprentice 75, Journeyman 150, Expert 225, Artisan 300.
    /// </summary>
    [HarmonyPatch]
    public static class ProfessionRanks
    {
        /// <summary>
        /// Ranks are 1-based. Arrays hold a rank's own values at index rank - 1, so index rank is
        /// the next rank.
        /// </summary>
        public const int Apprentice = 1, Journeyman = 2, Expert = 3, Artisan = 4;
        public static readonly string[] Names = { "Apprentice", "Journeyman", "Expert", "Artisan" };
        public static readonly float[]  Caps  = { 75f, 150f, 225f, 300f };
        public static readonly int[]    Levels  = { 1, 10, 19, 28 };
        public static readonly long[]   Prices  = { 0L, 2500L, 10000L, 40000L }; // Apprentice arrives free with a profession
        public const string KeyPrefix = "ValheimMMO.Rank.";
        const string KeySkillPrefix = "ValheimMMO.Prof.";
        public const string KeyScale = "ValheimMMO.ProfScale";
        /// <summary>
        /// Keyed by profession only and kept for the process, not per character.
        /// </summary>
        static readonly HashSet<string> _told = new HashSet<string>();
        /// <summary>
        /// Loads the JSON first so overrides are already in Caps, Levels and Prices before any rank
        /// is read.
        /// </summary>
        static ProfessionRanks() { ProfessionData.Ensure(); }

        public static bool Applies(string profession)
        {
            // Case-sensitive enum names, plus Fishing.
            return !string.IsNullOrEmpty(profession) &&
                (System.Enum.IsDefined(typeof(GatherProfession), profession) ||
                 System.Enum.IsDefined(typeof(CraftProfession), profession) ||
                 System.Enum.IsDefined(typeof(SecondaryProfession), profession) ||
                 profession == "Fishing");
        }
        public static string Label(int rank)
        {
            // Out-of-range ranks read as Apprentice or Artisan.
            return Names[Mathf.Clamp(rank, 1, Names.Length) - 1];
        }
        /// <summary>
        /// The skill implies its rank, so a character whose file predates this system (or is
        /// edited) is never capped below what they can do. Skill 0 implies Apprentice too - you
        /// start free; the gate bites at 75.
        /// </summary>
        public static int Implied(float skill)
        {
            // Reaching a cap exactly keeps the lower rank; only going past it implies the next.
            // For example, 75 gives 1, 75.5 gives 2, and 226 gives 4. The 0.001 absorbs float
            // drift at a cap.
            for (int i = 1; i < Caps.Length; i++) if (skill <= Caps[i - 1] + 0.001f) return i;
            return Caps.Length;
        }
        public static int Stored(Dictionary<string, string> custom, string profession)
        {
            // 0 when the key is missing or unparsable.
            if (custom == null || !custom.TryGetValue(KeyPrefix + profession, out var s) || !int.TryParse(s, out var n)) return 0;
            return n;
        }
        /// <summary>The rank in force: stored, or implied by the skill (never below Apprentice).</summary>
        public static int Rank(Player p, string profession)
        {
            // The higher of stored and implied rank, clamped to 1-4. p must not be null.
            return Mathf.Clamp(Mathf.Max(Stored(p.m_customData, profession),
                Implied(Crafting.Skill(p, profession))), 1, Caps.Length);
        }
        public static float CapOf(Player p, string profession) { return Caps[Rank(p, profession) - 1]; }
        public static string RankName(Player p, string profession) { return Label(Rank(p, profession)); }
        public static void SetRank(Player p, string profession, int rank)
        {
            p.m_customData[KeyPrefix + profession] =
                Mathf.Clamp(rank, 1, Caps.Length).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Also forgets the cap warning so it is shown again.
        /// </summary>
        public static void ClearRank(Player p, string profession) { p.m_customData.Remove(KeyPrefix + profession); _told.Remove(profession); }
        /// <summary>0 when already Artisan.</summary>
        public static long NextPrice(Player p, string profession)
        {
            int r = Rank(p, profession);
            // With r 1-based, Prices[r] is the price of rank r + 1.
            return r >= Caps.Length ? 0 : Prices[r];
        }
        /// <summary>0 when already Artisan.</summary>
        public static int NextLevel(Player p, string profession)
        {
            int r = Rank(p, profession);
            return r >= Caps.Length ? 0 : Levels[r];
        }
        /// <summary>The next rank, its cap, level and price - null at Artisan.</summary>
        public static string NextLine(Player p, string profession)
        {
            int r = Rank(p, profession);
            if (r >= Caps.Length) return null;
            return string.Format("Next: {0}, skill to {1:0}, needs level {2}, costs {3}",
                Names[r], Caps[r], Levels[r], Economy.Format(Prices[r], false));
        }
        /// <summary>Train toward the next rank at a profession trainer. Refuses at Artisan and a character level short.</summary>
        public static bool Train(Player p, string profession, out string message)
        {
            profession = Crafting.Canonical(profession);
            if (!Applies(profession)) { message = "That profession has no ranks"; return false; }
            if (!Crafting.Knows(p, profession)) { message = "You don't know " + Crafting.Label(profession) + " yet"; return false; }
            int r = Rank(p, profession);
            if (r >= Caps.Length) { message = "Your " + Crafting.Label(profession) + " is already Artisan"; return false; }
            if (ProgressionGuard.LevelOf(p) < Levels[r])
            { message = string.Format("{0} {1} needs character level {2}", Names[r], Crafting.Label(profession), Levels[r]); return false; }
            // Money is taken only after every other check passes, so refused training costs
            // nothing.
            if (!Gold.TrySpend(p, Prices[r])) { message = "Training costs " + Economy.Format(Prices[r], false); return false; }
            SetRank(p, profession, r + 1);
            // The cap has risen, so the next capped gain warns again.
            _told.Remove(profession);
            message = string.Format("You are now {0} {1}: skill up to {2:0}", Names[r], Crafting.Label(profession), Caps[r]);
            return true;
        }
        /// <summary>
        /// Gains stop at the character's rank cap. The first capped gain per profession tells the
        /// player once.
        /// </summary>
        public static float Gain(Player p, string profession, float skill, float gain)
        {
            // For example, at Apprentice a skill of 74.5 plus 1 returns 75.
            float raw = skill + gain;
            if (!Applies(profession)) return raw;
            int r = Rank(p, profession);
            float cap = Caps[r - 1];
            if (raw <= cap) return raw;
            // No warning at Artisan, since there is nothing left to train. _told.Add is false
            // after the first time.
            if (r < Caps.Length && _told.Add(profession))
                p.Message(MessageHud.MessageType.Center, string.Format(
                    "Your {0} is capped at {1:0}: train {2} {3} at a profession trainer (character level {4}).",
                    Crafting.Label(profession), cap, Names[r], Crafting.Label(profession), Levels[r]), 0, null);
            // Max keeps a skill already above the cap from dropping.
            return Mathf.Max(skill, cap);
        }

        /// <summary>
        /// Give every character with a known profession a rank at least as high as their skill
        /// implies - how characters on an old save start as ranked people instead of waiting to
        /// be hit at the cap.
        /// </summary>
        public static int Migrate(Player p)
        {
            if (p == null) return 0;
            int fixed1 = 0;
            // Keys are copied first because SetRank writes to the same dictionary inside the loop.
            foreach (string key in new List<string>(p.m_customData.Keys))
            {
                if (!key.StartsWith(KeySkillPrefix, System.StringComparison.Ordinal)) continue;
                string name = key.Substring(KeySkillPrefix.Length);
                if (!Applies(name) || !Crafting.Knows(p, name)) continue;
                // Rank includes the skill-implied rank, so this is what gets written when the
                // stored rank is lower.
                int implied = Rank(p, name);
                if (Stored(p.m_customData, name) < implied) { SetRank(p, name, implied); fixed1++; }
            }
            if (fixed1 > 0) Plugin.Log.LogInfo(string.Format("Professions: {0} had {1} profession rank(s) written from their skill", p.GetPlayerName(), fixed1));
            return fixed1;
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        static void Player_OnSpawned_Migrate(Player __instance)
        {
            // Only the local character's sheet is migrated.
            if (__instance != Player.m_localPlayer) return;
            MigrateScale(__instance); // the 1-100 to 1-300 move, before the ranks read skill
            Migrate(__instance);      // ...and after, with the migrated numbers
        }

        /// <summary>Whether the character's profession skills are already on the 1-300 scale.</summary>
        public static bool IsScaled(Dictionary<string, string> custom)
        { return custom != null && custom.TryGetValue(KeyScale, out var s) && s == "300"; }

        public static float Normalize(Dictionary<string, string> custom, string profession, float stored)
        {
            // An unscaled sheet's 40 reads as 120.
            return Applies(profession) && !IsScaled(custom) ? stored * ProfessionData.LegacyFactor : stored;
        }

        /// <summary>The profession's skill on the current scale, whatever scale the sheet's own number is in.</summary>
        public static float SkillOf(Dictionary<string, string> custom, string profession)
        {
            // Missing or unparsable skill reads as 0.
            if (custom == null || !custom.TryGetValue(KeySkillPrefix + profession, out var s) ||
                !float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0f;
            return Normalize(custom, profession, v);
        }

        /// <summary>
        /// Move a character's profession skills from the 1-100 scale to the 1-300 scale.
        /// Runs once per character (the ProfScale flag).
        /// </summary>
        public static int MigrateScale(Player p)
        {
            // The flag is written even when nothing moved, so a character is never multiplied
            // twice.
            if (p == null || IsScaled(p.m_customData)) return 0;
            int moved = 0;
            foreach (string key in new List<string>(p.m_customData.Keys))
            {
                if (!key.StartsWith(KeySkillPrefix, System.StringComparison.Ordinal)) continue;
                var name = key.Substring(KeySkillPrefix.Length);
                if (!Applies(name) || !float.TryParse(p.m_customData[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) continue;
                // For example, 100 becomes 300, clamped to MaxSkill.
                p.m_customData[key] = Mathf.Clamp(v * ProfessionData.LegacyFactor, 0f, ProfessionData.MaxSkill).ToString("0.###", CultureInfo.InvariantCulture);
                moved++;
            }
            p.m_customData[KeyScale] = "300";
            if (moved > 0) Plugin.Log?.LogInfo(string.Format("Professions: {0} had {1} profession skill(s) moved from the 1-100 to the 1-300 scale", p.GetPlayerName(), moved));
            return moved;
        }

        /// <summary>
        /// What the character file may not say: a rank raised above the saved one needs its
        /// character level, a raised profession skill may not be past its rank's cap, and nothing
        /// above the top of the scale. Specialization's own check sits after this.
        /// </summary>
        public static string CheckSave(ValheimMMO.Server.SaveSummary before, ValheimMMO.Server.SaveSummary now)
        {
            // The first problem found is returned. Specialization is checked only after every key
            // passes.
            foreach (string key in now.Custom.Keys)
            {
                bool isRank = key.StartsWith(KeyPrefix, System.StringComparison.Ordinal), isSkill = key.StartsWith(KeySkillPrefix, System.StringComparison.Ordinal);
                if (!isRank && !isSkill) continue;
                string name = key.Substring(isRank ? KeyPrefix.Length : KeySkillPrefix.Length);
                if (!Applies(name)) continue;
                float beforeSkill = SkillOf(before.Custom, name), nowSkill = SkillOf(now.Custom, name);
                // A zero skill implies no rank here, so with nothing stored before, any rank now
                // counts as raised and gets its level check.
                int beforeRank = Mathf.Max(Stored(before.Custom, name), beforeSkill > 0f ? Implied(beforeSkill) : 0);
                int nowRank = Stored(now.Custom, name);
                // Checked before nowRank is used as an index.
                if (nowRank > Caps.Length || nowRank < 0) return string.Format("{0} has the impossible rank {1}", name, nowRank);
                if (nowRank > beforeRank && now.Level < Levels[nowRank - 1])
                    return string.Format("{0} rank {1} needs level {2}, character is {3}", name, Label(nowRank), Levels[nowRank - 1], now.Level);
                int effective = Mathf.Max(nowRank, beforeRank);
                if (effective < 1) effective = 1;
                // Only a rise is judged against the cap, so a skill that was already over it
                // passes unchanged.
                if (nowSkill > beforeSkill + 0.001f && nowSkill > Caps[effective - 1] + 0.01f)
                    return string.Format("{0} skill {1:0.#} is above the {2} cap of {3:0}", name, nowSkill, Label(effective), Caps[effective - 1]);
                // The top of the scale applies even without a rise.
                if (nowSkill > ProfessionData.MaxSkill + 0.01f)
                    return string.Format("{0} skill {1:0.#} is above the top of the scale ({2:0})", name, nowSkill, ProfessionData.MaxSkill);
            }
            return Specializations.CheckSave(before, now);
        }
    }
}
