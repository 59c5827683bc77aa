// Stand-in for the game's Humanoid (a character with an inventory and equipment: equip/unequip,
// use, drop, pick up, attacks).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public float m_equipStaminaDrain;
    public float m_blockStaminaDrain;
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public string m_beardItem = "";
    public string m_hairItem = "";
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public EffectList m_perfectBlockEffect = new EffectList();
    public bool m_aiCannotTargetOthers;
    public string m_dreamCinematic = "";
    public bool m_hideHud;
    public bool m_deathAnimation;

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public float m_attackDrawTime;
    public float m_lastCombatTimer = 999f;
    public VisEquipment m_visEquipment;
    public int m_seed;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
    }

    public override void Start()
    {
        base.Start();
        if (!IsPlayer()) GiveDefaultItems();
    }

    public virtual void OnInventoryChanged() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        m_lastCombatTimer += fixedDeltaTime;
        if (m_currentAttack != null && !m_currentAttack.IsDone()) m_currentAttack.Update(fixedDeltaTime);
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        foreach (GameObject go in m_defaultItems)
            if (go != null) GiveDefaultItem(go);
    }

    public void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop.ItemData item = PickupPrefab(prefab, 0, false);
        if (item != null && !item.IsWeapon()) EquipItem(item, false);
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        if (!m_inventory.AddItem(item)) return null;
        if (autoequip && item.IsEquipable()) EquipItem(item);
        return item;
    }

    // ---- equipment ----
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item ||
               m_ammoItem == item || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item ||
               m_trinketItem == item || m_hiddenRightItem == item || m_hiddenLeftItem == item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                    UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (triggerEquipEffects) TriggerEquipEffect(item);
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else if (m_chestItem == item) m_chestItem = null;
        else if (m_legItem == item) m_legItem = null;
        else if (m_ammoItem == item) m_ammoItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else if (m_shoulderItem == item) m_shoulderItem = null;
        else if (m_utilityItem == item) m_utilityItem = null;
        else if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false);
        UnequipItem(m_ammoItem, false);
        UnequipItem(m_helmetItem, false);
        UnequipItem(m_shoulderItem, false);
        UnequipItem(m_utilityItem, false);
        UnequipItem(m_trinketItem, false);
    }

    public void TriggerEquipEffect(ItemDrop.ItemData item) { }

    public void SetupEquipment()
    {
        // A build tool in the right hand puts a player in place mode with its pieces.
        if (this is Player player) player.SetPlaceMode(m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null);
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        SetupAnimationState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(HashOf(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 1);
        visEq.SetLeftItem(HashOf(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, m_leftItem != null ? m_leftItem.m_quality : 1);
        visEq.SetChestItem(HashOf(m_chestItem));
        visEq.SetLegItem(HashOf(m_legItem));
        visEq.SetHelmetItem(HashOf(m_helmetItem));
        visEq.SetShoulderItem(HashOf(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 1);
        visEq.SetUtilityItem(HashOf(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
        visEq.SetBeardItem(string.IsNullOrEmpty(m_beardItem) ? 0 : m_beardItem.GetStableHashCode());
        visEq.SetHairItem(string.IsNullOrEmpty(m_hairItem) ? 0 : m_hairItem.GetStableHashCode());
    }

    static int HashOf(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAnimationState() { SetAnimationState(ItemDrop.ItemData.AnimationState.Unarmed); }
    public void SetAnimationState(ItemDrop.ItemData.AnimationState state) { }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null) return m_leftItem;
        return GetCurrentWeapon();
    }

    public List<ItemDrop.ItemData> GetEquipedtems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null) list.Add(it);
        return list;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            if (it != null) armor += it.GetArmor();
        return armor;
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { var r = m_rightItem; UnequipItem(r, false); m_hiddenRightItem = r; }
        if (!onlyRightHand && m_leftItem != null) { var l = m_leftItem; UnequipItem(m_leftItem, false); m_hiddenLeftItem = l; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData r = m_hiddenRightItem, l = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (r != null) EquipItem(r, false);
        if (!onlyRightHand)
        {
            m_hiddenLeftItem = null;
            if (l != null) EquipItem(l, false);
        }
    }

    public bool IsTeleportable(bool checkAll = false) => m_inventory.IsTeleportable(checkAll);

    public ItemDrop.ItemData GetHairItem() => null;
    public string GetBeard() => m_beardItem;
    public string GetHair() => m_hairItem;
    public void SetBeard(string name) { m_beardItem = name ?? ""; }
    public void SetHair(string name) { m_hairItem = name ?? ""; }

    // ---- use / drop / pickup ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (inventory == null || item == null) return false;
        if (item.m_shared.m_consumeStatusEffect != null)
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, dropped.m_stack);
        ItemDrop.DropItem(dropped, 0, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    public void DropInvalidItems() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int stack = item.m_stack;
        if (!m_inventory.CanAddItem(item)) return false;
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go)) : null;
        item.m_pickedUp = true;
        bool added = m_inventory.AddItem(item);
        if (!added) return false;
        if (drop.m_nview != null && drop.m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        if (autoequip && item.IsEquipable() && !item.m_equipped) EquipItem(item);
        ShowPickupMessage(item, stack);
        return true;
    }

    // ---- combat ----
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        Attack a = attack.Clone();
        if (!a.Start(this, m_body, null, null, m_visEquipment, weapon, m_currentAttack, 0f, 1f)) return false;
        m_currentAttack = a;
        m_currentAttackIsSecondary = secondaryAttack;
        m_lastCombatTimer = 0f;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public float GetTimeSinceLastAttack() => m_lastCombatTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsBlocking() => m_blocking && GetCurrentBlocker() != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();
    public void DoInteractAnimation(GameObject target) { }
    public GameObject GetHoverObject() => null;

    public override void OnDeath()
    {
        base.OnDeath();
    }
}
