/*
 * Holds each player's level, XP, spent attribute points and a satiety value, plus a separate set
 * of per-skill specialization points. Both are cached per Player and stored as strings in the
 * player's custom data. Get builds an instance on first use by parsing that data, and each
 * successful change ends in SaveTo, which rewrites the string and, for progression, syncs the
 * level through LevelDisplay. ComputeStats and CarryBonusKg turn level growth plus spent and
 * equipped attribute points into maximum health, stamina, eitr and carry weight. Specialization
 * points are earned per configured number of levels and reclaimed when the level no longer
 * supports them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Factions;
using ValheimMMO.Food;
using ValheimMMO.Support;

namespace ValheimMMO.Progression
{
    public class PlayerProgress
    {
        /// <summary>
        /// Weak table keyed by Player: an entry lives only as long as its Player object, and
        /// ClearCache forces the next Get to reparse custom data.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerProgress> Cache =
            new ConditionalWeakTable<Player, PlayerProgress>();

        private const string CustomDataKey = "mmo.progression";
        /// <summary>
        /// Written as the first serialized field; LoadFrom reads four attribute values when it is 2
        /// or more and three otherwise.
        /// </summary>
        private const int Format = 2;

        public int Level = 1;
        public long Xp;
        /// <summary>
        /// One slot per attribute, indexed by (int)Attr; the serialized string always carries
        /// exactly four.
        /// </summary>
        public readonly int[] Spent = new int[4];
        /// <summary>
        /// -1 is the value kept when no satiety has been stored.
        /// </summary>
        public float Satiety = -1f;

        /// <summary>
        /// Parses custom data only on the first request for a given Player; later calls return the
        /// cached instance, so later edits to m_customData are not seen until ClearCache.
        /// </summary>
        public static PlayerProgress Get(Player player)
        {
            if (player == null) return null;

            PlayerProgress existing;
            if (Cache.TryGetValue(player, out existing))
                return existing;

            var created = new PlayerProgress();
            created.LoadFrom(player);
            Cache.Add(player, created);
            return created;
        }

        public static PlayerProgress Local => Player.m_localPlayer != null ? Get(Player.m_localPlayer) : null;

        public static void ClearCache(Player player)
        {
            if (player != null) Cache.Remove(player);
        }

        public int TotalPoints => LevelCurve.PointsGrantedAt(Level);

        public int SpentPoints
        {
            get
            {
                int total = 0;
                for (int i = 0; i < Spent.Length; i++) total += Spent[i];
                return total;
            }
        }

        /// <summary>
        /// Clamped at 0 so a surplus of spent points, before ReclaimExcessPoints runs, never shows
        /// as negative.
        /// </summary>
        public int UnspentPoints => Math.Max(0, TotalPoints - SpentPoints);

        /// <summary>
        /// The only precondition is a free point; the change is saved at once.
        /// </summary>
        public bool TrySpend(Attr attr, Player owner)
        {
            if (UnspentPoints <= 0) return false;
            Spent[(int)attr]++;
            SaveTo(owner);
            return true;
        }

        /// <summary>
        /// Checks run in order: respec enabled, points in that attribute, then the location rules
        /// of CanRespec, whose reason is passed through.
        /// </summary>
        public bool TryRefund(Attr attr, Player owner, out string reason)
        {
            reason = null;
            if (!ModConfig.RespecEnabled.Value)
            {
                reason = "Respec esta desativado neste servidor.";
                return false;
            }

            if (Spent[(int)attr] <= 0)
            {
                reason = "Nenhum ponto investido nesse atributo.";
                return false;
            }

            if (!CanRespec(owner, out reason)) return false;

            Spent[(int)attr]--;
            SaveTo(owner);
            return true;
        }

        public bool RespecAll(Player owner, out string reason)
        {
            reason = null;
            if (!ModConfig.RespecEnabled.Value)
            {
                reason = "Respec esta desativado neste servidor.";
                return false;
            }

            if (SpentPoints == 0)
            {
                reason = "Nao ha pontos para redistribuir.";
                return false;
            }

            if (!CanRespec(owner, out reason)) return false;

            Array.Clear(Spent, 0, Spent.Length);
            SaveTo(owner);
            return true;
        }

        /// <summary>
        /// Static so Specialization reuses the same gate. Shelter is required only when configured,
        /// and a minimum comfort of 0 or less disables the comfort check.
        /// </summary>
        public static bool CanRespec(Player player, out string reason)
        {
            reason = null;
            if (player == null)
            {
                reason = "Jogador invalido.";
                return false;
            }

            if (ModConfig.RespecRequiresShelter.Value && !player.InShelter())
            {
                reason = "Voce precisa estar sob abrigo para redistribuir pontos.";
                return false;
            }

            int minComfort = ModConfig.RespecMinComfort.Value;
            if (minComfort > 0 && player.GetComfortLevel() < minComfort)
            {
                reason = $"Conforto insuficiente ({player.GetComfortLevel()}/{minComfort}). " +
                         "Aproxime-se de uma fogueira e de moveis.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the number of levels gained. XP is added first, then each level's requirement
        /// from LevelCurve is subtracted while enough remains. Example: Level 3, Xp 50, amount 200,
        /// with XpToNext(3) = 100 and XpToNext(4) = 150: Xp becomes 250, then 150 at level 4, then
        /// 0 at level 5.
        /// </summary>
        public int AddXp(long amount, Player owner)
        {
            if (amount <= 0) return 0;

            int cap = ModConfig.MaxLevel.Value;
            if (Level >= cap) return 0;

            Xp += amount;
            int gained = 0;

            while (Level < cap)
            {
                long needed = LevelCurve.XpToNext(Level);
                // A non-positive requirement is treated as no further leveling rather than as a
                // free level.
                if (needed <= 0 || Xp < needed) break;
                Xp -= needed;
                Level++;
                gained++;
            }

            // Leftover XP is discarded once the cap is reached.
            if (Level >= cap) Xp = 0;
            SaveTo(owner);

            // Saving happens before the effects, so an exception inside Celebrate cannot lose the
            // gained levels.
            if (gained > 0) Celebrate(owner);

            return gained;
        }

        /// <summary>
        /// Refills health and stamina and plays the start effects of the status effect found by the
        /// stable hash of that name; any exception is logged as a warning and swallowed.
        /// </summary>
        private static void Celebrate(Player owner)
        {
            if (owner == null) return;

            try
            {
                owner.SetHealth(owner.GetMaxHealth());
                owner.AddStamina(owner.GetMaxStamina());

                var proto = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode())
                    : null;
                proto?.m_startEffects?.Create(owner.transform.position, owner.transform.rotation,
                    owner.transform);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[XP] efeito de level up: {ex.Message}");
            }
        }

        /// <summary>
        /// The loss is a percentage of the current level's requirement, not of the XP held.
        /// Example: 10 percent of a 500 requirement is 50, and with Xp 20 that leaves -30. If
        /// delevelling is allowed, the level drops and the lower level's full requirement is added
        /// back, repeating while XP is still negative above level 1. Otherwise, or at level 1, Xp
        /// is floored at 0. Returns the number of levels lost.
        /// </summary>
        public int ApplyDeathPenalty(Player owner)
        {
            float pct = ModConfig.DeathXpLossPercent.Value / 100f;
            if (pct <= 0) return 0;

            long loss = (long)Math.Round(LevelCurve.XpToNext(Level) * pct);
            if (loss <= 0) return 0;

            Xp -= loss;
            int delevels = 0;

            if (ModConfig.DeathCanDelevel.Value)
            {
                while (Xp < 0 && Level > 1)
                {
                    Level--;
                    delevels++;
                    Xp += LevelCurve.XpToNext(Level);
                }
            }

            if (Xp < 0) Xp = 0;
            // After losing levels TotalPoints may be smaller than what was spent, so the surplus
            // is taken back.
            if (delevels > 0) ReclaimExcessPoints();

            SaveTo(owner);
            return delevels;
        }

        /// <summary>
        /// Removes one point at a time from the attribute with the most, with ties going to the
        /// lowest index. Example: Spent [3,5,5,0] with excess 2 becomes [3,4,5,0], then [3,4,4,0].
        /// Stops early if every slot is zero.
        /// </summary>
        private void ReclaimExcessPoints()
        {
            int excess = SpentPoints - TotalPoints;
            while (excess > 0)
            {
                int biggest = 0;
                for (int i = 1; i < Spent.Length; i++)
                    if (Spent[i] > Spent[biggest]) biggest = i;

                if (Spent[biggest] <= 0) break;
                Spent[biggest]--;
                excess--;
            }
        }

        public long XpForNextLevel => LevelCurve.XpToNext(Level);
        public float LevelProgress
        {
            get
            {
                long needed = XpForNextLevel;
                // Fraction toward the next level, capped at 1; a non-positive requirement reports
                // 1.
                return needed > 0 ? Math.Min(1f, Xp / (float)needed) : 1f;
            }
        }

        public int EffectivePoints(Attr attr, Player player)
        {
            // Equipped bonuses are read from ItemBonuses on every call and added to the spent
            // points.
            int equipped = ItemBonuses.TotalEquipped(player)[(int)attr];
            return Spent[(int)attr] + equipped;
        }

        /// <summary>
        /// Level 1 adds no growth. Each level above it adds the per-level growth, and each spent or
        /// equipped point adds the per-point amount. A configured base of 0 or less falls back to
        /// the player's own base fields, or to 25 and 50 with no player. Example: base hp 25, Level
        /// 5, growth 2, and 3 spent plus 1 equipped Vitality at 5 each gives 25 + 8 + 20 = 53.
        /// </summary>
        public void ComputeStats(Player player, out float hp, out float stamina, out float eitr)
        {
            int levels = Math.Max(0, Level - 1);

            float baseHealth = ModConfig.BaseHealth.Value > 0 ? ModConfig.BaseHealth.Value
                : player != null ? player.m_baseHP : 25f;
            float baseStamina = ModConfig.BaseStamina.Value > 0 ? ModConfig.BaseStamina.Value
                : player != null ? player.m_baseStamina : 50f;

            int[] equipped = ItemBonuses.TotalEquipped(player);

            hp = baseHealth
                + levels * ModConfig.GrowthHealthPerLevel.Value
                + (Spent[(int)Attr.Vitality] + equipped[(int)Attr.Vitality]) * ModConfig.HealthPerVitality.Value;

            stamina = baseStamina
                + levels * ModConfig.GrowthStaminaPerLevel.Value
                + (Spent[(int)Attr.Endurance] + equipped[(int)Attr.Endurance]) * ModConfig.StaminaPerEndurance.Value;

            eitr = Math.Max(0f, ModConfig.BaseEitr.Value)
                + levels * ModConfig.GrowthEitrPerLevel.Value
                + (Spent[(int)Attr.Spirit] + equipped[(int)Attr.Spirit]) * ModConfig.EitrPerSpirit.Value;

            // The results pass by reference through CombatFoodSystem.AplicaMaximos before the
            // floors below, so whatever it yields still ends with health and stamina of at least 1
            // and non-negative eitr.
            CombatFoodSystem.AplicaMaximos(player, ref hp, ref stamina, ref eitr);

            if (hp < 1f) hp = 1f;
            if (stamina < 1f) stamina = 1f;
            if (eitr < 0f) eitr = 0f;
        }

        /// <summary>
        /// Same growth-plus-points pattern as ComputeStats, applied to carry weight, with no base
        /// and no floor.
        /// </summary>
        public float CarryBonusKg(Player player)
        {
            int levels = Math.Max(0, Level - 1);
            int conditioning = Spent[(int)Attr.Conditioning] + ItemBonuses.TotalEquipped(player)[(int)Attr.Conditioning];
            return levels * ModConfig.GrowthCarryPerLevel.Value
                + conditioning * ModConfig.CarryPerConditioning.Value;
        }

        /// <summary>
        /// Serializes pipe-separated invariant-culture fields in this order: format, level, xp,
        /// four spent values, then satiety in round-trip format, e.g. 2|5|120|1|0|3|2|-1. The level
        /// is then pushed to the ZDO through LevelDisplay.Sync.
        /// </summary>
        public void SaveTo(Player player)
        {
            if (player == null) return;

            var ci = CultureInfo.InvariantCulture;
            var sb = new System.Collections.Generic.List<string>
            {
                Format.ToString(ci),
                Level.ToString(ci),
                Xp.ToString(ci),
            };
            for (int i = 0; i < 4; i++) sb.Add(Spent[i].ToString(ci));
            sb.Add(Satiety.ToString("R", ci));

            player.m_customData[CustomDataKey] = string.Join("|", sb);
            LevelDisplay.Sync(player, Level);
        }

        /// <summary>
        /// Missing or empty data resets to level 1. A parse failure, including too few fields, is
        /// logged with the raw string and also resets. Parsed values are floored (level at 1, xp
        /// and points at 0) and then clamped to the configured cap.
        /// </summary>
        public void LoadFrom(Player player)
        {
            if (player == null) return;

            if (!player.m_customData.TryGetValue(CustomDataKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                Reset();
                return;
            }

            try
            {
                var ci = CultureInfo.InvariantCulture;
                string[] parts = raw.Split('|');

                int format = int.Parse(parts[0], ci);
                Level = Math.Max(1, int.Parse(parts[1], ci));
                Xp = Math.Max(0, long.Parse(parts[2], ci));

                // For format 1 data the fourth slot stays 0 and satiety is read from index 6
                // instead of 7.
                int legacyCount = format >= 2 ? 4 : 3;
                Array.Clear(Spent, 0, Spent.Length);
                for (int i = 0; i < legacyCount && i < 4; i++)
                    Spent[i] = Math.Max(0, int.Parse(parts[3 + i], ci));

                int satietyIndex = 3 + legacyCount;
                // Satiety is optional; a string that ends after the spent values keeps -1.
                Satiety = parts.Length > satietyIndex
                    ? float.Parse(parts[satietyIndex], NumberStyles.Float, ci) : -1f;

                Clamp();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Nao foi possivel ler a progressao de {player.GetPlayerName()}, resetando. " +
                                      $"Dado bruto: '{raw}'. Erro: {ex.Message}");
                Reset();
            }
        }

        /// <summary>
        /// Lowers the level to the configured maximum, then drops points the level no longer pays
        /// for.
        /// </summary>
        private void Clamp()
        {
            if (Level > ModConfig.MaxLevel.Value) Level = ModConfig.MaxLevel.Value;
            if (SpentPoints > TotalPoints) ReclaimExcessPoints();
        }

        /// <summary>
        /// Does not save; persistence happens only when a caller runs SaveTo.
        /// </summary>
        public void Reset()
        {
            Level = 1;
            Xp = 0;
            Array.Clear(Spent, 0, Spent.Length);
            Satiety = -1f;
        }

        public override string ToString()
        {
            return $"lvl {Level} ({Xp}/{XpForNextLevel} xp) " +
                   $"VIT {Spent[0]} RES {Spent[1]} ESP {Spent[2]} CON {Spent[3]} " +
                   $"livres {UnspentPoints}";
        }
    }

    internal sealed class Specialization
    {
        private static readonly ConditionalWeakTable<Player, Specialization> Cache =
            new ConditionalWeakTable<Player, Specialization>();

        private const string Key = "mmo.spec";

        public readonly System.Collections.Generic.Dictionary<Skills.SkillType, int> Spent =
            new System.Collections.Generic.Dictionary<Skills.SkillType, int>();

        public static Specialization Get(Player player)
        {
            if (player == null) return null;
            if (Cache.TryGetValue(player, out var existing)) return existing;
            var created = new Specialization();
            created.LoadFrom(player);
            Cache.Add(player, created);
            return created;
        }

        public static void ClearCache(Player player)
        {
            if (player != null) Cache.Remove(player);
        }

        /// <summary>
        /// Only these skills can take points; IsAllowed checks membership, and the skill-level
        /// patch ignores every other skill.
        /// </summary>
        public static readonly Skills.SkillType[] Allowed =
        {
            Skills.SkillType.Swords, Skills.SkillType.Axes,
            Skills.SkillType.Clubs, Skills.SkillType.Knives, Skills.SkillType.Spears, Skills.SkillType.Polearms,
            Skills.SkillType.Unarmed, Skills.SkillType.Bows,
            Skills.SkillType.Crossbows, Skills.SkillType.Blocking, Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic
        };

        /// <summary>
        /// Builds the localization token from the lowercased enum name.
        /// </summary>
        public static string Name(Skills.SkillType t) => Localization.instance.Localize("$skill_" + t.ToString().ToLowerInvariant());

        public static bool IsAllowed(Skills.SkillType t) => Array.IndexOf(Allowed, t) >= 0;

        /// <summary>
        /// Integer division gives one point per SpecLevelsPerPoint levels, with that setting
        /// floored at 1 to avoid dividing by zero. Example: level 25 with 10 levels per point gives
        /// 2.
        /// </summary>
        public static int TotalPointsFor(int level) =>
            Mathf.Max(0, level / Mathf.Max(1, ModConfig.SpecLevelsPerPoint.Value));

        public int SpentTotal { get { int t = 0; foreach (var v in Spent.Values) t += v; return t; } }
        /// <summary>
        /// A player without progression is treated as level 1.
        /// </summary>
        public int Available(Player player) =>
            Mathf.Max(0, TotalPointsFor(PlayerProgress.Get(player)?.Level ?? 1) - SpentTotal);
        public int PointsIn(Skills.SkillType t) => Spent.TryGetValue(t, out int v) ? v : 0;

        public float BonusFor(Skills.SkillType t) => PointsIn(t) * ModConfig.SpecSkillPerPoint.Value;

        public bool Spend(Player player, Skills.SkillType t, out string reason)
        {
            reason = null;
            if (!ModConfig.SpecEnabled.Value) { reason = "Especializacao desligada."; return false; }
            if (!IsAllowed(t)) { reason = "Essa skill nao aceita especializacao."; return false; }
            if (Available(player) <= 0) { reason = "Sem pontos de especializacao."; return false; }
            // Uses the raw skill level, adds the current bonus and one more point, and refuses if
            // that passes 100; the extra 0.01 tolerates float rounding at exactly 100.
            if (player.GetSkills().GetSkill(t).m_level + BonusFor(t) + ModConfig.SpecSkillPerPoint.Value > 100.01f)
            { reason = "Essa skill ja estaria no maximo (100)."; return false; }
            Spent[t] = PointsIn(t) + 1;
            SaveTo(player);
            return true;
        }

        /// <summary>
        /// Needs specialization and respec enabled, a point in the skill, and CanRespec. An entry
        /// that reaches 0 is removed, so the dictionary only holds positive counts.
        /// </summary>
        public bool Refund(Player player, Skills.SkillType t, out string reason)
        {
            reason = null;
            if (!ModConfig.SpecEnabled.Value) { reason = "Especializacao desligada."; return false; }
            if (!ModConfig.RespecEnabled.Value) { reason = "Redistribuicao desligada."; return false; }
            if (PointsIn(t) <= 0) { reason = "Nenhum ponto nessa skill."; return false; }
            if (!PlayerProgress.CanRespec(player, out reason)) return false;
            int left = PointsIn(t) - 1;
            if (left > 0) Spent[t] = left; else Spent.Remove(t);
            SaveTo(player);
            return true;
        }

        /// <summary>
        /// Gated only by CanRespec, and clears every skill at once.
        /// </summary>
        public bool Reset(Player player, out string reason)
        {
            if (!PlayerProgress.CanRespec(player, out reason)) return false;
            Spent.Clear();
            SaveTo(player);
            return true;
        }

        /// <summary>
        /// Takes points one at a time from the skill holding the most, with ties going to whichever
        /// the dictionary enumerates first, until the total fits the level's allowance. Saves only
        /// if something changed. If no entry is positive, big keeps its default value and the
        /// comparison with None ends the loop.
        /// </summary>
        public int ReclaimExcess(Player player)
        {
            int cap = TotalPointsFor(PlayerProgress.Get(player)?.Level ?? 1);
            int reclaimed = 0;
            while (SpentTotal > cap)
            {
                Skills.SkillType big = default;
                int bigVal = 0;
                foreach (var kv in Spent)
                    if (kv.Value > bigVal) { bigVal = kv.Value; big = kv.Key; }
                if (big == Skills.SkillType.None) break;
                Spent[big]--;
                reclaimed++;
                if (Spent[big] <= 0) Spent.Remove(big);
            }
            if (reclaimed > 0) SaveTo(player);
            return reclaimed;
        }

        /// <summary>
        /// Parses comma-separated Skill=count pairs. Entries with nothing before '=', unknown skill
        /// names, unparsable counts and counts of 0 or less are skipped.
        /// </summary>
        private void LoadFrom(Player player)
        {
            Spent.Clear();
            if (!player.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw)) return;
            foreach (var kv in raw.Split(','))
            {
                int eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                if (Enum.TryParse(kv.Substring(0, eq), out Skills.SkillType t)
                    && int.TryParse(kv.Substring(eq + 1), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int v) && v > 0)
                    Spent[t] = v;
            }
        }

        /// <summary>
        /// Writes only positive counts, so an empty dictionary stores an empty string, which
        /// LoadFrom treats as no data.
        /// </summary>
        private void SaveTo(Player player)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in Spent)
                if (kv.Value > 0) parts.Add($"{kv.Key}={kv.Value}");
            player.m_customData[Key] = string.Join(",", parts);
        }
    }
}
