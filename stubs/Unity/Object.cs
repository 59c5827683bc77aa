// Stand-in for UnityEngine.Object (base of engine objects: names, ids, Instantiate, Destroy, finds)
// and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_nextId;
        static readonly ConditionalWeakTable<Object, object> s_assets = new ConditionalWeakTable<Object, object>();
        static readonly List<(Object obj, float time)> s_pendingDestroy = new List<(Object, float)>();

        int m_instanceId;
        string m_name = "";
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad;

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId) * 2;
            if (!(this is GameObject) && !(this is Component)) s_assets.AddOrUpdate(this, null);
        }

        internal void NewIdentity()
        {
            m_instanceId = System.Threading.Interlocked.Increment(ref s_nextId) * 2;
            m_destroyed = false;
            m_dontDestroyOnLoad = false;
            if (!(this is GameObject) && !(this is Component)) s_assets.AddOrUpdate(this, null);
        }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";

        public int GetInstanceID() => m_instanceId;

        internal bool IsAlive => !m_destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_destroyed;
        }
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = Cloning.CloneAsset(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = Cloning.CloneHierarchy(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform;
            // A clone starts unparented where the original is in the world; Instantiate(original, parent)
            // keeps the original's local values under the new parent instead.
            bool srcParented = srcGo.transform.parent != null;
            if (srcParented && (parent == null || worldStays)) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
            if (position.HasValue)
            {
                if (parent != null) t.SetParent(parent, false);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                t.SetParent(parent, worldStays);
            }
            Cloning.FinishClone(clone, map);
            if (original is Component c) return (Object)map[c];
            return clone;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            lock (s_pendingDestroy) s_pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void RunDeferredDestroys()
        {
            List<Object> due = new List<Object>();
            lock (s_pendingDestroy)
            {
                float now = Time.time;
                for (int i = 0; i < s_pendingDestroy.Count; i++)
                    if (s_pendingDestroy[i].time <= now) { due.Add(s_pendingDestroy[i].obj); s_pendingDestroy.RemoveAt(i); i--; }
            }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Transform tr) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) c.DestroyComponent();
            else { obj.m_destroyed = true; s_assets.Remove(obj); }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsNull(target)) target.m_dontDestroyOnLoad = true;
        }

        // ---- Finds ----
        // Scene objects (GameObjects, their components) and runtime ScriptableObjects; with assets,
        // also textures, materials, meshes and the other non-scene objects (Resources.FindObjectsOfTypeAll).
        internal static IEnumerable<Object> AllLiveObjects(bool includeInactive, bool includeAssets)
        {
            foreach (var go in GameObject.AllLive())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                yield return go;
                foreach (var c in go.ComponentsSnapshot()) if (!c.m_destroyed) yield return c;
            }
            foreach (var kv in s_assets.ToList())
                if (!kv.Key.m_destroyed && (includeAssets || kv.Key is ScriptableObject)) yield return kv.Key;
        }

        static IEnumerable<Object> Live(Type type, bool includeInactive, bool includeAssets = false)
        {
            foreach (var o in AllLiveObjects(includeInactive, includeAssets))
            {
                if (!type.IsInstanceOfType(o)) continue;
                yield return o;
            }
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Live(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(Live(typeof(T), false).Cast<T>(), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(Live(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>(), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sort(Live(type, false), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Sort(Live(type, findObjectsInactive == FindObjectsInactive.Include), sortMode);
        public static T FindFirstObjectByType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)Live(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        static T[] Sort<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object
            => mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.GetInstanceID()).ToArray() : items.ToArray();

        internal static T[] FindAllIncludingAssets<T>() where T : Object => Live(typeof(T), true, true).Cast<T>().ToArray();
        internal static Object[] FindAllIncludingAssets(Type t) => Live(t, true, true).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.RunAwake();
            return o;
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var o = (ScriptableObject)Activator.CreateInstance(type, true);
            o.RunAwake();
            return o;
        }
        void RunAwake()
        {
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }
}
