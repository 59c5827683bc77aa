// Stand-in for the game's ItemDrop (an item lying in the world) and ItemDrop.ItemData (an item:
// stack, quality, durability, custom data, shared definition), with its SharedData.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod,
            Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        public enum AiTarget { Enemy, FriendHurt, Friend }

        public enum HelmetHairType { Default, Hidden, HiddenHat, HiddenHood, HiddenNeck, HiddenScarf }

        public enum AccessoryType { Hair, Beard }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_scaleWeightByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public float m_eitrRegenModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_isDrink;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockStaminaRegen;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public bool m_projectileToolTier;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public float m_aiWhenFlyingAltitudeMin;
            public float m_aiWhenFlyingAltitudeMax = 999999f;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;
            public bool m_aiPrioritizedIfAngleCheckValid;
            public bool m_aiInDungeonOnly;
            public bool m_aiInMistOnly;
            public float m_aiMaxHealthPercentage = 1f;
            public float m_aiMinHealthPercentage;
            public AiTarget m_aiTargetType;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public StatusEffect m_consumeStatusEffect;
            public string m_ammoType = "";
            public bool m_appendToolTip;
            public bool m_placeOnly;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public float m_lastAttackTime;
        public Transform m_lastProjectile;
        public bool m_cheated;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet:
                case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder: case ItemType.Ammo: case ItemType.Torch:
                case ItemType.Utility: case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft: case ItemType.Torch:
                    return true;
            }
            return false;
        }

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name &&
                                                  (m_variant == other.m_variant || m_shared.m_variants <= 1);

        public bool Owns(string prefabName) => m_dropPrefab != null && m_dropPrefab.name == prefabName;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetNonStackedWeight() => m_shared.m_weight;
        public int GetValue() => m_shared.m_value * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages.Clone();
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float b = GetBaseBlockPower(quality);
            return b + b * skillFactor * 0.5f;
        }
        public float GetBlockPowerTooltip(int quality) => GetBaseBlockPower(quality);
        public float GetDeflectionForce() => GetDeflectionForce(m_quality);
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool overrideName = false)
        {
            if (item == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(item.m_shared.m_description);
            sb.Append("\n");
            if (item.m_shared.m_maxStackSize > 1) sb.Append("\n$item_stack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize);
            if (item.m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: " + qualityLevel);
            if (item.m_shared.m_useDurability) sb.Append("\n$item_durability: " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability(qualityLevel)));
            sb.Append("\n$item_weight: " + item.GetNonStackedWeight().ToString("0.0"));
            if (item.m_shared.m_armor > 0f) sb.Append("\n$item_armor: " + item.GetArmor(qualityLevel, worldLevel));
            if (item.IsWeapon()) sb.Append("\n$inventory_damage: " + item.GetDamage(qualityLevel, worldLevel).GetTotalDamage());
            return sb.ToString();
        }

        // Item save format: prefab name hash, prefab name, shared name, stack, durability, grid position, equipped, quality,
        // variant, crafter, custom data, world level, picked up.
        public static void Save(ZPackage pkg, ItemData item)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_shared.m_name ?? "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }

        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            int hash = pkg.ReadInt();
            string prefabName = pkg.ReadString();
            string sharedName = pkg.ReadString();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); item.m_customData[k] = pkg.ReadString(); }
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) ?? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (prefab != null)
            {
                item.m_dropPrefab = prefab;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null) item.m_shared = drop.m_itemData.m_shared;
            }
            else if (item.m_shared.m_name != sharedName)
            {
                item.m_shared = new SharedData { m_name = sharedName };
            }
            return hash;
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    static readonly int s_stackKey = ZDOVars.s_stack;
    static readonly int s_qualityKey = ZDOVars.s_quality;
    static readonly int s_variantKey = "variant".GetStableHashCode();
    static readonly int s_durabilityKey = "durability".GetStableHashCode();
    static readonly int s_spawnTimeKey = ZDOVars.s_spawnTime;

    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public float m_spawnTime;
    public bool m_haveAutoStacked;

    public void Awake()
    {
        if (!s_instances.Contains(this)) s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        // A new drop is stamped with the world time it appeared (DateTime ticks); a loaded one keeps its stamp.
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(s_spawnTimeKey, 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(s_spawnTimeKey, ZNet.instance.GetTime().Ticks);
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        Load();
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => character != null && character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;

    public bool CanPickup(bool autoPickupDelay = true) => m_itemData != null && m_itemData.m_stack > 0;
    public bool IsPiece() => GetComponent<Piece>() != null;
    public bool InTar() => false;
    public bool RemoveOne()
    {
        if (m_itemData.m_stack <= 1)
        {
            if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_stackKey, m_itemData.m_stack);
        zdo.Set(s_qualityKey, m_itemData.m_quality);
        zdo.Set(s_variantKey, m_itemData.m_variant);
        zdo.Set(s_durabilityKey, m_itemData.m_durability);
        SaveToZDO(m_itemData, zdo);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(s_stackKey, item.m_stack);
        zdo.Set(s_qualityKey, item.m_quality);
        zdo.Set(s_variantKey, item.m_variant);
        zdo.Set(s_durabilityKey, item.m_durability);
        zdo.Set(ZDOVars.s_crafterID, item.m_crafterID);
        zdo.Set("crafterName".GetStableHashCode(), item.m_crafterName ?? "");
        zdo.Set("dataCount".GetStableHashCode(), item.m_customData.Count);
        int i = 0;
        foreach (var kv in item.m_customData)
        {
            zdo.Set(("data_" + i).GetStableHashCode(), kv.Key);
            zdo.Set(("data__" + i).GetStableHashCode(), kv.Value ?? "");
            i++;
        }
        zdo.Set("worldLevel".GetStableHashCode(), item.m_worldLevel);
        zdo.Set(ZDOVars.s_pickedUp, item.m_pickedUp);
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt(s_stackKey, item.m_stack);
        item.m_quality = zdo.GetInt(s_qualityKey, item.m_quality);
        item.m_variant = zdo.GetInt(s_variantKey, item.m_variant);
        item.m_durability = zdo.GetFloat(s_durabilityKey, item.m_durability);
        item.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName".GetStableHashCode(), item.m_crafterName);
        int n = zdo.GetInt("dataCount".GetStableHashCode(), 0);
        if (n > 0)
        {
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
                item.m_customData[zdo.GetString(("data_" + i).GetStableHashCode(), "")] = zdo.GetString(("data__" + i).GetStableHashCode(), "");
        }
        item.m_worldLevel = zdo.GetInt("worldLevel".GetStableHashCode(), item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool(ZDOVars.s_pickedUp, item.m_pickedUp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null) return null;
        GameObject go;
        if (item.m_dropPrefab != null) go = Instantiate(item.m_dropPrefab, position, rotation);
        else
        {
            go = new GameObject(item.m_shared.m_name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.AddComponent<ItemDrop>();
        }
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop != null) OnCreateNew(drop);
    }

    public static void OnCreateNew(ItemDrop item)
    {
        if (item == null) return;
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
        item.Save();
    }

    public static void OnCreateNew(ItemData item) { if (item != null) item.m_durability = item.GetMaxDurability(); }
}
