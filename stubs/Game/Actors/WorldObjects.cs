// Stand-in for the game's placed and natural world objects: building wear (WearNTear,
// WearNTearUpdater), furniture and stations (Door, Bed, ArmorStand, ItemStand, Beehive,
// CookingStation, Fermenter, Fireplace, Smelter, Incinerator, Feast), plants and resources (Plant,
// Pickable, PickableItem, Destructible, MineRock, MineRock5, TreeBase, TreeLog), signs and switches,
// teleports, terrain (TerrainComp, TerrainModifier, TerrainOp), wards (PrivateArea), altars and
// stones (OfferingBowl, RuneStone, Vegvisir, BossStone), spawners (CreatureSpawner, SpawnArea,
// RandomSpawn), fishing (Fish, FishingFloat). Plain state; health and damage where patched.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public static List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly int s_healthKey = ZDOVars.s_health;

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_burnable = true;
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_triggerPrivateArea = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();
    public bool m_autoCreateFragments = true;
    public GameObject m_fragmentRoots;
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_createTime;
    public float m_support = 1f;
    public int m_myIndex = -1;
    public Action m_onDestroyed;
    public Action m_onDamaged;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_createTime = Time.time;
        if (!s_allInstances.Contains(this)) s_allInstances.Add(this);
    }

    public void OnDestroy() { s_allInstances.Remove(this); }

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_healthKey, m_health) : m_health;
    public void SetHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_healthKey, health); }
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;
    public float GetSupport() => m_support;
    public float GetMaxSupport() => 1f;
    public float GetMinSupport() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof() => false;
    public bool HaveSupport() => true;
    public bool IsUnderWater() => false;
    public void OnPlaced() { m_createTime = Time.time; }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || GetHealth() <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        SetHealth(health);
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        RPC_Repair(0L);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Repair(long sender) { SetHealth(m_health); }
    public void Remove(bool blockDrop = false) => RPC_Remove(0L);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) { Destroy(null, true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time) { }
    public void UpdateSupport() { }
}

public class WearNTearUpdater : MonoBehaviour
{
    public float m_sleepUntil;
    public int m_index;
    public float m_updateTimer;

