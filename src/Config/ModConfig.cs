/*
 * Declares the mod's settings as static BepInEx config entries and binds them in one pass against
 * a ConfigFile. Each field stays null until Bind runs. Bind reads the saved value for that section
 * and key from the .cfg file, or writes the default and description there when the key is absent.
 * Other code reads a setting through the entry's Value property, so Bind has to finish before the
 * first such read. Several string entries hold small tables in comma, equals, colon, pipe or
 * semicolon layouts, so their defaults must keep the layout their own descriptions document.
 */
using BepInEx.Configuration;
using UnityEngine;
using BepInEx;

namespace ValheimMMO.Config
{
    /// <summary>
    /// Static holder, so one set of entries is shared by every reader, with no instance and no
    /// reset. Calling Bind a second time reassigns each field with whatever the ConfigFile hands
    /// back for the same section and key.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Progression fields. The level and point counts are ints, while the curve and kill terms
        /// are floats because they go into powers and multipliers. Field names can be renamed
        /// freely, since only the section and key strings in Bind tie a value to the .cfg file.
        /// </summary>
        public static ConfigEntry<int> MaxLevel;
        public static ConfigEntry<int> PointsPerLevel;
        public static ConfigEntry<float> XpCurveFactor;
        public static ConfigEntry<float> XpCurveExponent;
        public static ConfigEntry<float> XpKillFactor;
        public static ConfigEntry<float> XpKillExponent;
        public static ConfigEntry<float> XpStarBonus;
        public static ConfigEntry<float> XpBossMultiplier;
        public static ConfigEntry<bool> XpRequiresOwnDamage;
        public static ConfigEntry<float> XpNearbyRadius;
        public static ConfigEntry<float> XpGlobalRate;

        /// <summary>
        /// Base pools and their per-level and per-point growth. BaseHealth and BaseStamina default
        /// to 0, which their descriptions define as "keep the game's own base", so 0 here is a
        /// sentinel and not an empty pool.
        /// </summary>
        public static ConfigEntry<float> BaseHealth;
        public static ConfigEntry<float> BaseStamina;
        public static ConfigEntry<float> BaseEitr;
        public static ConfigEntry<float> GrowthHealthPerLevel;
        public static ConfigEntry<float> GrowthStaminaPerLevel;
        public static ConfigEntry<float> GrowthEitrPerLevel;
        public static ConfigEntry<float> HealthPerVitality;
        public static ConfigEntry<float> StaminaPerEndurance;
        public static ConfigEntry<float> EitrPerSpirit;
        public static ConfigEntry<float> CarryPerConditioning;
        public static ConfigEntry<float> GrowthCarryPerLevel;

        /// <summary>
        /// Factors that turn an equipped item's armor, block or damage into attribute points.
        /// GauntletsEnabled is declared in this block but bound under "30 - Cajados do iniciante",
        /// so declaration order says nothing about which section an entry lands in.
        /// </summary>
        public static ConfigEntry<bool> ItemBonusesEnabled;
        public static ConfigEntry<bool> ShowItemBonusTooltip;
        public static ConfigEntry<float> ArmorToAttribute;
        public static ConfigEntry<float> BlockToAttribute;
        public static ConfigEntry<float> MeleeDamageToAttribute;
        public static ConfigEntry<float> RangedDamageToAttribute;
        public static ConfigEntry<float> MagicStaffBase;
        public static ConfigEntry<bool> GauntletsEnabled;
        public static ConfigEntry<float> MagicStaffPerQuality;
        public static ConfigEntry<float> HeavyArmorMovementThreshold;

        /// <summary>
        /// Bool bound in section "5 - Comida". Its default of true makes the mod run in its
        /// non-additive mode, where food gives no max pools.
        /// </summary>
        public static ConfigEntry<bool> FoodGivesNoStats;

        /// <summary>
        /// Death penalty. The loss is a percentage rather than a fraction, and it is bound under
        /// the key "XpLossPercent", not the field's name.
        /// </summary>
        public static ConfigEntry<float> DeathXpLossPercent;
        public static ConfigEntry<bool> DeathCanDelevel;

        /// <summary>
        /// Respec rules. RespecMinComfort is an int comfort level, and its description makes 0
        /// switch the comfort check off.
        /// </summary>
        public static ConfigEntry<bool> RespecEnabled;
        public static ConfigEntry<int> RespecMinComfort;
        public static ConfigEntry<bool> RespecRequiresShelter;

        /// <summary>
        /// Core hunger and regeneration. The rest of the hunger tuning is declared further down,
        /// from HungerDrainMinutes on, but binds into the same "8 - Fome" section.
        /// </summary>
        public static ConfigEntry<bool> HungerEnabled;
        public static ConfigEntry<float> HungerMax;
        public static ConfigEntry<float> HealthRegenPercent;
        public static ConfigEntry<float> HealthRegenFlat;
        public static ConfigEntry<float> HealthRegenMinSatiety;
        public static ConfigEntry<bool> SleepHealsFully;

        /// <summary>
        /// Faction and faction-bot settings. BotBaseByTier and CampBotsByTier are comma lists where
        /// the position is the tier, so the first entry is tier 1. The colour entries are six-digit
        /// hex text without a leading '#'.
        /// </summary>
        public static ConfigEntry<bool> FactionsEnabled;
        public static ConfigEntry<string> FactionName1;
        public static ConfigEntry<string> FactionName2;
        public static ConfigEntry<string> FactionColor1;
        public static ConfigEntry<string> FactionColor2;
        public static ConfigEntry<string> BotBaseByTier;
        public static ConfigEntry<int> BotsPerCamp;
        public static ConfigEntry<string> CampBotsByTier;
        public static ConfigEntry<float> BotHealth;
        public static ConfigEntry<float> BotStamina;
        public static ConfigEntry<int> BotTier;
        public static ConfigEntry<int> BotLevel;
        public static ConfigEntry<float> CampDistance;
        public static ConfigEntry<float> BotRaidChance;
        public static ConfigEntry<bool> BotDebugLog;
        public static ConfigEntry<float> BotRangedChance;
        public static ConfigEntry<string> BotMageBase;

        /// <summary>
        /// Clan limits. Name and tag lengths are character counts, and ClanFriendlyFire defaults to
        /// false.
        /// </summary>
        public static ConfigEntry<bool> ClanEnabled;
        public static ConfigEntry<int> ClanMaxMembers;
        public static ConfigEntry<int> ClanNameMax;
        public static ConfigEntry<int> ClanTagMax;
        public static ConfigEntry<bool> ClanFriendlyFire;

        /// <summary>
        /// Camp war-chest rewards and camp geometry. The radii and ranges are metres, and
        /// CampRazedMinutes counts world-time minutes.
        /// </summary>
        public static ConfigEntry<int> CampRaidGold;
        public static ConfigEntry<int> CampRaidScore;
        public static ConfigEntry<float> CampRazedMinutes;
        public static ConfigEntry<float> CampPatrolRadius;
        public static ConfigEntry<float> CampDefendRadius;
        public static ConfigEntry<float> CampRaidRange;

        /// <summary>
        /// Camp spread and field patrols. FieldPatrolChance is a 0-1 chance per roll, and
        /// FieldPatrolSize is a bot count.
        /// </summary>
        public static ConfigEntry<bool> CampsAllTiers;
        public static ConfigEntry<float> FieldPatrolChance;
        public static ConfigEntry<int> FieldPatrolSize;
        public static ConfigEntry<bool> BotsAttackNeutral;

        /// <summary>
        /// Weekly hunts and the dungeon loot chest. Chances are 0-1 fractions, so LootNamedChance
        /// 0.25 averages one chest in four. LootNamedQuality is an item quality level, not a
        /// chance.
        /// </summary>
        public static ConfigEntry<bool> HuntEnabled;
        public static ConfigEntry<int> HuntDays;
        public static ConfigEntry<float> HuntHpMultiplier;
        public static ConfigEntry<float> HuntGoldMultiplier;
        public static ConfigEntry<float> HuntXpMultiplier;
        public static ConfigEntry<bool> LootChestEnabled;
        public static ConfigEntry<float> LootChestGoldRatio;
        public static ConfigEntry<float> LootNamedChance;
        public static ConfigEntry<int> LootNamedQuality;
        public static ConfigEntry<float> LootPotionChance;
        public static ConfigEntry<bool> LootLockoutEnabled;

        /// <summary>
        /// Specialisation points and party settings. The group HUD offsets are pixel positions that
        /// the descriptions give at 1080p.
        /// </summary>
        public static ConfigEntry<bool> SpecEnabled;
        public static ConfigEntry<int> SpecLevelsPerPoint;
        public static ConfigEntry<float> SpecSkillPerPoint;
        public static ConfigEntry<bool> GroupEnabled;
        public static ConfigEntry<int> GroupMaxSize;
        public static ConfigEntry<float> GroupInviteRange;
        public static ConfigEntry<float> GroupXpShare;
        public static ConfigEntry<bool> GroupHudEnabled;
        public static ConfigEntry<float> GroupHudOffsetX;
        public static ConfigEntry<float> GroupHudOffsetY;
        /// <summary>
        /// Remaining hunger tuning. The state thresholds are described as satiety values on the
        /// HungerMax scale, while HealthRegenMinSatiety above is described as a percentage. With
        /// HungerMax left at 100 the two readings coincide.
        /// </summary>
        public static ConfigEntry<float> HungerDrainMinutes;
        public static ConfigEntry<float> SatietyPerBurnSecond;
        public static ConfigEntry<float> HungryThreshold;
        public static ConfigEntry<float> StarvingThreshold;
        public static ConfigEntry<float> HungryHealthRegenMult;
        public static ConfigEntry<float> HungryStaminaRegenMult;
        public static ConfigEntry<float> StarvingHealthRegenMult;
        public static ConfigEntry<float> StarvingStaminaRegenMult;
        public static ConfigEntry<float> StarvingEitrRegenMult;
        public static ConfigEntry<float> WellFedThreshold;
        public static ConfigEntry<float> WellFedRegenMult;
        public static ConfigEntry<float> StarvationDamage;
        public static ConfigEntry<float> StarvationDamageInterval;
        public static ConfigEntry<bool> StarvationCanKill;

        /// <summary>
        /// Gear and coin drops. Drop chances are 0-1 fractions per piece or per kill, and coin
        /// amounts are percentages of the creature's base health.
        /// </summary>
        public static ConfigEntry<bool> EquipmentDropsEnabled;
        public static ConfigEntry<float> GearDropChance;
        public static ConfigEntry<float> CoinDropChance;
        public static ConfigEntry<float> CoinDropHealthPercent;
        public static ConfigEntry<float> BossCoinHealthPercent;
        public static ConfigEntry<bool> CoinsOnlyFulingsAndBosses;
        public static ConfigEntry<string> FulingPrefixes;
        /// <summary>
        /// Declared among the drop fields but bound in "14 - Mercador" under the keys "PrecosVenda"
        /// and "TetoVendaSobrePrecoDaLoja". Look for them by key in the .cfg file.
        /// </summary>
        public static ConfigEntry<string> MerchantSellPrices;
        public static ConfigEntry<float> MerchantSellCap;
        public static ConfigEntry<bool> DropsScaleWithStars;
        public static ConfigEntry<bool> ExcludeBossesFromEquipDrops;
        public static ConfigEntry<string> EquipDropPrefabBlacklist;
        public static ConfigEntry<string> CreatureItemRemap;
        /// <summary>
        /// Mixed group. These bind into sections 34 (diagnostic log), 36 (combat food), 37
        /// (teleport watch), 39 (cheat mark) and 9 (remaining drop options), not into one shared
        /// section.
        /// </summary>
        public static ConfigEntry<bool> DiagnosticLog;
        public static ConfigEntry<bool> CombatFoodEnabled;
        public static ConfigEntry<float> CombatFoodMinutes;
        public static ConfigEntry<bool> CombatFoodLostOnDeath;
        public static ConfigEntry<string> CombatFoodTable;
        public static ConfigEntry<bool> TeleportWatchEnabled;
        public static ConfigEntry<float> TeleportWatchDiagnoseSeconds;
        public static ConfigEntry<float> TeleportWatchReleaseSeconds;
        public static ConfigEntry<bool> RemoveCheatMark;
        public static ConfigEntry<bool> LogSkippedInternalItems;
        public static ConfigEntry<bool> DropOnlyPlayerItems;
        public static ConfigEntry<float> RemapStarBias;

        /// <summary>
        /// Interface entries. OpenPanelKey is the one KeyboardShortcut-typed entry, and the offsets
        /// and widths are pixel values.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> OpenPanelKey;
        public static ConfigEntry<bool> ShowHungerBar;
        public static ConfigEntry<bool> ShowXpBar;
        public static ConfigEntry<bool> ShowXpGainMessages;
        public static ConfigEntry<float> HungerBarOffsetX;
        public static ConfigEntry<float> HungerBarOffsetY;
        public static ConfigEntry<float> HungerBarWidth;
        public static ConfigEntry<float> XpBarOffsetX;
        public static ConfigEntry<float> XpBarOffsetY;
        public static ConfigEntry<float> XpBarWidth;
        public static ConfigEntry<bool> PanelOpensWithInventory;
        public static ConfigEntry<bool> UnityUiPanel;

        /// <summary>
        /// Inventory rows gained from carry weight. SlotsMaxRows counts total rows, including the
        /// game's own.
        /// </summary>
        public static ConfigEntry<bool> SlotsEnabled;
        public static ConfigEntry<float> SlotsKgPerRow;
        public static ConfigEntry<int> SlotsMaxRows;

        /// <summary>
        /// Spawn merchant placement and its item catalogue. The offsets are metres from the start
        /// temple's centre.
        /// </summary>
        public static ConfigEntry<bool> MerchantEnabled;
        public static ConfigEntry<string> MerchantPrefab;
        public static ConfigEntry<string> MerchantName;
        public static ConfigEntry<float> MerchantOffsetX;
        public static ConfigEntry<float> MerchantOffsetZ;
        public static ConfigEntry<float> MerchantPriceMultiplier;
        public static ConfigEntry<string> MerchantPriceTable;

        /// <summary>
        /// Price curve, stack sizes, exclusion patterns and buy rules used for merchant pricing.
        /// Values are multipliers, flat coin fees or prefab tables, as each description states.
        /// </summary>
        public static ConfigEntry<int> GauntletPrice;
        public static ConfigEntry<float> MerchantCurveTier1Anchor;
        public static ConfigEntry<float> MerchantCurveTierRatio;
        public static ConfigEntry<float> MerchantCurveCompression;
        public static ConfigEntry<float> MerchantCurveShapeMin;
        public static ConfigEntry<float> MerchantCurveShapeMax;
        public static ConfigEntry<string> MerchantCurveClassWeights;
        public static ConfigEntry<float> MerchantCraftMarkup;
        public static ConfigEntry<float> MerchantCraftBaseFee;
        public static ConfigEntry<float> MerchantStationLevelFee;
        public static ConfigEntry<float> MerchantConversionMarkup;
        public static ConfigEntry<float> MerchantCreatureDropExponent;
        public static ConfigEntry<float> MerchantTrophyMultiplier;
        public static ConfigEntry<float> MerchantGatheredBase;
        public static ConfigEntry<float> MerchantMinedBase;
        public static ConfigEntry<float> MerchantUnknownBase;
        public static ConfigEntry<int> MerchantMaterialStack;
        public static ConfigEntry<int> MerchantAmmoStack;
        public static ConfigEntry<int> MerchantConsumableStack;
        public static ConfigEntry<bool> MerchantExcludeQuestItems;
        public static ConfigEntry<string> MerchantExcludePattern;
        public static ConfigEntry<string> MerchantBasePrices;
        public static ConfigEntry<string> MerchantPriceOverrides;
        public static ConfigEntry<bool> MerchantBuysItems;
        public static ConfigEntry<float> MerchantBuyRatio;
        public static ConfigEntry<bool> MerchantOnlyCrafted;
        public static ConfigEntry<bool> MerchantBuysMaterials;
        public static ConfigEntry<bool> MerchantBuysCreatureDrops;
        public static ConfigEntry<string> MerchantNoBuyPattern;

