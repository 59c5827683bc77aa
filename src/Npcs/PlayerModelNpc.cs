using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Builds an NPC's body as a dressed player model (Npcs/NpcOutfits resolves the look):
    /// the game's own Player prefab, stripped of everything that would make it a player,
    /// worn by its own VisEquipment. The builds run on the main thread: they arrive here
    /// a few per frame and run under a wall-clock budget, so warming many camps queues
    /// for a while after a load instead of hitching it.
    /// </summary>
    public static class PlayerModelNpc
    {
        /// <summary>
        /// An entry may be destroyed while it waits; its Unity null check then skips it.
        /// </summary>
        private static readonly Queue<NpcModelInfo> Queue = new Queue<NpcModelInfo>();
        /// <summary>
        /// UpdateVisuals is not public, so it is reached by reflection, and its exceptions arrive
        /// wrapped.
        /// </summary>
        private static readonly MethodInfo UpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");

        // What each component type requires of its own game object, from its [RequireComponent]
        // declarations. The strip below removes only what nothing else needs, in whatever order
        // the components arrive.
        private static readonly Dictionary<System.Type, System.Type[]> Required = new Dictionary<System.Type, System.Type[]>();
        /// <summary>
        /// The budget is checked before each build, so a build always starts in a frame that has
        /// work. A single build longer than 4 ms still runs, but then it is the only one that
        /// frame.
        /// </summary>
        private const float FrameBudgetMs = 4f;

        /// <summary>Builds still waiting for a frame.</summary>
        public static int PendingCount { get { return Queue.Count; } }

        public static void Enqueue(NpcModelInfo info)
        {
            info.Pending = true;
            Queue.Enqueue(info);
        }

        /// <summary>Called once per frame: builds until the wall-clock budget is spent.</summary>
        public static void Tick()
        {
            if (Queue.Count == 0)
            {
                return;
            }
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                // Dropped entries keep Pending set; their objects belong to the world that was
                // left.
                Queue.Clear(); // the game left the world; the next load re-enqueues
                return;
            }
            NpcOutfits.ValidateOnce();

            Stopwatch sw = Stopwatch.StartNew();
            while (Queue.Count > 0 && sw.Elapsed.TotalMilliseconds < FrameBudgetMs)
            {
                NpcModelInfo info = Queue.Dequeue();
                if (info == null)
                {
                    continue; // destroyed before its turn
                }
                BuildInto(info);
            }
        }

        private static void BuildInto(NpcModelInfo info)
        {
            // Pending is cleared before the build starts, so both success and failure end with it
            // false.
            info.Pending = false;
            Stopwatch sw = Stopwatch.StartNew();
            GameObject body = null;
            try
            {
                info.Look = NpcOutfits.Resolve(info.Def, info.transform.position);
                // Vis and Animator are written straight into the info through the out parameters.
                body = Build(info.Def, info.Look, info.transform, out info.Vis, out info.Animator);
            }
            catch (System.Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException; // a failure inside UpdateVisuals arrives wrapped in the reflection call
                }
                info.Error = e.GetType().Name + ": " + e.Message;
                body = null;
            }
            if (body != null)
            {
                info.PlayerModel = true;
                info.Visual = body;
                if (info.Look.Missing.Count > 0)
                {
                    Plugin.Log.LogWarning("NPC " + info.Def.id + ": missing prefabs " + string.Join(", ", info.Look.Missing.ToArray())
                        + " (fallbacks used)");
                }
            }
            else
            {
                // With no exception and no body, SpawnStripped found no Player prefab.
                if (info.Error == null)
                {
                    info.Error = "no Player prefab";
                }
                Plugin.Log.LogWarning("NPC " + info.Def.id + ": player model failed (" + info.Error + "), using the legacy model");
                info.Legacy = "build failed";
                // If the legacy copy also fails, the anchor keeps its collider and identity but
                // has no visual.
                GameObject copy = NpcSpawner.LegacyCopy(info.Def, info.transform.position, info.transform.rotation);
                if (copy != null)
                {
                    copy.transform.SetParent(info.transform, true); // world transform kept, the copy moves with the anchor
                    info.Visual = copy;
                }
            }
            info.BuildMs = (float)sw.Elapsed.TotalMilliseconds;
        }

        private static GameObject _playerPrefab;

        /// <summary>
        /// The prefab is cached after the first successful lookup. ZNetScene is tried first, then
        /// the game's registered player prefab.
        /// </summary>
        private static GameObject PlayerPrefab()
        {
            if (_playerPrefab != null)
            {
                return _playerPrefab;
            }
            if (ZNetScene.instance != null)
            {
                _playerPrefab = ZNetScene.instance.GetPrefab("Player");
            }
            if (_playerPrefab == null && Game.instance != null)
            {
                _playerPrefab = Game.instance.m_playerPrefab; // the player-prefab the game registers
            }
            return _playerPrefab;
        }

        /// <summary>
        /// Everything that makes the copy a player, removed independently of component order:
        /// game scripts (Player, Humanoid, ...), physics, audio. Repeated passes remove whatever
        /// nothing else requires any more, leaving no component whose [RequireComponent]
        /// would complain about a missing sibling.
        /// </summary>
        private static void Strip(GameObject go)
        {
            List<Component> queue = new List<Component>();
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // VisEquipment is kept because it does the dressing. ZNetView is kept because it
                // marks the object as a non-persistent local one.
                if (mb == null || mb is VisEquipment || mb is ZNetView) // dress it, identify it as a non-persistent local object
                {
                    continue;
                }
                string asm = mb.GetType().Assembly.GetName().Name; // the game scripts
                if (asm.StartsWith("UnityEngine", System.StringComparison.Ordinal)
                    || asm.StartsWith("Unity.", System.StringComparison.Ordinal)
                    || asm.StartsWith("MagicaCloth", System.StringComparison.Ordinal)) // Unity's own modules and the cloth simulation stay
                {
                    continue;
                }
                queue.Add(mb);
            }
            queue.AddRange(go.GetComponentsInChildren<Rigidbody>(true));
            queue.AddRange(go.GetComponentsInChildren<Collider>(true));
            // AudioSource is matched by type name, so no audio module reference is needed.
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (b != null && b.GetType().Name == "AudioSource")
                {
                    queue.Add(b);
                }
            }
            // Renderers stay: they draw the dressed body.

            for (int pass = 0; pass < 8 && queue.Count > 0; pass++)
            {
                Component[] snapshot = queue.ToArray();
                foreach (Component c in snapshot)
                {
                    if (c == null)
                    {
                        // A component destroyed earlier with its owner compares equal to null and
                        // is simply dropped.
                        queue.Remove(c);
                        continue;
                    }
                    bool owned = false;
                    foreach (Component owner in c.GetComponents<Component>())
                    {
                        if (owner != null && owner != c && Requires(owner.GetType(), c.GetType()))
                        {
                            owned = true;
                            break;
                        }
                    }
                    if (!owned)
                    {
                        Object.DestroyImmediate(c);
                        queue.Remove(c);
                    }
                }
            }
            if (queue.Count > 0)
            {
                Plugin.Log.LogWarning("NPC player model: could not remove " + string.Join(", ",
                    queue.Where(delegate (Component c) { return c != null; }).Select(delegate (Component c) { return c.GetType().Name; }).ToArray()));
            }
        }

        private static bool Requires(System.Type owner, System.Type needed)
        {
            System.Type[] required;
            if (!Required.TryGetValue(owner, out required))
            {
                // Inherited attributes count, and each type's answer is cached after the first
                // lookup.
                required = owner.GetCustomAttributes(typeof(RequireComponent), true)
                    .Cast<RequireComponent>()
                    .SelectMany(delegate (RequireComponent r) { return new[] { r.m_Type0, r.m_Type1, r.m_Type2 }; })
                    .Where(delegate (System.Type t) { return t != null; })
                    .ToArray();
                Required[owner] = required;
            }
            // IsAssignableFrom lets a requirement on a base type, such as Collider, hold any
            // subclass.
            return required.Any(delegate (System.Type t) { return t.IsAssignableFrom(needed); });
        }

        private static int H(string prefab)
        {
            // A null or empty prefab name maps to 0, which the setters take as an empty slot.
            return string.IsNullOrEmpty(prefab) ? 0 : StringExtensionMethods.GetStableHashCode(prefab);
        }

        /// <summary>
        /// Builds the dressed body as a child of <paramref name="root"/>. Instantiated inside a
        /// disabled container so Awake/OnEnable do not run while it is stripped, then reparented
        /// with world transform kept. On a dress failure the partial body is destroyed and the
        /// error propagates; the caller falls back to the legacy copy.
        /// </summary>
        /// <param name="vis">The body's VisEquipment, out; null when the build failed.</param>
        public static GameObject Build(Quests.NpcDef def, NpcAppearance look, Transform root, out VisEquipment vis, out Animator animator)
        {
            vis = null;
            animator = null;
            GameObject go = SpawnStripped(root);
            if (go == null)
            {
                return null;
            }
            try
            {
                return Dress(go, def, look, out vis, out animator);
            }
            catch
            {
                // The partial body is destroyed before rethrowing, so BuildInto records the error
                // and falls back.
                Object.Destroy(go);
                throw;
            }
        }

        /// <summary>The Player prefab as a stripped child of <paramref name="root"/>; null when no prefab exists yet.</summary>
        internal static GameObject SpawnStripped(Transform root)
        {
            GameObject prefab = PlayerPrefab();
            if (prefab == null)
            {
                return null;
            }

            GameObject holder = new GameObject("ValheimMMO_NpcBuild");
            // A child of an inactive parent is inactive in the hierarchy, so Awake and OnEnable
            // wait until the reparent below.
            holder.SetActive(false);
            GameObject go = null;
            // The previous value is restored rather than forced to false, so an outer caller's
            // setting survives.
            bool forced = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true; // the ZNetView awake of a copy must not claim ownership
            try
            {
                go = Object.Instantiate(prefab, root.position, root.rotation, holder.transform);
                go.name = "PlayerModel";
                Strip(go);
                go.transform.SetParent(root, true); // world transform kept, out of the disabled container
                return go;
            }
            catch
            {
                if (go != null)
                {
                    Object.Destroy(go);
                }
                throw;
            }
            finally
            {
                ZNetView.m_forceDisableInit = forced;
                // By this point the body has either moved out of the holder or been destroyed, so
                // only the empty holder goes.
                Object.Destroy(holder);
            }
        }

        private static GameObject Dress(GameObject go, Quests.NpcDef def, NpcAppearance look, out VisEquipment vis, out Animator animator)
        {
            animator = null;
            go.transform.localPosition = Vector3.zero; // the body sits exactly on the NPC's anchor
            go.transform.localRotation = Quaternion.identity;

            vis = go.GetComponent<VisEquipment>();
            if (vis == null || vis.m_bodyModel == null)
            {
                throw new System.InvalidOperationException("the Player prefab has no VisEquipment");
            }
            vis.m_isPlayer = true;
            vis.m_playerComponent = null;
            // Appearance set through VisEquipment's own setters, then the visuals pass.
            vis.SetModel(look.Model);
            vis.SetSkinColor(look.SkinColor);
            vis.SetHairColor(look.HairColor);
            vis.SetHairItem(H(look.Hair));
            vis.SetBeardItem(H(look.Beard));
            // HideHelmet empties the slot regardless of the look's helmet.
            vis.SetHelmetItem(look.HideHelmet ? 0 : H(look.Helmet));
            vis.SetChestItem(H(look.Chest));
            vis.SetLegItem(H(look.Legs));
            vis.SetShoulderItem(H(look.Cape), 0, 1);
            vis.SetUtilityItem(H(look.Utility));
            vis.SetRightItem(H(look.Right), 1);
            vis.SetLeftItem(H(look.Left), 0, 1);
            vis.SetRightBackItem(H(look.RightBack), 1);
            vis.SetLeftBackItem(H(look.LeftBack), 0, 1);
            // Two passes: the second settles what the first one left pending.
            UpdateVisuals.Invoke(vis, null);
            UpdateVisuals.Invoke(vis, null);
            vis.enabled = false; // parked: camp NPCs never need the per-frame slot sync

            // Joints, bodies and colliders the dressing brought along go before the body renders.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
            {
                Object.DestroyImmediate(j);
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(rb);
            }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            // The Animator sits on a child, not on the root.
            animator = go.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                if (animator.GetComponent<NpcAnimEvents>() == null)
                {
                    animator.gameObject.AddComponent<NpcAnimEvents>();
                }
                // The hash comes from the id, or the name when the id is null, so the same NPC
                // gets the same speed and phase on every load.
                Idle(animator, look, NpcOutfits.Hash(def.id ?? def.name));
            }
            return go;
        }

        /// <summary>
        /// Resting pose of a game-Animator-driven body: traversal flags at rest, zero speeds,
        /// held-weapon class published through statef/statei, and a per-NPC playback speed and
        /// phase so a camp's people do not breathe in step (hash, not rng, so it stays stable).
        /// </summary>
        private static void Idle(Animator a, NpcAppearance look, uint hash)
        {
            a.updateMode = AnimatorUpdateMode.Normal;
            // Off-screen bodies are not animated at all.
            a.cullingMode = AnimatorCullingMode.CullCompletely;
            a.applyRootMotion = false;

            HashSet<string> names = new HashSet<string>();
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                names.Add(p.name);
            }
            // Only parameters the controller declares are set; Unity would warn about any other.
            System.Action<string, bool> set = delegate (string n, bool v) { if (names.Contains(n)) { a.SetBool(n, v); } };
            System.Action<string, float> setf = delegate (string n, float v) { if (names.Contains(n)) { a.SetFloat(n, v); } };

            set("onGround", true);
            set("inWater", false);
            set("encumbered", false);
            set("flying", false);
            set("crouching", false);
            set("blocking", false);
            set("slipping", false);
            set("skating", false);
            set("skategliding", false);
            setf("forward_speed", 0f);
            setf("sideway_speed", 0f);
            setf("turn_speed", 0f);
            int state = (int)HoldState(look);
            // The same weapon class is published twice: as a float in statef and as an integer in
            // statei.
            setf("statef", state);
            if (names.Contains("statei"))
            {
                a.SetInteger("statei", state);
            }

            // For example, hash 40 gives 40 % 17 = 6, so the speed is 0.98.
            a.speed = 0.92f + (hash % 17) / 100f; // 0.92..1.08, a stable spread across a camp's bodies
            try
            {
                // The same hash 40 gives 40 % 300 = 40, so the body starts 0.40 seconds into its
                // idle.
                a.Update((hash % 300) / 100f); // a per-NPC phase of 0..3 seconds, posed before the first rendered frame
            }
            catch (System.Exception)
            {
                // one clip failing to sample must not abort the build
            }
        }

        /// <summary>The weapon class the resting body holds, in the game's own ItemData.AnimationState
        /// numbering (a torch in the left hand rests in the left-torch state).</summary>
        public static ItemDrop.ItemData.AnimationState HoldState(NpcAppearance look)
        {
            // A left-hand item decides the state before the right. With nothing in either hand the
            // body rests unarmed.
            ItemDrop.ItemData.SharedData left = NpcOutfits.Shared(look.Left);
            ItemDrop.ItemData.SharedData right = NpcOutfits.Shared(look.Right);
            if (left != null)
            {
                return left.m_itemType == ItemDrop.ItemData.ItemType.Torch
                    ? ItemDrop.ItemData.AnimationState.LeftTorch
                    : left.m_animationState;
            }
            return right != null ? right.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed;
        }
    }
}