    public void Update() => UpdateWearNTear(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTear(float deltaTime)
    {
        m_updateTimer += deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        float time = Time.time;
        foreach (WearNTear w in new List<WearNTear>(WearNTear.GetAllInstances()))
            if (w != null) w.UpdateWear(time);
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    static readonly int s_stateKey = ZDOVars.s_state;

    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_invertedOpenClosedText;
    public bool m_checkGuardStone = true;
    public GameObject m_doorObject;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public EffectList m_lockedEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_stateKey, 0) : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_keyItem != null && (character == null || !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name))) return true;
        RPC_UseDoor(0L, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        int state = GetState();
        m_nview.GetZDO().Set(s_stateKey, state == 0 ? (forward ? 1 : -1) : 0);
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    static readonly int s_ownerKey = ZDOVars.s_owner;
    static readonly int s_ownerNameKey = ZDOVars.s_ownerName;

    public Transform m_spawnPoint;
    public float m_monsterCheckRadius = 20f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long, string>("SetOwner", RPC_SetOwner);
    }

    public void RPC_SetOwner(long sender, long uid, string name) => SetOwner(uid, name);

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_ownerKey, 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ownerNameKey, "") : "";
    public bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    public bool IsCurrent() => IsMine();

    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(s_ownerKey, uid);
        m_nview.GetZDO().Set(s_ownerNameKey, name ?? "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetOwnerName();
    public string GetHoverName() => "$piece_bed";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p)) return false;
        if (GetOwner() == 0L) SetOwner(p.GetPlayerID(), p.GetPlayerName());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ArmorStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum OrientationType { Horizontal, Vertical, Standing }

    static readonly int s_itemKey = "item".GetStableHashCode();
    static readonly int s_variantKey = "variant".GetStableHashCode();
    static readonly int s_qualityKey = ZDOVars.s_quality;

    public ZNetView m_netViewOverride;
    public string m_name = "";
    public Transform m_attachOther;
    public Transform m_dropSpawnPoint;
    public bool m_canBeRemoved = true;
    public bool m_autoAttach;
    public OrientationType m_orientationType;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_unsupportedItems = new List<ItemDrop>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    public EffectList m_effects = new EffectList();
    public EffectList m_destroyEffects = new EffectList();
    public float m_powerActivationDelay = 2f;
    public StatusEffect m_guardianPower;
    public EffectList m_activatePowerEffects = new EffectList();
    public EffectList m_activatePowerEffectsPlayer = new EffectList();
    public ZNetView m_nview;
    public GameObject m_visualItem;
    public string m_visualName = "";
    public int m_visualVariant;

    public void Awake() { m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>(); }

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_itemKey, "") : "";
    public int GetAttachedItemVariant() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_variantKey, 0) : 0;
    public bool HaveAttachment() => !string.IsNullOrEmpty(GetAttachedItem());
    public bool HaveSupport() => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment() || !m_canBeRemoved) return false;
        DropItem();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || HaveAttachment() || !CanAttach(item)) return false;
        if (m_nview == null || !m_nview.IsValid()) return false;
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        m_nview.GetZDO().Set(s_itemKey, prefab);
        m_nview.GetZDO().Set(s_variantKey, item.m_variant);
        m_nview.GetZDO().Set(s_qualityKey, item.m_quality);
        user?.UnequipItem(item);
        user?.GetInventory().RemoveOneItem(item);
        SetVisualItem(prefab, item.m_variant, item.m_quality);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (m_supportedItems.Count > 0 && !m_supportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        if (m_unsupportedItems.Exists(d => d != null && d.m_itemData.m_shared.m_name == item.m_shared.m_name)) return false;
        return m_supportedTypes.Count == 0 || m_supportedTypes.Contains(item.m_shared.m_itemType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetAttachPrefab(GameObject item) => item;
    public bool IsUnsupported(ItemDrop.ItemData item) => !CanAttach(item);
    public bool IsSupported(ItemDrop.ItemData item) => CanAttach(item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        m_visualName = itemName ?? "";
        m_visualVariant = variant;
    }

    public void DropItem()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        string name = GetAttachedItem();
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab != null)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, (m_dropSpawnPoint != null ? m_dropSpawnPoint : transform).position, Quaternion.identity);
            ItemDrop.OnCreateNew(go);
        }
        m_nview.GetZDO().Set(s_itemKey, "");
        SetVisualItem("", 0, 0);
    }

    public void DestroyAttachment() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_itemKey, ""); }
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Transform m_coverPoint;
    public Transform m_spawnPoint;
    public GameObject m_beeEffect;
    public float m_maxCover = 0.25f;
    public List<Heightmap.Biome> m_biome = new List<Heightmap.Biome>();
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public EffectList m_spawnEffect = new EffectList();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CookingStation : MonoBehaviour, Interactable, Hoverable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;
    public EffectList m_addEffect = new EffectList();
    public EffectList m_doneEffect = new EffectList();
    public EffectList m_overcookedEffect = new EffectList();
    public EffectList m_pickEffector = new EffectList();
    public string m_addItemTooltip = "";
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public string m_name = "";
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.25f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
    }

    public void RPC_AddItem(long sender, string itemName, bool spawnEffect)
    {
        if (m_nview == null || !m_nview.IsValid() || GetItemConversion(itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string name, out float t, out Status st, out bool fp);
            if (!string.IsNullOrEmpty(name)) continue;
            m_nview.GetZDO().Set(("slot" + i).GetStableHashCode(), itemName);
            return;
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool fromPlayer)
    {
        itemName = "";
        cookedTime = 0f;
        status = Status.NotDone;
        fromPlayer = false;
        if (m_nview == null || !m_nview.IsValid()) return;
        itemName = m_nview.GetZDO().GetString(("slot" + slot).GetStableHashCode(), "");
        cookedTime = m_nview.GetZDO().GetFloat(("slot" + slot).GetStableHashCode(), 0f);
        status = (Status)m_nview.GetZDO().GetInt(("slotstatus" + slot).GetStableHashCode(), 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFireLit() => !m_requireFire;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && OnInteract(user);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName);
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status { Empty, Fermenting, Exposed, Ready }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public GameObject m_fermentingObject;
    public GameObject m_readyObject;
    public GameObject m_topObject;
    public EffectList m_addedEffects = new EffectList();
    public EffectList m_tapEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public Switch m_addSwitch;
    public Switch m_tapSwitch;
    public float m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public double GetFermentationTime() => -1.0;
    public Status GetStatus() => Status.Empty;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid man, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    static readonly int s_fuelKey = ZDOVars.s_fuel;

    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_disableCoverCheck;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public float m_holdRepeatInterval = 0.2f;
    public float m_halfThreshold = 0.5f;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public float m_lowWetOverHalf = 0.5f;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;
    public ItemDrop m_fuelItem;
    public List<Fireplace.FireworkItem> m_fireworkItemList = new List<FireworkItem>();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_toggleOnEffects = new EffectList();
    public ZNetView m_nview;

    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
        public int m_fireworkItemCount = 1;
        public EffectList m_fireworksEffects = new EffectList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(s_fuelKey, -1f) < 0f)
            m_nview.GetZDO().Set(s_fuelKey, m_startFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuelKey, m_startFuel) : m_startFuel;
    public void SetFuel(float fuel) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_fuelKey, Mathf.Clamp(fuel, 0f, m_maxFuel)); }
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && m_holdRepeatInterval <= 0f) return false;
        if (!m_canRefill || m_fuelItem == null || user == null) return false;
        Inventory inv = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!inv.HaveItem(fuel) || GetFuel() > m_maxFuel - 1f) return false;
        inv.RemoveItem(fuel, 1);
        SetFuel(GetFuel() + 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public string m_emptyOreTooltip = "$piece_smelter_empty";
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public Transform m_outputPoint;
    public Transform m_roofCheckPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
    public Animator[] m_animators = new Animator[0];
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public bool m_spawnStack;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public float m_addOreAnimationDuration;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();
    public ZNetView m_nview;
    public List<string> m_queue = new List<string>();
    public float m_fuel;
    public float m_bakeTimer;

    // Its switches take ore and fuel from the one who uses them.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch != null) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_addWoodSwitch != null) m_addWoodSwitch.m_onUse = OnAddFuel;
        if (m_emptyOreSwitch != null) m_emptyOreSwitch.m_onUse = OnEmpty;
    }
    public void Update() => UpdateSmelter();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c.m_from == null) continue;
            ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    public bool IsItemAllowed(ItemDrop.ItemData item) => item != null && m_conversion.Exists(c => c.m_from != null && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public float GetBakeTimer() => m_bakeTimer;
    // The fuel and the queued ore are kept in the smelter's ZDO.
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_fuel) : m_fuel;
    public int GetQueueSize() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, m_queue.Count) : m_queue.Count;
    public void QueueOre(string name, bool fromPlayer = true)
    {
        int queued = GetQueueSize();
        m_queue.Add(name);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("item" + queued, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, queued + 1);
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || user == null || GetFuel() > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_fuel = GetFuel() + 1f;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_fuel);
        return true;
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null) return false;
        if (item == null) item = FindCookableItem(user.GetInventory());
        if (item == null || !IsItemAllowed(item) || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        QueueOre(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        return true;
    }

    public bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item) => false;
}

