/*
 * Holds the data for abilities and classes, plus one static resource meter (Mana, Energy, Rage or
 * Renown) for the local player. AbilityDef carries cast, channel and rank timing, and ClassDef
 * carries per-class scaling, stats and a damage curve by level. ClassResource keeps the meter in
 * static fields. Each Tick it checks the local player's class resource type, resets the meter when
 * that type changes, then regenerates or decays it by type. The combat hooks and Spend stamp the
 * times that decide the five-second casting window and whether the player is out of combat. Bind
 * reads the server config; until it runs, each setting falls back to a built-in value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Stats;

namespace ValheimMMO.Classes
{
    public class AbilityDef
    {
        public string Name;
        public string Description;
        public float Cooldown;
        public float ResourceCost;
        public float ResourceGain;
        public bool HasteCharges;
        public bool OffGlobalCooldown;
        public bool Spell;
        public string IconItem;
        public bool Utility;
        public Func<Player, int, bool> Execute;

        public Func<int, string> Describe;
        public bool NotWhileSwimming;
        public Gear Needs = Gear.None;

        public float CastTime;
        public float Range;
        public bool RangeOnAllies;
        public float ChannelTime;
        public float TickInterval = 1f;
        public Func<Player, int, bool> ChannelTick;
        public bool CastWhileMoving;
        public Func<Player, bool> CanCast;
        public string CastEmote;
        /// <summary>
        /// Both a positive ChannelTime and a ChannelTick callback are needed; a channel time with
        /// no callback counts as not channelled, so CastText falls through to the cast time or
        /// Instant.
        /// </summary>
        public bool IsChannel => ChannelTime > 0f && ChannelTick != null;
        public bool HasCast => CastTime > 0f;
        /// <summary>
        /// The interval is floored at 0.05 s so a zero interval cannot divide by zero, and the
        /// result is at least 1. Math.Round rounds halves to even: ChannelTime 2.5 with
        /// TickInterval 1 gives 2 ticks, and 0.1 with interval 1 rounds to 0 and is lifted to 1.
        /// </summary>
        public int ChannelTicks => Math.Max(1, (int)Math.Round(ChannelTime / Math.Max(0.05f, TickInterval)));
        /// <summary>
        /// A channel wins over a cast time; "0.#" shows at most one decimal, so 2.5 gives "2.5 sec
        /// cast" and 3 gives "3 sec cast".
        /// </summary>
        public string CastText => IsChannel ? $"Channeled ({ChannelTime:0.#} sec)"
            : HasCast ? $"{CastTime:0.#} sec cast" : "Instant";

        // entry 0 is the level the ability unlocks at; each entry after it is the
        // level of the next rank
        public int[] RankLevels = { 1 };
        /// <summary>
        /// RankLevels must have at least one entry or this throws; MaxRank is the entry count, so
        /// {1, 10, 20} gives 3 ranks unlocking at levels 1, 10 and 20.
        /// </summary>
        public int UnlockLevel => RankLevels[0];
        public int MaxRank => RankLevels.Length;

        // the ability's text at a rank
        public string TextFor(int rank)
        {
            // The rank is lifted to at least 1, so rank 0 still shows rank-1 text; with no
            // Describe the fixed Description is returned whatever the rank.
            return Describe != null ? Describe(Math.Max(1, rank)) : Description;
        }

        public enum Gear { None, Ranged, Melee, Shield, DualWeapon }
    }

    public class ClassDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Roles;
        public string Drawback;
        public string IconItem = "AxeBronze";
        public string ColorHex = "#ffffff";
        public float DamageScale = 1f;
        public float HealScale = 1f;
        public HashSet<Skills.SkillType> BonusSkills = new HashSet<Skills.SkillType>();
        public HashSet<Skills.SkillType> Weapons = new HashSet<Skills.SkillType>();
        public ArmorKinds Armor = ArmorKinds.All;
        public List<AbilityDef> Abilities = new List<AbilityDef>();

        public ResourceType Resource = ResourceType.None;

        public float ManaPerMeleeHit;
        public float ManaPerDamageTaken;
        public float ManaRegenScale = 1f;

        public StatSheet BaseStats;
        public StatSheet GrowthStats;

        public float RestHealthRegen;

        public float BonusSkillDamage;

        public bool Shields;

        // pairs of level and damage multiplier, interpolated between
        public float[] DamageCurve;

        /// <summary>
        /// The curve is a flat array of level, multiplier pairs scaled by DamageScale. With {1,
        /// 0.8, 10, 1.0, 20, 1.5} and level 15, the loop skips pair 10 and reaches 20, then lerps
        /// 1.0 to 1.5 by (15-10)/(20-10)=0.5, giving 1.25. Level 0 gives 0.8, and level 25 runs
        /// past the loop and gets the last value, 1.5.
        /// </summary>
        public float DamageAt(int level)
        {
            var c = DamageCurve;
            // With no full pair the plain DamageScale applies.
            if (c == null || c.Length < 2) return DamageScale;
            if (level <= c[0]) return DamageScale * c[1];
            for (int i = 2; i + 1 < c.Length; i += 2)
                if (level <= c[i]) return DamageScale * Mathf.Lerp(c[i - 2 + 1], c[i + 1], (level - c[i - 2]) / (c[i] - c[i - 2]));
            return DamageScale * c[c.Length - 1];
        }
    }

    /// <summary>
    /// One shared meter for the local player only; every field is static, so the state belongs to
    /// whichever class the local player currently has.
    /// </summary>
    public static class ClassResource
    {
        public const float BaseMax = 100f;
        /// <summary>
        /// These stay null until Bind runs, and each property below returns its own fallback while
        /// they are null.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> _manaPerIntellect, _outOfCombatRegen, _spiritCastingRegen, _castingRegenCap, _castingRegenBase;
        private static BepInEx.Configuration.ConfigEntry<string> _fiveSecondRule, _rageModel;
        private static BepInEx.Configuration.ConfigEntry<bool> _energyTicks;
        public const float InCombatRegen = 0.85f;
        public const float FoodManaPerEitr = 0.5f;
        public const float EquipmentRegenCap = 0.5f;
        public static float FoodMana;
        public const float OutOfCombatAfter = 5f;
        public const float RagePerHit = 5f;
        public const float RagePerDamageTaken = 0.5f;
        public const float RageDecay = 3f;
        public const float RageDecayDelay = 5f;
        public const float FocusRegen = 10f;
        public const float EnergyPerTick = 20f;
        public const float EnergyTickSeconds = 2f;
        public const float ManaRegen = 3f;
        public const float ManaRegenPerIntellect = 0.03f;
        private static float _spiritHeal;
        private static float _spiritHealAt;
        public const float ManaRegenWhileCasting = 0.25f;
        public const float FiveSecondRule = 5f;
        public const float SpiritManaRegenPct = 1.5f;
        public const float SpiritHealthRegenPct = 0.02f;
        public const float RageHitMaxRatio = 2.5f;
        public const float RageHitMinRatio = 0.3f;
        private static float _hitAverage;

        public const float RageReferenceLevel = 20f;
        public const float RageTakenScaleMin = 0.5f;
        public const float RageTakenScaleMax = 2f;
        /// <summary>
        /// Both are updated only by the tick loop in Tick when Energy comes in ticks.
        /// </summary>
        public static int EnergyTickCount;
        public static float LastEnergyTickAmount;

        /// <summary>
        /// Writers here cap it at Max, but Max can drop when Intellect or FoodMana fall, so the
        /// Mana branch of Tick trims it again.
        /// </summary>
        public static float Current;
        private static float _lastCombat;
        private static ResourceType _type;

        public static float ManaPerIntellect
        {
            // The config value is clamped to 0 to 2; before Bind it is 0.75.
            get { return _manaPerIntellect == null ? 0.75f : Mathf.Clamp(_manaPerIntellect.Value, 0f, 2f); }
        }

        public static float OutOfCombatRegen
        {
            get { return _outOfCombatRegen == null ? 1.5f : Mathf.Clamp(_outOfCombatRegen.Value, 1f, 5f); }
        }

        public static bool SpiritFiveSecondRule
        {
            // Only the word "Flat", in any letter case, switches to the flat quarter; any other
            // string, a misspelling included, keeps the Spirit rule.
            get { return _fiveSecondRule == null || !string.Equals(_fiveSecondRule.Value, "Flat", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool DamageRage
        {
            // Likewise only "Hit", in any case, selects the flat-per-hit model; anything else uses
            // damage-based Rage.
            get { return _rageModel == null || !string.Equals(_rageModel.Value, "Hit", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool EnergyTicks
        {
            get { return _energyTicks == null || _energyTicks.Value; }
        }

        /// <summary>
        /// Registers the server-side settings; the descriptions here are what players see in the
        /// config file.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            _manaPerIntellect = ServerConfig.Bind(config, "Mana", "PoolPerIntellect", 0.75f, "Max Mana gained per point of Intellect, 0 to 2 (the pool is 100 plus this, plus food)");
            _outOfCombatRegen = ServerConfig.Bind(config, "Mana", "OutOfCombatRegen", 1.5f, "Mana regeneration multiplier out of combat, 1 to 5 (5 s after your last hit, hit taken or spell)");
            _fiveSecondRule = ServerConfig.Bind(config, "Mana", "FiveSecondRule", "Spirit", "The 5 seconds after you spend Mana. Spirit: only a share of your regeneration goes on (CastingRegenBase % plus SpiritCastingRegen % per point of Spirit, at most CastingRegenCap %). Flat: a quarter of it whatever your Spirit (the rule before 0.39)");
            _spiritCastingRegen = ServerConfig.Bind(config, "Mana", "SpiritCastingRegen", 1.25f, "FiveSecondRule Spirit: % of your Mana regeneration that goes on within 5 s of casting, per point of Spirit (20 Spirit = the old quarter)");
            _castingRegenBase = ServerConfig.Bind(config, "Mana", "CastingRegenBase", 75f, "FiveSecondRule Spirit: % of your Mana regeneration that goes on within 5 s of casting whatever your Spirit; Spirit adds SpiritCastingRegen on top (tuned 2026-11-22 so casters run dry about 10-20% of a 3-minute fight)");
            _castingRegenCap = ServerConfig.Bind(config, "Mana", "CastingRegenCap", 90f, "FiveSecondRule Spirit: at most this % of your Mana regeneration within 5 s of casting");
            _rageModel = ServerConfig.Bind(config, "Rage", "Model", "Damage", "Damage: Rage from the damage you deal (against your usual hit) and take (per point, scaled by level). Hit: the old flat 5 Rage per melee hit and half a point per damage taken at every level");
            _energyTicks = ServerConfig.Bind(config, "Energy", "Ticks", true, "Energy (Ranger) comes back in fixed ticks: +20 every 2 s. Off: the same 10 per second as a smooth flow");
        }

        // within 5 s of a Mana spend
        public static bool Casting { get { return _type == ResourceType.Mana && Time.time - _lastManaSpent < FiveSecondRule; } }
        /// <summary>
        /// Seconds left in the window, e.g. 3 when Mana was spent 2 s ago, and 0 outside it or for
        /// other resource types.
        /// </summary>
        public static float CastingLeft { get { return Casting ? FiveSecondRule - (Time.time - _lastManaSpent) : 0f; } }

        public static float Max
        {
            get
            {
                // Non-Mana resources, and no local player, use a flat 100. With Intellect 40 at
                // 0.75 per point, Mana Max is 100 + 30 + FoodMana.
                if (_type != ResourceType.Mana || Player.m_localPlayer == null) return BaseMax;
                return BaseMax + StatCalculator.Get(Player.m_localPlayer)[StatType.Intellect] * ManaPerIntellect + FoodMana;
            }
        }

        /// <summary>
        /// Both the combat stamp and the Mana-spend stamp must be older than 5 s. The spend stamp
        /// only moves for Mana, so other types depend only on combat; the -100 starting values make
        /// this true from the start.
        /// </summary>
        public static bool OutOfCombat { get { return Time.time - _lastCombat > OutOfCombatAfter && Time.time - _lastManaSpent > FiveSecondRule; } }

        public static ResourceType Type { get { return _type; } }

        /// <summary>
        /// None and any unlisted type give an empty string.
        /// </summary>
        public static string Name(ResourceType type)
        {
            switch (type)
            {
                case ResourceType.Renown: return "Renown";
                case ResourceType.Mana: return "Mana";
                case ResourceType.Energy: return "Energy";
                case ResourceType.Rage: return "Rage";
            }
            return "";
        }

        /// <summary>
        /// The type check runs first, so regeneration always applies to the current class's
        /// resource; health regeneration at the end runs for every resource type.
        /// </summary>
        public static void Tick()
        {
            Player player = Player.m_localPlayer;
            ClassDef def = player != null ? ClassRegistry.Of(player) : null;
            ResourceType type = def == null ? default(ResourceType) : def.Resource;
            // This also fires on the first Tick after Reset. _type is set before Max is read, so a
            // new Mana class starts at its full Mana pool; Rage and Renown start empty, Energy
            // full.
            if (type != _type)
            {
                _type = type;
                Current = type == ResourceType.Rage || type == ResourceType.Renown ? 0f : Max;
                StaveLine.Clear();
                _energyTickIn = EnergyTickSeconds;
                _hitAverage = 0f;
            }
            // When DamageCapture is active its own step is used instead of the frame delta, so
            // captured runs advance the meter by their own clock.
            float dt = DamageCapture.Active ? DamageCapture.DeltaTime : Time.deltaTime;
            if (_type == ResourceType.Energy)
            {
                float mult = GainMultiplier() * HasteMultiplier();
                if (EnergyTicks)
                {
                    _energyTickIn -= dt;
                    // A loop, not an if, so a long step can land several ticks. With 1 s left and
                    // dt 4.5: -3.5, then -1.5 after tick one, then 0.5 after tick two, leaving 0.5
                    // s to the next.
                    while (_energyTickIn <= 0f)
                    {
                        _energyTickIn += EnergyTickSeconds;
                        LastEnergyTickAmount = EnergyPerTick * mult;
                        Current = Mathf.Min(Max, Current + LastEnergyTickAmount);
                        EnergyTickCount++;
                    }
                }
                else
                {
                    // Smooth flow at 10 per second times the multiplier, the same average as 20
                    // per 2 s.
                    Current = Mathf.Min(Max, Current + FocusRegen * mult * dt);
                }
            }
            else if (_type == ResourceType.Mana)
            {
                // The inner Min first trims a pool that has shrunk, then regeneration is added and
                // capped again.
                Current = Mathf.Min(Max, Mathf.Min(Current, Max) + ManaRegenRate(player) * dt);
            }
            else if (_type == ResourceType.Rage && Time.time - _lastCombat > RageDecayDelay)
            {
                Current = Mathf.Max(0f, Current - RageDecay * dt);
            }
            else if (_type == ResourceType.Renown && Time.time - StaveLine.LastDeedAt > RenownIdleAfter)
            {
                Current = Mathf.Max(0f, Current - RenownDrain * dt);
            }
            if (player != null) SpiritHealthRegen(player, dt);
        }

        public const float RenownIdleAfter = 8f;
        public const float RenownDrain = 2f; // per second

        public const float ManaHitInterval = 0.4f;
        public const float ManaVsPlayers = 0.5f; // half a swing's Mana against players
        public const float ThirstSeconds = 12f;
        public const float ThirstManaPerSwing = 28f;
        public const float ThirstManaPerDamage = 0.9f;
        public const float ThirstFlashInterval = 0.75f;
        public static bool Thirsting { get { return Buffs.IsActive("thirstingrune"); } }

        private static float _thirstFlashAt = -100f;
        /// <summary>
        /// The class's per-swing Mana plus 28 while the thirsting rune buff is up; with no player
        /// only the rune bonus counts.
        /// </summary>
        public static float ManaPerSwingNow(Player p) { return (p != null ? ClassRegistry.Of(p)?.ManaPerMeleeHit ?? 0f : 0f) + (Thirsting ? ThirstManaPerSwing : 0f); }
        public static float ManaPerDamageNow(Player p) { return (p != null ? ClassRegistry.Of(p)?.ManaPerDamageTaken ?? 0f : 0f) + (Thirsting ? ThirstManaPerDamage : 0f); }
        public static float ThirstGained, PassiveFightGained;

        /// <summary>
        /// Records only the Mana actually added after the cap, so gains at a full pool count as 0.
        /// The rune flash plays at most once every 0.75 s however many grants arrive.
        /// </summary>
        private static void GrantFightMana(float amount, bool fromThirst)
        {
            if (amount <= 0f) return;
            float before = Current;
            Current = Mathf.Min(Max, Current + amount);
            if (fromThirst) ThirstGained += Current - before;
            else PassiveFightGained += Current - before;
            if (fromThirst && Time.time - _thirstFlashAt >= ThirstFlashInterval)
            {
                _thirstFlashAt = Time.time;
                var p = Player.m_localPlayer;
                if (p != null) SpellFx.As("Thirsting Rune", delegate { SpellFx.TickAt(p, p.GetCenterPoint(), p); return true; });
            }
        }

        /// <summary>
        /// At most one grant per 0.4 s. Example: ManaPerMeleeHit 4 plus the rune's 28 is 32, halved
        /// to 16 against a player, then scaled by GainMultiplier.
        /// </summary>
        private static void ManaFromSwing(bool vsPlayer)
        {
            float swing = ManaPerSwingNow(Player.m_localPlayer);
            if (swing <= 0f || Time.time - _manaHitAt < ManaHitInterval) return;
            _manaHitAt = Time.time;
            GrantFightMana(swing * (vsPlayer ? ManaVsPlayers : 1f) * GainMultiplier(), Thirsting);
        }

        /// <summary>
        /// Every call stamps combat time. Rage gains on any hit, weapon swing or not, while Mana
        /// only comes from weapon swings; the default damage of -1 gives the flat RagePerHit.
        /// </summary>
        public static void OnMeleeHitDealt(float damage = -1f, bool weaponSwing = true, bool vsPlayer = false)
        {
            _lastCombat = Time.time;
            if (_type == ResourceType.Rage)
            {
                Current = Mathf.Min(Max, Current + RageFromHit(damage) * GainMultiplier());
                return;
            }
            if (_type == ResourceType.Mana && weaponSwing) ManaFromSwing(vsPlayer);
        }

        /// <summary>
        /// Rage scales with the hit against a running average. At level 1 the expected hit is 30; a
        /// first hit of 60 gives ratio 2 and 10 Rage, and the average moves to lerp(30, 60, 0.1) =
        /// 33. Input to the average is clamped to 0.25 to 4 times the expected hit, so one huge hit
        /// shifts it only a little.
        /// </summary>
        public static float RageFromHit(float damage)
        {
            if (!DamageRage || damage <= 0f) return RagePerHit;
            int level = Player.m_localPlayer != null ? Progression.LevelSync.CombatLevel(Player.m_localPlayer) : 1;
            float expected = ExpectedHit(level);
            // The average is zero after a type change in Tick or after ResetTimers, and is seeded
            // here from the level's expected hit.
            if (_hitAverage <= 0f) _hitAverage = expected;
            // the damage dealt against the usual hit, between 30% and 250% of RagePerHit
            float ratio = Mathf.Clamp(damage / Mathf.Max(1f, _hitAverage), RageHitMinRatio, RageHitMaxRatio);
            _hitAverage = Mathf.Lerp(_hitAverage, Mathf.Clamp(damage, expected * ManaRegenWhileCasting, expected * 4f), 0.1f);
            return RagePerHit * ratio;
        }

        /// <summary>
        /// 30 at level 1, plus 12% of that per level, so level 20 gives 30 × 3.28 = 98.4; levels
        /// below 1 count as 1.
        /// </summary>
        public static float ExpectedHit(int level)
        {
            return 30f * (1f + 0.12f * (Mathf.Max(1, level) - 1));
        }

        /// <summary>
        /// The scale is the level-20 hit over this level's hit, clamped to 0.5 to 2. Level 1 gives
        /// 98.4/30 = 3.28, clamped to 2, so 1.0 Rage per point; level 20 gives 0.5, and level 40
        /// gives about 0.29.
        /// </summary>
        public static float RageTakenPerPoint(int level)
        {
            if (!DamageRage) return RagePerDamageTaken;
            float scale = ExpectedHit(20) / ExpectedHit(level); // reference level 20
            return RagePerDamageTaken * Mathf.Clamp(scale, RageTakenScaleMin, RageTakenScaleMax);
        }

        /// <summary>
        /// With no player the level defaults to 20, where the scale is 1. For Mana, dividing by
        /// RagePerDamageTaken keeps only the level scale, so the class's per-damage Mana is scaled
        /// the same way as Rage; damage from players grants no Mana.
        /// </summary>
        public static void OnDamageTaken(float damage, bool fromPlayer = false)
        {
            _lastCombat = Time.time;
            int level = Player.m_localPlayer != null ? Progression.LevelSync.CombatLevel(Player.m_localPlayer) : 20;
            if (_type == ResourceType.Mana)
            {
                float k = ManaPerDamageNow(Player.m_localPlayer);
                if (k > 0f && damage > 0f && !fromPlayer)
                    GrantFightMana(damage * k * RageTakenPerPoint(level) / RagePerDamageTaken * GainMultiplier(), Thirsting);
                return;
            }
            if (_type != ResourceType.Rage) return;
            Current = Mathf.Min(Max, Current + damage * RageTakenPerPoint(level) * GainMultiplier());
        }

        private static float _energyTickIn = 2f;

        private static float _lastManaSpent = -100f;
        private static float _manaHitAt = -100f;

        // regeneration per second
        public static float ManaRegenRate(Player player)
        {
            if (player == null) return 0f;
            Stats.StatSheet ss = StatCalculator.Get(player);
            float spirit = ss[StatType.Spirit];
            float classScale = ClassRegistry.Of(player)?.ManaRegenScale ?? 1f;
            float spec = GainMultiplier();
            float baseRegen = (ManaRegen + ss[StatType.Intellect] * ManaRegenPerIntellect) * classScale * spec * EitrRegenMultiplier(player);
            if (Casting) {
                return baseRegen * InCombatRegen * CastingShare(spirit);
            }
            return baseRegen * (OutOfCombat ? OutOfCombatRegen * (1f + spirit * SpiritManaRegenPct / BaseMax) * Progression.Saga.ManaRegenFactor(player) * Dungeons.DungeonRegen.For(player, true) : InCombatRegen);
        }

        // the share of normal regeneration that comes back within the five seconds after a Mana spend
        public static float CastingShare(float spirit)
        {
            if (!SpiritFiveSecondRule) return ManaRegenWhileCasting;
            float per = _spiritCastingRegen?.Value ?? 1.25f;
            float cap = Mathf.Clamp(_castingRegenCap?.Value ?? 50f, 0f, BaseMax);
            return Mathf.Clamp(Mathf.Clamp(_castingRegenBase?.Value ?? 30f, 0f, BaseMax) + spirit * per, 0f, cap) / BaseMax;
        }

        // mp5 (Mana per 5 seconds)
        public static float Mp5(Player player)
        {
            if (_type != ResourceType.Mana) return 0f;
            return ManaRegenRate(player) * 5f;
        }

        // when the next Energy tick lands
        public static float EnergyTickIn { get { return _energyTickIn; } }

        /// <summary>
        /// Status effects adjust a multiplier starting at 1 through the ref call. Equipment then
        /// adds at most +0.5, and a negative equipment modifier adds nothing.
        /// </summary>
        public static float EitrRegenMultiplier(Player p)
        {
            if (p == null) return 1f;
            float mult = 1f;
            p.GetSEMan().ModifyEitrRegen(ref mult);
            return mult + Mathf.Clamp(p.GetEquipmentEitrRegenModifier(), 0f, EquipmentRegenCap);
        }

        /// <summary>
        /// Healing builds up every step but is applied in one Heal call at most once a second. The
        /// store is cleared whenever a condition fails, so healing from before combat or full
        /// health is never paid out later. The rate is max health × (Spirit × 0.0002 + flat) per
        /// second: 200 health and Spirit 50 heal 2 per second.
        /// </summary>
        private static void SpiritHealthRegen(Player player, float dt)
        {
            float spirit = StatCalculator.Get(player)[StatType.Spirit];
            float flat = Progression.Saga.HealthRegenPerSecond(player) + Pets.PetBonus.OutOfCombatRegen(player) + (ClassRegistry.Of(player)?.RestHealthRegen ?? 0f);
            if ((spirit <= 0f && flat <= 0f) || !OutOfCombat || player.IsDead() || player.GetHealth() >= player.GetMaxHealth())
            {
                _spiritHeal = 0f;
                return;
            }
            _spiritHeal += player.GetMaxHealth() * (spirit * SpiritHealthRegenPct / 100f + flat) * dt;
            if (Time.time - _spiritHealAt < 1f) return;
            _spiritHealAt = Time.time;
            player.Heal(_spiritHeal, false);
            _spiritHeal = 0f;
        }

        /// <summary>
        /// Applied to every resource type here, Energy, Mana regeneration, fight Mana and Rage
        /// alike. The mastery and tree values are percents, while SpecMastery.RageGain is added as
        /// is.
        /// </summary>
        internal static float GainMultiplier()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 1f;
            return 1f + StatCalculator.Mastery(StatCalculator.Get(p)) / 100f + MasteryTrees.Sum(p, Fx.ResourceGain, "") / 100f + SpecMastery.RageGain(p);
        }

        /// <summary>
        /// Used only for Energy; with 20% haste each Energy tick gives 24 before GainMultiplier.
        /// </summary>
        private static float HasteMultiplier()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 1f;
            return 1f + StatCalculator.Haste(StatCalculator.Get(p)) / 100f;
        }

        public static bool Has(float amount)
        {
            return Current >= amount;
        }

        /// <summary>
        /// The floor at 0 keeps an overspend from going negative. Only a positive Mana spend opens
        /// the five-second window, so free abilities do not slow regeneration.
        /// </summary>
        public static void Spend(float amount)
        {
            Current = Mathf.Max(0f, Current - amount);
            if (DamageCapture.Active) DamageCapture.NoteSpent(amount);
            if (_type == ResourceType.Mana && amount > 0f) _lastManaSpent = Time.time;
        }

        /// <summary>
        /// Added as is, with no GainMultiplier and no combat stamp.
        /// </summary>
        public static void Gain(float amount)
        {
            Current = Mathf.Min(Max, Current + amount);
        }

        /// <summary>
        /// The clamp keeps the next Energy tick between 0.01 and 2 s away; it also clears the Rage
        /// hit average so it reseeds on the next hit.
        /// </summary>
        public static void ResetTimers(float energyTickIn = EnergyTickSeconds)
        {
            _energyTickIn = Mathf.Clamp(energyTickIn, 0.01f, EnergyTickSeconds);
            _hitAverage = 0f;
        }

        /// <summary>
        /// Pushing both stamps back makes OutOfCombat true and closes the casting window at once.
        /// </summary>
        public static void LeaveCombat()
        {
            _lastCombat = -100f;
            _lastManaSpent = -100f;
        }

        /// <summary>
        /// Forces the next Tick to see a type change and start the meter over, unless the class has
        /// no resource.
        /// </summary>
        public static void Reset()
        {
            _type = ResourceType.None;
        }
    }
}
