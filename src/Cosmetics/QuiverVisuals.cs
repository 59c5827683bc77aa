/*
 * Draws the quiver a player wears as a mesh hung from the Spine2 bone of the body's skinned
 * renderer, with arrow meshes taken from ObjectDB item prefabs standing in it. The wanted look is
 * a '|'-joined string, taken from a local override if one is set and otherwise from the
 * character's ZDO. A Harmony postfix on VisEquipment.UpdateEquipmentVisuals calls Sync. Sync keeps
 * one Rig component per VisEquipment and rebuilds the model only when the look string or the body
 * renderer changes, or when a look is wanted but nothing is drawn. Arrow meshes are looked up once
 * per prefab name and cached.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Cosmetics
{
    // A quiver you are wearing should be visibly on your back, not only in the pack screen.
    [HarmonyPatch]
    public static class QuiverVisuals
    {
        // Quivers of tier 2 and above sit this much further back from the spine.
        public const float HighTierExtraBack = 0.0378f;
        /// <summary>
        /// Build stops with a note when the body has no bone of this name.
        /// </summary>
        public const string Bone = "Spine2";
        /// <summary>
        /// Height the first arrow stands above the quiver origin before dividing by QuiverScale;
        /// each later arrow stands 0.03 lower.
        /// </summary>
        public const float ArrowsOut = 0.22f;
        /// <summary>
        /// Fraction of the quiver mesh's smaller horizontal half-extent used as the radius of the
        /// ring of arrows.
        /// </summary>
        public const float ArrowSpread = 0.62f;

        /// <summary>
        /// Offset from the bone origin, given in the axes of the character root; Build turns it
        /// into bone space with a vector transform, so translation plays no part.
        /// </summary>
        public static Vector3 Mouth = new Vector3(0.1f, 0.14f, -0.2517f);
        /// <summary>
        /// Quiver up axis in root axes, normalized in Build; UpHighTier replaces it for tier 2 and
        /// above.
        /// </summary>
        public static Vector3 Up = new Vector3(0.4941f, 0.8558f, -0.1529f);
        public static Vector3 UpHighTier = new Vector3(0.4918f, 0.8518f, -0.1803f);
        /// <summary>
        /// Multiplies the bone-space scale; arrow lift is divided by it so the lift is not scaled
        /// twice.
        /// </summary>
        public static float QuiverScale = 1.3f;
        public static float ArrowScaleMax = 0.6f;

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
        /// <summary>
        /// Any nonzero shoulder item hash is treated as a cape being shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
        /// <summary>
        /// Key under which the wanted look string is read from the character's ZDO.
        /// </summary>
        private static readonly int ZdoKey = "MMO_Quiver".GetStableHashCode();

        // While a quiver is shown together with a cape, the whole quiver model goes back by this
        // much so it stays behind the cape.
        public static float CapeGap = 0.075f;

        /// <summary>
        /// Sits on the character's GameObject and owns the built quiver model, together with the
        /// look string and body renderer it was built from.
        /// </summary>
        public class Rig : MonoBehaviour
        {
            public VisEquipment Vis;
            public string Applied = "";
            public SkinnedMeshRenderer Body; // the renderer the follower was bound to
            public GameObject Model;
            public string Note; // why nothing was drawn, when something is wanted

            /// <summary>
            /// Drops both the rig and any override for this character, so dead characters leave no
            /// dictionary entries.
            /// </summary>
            private void OnDestroy()
            {
                if (Vis != null) { Rigs.Remove(Vis); Overrides.Remove(Vis); }
            }

            // Parts joined with '|': the bag's own look first, then one per arrow as an arrow
            // prefab in ObjectDB, in the order worn. Unknown arrows draw nothing.
            public void Rebuild(VisEquipment vis, string want)
            {
                // Applied and Body are recorded before building, so a failed build still counts as
                // applied; Sync then retries it only through its "wanted but no model" check.
                if (Model != null) Object.Destroy(Model);
                Model = null; Applied = want; Body = vis.m_bodyModel; Note = null;
                // An empty look leaves Model null, which hides the quiver.
                if (want.Length == 0) return;
                // Build returns null with a note when the body, mesh or bone is missing.
                try { Model = Build(vis, want.Split('|'), out Note); }
                // Whatever it is, a quiver must not take the character down.
                catch (System.Exception ex)
                {
                    Note = ex.GetType().Name + ": " + ex.Message;
                    Plugin.Log.LogWarning("Quiver: could not draw " + want + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Cached arrow mesh: OnRoot places the mesh inside its prefab root, and Tail and Length
        /// are the z range of its bounds in root space.
        /// </summary>
        private class ArrowLook
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 OnRoot;
            public float Tail;
            public float Length;
        }

        private static readonly Dictionary<VisEquipment, Rig> Rigs = new Dictionary<VisEquipment, Rig>();

        /// <summary>
        /// Takes precedence over the ZDO; an empty string here hides the quiver even when the ZDO
        /// names one.
        /// </summary>
        private static readonly Dictionary<VisEquipment, string> Overrides = new Dictionary<VisEquipment, string>();

        /// <summary>
        /// Null results are stored too, so a prefab with no usable model is only searched once.
        /// </summary>
        private static readonly Dictionary<string, ArrowLook> Arrows = new Dictionary<string, ArrowLook>();

        private static bool CapeOn(VisEquipment vis)
        {
            return vis != null && CapeHash(vis) != 0;
        }

        /// <summary>
        /// Null becomes empty. Nothing is redrawn here; the new look appears on the next Sync or
        /// RebuildAll.
        /// </summary>
        public static void SetOverride(VisEquipment vis, string look)
        {
            if (vis != null) Overrides[vis] = look ?? "";
        }

        /// <summary>
        /// Order: override, then the ZDO string, then empty when there is no valid network view.
        /// </summary>
        public static string DesiredOf(VisEquipment vis)
        {
            if (vis == null) return "";
            string forced;
            if (Overrides.TryGetValue(vis, out forced)) return forced;
            ZNetView view = VisView(vis);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null ? "" : zdo.GetString(ZdoKey, "");
        }

        public static GameObject ModelOf(VisEquipment vis)
        {
            Rig rig;
            return vis != null && Rigs.TryGetValue(vis, out rig) && rig != null ? rig.Model : null;
        }

        public static string NoteOf(VisEquipment vis)
        {
            Rig rig;
            return vis != null && Rigs.TryGetValue(vis, out rig) && rig != null ? rig.Note : null;
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        private static void VisEquipment_UpdateEquipmentVisuals(VisEquipment __instance)
        {
            Sync(__instance);
        }

        /// <summary>
        /// Headless servers and non-player characters are skipped.
        /// </summary>
        public static void Sync(VisEquipment vis)
        {
            if (vis == null || ValheimMMO.Core.Headless.Is || !vis.m_isPlayer) return;
            string want = DesiredOf(vis);
            // The "+cape" suffix makes putting a cape on or off change the look string, so it
            // forces a rebuild with the cape gap.
            if (want.Length > 0 && CapeOn(vis)) want += "|+cape";
            Rig rig;
            Rigs.TryGetValue(vis, out rig);
            // A rig is only created once something is wanted.
            if (rig == null && want.Length == 0) return;
            if (rig == null)
            {
                rig = vis.gameObject.AddComponent<Rig>();
                rig.Vis = vis;
                Rigs[vis] = rig;
            }
            // Rebuilds when the look changed, when the body renderer was swapped, or when a look
            // is wanted but the last build drew nothing.
            if (rig.Applied != want || rig.Body != vis.m_bodyModel || (want.Length > 0 && rig.Model == null))
                rig.Rebuild(vis, want);
        }

        /// <summary>
        /// Rebuilds every rig whether or not its look changed, for example after the tuning values
        /// above are changed.
        /// </summary>
        public static void RebuildAll()
        {
            foreach (KeyValuePair<VisEquipment, Rig> entry in Rigs)
            {
                if (entry.Key != null && entry.Value != null)
                {
                    string want = DesiredOf(entry.Key);
                    if (want.Length > 0 && CapeOn(entry.Key)) want += "|+cape";
                    entry.Value.Rebuild(entry.Key, want);
                }
            }
        }

        /// <summary>
        /// parts[0] names the quiver look, the rest are arrow prefab names, and an optional "+cape"
        /// comes last.
        /// </summary>
        private static GameObject Build(VisEquipment vis, string[] parts, out string note)
        {
            note = null;
            SkinnedMeshRenderer body = vis.m_bodyModel;
            if (body == null || body.sharedMesh == null)
            {
                note = "no body model";
                return null;
            }
            Mesh mesh = ItemModels.MeshOf("quivers", parts[0]);
            Material material = Quivers.MaterialOf(parts[0]);
            if (mesh == null || material == null)
            {
                note = "no model for " + parts[0];
                return null;
            }
            Transform[] bones = body.bones;
            Matrix4x4[] bindposes = body.sharedMesh.bindposes;
            int bone = System.Array.FindIndex(bones, b => b != null && b.name == Bone);
            if (bone < 0 || bone >= bindposes.Length)
            {
                note = "no bone Spine2";
                return null;
            }
            Transform root = body.transform.parent != null ? body.transform.parent : vis.transform;
            // The bind pose maps body-mesh space to bone space, so this matrix maps the character
            // root's space into the bone's bind space.
            Matrix4x4 toBone = bindposes[bone] * (body.transform.worldToLocalMatrix * root.localToWorldMatrix);
            bool cape = parts.Length != 0 && parts[parts.Length - 1] == "+cape";
            // The cape marker is removed before the arrow loop, so it is never looked up as an
            // arrow.
            if (cape) System.Array.Resize(ref parts, parts.Length - 1);
            bool high = Quivers.Get(parts[0]) != null && Quivers.Get(parts[0]).Tier >= 2;
            Vector3 up = (high ? UpHighTier : Up).normalized;
            // Quiver forward is root -z flattened onto the plane at right angles to up.
            Vector3 forward = Vector3.ProjectOnPlane(Vector3.back, up).normalized;

            GameObject quiver = new GameObject("MMO_Quiver");
            quiver.transform.SetParent(bones[bone], false);
            // Example: a high-tier quiver under a cape sits at z = -0.2517 - (0.0378 + 0.075) =
            // -0.3645 in root axes.
            quiver.transform.localPosition = toBone.MultiplyVector(Mouth + new Vector3(0f, 0f, -((high ? HighTierExtraBack : 0f) + (cape ? CapeGap : 0f))));
            // The first rotation turns root axes into bone axes, taken from toBone's z and y
            // columns; the second sets the quiver's own lean.
            quiver.transform.localRotation = Quaternion.LookRotation((Vector3)toBone.GetColumn(2), (Vector3)toBone.GetColumn(1)) * Quaternion.LookRotation(forward, up);
            // The column lengths are toBone's scale per axis, so the quiver keeps its size
            // whatever scale the bone carries.
            quiver.transform.localScale = QuiverScale * new Vector3(
                ((Vector3)toBone.GetColumn(0)).magnitude,
                ((Vector3)toBone.GetColumn(1)).magnitude,
                ((Vector3)toBone.GetColumn(2)).magnitude);
            quiver.layer = bones[bone].gameObject.layer;
            quiver.AddComponent<MeshFilter>().sharedMesh = mesh;
            quiver.AddComponent<MeshRenderer>().sharedMaterial = material;

            // Treated as how far the bag reaches below its origin, at least 0.1.
            float depth = Mathf.Max(0.1f, -mesh.bounds.min.y);
            float radius = Mathf.Max(0.015f, Mathf.Min(mesh.bounds.extents.x, mesh.bounds.extents.z)) * ArrowSpread;
            // Unknown arrows still count here, so angles are spaced for every named arrow and a
            // skipped one leaves part of the ring empty.
            int count = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length > 0) count++;
            }
            int drawn = 0;
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                ArrowLook look = LookOf(parts[i]);
                if (look == null) continue;
                // Example: with three arrows the first sits at 0.5/3 * 2π + 0.4 ≈ 1.45 radians.
                float angle = (drawn + 0.5f) / Mathf.Max(1, count) * Mathf.PI * 2f + 0.4f;
                Vector3 at = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Example: the first arrow gets 0.22/1.3 ≈ 0.169 and the second (0.22-0.03)/1.3 ≈
                // 0.146.
                float lift = (ArrowsOut - 0.03f * drawn) / QuiverScale;
                // Leans each arrow outward by atan2(radius, 0.9 * depth) about an axis across its
                // radial direction, after first spinning it 37° more than the one before so copies
                // do not line up.
                Quaternion tilt = Quaternion.AngleAxis(
                        Mathf.Atan2(at.magnitude, depth * 0.9f) * Mathf.Rad2Deg,
                        Vector3.Cross(Vector3.up, at.sqrMagnitude > 0f ? at.normalized : Vector3.right))
                    * Quaternion.AngleAxis(37f * drawn + 15f, Vector3.up);
                AddArrow(quiver.transform, look, at, lift, tilt, depth);
                drawn++;
            }
            return quiver;
        }

        /// <summary>
        /// Tries the item's attack projectile first, then the item prefab itself, and keeps the
        /// first source whose mesh is long enough.
        /// </summary>
        private static ArrowLook LookOf(string prefab)
        {
            ArrowLook look;
            if (Arrows.TryGetValue(prefab, out look)) return look;
            look = null;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop.ItemData data = item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
            GameObject projectile = data == null ? null : data.m_shared.m_attack?.m_attackProjectile;
            foreach (GameObject source in new[] { projectile, item })
            {
                if (source == null) continue;
                MeshFilter best = null;
                foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (filter.sharedMesh == null || renderer == null || renderer.sharedMaterial == null) continue;
                    // Keeps the filter with the largest bounds; on a tie the earlier one stays.
                    if (best != null && !(filter.sharedMesh.bounds.size.sqrMagnitude > best.sharedMesh.bounds.size.sqrMagnitude)) continue;
                    best = filter;
                }
                if (best == null) continue;
                Matrix4x4 onRoot = source.transform.worldToLocalMatrix * best.transform.localToWorldMatrix;
                Bounds bounds = best.sharedMesh.bounds;
                float tail = float.MaxValue;
                float head = float.MinValue;
                // The three low bits of corner pick min or max on x, y and z, giving all eight box
                // corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // The prefab root's z axis is taken as the arrow's length axis.
                    float z = onRoot.MultiplyPoint3x4(point).z;
                    tail = Mathf.Min(tail, z);
                    head = Mathf.Max(head, z);
                }
                // Meshes under 0.2 long on that axis are rejected, and the next source is tried.
                if (head - tail < 0.2f) continue;
                look = new ArrowLook
                {
                    Mesh = best.sharedMesh,
                    Materials = best.GetComponent<MeshRenderer>().sharedMaterials,
                    OnRoot = onRoot,
                    Tail = tail,
                    Length = head - tail
                };
                break;
            }
            if (look == null) Plugin.Log.LogInfo("Quiver: no arrow model for " + prefab);
            Arrows[prefab] = look;
            return look;
        }

        private static void AddArrow(Transform quiver, ArrowLook look, Vector3 at, float lift, Quaternion tilt, float depth)
        {
            GameObject arrow = new GameObject("Arrow");
            arrow.transform.SetParent(quiver, false);
            // Sizes the arrow to reach from 0.9 of the bag depth below up to its lift. Example:
            // depth 0.3, lift 0.169, Length 0.8 gives 0.439/0.8 ≈ 0.55, under the 0.6 cap.
            float scale = look.Length > 0.01f ? Mathf.Min(ArrowScaleMax, (depth * 0.9f + lift) / look.Length) : ArrowScaleMax;
            // Turns the arrow's z axis straight down into the bag before the tilt is applied.
            Quaternion rotation = tilt * Quaternion.LookRotation(Vector3.down, Vector3.forward);
            arrow.transform.localRotation = rotation;
            arrow.transform.localScale = Vector3.one * scale;
            // Moves along the arrow axis by Tail so the smallest-z end of the mesh sits at the
            // lift point and the rest reaches down into the bag.
            arrow.transform.localPosition = at + Vector3.up * lift + rotation * new Vector3(0f, 0f, -look.Tail * scale);
            arrow.layer = quiver.gameObject.layer;

            GameObject meshObject = new GameObject("Mesh");
            meshObject.transform.SetParent(arrow.transform, false);
            // Rebuilds the mesh's placement inside its prefab by splitting OnRoot into position,
            // rotation and scale.
            meshObject.transform.localPosition = (Vector3)look.OnRoot.GetColumn(3);
            meshObject.transform.localRotation = look.OnRoot.rotation;
            meshObject.transform.localScale = look.OnRoot.lossyScale;
            meshObject.layer = arrow.layer;
            meshObject.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
            meshObject.AddComponent<MeshRenderer>().sharedMaterials = look.Materials;
        }
    }
}