// Stand-ins for the game's Windmill and SmokeSpawner (machine parts a smelter may have).
public class Windmill : MonoBehaviour { public float GetPowerOutput() => 1f; }
public class SmokeSpawner : MonoBehaviour { public bool IsBlocked() => false; }

public class Incinerator : MonoBehaviour
{
    public Switch m_incinerateSwitch;
    public Container m_container;
    public float m_effectDelayMin = 5f;
    public float m_effectDelayMax = 7f;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class Feast : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public StatusEffect m_statusEffect;
    public int m_eatStacks = 5;
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Plant : SlowUpdate, Hoverable
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public GameObject m_healthy;
    public GameObject m_unhealthy;
    public GameObject m_healthyGrown;
    public GameObject m_unhealthyGrown;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();
    public Status m_status;
    public ZNetView m_nview;

    public override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public Status GetStatus() => m_status;
    public float GetGrowTime() => m_growTime;
    public void UpdateHealth(double timeSincePlanted) { m_status = Status.Healthy; }
    public void Grow() { }
}

// Stand-in for the game's SlowUpdate (a component updated on a slow, shared schedule).
public class SlowUpdate : MonoBehaviour
{
    public static List<SlowUpdate> m_allInstances = new List<SlowUpdate>();
    public virtual void Awake() { if (!m_allInstances.Contains(this)) m_allInstances.Add(this); }
    public virtual void OnDestroy() { m_allInstances.Remove(this); }
    public virtual void SUpdate(float time, Vector2i referenceZone) { }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    static readonly int s_pickedKey = ZDOVars.s_picked;
    static readonly int s_pickedTimeKey = ZDOVars.s_pickedTime;

    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_respawnTimeInitMin;
    public float m_respawnTimeInitMax;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_pickEffectAtSpawnPoint;
    public bool m_useInteractAnimation;
    public bool m_tarPreventsPicking;
    public float m_aggravateRange;
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public bool m_harvestable;
    public ZNetView m_nview;
    public bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_picked = m_nview.GetZDO().GetBool(s_pickedKey, m_defaultPicked);
            m_nview.Register<int>("Pick", RPC_Pick);
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_nview.Register<bool>("SetPicked", RPC_SetPicked);
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        }
    }

    public void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public bool GetPicked() => m_picked;
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName :
        (m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked) return false;
        RPC_Pick(0L, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool CanBePicked() => !m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        SetPicked(true);
        if (m_itemPrefab != null) Drop(m_itemPrefab, 0, m_amount + bonus);
        foreach (GameObject go in m_extraDrops.GetDropList()) Drop(go, 1, 1);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_pickedKey, picked);
            if (picked && ZNet.instance != null) m_nview.GetZDO().Set(s_pickedTimeKey, ZNet.instance.GetTime().Ticks);
        }
    }

    public Vector3 GetSpawnOffset() => Vector3.up * m_spawnOffset;

    public void Drop(GameObject prefab, int offset, int stack)
    {
        if (prefab == null) return;
        GameObject go = UnityEngine.Object.Instantiate(prefab, transform.position + GetSpawnOffset() + Vector3.up * 0.2f * offset, Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.SetStack(stack);
            ItemDrop.OnCreateNew(drop);
        }
    }
}

