// Stand-in for the engine's object cloning behind Object.Instantiate: copies a GameObject hierarchy with
// its components, their serialized fields (public or [SerializeField]; [Serializable] classes, arrays and
// lists by value) and remaps references to objects inside the copied hierarchy onto their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            var copyCtor = type.GetConstructor(new[] { type });
            Object copy;
            if (copyCtor != null) copy = (Object)copyCtor.Invoke(new object[] { original });
            else { copy = (Object)s_memberwise.Invoke(original, null); copy.NewIdentity(); }
            if (original is ScriptableObject)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
                CopyFields(original, copy, map, typeof(ScriptableObject));
            }
            return copy;
        }

        internal static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map)
        {
            var pairs = new List<(Component src, Component dst)>();
            var root = CloneGo(src, map, pairs);
            foreach (var (s, d) in pairs)
            {
                if (s is Behaviour sb && d is Behaviour db) db.m_enabled = sb.m_enabled;
                CopyFields(s, d, map, BoundaryOf(s));
            }
            return root;
        }

        static Type BoundaryOf(Component c)
        {
            if (c is MonoBehaviour) return typeof(MonoBehaviour);
            if (c is Behaviour) return typeof(Behaviour);
            return typeof(Component);
        }

        static GameObject CloneGo(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform, src.activeSelf) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocalFrom(src.transform);
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed || c is Transform) continue;
                var nc = go.AddComponentRaw(c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in src.transform.m_children)
            {
                if (child.m_destroyed) continue;
                var cc = CloneGo(child.gameObject, map, pairs);
                cc.transform.m_parent = go.transform;
                go.transform.m_children.Add(cc.transform);
            }
            return go;
        }

        internal static void FinishClone(GameObject clone, Dictionary<object, object> map)
        {
            if (clone.activeInHierarchy) clone.PropagateActive(true);
        }

        static bool IsStubAssembly(Type t)
        {
            var n = t.Assembly.GetName().Name;
            return n == "UnityEngine" || n == "Unity.TextMeshPro";
        }

        static FieldInfo[] FieldsOf(Type type, Type boundary)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var arr)) return arr;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != boundary && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    bool stub = IsStubAssembly(t);
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly && !stub) continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if ((f.Attributes & (FieldAttributes)0x80) != 0) continue;
                        bool serialized = stub || (f.IsPublic && !((f.Attributes & (FieldAttributes)0x80) != 0)) || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
                        if (serialized) list.Add(f);
                    }
                }
                arr = list.ToArray();
                s_fields[type] = arr;
                return arr;
            }
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map, Type boundary, int depth = 0)
        {
            foreach (var f in FieldsOf(src.GetType(), boundary))
            {
                object v;
                try { v = CopyValue(f.GetValue(src), f.FieldType, map, depth); }
                catch (Exception) { continue; }
                if (ReferenceEquals(v, Skip)) continue;
                try { f.SetValue(dst, v); } catch (Exception) { }
            }
        }

        static bool IsSerializableClass(Type t)
            => t.IsClass && !typeof(Object).IsAssignableFrom(t) && (t.Attributes & (TypeAttributes)0x2000) != 0
               && t.Namespace != null && !t.Namespace.StartsWith("System", StringComparison.Ordinal) && t.GetArrayRank() == 0 && !t.IsArray
               || (t.IsClass && t.Namespace == null && (t.Attributes & (TypeAttributes)0x2000) != 0 && !typeof(Object).IsAssignableFrom(t));

        static object CopyValue(object v, Type declared, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return v;
            if (v is Delegate) return Skip;
            if (depth > 10) return Skip;
            if (t.IsArray)
            {
                var a = (Array)v;
                if (a.Rank != 1) return v;
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    var e = CopyValue(a.GetValue(i), t.GetElementType(), map, depth + 1);
                    na.SetValue(ReferenceEquals(e, Skip) ? null : e, i);
                }
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                var et = t.GetGenericArguments()[0];
                foreach (var e in src)
                {
                    var c = CopyValue(e, et, map, depth + 1);
                    nl.Add(ReferenceEquals(c, Skip) ? null : c);
                }
                return nl;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (IsSerializableClass(t))
            {
                object n;
                var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                n = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
                map[v] = n;
                CopyFields(v, n, map, typeof(object), depth + 1);
                return n;
            }
            return Skip;
        }
    }
}
