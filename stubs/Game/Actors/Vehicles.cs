// Stand-in for the game's equipment visuals and ridden/controlled things: VisEquipment,
// PlayerController, PlayerCustomizaton, Ship, ShipControlls, ShipEffects, Vagon, Sadle, Chair.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nViewOverride;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public CapsuleCollider[] m_clothColliders = new CapsuleCollider[0];
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public bool m_useAllTrails;
    public Player m_playerComponent;

    public int m_leftItem;
    public int m_rightItem;
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_beardItem;
    public int m_hairItem;
    public int m_utilityItem;
    public string m_trinketItem = "";
    public int m_leftBackItem;
    public int m_rightBackItem;
    public int m_leftItemVariant;
    public int m_shoulderItemVariant;
    public int m_leftBackItemVariant;
    public Vector3 m_skinColor = Vector3.zero;
    public Vector3 m_hairColor = Vector3.zero;
    public int m_modelIndex;

    public GameObject m_leftItemInstance;
    public GameObject m_rightItemInstance;
    public GameObject m_helmetItemInstance;
    public List<GameObject> m_chestItemInstances = new List<GameObject>();
    public List<GameObject> m_legItemInstances = new List<GameObject>();
    public List<GameObject> m_shoulderItemInstances = new List<GameObject>();
    public List<GameObject> m_utilityItemInstances = new List<GameObject>();
    public List<GameObject> m_trinketItemInstances = new List<GameObject>();
    public GameObject m_beardItemInstance;
    public GameObject m_hairItemInstance;
    public GameObject m_leftBackItemInstance;
    public GameObject m_rightBackItemInstance;

    public int m_currentLeftItemHash;
    public int m_currentRightItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentBeardItemHash;
    public int m_currentHairItemHash;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    public int m_currentLeftBackItemHash;
    public int m_currentRightBackItemHash;
    public int m_currentModelIndex;
    public int m_currentSkinColor;
    public int m_currentHairColor;

    public ZNetView m_nview;

    static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void Awake()
    {
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
        if (m_playerComponent == null) m_playerComponent = GetComponent<Player>();
    }

    public void Update() => UpdateVisuals();

    public void UpdateVisuals()
    {
        UpdateEquipmentVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        m_currentLeftItemHash = m_leftItem;
        m_currentRightItemHash = m_rightItem;
        m_currentChestItemHash = m_chestItem;
        m_currentLegItemHash = m_legItem;
        m_currentHelmetItemHash = m_helmetItem;
        m_currentShoulderItemHash = m_shoulderItem;
        m_currentUtilityItemHash = m_utilityItem;
        m_currentTrinketItemHash = Hash(m_trinketItem);
        m_currentBeardItemHash = m_beardItem;
        m_currentHairItemHash = m_hairItem;
        m_currentLeftBackItemHash = m_leftBackItem;
        m_currentRightBackItemHash = m_rightBackItem;
        m_currentModelIndex = m_modelIndex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        var go = new GameObject(prefab.name);
        go.transform.SetParent(joint, false);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLeftItem(int itemHash, int variant, int quality = 1) { m_leftItem = itemHash; m_leftItemVariant = variant; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightItem(int itemHash, int quality = 1) { m_rightItem = itemHash; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLeftBackItem(int itemHash, int variant, int quality = 1) { m_leftBackItem = itemHash; m_leftBackItemVariant = variant; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRightBackItem(int itemHash, int quality = 1) { m_rightBackItem = itemHash; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChestItem(int itemHash) { m_chestItem = itemHash; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLegItem(int itemHash) { m_legItem = itemHash; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHelmetItem(int itemHash) { m_helmetItem = itemHash; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShoulderItem(int itemHash, int variant, int quality = 1) { m_shoulderItem = itemHash; m_shoulderItemVariant = variant; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUtilityItem(int itemHash) { m_utilityItem = itemHash; }
    public void SetTrinketItem(string name) { m_trinketItem = name ?? ""; }
    public void SetBeardItem(int itemHash) { m_beardItem = itemHash; }
    public void SetHairItem(int itemHash) { m_hairItem = itemHash; }
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    public void SetModel(int index) { m_modelIndex = index; }

    public bool SetRightHandEquipped(int hash) { m_currentRightItemHash = hash; return true; }
    public bool SetLeftHandEquipped(int hash, int variant) { m_currentLeftItemHash = hash; return true; }
    public bool SetChestEquipped(int hash) { m_currentChestItemHash = hash; return true; }
    public bool SetLegEquipped(int hash) { m_currentLegItemHash = hash; return true; }
    public bool SetHelmetEquipped(int hash, int hairHash) { m_currentHelmetItemHash = hash; return true; }
    public bool SetShoulderEquipped(int hash, int variant) { m_currentShoulderItemHash = hash; return true; }
    public bool SetUtilityEquipped(int hash) { m_currentUtilityItemHash = hash; return true; }

    public Transform GetLeftHand() => m_leftHand;
    public Transform GetRightHand() => m_rightHand;
    public int GetModelIndex() => m_modelIndex;
    public bool IsWeaponVisible() => true;
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
    public static bool m_invertCameraY;
    public static float m_gamepadSens = 1f;
    public static bool HasInputDelay;
    public float m_minDodgeTime = 0.2f;
    public Player m_character;
    public ZNetView m_nview;

    public void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    public void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        TakeInput(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => m_character != null && m_character.TakeInput();
    public bool InInventoryEtc() => false;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public Color m_skinColor0 = Color.white;
    public Color m_skinColor1 = Color.white;
    public Color m_hairColor0 = Color.white;
    public Color m_hairColor1 = Color.white;
    public float m_hairMaxLevel = 1f;
    public float m_hairMinLevel = 0.1f;

    public static bool BarberBlocksLook() => false;
}

public class Ship : MonoBehaviour, IDoodadController, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public enum Speed { Stop, Back, Slow, Half, Full }

    public static List<Ship> s_currentShips = new List<Ship>();

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public float m_sailForceOffset;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_rudderRotationMax = 30f;
    public float m_minWaterImpactForce = 2.5f;
    public float m_minWaterImpactInterval = 2f;
    public float m_waterImpactDamage = 10f;
    public float m_upsideDownDmgInterval = 1f;
    public float m_upsideDownDmg = 20f;
    public EffectList m_waterImpactEffect = new EffectList();
    public bool m_sailWasInPosition;
    public Vector3 m_windChangeVelocity = Vector3.zero;
    public Speed m_speed;
    public float m_rudder;
    public float m_rudderValue;
    public float m_sendRudderTime;
    public float m_ashlandsReady;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public Cloth m_sailCloth;
    public List<Player> m_players = new List<Player>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!s_currentShips.Contains(this)) s_currentShips.Add(this);
        if (!Instances.Contains(this)) Instances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
            m_nview.Register("Stop", RPC_Stop);
            m_nview.Register<float>("Rudder", RPC_Rudder);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    public void OnDestroy() { s_currentShips.Remove(this); Instances.Remove(this); }
    public void FixedUpdate()
    {
        // Aboard: the player who holds the helm (the stand-in ship has no deck of its own to stand on).
        long user = m_shipControlls != null ? m_shipControlls.GetUser() : 0L;
        m_players.Clear();
        if (user != 0L) m_players.AddRange(Player.GetAllPlayers().FindAll(p => p.GetPlayerID() == user));
        CustomFixedUpdate(Time.fixedDeltaTime);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSailSize(float dt) { }

    public static Ship GetLocalShip()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return null;
        foreach (Ship s in s_currentShips) if (s != null && s.m_players.Contains(p)) return s;
        return null;
    }

    // The controls go to the ship's owner, which learns who sent them.
    public void Forward() => m_nview?.InvokeRPC("Forward");
    public void Backward() => m_nview?.InvokeRPC("Backward");
    public void Rudder(float rudder) => m_nview?.InvokeRPC("Rudder", rudder);
    public void Stop() => m_nview?.InvokeRPC("Stop");
    // Forward and backward step one place along this order.
    public static readonly Speed[] s_speedOrder = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Forward(long sender) { int i = Array.IndexOf(s_speedOrder, GetSpeedSetting()); if (i < s_speedOrder.Length - 1) m_nview.GetZDO().Set(ZDOVars.s_forward, (int)(m_speed = s_speedOrder[i + 1])); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Backward(long sender) { int i = Array.IndexOf(s_speedOrder, GetSpeedSetting()); if (i > 0) m_nview.GetZDO().Set(ZDOVars.s_forward, (int)(m_speed = s_speedOrder[i - 1])); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Rudder(long sender, float value) { m_rudderValue = value; }
    public void RPC_Stop(long sender) { m_nview.GetZDO().Set(ZDOVars.s_forward, (int)(m_speed = Speed.Stop)); }
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
    // The setting is kept in the ship's ZDO (s_forward), so it follows the ship to a new owner.
    public Speed GetSpeedSetting() => m_nview != null && m_nview.IsValid() ? (Speed)m_nview.GetZDO().GetInt(ZDOVars.s_forward, (int)m_speed) : m_speed;
    public float GetWindAngle() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor() => 1f;
    public bool IsPlayerInBoat(ZDOID zdoid) => m_players.Exists(p => p != null && p.GetZDOID() == zdoid);
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool IsPlayerInBoat(long playerID) => m_players.Exists(p => p != null && p.GetPlayerID() == playerID);
    public bool HaveControllingPlayer() => m_shipControlls != null && m_shipControlls.HaveValidUser();
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public void OnUseStop(Player player) { }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => this;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public Ship m_ship;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = m_ship != null ? m_ship.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
            m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        }
    }

    /// <summary>Asks the ship's owner for the helm.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestControl", p.GetPlayerID());
        return true;
    }

    /// <summary>The ship's owner: the helm goes to the asking player while nobody else holds it; its
    /// user is kept in the ship's ZDO, and the asker (sender) gets the answer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == 0L || GetUser() == playerID;
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    /// <summary>The asker: a granted helm seats the local player and gives it the ship's controls.</summary>
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player p = Player.m_localPlayer;
        if (!granted || p == null) return;
        p.AttachStart(m_attachPoint, null, false, false, true, m_attachAnimation, m_detachOffset);
        p.StartDoodadControl(this);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    public bool HaveValidUser() => GetUser() != 0L;
    public bool IsLocalUser() => Player.m_localPlayer != null && GetUser() == Player.m_localPlayer.GetPlayerID();

    public void OnUseStop(Player player) { if (player != null && m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID()); }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => m_ship;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public class ShipEffects : MonoBehaviour
{
    public Transform m_shadow;
    public float m_offset = 0.01f;
    public float m_minimumWakeVel = 5f;
    public GameObject m_speedWakeRoot;
    public GameObject m_wakeSoundRoot;
    public GameObject m_inWaterSoundRoot;
    public float m_audioFadeDuration = 0.2f;
    public AudioSource m_sailSound;
    public float m_sailFadeDuration = 1f;
    public GameObject m_splashEffects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWake(bool enabled, float dt) { }
}

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public Transform m_attachPoint;
    public string m_name = "Wagon";
    public float m_detachDistance = 2f;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
    public Container m_container;
    public Transform m_lineAttachPoints0;
    public Transform m_lineAttachPoints1;
    public Vector3 m_lineAttachOffset = new Vector3(0f, 1f, 0f);
    public float m_breakForce = 10000f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1.5f;
    public float m_maxPitchVel = 10f;
    public float m_maxVol = 1f;
    public float m_maxVolVel = 10f;
    public float m_audioChangeSpeed = 2f;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public List<AudioSource> m_wheelLoops = new List<AudioSource>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public GameObject m_attachedObject;
    public ConfigurableJoint m_attachJoin;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!m_instances.Contains(this)) m_instances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        }
    }

    public void OnDestroy() { m_instances.Remove(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (IsAttached(character)) Detach();
        else { RPC_RequestOwn(0L); m_attachedObject = character.gameObject; }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOwn(long sender) { }
    public void Detach() { m_attachedObject = null; }
    public bool IsAttached(Character character) => character != null && m_attachedObject == character.gameObject;
    public bool IsAttached() => m_attachedObject != null;
    public bool InUse() => IsAttached();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMass()
    {
        if (m_body == null) return;
        float weight = m_container != null ? m_container.GetInventory().GetTotalWeight() : 0f;
        m_body.mass = m_baseMass + weight * m_itemWeightMassFactor;
    }
}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;
    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
            m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        }
    }

    /// <summary>Asks the creature's owner for the saddle; a rider is known by its character's UserID.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestControl", p.GetZDOID().UserID);
        return true;
    }

    /// <summary>The creature's owner: a free saddle, or the one the asker already holds, goes to the
    /// asker; its user is kept in the creature's ZDO, and the asker (sender) gets the answer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = GetUser() == 0L || GetUser() == playerID;
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    /// <summary>The asker: a granted saddle seats the local player and gives it the creature's controls.</summary>
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player p = Player.m_localPlayer;
        if (!granted || p == null) return;
        p.AttachStart(m_attachPoint, null, false, false, false, m_attachAnimation, m_detachOffset);
        p.StartDoodadControl(this);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    public bool HaveValidUser() => GetUser() != 0L;
    public float GetStamina() => m_maxStamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool UpdateRiding(float dt) => m_character != null && !m_character.IsDead() && HaveValidUser();

    // The rider gets off, and the saddle is freed.
    public void OnUseStop(Player player)
    {
        if (player == null) return;
        player.AttachStop();
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetZDOID().UserID);
    }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        p.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