public class PickableItem : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public struct RandomItem
    {
        public ItemDrop m_itemPrefab;
        public int m_stackMin;
        public int m_stackMax;
    }

    public ItemDrop m_itemPrefab;
    public int m_stack;
    public RandomItem[] m_randomItemPrefabs = new RandomItem[0];
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemPrefab != null ? m_itemPrefab.m_itemData.m_shared.m_name : "";
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Destructible : MonoBehaviour, IDestructible
{
    static readonly int s_healthKey = ZDOVars.s_health;

    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public float m_hitNoise;
    public float m_destroyNoise;
    public bool m_triggerPrivateArea;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public bool m_autoCreateFragments;
    public ZNetView m_nview;
    public bool m_destroyed;
    public Action m_onDestroyed;
    public Action m_onDamaged;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType GetDestructibleType() => m_destructibleType;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_healthKey, m_health) : m_health;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || hit == null || hit.m_toolTier < m_minToolTier) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier mod);
        float dmg = hit.GetTotalDamage();
        if (dmg <= m_minDamageTreshold) return;
        float health = GetHealth() - dmg;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_healthKey, health);
        else m_health = health;
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) UnityEngine.Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public GameObject m_areaRoot;
    public GameObject m_baseModel;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (hit != null && hit.m_toolTier >= m_minToolTier) m_health -= hit.GetTotalDamage(); }
}

public class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public bool m_supportCheck = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (hit != null && hit.m_toolTier >= m_minToolTier) m_health -= hit.GetTotalDamage(); }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_respawnEffect = new EffectList();
    public GameObject m_trunk;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (hit != null && hit.m_toolTier >= m_minToolTier) m_health -= hit.GetTotalDamage(); }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public bool m_useMaxStackSize;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }
    public DestructibleType GetDestructibleType() => DestructibleType.Tree;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (hit != null && hit.m_toolTier >= m_minToolTier) m_health -= hit.GetTotalDamage(); }
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    static readonly int s_textKey = ZDOVars.s_text;

    public TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public string m_writtenBy = "";
    public int m_characterLimit = 50;
    public ZNetView m_nview;
    public string m_currentText = "";

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetText();
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_textKey, m_defaultText) : m_currentText;

    public void SetText(string text)
    {
        m_currentText = text ?? "";
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_textKey, m_currentText);
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText()
    {
        string t = GetText();
        if (m_textWidget != null) m_textWidget.text = t;
    }
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();

    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    public float m_lastUseTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && m_holdRepeatInterval <= 0f) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_hoverText;
    public string GetHoverName() => m_name;
}

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player p)) return false;
        p.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnTriggerEnter(Collider collider) { }
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    static readonly int s_tagKey = ZDOVars.s_tag;

    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public Transform m_proximityRoot;
    public Color m_colorUnconnected = Color.white;
    public Color m_colorTargetfound = Color.white;
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public EffectList m_connected = new EffectList();
    public bool m_allowAllItems;
    public ZNetView m_nview;
    public string m_localText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetText();
    public string GetHoverName() => "Teleport";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tagKey, "") : m_localText;

    public void SetText(string text)
    {
        m_localText = text ?? "";
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_tagKey, m_localText);
    }

    public bool HaveTarget() => TargetPortal() != null;

    TeleportWorld TargetPortal()
    {
        string tag = GetText();
        if (string.IsNullOrEmpty(tag)) return null;
        foreach (TeleportWorld t in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            if (t != this && t.GetText() == tag) return t;
        return null;
    }

    public bool TargetFound() => HaveTarget();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        TeleportWorld target = TargetPortal();
        if (player == null || target == null) return;
        if (!m_allowAllItems && !player.IsTeleportable()) return;
        Vector3 pos = target.transform.position + target.transform.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(pos, target.transform.rotation, true);
    }
}

// Stand-in for the game's EffectFade (fades a child effect in and out).
public class EffectFade : MonoBehaviour
{
    public float m_fadeDuration = 1f;
    public void SetActive(bool active) { }
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Mathf.Max(r, m_levelRadius);
            if (m_raise) r = Mathf.Max(r, m_raiseRadius);
            if (m_smooth) r = Mathf.Max(r, m_smoothRadius);
            if (m_paintCleared) r = Mathf.Max(r, m_paintRadius);
            return r;
        }
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;
    public float m_chanceToSpawn = 1f;
    public int m_maxSpawned = 1;
    public bool m_spawnAtMaxLevelDepth = true;

    public float GetRadius() => m_settings.GetRadius();

    // A placed edit (not a build ghost) applies its settings to the compiler of every zone it reaches,
    // making one where a zone has none, and is gone.
    public void Awake()
    {
        if (ZNetView.m_forceDisableInit || ZNetScene.instance == null || ZDOMan.instance == null) return;
        Vector3 pos = transform.position, reach = new Vector3(GetRadius(), 0f, GetRadius());
        Vector2s min = ZoneSystem.GetZone(pos - reach), max = ZoneSystem.GetZone(pos + reach);
        GameObject prefab = ZNetScene.instance.GetPrefab("_TerrainCompiler");
        for (int x = min.x; x <= max.x; x++)
            for (int y = min.y; y <= max.y; y++)
            {
                Vector3 zone = ZoneSystem.GetZonePos(new Vector2s(x, y));
                TerrainComp compiler = TerrainComp.FindTerrainCompiler(zone);
                if (compiler == null && prefab != null) compiler = Instantiate(prefab, zone, Quaternion.identity).GetComponent<TerrainComp>();
                compiler?.DoOperation(pos, transform.rotation.eulerAngles, m_settings);
            }
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    public static List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public float m_levelOffset;
    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_square = true;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_instances.Contains(this)) s_instances.Add(this);
    }

    public void OnDestroy() { s_instances.Remove(this); }
    public static List<TerrainModifier> GetAllInstances() => s_instances;
    public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, m_smooth ? m_smoothRadius : 0f, m_paintCleared ? m_paintRadius : 0f);
}

