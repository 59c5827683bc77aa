using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Money, held as whole copper in player.m_customData["ValheimMMO.Copper"];
    /// 10000 copper make a gold. The key READS THROUGH from "ValheimMMO.Gold"
    /// so old money wakes up: 1 old unit is worth 10 copper.
    /// </summary>
    public static class Gold
    {
        public const string Key = "ValheimMMO.Copper";
        public const string OldKey = "ValheimMMO.Gold"; // the old unit - read through, migrated on first touch

        /// <summary>Pure read: the custom-data dictionary IS the character, so
        /// anything holding one - a Player, a snapshot, a test - answers the
        /// same way.</summary>
        public static long Read(IDictionary<string, string> custom)
        {
            // A readable new-key value wins. An unreadable one falls back to the old key.
            if (custom.TryGetValue(Key, out var text) && long.TryParse(text, out var value)) return value;
            // One old unit is 10 copper, so 25 old gives 250.
            if (custom.TryGetValue(OldKey, out var legacy) && long.TryParse(legacy, out var old)) return old * 10;
            return 0;
        }

        public static long Get(Player player)
        {
            var amount = Read(player.m_customData);
            // Remove returns true only while the old key exists, so the converted amount is
            // written under the new key once.
            if (player.m_customData.Remove(OldKey)) Set(player, amount); // lazy migration, once per character
            return amount;
        }

        /// <summary>
        /// Balances are stored clamped at zero.
        /// </summary>
        private static void Set(Player player, long amount) { player.m_customData[Key] = Math.Max(0, amount).ToString(); player.m_customData.Remove(OldKey); }

        /// <param name="announce">False when the award gets its own line
        /// (chest, bounty, quest, heal) - two floaters is noise.</param>
        public static void Add(Player player, long amount, bool announce = true)
        {
            if (amount <= 0) return;
            Set(player, Get(player) + amount);
            Progression.Achievements.Count(player, "copper", amount); // lifetime money

            if (announce && player == Player.m_localPlayer) WowHud.CombatText.Gold(amount);
        }

        public static bool TrySpend(Player player, long amount)
        {
            var cur = Get(player);
            // Refuses without changing the balance when funds fall short.
            if (cur < amount) return false;
            Set(player, cur - amount);
            return true;
        }

        /// <summary>Copper a kill pays: by creature type and rank when creature types are on,
        /// otherwise by level with bonuses for bosses, champions and elites; then scaled by
        /// affixes, species and the governor's drop multiplier. At least 1 unless the kill pays nothing.</summary>
        public static long KillReward(Progression.KillInfo victim)
        {
            if (victim.Summoned) return 0; // your skeleton killing a troll pays nothing - the farm dies here

            float coin;
            if (EconomyLevers.CreatureTypes)
            {
                // The random roll is taken here so every kill of the same type can pay a different
                // amount.
                coin = EconomyLevers.Coin(victim.Level, victim.MobRank, victim.Boss,
                    UnityEngine.Random.Range(EconomyLevers.CoinMin, EconomyLevers.CoinMax));
                if (EconomyLevers.IsBeast(victim.Prefab, victim.Faction)) coin *= EconomyLevers.BeastCoin;
                // The zero check comes before the floor of 1 below, so a creature type set to pay
                // no coin stays at 0.
                if (coin <= 0) return 0; // this creature type drops no coin
            }
            else
            {
                // Rolls between half and one and a half times the level average.
                coin = Economy.KillAverage(victim.Level) * UnityEngine.Random.Range(0.5f, 1.5f);
                // Boss outranks champion and elite, so the bonuses never stack.
                if (victim.Boss) coin *= 10;
                else if (victim.MobRank == World.MobRank.Champion) coin *= 5;
                else if (victim.MobRank == World.MobRank.Elite) coin *= 2;
            }
            coin *= World.Affixes.CopperFactor(victim.Affixes);
            coin *= CreatureCoins.KillFactor(victim.Prefab);
            coin *= EconomyGovernor.EffectiveDropMult;             // all coin drops throttle as one dial
            // Mathf.RoundToInt rounds halves to even, so 2.5 becomes 2. A result that rounds to 0
            // still pays 1.
            return Math.Max(1, Mathf.RoundToInt(coin));
        }
    }
}