        /// <summary>
        /// Dungeon bosses and potion cooldown. ShowPlayerLevels, EquipmentRowEnabled and the
        /// network entries are declared here too, but they bind into sections 10, 13 and 18.
        /// </summary>
        public static ConfigEntry<bool> DungeonBossesEnabled;
        public static ConfigEntry<bool> DungeonIncludeCamps;
        public static ConfigEntry<float> DungeonBossHpMultiplier;
        public static ConfigEntry<int> DungeonBossStars;
        public static ConfigEntry<int> DungeonBossItemQuality;
        public static ConfigEntry<float> DungeonBossGoldRatio;
        public static ConfigEntry<float> XpDungeonBossMultiplier;
        public static ConfigEntry<float> DungeonBossMusicRange;
        public static ConfigEntry<float> PotionCooldown;
        public static ConfigEntry<int> DungeonResetDays;
        public static ConfigEntry<bool> ShowPlayerLevels;
        public static ConfigEntry<bool> EquipmentRowEnabled;
        public static ConfigEntry<string> ServerAdmins;
        public static ConfigEntry<bool> VersionCheckEnabled;
        public static ConfigEntry<bool> VersionCheckExact;
        public static ConfigEntry<bool> ConfigSyncEnabled;

        /// <summary>
        /// City building placement. The distances are metres from the boss altar or the start
        /// temple, and CityRoofYawFix is in degrees.
        /// </summary>
        public static ConfigEntry<bool> CityBuildings;
        public static ConfigEntry<float> CityRoofYawFix;
        public static ConfigEntry<float> CityMinDistance;
        public static ConfigEntry<float> CityMaxDistance;
        public static ConfigEntry<float> CityKeepAwayFromSpawn;

        /// <summary>
        /// PvP, karma and city guards. The karma thresholds and KarmaMax share one karma scale.
        /// </summary>
        public static ConfigEntry<bool> PvpEnabled;
        public static ConfigEntry<bool> PvpAlwaysOn;
        public static ConfigEntry<bool> StealthHidesName;
        public static ConfigEntry<float> KarmaPerKill;
        public static ConfigEntry<float> KarmaDeathLoss;
        public static ConfigEntry<float> KarmaDecayPerMinute;
        public static ConfigEntry<float> KarmaMonsterFactor;
        public static ConfigEntry<float> WantedThreshold;
        public static ConfigEntry<float> OutlawThreshold;
        public static ConfigEntry<float> BountyPerKarma;
        public static ConfigEntry<float> KarmaMax;
        public static ConfigEntry<bool> GuardsEnabled;
        public static ConfigEntry<int> GuardsPerCity;
        public static ConfigEntry<int> GuardStars;
        public static ConfigEntry<float> GuardHpMultiplier;
        public static ConfigEntry<bool> GuardScaleWithPlayers;

        /// <summary>
        /// City generation, city trade and the per-tier material table.
        /// </summary>
        public static ConfigEntry<bool> CitiesEnabled;
        public static ConfigEntry<bool> CityInteriorEnabled;
        public static ConfigEntry<string> CityInteriorGenerator;
        public static ConfigEntry<bool> CityBuildAtSpawn;
        public static ConfigEntry<string> CityAnchors;
        public static ConfigEntry<int> SpawnMerchantTier;
        public static ConfigEntry<bool> CitySellsLowerTiers;
        public static ConfigEntry<float> ImportMarkupPerTier;
        public static ConfigEntry<float> LocalBuyRatio;
        public static ConfigEntry<bool> CityPlaza;
        public static ConfigEntry<bool> CitySafeZone;
        public static ConfigEntry<float> CitySafeRadius;
        public static ConfigEntry<bool> CityPortals;
        public static ConfigEntry<bool> CityLevelTerrain;
        public static ConfigEntry<float> CityLevelRadius;
        public static ConfigEntry<string> MaterialTiers;

        /// <summary>
        /// World bosses. The interval counts world days, and gold is a base that the description
        /// scales by biome tier.
        /// </summary>
        public static ConfigEntry<bool> WorldBossEnabled;
        public static ConfigEntry<int> WorldBossIntervalDays;
        public static ConfigEntry<float> WorldBossHpMultiplier;
        public static ConfigEntry<int> WorldBossGoldBase;

        /// <summary>
        /// Personal bank tab. BankRows is multiplied by 8 slots per row, per its description.
        /// </summary>
        public static ConfigEntry<bool> BankEnabled;
        public static ConfigEntry<int> BankRows;

        /// <summary>
        /// Boss raids and boss health scaling by player count. The scaling entries bind under "16 -
        /// Dungeons".
        /// </summary>
        public static ConfigEntry<bool> BossRaidEnabled;
        public static ConfigEntry<int> BossRaidCooldownDays;
        public static ConfigEntry<float> BossRaidMinDuration;
        public static ConfigEntry<bool> BossScalingEnabled;
        public static ConfigEntry<float> BossScalePerPlayer;
        public static ConfigEntry<float> BossScaleVanillaPerPlayer;
        public static ConfigEntry<float> BossScaleRadius;
        public static ConfigEntry<bool> BossScaleVanilla;

        /// <summary>
        /// Durability range for dropped gear, as fractions of full durability. Min must stay at or
        /// below Max for the range to make sense.
        /// </summary>
        public static ConfigEntry<float> DropDurabilityMin;
        public static ConfigEntry<float> DropDurabilityMax;
        public static ConfigEntry<bool> HungerStatusIcons;

        /// <summary>
        /// Repair, upgrade and extra-quality rules for the merchant, bound in "14 - Mercador".
        /// </summary>
        public static ConfigEntry<float> RepairCostRatio;
        public static ConfigEntry<float> UpgradeCostFactor;
        public static ConfigEntry<int> ExtraQualityLevels;

        /// <summary>
        /// Daily quests and the on-screen quest tracker. These also bind in "14 - Mercador".
        /// </summary>
        public static ConfigEntry<bool> QuestsEnabled;
        public static ConfigEntry<float> QuestRewardMultiplier;
        public static ConfigEntry<int> QuestMaxActive;
        public static ConfigEntry<int> QuestMaxBoss;
        public static ConfigEntry<bool> QuestTrackerEnabled;
        public static ConfigEntry<float> QuestTrackerOffsetX;
        public static ConfigEntry<float> QuestTrackerOffsetY;

        /// <summary>
        /// Explorer map item. The price is in coins, the radii are metres and the drop chance is
        /// 0-1.
        /// </summary>
        public static ConfigEntry<int> MapPrice;
        public static ConfigEntry<float> MapRevealRadius;
        public static ConfigEntry<float> MapWorldRadius;
        public static ConfigEntry<float> MapBossDropChance;

        /// <summary>
        /// Bow and crossbow multipliers, where 1 leaves a value unchanged.
        /// </summary>
        public static ConfigEntry<bool> BowTweaksEnabled;
        public static ConfigEntry<float> BowDrawTimeMultiplier;
        public static ConfigEntry<float> BowDrawStaminaMultiplier;
        public static ConfigEntry<float> BowAttackStaminaMultiplier;
        public static ConfigEntry<float> BowProjectileSpeedMultiplier;
        public static ConfigEntry<float> BowDamageMultiplier;
        public static ConfigEntry<float> CrossbowReloadMultiplier;


        /// <summary>
        /// Binds each field declared above, one cfg.Bind per entry, with each call passing section,
        /// key, default and description. The pair of section and key is what the .cfg file stores,
        /// so "Enabled" can repeat across sections without clashing. Changing a key or section
        /// string makes BepInEx treat it as a new entry, and the value a player saved under the old
        /// name stops being read. Apart from the field assignments, the method has no return value
        /// and no side effect of its own.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Int entry. By the curve described at XpCurveFactor, going from level 69 to the cap
            // of 70 costs 50 × 69^1.5 ≈ 28,660 XP.
            MaxLevel = cfg.Bind("1 - Progressao", "MaxLevel", 70, "Level maximo alcancavel.");
            PointsPerLevel = cfg.Bind("1 - Progressao", "PointsPerLevel", 3, "Pontos de atributo concedidos por level.");
            // With A = 50 and B = 1.5, level 4 needs 50 × 4^1.5 = 50 × 8 = 400 XP for the next
            // level, and level 9 needs 50 × 27 = 1,350.
            XpCurveFactor = cfg.Bind("1 - Progressao", "XpCurveFactor", 50f, "A na formula: XP_para_proximo_level = A * level^B.");
            // Raising B widens the gap between early and late levels. At B = 2, level 9 would need
            // 50 × 81 = 4,050 instead of 1,350.
            XpCurveExponent = cfg.Bind("1 - Progressao", "XpCurveExponent", 1.5f, "B na formula: XP_para_proximo_level = A * level^B.");

            // Worked case with the defaults: base health 16 gives 2 × 16^0.75 = 2 × 8 = 16 XP. One
            // star at XpStarBonus 0.5 makes that 24, and a boss multiplier of 5 would make it 80.
            XpKillFactor = cfg.Bind("2 - XP por abate", "XpKillFactor", 2f, "K na formula: XP = K * vidaBase^E * multEstrela * multBoss.");
            // Exponent below 1 compresses large creatures. 10,000 health gives 2 × 1,000 = 2,000
            // XP against 16 for a 16-health creature, a ratio of 125 while the health ratio is
            // 625.
            XpKillExponent = cfg.Bind("2 - XP por abate", "XpKillExponent", 0.75f, "E na formula de XP. Abaixo de 1 impede que criaturas gigantes dominem a curva.");
            // Fraction per star, so 0.5 means one star adds half the base kill XP.
            XpStarBonus = cfg.Bind("2 - XP por abate", "XpStarBonus", 0.5f, "Bonus de XP por estrela da criatura. 0.5 = mais 50 por cento por estrela.");
            // Applied to summoned bosses. Dungeon bosses use XpDungeonBossMultiplier instead, per
            // that entry's description.
            XpBossMultiplier = cfg.Bind("2 - XP por abate", "XpBossMultiplier", 5f, "Multiplicador de XP para bosses.");
            // With the default true, XpNearbyRadius plays no part in kill XP, per the next entry's
            // description. GroupXpShare's description also refers to XpNearbyRadius for party
            // members who did not hit.
            XpRequiresOwnDamage = cfg.Bind("2 - XP por abate", "XpRequiresOwnDamage", true, "Exige que voce tenha causado dano na criatura para receber XP. Se false, todo jogador dentro de XpNearbyRadius da morte recebe.");
            // Metres around the kill point. Default 60.
            XpNearbyRadius = cfg.Bind("2 - XP por abate", "XpNearbyRadius", 60f, "Raio em metros para XP de proximidade, usado apenas quando XpRequiresOwnDamage = false.");
            // Multiplies every XP grant per its description. 2 doubles all gains, and 0.5 halves
            // them.
            XpGlobalRate = cfg.Bind("2 - XP por abate", "XpGlobalRate", 1f, "Multiplicador global de XP. Use para acelerar ou desacelerar o servidor inteiro.");

            // Zero sentinel. Any positive value replaces the game's base health at level 1 with no
            // points spent.
            BaseHealth = cfg.Bind("3 - Crescimento automatico por level", "BaseHealth", 0f, "Vida base do personagem no level 1, sem pontos. 0 = a base do proprio jogo (25).");
            // Same zero sentinel as BaseHealth, applied to stamina.
            BaseStamina = cfg.Bind("3 - Crescimento automatico por level", "BaseStamina", 0f, "Stamina base no level 1, sem pontos. 0 = a base do proprio jogo (50).");
            // Non-zero default, so characters start with 10 eitr even though the game's own base
            // is 0.
            BaseEitr = cfg.Bind("3 - Crescimento automatico por level", "BaseEitr", 10f, "Eitr base no level 1, sem pontos (o jogo comeca com 0). Da para usar o Cajado do Iniciante desde o primeiro dia.");
            // Key is "HealthPerLevel", not the field name. Growth accrues per level with no points
            // spent, so twenty levels at 2 add about 40 health.
            GrowthHealthPerLevel = cfg.Bind("3 - Crescimento automatico por level", "HealthPerLevel", 2f, "Vida maxima ganha por level, sem gastar ponto.");
            // Key "StaminaPerLevel", growing the same way as health, at 2 per level.
            GrowthStaminaPerLevel = cfg.Bind("3 - Crescimento automatico por level", "StaminaPerLevel", 2f, "Stamina maxima ganha por level, sem gastar ponto.");
            // Key "EitrPerLevel", at 1 per level by default.
            GrowthEitrPerLevel = cfg.Bind("3 - Crescimento automatico por level", "EitrPerLevel", 1f, "Eitr maximo ganho por level, sem gastar ponto.");

            // Per spent point. 30 points in Vitality add 30 max health.
            HealthPerVitality = cfg.Bind("4 - Ganho por ponto distribuido", "HealthPerVitality", 1f, "Vida maxima por ponto de Vitalidade.");
            // 0.9 per point, so 30 points in Endurance add 27 stamina.
            StaminaPerEndurance = cfg.Bind("4 - Ganho por ponto distribuido", "StaminaPerEndurance", 0.9f, "Stamina maxima por ponto de Resistencia.");
            // 1.5 per point, so 30 points in Spirit add 45 eitr.
            EitrPerSpirit = cfg.Bind("4 - Ganho por ponto distribuido", "EitrPerSpirit", 1.5f, "Eitr maximo por ponto de Espirito.");
            // Key "CarryKgPerConditioning". 30 points add 120 kg on top of the game's base carry
            // weight.
            CarryPerConditioning = cfg.Bind("4 - Ganho por ponto distribuido", "CarryKgPerConditioning", 4f, "Quilos de carga por ponto de Condicionamento. Base do jogo: 300 kg; cinto Megingjord: +150.");
            // Bound in section 3 although it sits among the section 4 lines, with key
            // "CarryKgPerLevel". Ten levels add 10 kg.
            GrowthCarryPerLevel = cfg.Bind("3 - Crescimento automatico por level", "CarryKgPerLevel", 1f, "Quilos de carga ganhos por level, sem gastar ponto.");

            // Master switch for item-derived attribute points. Its key "Enabled" is unique only
            // because the section differs.
            ItemBonusesEnabled = cfg.Bind("12 - Atributos em itens", "Enabled", true, "Itens equipados concedem pontos de atributo derivados dos proprios stats (armor, bloqueio, dano).");
            ShowItemBonusTooltip = cfg.Bind("12 - Atributos em itens", "ShowInTooltip", true, "Mostra o bonus no tooltip do item.");
            // Applies to head, chest, legs and cape armor values. Armor of 20 yields 20 × 0.3 = 6
            // points before any rounding.
            ArmorToAttribute = cfg.Bind("12 - Atributos em itens", "ArmorToAttribute", 0.3f, "Pontos por unidade de armor em capacete/peito/pernas/capa. Ex.: carapaca 32 -> 8.");
            // Shield block to Vitality. 78 × 0.1 = 7.8, which the description shows as 8.
            BlockToAttribute = cfg.Bind("12 - Atributos em itens", "BlockToAttribute", 0.1f, "Pontos de Vitalidade por unidade de bloqueio de escudos. Ex.: metal negro 78 -> 8.");
            // Total melee damage to Endurance. 35 × 0.08 = 2.8, which the description shows as 3.
            MeleeDamageToAttribute = cfg.Bind("12 - Atributos em itens", "MeleeDamageToAttribute", 0.08f, "Pontos de Resistencia por unidade de dano total de armas corpo a corpo. Ex.: espada de bronze 35 -> 3.");
            // Lower factor than melee. A bow with 60 damage gives 60 × 0.06 = 3.6.
            RangedDamageToAttribute = cfg.Bind("12 - Atributos em itens", "RangedDamageToAttribute", 0.06f, "Pontos de Resistencia por unidade de dano de arcos e bestas. Menor porque besta tem dano por tiro alto.");
            // Staffs use this fixed base instead of a damage-derived value, because their damage
            // lives on the projectile.
            MagicStaffBase = cfg.Bind("12 - Atributos em itens", "MagicStaffBase", 6f, "Pontos de Espirito de um cajado na qualidade 1. O dano do cajado esta no projetil, entao nao serve de base.");
            // Added per quality level above the base. Quality 3 gives 6 + 2 × 2 = 10 Spirit.
            MagicStaffPerQuality = cfg.Bind("12 - Atributos em itens", "MagicStaffPerQuality", 2f, "Pontos de Espirito extras por nivel de qualidade do cajado.");
            // Negative fraction compared against an armor piece's movement penalty. At the default
            // -0.05, a -0.1 piece counts as heavy (Vitality) and a -0.03 piece as light
            // (Endurance).
            HeavyArmorMovementThreshold = cfg.Bind("12 - Atributos em itens", "HeavyArmorMovementThreshold", -0.05f, "Armadura com penalidade de movimento igual ou pior que isto conta como pesada (Vitalidade). Acima disso, leve (Resistencia).");

