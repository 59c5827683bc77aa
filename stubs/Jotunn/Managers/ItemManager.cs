// Stand-in for Jotunn's ItemManager (the plug-in's items, recipes and status effects, added to
// ObjectDB once it exists; OnItemsRegistered).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Raised after the plug-in's items, recipes and status effects have been added to ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();
        private bool _registered;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Logger.Source.LogWarning("Custom item is not valid: " + customItem);
                return false;
            }
            if (_items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.Source.LogWarning($"Custom item {customItem} already added");
                return false;
            }
            _items.Add(customItem);
            // An item is a network prefab too.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            if (_registered && ObjectDB.instance != null)
            {
                Register(customItem);
                ObjectDB.instance.UpdateRegisters();
            }
            return true;
        }

        public CustomItem GetItem(string itemName) =>
            _items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || !customRecipe.IsValid())
            {
                Logger.Source.LogWarning("Custom recipe is not valid: " + customRecipe);
                return false;
            }
            if (_recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name))
            {
                Logger.Source.LogWarning($"Custom recipe {customRecipe} already added");
                return false;
            }
            _recipes.Add(customRecipe);
            if (_registered) Register(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Logger.Source.LogWarning("Custom status effect is not valid: " + customStatusEffect);
                return false;
            }
            if (_statusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.Source.LogWarning($"Custom status effect {customStatusEffect} already added");
                return false;
            }
            _statusEffects.Add(customStatusEffect);
            if (_registered && ObjectDB.instance != null)
            {
                Register(customStatusEffect);
                ObjectDB.instance.UpdateRegisters();
            }
            return true;
        }

        // ---- host glue: not a Jotunn API ----------------------------------------------

        /// <summary>Adds everything added so far to ObjectDB (and later additions as they come), then raises OnItemsRegistered.</summary>
        public void RegisterInObjectDB()
        {
            if (ObjectDB.instance == null) return;
            _registered = true;
            foreach (CustomStatusEffect effect in _statusEffects.ToList()) Register(effect);
            foreach (CustomItem item in _items.ToList()) Register(item);
            foreach (CustomRecipe recipe in _recipes.ToList()) Register(recipe);
            ObjectDB.instance.UpdateRegisters();
            PrefabManager.Raise(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            GameObject prefab = item.ItemPrefab;
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
        }

        private static void Register(CustomRecipe recipe)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            recipe.Resolve();
            if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
        }

        private static void Register(CustomStatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