// A zone's terrain edits (the "_TerrainCompiler" object, one a zone): for each vertex of its grid (a
// metre apart, row by row from the zone's south-west corner) whether its height was edited, its level
// and smoothing deltas, and its paint. Kept in its ZDO (s_TCData), compressed: version, edit count, last
// edit's point and radius, the vertices (flag, then level and smoothing where set) and the paint
// (flag, then the colour where set).
public class TerrainComp : MonoBehaviour
{
    public static List<TerrainComp> s_instances = new List<TerrainComp>();
    public static HashSet<TerrainComp> s_duplicateInstances = new HashSet<TerrainComp>();

    public float m_size = 64f;
    public int m_width = 64;
    public bool[] m_modifiedHeight = new bool[0];
    public float[] m_levelDelta = new float[0];
    public float[] m_smoothDelta = new float[0];
    public bool[] m_modifiedPaint = new bool[0];
    public Color[] m_paintMask = new Color[0];
    public bool m_initialized;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public ZNetView m_nview;
    public Heightmap m_hmap;
    public uint m_lastDataRevision;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!s_instances.Contains(this)) s_instances.Add(this);
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        Load();
    }

    // Edits another game saved (or the server put back) are taken up.
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().DataRevision != m_lastDataRevision) Load();
    }

    public void OnDestroy() { s_instances.Remove(this); s_duplicateInstances.Remove(this); }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        if (data == null) return;
        var pkg = new ZPackage(Utils.Decompress(data));
        pkg.ReadInt();
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        int n = pkg.ReadInt();
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        for (int i = 0; i < n; i++)
            if (m_modifiedHeight[i] = pkg.ReadBool())
            {
                m_levelDelta[i] = pkg.ReadSingle();
                m_smoothDelta[i] = pkg.ReadSingle();
            }
        int paints = pkg.ReadInt();
        m_modifiedPaint = new bool[paints];
        m_paintMask = new Color[paints];
        for (int i = 0; i < paints; i++)
            if (m_modifiedPaint[i] = pkg.ReadBool())
                m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
    }

    public void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (!m_modifiedHeight[i]) continue;
            pkg.Write(m_levelDelta[i]);
            pkg.Write(m_smoothDelta[i]);
        }
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            pkg.Write(m_paintMask[i].r);
            pkg.Write(m_paintMask[i].g);
            pkg.Write(m_paintMask[i].b);
            pkg.Write(m_paintMask[i].a);
        }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, Utils.Compress(pkg.GetArray()));
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        foreach (TerrainComp tc in s_instances)
        {
            if (tc == null) continue;
            float half = tc.m_size * 0.5f;
            Vector3 p = tc.transform.position;
            if (pos.x >= p.x - half && pos.x <= p.x + half && pos.z >= p.z - half && pos.z <= p.z + half) return tc;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryCleanInvalidTCs() { s_duplicateInstances.Clear(); }

    // The game that makes the edit takes the compiler, applies the edit to its latest data and saves it:
    // levelling sets a vertex to the edit's height, raising lifts it up to that height and m_raiseDelta
    // more, smoothing draws it towards the edit's height (fully at the centre), and paint colours it.
    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        if (m_nview == null || !m_nview.IsValid() || modifier == null) return;
        m_nview.ClaimOwnership();
        Load();
        int row = m_width + 1;
        float step = m_size / m_width;
        for (int i = 0; i < m_modifiedHeight.Length && i < m_modifiedPaint.Length; i++)
        {
            Vector3 v = transform.position + new Vector3((i % row) * step - m_size * 0.5f, 0f, (i / row) * step - m_size * 0.5f);
            float d = Utils.DistanceXZ(v, pos), ground = WorldGenerator.instance.GetHeight(v.x, v.z);
            if (modifier.m_level && d <= modifier.m_levelRadius)
            {
                m_modifiedHeight[i] = true;
                m_levelDelta[i] = pos.y + modifier.m_levelOffset - ground;
                m_smoothDelta[i] = 0f;
            }
            if (modifier.m_raise && d <= modifier.m_raiseRadius)
            {
                m_modifiedHeight[i] = true;
                m_levelDelta[i] = Mathf.Max(m_levelDelta[i], pos.y + modifier.m_raiseDelta - ground - m_smoothDelta[i]);
            }
            if (modifier.m_smooth && d <= modifier.m_smoothRadius)
            {
                m_modifiedHeight[i] = true;
                m_smoothDelta[i] = Mathf.Lerp(m_smoothDelta[i], pos.y - ground - m_levelDelta[i], 1f - d / modifier.m_smoothRadius);
            }
            if (modifier.m_paintCleared && d <= modifier.m_paintRadius && modifier.m_paintType != TerrainModifier.PaintType.ClearVegetation)
            {
                m_modifiedPaint[i] = modifier.m_paintType != TerrainModifier.PaintType.Reset;
                m_paintMask[i] = modifier.m_paintType == TerrainModifier.PaintType.Dirt ? Heightmap.m_paintMaskDirt
                    : modifier.m_paintType == TerrainModifier.PaintType.Cultivate ? Heightmap.m_paintMaskCultivated
                    : modifier.m_paintType == TerrainModifier.PaintType.Paved ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskNothing;
            }
        }
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.GetRadius();
        Save();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    static readonly int s_enabledKey = ZDOVars.s_enabled;

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public float m_updateConnectionsInterval = 5f;
    public bool m_enabledByDefault;
    public Character.Faction m_ownerFaction;
    public GameObject m_enabledEffect;
    public CircleProjector m_areaMarker;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_activateEffect = new EffectList();
    public EffectList m_deactivateEffect = new EffectList();
    public EffectList m_addPermittedEffect = new EffectList();
    public EffectList m_removedPermittedEffect = new EffectList();
    public GameObject m_connectEffect;
    public GameObject m_inRangeEffect;
    public MeshRenderer m_model;
    public ZNetView m_nview;
    public Piece m_piece;
    public List<long> m_permitted = new List<long>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_allAreas.Contains(this)) m_allAreas.Add(this);
    }

    public void OnDestroy() { m_allAreas.Remove(this); }

    public void Setup(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creatorName, name ?? "");
    }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_enabledKey, m_enabledByDefault) : m_enabledByDefault;
    public void SetEnabled(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_enabledKey, enabled); }
    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID) || GetCreator() == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea a in m_allAreas)
        {
            if (a == null || !a.IsEnabled() || !a.IsInside(point, radius)) continue;
            if (!a.IsPermitted(id)) return false;
        }
        return true;
    }

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        foreach (PrivateArea a in m_allAreas) if (a != null && a.m_ownerFaction == faction && a.IsInside(point, 0f)) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        if (GetCreator() == p.GetPlayerID()) RPC_ToggleEnabled(0L, p.GetPlayerID());
        else RPC_TogglePermitted(0L, p.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (GetCreator() != playerID && GetCreator() != 0L) return;
        SetEnabled(!IsEnabled());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TogglePermitted(long uid, long playerID)
    {
        if (IsEnabled()) return;
        if (!m_permitted.Remove(playerID)) m_permitted.Add(playerID);
    }
}

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ancient bowl";
    public string m_useItemText = "Burn item";
    public string m_usedAltarText = "Spawned";
    public string m_cantOfferText = "";
    public string m_wrongOfferText = "";
    public string m_incompleteOfferText = "";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public ItemDrop m_itemPrefab;
    public Transform m_itemSpawnPoint;
    public string m_setGlobalKey = "";
    public bool m_renderSpawnAreaGizmos;
    public bool m_alertOnSpawn;
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 40f;
    public float m_spawnBossMinDistance;
    public float m_spawnBossMaxYDistance = 9999f;
    public int m_getSolidHeightMargin = 1000;
    public bool m_enableSolidHeightCheck = true;
    public float m_spawnPointClearingRadius;
    public float m_spawnYOffset = 1f;
    public List<GameObject> m_spawnPoints = new List<GameObject>();
    public bool m_useItemStands;
    public string m_itemStandPrefix = "";
    public float m_itemstandMaxRange = 20f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();
    public Vector3 m_bossSpawnPoint;
    public bool m_interactUsed;
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponentInParent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || IsBossSpawnQueued()) return false;
        if (!m_useItemStands) return false;
        List<ItemStand> stands = FindItemStands();
        foreach (ItemStand s in stands) if (!s.HaveAttachment()) return true;
        foreach (ItemStand s in stands) s.DestroyAttachment();
        RPC_SpawnBoss(0L, transform.position, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || m_bossItem == null || item == null || user == null) return false;
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) return true;
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        RPC_SpawnBoss(0L, transform.position, false);
        return true;
    }

    public List<ItemStand> FindItemStands()
    {
        var list = new List<ItemStand>();
        foreach (ItemStand s in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            if (Vector3.Distance(transform.position, s.transform.position) <= m_itemstandMaxRange && s.gameObject.name.StartsWith(m_itemStandPrefix)) list.Add(s);
        return list;
    }

    public bool IsBossSpawnQueued() => IsInvoking(nameof(DelayedSpawnBoss));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnBoss(long senderId, Vector3 point, bool removeItemsFromItemStands)
    {
        if (IsBossSpawnQueued()) return;
        m_bossSpawnPoint = point + Vector3.up * m_spawnYOffset;
        Invoke(nameof(DelayedSpawnBoss), m_spawnBossDelay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss()
    {
        if (m_bossPrefab == null) return;
        GameObject boss = UnityEngine.Object.Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
        if (m_alertOnSpawn) boss.GetComponent<BaseAI>()?.Alert();
    }
}

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class RandomRuneText
    {
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_label = "";
    public string m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;
    public bool m_showMap;

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p)) return false;
        RandomRuneText t = GetRandomText();
        if (t != null) p.AddKnownText(t.m_label, t.m_text);
        else p.AddKnownText(m_label, m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public RandomRuneText GetRandomText() => m_randomTexts.Count == 0 ? null : m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)];
}

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "Pin";
        public Minimap.PinType m_pinType;
        public bool m_discoverAll;
        public bool m_showMap;
    }

    public string m_name = "$piece_vegvisir";
    public string m_useText = "$piece_register_location";
    public string m_hoverName = "Pin";
    public string m_setsGlobalKey = "";
    public string m_setsPlayerKey = "";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_hoverName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!string.IsNullOrEmpty(m_setsGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_setsGlobalKey);
        if (!string.IsNullOrEmpty(m_setsPlayerKey) && character is Player p) p.AddUniqueKey(m_setsPlayerKey);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public GameObject m_activeEffect;
    public EffectList m_activateStep = new EffectList();
    public EffectList m_activateStep2 = new EffectList();
    public EffectList m_activateStep3 = new EffectList();
    public string m_completedMessage = "";
    public MeshRenderer m_mesh;
    public int m_emissiveMaterialIndex;
    public Color m_activeEmissiveColor = Color.white;
    public string m_setsWorldKey = "";
    public bool m_active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActivated(bool active, bool triggerEffect)
    {
        m_active = active;
        if (m_activeEffect != null) m_activeEffect.SetActive(active);
    }

    public bool IsActivated() => m_active;
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public int m_minLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public float m_triggerNoise;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;
    public bool m_requireSpawnArea;
    public bool m_spawnInPlayerBase;
    public bool m_wakeUpAnimation;
    public int m_spawnInterval = 5;
    public string m_requiredGlobalKey = "";
    public string m_blockingGlobalKey = "";
    public bool m_setPatrolSpawnPoint;
    public EffectList m_spawnEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckGlobalKeys()
    {
        if (ZoneSystem.instance == null) return true;
        if (!string.IsNullOrEmpty(m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(m_requiredGlobalKey)) return false;
        if (!string.IsNullOrEmpty(m_blockingGlobalKey) && ZoneSystem.instance.GetGlobalKey(m_blockingGlobalKey)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null || !CheckGlobalKeys()) return null;
        GameObject go = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character c = go.GetComponent<Character>();
        if (c != null && m_maxLevel > 1) c.SetLevel(Mathf.Clamp(m_minLevel, 1, m_maxLevel));
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && m_setPatrolSpawnPoint) ai.SetPatrolPoint();
        return go.GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public bool m_setPatrolSpawnPoint = true;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public bool m_onGroundOnly;
    public EffectList m_spawnEffects = new EffectList();
    public ZNetView m_nview;

    public void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        if (m_prefabs.Count == 0) return false;
        SpawnData d = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)];
        if (d.m_prefab == null) return false;
        Vector3 p = transform.position + UnityEngine.Random.insideUnitSphere * m_spawnRadius;
        p.y = transform.position.y;
        GameObject go = UnityEngine.Object.Instantiate(d.m_prefab, p, Quaternion.identity);
        if (m_setPatrolSpawnPoint) go.GetComponent<BaseAI>()?.SetPatrolPoint();
        return true;
    }
}