            // Turning this off keeps food's vanilla pool bonuses alongside the mod's growth, per
            // the description.
            FoodGivesNoStats = cfg.Bind("5 - Comida", "FoodGivesNoStats", true, "Comida deixa de dar vida, stamina e eitr maximos. Desligue para rodar o mod em modo aditivo.");

            // Percentage of the current level's XP. With 300 XP into the level, a death takes 30.
            DeathXpLossPercent = cfg.Bind("6 - Morte", "XpLossPercent", 10f, "Percentual do XP do level atual perdido ao morrer.");
            // When true, losing XP below the level's floor can drop a level. The description says
            // excess points are refunded.
            DeathCanDelevel = cfg.Bind("6 - Morte", "CanDelevel", true, "Se a perda de XP pode regredir o level. Pontos excedentes sao devolvidos automaticamente.");

            // Master switch for redistributing spent points. The next two entries add conditions
            // on top of it.
            RespecEnabled = cfg.Bind("7 - Respec", "Enabled", true, "Permite redistribuir pontos ja gastos.");
            // Shelter requirement, checked alongside MinComfort when respec is enabled.
            RespecRequiresShelter = cfg.Bind("7 - Respec", "RequiresShelter", true, "Respec exige estar sob abrigo.");
            // Int comfort level. The default 1 asks for any comfort at all, and 0 removes the
            // check.
            RespecMinComfort = cfg.Bind("7 - Respec", "MinComfort", 1, "Nivel minimo de conforto para dar respec. 0 desativa a exigencia.");

            // Master switch for the hunger system, covering the drain, the states and starvation
            // damage tuned further down.
            HungerEnabled = cfg.Bind("8 - Fome", "Enabled", true, "Ativa o sistema de fome.");
            // Top of the satiety scale. HungerDrainMinutes empties exactly this amount.
            HungerMax = cfg.Bind("8 - Fome", "Max", 100f, "Saciedade maxima.");
            // Percent of max health every 10 s, added to HealthRegenFlat. With 150 max health, 4%
            // plus 1 gives 7 health per 10 s before hunger or rest multipliers.
            HealthRegenPercent = cfg.Bind("8 - Fome", "HealthRegenPercent", 4f, "Regeneracao de vida: % da vida maxima a cada 10 s (fora da inanicao). No vanilla a regeneracao vinha so da comida; aqui a comida so alimenta a saciedade. Fome/descanso multiplicam.");
            // Flat points added every 10 s on top of the percentage, so it matters most at low max
            // health.
            HealthRegenFlat = cfg.Bind("8 - Fome", "HealthRegenFlat", 1f, "Regeneracao de vida fixa somada, em pontos a cada 10 s.");
            // Percentage gate. Below it, health does not regenerate at all, so the hunger-state
            // multipliers only act above this line.
            HealthRegenMinSatiety = cfg.Bind("8 - Fome", "HealthRegenMinSatiety", 60f, "Vida so regenera com saciedade a partir deste percentual. Abaixo, nada (comer resolve).");
            // Sleeping until dawn restores health to full, independent of satiety.
            SleepHealsFully = cfg.Bind("8 - Fome", "SleepHealsFully", true, "Dormir ate o amanhecer recupera toda a vida.");

            // Master switch for the faction system, the bots and their camps.
            FactionsEnabled = cfg.Bind("28 - Faccoes", "Enabled", true, "Duas faccoes inimigas com escolha permanente no emissario da Vila. PvP forcado entre faccoes, protegido dentro da mesma. Bots de cada faccao vivem no mapa a partir de um acampamento.");
            // Display name of faction 1, used where the faction is shown.
            FactionName1 = cfg.Bind("28 - Faccoes", "Name1", "Corvos", "Nome da faccao 1.");
            // Display name of faction 2.
            FactionName2 = cfg.Bind("28 - Faccoes", "Name2", "Lobos", "Nome da faccao 2.");
            // Hex colour text for faction 1, such as "6FA8DC", with no '#'.
            FactionColor1 = cfg.Bind("28 - Faccoes", "Color1", "6FA8DC", "Cor (hex) da faccao 1.");
            // Hex colour text for faction 2, in the same format.
            FactionColor2 = cfg.Bind("28 - Faccoes", "Color2", "E06666", "Cor (hex) da faccao 2.");
            // Comma list of creature prefabs, one per tier in order, with tier 1 = Skeleton by
            // default. Reordering the list changes which tier gets which creature.
            BotBaseByTier = cfg.Bind("28 - Faccoes", "BotBaseByTier", "Skeleton,Draugr,Draugr_Elite,Draugr_Elite,Goblin,Dverger,Charred_Melee,GoblinDeepNorth", "Criatura que FAZ o bot em cada tier (1 Campos ... 7 Cinzas): IA, movimento, animacao e dano nativos. Por cima vai o boneco de jogador com a armadura do tier.");
            // Fallback garrison used only for tiers that CampBotsByTier does not list.
            BotsPerCamp = cfg.Bind("28 - Faccoes", "BotsPerCamp", 4, "Bots por acampamento quando o tier nao consta em CampBotsByTier.");
            // Comma list indexed by tier, so the fifth default value, 8, is the tier 5 garrison.
            // The description caps refills at 2 per 15 s while someone is near.
            CampBotsByTier = cfg.Bind("28 - Faccoes", "CampBotsByTier", "4,5,6,7,8,9,10,12", "Guarnicao de cada acampamento por tier (1 Campos ... 8 Deep North). Nasce inteira na fundacao e e reposta (ate 2 por 15 s) enquanto alguem esta perto. Referencia: um acampamento Fuling das Planicies tem ~8 habitantes = tier 5.");
            // Base health at tier 1. Each tier above 1 raises it by a factor of 1.15, per the
            // description.
            BotHealth = cfg.Bind("28 - Faccoes", "BotHealth", 300f, "Vida base do bot (x1,15 por tier acima do 1).");
            // Fixed stamina for every bot. Unlike health, it does not scale by tier in the
            // description.
            BotStamina = cfg.Bind("28 - Faccoes", "BotStamina", 150f, "Stamina do bot.");
            // 0 is a sentinel that picks gear by spawn biome. Values 1 to 6 force that equipment
            // tier on every bot.
            BotTier = cfg.Bind("28 - Faccoes", "BotTier", 0, "Tier do equipamento dos bots: 0 = pelo bioma onde nascem (Campos bronze, Floresta ferro, ... Cinzas flametal); 1-6 forca um tier.");
            // Key "BotsAttackNoFaction". True makes players without a faction hostile targets for
            // both sides.
            BotsAttackNeutral = cfg.Bind("28 - Faccoes", "BotsAttackNoFaction", true, "Bots das DUAS faccoes atacam jogadores SEM faccao. Padrao: sim (quem nao escolheu lado e alvo de ambos).");
            // Cosmetic level shown over the bot's head. The description ties it to no stat.
            BotLevel = cfg.Bind("28 - Faccoes", "BotLevel", 20, "Level exibido sobre a cabeca do bot.");
            // Metres from the anchor to each camp, with the two factions placed on opposite sides.
            CampDistance = cfg.Bind("28 - Faccoes", "CampDistance", 350f, "Distancia (m) do ancora (pedras iniciais no tier 1; altar do chefe nos outros) ate cada acampamento (faccoes em lados opostos).");
            // Chance rolled every 5 minutes. At 0.2, a march happens on average once every 25
            // minutes.
            BotRaidChance = cfg.Bind("28 - Faccoes", "RaidChance", 0.2f, "A cada 5 min, chance (0-1) de um bot marchar contra um jogador inimigo a ate 400 m.");
            // 0-1 chance. It only applies when the base creature has a ranged variant, per the
            // description.
            BotRangedChance = cfg.Bind("28 - Faccoes", "RangedChance", 0.3f, "Chance (0-1) de um bot nascer arqueiro (arco/besta/cajado do tier), quando a criatura por baixo tem variante de longo alcance (Esqueleto, Draugr, Dvergr).");
            // Creature prefab placed under a bot whose shown weapon is a magic staff.
            BotMageBase = cfg.Bind("28 - Faccoes", "MageBase", "DvergerMageFire", "Criatura usada por baixo do boneco quando a arma exibida e um cajado magico (precisa atirar magia, nao flecha).");
            // Coins for looting an enemy war chest. CampDefendRadius decides whether defenders
            // block the loot.
            CampRaidGold = cfg.Bind("28 - Faccoes", "CampRaidGold", 200, "Moedas para quem saqueia o bau de guerra do acampamento inimigo (sem defensores vivos por perto).");
            // Faction score added per successful camp loot.
            CampRaidScore = cfg.Bind("28 - Faccoes", "CampRaidScore", 10, "Pontos de faccao por saque de acampamento inimigo.");
            // World-time minutes a looted camp stays razed, with no reinforcements and no new
            // loot.
            CampRazedMinutes = cfg.Bind("28 - Faccoes", "CampRazedMinutes", 15f, "Minutos (tempo de mundo) que o acampamento fica saqueado: sem reforcos e sem novo saque.");
            // Daytime patrol radius around the camp, in metres.
            CampPatrolRadius = cfg.Bind("28 - Faccoes", "CampPatrolRadius", 120f, "Raio (m) em volta do acampamento em que os bots patrulham de dia.");
            // Metres around the war chest. Any living bot of the owning faction inside it blocks
            // looting.
            CampDefendRadius = cfg.Bind("28 - Faccoes", "CampDefendRadius", 40f, "Raio (m) do bau de guerra em que bots vivos da faccao impedem o saque.");
            // Upper distance for a raid march against an enemy camp. It is much larger than the
            // 400 m player-raid reach given in RaidChance's description.
            CampRaidRange = cfg.Bind("28 - Faccoes", "CampRaidRange", 900f, "Distancia (m) maxima para um bot marchar contra o acampamento inimigo numa raid.");
            // True places a camp per faction in each tier near that biome's boss altar. False
            // keeps only the tier 1 camp near the start stones.
            CampsAllTiers = cfg.Bind("28 - Faccoes", "CampsAllTiers", true, "Um acampamento por faccao em CADA tier (perto do altar do chefe do bioma, dentro do bioma). Desligado: so o do tier 1, perto das pedras iniciais.");
            // Rolled every 60 s for each player with a faction, and skipped when bots are already
            // near. At 0.1, a patrol appears roughly once per 10 minutes of eligible time.
            FieldPatrolChance = cfg.Bind("28 - Faccoes", "FieldPatrolChance", 0.1f, "A cada 60 s, por jogador com faccao: chance (0-1) de uma patrulha inimiga nascer a ~70 m dele, se nao houver bots por perto.");
            // Bots per field patrol. The description gives a range of 1 to 6.
            FieldPatrolSize = cfg.Bind("28 - Faccoes", "FieldPatrolSize", 2, "Bots por patrulha de campo (1-6).");
            // Verbose per-bot log every 5 s. Off by default.
            BotDebugLog = cfg.Bind("28 - Faccoes", "DebugLog", false, "Depuracao: loga a cada 5 s o que cada bot esta fazendo (animacao, ossos, camadas). Mantenha desligado.");

            // Master switch for clans, including the vault and the /c chat named in the
            // description.
            ClanEnabled = cfg.Bind("29 - Cla", "Enabled", true, "Clas: grupo permanente com nome, tag, cofre de ouro e chat (/c). Criacao e gestao na aba Cla do painel PERSONAGEM.");
            // Upper member count per clan.
            ClanMaxMembers = cfg.Bind("29 - Cla", "MaxMembers", 10, "Maximo de membros por cla.");
            // Character limit for the clan name.
            ClanNameMax = cfg.Bind("29 - Cla", "NameMax", 20, "Tamanho maximo do nome do cla.");
            // Character limit for the tag. The default of 4 sits inside the 2-6 range the
            // description allows.
            ClanTagMax = cfg.Bind("29 - Cla", "TagMax", 4, "Tamanho maximo da tag do cla (2-6 letras/numeros).");
            // False keeps members of the same clan from damaging each other.
            ClanFriendlyFire = cfg.Bind("29 - Cla", "FriendlyFire", false, "Permite membros do mesmo cla se ferirem.");
            // Fills GauntletsEnabled under its own section 30, even though the field is declared
            // with the item-bonus fields.
            GauntletsEnabled = cfg.Bind("30 - Cajados do iniciante", "Enabled", true, "Cajados do Iniciante: linha de magia do comeco do jogo (Raio ao nascer; Fogo nos Campos/Floresta Negra; Veneno no Pantano; Gelo na Montanha), vendidos pelo mercador do bioma. Dano e custo de eitr coerentes com o bioma.");
            // Master switch for weekly hunts of named 3-star creatures.
            HuntEnabled = cfg.Bind("27 - Cacadas e titulos", "Enabled", true, "Cacada da semana por bioma: criatura nomeada 3 estrelas com vida alta, anunciada com pin; ouro alto e XP extra para quem abate. Mostrada no emissario.");
            // World days per hunt "week". Default 7.
            HuntDays = cfg.Bind("27 - Cacadas e titulos", "Days", 7, "Dias do mundo por 'semana' de cacada.");
            // Extra health on top of the 3 stars. 1.5 adds half again.
            HuntHpMultiplier = cfg.Bind("27 - Cacadas e titulos", "HpMultiplier", 1.5f, "Multiplicador extra de vida da cacada (alem das 3 estrelas).");
            // Scales the described base of 40 × health^0.6. A 1,000-health target gives 40 × 63.1
            // ≈ 2,524 coins at multiplier 1.
            HuntGoldMultiplier = cfg.Bind("27 - Cacadas e titulos", "GoldMultiplier", 1f, "Multiplicador da recompensa em ouro (base: 40 x vida^0.6).");
            // Multiplies the kill XP of the hunt target, on top of normal kill XP.
            HuntXpMultiplier = cfg.Bind("27 - Cacadas e titulos", "XpMultiplier", 3f, "Multiplicador do XP do abate da cacada.");
            // Master switch for the chest a dungeon boss leaves behind.
            LootChestEnabled = cfg.Bind("26 - Loot de dungeon", "Chest", true, "Boss de dungeon deixa um bau com ouro do tier, chance de pocao e chance de item de dungeon (nome proprio, atributos multiplicados).");
            // Applies only when the boss also drops an item. 0.5 halves the tier gold, and a boss
            // without gear gets the full amount.
            LootChestGoldRatio = cfg.Bind("26 - Loot de dungeon", "ChestGoldRatio", 0.5f, "Fracao do ouro do tier no bau quando o boss TAMBEM dropa item (boss que nao equipa recebe o ouro cheio).");
            // 0-1 chance of a vanilla equipment piece in the chest.
            LootNamedChance = cfg.Bind("26 - Loot de dungeon", "NamedItemChance", 0.25f, "Chance (0-1) de o bau do boss de dungeon conter uma peca de equipamento VANILLA (1.0.0: sem item nomeado nem multiplicador).");
            // Quality level given to that chest piece.
            LootNamedQuality = cfg.Bind("26 - Loot de dungeon", "NamedQuality", 3, "Qualidade da peca que cai no bau do boss de dungeon.");
            // 0-1 chance of 1-2 health potions in the chest.
            LootPotionChance = cfg.Bind("26 - Loot de dungeon", "PotionChance", 0.5f, "Chance (0-1) de 1-2 pocoes de vida no bau.");
            // Blocks repeat XP, gold and quest credit for the same dungeon boss within one world
            // day.
            LootLockoutEnabled = cfg.Bind("26 - Loot de dungeon", "DailyLockout", true, "Quem ja derrotou o boss de uma dungeon hoje nao recebe XP, ouro nem missao por mata-lo de novo no mesmo dia.");
            // Master switch for specialisation points.
            SpecEnabled = cfg.Bind("24 - Especializacao", "Enabled", true, "Pontos de especializacao: 1 a cada SpecLevelsPerPoint levels, gastos em skills vanilla (espadas, arcos, bloqueio, magia...).");
            // One point per this many levels. At MaxLevel 70 and 5 levels per point, a capped
            // character has 14 points.
            SpecLevelsPerPoint = cfg.Bind("24 - Especializacao", "LevelsPerPoint", 5, "Um ponto de especializacao a cada N levels (level 60 = 12 pontos).");
            // Skill levels added per point. The description caps the total skill at 100, so 14
            // points at 10 cannot all count on one skill that is already trained.
            SpecSkillPerPoint = cfg.Bind("24 - Especializacao", "SkillPerPoint", 10f, "Quanto cada ponto soma ao nivel da skill (teto 100, por cima do treinado).");
            // Master switch for parties.
            GroupEnabled = cfg.Bind("23 - Grupo", "Enabled", true, "Grupo (party): convite pelo painel PERSONAGEM, XP compartilhado e HUD com a vida dos membros.");
            // Upper member count for a party.
            GroupMaxSize = cfg.Bind("23 - Grupo", "MaxSize", 6, "Tamanho maximo do grupo.");
            // Metres within which an invite can be sent.
            GroupInviteRange = cfg.Bind("23 - Grupo", "InviteRange", 50f, "Distancia maxima (m) para convidar alguem.");
            // Fraction of kill XP for a member who did not hit. 1 gives full XP, and 0.5 gives
            // half.
            GroupXpShare = cfg.Bind("23 - Grupo", "XpShare", 1f, "Fracao do XP do abate que um membro que NAO bateu recebe, se estiver a ate XpNearbyRadius. 1 = integral; 0.5 = metade.");
            // Toggles the party health list on the HUD.
            GroupHudEnabled = cfg.Bind("23 - Grupo", "Hud", true, "Mostra os membros com vida no HUD.");
            // Horizontal pixel position at 1080p.
            GroupHudOffsetX = cfg.Bind("23 - Grupo", "HudOffsetX", 20f, "Posicao X do HUD do grupo (px em 1080p).");
            // Vertical pixel position at 1080p.
            GroupHudOffsetY = cfg.Bind("23 - Grupo", "HudOffsetY", 120f, "Posicao Y do HUD do grupo (px em 1080p), abaixo das barras.");

