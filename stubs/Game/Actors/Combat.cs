// Stand-in for the game's attack types: Attack (a weapon's attack definition and its running
// state), Projectile, Aoe.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public enum HitPointType { Closest, Average, First }

    public static int m_attackMask;
    public static int m_attackMaskTerrain;

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly;
    public bool m_isHomeItem;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse = true;
    public float m_attackHealthReturnHit;
    public bool m_attackKillsSelf;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;
    public float m_staminaReturnPerMissingHP;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_recoilPushback;
    public int m_selfDamage;
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public GameObject m_spawnOnTrigger;
    public bool m_toggleFlying;
    public bool m_attach;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public bool m_lowerDamagePerHit = true;
    public HitPointType m_hitPointtype;
    public bool m_hitThroughWalls;
    public bool m_multiHit = true;
    public bool m_pickaxeSpecial;
    public float m_lastChainDamageMultiplier = 2f;
    public DestructibleType m_resetChainIfHit;
    public float m_spawnOnHitChance;
    public float m_raiseSkillAmount = 1f;
    public DestructibleType m_skillHitType = DestructibleType.Character;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public bool m_circularProjectileLaunch;
    public bool m_distributeProjectilesAroundCircle;
    public bool m_skillAccuracy;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_destroyPreviousProjectile;
    public bool m_perBurstResourceUsage;
    public bool m_randomVelocity;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public string m_drawAnimationState = "";
    public AnimationCurve m_drawVelocityCurve;
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public bool m_requiresReload;
    public string m_reloadAnimation = "";
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_lastUsedAmmo;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    public VisEquipment m_visEquipment;
    public int m_currentAttackCainLevel;
    public int m_nextAttackChainLevel;
    public float m_time;
    public bool m_abortAttack;
    public bool m_wasTriggered;
    public float m_attackDrawPercentage;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        m_time = 0f;
        m_wasTriggered = false;
        m_abortAttack = false;
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < 0.2f)
            m_currentAttackCainLevel = previousAttack.m_nextAttackChainLevel;
        m_nextAttackChainLevel = m_attackChainLevels > 1 ? (m_currentAttackCainLevel + 1) % m_attackChainLevels : 0;
        if (m_attackStamina > 0f && character is Player p) p.UseStamina(m_attackStamina);
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_wasTriggered && m_time > 0.3f) OnAttackTrigger();
    }

    public void OnAttackTrigger()
    {
        m_wasTriggered = true;
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
                ProjectileAttackTriggered();
                break;
        }
    }

    public bool IsDone() => m_abortAttack || m_wasTriggered;
    public void Stop() { m_abortAttack = true; }
    public void Abort() { m_abortAttack = true; }
    public bool CanStartChainAttack() => m_nextAttackChainLevel > 0;
    public bool CanMove() => false;

    public float GetAttackStamina() => m_attackStamina;
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public float GetAttackHealth() => m_attackHealth;
    public float GetLevelDamageFactor() => 1f;

    public Transform GetAttackOrigin() => m_character != null ? m_character.transform : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        attackDir = m_character != null ? m_character.GetLookDir() : Vector3.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null) return;
        GetMeleeAttackDir(out Transform origin, out Vector3 dir);
        Vector3 from = m_character.transform.position;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == m_character || c.IsDead()) continue;
            Vector3 to = c.transform.position - from;
            if (to.magnitude > m_attackRange + c.GetRadius()) continue;
            if (Vector3.Angle(new Vector3(dir.x, 0f, dir.z), new Vector3(to.x, 0f, to.z)) > m_attackAngle * 0.5f) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, c) && !(c.IsPlayer() && m_character.IsPlayer())) continue;
            c.Damage(MakeHit(c.GetCenterPoint(), to.normalized));
            if (!m_multiHit) break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        if (m_character == null || m_weapon == null) return;
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackOffset;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == m_character || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, center) > m_attackRange + c.GetRadius()) continue;
            if (!m_hitFriendly && !BaseAI.IsEnemy(m_character, c)) continue;
            c.Damage(MakeHit(c.GetCenterPoint(), (c.transform.position - center).normalized));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        if (m_character == null || m_weapon == null) return;
        if (!string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType) && !UseAmmo(out m_lastUsedAmmo)) return;
    }

    HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_toolTier = m_weapon.m_shared.m_toolTier;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        m_character.GetSEMan()?.ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo != null && character.GetInventory().ContainsItem(ammo) && ammo.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return ammo;
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        return FindAmmo(character, weapon) != null;
    }

    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) return false;
        m_ammoItem = ammo;
        ammoItem = ammo.Clone();
        ammoItem.m_stack = 1;
        m_character.GetInventory().RemoveItem(ammo, 1);
        return true;
    }
}

// Stand-in for the game's IProjectile (something launched by an attack).
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_canHitWater;
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public bool m_doOwnerRaytest;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public bool m_attachToClosestBone;
    public float m_attachPenetration;
    public string m_attachBoneNearest = "";
    public GameObject m_hideOnHit;
    public bool m_stopEmittersOnHit = true;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_randomSpawnSkipLava;
    public bool m_showBreakMessage;
    public bool m_staticHitOnly;
    public bool m_groundHitOnly;
    public Vector3 m_spawnOffset = Vector3.zero;
    public bool m_copyProjectileRotation = true;
    public bool m_spawnRandomRotation;
    public bool m_onlySpawnedProjectilesDealDamage;
    public bool m_divideDamageBetweenProjectiles;
    public StatusEffect m_spawnStatusEffect;
    public bool m_spawnProjectileNewVelocity;
    public float m_spawnProjectileMinVel = 2f;
    public float m_spawnProjectileMaxVel = 15f;
    public float m_spawnProjectileRandomDir;
    public bool m_spawnProjectileHemisphereDir;
    public bool m_projectilesInheritHitData;
    public bool m_bounce;
    public bool m_bounceOnWater;
    public float m_bouncePower = 0.85f;
    public float m_bounceRoughness = 0.3f;
    public int m_maxBounces = 99;
    public float m_minBounceVel = 0.25f;
    public float m_rotateVisual;
    public GameObject m_visual;

    public ZNetView m_nview;
    public Vector3 m_vel = Vector3.zero;
    public Character m_owner;
    public Skills.SkillType m_skill;
    public float m_raiseSkillAmount = 1f;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public HitData m_originalHitData;
    public bool m_didHit;
    public int m_bounceCount;
    public float m_startTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_startTime = Time.time;
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            m_raiseSkillAmount = hitData.m_skillRaiseAmount;
        }
        if (m_respawnItemOnHit) m_spawnItem = ammo;
    }

    public string GetTooltipString(int itemQuality) => "";

    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        transform.position += m_vel * dt;
        if (m_ttl > 0f && Time.time - m_startTime > m_ttl)
        {
            if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null)
        {
            var hit = new HitData
            {
                m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_point = hitPoint,
                m_dir = m_vel.normalized, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_ranged = true,
                m_skill = m_skill, m_skillRaiseAmount = m_raiseSkillAmount
            };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        SpawnOnHit(go, collider, normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal) { }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        if (d is Component c) return c.gameObject;
        return collider.gameObject;
    }
}

public class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "";
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public bool m_scaleDamageByDistance;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_hitOwner;
    public bool m_hitSame;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public EffectList m_hitEffects = new EffectList();
    public Character m_owner;
    public HitData m_hitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (hitData != null && m_useAttackSettings) m_damage = hitData.m_damage;
    }

    public string GetTooltipString(int itemQuality) => "";
}
