// Stand-in for the game's Character (base of every creature and player: health, level, faction,
// damage, its ZNetView, the list of live characters).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters,
        Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy
    }

    public enum GroundTiltType { None, Pitch, Full, PitchRaycast, FullRaycast, Flying }

    public static List<Character> s_characters = new List<Character>();
    public static float m_debugFlySpeed = 20f;
    public static int s_dpsDebugEnabled;

    static readonly int s_healthKey = ZDOVars.s_health;
    static readonly int s_maxHealthKey = ZDOVars.s_maxHealth;
    static readonly int s_levelKey = ZDOVars.s_level;
    static readonly int s_tamedKey = ZDOVars.s_tamed;

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_aiSkipTarget;
    public Transform m_eye;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_airControl = 0.1f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public bool m_flying;
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;
    public bool m_tolerateTar;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_staggerWhenBlocked = true;
    public float m_staggerDamageFactor;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public EffectList m_tarEffects = new EffectList();
    public EffectList m_slideEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_flyingContinuousEffect = new EffectList();
    public GroundTiltType m_groundTilt;
    public float m_groundTiltSpeed = 50f;
    public float m_maxAirAltitude = -10000f;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public GameObject m_visual;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    public HitData m_lastHit;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_rootMotion;
    public Vector3 m_currentVel;
    public float m_backstabTime = -99999f;
    public float m_staggerDamage;
    public bool m_blocking;
    public bool m_run;
    public bool m_walk;

    // Local state when the object has no ZDO.
    float m_localHealth = -1f;
    float m_localMaxHealth = -1f;
    int m_localLevel = 1;
    bool m_localTamed;
    internal bool m_dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null) m_eye = transform;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        }
    }

    public virtual void Start() { }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual void FixedUpdate()
    {
        if (m_nview == null || m_nview.IsValid() && m_nview.IsOwner())
        {
            float dt = Time.fixedDeltaTime;
            m_seman?.Update(GetZDO(), dt);
            CustomFixedUpdate(dt);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateMotion(fixedDeltaTime);
        // The owner sees a character whose health reached 0 die.
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateMotion(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateSwimming(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateRotation(float turnSpeed, float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyRootMotion(ref Vector3 vel) { }
    public virtual void SyncVelocity() { }

    ZDO GetZDO() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // ---- list of live characters ----
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in GetAllCharacters())
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public static bool IsCharacterInRange(Vector3 point, float range)
    {
        foreach (Character c in GetAllCharacters())
            if (Vector3.Distance(c.transform.position, point) < range) return true;
        return false;
    }

    // ---- identity ----
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => "";
    public Faction GetFaction() => m_faction;
    public string GetGroup() => m_group;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public Rigidbody GetBody() => m_body;
    public CapsuleCollider GetCollider() => m_collider;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public Animator GetAnimator() => m_animator;
    public GameObject GetVisual() => m_visual;

    public static bool IsEnemy(Character a, Character b) => BaseAI.IsEnemy(a, b);

    // ---- health ----
    public float GetHealth()
    {
        ZDO zdo = GetZDO();
        if (zdo != null) return zdo.GetFloat(s_healthKey, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetHealth(float health)
    {
        ZDO zdo = GetZDO();
        if (health < 0f) health = 0f;
        float max = GetMaxHealth();
        if (health > max) health = max;
        if (zdo != null) zdo.Set(s_healthKey, health);
        m_localHealth = health;
    }

    public float GetMaxHealth()
    {
        ZDO zdo = GetZDO();
        if (zdo != null) return zdo.GetFloat(s_maxHealthKey, m_localMaxHealth >= 0f ? m_localMaxHealth : GetMaxHealthBase());
        return m_localMaxHealth >= 0f ? m_localMaxHealth : GetMaxHealthBase();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetMaxHealthBase() => m_health * Mathf.Max(1, GetLevel());

    public virtual void SetMaxHealth(float health)
    {
        if (m_localMaxHealth == health && GetMaxHealth() == health) return;
        m_localMaxHealth = health;
        ZDO zdo = GetZDO();
        if (zdo != null) zdo.Set(s_maxHealthKey, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f) return;
        RPC_Heal(0L, hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (IsDead()) return;
        float health = GetHealth();
        if (health <= 0f) return;
        SetHealth(Mathf.Min(health + hp, GetMaxHealth()));
    }

    public virtual bool IsDead() => m_dead;

    // ---- level / tame ----
    public int GetLevel()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetInt(s_levelKey, m_localLevel) : m_localLevel;
    }

    public void SetLevel(int level)
    {
        if (level < 1) level = 1;
        m_localLevel = level;
        ZDO zdo = GetZDO();
        if (zdo != null) zdo.Set(s_levelKey, level);
        SetupMaxHealth();
    }

    public virtual void SetupMaxHealth() { }

    public bool IsTamed()
    {
        ZDO zdo = GetZDO();
        return zdo != null ? zdo.GetBool(s_tamedKey, m_localTamed) : m_localTamed;
    }

    public void SetTamed(bool tamed)
    {
        m_localTamed = tamed;
        ZDO zdo = GetZDO();
        if (zdo != null) zdo.Set(s_tamedKey, tamed);
    }

    // ---- damage ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        // A character another machine owns (another player) takes the hit there.
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_Damage", hit); return; }
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead() || GetHealth() <= 0f) return;
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        float armor = GetBodyArmor();
        if (armor > 0f) hit.ApplyArmor(armor);
        // A player hit by a creature takes the world's group-difficulty factor.
        Character attacker = hit.GetAttacker();
        if (IsPlayer() && attacker != null && !attacker.IsPlayer() && Game.instance != null) hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(transform.position));
        ApplyDamage(hit, true, true, mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        // A creature takes less damage the more players are near (the group-difficulty factor).
        if (!IsPlayer() && Game.instance != null) hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
        float total = hit.GetTotalDamage();
        SetHealth(GetHealth() - total);
        m_lastHit = hit;
        AddStaggerDamage(total * hit.m_staggerMultiplier, hit.m_dir, hit);
        OnDamaged(hit);
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit = null)
    {
        m_staggerDamage += damage;
        float limit = GetMaxHealth() * m_staggerDamageFactor;
        if (m_staggerDamageFactor <= 0f || m_staggerDamage < limit) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        s_characters.Remove(this);
        if (!IsPlayer())
        {
            CharacterDrop drops = GetComponent<CharacterDrop>();
            // The body falls as a ragdoll (one of its death effects), which takes over the drop list.
            foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation, transform))
            {
                Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
                if (ragdoll != null) ragdoll.Setup(Vector3.zero, 0f, 0f, 0f, drops != null && drops.m_dropsEnabled ? drops : null);
            }
            if (drops != null) drops.OnDeath();
            if (m_baseAI != null) m_baseAI.OnDeath();
            if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        m_seman?.ApplyDamageModifiers(ref mods);
        return mods;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetBodyArmor() => 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stagger(Vector3 forceDirection) => RPC_Stagger(0L, forceDirection);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection) { m_staggerDamage = 0f; }
    public bool IsStaggering() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false) { }

    // ---- movement and senses (plain) ----
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up * 0.9f;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 1.8f;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    public bool GetWalk() => m_walk;
    public virtual bool InAttack() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsRiding() => false;
    public virtual bool IsSitting() => false;
    public bool InInterior() => InInterior(transform.position);
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public bool IsFlying() => m_flying;
    public bool InWater() => false;
    public virtual bool InFemaleState() => false;
    public bool IsDebugFlying() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetRunSpeedFactor() => 1f;
    public float GetLiquidLevel() => -10000f;
    public float GetWaterLevel() => -10000f;
    public bool IsWithinDespawnRange() => true;
    public virtual bool CanMove() => true;
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
    }
    public virtual void OnSwimming(Vector3 targetVel, float dt) { }
    public void Jump(bool force = false) { }
    public virtual bool IsBlocking() => m_blocking;
    public float GetStaggerPercentage() => 0f;
}

// Stand-in for the game's WeakSpot (a collider that takes extra damage).
public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}
