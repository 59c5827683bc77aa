// Stand-in for the game's status effects: StatusEffect (a timed effect on a character), the SE_*
// kinds the plug-in uses, and SEMan (a character's list of status effects: add, remove, find).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public enum StatusAttribute
    {
        None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4, TamingBoost = 8, SpreadSpores = 16
    }

    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_name = "";
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public float m_cooldown;
    public string m_activationAnimation = "";
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public float m_msgTimer;
    public bool m_isNew = true;
    public int m_nameHash;
    public float m_attackStaminaUseModifier;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        copy.m_nameHash = 0;
        copy.m_time = 0f;
        copy.m_character = null;
        return copy;
    }

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void SetAttacker(Character attacker) { }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetDuration() => m_time;
    public float GetRemaningTime() => m_ttl - m_time;
    public bool IsCooldown() => false;

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int t = Mathf.CeilToInt(time);
        int m = t / 60, s = t % 60;
        if (m > 0 || alwaysShowMinutes) return m + ":" + s.ToString("00");
        return s + (sufix ? "s" : "");
    }

    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

// Stand-in for the game's SE_Stats (a status effect that changes regeneration, speed, carry weight, skills).
public class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_staminaDrainPerSec;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_armorAdd;
    public float m_armorMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_homeItemStaminaUseModifier;
    public float m_sneakStaminaUseModifier;
    public float m_runStaminaUseModifier;
    public float m_staggerModifier;
    public float m_adrenalineModifier;
    public float m_windMovementModifier;
    public float m_windRunStaminaModifier;
    public float m_heatResistanceModifier;

    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float eitrRegen) { eitrRegen *= m_eitrRegenMultiplier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed += baseSpeed * m_speedModifier; }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { modifiers.Apply(m_mods); }
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_damageModifier != 1f && (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill))
            hitData.m_damage.Modify(m_damageModifier);
    }
}

// Stand-in for the game's SE_Burning (fire and spirit damage over time).
public class SE_Burning : SE_Stats
{
    public float m_damageInterval = 1f;
    public float m_timer;
    public float m_fireDamageLeft;
    public float m_fireDamagePerHit;
    public float m_spiritDamageLeft;
    public float m_spiritDamagePerHit;
    public HitData.DamageTypes m_damage;

    public bool AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        m_fireDamagePerHit = m_ttl > 0f ? m_fireDamageLeft / (m_ttl / m_damageInterval) : m_fireDamageLeft;
        ResetTime();
        return true;
    }

    public bool AddSpiritDamage(float damage)
    {
        m_spiritDamageLeft += damage;
        m_spiritDamagePerHit = m_ttl > 0f ? m_spiritDamageLeft / (m_ttl / m_damageInterval) : m_spiritDamageLeft;
        ResetTime();
        return true;
    }
}

// Stand-in for the game's SE_Poison (poison damage over time).
public class SE_Poison : SE_Stats
{
    public float m_damageInterval = 1f;
    public float m_baseTTL = 2f;
    public float m_TTLPerDamagePlayer = 2f;
    public float m_TTLPerDamage = 2f;
    public float m_TTLPower = 0.5f;
    public float m_timer;
    public float m_damageLeft;
    public float m_damagePerHit;

    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        m_damagePerHit = m_ttl > 0f ? m_damageLeft / (m_ttl / m_damageInterval) : m_damageLeft;
        ResetTime();
    }
}

// Stand-in for the game's SE_Frost (frost slow).
public class SE_Frost : SE_Stats
{
    public float m_freezeTimeEnemy = 10f;
    public float m_freezeTimePlayer = 10f;
    public float m_minSpeedFactor = 0.1f;

    public void AddDamage(float damage) { ResetTime(); }
}

// Stand-in for the game's SE_Rested (the rested bonus, from comfort).
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public static int CalculateComfortLevel(Player player) => CalculateComfortLevel(player != null && player.InShelter(), player != null ? player.transform.position : Vector3.zero);
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) => inShelter ? 2 : 1;
}

// Stand-in for the game's SE_Shield, SE_Spawn, SE_Harpooned and SE_Cozy (other status effect kinds).
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_damage;
}

public class SE_Cozy : SE_Stats { }
public class SE_Harpooned : StatusEffect { }
public class SE_Spawn : StatusEffect { public GameObject m_prefab; public float m_delay = 10f; }

// Stand-in for the game's SEMan (the status effects of one character).
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public HashSet<int> m_statusEffectsHashSet = new HashSet<int>();
    public Character m_character;
    public ZNetView m_nview;
    public StatusEffect.StatusAttribute m_statusEffectAttributes;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public void Update(ZDO zdo, float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.RemoveAt(i);
                m_statusEffectsHashSet.Remove(se.NameHash());
            }
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect proto = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (proto == null) return null;
        return AddStatusEffect(proto, false, itemLevel, skillLevel);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        m_statusEffectsHashSet.Add(se.NameHash());
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() != nameHash) continue;
            StatusEffect se = m_statusEffects[i];
            if (!quiet) se.Stop();
            m_statusEffects.RemoveAt(i);
            m_statusEffectsHashSet.Remove(nameHash);
            return true;
        }
        return false;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects) if (!quiet) se.Stop();
        m_statusEffects.Clear();
        m_statusEffectsHashSet.Clear();
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffectsHashSet.Contains(nameHash);
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    public bool HaveStatusEffectCategory(string cat) => m_statusEffects.Exists(se => se.m_category == cat);
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => (m_statusEffectAttributes & value) != 0;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void GetHUDStatusEffects(List<StatusEffect> effects) { effects.AddRange(m_statusEffects); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir); }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (var se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyStagger(float baseValue, ref float use) { foreach (var se in m_statusEffects) se.ModifyStagger(baseValue, ref use); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier) { foreach (var se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier); }
    public void ApplyDamageModifiers(ref HitData.DamageModifiers mods) { foreach (var se in m_statusEffects) se.ModifyDamageMods(ref mods); }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in new List<StatusEffect>(m_statusEffects)) se.OnDamaged(hit, attacker); }
}
