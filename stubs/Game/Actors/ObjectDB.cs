// Stand-in for the game's ObjectDB (the database of item prefabs, recipes and status effects,
// found by name and by name hash).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<int, StatusEffect> m_statusEffectByHash = new Dictionary<int, StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        VanillaPrefabs.Fill(this);
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (ReferenceEquals(m_instance, this)) m_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        if (other == null) return;
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        UpdateItemHashes();
        m_statusEffectByHash.Clear();
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null) m_statusEffectByHash[se.NameHash()] = se;
    }

    public void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        GameObject go = GetItemPrefab(name.GetStableHashCode());
        if (go != null) return go;
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                m_itemByHash[name.GetStableHashCode()] = item;
                return item;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null) return go;
        if (m_itemByHash.Count != m_items.Count)
        {
            UpdateItemHashes();
            if (m_itemByHash.TryGetValue(hash, out go) && go != null) return go;
        }
        return null;
    }

    public GameObject GetItemByName(string name) => GetItemPrefab(name);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith ?? "")) list.Add(drop);
        }
        return list;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        if (m_statusEffectByHash.TryGetValue(nameHash, out StatusEffect se) && se != null) return se;
        foreach (StatusEffect s in m_StatusEffects)
        {
            if (s != null && s.NameHash() == nameHash)
            {
                m_statusEffectByHash[nameHash] = s;
                return s;
            }
        }
        return null;
    }
}
