// Stand-in for the game's creature AI: BaseAI (senses, alert state, movement), MonsterAI,
// AnimalAI, Pathfinding, and taming/breeding (Tameable, Procreation, EggGrow).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason { Damage, Building, Theif }

    public static List<BaseAI> m_instances = new List<BaseAI>();
    public static List<BaseAI> BaseAIInstances => m_instances;

    static readonly int s_alertKey = ZDOVars.s_alert;
    static readonly int s_aggravatedKey = "aggravated".GetStableHashCode();
    static readonly int s_huntPlayerKey = "huntplayer".GetStableHashCode();
    static readonly int s_patrolKey = ZDOVars.s_patrol;
    static readonly int s_patrolPointKey = ZDOVars.s_patrolPoint;

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;
    public float m_idleSoundChance = 0.5f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_serpentMovement;
    public float m_serpentTurnRadius = 20f;
    public float m_jumpInterval;
    public bool m_randomCircleInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_randomFly;
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    public float m_maxLandAltitude = 5f;
    public float m_takeoffTime = 5f;
    public float m_flyAltitudeMin = 3f;
    public float m_flyAltitudeMax = 10f;
    public float m_flyAbsMinAltitude = 32f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_avoidLava = true;
    public bool m_skipLavaTargets;
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public float m_fleeRange = 25f;
    public float m_fleeAngle = 45f;
    public float m_fleeInterval = 2f;

    public Character m_character;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Tameable m_tamable;
    public bool m_alerted;
    public bool m_huntPlayer;
    public bool m_aggravated;
    public Vector3 m_patrolPoint = Vector3.zero;
    public bool m_patrol;
    public Vector3 m_spawnPoint;
    public Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    public float m_lastFindPathTime;
    public bool m_lastFindPathResult;
    public List<Vector3> m_path = new List<Vector3>();
    public float m_timeSinceHurt = 99999f;
    public float m_regenTimer;
    public ZDOID m_targetInfo = ZDOID.None;
    public Vector3 m_lookAt;
    public bool m_stopped;

    public virtual void Awake()
    {
        if (!m_instances.Contains(this)) m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
    }

    public virtual void OnDestroy() { m_instances.Remove(this); }

    public virtual void Start() { }

    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return true;
    }

    public static List<BaseAI> GetAllInstances() => m_instances;
    public Character GetCharacter() => m_character;

    // ---- alert ----
    public bool IsAlerted()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetBool(s_alertKey, m_alerted);
        return m_alerted;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_alertKey, alert);
    }

    public virtual void Alert() { SetAlerted(true); }

    public bool IsAggravated() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_aggravatedKey, m_aggravated) : m_aggravated;
    public bool IsAggravatable() => m_aggravatable;
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_aggravatedKey, aggro);
    }

    public static void AggravateAllInArea(Vector3 point, float radius, AggravatedReason reason)
    {
        foreach (BaseAI ai in m_instances)
            if (ai != null && ai.IsAggravatable() && Vector3.Distance(point, ai.transform.position) < radius) ai.SetAggravated(true, reason);
    }

    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_huntPlayerKey, hunt);
    }

    public void SetTargetInfo(ZDOID targetID) { m_targetInfo = targetID; }

    // ---- senses ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        bool ta = a.IsTamed(), tb = b.IsTamed();
        if (ta || tb)
        {
            if (ta && tb) return false;
            if (ta && b.IsPlayer() || tb && a.IsPlayer()) return false;
            if (ta) return fb != Character.Faction.Players;
            return fa != Character.Faction.Players;
        }
        if (fa == Character.Faction.Players && fb == Character.Faction.Players)
        {
            var pa = a as Player; var pb = b as Player;
            return pa != null && pb != null && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        }
        return fa != fb;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    public virtual Character GetTargetCreature() => null;
    public virtual StaticTarget GetTargetStatic() => null;
    public virtual bool HaveTarget() => GetTargetCreature() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) => CanSenseTarget(transform, m_character != null ? m_character.GetEyePoint() : transform.position, m_hearRange, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (target == null) return false;
        return CanHearTarget(me, hearRange, target) || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, target);
    }

    public bool CanHearTarget(Character target) => CanHearTarget(transform, m_hearRange, target);

    public static bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (target == null) return false;
        float range = hearRange;
        if (target is Player p) range = Mathf.Min(range, p.GetNoiseRange());
        return Vector3.Distance(target.transform.position, me.position) < range;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target) => CanSeeTarget(transform, m_character != null ? m_character.GetEyePoint() : transform.position, m_viewRange, m_viewAngle, IsAlerted(), m_mistVision, target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (target == null) return false;
        if (Vector3.Distance(target.transform.position, me.position) > viewRange) return false;
        if (alerted) return true;
        Vector3 dir = target.transform.position - me.position;
        return Vector3.Angle(dir, me.forward) <= viewAngle;
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        return Vector3.Angle(dir, transform.forward) < minAngle;
    }

    // ---- movement ----
    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_patrolKey, true);
            m_nview.GetZDO().Set(s_patrolPointKey, point);
        }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_patrolKey, false);
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(dist, 0.01f))
        {
            StopMoving();
            return true;
        }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : 5f;
        Vector3 step = delta.normalized * Mathf.Min(delta.magnitude, speed * dt);
        transform.position += step;
        m_character?.SetMoveDir(delta.normalized);
        m_stopped = false;
        return false;
    }

    public bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character?.SetMoveDir(dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero);
        m_character?.SetRun(run);
        m_stopped = dir.sqrMagnitude <= 0f;
    }

    public void StopMoving()
    {
        m_stopped = true;
        m_character?.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        m_lookAt = point;
        Vector3 dir = point - transform.position;
        m_character?.SetLookDir(dir);
    }

    public void LookTowards(Vector3 dir) { m_character?.SetLookDir(dir); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPath(Vector3 target)
    {
        m_lastFindPathTarget = target;
        m_lastFindPathTime = Time.time;
        m_lastFindPathResult = true;
        m_path.Clear();
        m_path.Add(target);
        return true;
    }

    public bool HavePath(Vector3 target) => true;

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.001f) away = transform.forward;
        MoveTo(dt, transform.position + away.normalized * m_fleeRange, 0f, true);
        return true;
    }

    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IdleMovement(float dt) { }
    public void Follow(GameObject go, float dt) { if (go != null) MoveTo(dt, go.transform.position, 3f, false); }
    public virtual bool IsSleeping() => false;
    public bool HasZDOOwner() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().HasOwner();
    public void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; Alert(); }
    public virtual void OnDeath() { }
    public float GetTimeSinceHurt() => m_timeSinceHurt;
    public bool CanUseAttack(ItemDrop.ItemData item) => item != null;
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeUnreachableSinceAttacking = 30f;
    public float m_fleeUnreachableSinceHurt = 20f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeInLava = true;
    public bool m_fleePheromoneMin;
    public bool m_circulateWhileCharging;
    public bool m_circulateWhileChargingFlying;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public int m_privateAreaTriggerTreshold = 4;
    public float m_interceptTimeMax;
    public float m_interceptTimeMin;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public bool m_noiseWakeup;
    public float m_maxNoiseWakeupRange = 50f;
    public EffectList m_wakeupEffects = new EffectList();
    public EffectList m_sleepEffects = new EffectList();
    public float m_wakeUpDelayMin;
    public float m_wakeUpDelayMax;
    public float m_fallAsleepDistance;
    public bool m_avoidLand;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public bool m_despawnInDay;
    public bool m_eventCreature;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public bool m_beenAtLastPos;
    public float m_timeSinceSensedTargetCreature;
    public float m_updateTargetTimer;
    public float m_timeSinceAttacking;
    public GameObject m_follow;
    public ItemDrop m_consumeTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            UpdateTarget(m_character as Humanoid, dt, out _, out _);
        }
        m_timeSinceSensedTargetCreature += dt;
        // The hunted player knows it each frame: its targeted (and, when lately heard or seen, sensed) timer restarts.
        if (m_targetCreature is Player hunted) hunted.OnTargeted(m_timeSinceSensedTargetCreature < 2f, IsAlerted());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        // A target that died, became a friend or went unsensed for 10 s is given up.
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature) || m_timeSinceSensedTargetCreature > 10f))
            m_targetCreature = null;
        if (m_targetCreature == null)
        {
            // The nearest enemy it hears or sees becomes its target.
            Character best = null;
            float bestDist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == m_character || c.IsDead() || !IsEnemy(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < bestDist && CanSenseTarget(c)) { best = c; bestDist = d; }
            }
            m_targetCreature = best;
        }
        if (m_targetCreature != null)
        {
            canHearTarget = CanHearTarget(m_targetCreature);
            canSeeTarget = CanSeeTarget(m_targetCreature);
            if (CanSenseTarget(m_targetCreature))
            {
                m_timeSinceSensedTargetCreature = 0f;
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                m_beenAtLastPos = false;
                // A creature that senses its target is alerted.
                if (!IsAlerted()) Alert();
            }
        }
    }

    public override Character GetTargetCreature() => m_targetCreature;
    public override StaticTarget GetTargetStatic() => m_targetStatic;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public void SetTarget(Character attacker) { m_targetCreature = attacker; }
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakeTame()
    {
        m_character?.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public bool DespawnInDay() => m_despawnInDay;
    public void SetEventCreature(bool despawn) { m_eventCreature = despawn; }
    public bool IsEventCreature() => m_eventCreature;
    public override bool IsSleeping() => m_sleeping;
    public void Wakeup() { m_sleeping = false; }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;
    public Character m_target;
    public float m_inDangerTimer;
    public float m_updateTargetTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        return base.UpdateAI(dt);
    }

    public override Character GetTargetCreature() => m_target;
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig,
        BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen
    }

    public static Pathfinding m_instance;
    public static Pathfinding instance => m_instance;

    public LayerMask m_layers;
    public List<string> m_waterLayers = new List<string>();
    public float m_tileSize = 64f;
    public float m_defaultCost = 1f;
    public float m_waterCost = 4f;
    public float m_linkCost = 10f;
    public float m_linkWidth = 1f;
    public float m_updateInterval = 5f;
    public Dictionary<Vector3Int, object> m_tiles = new Dictionary<Vector3Int, object>();

    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (ReferenceEquals(m_instance, this)) m_instance = null; }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return true;
    }
}

