// Stand-in for the game's effect and ambience components: EffectList, CharacterAnimEvent, Ragdoll,
// LevelEffects, FootStep, Talker, ZSFX, TimedDestruction, DamageText, LightFlicker, CircleProjector,
// mist (ParticleMist, Demister, Mister), Cover, EffectArea, SnapToGround, StaticPhysics, Floating,
// RandomFlyingBird, Valkyrie, Raven. Rendering, audio and physics are not rebuilt.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID? owner = null)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public bool m_footIK;
    public bool m_headRotation = true;
    public float m_lookWeight = 0.5f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    public void Speed(float speedScale) { }
    public void Chain() { }
}

public class Ragdoll : MonoBehaviour
{
    public float m_velMultiplier = 1f;
    public float m_ttl;
    public EffectList m_removeEffect = new EffectList();
    public bool m_float;
    public float m_floatOffset = -0.1f;
    public bool m_dropItems = true;
    public GameObject m_lootSpawnJoint;
    public ZNetView m_nview;

    public float m_age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    // The dead creature's drops are the ragdoll's now: its CharacterDrop drops nothing itself.
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (characterDrop == null) return;
        SaveLootList(characterDrop);
        characterDrop.SetDropsEnabled(false);
    }

    // Rolls the drop list and keeps it in the ragdoll's ZDO, to fall where the ragdoll lies when it goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLootList(CharacterDrop characterDrop)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("drops", drops.Count);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set("drop_hash" + i, drops[i].Key.name.GetStableHashCode());
            zdo.Set("drop_amount" + i, drops[i].Value);
        }
    }

    // Its owner removes it after m_ttl seconds, dropping the saved loot where it lies.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_age += Time.deltaTime;
        if (m_age < m_ttl) return;
        ZDO zdo = m_nview.GetZDO();
        var drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0, n = zdo.GetInt("drops"); i < n; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(zdo.GetInt("drop_hash" + i)) : null;
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i)));
        }
        CharacterDrop.DropItems(drops, transform.position + Vector3.up * 0.75f, 0.5f);
        DestroyNow();
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    public void SetupLevelVisualization(int level) { }
}

public class FootStep : MonoBehaviour
{
    public enum MotionType { Jog = 1, Run = 2, Sneak = 4, Climbing = 8, Swimming = 16, Land = 32, Walk = 64 }
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128, Metal = 256, Tar = 512, Ashlands = 1024, Lava = 2048, Everything = 4095 }

    public bool m_footlessFootsteps;
    public float m_footlessTriggerDistance = 1f;
    public float m_footstepCullDistance = 20f;
    public List<Transform> m_feet = new List<Transform>();
    public void OnFoot() { }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }

    public float m_visperDistance = 4f;
    public float m_normalDistance = 15f;
    public float m_shoutDistance = 70f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview?.Register<int, string, string>("Say", RPC_Say);
    }

    /// <summary>Says a line to everybody over the object's network view, with its type and the speaker's name.</summary>
    public void Say(Type type, string text)
    {
        Player player = GetComponent<Player>();
        m_nview?.InvokeRPC(ZNetView.Everybody, "Say", (int)type, player != null ? player.GetPlayerName() : name, text);
    }

    /// <summary>A line said by this talker: shown when the local player is within its reach.</summary>
    public void RPC_Say(long sender, int ctype, string user, string text)
    {
        if (Player.m_localPlayer == null || Chat.instance == null) return;
        if (Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) > Reach((Type)ctype)) return;
        Chat.instance.OnNewChatMessage(gameObject, sender, transform.position, (Type)ctype, user, text);
    }

    public float Reach(Type type) => type == Type.Whisper ? m_visperDistance : type == Type.Shout ? m_shoutDistance : m_normalDistance;
}

