// Stand-in for the game's Player (the player character: the local player, the list of players,
// stamina/eitr, food, building placement, known recipes, teleport, custom data).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits
    }

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    [Serializable]
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time;
        public float m_duration;
        public string m_animation = "";
        public string m_doneAnimation = "";
        public float m_staminaDrain;
        public float m_eitrDrain;
        public EffectList m_startEffect;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static List<string> m_addUniqueKeyQueue = new List<string>();
    public static bool m_debugMode;

    static readonly int s_playerIdKey = ZDOVars.s_playerID;
    static readonly int s_playerNameKey = ZDOVars.s_playerName;
    static readonly int s_staminaKey = ZDOVars.s_stamina;
    static readonly int s_eitrKey = "eitr".GetStableHashCode();
    static readonly int s_pvpKey = ZDOVars.s_pvp;

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_scrollSens = 4f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenTimeMultiplier = 1f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_weightStaminaFactor = 0.1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_autoPickupRange = 2f;
    public float m_maxCarryWeight = 300f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_hardDeathCooldown = 10f;
    public float m_baseCameraShake = 4f;
    public float m_placeDelay = 0.4f;
    public float m_removeDelay = 0.25f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_baseEitr;
    public float m_foodEitrMultiplier = 1f;
    public EffectList m_drownEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public EffectList m_removeEffects = new EffectList();
    public EffectList m_dodgeEffects = new EffectList();
    public EffectList m_autopickupEffects = new EffectList();
    public EffectList m_skillLevelupEffects = new EffectList();
    public EffectList m_equipStartEffects = new EffectList();
    public GameObject m_placeMarker;
    public GameObject m_tombstone;
    public GameObject m_valkyrie;
    public Sprite m_textIcon;
    public float m_baseValueUpdateRate = 1f;
    public int m_interactMask;
    public int m_removeRayMask;
    public int m_placeRayMask;
    public int m_placeGroundRayMask;
    public int m_placeWaterRayMask;
    public int m_autoPickupMask;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public Skills m_skills;
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public bool m_hideUnavailable;
    public static bool m_enableAutoPickup = true;
    public bool m_underRoof = true;
    public bool m_pvp;
    public bool m_godMode;
    public bool m_ghostMode;
    public bool m_debugFly;
    public bool m_autoRun;
    public bool m_intro;
    public bool m_firstSpawn = true;
    public bool m_crouchToggled;
    public bool m_teleporting;
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public float m_teleportCooldown;
    public Vector3 m_teleportFromPos;
    public Quaternion m_teleportFromRot;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_timeSinceDeath = 999999f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_staminaRegenTimer;
    public float m_eitr;
    public float m_maxEitr;
    public float m_eitrRegenTimer;
    public float m_lookPitch;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_placePressedTime = -1000f;
    public int m_placeRotation;
    public float m_placeRotationDegrees = 22.5f;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Piece m_hoveringPiece;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_modelIndex;
    public string m_guardianPower = "";
    public int m_guardianPowerHash;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public CraftingStation m_currentStation;
    public Ship m_shipControl;
    public IDoodadController m_doodadController;
    public Chair m_attachedToShipChair;
    public bool m_attached;
    public bool m_attachedToShip;
    public string m_attachAnimation = "";
    public bool m_sleeping;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public Collider[] m_attachColliders;
    public int m_comfortLevel;
    public float m_drownDamageTimer;
    // Seconds since a creature last targeted / sensed this player: high at the start (nobody hunts a
    // new player), counted up each frame, reset by a creature's aggro or attack.
    public float m_timeSinceTargeted = 999999f;
    public float m_timeSinceSensed = 999999f;
    public float m_stealthFactorUpdateTimer;
    public float m_stealthFactor;
    public float m_wakeupTimer = -1f;
    public float m_noise;
    public string m_emoteState = "";
    public int m_emoteID;
    public bool m_inDungeon;
    public float m_equipmentModifierValues;
    public Queue<MinorActionData> m_actionQueue = new Queue<MinorActionData>();

    string m_localPlayerName = "";
    long m_localPlayerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<float>("UseStamina", RPC_UseStamina);
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", RPC_TeleportTo);
        m_maxStamina = m_baseStamina;
        m_stamina = m_baseStamina;
        m_health = m_baseHP;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null && m_localPlayerID == 0L) SetPlayerID(profile.GetPlayerID(), profile.GetName());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (ReferenceEquals(m_localPlayer, this)) UpdatePlacement(TakeInput(), Time.deltaTime);
        UpdateTeleport(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate() { }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        UpdateStats(dt);
        UpdateTargeted(dt);
        if (m_timeSinceDeath < 999999f) m_timeSinceDeath += dt;
    }

    public void UpdateTargeted(float dt)
    {
        m_timeSinceTargeted += dt;
        m_timeSinceSensed += dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_dead = false;
        m_timeSinceDeath = 999999f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !InCutscene();

    // ---- players ----
    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player p in GetAllPlayers()) if (p.GetPlayerID() == playerID) return p;
        return null;
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in GetAllPlayers())
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int n = 0;
        foreach (Player p in GetAllPlayers())
            if (Utils.DistanceXZ(p.transform.position, point) < range) n++;
        return n;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in GetAllPlayers())
            if (Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public static bool IsPlayerInRange(Vector3 point, float range, long playerID)
    {
        foreach (Player p in GetAllPlayers())
            if (p.GetPlayerID() == playerID && Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = float.MaxValue;
        foreach (Player p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist && d < maxRange) { bestDist = d; best = p; }
        }
        return best;
    }

    public static void MessageAllInRange(Vector3 point, float range, MessageHud.MessageType type, string msg, Sprite icon = null)
    {
        foreach (Player p in GetAllPlayers())
            if (Vector3.Distance(p.transform.position, point) < range) p.Message(type, msg, 0, icon);
    }

    public override bool IsPlayer() => true;

    // ---- identity ----
    public string GetPlayerName()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            string n = m_nview.GetZDO().GetString(s_playerNameKey, "");
            if (!string.IsNullOrEmpty(n)) return n;
        }
        if (!string.IsNullOrEmpty(m_localPlayerName)) return m_localPlayerName;
        if (ReferenceEquals(this, m_localPlayer) && Game.instance != null && Game.instance.GetPlayerProfile() != null)
            return Game.instance.GetPlayerProfile().GetName();
        return "";
    }

    public long GetPlayerID()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            long id = m_nview.GetZDO().GetLong(s_playerIdKey, 0L);
            if (id != 0L) return id;
        }
        if (m_localPlayerID != 0L) return m_localPlayerID;
        if (ReferenceEquals(this, m_localPlayer) && Game.instance != null && Game.instance.GetPlayerProfile() != null)
            return Game.instance.GetPlayerProfile().GetPlayerID();
        return 0L;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_localPlayerID = playerID;
        m_localPlayerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_playerIdKey, playerID);
            m_nview.GetZDO().Set(s_playerNameKey, m_localPlayerName);
        }
    }

    public override string GetHoverName() => GetPlayerName();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverText() => "";

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false)
    {
        if (ReferenceEquals(this, m_localPlayer) && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // ---- stats ----
    public void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        UpdateFood(dt, false);
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp, false);
        SetMaxStamina(stamina, false);
        SetMaxEitr(eitr, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = m_baseEitr;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    public float GetBaseFoodHP() => m_baseHP;
    public List<Food> GetFoods() => m_foods;
    public void ClearFood() { m_foods.Clear(); }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) return false;
        return m_foods.Count < 3;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        foreach (Food f in m_foods)
        {
            if (f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                f.m_time = item.m_shared.m_foodBurnTime;
                return true;
            }
        }
        m_foods.Add(new Food
        {
            m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            m_item = item,
            m_time = item.m_shared.m_foodBurnTime,
            m_health = item.m_shared.m_food,
            m_stamina = item.m_shared.m_foodStamina,
            m_eitr = item.m_shared.m_foodEitr
        });
        UpdateFood(0f, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f && !CanEat(item, true)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null || !CanConsumeItem(item, checkWorldLevel)) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        if (item.m_shared.m_food > 0f) EatFood(item);
        inventory.RemoveOneItem(item);
        return true;
    }

    public void SetMaxHealth(float health, bool flashBar) => SetMaxHealth(health);

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public void RPC_UseStamina(long sender, float v) => UseStamina(v);
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetEitrPercentage() => m_maxEitr > 0f ? m_eitr / m_maxEitr : 0f;
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v) { if (v <= 0f) return; m_eitr = Mathf.Max(0f, m_eitr - v); m_eitrRegenTimer = m_eitrRegenDelay; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor() => base.GetBodyArmor();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetJogSpeedFactor() => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetRunSpeedFactor() => 1f;
    public float GetEquipmentAttackStaminaModifier() => 0f;
    public float GetEquipmentEitrRegenModifier() => 0f;
    public float GetEquipmentHomeItemModifier() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetComfortLevel() => m_comfortLevel;
    public float GetStealthFactor() => m_stealthFactor;
    public float GetNoiseRange() => m_noise;
    public void AddNoise(float range) { m_noise = Mathf.Max(m_noise, range); }
    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance?.GetBiome(transform.position) ?? Heightmap.Biome.Meadows;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit)
    {
        var armor = new List<ItemDrop.ItemData>();
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (it != null && it.m_shared.m_useDurability) armor.Add(it);
        if (armor.Count == 0 || hit == null) return;
        float dmg = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
        if (dmg <= 0f) return;
        ItemDrop.ItemData item = armor[UnityEngine.Random.Range(0, armor.Count)];
        item.m_durability = Mathf.Max(0f, item.m_durability - dmg);
    }

    // ---- skills ----
    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public float GetRandomSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetRandomSkillFactor(skill) : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }

    // ---- death / spawn ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        m_timeSinceDeath = 0f;
        if (m_skills != null) m_skills.OnDeath();
        CreateTombStone();
        m_foods.Clear();
        if (!ReferenceEquals(this, m_localPlayer) || Game.instance == null) return;
        // The local player's death: the profile keeps where it fell, and the game respawns it.
        Game.instance.GetPlayerProfile()?.SetDeathPoint(transform.position);
        Game.instance.RequestRespawn(Game.instance.m_respawnAfterDeath, true);
    }

    /// <summary>The carried items go into a tombstone where the player fell, and the map gets a death pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        GameObject prefab = m_tombstone != null ? m_tombstone : ZNetScene.instance?.GetPrefab("Player_tombstone");
        if (prefab == null) return;
        UnequipAllItems();
        GameObject grave = Instantiate(prefab, transform.position, transform.rotation);
        Container container = grave.GetComponent<Container>();
        if (container != null) container.GetInventory().MoveAll(m_inventory);
        TombStone stone = grave.GetComponent<TombStone>();
        if (stone != null) stone.Setup(GetPlayerName(), GetPlayerID());
        if (ReferenceEquals(this, m_localPlayer) && Minimap.instance != null)
            Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false, 0L);
    }
    public override bool IsDead() => m_dead;

    // ---- pvp / modes ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPVPEnabled()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return m_nview.GetZDO().GetBool(s_pvpKey, false);
        return m_pvp;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_pvpKey, enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSwitchPVP() => true;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool InGodMode() => m_godMode;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGhostMode(bool ghostmode) { m_ghostMode = ghostmode; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InGhostMode() => m_ghostMode;
    public bool NoCostCheat() => m_noPlacementCost;
    public void ToggleNoPlacementCost() { m_noPlacementCost = !m_noPlacementCost; }
    public void ToggleDebugFly() { m_debugFly = !m_debugFly; }
    public bool InDebugFlyMode() => m_debugFly;
    public void SetIntro(bool intro) { m_intro = intro; }
    public bool InIntro() => m_intro;
    public bool InCutscene() => m_intro;
    public bool InPlaceMode() => m_buildPieces != null;
    public bool InEmote() => !string.IsNullOrEmpty(m_emoteState);
    public bool InMinorAction() => m_actionQueue.Count > 0;
    public bool InDodge() => false;
    public bool IsDodgeInvincible() => false;
    public bool IsCrouching() => false;
    public bool IsDrawingBow() => false;
    public bool IsSleeping() => m_sleeping;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool InBed() => m_sleeping;
    public bool InShelter() => false;
    public bool IsTargeted() => m_timeSinceTargeted < 1f;
    public bool IsSensed() => m_timeSinceSensed < 1f;
    public void OnTargeted(bool sensed, bool alerted) { m_timeSinceTargeted = 0f; if (sensed) m_timeSinceSensed = 0f; }

    /// <summary>A creature's blow counts as its aggro: the targeted and sensed timers restart.</summary>
    public override void OnDamaged(HitData hit)
    {
        base.OnDamaged(hit);
        Character attacker = hit != null ? hit.GetAttacker() : null;
        if (attacker != null && !attacker.IsPlayer()) OnTargeted(true, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_autoRun = autoRun;
    }
    // Running drains the run stamina a second and trains Run; a jump costs the jump stamina and trains Jump.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.magnitude < 0.1f) return;
        UseStamina(m_runStaminaDrain * dt);
        RaiseSkill(Skills.SkillType.Run, dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJump()
    {
        UseStamina(m_jumpStaminaUsage);
        RaiseSkill(Skills.SkillType.Jump);
    }
    public void Dodge(Vector3 dodgeDir) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => false;
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack() || string.IsNullOrEmpty(emote)) return false;
        m_emoteState = emote;
        return true;
    }
    public void StopEmote() { m_emoteState = ""; }
    public void SetPlayerModel(int index) { m_modelIndex = index; }
    public int GetPlayerModel() => m_modelIndex;
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    public float GetLookYaw() => m_lookYaw.eulerAngles.y;
    public void ApplyPushback(Vector3 dir, float pushForce) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int width, int height) { }
    public Vector3 GetLookDirection() => m_lookDir;

    // ---- teleport ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        m_teleportCooldown += dt;
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer > 2f) m_teleporting = false;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>A teleport the server asks of this player's owner.</summary>
    private void RPC_TeleportTo(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_nview.IsOwner()) TeleportTo(pos, rot, distantTeleport);
    }

    // ---- attach / ship / doodad ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToShip = onShip;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        m_sleeping = isBed;
    }

    public void AttachStop()
    {
        m_attached = false;
        m_attachPoint = null;
        m_attachedToShip = false;
        m_sleeping = false;
    }

    public override bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attached && m_attachedToShip;
    public Transform GetAttachPoint() => m_attachPoint;
    public override bool IsRiding() => m_doodadController is Sadle;
    public override bool IsSitting() => m_attached && m_attachAnimation == "attach_chair";
    public Ship GetStandingOnShip() => null;
    public Ship GetControlledShip() => m_doodadController is ShipControlls sc ? sc.m_ship : null;
    public IDoodadController GetDoodadController() => m_doodadController;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl) { m_doodadController = shipControl; }
    public void StopDoodadControl()
    {
        // The controlled thing lets go of its user (a ship's helm frees it in the ship's ZDO).
        if (m_doodadController != null && m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
    }
    public void StartShipControl(ShipControlls shipControl) { m_doodadController = shipControl; }

    // ---- guardian power ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianPowerHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(m_guardianPowerHash) : null;
    }

    public string GetGuardianPowerName() => m_guardianPower;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null || m_guardianPowerCooldown > 0f) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null) return false;
        m_seman.AddStatusEffect(m_guardianSE.NameHash(), true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return false;
    }

    public void AddKnownText(string label, string text)
    {
        if (!string.IsNullOrEmpty(label)) m_knownTexts[label] = text ?? "";
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);

    // ---- unique keys ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUniqueKey(string name) { if (!string.IsNullOrEmpty(name)) m_uniques.Add(name); }
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public bool RemoveUniqueKey(string name) => m_uniques.Remove(name);
    public List<string> GetUniqueKeys() => new List<string>(m_uniques);

    // ---- interaction / hover ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable it = go.GetComponentInParent<Interactable>();
        return it != null && it.Interact(this, hold, alt);
    }

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public override bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true) => base.Pickup(go, autoequip, autoPickupDelay);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnInventoryChanged() { }

    public void RemoveEquipAction(ItemDrop.ItemData item) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool InAttack() => base.InAttack();

    // ---- crafting / building ----
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) { if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name); }
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) { if (item != null) m_knownMaterial.Add(item.m_shared.m_name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (m_noPlacementCost) return true;
        if (mode == RequirementMode.IsKnown) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        return m_noPlacementCost || HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int n = req.GetAmount(qualityLevel) * multiplier;
            if (n > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, n, itemQuality);
        }
    }

    public List<Piece> GetBuildPieces() => m_buildPieces != null ? m_buildPieces.m_pieces.ConvertAll(g => g != null ? g.GetComponent<Piece>() : null) : new List<Piece>();
    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
    public bool SetSelectedPiece(Piece p)
    {
        if (m_buildPieces == null || !m_buildPieces.GetPieceIndex(p, out Vector2Int index, out int category)) return false;
        m_buildPieces.SetCategory(category);
        m_buildPieces.SetSelected(index);
        return true;
    }
    // Equipping a build tool (its m_buildPieces) enters place mode; putting it away leaves it.
    public void SetPlaceMode(PieceTable buildPieces)
    {
        if (m_buildPieces == buildPieces) return;
        m_buildPieces = buildPieces;
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_placementStatus = PlacementStatus.Invalid;
    }

    // Places the ghost's piece: a valid spot, its station in build range and its resources (unless
    // placement costs nothing), which it then takes from the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid) return false;
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placementGhost.transform.position) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true)) return false;
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null) return false;
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null) placed.SetCreator(GetPlayerID(), Splatform.PlatformUserID.None);
        // A ward keeps its builder's name.
        go.GetComponent<PrivateArea>()?.Setup(GetPlayerName());
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece() => false;
    // In place mode the ghost follows the spot ahead; the attack button places its piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || IsDead()) return;
        UpdatePlacementGhost(false);
        if (takeInput && ZInput.GetButtonDown("Attack")) TryPlacePiece(GetSelectedPiece());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (selected == null || m_placementGhost == null || m_placementGhost.name != selected.gameObject.name) SetupPlacementGhost();
        if (m_placementGhost == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap heightmap, out Collider water, selected.m_waterPiece))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    // The ghost: a copy of the selected piece that joins no network and takes no part in the world.
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece selected = GetSelectedPiece();
        if (selected == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = UnityEngine.Object.Instantiate(selected.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = selected.gameObject.name;
        // Only its shape stays: a ghost station, door or chest does nothing.
        foreach (MonoBehaviour behaviour in m_placementGhost.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(behaviour is Piece) && !(behaviour is ZNetView)) UnityEngine.Object.DestroyImmediate(behaviour);
        s_ghosts.Add(m_placementGhost);
    }

    public void SetPlacementGhostValid(bool valid) { }

    // The spot the player looks at: on the ground, up to m_maxPlaceDistance ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero; normal = Vector3.up; piece = null; heightmap = null; waterSurface = null;
        if (ZoneSystem.instance == null) return false;
        Vector3 ahead = transform.forward;
        ahead.y = 0f;
        point = transform.position + (ahead.sqrMagnitude > 0.001f ? ahead.normalized : Vector3.forward) * Mathf.Min(2f, m_maxPlaceDistance);
        point.y = ZoneSystem.instance.GetGroundHeight(point);
        heightmap = Heightmap.FindHeightmap(point);
        return true;
    }

    private static readonly List<GameObject> s_ghosts = new List<GameObject>();
    public static bool IsPlacementGhost(GameObject obj)
    {
        s_ghosts.RemoveAll(g => g == null);
        return obj != null && s_ghosts.Exists(g => obj.transform.IsChildOf(g.transform));
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) { }
    public float GetBuildStamina() => 0f;

    /// <summary>The layout of a character's player data (the fields in the order the save is read back).</summary>
    public const int c_playerDataVersion = 33;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(c_playerDataVersion);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        pkg.Write(m_stamina);
        pkg.Write(m_guardianPower ?? "");
        pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
        WriteStrings(pkg, m_knownRecipes);
        pkg.Write(m_knownStations.Count);
        foreach (var kv in m_knownStations) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        WriteStrings(pkg, m_knownMaterial);
        WriteStrings(pkg, m_shownTutorials);
        WriteStrings(pkg, m_uniques);
        WriteStrings(pkg, m_trophies);
        var biomes = new List<string>();
        foreach (Heightmap.Biome b in m_knownBiome) biomes.Add(((int)b).ToString());
        WriteStrings(pkg, biomes);
        pkg.Write(m_knownTexts.Count);
        foreach (var kv in m_knownTexts) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_beardItem ?? "");
        pkg.Write(m_hairItem ?? "");
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_modelIndex);
        pkg.Write(m_foods.Count);
        foreach (Food f in m_foods) { pkg.Write(f.m_name); pkg.Write(f.m_time); }
        if (m_skills != null) m_skills.Save(pkg);
        else { pkg.Write(2); pkg.Write(0); }
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    private static void WriteStrings(ZPackage pkg, ICollection<string> strings)
    {
        pkg.Write(strings.Count);
        foreach (string s in strings) pkg.Write(s);
    }

    private static List<string> ReadStrings(ZPackage pkg)
    {
        int n = pkg.ReadInt();
        var list = new List<string>(n);
        for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != c_playerDataVersion) return;
        pkg.ReadSingle();
        float health = pkg.ReadSingle();
        pkg.ReadSingle();
        m_stamina = pkg.ReadSingle();
        m_guardianPower = pkg.ReadString();
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        m_knownRecipes = new HashSet<string>(ReadStrings(pkg));
        m_knownStations.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_knownStations[k] = pkg.ReadInt(); }
        m_knownMaterial = new HashSet<string>(ReadStrings(pkg));
        m_shownTutorials = new HashSet<string>(ReadStrings(pkg));
        m_uniques = new HashSet<string>(ReadStrings(pkg));
        m_trophies = new HashSet<string>(ReadStrings(pkg));
        m_knownBiome.Clear();
        foreach (string b in ReadStrings(pkg)) if (int.TryParse(b, out int biome)) m_knownBiome.Add((Heightmap.Biome)biome);
        m_knownTexts.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_knownTexts[k] = pkg.ReadString(); }
        m_beardItem = pkg.ReadString();
        m_hairItem = pkg.ReadString();
        m_skinColor = pkg.ReadVector3();
        m_hairColor = pkg.ReadVector3();
        m_modelIndex = pkg.ReadInt();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { pkg.ReadString(); pkg.ReadSingle(); }
        if (m_skills != null) m_skills.Load(pkg);
        else { pkg.ReadInt(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) { pkg.ReadInt(); pkg.ReadSingle(); pkg.ReadSingle(); } }
        m_customData.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        SetHealth(health);
    }
}

// Stand-in for the game's IDoodadController (something a player controls while attached: ship, saddle).
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
