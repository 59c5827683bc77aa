// Stand-in for the game's Skills (a player's skill levels: level, raise, factor, death penalty,
// save/load).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            float step = (m_info != null ? m_info.m_increseStep : 1f) * factor;
            m_accumulator += step;
            float need = GetNextLevelRequirement();
            if (m_accumulator >= need)
            {
                m_level = Mathf.Min(100f, m_level + 1f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public float m_DeathLowerFactor = 0.25f;
    public bool m_useSkillCap;
    public float m_totalSkillCap = 600f;
    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        if (m_player == null) m_player = GetComponent<Player>();
    }

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef d in m_skills) if (d.m_skill == type) return d;
        return null;
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        SkillDef def = GetSkillDef(skillType);
        if (def == null)
        {
            def = new SkillDef { m_skill = skillType };
            m_skills.Add(def);
        }
        s = new Skill(def);
        m_skillData[skillType] = s;
        return s;
    }

    public bool HaveSkill(SkillType skillType) => m_skillData.ContainsKey(skillType);

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        float level = m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;
        if (m_player != null) m_player.GetSEMan()?.ModifySkillLevel(skillType, ref level);
        return level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSkillFactor(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float f = GetSkillFactor(skillType);
        min = Mathf.Lerp(0.4f, 1f, f) - 0.15f;
        max = Mathf.Lerp(0.4f, 1f, f) + 0.15f;
        min = Mathf.Clamp01(min);
        max = Mathf.Clamp01(max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRandomSkillFactor(SkillType skillType)
    {
        GetRandomSkillRange(out float min, out float max, skillType);
        return UnityEngine.Random.Range(min, max);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill s = GetSkill(skillType);
        if (m_player != null) m_player.GetSEMan()?.ModifyRaiseSkill(skillType, ref factor);
        if (s.Raise(factor) && m_player != null) m_player.OnSkillLevelup(skillType, s.m_level);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (!string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            Skill s = GetSkill(t);
            s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
            return;
        }
    }

    public void CheatResetSkill(string name)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) ResetSkill(t);
    }

    public void ResetSkill(SkillType skillType) { m_skillData.Remove(skillType); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => LowerAllSkills(m_DeathLowerFactor);

    public void LowerAllSkills(float factor)
    {
        foreach (Skill s in m_skillData.Values)
        {
            s.m_level -= s.m_level * factor;
            s.m_accumulator = 0f;
        }
    }

    public void Clear() { m_skillData.Clear(); }

    public float GetTotalSkill()
    {
        float t = 0f;
        foreach (Skill s in m_skillData.Values) t += s.m_level;
        return t;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        if (pkg == null || pkg.Size() == 0) return;
        int version = pkg.ReadInt();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            var t = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float acc = pkg.ReadSingle();
            Skill s = GetSkill(t);
            s.m_level = level;
            s.m_accumulator = acc;
        }
    }
}
