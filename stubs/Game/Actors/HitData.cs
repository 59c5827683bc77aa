// Stand-in for the game's HitData (one hit: damage by type, attacker, point, direction, push,
// skill) with DamageTypes arithmetic and damage modifiers.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128,
        Poison = 256, Spirit = 512, Physical = 31, Elemental = 224, Damage = 1024
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public enum HitType : byte
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandOcean,
        Lava, Poison, Spirit
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() => this;

        public bool HaveDamage() => m_damage > 0f || m_blunt > 0f || m_slash > 0f || m_pierce > 0f || m_chop > 0f ||
                                    m_pickaxe > 0f || m_fire > 0f || m_frost > 0f || m_lightning > 0f || m_poison > 0f || m_spirit > 0f;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Modify(DamageTypes multipliers)
        {
            m_damage *= 1f + multipliers.m_damage; m_blunt *= 1f + multipliers.m_blunt; m_slash *= 1f + multipliers.m_slash;
            m_pierce *= 1f + multipliers.m_pierce; m_chop *= 1f + multipliers.m_chop; m_pickaxe *= 1f + multipliers.m_pickaxe;
            m_fire *= 1f + multipliers.m_fire; m_frost *= 1f + multipliers.m_frost; m_lightning *= 1f + multipliers.m_lightning;
            m_poison *= 1f + multipliers.m_poison; m_spirit *= 1f + multipliers.m_spirit;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Clear() => this = new DamageTypes();

        public bool IsEqual(DamageTypes other) => Equals(other);

        // Armor lowers each damage type by the share of armor against the whole hit.
        public static float ApplyArmor(float dmg, float ac)
        {
            if (dmg <= 0f) return 0f;
            if (ac <= 0f) return dmg;
            return dmg * dmg / (dmg + ac);
        }

        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit + m_damage;
            if (total <= 0f) return;
            float factor = ApplyArmor(total, ac) / total;
            m_damage *= factor; m_blunt *= factor; m_slash *= factor; m_pierce *= factor; m_fire *= factor;
            m_frost *= factor; m_lightning *= factor; m_poison *= factor; m_spirit *= factor;
        }

        public DamageType GetMajorityDamageType()
        {
            var pairs = new (float v, DamageType t)[]
            {
                (m_blunt, DamageType.Blunt), (m_slash, DamageType.Slash), (m_pierce, DamageType.Pierce), (m_fire, DamageType.Fire),
                (m_frost, DamageType.Frost), (m_lightning, DamageType.Lightning), (m_poison, DamageType.Poison), (m_spirit, DamageType.Spirit)
            };
            var best = pairs[0];
            foreach (var p in pairs) if (p.v > best.v) best = p;
            return best.t;
        }

        public override string ToString() =>
            "blunt " + m_blunt + ", slash " + m_slash + ", pierce " + m_pierce + ", chop " + m_chop + ", pickaxe " + m_pickaxe +
            ", fire " + m_fire + ", frost " + m_frost + ", lightning " + m_lightning + ", poison " + m_poison + ", spirit " + m_spirit;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone() => this;

        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair p in modifiers) SetModifier(p.m_type, p.m_modifier);
        }

        public void SetModifier(DamageType type, DamageModifier mod)
        {
            if ((type & DamageType.Blunt) != 0) m_blunt = mod;
            if ((type & DamageType.Slash) != 0) m_slash = mod;
            if ((type & DamageType.Pierce) != 0) m_pierce = mod;
            if ((type & DamageType.Chop) != 0) m_chop = mod;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe = mod;
            if ((type & DamageType.Fire) != 0) m_fire = mod;
            if ((type & DamageType.Frost) != 0) m_frost = mod;
            if ((type & DamageType.Lightning) != 0) m_lightning = mod;
            if ((type & DamageType.Poison) != 0) m_poison = mod;
            if ((type & DamageType.Spirit) != 0) m_spirit = mod;
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
            }
            return DamageModifier.Normal;
        }

        public static float Factor(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune: return 0f;
                case DamageModifier.Ignore: return 0f;
            }
            return 1f;
        }
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_skillLevel;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public float m_healthReturn;
    public float m_radius;
    public Collider m_hitCollider;
    public Vector3 m_hitPoint;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.GetTotalPhysicalDamage();
    public float GetTotalElementalDamage() => m_damage.GetTotalElementalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float before = m_damage.GetTotalDamage();
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        float after = m_damage.GetTotalDamage();
        if (before > 0f)
        {
            if (after <= 0f) significantModifier = DamageModifier.Immune;
            else if (after < before) significantModifier = DamageModifier.Resistant;
            else if (after > before) significantModifier = DamageModifier.Weak;
        }
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        if (ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) =>
        m_toolTier >= minToolTier || alwaysAllowTierZero && m_toolTier == 0;

    public void Serialize(ZPackage pkg) => Serialize(ref pkg);
    public void Deserialize(ZPackage pkg) => Deserialize(ref pkg);

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_blunt); pkg.Write(m_damage.m_slash); pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe); pkg.Write(m_damage.m_fire); pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning); pkg.Write(m_damage.m_poison); pkg.Write(m_damage.m_spirit);
        pkg.Write(m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker);
        pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write(m_skillLevel); pkg.Write(m_itemLevel);
        pkg.Write(m_itemWorldLevel); pkg.Write((byte)m_hitType); pkg.Write(m_healthReturn); pkg.Write(m_radius);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle();
        m_itemLevel = pkg.ReadShort(); m_itemWorldLevel = pkg.ReadByte(); m_hitType = (HitType)pkg.ReadByte();
        m_healthReturn = pkg.ReadSingle(); m_radius = pkg.ReadSingle();
    }

    public override string ToString() => "Hit " + m_hitType + " total " + GetTotalDamage() + " (" + m_damage + ")";
}
