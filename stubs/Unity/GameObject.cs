// Stand-in for UnityEngine.GameObject (object model: components, active state, hierarchy finds).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> s_all = new List<GameObject>();
        static int s_deadCount;

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        bool m_activeSelf = true;

        public int layer;
        public string tag = "Untagged";
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            base.SetName(name);
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            lock (s_all) s_all.Add(this);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate: a bare object whose components are added without running life-cycle messages.
        internal GameObject(string name, Transform transformCopyOf, bool activeSelf)
        {
            base.SetName(name);
            m_activeSelf = activeSelf;
            m_transform = transformCopyOf is RectTransform ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            lock (s_all) s_all.Add(this);
        }

        internal static List<GameObject> AllLive()
        {
            lock (s_all)
            {
                if (s_deadCount > 64 && s_deadCount > s_all.Count / 4) { s_all.RemoveAll(g => g.m_destroyed); s_deadCount = 0; }
                return s_all.Where(g => !g.m_destroyed).ToList();
            }
        }

        internal List<Component> ComponentsSnapshot() => new List<Component>(m_components);

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => default;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                var p = m_transform?.m_parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) PropagateActive(now, true);
        }

        internal void PropagateActive(bool now, bool root = true)
        {
            // Below the object whose state changed, only objects that are themselves active follow the change.
            if (!root && !m_activeSelf) return;
            if (now)
            {
                foreach (var c in ComponentsSnapshot()) if (!c.m_destroyed && !m_destroyed && activeInHierarchy) c.OnGameObjectActivated();
            }
            else
            {
                foreach (var c in ComponentsSnapshot()) if (!c.m_destroyed) c.OnGameObjectDeactivated();
            }
            foreach (var child in m_transform.m_children.ToArray())
                if (!child.m_destroyed) child.gameObject.PropagateActive(now, false);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: not a component type: " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            if (componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0)
            {
                var existing = GetComponent(componentType);
                if (existing != null) return null;
            }
            AddRequired(componentType);
            var c = AddComponentRaw(componentType);
            if (activeInHierarchy) c.OnGameObjectActivated();
            return c;
        }

        void AddRequired(Type componentType)
        {
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (t == null) continue;
                    if (GetComponent(t) == null || (t == typeof(RectTransform) && !(m_transform is RectTransform))) AddComponent(t);
                }
            }
        }

        internal Component AddComponentRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
            return c;
        }

        internal void ReplaceTransform(Transform nt)
        {
            var old = m_transform;
            nt.m_gameObject = this;
            nt.CopyLocalFrom(old);
            nt.m_parent = old.m_parent;
            if (old.m_parent != null)
            {
                int i = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[i] = nt;
            }
            foreach (var ch in old.m_children) { ch.m_parent = nt; nt.m_children.Add(ch); }
            old.m_children.Clear();
            old.m_parent = null;
            int idx = m_components.IndexOf(old);
            m_components[idx] = nt;
            m_transform = nt;
            old.m_destroyed = true;
        }

        internal void RemoveComponent(Component c) => m_components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (!c.m_destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        /// <summary>Active for a search of components: activeInHierarchy, where a prefab asset's chain ends at HostLoop.AssetHolder.</summary>
        internal bool ActiveForSearch
        {
            get
            {
                for (var t = m_transform; t != null; t = t.m_parent)
                {
                    if (t.gameObject == HostLoop.AssetHolder) return true;
                    if (t.gameObject.m_destroyed || !t.gameObject.m_activeSelf) return false;
                }
                return !m_destroyed;
            }
        }

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !ActiveForSearch) yield break;
            yield return this;
            foreach (var child in m_transform.m_children.ToArray())
            {
                if (child.m_destroyed) continue;
                foreach (var g in child.gameObject.Subtree(includeInactive)) yield return g;
            }
        }

        internal IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.ActiveForSearch) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in Subtree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in Subtree(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Subtree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in Ancestry(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (var g in Ancestry(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestry(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);
        public Component[] GetComponentsInParent(Type type, bool includeInactive) => Ancestry(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public bool CompareTag(string tag) => this.tag == tag;

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in ComponentsSnapshot().OfType<MonoBehaviour>()) c.CallByName(methodName, value);
        }
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        // ---- statics ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                var path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (var g in AllLive())
                {
                    if (g.m_transform.m_parent != null || g.name != rootName || !g.activeInHierarchy) continue;
                    if (slash < 0) return g;
                    var t = g.m_transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var g in AllLive()) if (g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyGameObject();
            var comps = ComponentsSnapshot();
            foreach (var c in comps) if (c is MonoBehaviour mb) mb.BeforeDestroyDisable();
            foreach (var c in comps) if (c is MonoBehaviour mb) mb.BeforeDestroyMessage();
            foreach (var c in comps) c.m_destroyed = true;
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_destroyed = true;
            lock (s_all) s_deadCount++;
        }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