            // Minutes for a full bar to empty. With HungerMax 100, that is about 3.3 satiety lost
            // per minute.
            HungerDrainMinutes = cfg.Bind("8 - Fome", "DrainMinutes", 30f, "Minutos para ir de saciedade cheia a zero.");
            // Satiety gained per second of the food's burn time. A food with an 1,800 s burn time
            // gives 90.
            SatietyPerBurnSecond = cfg.Bind("8 - Fome", "SatietyPerBurnSecond", 0.05f, "Saciedade ganha por segundo de m_foodBurnTime da comida. Comida melhor dura mais, logo enche mais.");
            // Below 60 satiety the Hungry state applies. With StarvingThreshold at 30, Hungry
            // covers 30 to 60.
            HungryThreshold = cfg.Bind("8 - Fome", "HungryThreshold", 60f, "Abaixo desta saciedade entra o estado Com Fome.");
            // Below 30 satiety the Starving state applies. It must stay below HungryThreshold for
            // the two bands to stack in order.
            StarvingThreshold = cfg.Bind("8 - Fome", "StarvingThreshold", 30f, "Abaixo desta saciedade entra o estado Faminto.");
            // Health regen multiplier while Hungry. With HealthRegenMinSatiety also at 60 by
            // default, health regen is already gated off below 60.
            HungryHealthRegenMult = cfg.Bind("8 - Fome", "HungryHealthRegen", 0.5f, "Multiplicador de regeneracao de vida no estado Com Fome.");
            // 0.8 keeps 80% of stamina regen while Hungry.
            HungryStaminaRegenMult = cfg.Bind("8 - Fome", "HungryStaminaRegen", 0.8f, "Multiplicador de regeneracao de stamina no estado Com Fome.");
            // 0 stops health regen entirely while Starving.
            StarvingHealthRegenMult = cfg.Bind("8 - Fome", "StarvingHealthRegen", 0f, "Multiplicador de regeneracao de vida no estado Faminto.");
            // 0.5 halves stamina regen while Starving.
            StarvingStaminaRegenMult = cfg.Bind("8 - Fome", "StarvingStaminaRegen", 0.5f, "Multiplicador de regeneracao de stamina no estado Faminto.");
            // 0.5 halves eitr regen while Starving. It has no Hungry counterpart.
            StarvingEitrRegenMult = cfg.Bind("8 - Fome", "StarvingEitrRegen", 0.5f, "Multiplicador de regeneracao de eitr no estado Faminto.");
            // At or above 90 satiety the Well Fed bonus applies, well above the Hungry line at 60.
            WellFedThreshold = cfg.Bind("8 - Fome", "WellFedThreshold", 90f, "Saciedade a partir da qual o estado Bem Alimentado da bonus de regeneracao.");
            // 1.1 gives 10% faster health and stamina regen while Well Fed.
            WellFedRegenMult = cfg.Bind("8 - Fome", "WellFedRegen", 1.1f, "Multiplicador de regeneracao de vida e stamina no estado Bem Alimentado.");
            // Damage per tick at zero satiety.
            StarvationDamage = cfg.Bind("8 - Fome", "StarvationDamage", 1f, "Dano por tick com a saciedade zerada.");
            // Seconds between ticks. 1 damage every 5 s is 12 damage per minute.
            StarvationDamageInterval = cfg.Bind("8 - Fome", "StarvationDamageInterval", 5f, "Segundos entre ticks de dano de inanicao.");
            // When false, starvation damage is described as unable to finish the character.
            StarvationCanKill = cfg.Bind("8 - Fome", "CanKill", true, "Se a inanicao pode matar o personagem.");

            // Master switch for creatures dropping the gear they wore.
            EquipmentDropsEnabled = cfg.Bind("9 - Drop de equipamento", "Enabled", true, "Criaturas dropam o equipamento que estavam efetivamente usando.");
            // One shared chance rolled for each worn piece. A mob with 4 pieces drops one on
            // average at 0.25.
            GearDropChance = cfg.Bind("9 - Drop de equipamento", "GearDropChance", 0.25f, "Chance de a criatura (ou o bot de faccao) dropar CADA peca do que esta usando. Uma chance so para arma, escudo, armadura, ferramenta e municao -- antes eram cinco valores, e todos em 1.0, o que fazia todo mob abrir o inventario inteiro ao morrer.");
            // 0-1 chance that an ordinary creature drops coins at all.
            CoinDropChance = cfg.Bind("9 - Drop de equipamento", "CoinDropChance", 0.6f, "Chance de a criatura comum dropar moedas.");
            // Percentage of prefab base health, ignoring stars. 5% of a 600-health creature gives
            // 30 coins.
            CoinDropHealthPercent = cfg.Bind("9 - Drop de equipamento", "CoinDropHealthPercent", 5f, "Moedas dropadas, em porcentagem da VIDA BASE da criatura (a do prefab, sem o bonus de estrela). 5 = um javali de 10 de vida deixa 1 moeda; um troll de 600 deixa 30.");
            // Boss coins as a percentage of base health, with no chance roll. A 2,000-health boss
            // gives 200.
            BossCoinHealthPercent = cfg.Bind("9 - Drop de equipamento", "BossCoinHealthPercent", 10f, "Moedas de chefe de dungeon e chefe mundial, em porcentagem da vida base. Chefe dropa SEMPRE.");
            // Key "OuroSoFulingsEChefes". True limits coin drops to fulings and bosses.
            CoinsOnlyFulingsAndBosses = cfg.Bind("9 - Drop de equipamento", "OuroSoFulingsEChefes", true, "Mobs e bots nao largam mais ouro (nem o do Fenvelor, nem as moedas do jogo base do Troll e do Dverger): o loot deles e vendido no mercador. Fulings (lore: goblin -> ouro) e chefes continuam com ouro.");
            // Comma list of prefab name prefixes that count as fulings for coin drops.
            FulingPrefixes = cfg.Bind("9 - Drop de equipamento", "PrefixosFuling", "Goblin", "Prefixos de prefab que contam como fuling para o ouro (separados por virgula).");
            // When true, starred creatures drop several copies of their gear.
            DropsScaleWithStars = cfg.Bind("9 - Drop de equipamento", "ScaleWithStars", false, "Criaturas com estrela dropam multiplas copias do equipamento.");
            // True leaves bosses with their original drop table only.
            ExcludeBossesFromEquipDrops = cfg.Bind("9 - Drop de equipamento", "ExcludeBosses", true, "Bosses ficam de fora desta regra e mantem apenas a drop table original.");
            // Comma list of item prefabs that never drop. The empty default blocks nothing.
            EquipDropPrefabBlacklist = cfg.Bind("9 - Drop de equipamento", "PrefabBlacklist", "", "Nomes de prefab de item que nunca devem dropar, separados por virgula.");
            // Comma list of creature=Target entries, where several targets are joined by '|' and
            // each target can carry a '*' weight. In "skeleton_sword=SwordBronze*70|Club*30",
            // bronze is the 70-weight pick. Internal items without an entry are skipped.
            CreatureItemRemap = cfg.Bind("9 - Drop de equipamento", "CreatureItemRemap", "skeleton_sword=SwordBronze*70|Club*30,skeleton_sword2=SwordBronze*70|Club*30,skeleton_mace=MaceBronze*70|Club*30,skeleton_bow=BowFineWood*70|Bow*30,skeleton_bow2=BowFineWood*70|Bow*30,draugr_sword=SwordIron*70|SwordBronze*30,draugr_axe=AxeIron*60|AxeBronze*30|AxeStone*10,draugr_bow=BowHuntsman*70|BowFineWood*30,GoblinSword=SwordBlackmetal*70|SwordIron*30,GoblinClub=MaceNeedle*70|MaceIron*30,GoblinSpear=SpearWolfFang*70|SpearElderbark*30,GoblinTorch=Torch,DvergerArbalest=CrossbowArbalest,DvergerStaffFire=StaffFireball,DvergerStaffIce=StaffIceShards,GoblinShield=ShieldBlackmetal,GoblinShoulders=ArmorPaddedCuirass,GoblinLoin=ArmorPaddedGreaves,GoblinHelmet=HelmetPadded,GoblinBrute_Attack=AtgeirBlackmetal*70|SledgeIron*30,GoblinShaman_attack_poke=StaffFireball,Fenring_attack_claw=FistFenrirClaw,Fenring_attack_fireclaw=FistFenrirClaw,Fenring_attack_iceclaw=FistFenrirClaw,DvergerStaffHeal=StaffShield,DvergerStaffNova=StaffIceShards,DvergerSuitArbalest=ArmorCarapaceChest,DvergerSuitFire=ArmorMageChest,DvergerSuitIce=ArmorMageChest,DvergerSuitSupport=ArmorMageChest,charred_greatsword_swing=THSwordSlayer,charred_bow=BowAshlands,charred_magestaff_fire=StaffClusterbomb,Charred_Helmet=HelmetFlametal,Charred_Breastplate=ArmorFlametalChest,skeleton_mace_DeepNorth=MaceGold,GoblinClubDeepNorth=MaceGold,GoblinSwordDeepNorth=SwordGold,GoblinSpearDeepNorth=SpearGold,GoblinTorchDeepNorth=SwordGold,DvergerArbalest_shootDeepNorth=CrossbowGold,Dverger_meleeDeepNorth=KnifeGold,DvergerStaffIce_icebolt=StaffFrostOrbs,Axe1h_JotunWarrior=AxeGold,Axe2h_JotunWarrior=BattleaxeGold,Sword2h_JotunWarrior=THSwordGold,JotunWarriorSword2h=THSwordGold", "Armas internas de criatura nao sao itens de jogador (sem ZNetView), entao nao podem cair no chao. Este mapa traduz 'prefab_da_criatura=PrefabDoJogador'. Itens internos sem entrada sao ignorados. Nomes de criatura vem do mmo_dumpequip; nomes de item de jogador podem ser conferidos com mmo_dumpitems. O proprio mmo_dumpequip marca '(remap invalido!)' quando o alvo nao existe.");
            // Logs each skipped internal item once. Off by default.
            LogSkippedInternalItems = cfg.Bind("9 - Drop de equipamento", "LogSkippedInternalItems", false, "Depuracao: loga uma vez cada item interno de criatura ignorado por falta de remap.");
            // Added per star to the first remap target's chance. A 2-star skeleton gets 0.7 + 2 ×
            // 0.15 = 1.0, so it drops the bronze sword.
            RemapStarBias = cfg.Bind("9 - Drop de equipamento", "RemapStarBias", 0.15f, "Quanto cada estrela da criatura soma a chance do PRIMEIRO alvo do remap (o tier mais alto da linha). 0.15: esqueleto 2* dropa sempre bronze.");
            // True skips networked creature items that have no recipe, unless CreatureItemRemap
            // maps them to a player item.
            DropOnlyPlayerItems = cfg.Bind("9 - Drop de equipamento", "DropOnlyPlayerItems", true, "So dropa itens que o jogador consegue usar (com receita, do mod ou vendido por mercador vanilla). Item de criatura com rede mas sem receita (GoblinArmor, GoblinShield...) e ignorado, a menos que tenha um de-para em CreatureItemRemap.");