public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_maxPitch = 1f;
    public float m_minPitch = 1f;
    public float m_maxVol = 1f;
    public float m_minVol = 1f;
    public float m_fadeInDuration;
    public float m_fadeOutDuration;
    public float m_fadeOutDelay;
    public bool m_fadeOutOnAwake;
    public float m_volumeModifier = 1f;

    public void Play() { }
    public void Stop() { }
    public bool IsPlaying() => false;
    public void FadeOut() { }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
    public float GetVolumeModifier() => m_volumeModifier;
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger() => Trigger(m_timeout);
    public void Trigger(float timeout) { Invoke(nameof(DestroyNow), timeout); }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText m_instance;
    public static DamageText instance => m_instance;

    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public int m_largeFontSize = 16;
    public int m_smallFontSize = 8;
    public float m_smallFontDistance = 10f;
    public GameObject m_worldTextBase;

    public void Awake() { m_instance = this; }
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false) { }
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) { }
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) { AddInworldText(type, pos, 0f, text, player); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf) { }
}

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeDuration = 0.2f;
    public float m_fadeInDuration;
    public float m_baseIntensity = 1f;
    public Light m_light;

    public void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public float m_speed = 0.1f;
    public float m_turns = 1f;
    public float m_start;
    public bool m_sliceLines;
    public GameObject m_prefab;
    public LayerMask m_mask;
    public List<GameObject> m_segments = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    public void CreateSegments() { }
}

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist m_instance;
    public static ParticleMist instance => m_instance;

    public List<Heightmap.Biome> m_biomes = new List<Heightmap.Biome>();
    public float m_minAlpha = 0.3f;
    public float m_noiseSpeed = 1f;
    public float m_noiseScale = 0.1f;
    public float m_localRange = 10f;
    public int m_localEmission = 50;
    public float m_distantMinRange = 30f;
    public float m_distantMaxRange = 80f;
    public float m_distantEmission = 10f;

    public void Awake() { m_instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllForcefields(List<Demister> fields) { fields.AddRange(Demister.GetDemisters()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideOtherDemister(List<Demister> fields, Vector3 p, float radius, Demister ignore)
    {
        foreach (Demister d in fields)
            if (d != null && d != ignore && Vector3.Distance(d.transform.position, p) + radius < d.m_forceField.endRange) return true;
        return false;
    }

    public static bool IsMistBlocked(Vector3 p) => Demister.GetDemisters().Exists(d => d != null && Vector3.Distance(d.transform.position, p) < d.m_forceField.endRange);
}

public class Demister : MonoBehaviour
{
    public static List<Demister> m_instances = new List<Demister>();

    public float m_disableForcefieldDelay;
    public ParticleSystemForceField m_forceField;
    public bool m_isOn = true;

    public void Awake()
    {
        if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>();
    }

    public void OnEnable() { if (!m_instances.Contains(this)) m_instances.Add(this); }
    public void OnDisable() { m_instances.Remove(this); }
    public static List<Demister> GetDemisters() => m_instances;
}

public class Mister : MonoBehaviour
{
    public static List<Mister> m_instances = new List<Mister>();

    public float m_radius = 50f;
    public float m_height = 10f;

    public void Awake() { if (!m_instances.Contains(this)) m_instances.Add(this); }
    public void OnDestroy() { m_instances.Remove(this); }
    public static List<Mister> GetMisters() => m_instances;

    public static List<Mister> GetDemistersSorted(Vector3 refPoint)
    {
        var list = new List<Mister>(m_instances);
        list.Sort((a, b) => Vector3.Distance(a.transform.position, refPoint).CompareTo(Vector3.Distance(b.transform.position, refPoint)));
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideMister(Vector3 p, float radius = 0f)
    {
        foreach (Mister m in m_instances) if (m != null && m.Inside(p, radius)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideOtherMister(Vector3 p, Mister ignore)
    {
        foreach (Mister m in m_instances) if (m != null && m != ignore && m.Inside(p, 0f)) return true;
        return false;
    }

    public bool Inside(Vector3 p, float radius) =>
        Utils.DistanceXZ(p, transform.position) < m_radius + radius && p.y - radius < transform.position.y + m_height;
}

public class Cover : MonoBehaviour
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = false;
    }

    public static bool IsUnderRoof(Vector3 startPos) => false;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64,
        PrivateProperty = 128, Everything = 255
    }

    public static List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;
    public float m_radius = 5f;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    public void OnDestroy() { s_allAreas.Remove(this); }
    public float GetRadius() => m_collider is SphereCollider s ? s.radius : m_radius;
    public static List<EffectArea> GetAllAreas() => s_allAreas;

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_allAreas)
            if (a != null && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) < a.GetRadius() + radius) return a;
        return null;
    }

    public static int GetBaseValue(Vector3 p, float radius)
    {
        int n = 0;
        foreach (EffectArea a in s_allAreas)
            if (a != null && (a.m_type & Type.PlayerBase) != 0 && Vector3.Distance(a.transform.position, p) < a.GetRadius() + radius) n++;
        return n;
    }
}

