using System;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// data.Xp holds only the XP earned toward the next level; Roll subtracts each level's cost as
    /// that level is crossed.
    /// </summary>
    public static class XpSystem
    {
        public const int MaxLevel = 60;

        // XP needed to go from `level` to `level + 1`.
        public static long XpToNext(int level)
        {
            if (level >= MaxLevel) return 0;
            long xp = XpToNextRaw(level);
            // Early-level scale: levels listed in Leveling.XpEarlyScale need that
            // multiple of the raw XP. XP per kill is untouched.
            var s = Leveling.XpEarlyScale;
            // Only levels inside the table with a positive entry are scaled; other levels keep the
            // raw cost. E.g. a raw 1,000 with an entry of 1.5 needs 1,500.
            if (level < s.Length && s[level] > 0) xp = (long)Math.Round(xp * s[level]);
            return xp;
        }

        public static long XpToNextRaw(int level)
        {
            if (level >= MaxLevel) return 0;
            // Level 1 costs exactly XpBase, since 1 to any power is 1.
            return (long)Math.Round(Leveling.XpBase * Math.Pow(level, Leveling.XpExponent));
        }

        // Credit XP to a level/xp pair, rolling every threshold it covers up to
        // `cap`. Shared by live awards and the login catch-up below.
        // Negative XP is cleared to zero.
        // Returns whether anything changed, so callers know a save is due.
        public static bool Roll(ref int level, ref long xp, int cap)
        {
            bool changed = false;
            if (xp < 0) { xp = 0; changed = true; }
            // Each pass pays the cost of the current level before moving up, so the remainder
            // carries over. E.g. level 2 with 250 XP and costs of 100 then 120 ends at level 4
            // with 30. A level below 1 never rolls.
            while (level >= 1 && level < cap && xp >= XpToNext(level)) { xp -= XpToNext(level); level++; changed = true; }
            return changed;
        }

        // Rolls XP banked past a level threshold into levels, e.g. on login.
        public static void CatchUp(Player player)
        {
            // Nothing is rolled while progression data is still loading.
            if (player == null || ProgressionData.Loading) return;
            var data = ProgressionData.Get(player);
            if (data.Level >= OpenZones.LevelCap) return;
            int before = data.Level;
            int level = data.Level;
            long xp = data.Xp;
            // No change means no save and no level-up effects.
            if (!Roll(ref level, ref xp, OpenZones.LevelCap)) return;
            data.Level = level;
            data.Xp = xp;
            if (data.Level >= OpenZones.LevelCap) data.Xp = 0;
            data.Save(player);
            // The save happens for any player, but messages and effects only for the local one.
            if (player != Player.m_localPlayer) return;
            ValheimMMO.Classes.WeaponSkill.OnLevelUp(player, before);
            // This is one level-up call with the final level, however many levels were crossed.
            OnLevelUp(player, level);
            ValheimMMO.Social.Highlights.ReportLevels(before, level);
        }

        public static void AddXp(Player player, long amount, XpSource source)
        {
            if (player == null || amount <= 0) return;
            var data = ProgressionData.Get(player);
            int cap = OpenZones.LevelCap;
            if (data.Level >= cap)
            {
                // At the cap, quest XP converts to gold; any other XP is dropped.
                long gold = source == XpSource.Quest ? Currency.EconomyLevers.QuestXpGold(amount, data.Level) : 0;
                if (gold > 0)
                {
                    Currency.Gold.Add(player, gold, announce: false);
                    Currency.EconomyTelemetry.Count("xpGold", gold);
                    if (player == Player.m_localPlayer)
                        player.Message(MessageHud.MessageType.TopLeft,
                            $"<color=#F2C84B>{amount:N0} XP at the level cap: {Currency.Economy.Format(gold)}</color>");
                }
                return;
            }

            // Bonuses (saga, pets, consumables, group quests); admin grants are exact.
            if (source != XpSource.Admin)
                amount += (long)Math.Round(amount * Saga.XpBonus(player));
            // Bonuses compound in this order, each rounded: saga adds a share, then the pet,
            // consumable and group factors multiply the result.
            if (source != XpSource.Admin)
                amount = (long)Math.Round(amount * ValheimMMO.Pets.PetBonus.XpFactor(player));
            // The consumable and group-quest factors take no player, so they are applied only for
            // the local player.
            if (source != XpSource.Admin && player == Player.m_localPlayer)
                amount = (long)Math.Round(amount * (1f + ValheimMMO.Professions.Consumables.XpBonus()));
            if (source != XpSource.Admin && player == Player.m_localPlayer)
                amount = (long)Math.Round(amount * ValheimMMO.Quests.GroupQuestClient.XpFactor());

            // The rested bonus is sized on the amount after every other bonus.
            if (source == XpSource.Kill)
                amount += RestedXp.TakeBonus(player, amount);

            data.Xp += amount;
            int oldLevel = data.Level;
            int levelBefore = data.Level;
            long xp = data.Xp;
            Roll(ref levelBefore, ref xp, cap);
            data.Level = levelBefore;
            data.Xp = xp;
            // The levels crossed are the difference between the rolled level and the old one.
            int gained = levelBefore - oldLevel;
            // Reaching the cap drops any leftover XP, so nothing stays banked there.
            if (data.Level >= cap) data.Xp = 0;
            data.Save(player);

            if (player == Player.m_localPlayer)
            {
                ValheimMMO.WowHud.CombatText.Xp(amount);
                // Admin grants still show the level-up but skip the weapon-skill and highlight
                // updates.
                if (gained > 0 && source != XpSource.Admin)
                    ValheimMMO.Classes.WeaponSkill.OnLevelUp(player, data.Level - gained);
                if (gained > 0) OnLevelUp(player, data.Level);
                if (gained > 0 && source != XpSource.Admin)
                    ValheimMMO.Social.Highlights.ReportLevels(data.Level - gained, data.Level);
            }
        }

        // Set a player's level directly and clear banked XP.
        public static void SetLevel(Player player, int level)
        {
            var data = ProgressionData.Get(player);
            // The level is clamped to MaxLevel, not to the current zone cap.
            data.Level = UnityEngine.Mathf.Clamp(level, 1, MaxLevel);
            data.Xp = 0;
            data.Save(player);
            ValheimMMO.Classes.WeaponSkill.FillToCap(player);
            ValheimMMO.Classes.MasteryTrees.Invalidate();
        }

        private static void OnLevelUp(Player player, int newLevel)
        {
            player.Message(MessageHud.MessageType.Center, $"Level {newLevel}!");
            player.m_skillLevelupEffects.Create(player.transform.position + Vector3.up * 1.6f, player.transform.rotation, player.transform);
            Plugin.Log.LogInfo($"{player.GetPlayerName()} reached level {newLevel}");
            if (ValheimMMO.Classes.Spellbook.Trainable(player) > 0)
                player.Message(MessageHud.MessageType.TopLeft, "<color=#5fd35f>New abilities can be trained at your class trainer</color>");
            // From level 3, point classes whose trainer sells wands (runeguards
            // excepted) to their first one until it has been taken.
            var klass = ValheimMMO.Classes.ClassRegistry.Of(player)?.Id;
            // This hint repeats on every level-up from 3 until the starter wand is taken.
            if (newLevel >= 3 && klass is not ("runeguard")
                && ValheimMMO.Loot.CasterWeapons.TrainerSells(klass)
                && !ValheimMMO.Loot.CasterWeapons.StarterGiven(player))
                player.Message(MessageHud.MessageType.TopLeft,
                    "<color=#5fd35f>Your class trainer has your first wand: visit them to take it</color>");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        internal static class CatchUpOnSpawn
        {
            // Local player only.
            [HarmonyPostfix]
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) CatchUp(__instance);
            }
        }

        public static long KillXp(KillInfo victim, int playerLevel)
        {
            // Summoned mobs give no XP.
            if (victim.Summoned) return 0;
            // XP grows with the mob's level and its size: its health as a share
            // of the mob health of the zone for its level.
            float share = victim.MaxHealth / Mathf.Max(0.01f, Zones.ForLevel(victim.Level).MobHealth);
            // E.g. a level 10 mob at twice its zone's health gives 10 + 80 + 0.5 = 90.5, or 271.5
            // as a boss, before the gap factor.
            float baseXp = 10f + 8f * victim.Level + share * 0.25f;
            if (victim.Boss) baseXp *= 3f;
            baseXp *= victim.XpMultiplier;

            float factor = LevelGapMultiplier(victim.Level - playerLevel);
            // A factor of zero or less gives no XP; any other kill is worth at least 1.
            if (factor <= 0) return 0;
            baseXp *= factor;
            return Math.Max(1, (long)Math.Round(baseXp));
        }

        // Kill-XP share vs the gap between the player and the mob (mob - player).
        // Without XpTable: -20% per level below (floor 0.1), +10% per level above
        // up to 5. With XpTable on, the factor comes from Leveling.XpFactor.
        public static float LevelGapMultiplier(int diff)
        {
            if (!Leveling.XpTable)
            {
                // E.g. a diff of -3 gives 0.4, and from -5 down the 0.1 floor applies; a diff of
                // +8 gives 1.5.
                if (diff < 0) return Math.Max(0.1f, 1f + 0.2f * diff); // floor 0.1
                return 1f + 0.1f * Math.Min(diff, 5);
            }
            return Leveling.XpFactor(diff);
        }
    }
}