            // KeyCode.None leaves the shortcut unset, so no key opens the panel until a player
            // assigns one.
            OpenPanelKey = cfg.Bind("10 - Interface", "PainelAtalho", new KeyboardShortcut(KeyCode.None), "Tecla que abre o painel de atributos. VAZIO por padrao: o P ficava preso ao painel e atrapalhava o resto do jogo. Defina uma tecla aqui se quiser o atalho de volta.");
            // Toggles the satiety bar on the HUD.
            ShowHungerBar = cfg.Bind("10 - Interface", "ShowHungerBar", true, "Desenha a barra de saciedade no HUD, no estilo da barra de stamina do jogo.");
            // Toggles the XP bar on the HUD.
            ShowXpBar = cfg.Bind("10 - Interface", "ShowXpBar", true, "Desenha a barra de XP no HUD.");
            // Toggles the corner message shown for XP gained from kills.
            ShowXpGainMessages = cfg.Bind("10 - Interface", "ShowXpGainMessages", true, "Mostra o XP ganho no canto da tela ao matar criaturas.");
            // Horizontal pixel offset relative to the stamina bar.
            HungerBarOffsetX = cfg.Bind("10 - Interface", "HungerBarOffsetX", 0f, "Deslocamento horizontal da barra de saciedade em relacao a barra de stamina.");
            // Vertical pixel offset relative to the stamina bar, where positive moves the bar up.
            HungerBarOffsetY = cfg.Bind("10 - Interface", "HungerBarOffsetY", 42f, "Deslocamento vertical da barra de saciedade em relacao a barra de stamina. Positivo = acima.");
            // Pixel width of the satiety bar.
            HungerBarWidth = cfg.Bind("10 - Interface", "HungerBarWidth", 160f, "Largura da barra de saciedade em pixels.");
            // Horizontal pixel offset, where 0 is centred.
            XpBarOffsetX = cfg.Bind("10 - Interface", "XpBarOffsetX", 0f, "Deslocamento horizontal da barra de XP (0 = centro).");
            // Pixels up from the bottom of the screen.
            XpBarOffsetY = cfg.Bind("10 - Interface", "XpBarOffsetY", 82f, "Altura da barra de XP a partir da base da tela. Fica entre a barra de dicas e a de stamina.");
            // Pixel width of the XP bar.
            XpBarWidth = cfg.Bind("10 - Interface", "XpBarWidth", 440f, "Largura da barra de XP em pixels.");
            // True uses the Unity UI window, and false the older IMGUI panel.
            UnityUiPanel = cfg.Bind("10 - Interface", "UnityUiPanel", true, "Painel PERSONAGEM como janela do proprio jogo (Unity UI, tema do Valheim). Desligado: painel antigo (IMGUI).");
            // When true the panel appears with the inventory. OpenPanelKey still works outside the
            // inventory.
            PanelOpensWithInventory = cfg.Bind("10 - Interface", "PanelOpensWithInventory", false, "O painel de atributos aparece junto com o inventario, no espaco central. A tecla OpenPanelKey continua funcionando fora do inventario.");

            // Off by default, so Conditioning only raises carry weight and the grid keeps the
            // game's size.
            SlotsEnabled = cfg.Bind("13 - Slots por peso", "Enabled", false, "Linhas extras de mochila conforme o peso maximo. DESLIGADO: Condicionamento da apenas capacidade de peso, e o inventario fica no tamanho do jogo base.");
            // Kilograms above 300 per extra row of 8 slots. A 492 kg limit gives (492 − 300) / 96
            // = 2 rows.
            SlotsKgPerRow = cfg.Bind("13 - Slots por peso", "KgPerRow", 96f, "Quilos acima de 300 para ganhar uma linha (8 slots). 96 kg = 12 kg por slot.");
            // Total row cap, counting the 4 vanilla rows. The 2 rows from the example above give
            // 6, still under 8.
            SlotsMaxRows = cfg.Bind("13 - Slots por peso", "MaxRows", 8, "Total maximo de linhas do inventario (vanilla = 4). O grid rola quando passa do painel.");