public class SnapToGround : MonoBehaviour
{
    public static List<SnapToGround> m_allSnappers = new List<SnapToGround>();

    public float m_offset;
    public bool m_inized;

    public void Awake() { if (!m_allSnappers.Contains(this)) m_allSnappers.Add(this); }
    public void OnDestroy() { m_allSnappers.Remove(this); }

    public static void SnappAll()
    {
        foreach (SnapToGround s in new List<SnapToGround>(m_allSnappers)) if (s != null) s.Snap();
    }

    public void Snap()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        p.y = ZoneSystem.instance.GetGroundHeight(p) + m_offset;
        transform.position = p;
    }
}

public class StaticPhysics : MonoBehaviour
{
    public bool m_pushUp = true;
    public bool m_fall = true;
    public bool m_checkSolids;
}

[Flags]
public enum LiquidType { Water = 0, Tar = 1, All = 10 }

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_balanceForceFraction = 0.02f;
    public float m_damping = 0.05f;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    public bool IsInWater() => false;
    public bool HaveLiquidLevel() => false;
}

public class RandomFlyingBird : MonoBehaviour
{
    public float m_flyRange = 20f;
    public float m_minAlt = 5f;
    public float m_maxAlt = 20f;
    public float m_speed = 10f;
    public float m_turnRate = 10f;
    public float m_wpDuration = 4f;
    public float m_flapDuration = 2f;
    public float m_sailDuration = 4f;
    public float m_landChance = 0.5f;
    public float m_landDuration = 2f;
    public float m_avoidDangerDistance = 4f;
    public bool m_noRandomFlightAtNight = true;
    public float m_randomNoiseIntervalMin = 3f;
    public float m_randomNoiseIntervalMax = 6f;
    public bool m_noNoiseAtNight = true;
    public EffectList m_randomNoise = new EffectList();
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
}

public class Valkyrie : MonoBehaviour
{
    public float m_startPause = 10f;
    public float m_speed = 10f;
    public float m_turnRate = 5f;
    public float m_dropHeight = 10f;
    public float m_startAltitude = 500f;
    public float m_descentAltitude = 100f;
    public float m_startDistance = 500f;
    public float m_startDescentDistance = 200f;
    public Vector3 m_attachOffset = new Vector3(0f, 0f, 1f);
    public float m_textDuration = 5f;
    public string m_introTopic = "";
    public string m_introText = "";
    public Transform m_attachPoint;
}

public class Raven : MonoBehaviour, Hoverable, Interactable, IDestructible
{
    [Serializable]
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public Raven m_static;
    }

    public static bool m_tutorialsEnabled = true;
    public static List<RavenText> m_tempTexts = new List<RavenText>();
    public static List<RavenText> m_staticTexts = new List<RavenText>();

    public GameObject m_visual;
    public GameObject m_exclamation;
    public string m_name = "Name";
    public bool m_isMunin;
    public bool m_autoTalk = true;
    public float m_idleEffectIntervalMin = 10f;
    public float m_idleEffectIntervalMax = 20f;
    public float m_spawnDistance = 15f;
    public float m_despawnDistance = 20f;
    public float m_autoTalkDistance = 3f;
    public float m_enemyCheckDistance = 10f;
    public float m_rotateSpeed = 10f;
    public float m_minRotationAngle = 15f;
    public float m_dialogVisibleTime = 10f;
    public float m_longDialogVisibleTime = 10f;
    public float m_dontFlyDistance = 3f;
    public float m_textOffset = 1.5f;
    public float m_textCullDistance = 20f;
    public float m_randomTextInterval = 30f;
    public float m_randomTextIntervalImportant = 10f;
    public List<string> m_randomTextsImportant = new List<string>();
    public List<string> m_randomTexts = new List<string>();
    public EffectList m_idleEffect = new EffectList();
    public EffectList m_despawnEffect = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(RavenText text, bool forceTeleport) { }
    public string GetHoverText() => "";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void Damage(HitData hit) { }
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public static void AddTempText(string key, string topic, string text, string label, bool munin) { }
    public static bool IsInstantiated() => false;
}