public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public EffectList m_unSummonEffect = new EffectList();
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_levelUpFactor = 1f;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    public List<string> m_randomStartingName = new List<string>();
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingBoostMultiplier = 2f;
    public bool m_nameBeforeText = true;
    public string m_tameText = "$hud_tamedwithfood";

    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public Procreation m_procreation;
    public float m_lastPetTime;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_procreation = GetComponent<Procreation>();
        if (m_startsTamed && m_character != null) m_character.SetTamed(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
    public string GetName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("TamedName".GetStableHashCode(), "") : "";
    public string GetText() => GetName();
    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("TamedName".GetStableHashCode(), text ?? "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_character == null || !m_character.IsTamed()) return false;
        m_lastPetTime = Time.time;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool IsHungry() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_character == null || m_character.IsTamed()) return;
        m_monsterAI?.MakeTame();
        m_character.SetTamed(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsPlayer() || Vector3.Distance(c.transform.position, point) > radius) continue;
            Tameable t = c.GetComponent<Tameable>();
            if (t != null) t.Tame();
        }
    }

    public bool HaveSaddle() => m_saddle != null && m_saddle.isActiveAndEnabled;
    public void SetSaddle(bool enabled) { if (m_saddle != null) m_saddle.enabled = enabled; }
    public bool DropSaddle(Vector3 userPoint) => false;
    public float GetTameness() => m_character != null && m_character.IsTamed() ? 100f : 0f;
    public void Command(Humanoid user, bool message = true) { }
    public void UnSummon() { if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate() { }
    public bool IsPregnant() => false;
    public bool ReadyForProcreation() => false;
}

public class EggGrow : MonoBehaviour, Hoverable
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_updateInterval = 5f;
    public bool m_requireNearbyFire = true;
    public bool m_requireUnderRoof = true;
    public float m_requireCoverPercentige = 0.7f;
    public EffectList m_hatchEffect = new EffectList();
    public GameObject m_growingObject;
    public GameObject m_notGrowingObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate() { }
    public string GetHoverText() => "";
    public string GetHoverName() => "";
}