            // Spawns the start-area merchant.
            MerchantEnabled = cfg.Bind("14 - Mercador", "Enabled", true, "Spawna um mercador ao lado das pedras iniciais (StartTemple) que vende todos os itens por moedas.");
            // Trader prefab used for the merchant.
            MerchantPrefab = cfg.Bind("14 - Mercador", "Prefab", "Haldor", "Prefab de Trader usado como mercador.");
            // Display name of the merchant.
            MerchantName = cfg.Bind("14 - Mercador", "Name", "Mercador", "Nome exibido do mercador.");
            // Metres along X from the start temple's centre. The default 9 puts the merchant
            // beside it.
            MerchantOffsetX = cfg.Bind("14 - Mercador", "OffsetX", 9f, "Deslocamento em X a partir do centro do StartTemple.");
            // Metres along Z from the start temple's centre. Default 0.
            MerchantOffsetZ = cfg.Bind("14 - Mercador", "OffsetZ", 0f, "Deslocamento em Z a partir do centro do StartTemple.");
            // Scales raw-material prices, and the description says the change carries through
            // recipe chains.
            MerchantPriceMultiplier = cfg.Bind("14 - Mercador", "PriceMultiplier", 1f, "Multiplicador global aplicado as materias-primas (propaga pela cadeia de receitas).");
            // Comma list of prefab=tier:gold, for example "SwordBronze=2:1200" is a tier 2 item at
            // 1,200 per unit. Per the description, an item missing from this table is sold by no
            // merchant, and lot sizes multiply the unit price afterwards.
            MerchantPriceTable = cfg.Bind("14 - Mercador", "PriceTable", "Club=1:100,KnifeFlint=1:150,SpearFlint=1:180,Bow=1:200,ArmorLeatherChest=1:250,ArmorLeatherLegs=1:250,HelmetLeather=1:200,CapeDeerHide=1:300,Hammer=1:50,Hoe=1:150,PickaxeAntler=1:500,Torch=1:10,ArrowWood=1:2,ArrowFlint=1:5,ArrowFire=1:10,CookedMeat=1:25,CookedDeerMeat=1:30,NeckTailGrilled=1:20,Raspberry=1:5,Mushroom=1:5,Honey=1:15,TrophyBoar=1:50,TrophyDeer=1:50,TrophyNeck=1:30,TrophyEikthyr=1:500,SwordBronze=2:1200,MaceBronze=2:1100,AxeBronze=2:900,AtgeirBronze=2:1400,SpearBronze=2:900,KnifeCopper=2:800,BowFineWood=2:1000,ArmorBronzeChest=2:1500,ArmorBronzeLegs=2:1400,HelmetBronze=2:1200,CapeTrollHide=2:1500,PickaxeBronze=2:1000,ArrowBronze=2:15,MeadHealthMinor=2:100,MeadFrostResist=2:100,MeadPoisonResist=2:150,CarrotSoup=2:50,QueensJam=2:100,Sausages=2:100,TrophyForestTroll=2:300,TrophyGreydwarf=2:100,TrophyGreydwarfBrute=2:250,TrophyGreydwarfShaman=2:250,TrophyTheElder=2:2000,SwordIron=3:3500,MaceIron=3:3300,AxeIron=3:3000,AtgeirIron=3:4000,Battleaxe=3:4500,SpearElderbark=3:3000,BowHuntsman=3:4000,ArmorIronChest=3:4500,ArmorIronLegs=3:4000,HelmetIron=3:3500,HelmetRoot=3:3500,ArmorRootChest=3:4000,ArmorRootLegs=3:3500,ArrowIron=3:30,ArrowObsidian=3:35,MeadHealthMedium=3:250,TurnipStew=3:120,TrophyDraugr=3:200,TrophyDraugrElite=3:500,TrophyLeech=3:250,TrophyWraith=3:500,TrophyAbomination=3:1500,TrophyBonemass=3:5000,SwordSilver=4:7000,MaceSilver=4:12000,SpearWolfFang=4:6000,BowDraugrFang=4:8000,FistFenrirClaw=4:8000,ArmorWolfChest=4:7000,ArmorWolfLegs=4:6500,HelmetDrake=4:6000,CapeWolf=4:7500,ArmorFenringChest=4:8000,ArmorFenringLegs=4:7500,HelmetFenring=4:7000,ArrowSilver=4:50,ArrowFrost=4:70,Wishbone=4:5000,OnionSoup=4:150,CookedWolfMeat=4:150,TrophyWolf=4:400,TrophyHatchling=4:500,TrophyFenring=4:700,TrophySGolem=4:1000,TrophyDragonQueen=4:10000,SwordBlackmetal=5:14000,AxeBlackMetal=5:12000,AtgeirBlackmetal=5:16000,KnifeBlackMetal=5:11000,MaceNeedle=5:17000,ArmorPaddedCuirass=5:13000,ArmorPaddedGreaves=5:12000,HelmetPadded=5:11000,CapeLox=5:12000,ArrowNeedle=5:120,FishWraps=5:400,CookedLoxMeat=5:250,SerpentMeatCooked=5:350,TrophyGoblin=5:500,TrophyGoblinBrute=5:1000,TrophyGoblinShaman=5:800,TrophyDeathsquito=5:500,TrophyGrowth=5:800,TrophyLox=5:1000,TrophyGoblinKing=5:20000,SwordMistwalker=6:35000,SledgeDemolisher=6:40000,CrossbowArbalest=6:35000,SpearCarapace=6:22000,AxeJotunBane=6:30000,ArmorCarapaceChest=6:27000,ArmorCarapaceLegs=6:25000,HelmetCarapace=6:23000,ArmorMageChest=6:30000,ArmorMageLegs=6:30000,CapeFeather=6:35000,StaffFireball=6:25000,StaffIceShards=6:30000,StaffShield=6:30000,StaffSkeleton=6:35000,Demister=6:3000,ArrowCarapace=6:150,BoltCarapace=6:150,TrophySeeker=6:1000,TrophySeekerBrute=6:1500,TrophyGjall=6:3000,TrophyTick=6:1000,TrophySeekerQueen=6:35000,SwordNiedhogg=7:45000,THSwordSlayer=7:50000,StaffLightning=7:40000,AtgeirHimminAfl=7:45000,THSwordKrom=7:50000,AxeBerzerkr=7:42000,BowAshlands=7:45000,BowAshlandsBlood=7:45000,BowAshlandsStorm=7:50000,BowAshlandsRoot=7:45000,CrossbowRipper=7:45000,CrossbowRipperLightning=7:55000,CrossbowRipperNature=7:45000,CrossbowRipperBlood=7:45000,ArmorFlametalChest=7:40000,ArmorFlametalLegs=7:40000,HelmetFlametal=7:40000,ArmorAshlandsMediumChest=7:38000,ArmorAshlandsMediumlegs=7:38000,HelmetAshlandsMediumHood=7:38000,ArmorMageChest_Ashlands=7:40000,ArmorMageLegs_Ashlands=7:40000,HelmetMage_Ashlands=7:40000,CapeAsh=7:35000,ArrowCharred=7:180,BoltCharred=7:220,TrophyAsksvin=7:2000,TrophyMorgen=7:3000,TrophyFallenValkyrie=7:4000,TrophyVolture=7:2000,TrophyFader=7:50000,SwordGold=8:45000,THSwordGold=8:55000,AtgeirGold=8:48000,MaceGold=8:45000,SledgeGold=8:55000,AxeGold=8:42000,BattleaxeGold=8:52000,SpearGold=8:40000,KnifeGold=8:38000,FistGold=8:45000,BowGold=8:48000,CrossbowGold=8:52000,SwordGold_FrostFire=8:85000,THSwordGold_FrostFire=8:100000,AtgeirGold_FrostFire=8:90000,MaceGold_FrostFire=8:85000,SledgeGold_FrostFire=8:100000,AxeGold_FrostFire=8:80000,BattleaxeGold_FrostFire=8:95000,SpearGold_FrostFire=8:75000,KnifeGold_FrostFire=8:70000,FistGold_FrostFire=8:85000,BowGold_FrostFire=8:90000,CrossbowGold_FrostFire=8:100000,SwordGold_BloodLightning=8:100000,THSwordGold_BloodLightning=8:120000,AtgeirGold_BloodLightning=8:110000,MaceGold_BloodLightning=8:100000,SledgeGold_BloodLightning=8:120000,AxeGold_BloodLightning=8:95000,BattleaxeGold_BloodLightning=8:115000,SpearGold_BloodLightning=8:90000,KnifeGold_BloodLightning=8:85000,FistGold_BloodLightning=8:100000,BowGold_BloodLightning=8:110000,CrossbowGold_BloodLightning=8:120000,StaffOrbofAhri=8:75000,StaffSpiritCaller=8:90000,StaffFrostOrbs=8:110000,StaffThunderBlood=8:140000,ArmorDeepNorthHeavyChest=8:55000,ArmorDeepNorthHeavylegs=8:60000,HelmetDNHeavy=8:50000,ArmorDeepNorthMediumChest=8:50000,ArmorDeepNorthMediumlegs=8:50000,HelmetDNMediumHood=8:42000,ArmorDeepNorthMageChest=8:48000,ArmorDeepNorthMagelegs=8:48000,HelmetDNMage=8:40000,CapeDeepNorth=8:30000,CapeDeepNorthMage=8:42000,HelmetCrownofValheim=8:60000,HelmetRootCrown=8:100000,Shovel=8:8000,GrapplingHook=8:15000,ArrowBloodGold=8:150,BoltBloodGold=8:180,KnifeChitin=3:2800,KnifeSilver=4:5000,AxeStone=1:100,AxeFlint=1:200,FishingRod=1:350,Cultivator=2:800,SledgeStagbreaker=2:1300,PickaxeIron=3:3300,SledgeIron=3:4200,Scythe=4:5000,PickaxeBlackMetal=5:13300,TorchMist=6:300", "O CATALOGO do mercador, no formato prefab=tier:ouro, separado por virgula. A tabela E a lista: item que nao esta aqui nao e vendido por ninguem. O tier diz de qual mercador ele e (1 Prados, 2 Floresta Negra, 3 Pantano, 4 Montanha, 5 Planicies, 6 Nevoa, 7 Cinzas, 8 Norte Profundo) e o ouro e o preco de UMA unidade -- lote de flecha ou comida multiplica depois. Itens do mod (pocao, mapa, pedra, cajado) ficam fora daqui: eles sao vendidos em toda cidade, com preco proprio.");
            // Flat price for each starter staff, outside the catalogue.
            GauntletPrice = cfg.Bind("14 - Mercador", "GauntletPrice", 500, "Preco fixo de cada Cajado do Iniciante, qualquer um dos quatro.");
            // Price of a typical tier 1 weapon. The whole curve scales from this anchor.
            MerchantCurveTier1Anchor = cfg.Bind("14 - Mercador", "CurveTier1Anchor", 100f, "Preco de uma ARMA tipica do tier 1. Toda a tabela sai daqui: as outras classes por peso (CurveClassWeights) e os outros biomas por CurveTierRatio.");
            // Ratio per tier, so tier t sits at 100 × 1.75^(t−1). Tier 3 comes to about 306, and
            // tier 8 to 100 × 50.26 ≈ 5,026.
            MerchantCurveTierRatio = cfg.Bind("14 - Mercador", "CurveTierRatio", 1.75f, "Quanto o preco tipico multiplica por bioma. 1.75 da 100, 175, 306, 536, 938, 1641, 2872, 5026 do tier 1 ao 8 -- a faixa da propria loja do Haldor, que no jogo base vende de 100 a 1500.");
            // Power applied to an item's cost ratio against its peers. At 0.5, an item 10 times
            // costlier lands near √10 ≈ 3.16 times the anchor.
            MerchantCurveCompression = cfg.Bind("14 - Mercador", "CurveCompression", 0.5f, "Compressao da diferenca interna do grupo. 0.5 (raiz quadrada): um item 10x mais caro de produzir que os pares fica ~3x mais caro. 1 = proporcional, 0 = todos iguais a ancora.");
            // Floor of that shape, as a fraction of the group anchor.
            MerchantCurveShapeMin = cfg.Bind("14 - Mercador", "CurveShapeMin", 0.35f, "Piso da forma: nenhum item custa menos que esta fracao da ancora do seu grupo. Impede que uma receita barata venda poder de bioma avancado por trocado.");
            // Ceiling of that shape. The 3.16 of the example above would be held to 3.
            MerchantCurveShapeMax = cfg.Bind("14 - Mercador", "CurveShapeMax", 3f, "Teto da forma: nenhum item custa mais que este multiplo da ancora do seu grupo.");
            // Comma list of Class=weight applied to the tier anchor per unit. Armor at tier 2
            // comes to 175 × 0.8 = 140.
            MerchantCurveClassWeights = cfg.Bind("14 - Mercador", "CurveClassWeights", "Arma=1,Arco=1,Escudo=0.75,Armadura=0.8,Utilidade=1,Ferramenta=0.6,Consumivel=0.1,Municao=0.02,Material=0.035,Trofeu=0.2,Outro=0.3", "Peso de cada classe sobre a ancora do tier, em preco POR UNIDADE. Municao e material sao vendidos em lote, entao o peso e baixo de proposito: o lote multiplica depois.");
            // Multiplies the summed input cost of a recipe.
            MerchantCraftMarkup = cfg.Bind("14 - Mercador", "CraftMarkup", 1.15f, "Multiplicador sobre a soma dos insumos de uma receita (tempo de craft).");
            // Flat fee added for each crafted item.
            MerchantCraftBaseFee = cfg.Bind("14 - Mercador", "CraftBaseFee", 5f, "Taxa fixa por item craftado.");
            // Fee for each required station level above 1. Level 3 adds 2 × 5 = 10.
            MerchantStationLevelFee = cfg.Bind("14 - Mercador", "StationLevelFee", 5f, "Taxa extra por nivel de estacao exigido acima de 1.");
            // Multiplier for furnace and blast furnace conversions, on top of fuel.
            MerchantConversionMarkup = cfg.Bind("14 - Mercador", "ConversionMarkup", 1.3f, "Multiplicador em conversoes de fornalha/alto-forno (alem do combustivel).");
            // Creature drops are priced at health^0.6. For 600 health that is e^(0.6 × ln 600) ≈
            // 46.
            MerchantCreatureDropExponent = cfg.Bind("14 - Mercador", "CreatureDropExponent", 0.6f, "Preco de drop de criatura = vida^expoente. 0.6: javali 10->4, greydwarf 40->9, troll 600->46, lox 1000->63.");
            // Trophies are priced at 3 times the creature's common drop, so the 46 above becomes
            // about 139.
            MerchantTrophyMultiplier = cfg.Bind("14 - Mercador", "TrophyMultiplier", 3f, "Trofeus custam este multiplo do drop comum da criatura.");
            // Fallback price for gathered items with no explicit price.
            MerchantGatheredBase = cfg.Bind("14 - Mercador", "GatheredBase", 3f, "Preco de itens coletados (Pickable, arvores, destrutiveis) sem preco explicito.");
            // Fallback price for mined items with no explicit price.
            MerchantMinedBase = cfg.Bind("14 - Mercador", "MinedBase", 8f, "Preco de itens minerados sem preco explicito.");
            // Fallback price for items of unknown origin.
            MerchantUnknownBase = cfg.Bind("14 - Mercador", "UnknownBase", 25f, "Preco de itens sem origem conhecida. Aparecem marcados no mmo_dumpprices.");
            // Lot size for materials. At a unit price of 2, a lot costs 20.
            MerchantMaterialStack = cfg.Bind("14 - Mercador", "MaterialStack", 10, "Materiais sao vendidos em lotes deste tamanho.");
            // Lot size for ammo, limited by the item's own stack size.
            MerchantAmmoStack = cfg.Bind("14 - Mercador", "AmmoStack", 100, "Flechas, virotes e projeteis sao vendidos em lotes deste tamanho (limitado a pilha do item).");
            // Lot size for food and potions.
            MerchantConsumableStack = cfg.Bind("14 - Mercador", "ConsumableStack", 5, "Comidas e pocoes sao vendidas em lotes deste tamanho.");
            // True keeps quest items (m_questItem) out of the catalogue.
            MerchantExcludeQuestItems = cfg.Bind("14 - Mercador", "ExcludeQuestItems", true, "Nao vende itens de missao (m_questItem).");
            // Comma list. A bare entry such as "Coins" matches any name containing it, while
            // "=Flametal" matches only that exact name and so leaves FlametalNew for sale.
            MerchantExcludePattern = cfg.Bind("14 - Mercador", "ExcludePattern", "Cheat,Coins,PlayerUnarmed,CapeTest,ShieldKnight,ShieldIronSquare,_shoot,TurretBoltBone,TrophyDraugrFem,TrophyForestTroll,HildirKey,DvergrKeyFragment,VegvisirShard,Chest_hildir,=AtgeirWood,=AxeWood,=BattleaxeWood,=KnifeWood,=MaceWood,=SledgeWood,=SpearWood,=THSwordWood,=PickaxeStone,=Flametal,=FlametalOre,=SwordIronFire,=DvergerArbalest,Pot_Shard", "Itens que nunca sao vendidos, separados por virgula. Sem '=' compara trecho do nome; com '=' exige nome exato (ex.: '=Flametal' exclui o item legado sem excluir FlametalNew). Padrao: itens de dev e chaves de missao.");
            // Comma list of prefab=coins for raw materials. Names absent from the running build
            // are ignored.
            MerchantBasePrices = cfg.Bind("14 - Mercador", "BasePrices", "Wood=2,Stone=1,Resin=2,Flint=2,Feathers=3,LeatherScraps=3,DeerHide=4,BoneFragments=3,Honey=4,Raspberry=2,Blueberries=2,Mushroom=2,MushroomYellow=4,MushroomBlue=6,Cloudberry=6,Dandelion=2,Thistle=4,Carrot=3,Turnip=4,Onion=5,Barley=8,Flax=8,CarrotSeeds=2,TurnipSeeds=3,OnionSeeds=4,FineWood=4,RoundLog=4,ElderBark=8,YggdrasilWood=12,Blackwood=16,CopperOre=6,TinOre=6,IronScrap=15,SilverOre=40,BlackMetalScrap=60,FlametalOreNew=120,Coal=3,Tar=15,Sap=20,Guck=8,Chitin=20,Crystal=25,Obsidian=12,BlackMarble=8,Grausten=10,TrollHide=12,WolfPelt=30,LoxPelt=45,Bloodbag=10,Entrails=10,Ooze=12,FreezeGland=25,WolfFang=25,Needle=40,ScaleHide=45,Carapace=55,Mandible=50,RoyalJelly=60,Softtissue=25,MushroomMagecap=30,MushroomJotunPuffs=30,JuteRed=20,JuteBlue=45,CharredBone=70,MoltenCore=140,CelestialFeather=150,Bonemawtooth=120,Amber=10,AmberPearl=40,Ruby=60,SilverNecklace=90,Coins=1,BronzeScrap=20,IronOre=15,DragonEgg=300,ChickenEgg=60,AsksvinEgg=150,Fish1=10,Fish2=15,Fish3=20,Fish4_cave=25,Fish5=30,Fish6=35,Fish7=40,Fish8=45,Fish9=50,Fish10=55,Fish11=60,Fish12=80,FeastMeadows=60,FeastBlackforest=90,FeastSwamps=130,FeastMountains=170,FeastPlains=220,FeastOceans=250,FeastMistlands=300,FeastAshlands=400,HelmetMidsummerCrown=50,HelmetPointyHat=50,TorchMist=40,AxeHead1=25,AxeHead2=25,BonemawSerpentScale=80,FishAnglerRaw=60,Larva=15,WolfClaw=30,GoldOre=200,FrostCore=180,Frostwood=25,Ice=15,OozeMork=20,SealBlubber=40,FrozenFuel=60,FeastDeepNorth=500", "Precos de materias-primas (prefab=moedas). Tudo o que deriva delas via receita e calculado automaticamente. Nomes nao existentes nesta build sao ignorados.");
            // Comma list of prefab=coins that beats every computed price. Empty by default.
            MerchantPriceOverrides = cfg.Bind("14 - Mercador", "PriceOverrides", "", "Preco final forcado por item (prefab=moedas). Ganha de qualquer calculo.");
            // Enables the sell panel that lets the merchant buy from the backpack.
            MerchantBuysItems = cfg.Bind("14 - Mercador", "BuysItems", true, "O mercador compra qualquer item da mochila (painel VENDER ao lado da loja).");
            // Fraction paid for any item. An item valued at 1,200 sells for 240.
            MerchantBuyRatio = cfg.Bind("14 - Mercador", "BuyRatio", 0.2f, "Fracao do valor do item que o mercador paga, para TODO item. 0.2 = 20 por cento. Vale tambem para joia e para item do bioma do proprio mercador: as duas excecoes que existiam aqui sairam em 18/09.");
            // Comma list of prefab=coins paid per unit in place of BuyRatio. It also makes listed
            // raw materials sellable.
            MerchantSellPrices = cfg.Bind("14 - Mercador", "PrecosVenda", "RawMeat=3,LeatherScraps=3,DeerMeat=5,DeerHide=5,TrophyDeer=75,NeckTail=8,TrophyNeck=100,GreydwarfEye=8,TrophyBoar=50,TrophyEikthyr=500,Resin=2,Wood=1,TrophyGreydwarf=40,TrophyGreydwarfBrute=100,TrophyGreydwarfShaman=150,BoneFragments=8,TrollHide=40,TrophyFrostTroll=300,SurtlingCore=75,BjornMeat=25,BjornHide=35,BjornPaw=50,TrophyBjorn=250,TrophyGhost=300,TrophySkeletonPoison=350,TrophyTheElder=2000,Entrails=20,Bloodbag=25,Ooze=30,Chain=80,ElderBark=15,Root=60,Guck=50,Coal=5,TrophyDraugr=300,TrophyDraugrElite=500,TrophyLeech=200,TrophyBlob=250,TrophyWraith=600,TrophyAbomination=1000,TrophyKvastur=1200,TrophyBonemass=5000,WolfMeat=40,WolfPelt=75,WolfFang=100,TrophyWolf=500,FreezeGland=80,TrophyHatchling=600,Crystal=100,TrophySGolem=1000,WolfClaw=150,WolfHairBundle=200,JuteRed=250,TrophyFenring=750,TrophyUlv=900,TrophyCultist=1500,TrophyCultist_Hildir=2000,TrophyDragonQueen=10000,BlackMetalScrap=120,LoxMeat=100,LoxPelt=150,TrophyLox=800,Needle=100,TrophyDeathsquito=500,Tar=120,Cloudberry=30,Barley=25,Flax=30,ScaleHide=250,TrophyGoblin=600,TrophyGoblinBrute=1000,TrophyGoblinShaman=1200,TrophyGrowth=600,TrophyHare=400,TrophyGoblinBruteBrosBrute=1500,TrophyBjornUndead=1500,TrophyGoblinBruteBrosShaman=1500,TrophyGoblinKing=20000,BugMeat=150,Carapace=350,Mandible=500,GiantBloodSack=200,Bilebag=600,RoyalJelly=500,Softtissue=300,BlackCore=1500,YggdrasilWood=100,Sap=150,HareMeat=120,TrophyDvergr=1000,TrophySeeker=1200,TrophySeekerBrute=1800,TrophyTick=1000,TrophyGjall=3000,TrophySeekerQueen=35000,Blackwood=80,BoneMawSerpentMeat=300,AskHide=400,AskBladder=500,AsksvinMeat=350,MorgenHeart=1000,MorgenSinew=700,CelestialFeather=1500,VoltureEgg=800,VoltureMeat=250,GemstoneRed=1500,GemstoneBlue=1500,GemstoneGreen=1500,Grausten=100,Fiddleheadfern=100,Vineberry=150,MemorialCoal=1000,TrophyAsksvin=2000,TrophyBonemawSerpent=2500,TrophyMorgen=4000,TrophyVolture=3000,TrophyFallenValkyrie=5000,TrophyCharredMelee=3000,TrophyCharredArcher=3500,TrophyCharredMage=4000,TrophyFader=50000,SealBlubber=350,SealHide=450,MooseMeat=400,MooseHide=600,MooseSinew=700,ElakingHairBundle=800,MoleClaws=1000,BarkaBranch=1000,FrostCore=1500,NornThread=2500,Leatherstraps=500,TrophyBarka=3000,TrophySeal=2000,TrophyMoose=2500,TrophyElaking=3000,TrophyMole=4000,TrophyJotunWitch=5000,TrophyJotunWarrior=5000", "Quanto o mercador PAGA por unidade destes itens (prefab=moedas). Vale no lugar do BuyRatio, e o item fica vendavel mesmo sendo materia-prima. Item fora da lista segue o BuyRatio.");
            // Caps the buy price at this fraction of the shop's own price. TrophyEikthyr sells for
            // 500 and is listed at 500 here, so at most 400 is paid.
            MerchantSellCap = cfg.Bind("14 - Mercador", "TetoVendaSobrePrecoDaLoja", 0.8f, "Se o mercador tambem VENDE o item (ex.: trofeus), ele paga no maximo esta fracao do proprio preco -- sem isso, comprar e revender viraria ouro infinito.");
            // True limits the catalogue to crafted or processed items, leaving gathered goods out.
            MerchantOnlyCrafted = cfg.Bind("14 - Mercador", "OnlyCrafted", true, "O mercador vende so o que se CONSTROI ou se FORJA: item com receita de mesa/forja, e item que sai de fornalha, fogueira ou fermentador (barra de metal, comida cozida). Fica fora tudo o que o jogador coleta -- madeira, pedra, cogumelo, resina, pena, couro, trofeu, minerio bruto --, porque comprar coleta pronta tira o motivo de sair da cidade. A classificacao e lida do proprio jogo pelo motor de preco; use mmo_dumpprices para ver a origem de cada item.");
            // False by default, so Material-type items are not bought.
            MerchantBuysMaterials = cfg.Bind("14 - Mercador", "BuysMaterials", false, "Se o mercador compra itens do tipo Material (madeira, pedra, minerios, couros, lingotes). Desligado por padrao: coleta nao pode virar ouro infinito.");
            // Lets creature drops be sold even while BuysMaterials is off.
            MerchantBuysCreatureDrops = cfg.Bind("14 - Mercador", "BuysCreatureDrops", true, "O mercador compra DROPS DE CRIATURA (peles, carnes, nucleos de surtling, ossos...) mesmo com BuysMaterials desligado -- caca e dungeon viram renda; coleta (madeira/pedra/minerio) segue de fora.");
            // Extra never-buy patterns, with the same substring and '=' exact rules as
            // ExcludePattern.
            MerchantNoBuyPattern = cfg.Bind("14 - Mercador", "NoBuyPattern", "", "Itens adicionais que o mercador nunca compra (trecho do nome, ou '=Nome' exato), separados por virgula.");

