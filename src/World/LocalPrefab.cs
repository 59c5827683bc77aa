using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimMMO.World
{
    /// <summary>
    /// Prefab lookup and inert local copies: <see cref="ZNetScene"/>'s catalog in game, and
    /// <see cref="ObjectDB"/>'s items and build pieces before the scene exists.
    /// </summary>
    public static class LocalPrefab
    {
        /// <summary>Effect area types a copy keeps when asked for warmth.</summary>
        public const EffectArea.Type Warmth =
            EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.WarmCozyArea;

        /// <summary>
        /// Tied to the ObjectDB it was built from. A new ObjectDB instance triggers a rebuild.
        /// </summary>
        private static Dictionary<string, GameObject> _menuIndex;
        private static ObjectDB _menuDb;

        public static bool CanFind => ZNetScene.instance != null || ObjectDB.instance != null;

        /// <summary>
        /// Finds a prefab by name: through the scene when there is one, otherwise through an index of the
        /// object database's items and their build pieces.
        /// </summary>
        public static GameObject Find(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            // While a scene exists, only its catalog is searched and the menu index is never used.
            if (ZNetScene.instance != null) return ZNetScene.instance.GetPrefab(prefabName);
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            // Built once per object database instead of walking it on every call.
            if (_menuIndex == null || _menuDb != db)
            {
                _menuDb = db;
                _menuIndex = new Dictionary<string, GameObject>();
                foreach (GameObject go in db.m_items)
                {
                    if (go == null) continue;
                    // On duplicate names the last one seen wins. A build piece can replace an item
                    // of the same name.
                    _menuIndex[go.name] = go;
                    PieceTable pt = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                    if (pt != null)
                    {
                        foreach (GameObject piece in pt.m_pieces)
                        {
                            if (piece != null) _menuIndex[piece.name] = piece;
                        }
                    }
                }
            }
            return _menuIndex.TryGetValue(prefabName, out GameObject found) ? found : null;
        }

        /// <summary>
        /// Clears <see cref="Find"/>'s menu index; it is rebuilt on the next lookup.
        /// </summary>
        public static void ForgetMenuIndex()
        {
            _menuIndex = null;
            _menuDb = null;
        }

        /// <summary>
        /// Instantiates a copy of the prefab inactive, strips the game's behaviours and rigidbodies from it,
        /// and activates it. <paramref name="beforeActivate"/> runs on the inactive copy; <paramref name="keep"/>
        /// spares behaviours from stripping; <paramref name="warmth"/> keeps the warmth effect areas.
        /// </summary>
        public static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot,
            Action<GameObject> beforeActivate = null, bool warmth = false,
            Func<MonoBehaviour, bool> keep = null)
        {
            GameObject prefab = Find(prefabName);
            if (prefab == null) return null;
            // Instantiating an active prefab would run the copy's Awake and OnEnable before it is stripped.
            bool was = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject go;
            try
            {
                // The copy is inactive because the prefab was. The finally block restores the
                // prefab even if Instantiate throws.
                go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
            finally
            {
                prefab.SetActive(was);
            }
            go.name = "ValheimMMO_" + prefabName;
            // Runs before stripping, so the callback still sees every behaviour.
            if (beforeActivate != null) beforeActivate(go);
            if (warmth) KeepWarmth(go);

            // Behaviours another component requires are left for a later pass; the last pass removes them anyway.
            for (int pass = 0; pass < 4; pass++)
            {
                bool missing = false;
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Only behaviours from the game's own assembly, the one holding ZNetView, are
                    // stripped. Unity's and other assemblies' components stay.
                    if (mb == null || mb.GetType().Assembly != typeof(ZNetView).Assembly) continue;
                    if (warmth && mb is EffectArea) continue;
                    if (keep != null && keep(mb)) continue;
                    if (pass < 3 && Required(mb)) { missing = true; continue; }
                    UnityEngine.Object.DestroyImmediate(mb);
                }
                if (!missing) break;
            }

            // Every rigidbody is removed as well, including those on inactive children.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            // Awake and OnEnable run here, but only for the components that are left.
            go.SetActive(true);
            return go;
        }

        /// <summary>True if some other component on the same object requires this type.</summary>
        private static bool Required(MonoBehaviour mb)
        {
            Type type = mb.GetType();
            // Looks only at the same GameObject, not at parents or children. Inherited
            // RequireComponent attributes count.
            foreach (MonoBehaviour other in mb.GetComponents<MonoBehaviour>())
            {
                if (other == null || other == mb) continue;
                foreach (RequireComponent req in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (Needs(req.m_Type0, type) || Needs(req.m_Type1, type) || Needs(req.m_Type2, type)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Assignability means that requiring a base type also protects any subclass.
        /// </summary>
        private static bool Needs(Type wanted, Type have) => wanted != null && wanted.IsAssignableFrom(have);

        /// <summary>
        /// Destroys the components, each only once no other component on its object still requires it.
        /// Best effort: gives up after eight passes or a pass that destroys nothing.
        /// </summary>
        public static void DestroyDependentsFirst(IEnumerable<Component> components)
        {
            // Null and already-destroyed components are dropped at the start.
            List<Component> left = components.Where(c => c != null).ToList();
            for (int pass = 0; pass < 8 && left.Count > 0; pass++)
            {
                bool progress = false;
                // Iterates over a snapshot, because left shrinks during the loop.
                foreach (Component c in left.ToArray())
                {
                    if (c == null) { left.Remove(c); continue; }
                    Type type = c.GetType();
                    if (c.GetComponents<Component>().Any(o =>
                        o != null && o != c && RequiresType(o.GetType(), type))) continue;
                    UnityEngine.Object.DestroyImmediate(c);
                    left.Remove(c);
                    progress = true;
                }
                // Anything left is held by a requirement this loop cannot resolve, such as a
                // mutual one or one from a component outside the list, and it stays.
                if (!progress) break;
            }
        }

        private static bool RequiresType(Type owner, Type needed)
        {
            foreach (RequireComponent req in owner.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (Needs(req.m_Type0, needed) || Needs(req.m_Type1, needed) || Needs(req.m_Type2, needed)) return true;
            }
            return false;
        }

        /// <summary>
        /// Limits the copy's effect areas to the warmth types and destroys those left with none.
        /// </summary>
        public static void KeepWarmth(GameObject go)
        {
            foreach (EffectArea ea in go.GetComponentsInChildren<EffectArea>(true))
            {
                // A burning area loses its status effect.
                if ((ea.m_type & EffectArea.Type.Burning) != 0) ea.m_statusEffect = "";
                ea.m_type &= Warmth;
                // An area that had only non-warmth types ends up at 0 and is destroyed.
                if (ea.m_type == 0) UnityEngine.Object.DestroyImmediate(ea);
            }
        }
    }
}