public class RandomSpawn : MonoBehaviour
{
    public GameObject m_OffObject;
    public float m_chanceToSpawn = 50f;
    public Heightmap.Biome m_dungeonRequireTheme;
    public bool m_notInLava;
    public float m_minElevation = -10000f;
    public float m_maxElevation = 10000f;

    public void Randomize(Vector3 pos, Location loc = null, DungeonGenerator dg = null)
    {
        bool spawn = UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn;
        gameObject.SetActive(spawn);
        if (m_OffObject != null) m_OffObject.SetActive(!spawn);
    }

    public void Reset() { gameObject.SetActive(true); }
}

public class Fish : MonoBehaviour, IWaterInteractable, Hoverable, Interactable
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public string m_name = "Fish";
    public float m_swimRange = 20f;
    public float m_minDepth = 1f;
    public float m_maxDepth = 4f;
    public float m_speed = 10f;
    public float m_acceleration = 5f;
    public float m_turnRate = 10f;
    public float m_wpDurationMin = 4f;
    public float m_wpDurationMax = 4f;
    public float m_avoidSpeedScale = 2f;
    public float m_avoidRange = 5f;
    public float m_height = 0.2f;
    public float m_hookForce = 4f;
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    public float m_escapeMin = 0.5f;
    public float m_escapeMax = 3f;
    public float m_escapeWaitMin = 0.75f;
    public float m_escapeWaitMax = 4f;
    public float m_escapeMaxPerLevel = 1.5f;
    public float m_baseHookChance = 0.5f;
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    public float m_blockChange = 0.5f;
    public float m_jumpSpeed = 3f;
    public float m_jumpHeight = 14f;
    public float m_jumpForwardStrength = 16f;
    public float m_jumpHeightLand = 3f;
    public float m_jumpChance = 0.25f;
    public float m_jumpOnLandChance = 0.5f;
    public float m_jumpOnLandDecay = 0.5f;
    public float m_maxJumpDepthOffset = 0.5f;
    public float m_jumpFrequencySeconds = 0.1f;
    public float m_jumpOnLandRotation = 2f;
    public float m_waveJumpMultiplier = 0.05f;
    public float m_jumpMaxLevel = 2f;
    public EffectList m_jumpEffects = new EffectList();
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public DropTable m_extraDrops = new DropTable();
    public ZNetView m_nview;
    public ItemDrop m_itemDrop;
    public FishingFloat m_fishingFloat;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemDrop = GetComponent<ItemDrop>();
    }

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemDrop != null ? m_itemDrop.GetHoverName() : m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => m_itemDrop != null && m_itemDrop.Interact(character, repeat, alt);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public void OnHooked(FishingFloat ff) { m_fishingFloat = ff; }
    public bool IsHooked() => m_fishingFloat != null;
    public bool IsHooked(FishingFloat ff) => m_fishingFloat == ff;
    public float GetBaitChance(ItemDrop bait) => m_baits.Find(b => b.m_bait != null && bait != null && b.m_bait.m_itemData.m_shared.m_name == bait.m_itemData.m_shared.m_name)?.m_chance ?? 0f;

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj) { }
    public Transform GetTransform() => transform;
    public int Increment(LiquidType type) => 0;
    public int Decrement(LiquidType type) => 0;
}