            // Master switch for bosses in the deepest room of generated dungeons.
            DungeonBossesEnabled = cfg.Bind("16 - Dungeons", "Enabled", true, "Toda dungeon gerada recebe um boss na sala mais funda.");
            // Extends dungeon bosses to fuling villages and ash ruins.
            DungeonIncludeCamps = cfg.Bind("16 - Dungeons", "IncludeCamps", true, "Aldeias Fuling e ruinas das Cinzas (geradas pelo mesmo sistema) tambem recebem boss.");
            // Scales the per-tier target health. 1.5 turns 2,500 into 3,750.
            DungeonBossHpMultiplier = cfg.Bind("16 - Dungeons", "HpMultiplier", 1f, "Multiplicador sobre a vida alvo por tier (800 / 1600 / 2500 / 3500 / 4500 / 5500).");
            // Star count for dungeon bosses. The description gives a range of 0 to 2.
            DungeonBossStars = cfg.Bind("16 - Dungeons", "Stars", 2, "Estrelas do boss (0-2). Cada estrela aumenta o dano como no jogo.");
            // Quality of the item a humanoid boss wears and drops.
            DungeonBossItemQuality = cfg.Bind("16 - Dungeons", "ItemQuality", 2, "Qualidade do item que o boss humanoide equipa e dropa. 2 = um passo acima do craftavel.");
            // For bosses without an item, gold equals the tier reference price × 0.4.
            DungeonBossGoldRatio = cfg.Bind("16 - Dungeons", "GoldRatio", 0.4f, "Boss que nao equipa item dropa ouro = preco do item de referencia do tier x este valor.");
            // XP multiplier for dungeon bosses, separate from XpBossMultiplier.
            XpDungeonBossMultiplier = cfg.Bind("16 - Dungeons", "XpMultiplier", 2f, "Multiplicador de XP de boss de dungeon (bosses invocados usam XpBossMultiplier).");
            // Metres within which the boss music and weather start.
            DungeonBossMusicRange = cfg.Bind("16 - Dungeons", "MusicRange", 45f, "Distancia em metros para o evento de boss (musica/clima) ligar.");
            // Seconds of cooldown shared by all potions. It binds in section 17 although it is
            // declared with the dungeon fields.
            PotionCooldown = cfg.Bind("17 - Pocoes e utilitarios", "PotionCooldown", 20f, "Segundos de recarga compartilhada entre todas as pocoes (vida, vigor, eitr).");
            // World days between full dungeon resets, which happen only with nobody inside. 0
            // disables resets.
            DungeonResetDays = cfg.Bind("16 - Dungeons", "ResetDays", 5, "Reset completo de cada dungeon a cada N dias do mundo (contando do ultimo reset ou da morte do chefe), com ninguem dentro: monstros vanilla renascem, baus de tesouro sao reabastecidos, itens de chao voltam e o chefe e recriado. 0 = nunca.");
            // Shows "Lv N" beside player names.
            ShowPlayerLevels = cfg.Bind("10 - Interface", "ShowPlayerLevels", true, "Mostra 'Lv N' ao lado do nome dos jogadores.");
            // Reserves the last backpack row for worn gear. Bound in section 13.
            EquipmentRowEnabled = cfg.Bind("13 - Slots por peso", "EquipmentRow", true, "A ultima linha da mochila e reservada para o equipamento vestido: equipar move a peca para la e libera o slot. Armas/escudos equipados a partir da hotbar ficam na hotbar (troca por tecla continua funcionando).");
            // Comma list of character names or network ids allowed to run server admin commands in
            // game.
            ServerAdmins = cfg.Bind("18 - Rede", "ServerAdmins", "", "Jogadores autorizados a administrar o servidor de dentro do jogo (mmo_server restart): nome de personagem ou id de rede (SteamID), separados por virgula. A adminlist vanilla tambem vale.");
            // Makes the server refuse clients that do not have the mod.
            VersionCheckEnabled = cfg.Bind("18 - Rede", "VersionCheck", true, "Servidor recusa clientes sem o mod (mostra 'versao incompativel' para eles).");
            // Also requires the client's mod version to match the server's exactly.
            VersionCheckExact = cfg.Bind("18 - Rede", "VersionCheckExact", true, "Exige a MESMA versao do mod no cliente e no servidor.");
            // Server config sent to clients and applied in memory only. The description leaves the
            // interface and network sections out of the sync.
            ConfigSyncEnabled = cfg.Bind("18 - Rede", "ConfigSync", true, "Servidor envia sua config aos clientes na conexao (exceto secoes de interface e rede). Aplicada so em memoria; o .cfg local do cliente nao e alterado.");

            // Master switch for karma, wanted status, guards and closed cities.
            PvpEnabled = cfg.Bind("22 - PvP e karma", "Enabled", true, "Karma por matar jogadores, nome de procurado, guardas hostis a procurados e cidades fechadas para eles.");
            // Keeps PvP on for everyone. Same-faction and same-party players stay protected from
            // each other.
            PvpAlwaysOn = cfg.Bind("22 - PvP e karma", "AlwaysOn", true, "PvP ligado o tempo todo para todos (o botao de PvP do inventario fica travado). Continuam protegidos entre si: mesma faccao e membros do mesmo grupo.");
            // A crouching player hides their name and health bar from others.
            StealthHidesName = cfg.Bind("22 - PvP e karma", "StealthHidesName", true, "Jogador agachado nao mostra a barra de nome/vida para os outros.");
            // Karma added for killing a clean player. One kill from 0 reaches 10, which is exactly
            // WantedThreshold.
            KarmaPerKill = cfg.Bind("22 - PvP e karma", "KarmaPerKill", 10f, "Karma ganho ao matar um jogador limpo (karma abaixo de WantedThreshold).");
            // Karma removed on death, without resetting it to zero.
            KarmaDeathLoss = cfg.Bind("22 - PvP e karma", "KarmaDeathLoss", 10f, "Karma perdido ao morrer (nao zera).");
            // Karma removed per online minute. 10 karma decays in 10 / 0.5 = 20 minutes.
            KarmaDecayPerMinute = cfg.Bind("22 - PvP e karma", "KarmaDecayPerMinute", 0.5f, "Karma perdido por minuto ONLINE. 0.5: um assassinato limpa em 20 min.");
            // Karma removed per monster kill, at 0.02 × health^0.6. A 600-health troll removes
            // about 0.93, and bosses count 5 times.
            KarmaMonsterFactor = cfg.Bind("22 - PvP e karma", "KarmaMonsterFactor", 0.02f, "Karma perdido por monstro = fator x vida^0.6 (boss x5). 0.02: greydwarf 0.18, troll 0.93, lox 1.26.");
            // Wanted status starts at 10 karma. Killing a wanted player gives no karma.
            WantedThreshold = cfg.Bind("22 - PvP e karma", "WantedThreshold", 10f, "A partir deste karma o jogador e PROCURADO: nome vermelho, guardas atacam, cidade fecha, mata-lo nao da karma.");
            // Outlaw label starts at 30 karma, reached after three clean kills with no decay in
            // between.
            OutlawThreshold = cfg.Bind("22 - PvP e karma", "OutlawThreshold", 30f, "A partir deste karma o jogador e FORA DA LEI (so muda o rotulo; recompensa ja cresce com o karma).");
            // Bounty equals victim karma × 5. A victim at 30 pays 150 coins.
            BountyPerKarma = cfg.Bind("22 - PvP e karma", "BountyPerKarma", 5f, "Ouro pago a quem mata um procurado = karma da vitima x este valor.");
            // Upper bound on karma.
            KarmaMax = cfg.Bind("22 - PvP e karma", "KarmaMax", 100f, "Teto do karma.");
            // Enables city guards.
            GuardsEnabled = cfg.Bind("22 - PvP e karma", "Guards", true, "Guardas nas cidades: criatura humanoide do bioma com faccao de jogador, arma do tier, posto fixo. Atacam procurados e monstros.");
            // Guards per city. The description says fallen guards are replaced the next day.
            GuardsPerCity = cfg.Bind("22 - PvP e karma", "GuardsPerCity", 4, "Guardas por cidade. Repostos no dia seguinte a morte.");
            // Star count for guards. The description gives a range of 0 to 3.
            GuardStars = cfg.Bind("22 - PvP e karma", "GuardStars", 3, "Estrelas do guarda (0-3).");
            // Guard health = dungeon boss tier health × the dungeon HpMultiplier × this value. At
            // 1, tier 3 guards have 2,500.
            GuardHpMultiplier = cfg.Bind("22 - PvP e karma", "GuardHpMultiplier", 1f, "Vida do guarda = vida do boss de dungeon do tier (800/1600/2500/3500/4500/5500 x HpMultiplier das dungeons) x este valor. 1 = cada guarda e um boss.");
            // Also scales guard health by nearby players, the same way as bosses.
            GuardScaleWithPlayers = cfg.Bind("22 - PvP e karma", "GuardScaleWithPlayers", true, "Vida do guarda tambem escala com o numero de jogadores proximos, como os bosses (secao Dungeons).");

            // Master switch for one city per biome.
            CitiesEnabled = cfg.Bind("21 - Cidades", "Enabled", true, "Uma cidade por bioma ao lado do altar do boss: mercador do bioma, emissario de missoes, praca e zona segura. Com cidades, o mercador do spawn vende so o tier SpawnMerchantTier e itens do mod.");
            // Comma list of tier=location names for boss altars, using eight tiers.
            CityAnchors = cfg.Bind("21 - Cidades", "Anchors", "1=Eikthyrnir,2=GDKing,3=Bonemass,4=Dragonqueen,5=GoblinKing,6=Mistlands_DvergrBossEntrance1,7=FaderLocation,8=DN_Bossroom", "tier=nome da location do altar do boss (ZoneSystem). Use mmo_dumplocations para conferir os nomes desta build.");
            // Removes the start temple's no-build zone. The description notes that the same zone
            // also covers the workshop high above it.
            CityBuildAtSpawn = cfg.Bind("21 - Cidades", "BuildAtSpawn", true, "Libera construir nas pedras iniciais e na oficina, removendo a zona de nao-construcao do StartTemple. Ela e uma so e bloqueia os dois lugares: Location.IsInside mede a distancia ignorando o Y, entao o bloqueio do templo sobe verticalmente e alcanca a oficina, 5000 m acima. As demais zonas de nao-construcao do jogo (altar de chefe, cripta, acampamento) continuam valendo.");
            // Keeps the workshop room at 5,000 m above spawn.
            CityInteriorEnabled = cfg.Bind("21 - Cidades", "InteriorHub", true, "Mantem a OFICINA DO MOLDE: uma sala de cripta vazia e fechada, a 5000 m acima do spawn (a mesma altura que o jogo usa para o interior de qualquer masmorra), onde o traçado das vilas e construido a mao. Nao e uma cidade -- nao tem morador, portal nem loja. Dentro dela a protecao das pecas do mod fica suspensa, senao nao daria para desfazer o que se experimenta. Use 'mmo_molde ir'.");
            // Dungeon generator whose entrance room serves as the workshop.
            CityInteriorGenerator = cfg.Bind("21 - Cidades", "InteriorGenerator", "DG_ForestCrypt", "Gerador de masmorra que da a sala da oficina. 'DG_ForestCrypt' usa a sala de entrada da Cripta da floresta (12 x 12 x 20 m, chao plano, zero spawner de criatura). A caverna de troll NAO entra aqui: no jogo ela nao e masmorra procedural, e malha fixa de location, sem salas.");
            // Highest tier the spawn merchant sells while cities are on.
            SpawnMerchantTier = cfg.Bind("21 - Cidades", "SpawnMerchantTier", 1, "Tier maximo vendido pelo mercador do spawn quando cidades estao ativas.");
            // Lets a city sell items from earlier biomes at an import markup.
            CitySellsLowerTiers = cfg.Bind("21 - Cidades", "SellsLowerTiers", true, "Cidade vende itens de biomas anteriores com sobretaxa de importacao. Se false, so o proprio bioma.");
            // Markup for each tier of distance. An item worth 1,000 from two biomes back costs
            // 1,000 × 1.8 = 1,800.
            ImportMarkupPerTier = cfg.Bind("21 - Cidades", "ImportMarkupPerTier", 0.4f, "Sobretaxa por tier de distancia para itens importados. 0.4: item de 2 biomas atras custa +80%.");
            // Fraction a city pays for items from its own biome. Other items use BuyRatio (0.2).
            LocalBuyRatio = cfg.Bind("21 - Cidades", "LocalBuyRatio", 0.3f, "Fracao do valor base que a cidade paga por itens do PROPRIO bioma (os demais usam BuyRatio).");
            // Places the minimal plaza.
            CityPlaza = cfg.Bind("21 - Cidades", "Plaza", true, "Instancia a praca minima: fogueira, estacao do bioma e 4 banners.");
            // Builds houses and a fence from plans in a text file under BepInEx/config.
            CityBuildings = cfg.Bind("21 - Cidades", "Buildings", true, "Constroi casas e cerca com pecas do bioma (plantas em BepInEx/config/ValheimMMO_cityplan.txt; mmo_cityplan).");
            // Degrees of yaw correction for roof pieces.
            CityRoofYawFix = cfg.Bind("21 - Cidades", "RoofYawFix", 0f, "Correcao de rotacao (graus) das pecas de telhado, se sairem viradas ao contrario: tente 180.");
            // Inner radius of the ring around the boss altar where a city may be placed.
            CityMinDistance = cfg.Bind("21 - Cidades", "MinDistanceFromAltar", 70f, "Distancia minima (m) entre o altar do boss e o centro da cidade.");
            // Minimum metres between the city centre and the start stones.
            CityKeepAwayFromSpawn = cfg.Bind("21 - Cidades", "KeepAwayFromSpawn", 80f, "Distancia minima (m) entre o centro da cidade e as pedras iniciais (StartTemple). A cidade nunca nasce em cima do respawn.");
            // Outer radius of the ring. With 70, cities fall between 70 and 140 m from the altar.
            CityMaxDistance = cfg.Bind("21 - Cidades", "MaxDistanceFromAltar", 140f, "Distancia maxima (m). A cidade nasce no ponto mais plano e seco desse anel que ja estiver carregado.");
            // No-monster area around the city merchant.
            CitySafeZone = cfg.Bind("21 - Cidades", "SafeZone", true, "Zona sem spawn de monstros ao redor do mercador da cidade (EffectArea NoMonsters).");
            // Radius of that area in metres.
            CitySafeRadius = cfg.Bind("21 - Cidades", "SafeRadius", 40f, "Raio da zona segura em metros.");
            // Portal network with the tier 1 city as the hub.
            CityPortals = cfg.Bind("21 - Cidades", "Portals", true, "Rede de portais: a cidade de tier 1 e o hub com um portal para cada outra cidade; cada cidade tem um portal de volta. Tags fixas, nao editaveis. A regra vanilla de minerio nao teleportar continua valendo.");
            // Levels the plaza terrain before placing pieces.
            CityLevelTerrain = cfg.Bind("21 - Cidades", "LevelTerrain", true, "Terraplana a praca (nivela e alisa) antes de colocar as pecas, com a mesma operacao da enxada.");
            // Radius of terrain levelling in metres.
            CityLevelRadius = cfg.Bind("21 - Cidades", "LevelRadius", 24f, "Raio da terraplanagem em metros. Em bioma ingreme (Montanha), 16 deixava as casas da borda enterradas/flutuando -- a cidade parecia construida pela metade.");
            // Comma list of prefab=tier for raw materials, tiers 1 to 8. Recipe outputs take the
            // highest tier among their inputs.
            MaterialTiers = cfg.Bind("21 - Cidades", "MaterialTiers", "Wood=1,Stone=1,Resin=1,Flint=1,Feathers=1,LeatherScraps=1,DeerHide=1,Honey=1,Raspberry=1,Mushroom=1,Dandelion=1,RawMeat=1,DeerMeat=1,NeckTail=1,HardAntler=1,Amber=1,Fish1=1,BoneFragments=2,Blueberries=2,MushroomYellow=2,Thistle=2,Carrot=2,CarrotSeeds=2,FineWood=2,RoundLog=2,CopperOre=2,TinOre=2,Coal=2,TrollHide=2,AmberPearl=2,Ruby=2,SurtlingCore=2,AncientSeed=2,BronzeScrap=2,GreydwarfEye=2,Fish2=2,MushroomBlue=3,Turnip=3,TurnipSeeds=3,ElderBark=3,IronScrap=3,IronOre=3,Guck=3,Chitin=3,Bloodbag=3,Entrails=3,Ooze=3,SilverNecklace=3,Chain=3,WitheredBone=3,Wishbone=3,SerpentMeat=3,SerpentScale=3,Fish3=3,Onion=4,OnionSeeds=4,SilverOre=4,Crystal=4,Obsidian=4,WolfPelt=4,FreezeGland=4,WolfFang=4,DragonEgg=4,WolfMeat=4,Fish4_cave=4,Cloudberry=5,Barley=5,Flax=5,BlackMetalScrap=5,Tar=5,LoxPelt=5,Needle=5,LoxMeat=5,ChickenEgg=5,Fish5=5,Fish6=5,YggdrasilWood=6,Sap=6,BlackMarble=6,ScaleHide=6,Carapace=6,Mandible=6,RoyalJelly=6,Softtissue=6,MushroomMagecap=6,MushroomJotunPuffs=6,JuteRed=6,JuteBlue=6,Eitr=6,SeekerMeat=6,HareMeat=6,BugMeat=6,Fish7=6,Fish8=6,FlametalOreNew=7,Blackwood=7,Grausten=7,CharredBone=7,MoltenCore=7,CelestialFeather=7,Bonemawtooth=7,AskHide=7,AsksvinEgg=7,Fish9=7,Fish10=7,Fish11=7,Fish12=7,GoldOre=8,Gold=8,Frostwood=8,FrostCore=8,Ice=8,OozeMork=8,SealBlubber=8,FrozenFuel=8,FirConeFrost=8,MooseMeat=8,SealMeat=8,MooseHide=8", "Bioma (1-8) das materias-primas. Tudo que deriva delas por receita herda o tier do insumo mais avancado. O que nao estiver aqui e detectado por spawn/vegetacao ou por faixa de preco. mmo_dumptiers mostra o resultado.");

