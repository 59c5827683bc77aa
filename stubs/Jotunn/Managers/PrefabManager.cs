// Stand-in for Jotunn's PrefabManager (the plug-in's prefabs: clones of the game's prefabs kept
// inactive until registered in ZNetScene; the look-up of the game's prefabs by name; the events
// OnVanillaPrefabsAvailable and OnPrefabsRegistered, raised by the host program).
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised once the game's ObjectDB and ZNetScene exist (the vanilla prefabs can be cloned).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Raised after the plug-in's prefabs have been added to ZNetScene.</summary>
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, CustomPrefab> _prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject _container;
        private bool _registered;

        /// <summary>Inactive parent of every clone, so no clone wakes up until it is instantiated.</summary>
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                    Object.DontDestroyOnLoad(_container);
                }
                return _container.transform;
            }
        }

        /// <summary>The plug-in's prefab of that name, else the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            return Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.Source.LogWarning($"Failed to clone prefab {baseName} as {name}: no such prefab");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.Source.LogWarning($"Failed to clone a prefab as {name}: no source given");
                return null;
            }
            GameObject clone = Object.Instantiate(prefab, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>A new empty prefab (with a ZNetView when <paramref name="addZNetView" />).</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid())
            {
                Logger.Source.LogWarning("Custom prefab is not valid: " + customPrefab);
                return;
            }
            string name = customPrefab.Prefab.name;
            if (_prefabs.ContainsKey(name))
            {
                Logger.Source.LogWarning($"Custom prefab {name} already added");
                return;
            }
            _prefabs.Add(name, customPrefab);
            if (_registered) Register(customPrefab.Prefab);
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        // ---- host glue: not a Jotunn API ----------------------------------------------

        /// <summary>Raises OnVanillaPrefabsAvailable; the host program calls it once ObjectDB and ZNetScene exist.</summary>
        public static void RaiseVanillaPrefabsAvailable() => Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        /// <summary>Adds the plug-in's prefabs to ZNetScene (and later ones as they come), then raises OnPrefabsRegistered.</summary>
        public void RegisterPrefabs()
        {
            _registered = true;
            foreach (CustomPrefab custom in _prefabs.Values.ToList()) Register(custom.Prefab);
            Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        private static void Register(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) return;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Runs each handler on its own, as Jotunn does: one that throws is logged and the rest still run.</summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try { handler(); }
                catch (Exception e) { Logger.Source.LogWarning($"Exception in {name} handler {handler.Method.DeclaringType}.{handler.Method.Name}: {e}"); }
            }
        }

        /// <summary>Look-up of the game's loaded objects by name and type.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (type == typeof(GameObject) || type.IsSubclassOf(typeof(Component)))
                {
                    GameObject go = FindGameObject(name);
                    if (go != null) return type == typeof(GameObject) ? go : go.GetComponent(type);
                }
                return Object.FindObjectsOfType(type, true).FirstOrDefault(o => o.name == name);
            }

            /// <summary>Every loaded object of the type, by name (the first of each name).</summary>
            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var result = new Dictionary<string, Object>();
                foreach (Object o in Object.FindObjectsOfType(type, true))
                {
                    if (!result.ContainsKey(o.name)) result.Add(o.name, o);
                }
                return result;
            }

            private static GameObject FindGameObject(string name)
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene != null)
                {
                    if (scene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject named) && named != null) return named;
                    GameObject listed = scene.m_prefabs.FirstOrDefault(p => p != null && p.name == name);
                    if (listed != null) return listed;
                }
                ObjectDB db = ObjectDB.instance;
                if (db != null)
                {
                    GameObject item = db.m_items.FirstOrDefault(p => p != null && p.name == name);
                    if (item != null) return item;
                }
                return null;
            }
        }
    }
}