// Stand-in for the game's IWaterInteractable (an object that floats or swims in a liquid volume).
public interface IWaterInteractable
{
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
    Transform GetTransform();
    int Increment(LiquidType type);
    int Decrement(LiquidType type);
}

public class FishingFloat : MonoBehaviour, IProjectile
{
    public float m_maxDistance = 30f;
    public float m_moveForce = 10f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_pullStaminaUse = 10f;
    public float m_pullStaminaUseMaxSkillMultiplier = 0.2f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    public float m_breakDistance = 4f;
    public float m_range = 10f;
    public float m_nibbleForce = 10f;
    public EffectList m_nibbleEffect = new EffectList();
    public EffectList m_lineBreakEffect = new EffectList();
    public float m_maxLineSlack = 0.3f;
    public float m_baseHookChance = 0.5f;
    public GameObject m_rodPrefab;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Fish m_nibbler;
    public float m_nibbleTime;
    public Fish m_catch;
    public Character m_owner;
    public ItemDrop.ItemData m_bait;
    public float m_lineLength;
    public float m_msgTime;

    public static List<FishingFloat> m_allInstances = new List<FishingFloat>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (!m_allInstances.Contains(this)) m_allInstances.Add(this);
    }

    public void OnDestroy() { m_allInstances.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_bait = ammo;
    }

    public string GetTooltipString(int itemQuality) => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() { }
    public Character GetOwner() => m_owner;
    public string GetBait() => m_bait != null && m_bait.m_dropPrefab != null ? m_bait.m_dropPrefab.name : (m_bait != null ? m_bait.m_shared.m_name : "");
    public Fish GetCatch() => m_catch;
    public bool IsInWater() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCatch(Fish fish) { m_catch = fish; fish?.OnHooked(this); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait) { m_nibbleTime = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryToHook() => m_nibbler != null;
    public void Nibble(Fish fish, bool correctBait) { m_nibbler = fish; m_nibbleTime = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Catch(Fish fish, Character owner)
    {
        if (fish == null || owner == null) return "";
        if (owner is Humanoid h && h.Pickup(fish.gameObject, false, false)) return "$msg_fishing_catched " + fish.GetHoverName();
        return "";
    }

    public static FishingFloat FindFloat(Character owner) => m_allInstances.Find(f => f != null && f.m_owner == owner);
}