            // Enables world bosses.
            WorldBossEnabled = cfg.Bind("19 - Chefes mundiais", "Enabled", true, "A cada tantos dias do mundo, um chefe mundial surge perto de um jogador aleatorio e todos sao avisados.");
            // World days between world bosses.
            WorldBossIntervalDays = cfg.Bind("19 - Chefes mundiais", "IntervalDays", 3, "Dias do mundo entre chefes mundiais.");
            // Scales the per-biome world boss health.
            WorldBossHpMultiplier = cfg.Bind("19 - Chefes mundiais", "HpMultiplier", 1f, "Multiplicador sobre a vida por bioma (3000 / 6000 / 8000 / 10000 / 12000 / 15000).");
            // Gold paid to each contributor, equal to 300 × biome tier. Tier 4 pays 1,200.
            WorldBossGoldBase = cfg.Bind("19 - Chefes mundiais", "GoldBase", 300, "Ouro para CADA contribuinte = GoldBase x tier do bioma (1-6).");

            // Enables the personal bank tab in the merchant.
            BankEnabled = cfg.Bind("14 - Mercador", "BankEnabled", true, "Aba COFRE no mercador: cofre pessoal salvo no personagem, sem peso.");
            // Rows of 8 slots. The default 6 gives 48 slots.
            BankRows = cfg.Bind("14 - Mercador", "BankRows", 6, "Linhas do cofre (8 slots por linha).");
            // Lets a defeated summoned boss come back as a raid.
            BossRaidEnabled = cfg.Bind("20 - Raids de boss", "Enabled", true, "Depois de derrotado, um boss invocado pode voltar como raid: clone do raid vanilla do bioma (mesma frequencia, duracao, perto da base, musica) com o proprio boss no lugar dos monstros.");
            // World days between boss raids.
            BossRaidCooldownDays = cfg.Bind("20 - Raids de boss", "CooldownDays", 4, "Dias do mundo entre raids de boss (qualquer boss). Os raids comuns continuam normais.");
            // Minimum raid duration in seconds.
            BossRaidMinDuration = cfg.Bind("20 - Raids de boss", "MinDurationSeconds", 90f, "Duracao minima do evento. O boss continua vivo depois que o evento termina.");
            // Boss max health = base × (1 + PerPlayer × (n−1)), keeping the current health
            // fraction.
            BossScalingEnabled = cfg.Bind("16 - Dungeons", "ScaleWithPlayers", true, "Vida maxima do boss escala com jogadores no raio: base x (1 + PerPlayer x (n-1)), mantendo a fracao de vida atual.");
            // 0.6 per extra player. Three players give 1 + 0.6 × 2 = 2.2, so a 2,500-health boss
            // rises to 5,500.
            BossScalePerPlayer = cfg.Bind("16 - Dungeons", "ScalePerPlayer", 0.6f, "Acrescimo de vida por jogador adicional, para chefe de DUNGEON, chefe MUNDIAL e guarda de cidade. 0.6: 2 jogadores = 160%, 3 = 220%, 4 = 280%.");
            // 0.15 per extra player for the main vanilla bosses. Four players give 1.45.
            BossScaleVanillaPerPlayer = cfg.Bind("16 - Dungeons", "ScalePerPlayerVanillaBoss", 0.15f, "Acrescimo de vida por jogador adicional SO para os chefes principais do jogo (Eikthyr, Elder, Bonemass, Moder, Yagluth, Rainha...). 0.15: 2 jogadores = 115%, 3 = 130%, 5 = 160%.");
            // Metres within which players are counted for scaling.
            BossScaleRadius = cfg.Bind("16 - Dungeons", "ScaleRadius", 80f, "Raio em metros para contar jogadores na luta.");
            // Applies scaling to summoned vanilla bosses.
            BossScaleVanilla = cfg.Bind("16 - Dungeons", "ScaleVanillaBosses", true, "Aplica o escalonamento tambem aos bosses invocados do jogo (Eikthyr, Elder...).");
            // Lowest durability fraction for gear dropped by common mobs.
            DropDurabilityMin = cfg.Bind("9 - Drop de equipamento", "DropDurabilityMin", 0.2f, "Durabilidade minima (fracao) do equipamento dropado por mob comum.");
            // Highest durability fraction for that gear. Drops land between 20% and 60%.
            DropDurabilityMax = cfg.Bind("9 - Drop de equipamento", "DropDurabilityMax", 0.6f, "Durabilidade maxima (fracao) do equipamento dropado por mob comum. Boss de dungeon dropa intacto.");
            // Shows the hunger states in the HUD effect list.
            HungerStatusIcons = cfg.Bind("8 - Fome", "StatusIcons", true, "Mostra 'Bem alimentado' / 'Com fome' na lista de efeitos do HUD.");
            // Repair cost = price × (1 − durability) × 0.1. A 1,000-coin item at 40% durability
            // costs 60.
            RepairCostRatio = cfg.Bind("14 - Mercador", "RepairCostRatio", 0.1f, "Reparo no mercador custa preco do item x (1 - durabilidade) x este valor.");
            // Cost of each step is price × 0.3 × current quality. For a 1,000-coin item, the steps
            // cost 300, 600 and 900, for 1,800 in total.
            UpgradeCostFactor = cfg.Bind("14 - Mercador", "UpgradeCostFactor", 0.3f, "Melhoria ACUMULATIVA: cada nivel custa este valor do preco do item, vezes a qualidade atual. 0.3 da 30% para ir de 1 para 2, 60% de 2 para 3 e 90% de 3 para 4 -- 180% do valor do item para levar do zero ao maximo.");
            // Quality levels the merchant can add beyond the craftable maximum.
            ExtraQualityLevels = cfg.Bind("14 - Mercador", "ExtraQualityLevels", 2, "Quantos niveis de qualidade ALEM do maximo craftavel o mercador pode dar (o bonus de atributo do item escala junto).");
            // Enables daily quests.
            QuestsEnabled = cfg.Bind("14 - Mercador", "QuestsEnabled", true, "Missoes diarias: no emissario de cada cidade (ou na aba MISSOES do mercador, sem cidades).");
            // Limit on accepted quests, counted across all cities.
            QuestMaxActive = cfg.Bind("14 - Mercador", "QuestMaxActive", 5, "Quantas missoes aceitas ao mesmo tempo (somando todas as cidades).");
            // Limit on dungeon boss quests, counted across all cities.
            QuestMaxBoss = cfg.Bind("14 - Mercador", "QuestMaxBoss", 1, "Quantas missoes de BOSS DE DUNGEON aceitas ao mesmo tempo (somando todas as cidades). Evita acumular missoes de chefe de varios tiers.");
            // Shows the quest tracker panel.
            QuestTrackerEnabled = cfg.Bind("14 - Mercador", "QuestTrackerEnabled", true, "Mostra as missoes aceitas num painel no canto da tela.");
            // Pixels from the right edge at 1080p.
            QuestTrackerOffsetX = cfg.Bind("14 - Mercador", "QuestTrackerOffsetX", 20f, "Distancia da borda direita (px em 1080p).");
            // Pixels from the top at 1080p. 300 sits below the minimap, which ends around 280.
            QuestTrackerOffsetY = cfg.Bind("14 - Mercador", "QuestTrackerOffsetY", 300f, "Distancia do topo (px em 1080p). Minimapa termina em ~280.");
            // Scales quest gold. XP is described as 3 times the gold, so 100 coins come with 300
            // XP.
            QuestRewardMultiplier = cfg.Bind("14 - Mercador", "QuestRewardMultiplier", 1f, "Multiplicador das recompensas de missao (ouro; o XP e 3x o ouro).");
            // Enables combat buffs from listed foods, with one buff active at a time.
            CombatFoodEnabled = cfg.Bind("36 - Comidas de combate", "Enabled", true, "Comidas especiais dao, alem da saciedade, um buff de combate. So um buff de comida fica ativo por vez: comer outra comida de combate troca o buff. Comida fora da lista so da saciedade.");
            // Buff duration in minutes. 30 matches HungerDrainMinutes.
            CombatFoodMinutes = cfg.Bind("36 - Comidas de combate", "DuracaoMinutos", 30f, "Quanto dura o buff de uma comida de combate (30 = o tempo da barra de fome esvaziar).");
            // True removes the buff on death.
            CombatFoodLostOnDeath = cfg.Bind("36 - Comidas de combate", "PerdeAoMorrer", true, "Morrer tira o buff, como a comida no jogo base. Numa corrida do Fenvelor Miticas o buff fica sempre.");
            // Entries are separated by ';', because ',' is already used between effects inside an
            // entry: prefab=Rarity|Effect:value,Effect:value. Values are percentages, and a
            // negative RD means more damage taken.
            CombatFoodTable = cfg.Bind("36 - Comidas de combate", "Comidas", "LoxPie=Raro|DanoFisico:5;BloodPudding=Raro|RegenStamina:8;Bread=Raro|DanoFisico:3,RD:3;WolfMeatSkewer=Epico|DanoFisico:8,CustoAtaque:5;Eyescream=Epico|DanoMagico:10,RegenEitr:5;SerpentStew=Epico|RD:5;MisthareSupreme=Lendario|DanoFisico:12,Atordoamento:10;MeatPlatter=Lendario|RD:10,RegenVida:5;Salad=Lendario|StaminaMax:8,Velocidade:5,RegenStamina:5;SeekerAspic=Lendario|DanoMagico:15,RegenEitr:10,CustoEitr:10;PiquantPie=Lendario+|DanoFisico:15,CustoAtaque:10,RD:-5;ScorchingMedley=Lendario+|DanoFogo:10,ResFogo:15,RD:5;MashedMeat=Lendario+|RD:15,VidaMax:10;RoastedCrustPie=Lendario+|DanoGeral:10,RD:10,StaminaMax:5;MeatballsMashedPoteitr=Mitico|VidaMax:15,StaminaMax:10;SealSoup=Mitico|ResGelo:30,RD:10;MooseKebab=Mitico|DanoFisico:12,RD:8;Lingondricka=Mitico|DanoMagico:20,RegenEitr:10,EitrMax:10", "Lista das comidas de combate: prefab=Raridade|Efeito:valor,Efeito:valor; separadas por ponto e virgula. Valores em %. Raridade: Raro, Epico, Lendario, Lendario+, Mitico. Efeitos: DanoFisico, DanoMagico, DanoFogo, DanoGeral, RegenVida, RegenStamina, RegenEitr, VidaMax, StaminaMax, EitrMax, Velocidade, CustoAtaque (stamina a menos por golpe), CustoEitr (eitr a menos por ataque), Atordoamento, RD (reducao de todo dano recebido; negativo = recebe mais), ResFogo, ResGelo. Essas comidas nao sao vendidas pelo mercador nem compradas por ele.");
            // Enables the watch on portal loading screens.
            TeleportWatchEnabled = cfg.Bind("37 - Vigia de teleporte", "Enabled", true, "Portal preso na tela escura: o jogo espera a area de destino sem limite de tempo. O vigia registra no log o que falta carregar e, se demorar demais, conclui o teleporte.");
            // Seconds before the watch logs what is still loading. The description requires at
            // least 9.
            TeleportWatchDiagnoseSeconds = cfg.Bind("37 - Vigia de teleporte", "DiagnosticoSegundos", 15f, "Depois de quantos segundos preso o log registra o que falta no destino (minimo 9: o jogo ja espera 8).");
            // Seconds before a teleport is completed by force, only once the destination terrain
            // has loaded.
            TeleportWatchReleaseSeconds = cfg.Bind("37 - Vigia de teleporte", "LiberaSegundos", 45f, "Depois de quantos segundos preso o teleporte e concluido a forca (so com o terreno do destino carregado).");
            // True removes the game's cheat mark from existing items and keeps it off new ones.
            RemoveCheatMark = cfg.Bind("39 - Trapaca", "RemoverMarca", true, "Sem a marca \"invocado por trapaca\" do jogo: nada passa a sair marcado (inclusive drop de caca feita em modo deus, item do console e peca sem custo) e o que ja estava marcado perde a marca ao carregar (mochila, bau, item no chao). A marca so bloqueava conquistas da Steam.");
            // Enables the detailed diagnostic log. Off by default.
            DiagnosticLog = cfg.Bind("34 - Log de diagnostico", "DiagnosticLog", false, "Liga o log detalhado de investigacao: rastro de quem destruiu chefe de dungeon e a lista de pecas de cada portao de raid. Serve para eu diagnosticar um problema especifico; deixe desligado no dia a dia.");

            // Base coin price of the explorer map, before the inflation the description mentions.
            MapPrice = cfg.Bind("15 - Mapa do Explorador", "Price", 150, "Preco base do Mapa do Explorador no mercador (a inflacao aplica por cima). Vendido por unidade.");
            // Radius revealed around the chosen point, in metres.
            MapRevealRadius = cfg.Bind("15 - Mapa do Explorador", "RevealRadius", 300f, "Raio em metros da regiao revelada. 300 m ~ 4-5 zonas de 64 m em cada direcao.");
            // Radius of the world area in which the point is chosen.
            MapWorldRadius = cfg.Bind("15 - Mapa do Explorador", "WorldRadius", 9000f, "Raio do mundo dentro do qual a regiao e sorteada. O mundo tem ~10.500 m; alem de ~9.000 e so mar/borda.");
            // 0-1 chance that a boss drops a map.
            MapBossDropChance = cfg.Bind("15 - Mapa do Explorador", "BossDropChance", 0.35f, "Chance de qualquer boss (vanilla ou de dungeon) dropar um mapa. 1.0 = sempre.");
            // Applies the bow and crossbow tweaks to every item that uses those skills.
            BowTweaksEnabled = cfg.Bind("11 - Arquearia", "Enabled", true, "Aplica os ajustes de arco e besta abaixo a todos os itens dessas skills (vanilla e de mods).");
            // Draw time multiplier. A 1 s draw becomes 0.7 s.
            BowDrawTimeMultiplier = cfg.Bind("11 - Arquearia", "DrawTimeMultiplier", 0.7f, "Multiplicador do tempo minimo para puxar o arco por completo. 0.7 = 30 por cento mais rapido.");
            // Scales the stamina drained while holding a drawn bow.
            BowDrawStaminaMultiplier = cfg.Bind("11 - Arquearia", "DrawStaminaMultiplier", 0.6f, "Multiplicador da stamina drenada enquanto segura o arco puxado.");
            // Scales the stamina spent when firing.
            BowAttackStaminaMultiplier = cfg.Bind("11 - Arquearia", "AttackStaminaMultiplier", 0.8f, "Multiplicador da stamina gasta ao disparar.");
            // 1.3 makes arrows fly 30% faster, which flattens their path.
            BowProjectileSpeedMultiplier = cfg.Bind("11 - Arquearia", "ProjectileSpeedMultiplier", 1.3f, "Multiplicador da velocidade da flecha. Maior = trajetoria mais reta e menos queda.");
            // Damage multiplier for bows and crossbows, where 1 leaves damage unchanged.
            BowDamageMultiplier = cfg.Bind("11 - Arquearia", "DamageMultiplier", 1f, "Multiplicador de dano de arcos e bestas. 1.0 = sem alteracao.");
            // Scales crossbow reload time. A 2 s reload becomes 1.5 s.
            CrossbowReloadMultiplier = cfg.Bind("11 - Arquearia", "CrossbowReloadMultiplier", 0.75f, "Multiplicador do tempo de recarga das bestas.");
        }

    }
}
