/*
 * Draws extra armor pieces on a character body and cuts away the body, leg-armor and chest-armor
 * triangles that would poke through them. A Harmony postfix on each equipment-visual update calls
 * Sync, which takes the wanted piece string (an override first, else the ZDO string) and keeps one
 * PieceRig component per VisEquipment. The rig rebuilds its pieces when that string changes or a
 * drawn object dies, then swaps renderers' shared meshes for cut copies. CutOf builds each copy
 * from bone weights and vertex positions for a set of rule bits and caches it by source mesh and
 * bits. SourceOf maps every copy back to its source, so re-cutting and restoring always start from
 * the uncut mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using HelmetHairType = ItemDrop.ItemData.HelmetHairType;

namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// Armor pieces drawn on a body (boots, gloves, bracers, shoulder pads), read from the ZDO's
    /// "MMO_Pieces" string or an override, and the cut-outs that hide the body and the worn chest
    /// and leg armor where they would show through those pieces.
    /// </summary>
    [HarmonyPatch]
    public static class PieceVisuals
    {
        /// <summary>
        /// Reaches VisEquipment's private network view, so Desired can read the ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView =
            AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");

        /// <summary>
        /// The spawned instances of the worn leg and chest items; either list may be null, and
        /// ArmorRenderers and KeepCut both check for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_chestItemInstances");

        /// <summary>
        /// Hashed once; Rebuild splits the ZDO string on ';', one entry per ArmorPieces.AllSlots
        /// index, in that order.
        /// </summary>
        private static readonly int    ZdoKey    = "MMO_Pieces".GetStableHashCode();

        // The rig drawing each body's pieces.
        private static readonly Dictionary<VisEquipment, PieceRig> Rigs = new Dictionary<VisEquipment, PieceRig>();
        // What a body should be wearing, set before the next refresh; wins over the ZDO.
        private static readonly Dictionary<VisEquipment, string> Overrides = new Dictionary<VisEquipment, string>();

        // Cut meshes by source mesh and bits, and the source each cut mesh was made from.
        private static readonly Dictionary<long, Mesh> Cuts = new Dictionary<long, Mesh>();
        /// <summary>
        /// Lets Apply tell that a renderer already shows a cut mesh, so it re-cuts from the source
        /// instead of cutting a cut; RestoreCuts only resets renderers whose current mesh is found
        /// here.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> SourceOf = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Meshes whose cutting threw; CutOf returns null for them without trying again.
        /// </summary>
        private static readonly HashSet<Mesh> Unreadable = new HashSet<Mesh>();

        /// <summary>
        /// Heights along the body mesh's local z, which is the axis CutMask compares; the Rules
        /// table uses the same values written as literals, so a change here does not reach a rule.
        /// </summary>
        public const float FeetTop = 0.0038f, FeetCap = 0.0041f, HandCap = 0.0009f;
        /// <summary>
        /// The glove's reach up the forearm on the body and on armor; these match the glove rule's
        /// To and ToOnArmor.
        /// </summary>
        private const float GloveBody = 0.00055f, GloveArmor = 0.0009f;
        public const float CalfTop = 0.004f, CalfCap = 0.0044f;
        /// <summary>
        /// The robe band's lower and upper edges; these match the LegSpan rule's From and To.
        /// </summary>
        public const float RobeHem = 0.003f, RobeKnee = 0.006f;

        /// <summary>
        /// Each bit except CutArmor is one rule's Bit in Rules; CutArmor (64) is not a rule but a
        /// flag telling CutMask, SleeveUp and PadMask that the mesh being cut is armor rather than
        /// the body.
        /// </summary>
        public const int CutFeet = 1 << 0, CutHands = 1 << 1, InFeet = 1 << 2, InHands = 1 << 3,
            InShoulders = 1 << 4, InWrists = 1 << 5, CutArmor = 1 << 6, InCalves = 1 << 7,
            InRobe = 1 << 8;
        /// <summary>
        /// Equals 512. The key is instanceID * 512 + bits, and bits stay below 512, so distinct
        /// pairs give distinct keys; for example, id 10 with bits 3 gives 5123.
        /// </summary>
        private const int BitSpace = InRobe << 1; // cache keys are indexed by bits, so this must outgrow the last bit

        /// <summary>What one cut-out does.</summary>
        public enum CutRegion
        {
            Bones,      // a named bone's weight
            ShinBelow,  // a lower leg's weight, under a height
            ForearmSpan,// a forearm's weight, over a band running up from its wrist
            UnderPad,   // an upper-arm weight, under the shoulder pad
            LegSpan,    // a leg's weight, over a band of height
        }

        /// <summary>
        /// Targets a rule may apply to; BitsOn checks Always first and then On against the worn
        /// bits.
        /// </summary>
        [Flags] public enum CutOn { None = 0, Body = 1, Legs = 2, Chest = 4 }

        /// <summary>
        /// One cut-out. CutMask picks rules whose Bit is in the requested bits, so each Bit must be
        /// a single bit shared by no other rule.
        /// </summary>
        public sealed class CutRule
        {
            public int Bit;
            public string What;
            /// <summary>Where it applies when worn.</summary>
            public CutOn On;
            /// <summary>Where it always applies.</summary>
            public CutOn Always;
            /// <summary>True if it can apply to the body itself.</summary>
            public bool BodyToo => ((On | Always) & CutOn.Body) != 0;
            /// <summary>
            /// Picks which test CutMask runs for this rule; each region reads only some of the
            /// fields below.
            /// </summary>
            public CutRegion Region;
            public Func<string, bool> Bones;     // for Bones: which bones this rule needs to see weight on
            /// <summary>
            /// The default MinValue leaves a band open below; only the ForearmSpan and LegSpan
            /// regions read From.
            /// </summary>
            public float From = float.MinValue, To; // a height band's edges
            public float ToOnArmor = float.NaN;  // ...and To, when cutting armor rather than the body
            /// <summary>
            /// CapMask marks the vertices past this height, and CutOf then keeps any triangle
            /// touching such a vertex, so a ring of the cut part stays at the piece's top edge.
            /// </summary>
            public float Cap = float.NaN;        // the cap's height (NaN: none)
            /// <summary>
            /// For example, the shin rule has CapUnless = InCalves, so with a heavy boot's calf bit
            /// the shin's cap at 0.0041 is skipped and only the calf rule's cap at 0.0044 applies.
            /// </summary>
            public int CapUnless;                // ...but only where these bits are missing
            /// <summary>The cut's To on armor or on the body.</summary>
            public float Upper(bool armor) => armor && !float.IsNaN(ToOnArmor) ? ToOnArmor : To;
        }

        /// <summary>
        /// One row of Slots; BitsFor ORs together the Bits of every row that matches a piece.
        /// </summary>
        public sealed class SlotCut
        {
            public ValheimMMO.Loot.PieceSlot Slot;
            /// <summary>
            /// A row matches when the piece is drawn in a way the row allows; HeavyOnly limits it
            /// to mail and plate.
            /// </summary>
            public bool Skinned, Rigid, HeavyOnly;
            public int Bits;
        }

        /// <summary>
        /// Each bone test returns false on null, so weight on an out-of-range index or a destroyed
        /// bone (Name gives null) counts toward no group.
        /// </summary>
        public static bool IsFootBone(string name) =>
            name != null && (name.EndsWith("Foot") || name.Contains("Toe"));
        public static bool IsHandBone(string name) =>
            name != null && (name.Contains("Hand") || name.Contains("Thumb") || name.Contains("Pinky"));
        /// <summary>
        /// Names ending in "Leg" but not "UpLeg", plus foot bones; IsLegBone further down also
        /// accepts the "UpLeg" names.
        /// </summary>
        public static bool IsLowerLegBone(string name) =>
            name != null && ((name.EndsWith("Leg") && !name.EndsWith("UpLeg")) || IsFootBone(name));
        public static bool IsLowerArmBone(string name) =>
            name != null && (name.Contains("ForeArm") || IsHandBone(name));
        /// <summary>
        /// Names ending in "Shoulder", or in "Arm" but not "ForeArm".
        /// </summary>
        public static bool IsUpperArmBone(string name) =>
            name != null && (name.EndsWith("Shoulder") || (name.EndsWith("Arm") && !name.EndsWith("ForeArm")));

        // Left side; a right vertex uses the mirrored values.
        private static readonly Vector3 WristL = new Vector3(-0.00551f, 0.00061f, 0.01103f),
                                        ForeArmDirL = new Vector3(-0.53686f, -0.00730f, -0.84363f),
                                        ShoulderL = new Vector3(-0.002285f, 0.000631f, 0.016188f),
                                        UpperArmDirL = new Vector3(-0.52328f, 0f, -0.85219f),
                                        ShoulderUpL = new Vector3(-0.85219f, 0f, 0.52328f);

        /// <summary>
        /// An empty string is also stored, and it wins over the ZDO, so nothing is drawn; it takes
        /// effect on the next Sync and is dropped only when the rig is destroyed.
        /// </summary>
        public static void SetOverride(VisEquipment vis, string pieces)
        {
            if (vis == null) return;
            // Null becomes "" so that Desired never hands Sync a null string.
            Overrides[vis] = pieces ?? "";
        }

        /// <summary>The rig drawing this body's pieces, or null.</summary>
        public static PieceRig RigOf(VisEquipment vis) =>
            vis != null && Rigs.TryGetValue(vis, out var rig) ? rig : null;

        /// <summary>
        /// Runs after every equipment-visual update, so pieces and cuts follow equipment changes.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        [HarmonyPostfix]
        static void VisEquipment_UpdateEquipmentVisuals(VisEquipment __instance) => Sync(__instance);

        /// <summary>What a body is meant to be wearing (override or ZDO).</summary>
        public static string DesiredOf(VisEquipment vis) =>
            vis != null ? Desired(vis) : "";

        // Wakes the shoulder pads so they follow the skeleton again on the next frames.
        public static void Repose(VisEquipment vis)
        {
            // Only art shoulder pads whose arm bone differs from the shoulder bone carry a
            // PadFollow; every other rigid piece is skipped.
            var rig = RigOf(vis);
            if (rig == null) return;
            foreach (var r in rig.Rigid)
            {
                var pad = r != null ? r.GetComponent<PadFollow>() : null;
                if (pad != null) pad.Wake();
            }
        }

        /// <summary>
        /// Returns the override when one exists, else the ZDO's string, else "" when the view is
        /// invalid or has no ZDO.
        /// </summary>
        static string Desired(VisEquipment vis)
        {
            if (Overrides.TryGetValue(vis, out var o)) return o;
            var nview = VisView(vis);
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return "";
            return zdo.GetString(ZdoKey, "");
        }

        public static void Sync(VisEquipment vis)
        {
            // Does nothing while Headless.Is is set.
            if (vis == null || Headless.Is) return;
            var want = Desired(vis);

            Rigs.TryGetValue(vis, out var rig);
            // A player's body still gets a rig with nothing worn, for the item cut-outs.
            if (rig == null && want.Length == 0 && (!vis.m_isPlayer || vis.m_bodyModel == null)) return;
            if (rig == null)
            {
                rig = vis.gameObject.AddComponent<PieceRig>();
                rig.Vis = vis;
                Rigs[vis] = rig;
            }
            // Rebuilds when the wanted string changed, or the body model was swapped, or a drawn
            // object was destroyed. KeepCut runs on every sync because the worn chest and leg
            // items can change while the string stays the same.
            if (rig.Applied != want || !rig.Alive(vis)) rig.Rebuild(vis, want);
            rig.KeepCut(vis);
        }

        /// <summary>How many of the vertices the mesh's triangles use these bits cut; -1 if the
        /// mesh can't be read.</summary>
        public static int UsedCutVertices(SkinnedMeshRenderer smr, int bits)
        {
            // Reads the mesh directly rather than through CutOf, so a mesh that isn't CPU-readable
            // gives -1 here even where CutOf could cut a copy.
            var src = smr != null ? smr.sharedMesh : null;
            if (src == null || !src.isReadable) return -1;
            var cut = CutMask(src, bits, smr.bones);
            // A set, so a vertex shared by many triangles counts once and a vertex no triangle
            // uses counts not at all.
            var hits = new System.Collections.Generic.HashSet<int>();
            for (int s = 0; s < src.subMeshCount; s++)
                foreach (var i in src.GetTriangles(s))
                    hits.Add(i);
            int n = 0;
            foreach (var v in hits) if (cut[v]) n++;
            return n;
        }

        /// <summary>Every skinned renderer of the worn chest or leg armor.</summary>
        public static System.Collections.Generic.IEnumerable<SkinnedMeshRenderer> ArmorRenderers(
            VisEquipment vis, bool legs)
        {
            // An iterator, so the lists are read only when enumerated; inactive children are
            // included.
            var list = legs ? LegInstances(vis) : ChestInstances(vis);
            if (list == null) yield break;
            foreach (var go in list)
                if (go != null) foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    yield return r;
        }

        public static bool IsLegBone(string name) => name != null && (name.EndsWith("Leg") || IsFootBone(name));

        /// <summary>
        /// Mirrors x for vertices on the +x side, so one set of left-side vectors serves both arms;
        /// WristL's x of -0.00551 becomes 0.00551 for a vertex at x = 0.004.
        /// </summary>
        static Vector3 Side(Vector3 centerless, Vector3 v) =>
            v.x > 0 ? new Vector3(-centerless.x, centerless.y, centerless.z) : centerless;

        /// <summary>How far a vertex is up the forearm from its wrist.</summary>
        static float UpFromWrist(Vector3 v) =>
            -Vector3.Dot(v - Side(WristL, v), Side(ForeArmDirL, v));

        /// <summary>Whether a vertex sits under the shoulder pad.</summary>
        static bool UnderPad(Vector3 v)
        {
            // Measures along the upper arm from the shoulder point, which must fall within
            // [-0.0009, 0.0015], and perpendicular to it, which must exceed -0.00035.
            var d = v - Side(ShoulderL, v);
            float along = Vector3.Dot(d, Side(UpperArmDirL, v));
            return along >= ShoulderFrom && along <= ShoulderTo && Vector3.Dot(d, Side(ShoulderUpL, v)) > ShoulderBelow;
        }

        /// <summary>
        /// Which vertices the rules picked by these bits cut, from the bones' weight on each vertex.
        /// </summary>
        static bool[] CutMask(Mesh src, int bits, Transform[] bones)
        {
            // The weights and the cut array are indexed by vertex, so each has vertexCount
            // entries.
            var bw = src.boneWeights;
            var verts = src.vertices;
            // On armor, the glove rule uses ToOnArmor, and rules that never touch the body are
            // allowed.
            var onArmor = (bits & CutArmor) != 0;
            var cut = new bool[bw.Length];
            var rules = new List<CutRule>();
            // Rules without the Body flag are dropped when cutting the body: the bracer, pad and
            // robe rules only apply to armor.
            foreach (var r in Rules) if ((bits & r.Bit) != 0 && (onArmor || r.BodyToo)) rules.Add(r);
            if (rules.Count == 0) return cut;

            for (int v = 0; v < bw.Length; v++)
            {
                // The sums of this vertex's weight by bone group; a vertex counts as in a group at
                // 0.5 or more.
                float leg = 0, anyLeg = 0, arm = 0, upper = 0;
                void Add(int bi, float w)
                {
                    if (w <= 0) return;
                    var n = Name(bones, bi);
                    if (IsLowerLegBone(n)) leg += w;
                    if (IsLegBone(n)) anyLeg += w;
                    if (IsLowerArmBone(n)) arm += w;
                    if (IsUpperArmBone(n)) upper += w;
                }
                Add(bw[v].boneIndex0, bw[v].weight0);
                Add(bw[v].boneIndex1, bw[v].weight1);
                Add(bw[v].boneIndex2, bw[v].weight2);
                Add(bw[v].boneIndex3, bw[v].weight3);
                var p = verts[v];
                foreach (var r in rules)
                {
                    bool hit = false;
                    switch (r.Region)
                    {
                        case CutRegion.Bones:
                            // Uses the rule's own bone test rather than the group sums.
                            hit = WeightOn(bw[v], bones, r.Bones) >= 0.5f;
                            break;
                        case CutRegion.ShinBelow:
                            // Example: leg weight 0.7 and z 0.0035 under the shin rule's 0.0038
                            // gives a cut; at z 0.0039 it does not.
                            hit = leg >= 0.5f && p.z < r.To;
                            break;
                        case CutRegion.ForearmSpan:
                            if (arm >= 0.5f)
                            {
                                var k = UpFromWrist(p);
                                // For a glove on the body, From is MinValue and To is 0.00055, so
                                // everything from the hand up to that point on the forearm is cut;
                                // on armor the limit becomes 0.0009.
                                hit = k >= r.From && k <= r.Upper(onArmor);
                            }
                            break;
                        case CutRegion.UnderPad:
                            hit = upper >= 0.5f && UnderPad(p);
                            break;
                        case CutRegion.LegSpan:
                            hit = anyLeg >= 0.5f && p.z >= r.From && p.z <= r.To;
                            break;
                    }
                    // One hit is enough, so the other rules are not checked.
                    if (hit) { cut[v] = true; break; }
                }
            }
            return cut;
        }

        /// <summary>How much of this weight-set is the named bones.</summary>
        static float WeightOn(BoneWeight w, Transform[] bones, Func<string, bool> test)
        {
            // The same summing as CutMask's Add, but with the rule's own name test.
            float z = 0;
            if (w.weight0 > 0 && test(Name(bones, w.boneIndex0))) z += w.weight0;
            if (w.weight1 > 0 && test(Name(bones, w.boneIndex1))) z += w.weight1;
            if (w.weight2 > 0 && test(Name(bones, w.boneIndex2))) z += w.weight2;
            if (w.weight3 > 0 && test(Name(bones, w.boneIndex3))) z += w.weight3;
            return z;
        }

        /// <summary>
        /// The vertices past a rule's cap: on the lower leg above the cap and off the foot, or on the
        /// forearm past the cap and off the hand.
        /// </summary>
        static bool[] CapMask(Mesh src, int bits, Transform[] bones)
        {
            var bw = src.boneWeights;
            var verts = src.vertices;
            var cut = new bool[bw.Length];
            var rules = new List<CutRule>();
            foreach (var r in Rules)
                if ((bits & r.Bit) != 0 && !float.IsNaN(r.Cap) && (bits & r.CapUnless) == 0) rules.Add(r);
            if (rules.Count == 0) return cut;
            for (int i = 0; i < bw.Length; i++)
            {
                float leg = 0, arm = 0, foot = 0, hand = 0;
                void Add(int bi, float w)
                {
                    if (w <= 0) return;
                    var n = Name(bones, bi);
                    if (IsLowerLegBone(n)) leg += w;
                    if (IsLowerArmBone(n)) arm += w;
                    if (IsFootBone(n)) foot += w;
                    if (IsHandBone(n)) hand += w;
                }
                Add(bw[i].boneIndex0, bw[i].weight0);
                Add(bw[i].boneIndex1, bw[i].weight1);
                Add(bw[i].boneIndex2, bw[i].weight2);
                Add(bw[i].boneIndex3, bw[i].weight3);
                foreach (var r in rules)
                {
                    // && binds tighter than ||, so these are two alternatives. Shin: on the lower
                    // leg, off the foot, at or over the cap height (z 0.0042 over cap 0.0041).
                    // Forearm: on it, off the hand, at or past the cap up from the wrist.
                    if (r.Region == CutRegion.ShinBelow && leg >= 0.5f && foot < 0.5f && verts[i].z >= r.Cap
                        || r.Region == CutRegion.ForearmSpan && arm >= 0.5f && hand < 0.5f
                            && UpFromWrist(verts[i]) >= r.Cap)
                    { cut[i] = true; break; }
                }
            }
            return cut;
        }

        /// <summary>
        /// Each forearm vertex's height up the arm from its wrist (NaN off the forearm) - null unless
        /// armor is being cut for a glove or a bracer.
        /// </summary>
        static float[] SleeveUp(Mesh src, int bits, Transform[] bones)
        {
            // Runs only for armor being cut for a glove or a bracer; otherwise it returns null,
            // which CutOf treats as "no sleeve test".
            if ((bits & CutArmor) == 0 || (bits & (InHands | InWrists)) == 0) return null;
            var bw = src.boneWeights;
            var verts = src.vertices;
            var up = new float[bw.Length];
            for (int v = 0; v < bw.Length; v++)
            {
                float arm = 0f;
                void Add(int bi, float w) { if (w > 0 && IsLowerArmBone(Name(bones, bi))) arm += w; }
                Add(bw[v].boneIndex0, bw[v].weight0);
                Add(bw[v].boneIndex1, bw[v].weight1);
                Add(bw[v].boneIndex2, bw[v].weight2);
                Add(bw[v].boneIndex3, bw[v].weight3);
                // NaN marks vertices off the forearm, which SleeveHit then ignores.
                up[v] = arm >= 0.5f ? UpFromWrist(verts[v]) : float.NaN;
            }
            return up;
        }

        /// <summary>
        /// The same band as the bracer rule's From and To.
        /// </summary>
        const float WristFrom = 0.0009f, WristTo = 0.0021f;
        /// <summary>
        /// The bounds UnderPad uses along and across the upper arm.
        /// </summary>
        const float ShoulderFrom = -0.0009f, ShoulderTo = 0.0015f, ShoulderBelow = -0.00035f;

        /// <summary>
        /// Whether a triangle with these forearm heights sits inside a glove (below the wrist band)
        /// or inside a bracer (across the band).
        /// </summary>
        static bool SleeveHit(float a, float b, float c, int bits)
        {
            // Counts the corners on the forearm; NaN corners are replaced by MaxValue or MinValue
            // so they never become lo or hi.
            int n = (float.IsNaN(a) ? 0 : 1) + (float.IsNaN(b) ? 0 : 1) + (float.IsNaN(c) ? 0 : 1);
            float lo = Mathf.Min(float.IsNaN(a) ? float.MaxValue : a,
                Mathf.Min(float.IsNaN(b) ? float.MaxValue : b, float.IsNaN(c) ? float.MaxValue : c));
            float hi = Mathf.Max(float.IsNaN(a) ? float.MinValue : a,
                Mathf.Max(float.IsNaN(b) ? float.MinValue : b, float.IsNaN(c) ? float.MinValue : c));
            // A triangle needs at least two forearm corners to count.
            if (n < 2) return false;
            // Glove: the lowest corner is below the wrist band. Bracer: the span [lo, hi] overlaps
            // [0.0009, 0.0021]. Example: heights 0.0005, 0.0012 and NaN with InWrists give lo
            // 0.0005 ≤ 0.0021 and hi 0.0012 ≥ 0.0009, so the triangle is hit.
            return (bits & InHands) != 0 && lo < WristFrom
                || (bits & InWrists) != 0 && lo <= WristTo && hi >= WristFrom;
        }

        /// <summary>Upper-arm vertices: 2 under the shoulder pad, 1 elsewhere - null unless armor
        /// is being cut for a pad.</summary>
        static byte[] PadMask(Mesh src, int bits, Transform[] bones)
        {
            // Runs only for armor being cut for a pad; otherwise it returns null.
            if ((bits & CutArmor) == 0 || (bits & InShoulders) == 0) return null;
            var bw = src.boneWeights;
            var verts = src.vertices;
            var mask = new byte[bw.Length];
            for (int v = 0; v < bw.Length; v++)
            {
                float upper = 0f;
                void Add(int bi, float w) { if (w > 0 && IsUpperArmBone(Name(bones, bi))) upper += w; }
                Add(bw[v].boneIndex0, bw[v].weight0);
                Add(bw[v].boneIndex1, bw[v].weight1);
                Add(bw[v].boneIndex2, bw[v].weight2);
                Add(bw[v].boneIndex3, bw[v].weight3);
                // 0 marks vertices off the upper arm, 1 marks upper-arm vertices outside the pad,
                // and 2 marks those under it.
                if (upper >= 0.5f) mask[v] = UnderPad(verts[v]) ? (byte)2 : (byte)1;
            }
            return mask;
        }

        /// <summary>
        /// A copy of <paramref name="src"/> without the triangles these bits cut, or null if nothing
        /// is cut or the mesh can't be read.  Cached.
        /// </summary>
        public static Mesh CutOf(Mesh src, int bits, Transform[] bones)
        {
            // Each (mesh, bits) pair has its own entry.
            var key = ((long)src.GetInstanceID()) * BitSpace + bits;
            // A cached null means there was nothing to cut; Apply then keeps the source.
            if (Cuts.TryGetValue(key, out var cached)) return cached;
            if (Unreadable.Contains(src)) return null;
            try
            {
                // Read/write meshes are read in place; others from a copy of their GPU buffers.
                var basis = src.isReadable ? src : ReadableCopy(src);
                var cut = CutMask(basis, bits, bones);
                var sleeve = SleeveUp(basis, bits, bones);
                var pads = PadMask(basis, bits, bones);
                bool any = false;
                // A non-null sleeve or pad mask alone also counts, so a copy is made even if no
                // triangle ends up removed.
                foreach (var b in cut) any |= b;
                any |= sleeve != null || pads != null;
                if (!any)
                {
                    // A copy read back from the GPU that is not used is destroyed here.
                    if (basis != src) UnityEngine.Object.Destroy(basis);
                    Cuts[key] = null;
                    return null;
                }

                // A readable source is cloned so the shared original stays whole; a read-back copy
                // is already separate and is used directly.
                var m = basis == src ? UnityEngine.Object.Instantiate(src) : basis;
                m.name = src.name + "_cut" + bits;
                // Runs the bone rules (feet, hands) alone, keeping CutArmor so the body and armor
                // filter stays the same. A triangle touching any of their vertices is dropped,
                // where other cuts need two of the three corners.
                var extra = (bits & BoneBits) != 0 ? CutMask(basis, bits & (BoneBits | CutArmor), bones) : null;
                var caps = (bits & CapBits) != 0 ? CapMask(basis, bits, bones) : null;
                for (int s = 0; s < basis.subMeshCount; s++)
                {
                    var tris = basis.GetTriangles(s);
                    var kept = new List<int>(tris.Length);
                    // i + 2 < Length skips any trailing incomplete triple.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int hit = (cut[tris[i]] ? 1 : 0) + (cut[tris[i + 1]] ? 1 : 0) + (cut[tris[i + 2]] ? 1 : 0);
                        // A triangle touching a cap is kept.
                        if (caps != null && hit >= 2 && (caps[tris[i]] || caps[tris[i + 1]] || caps[tris[i + 2]])) hit = 1;
                        // A sleeve hit removes the triangle whatever the other masks said.
                        if (sleeve != null && SleeveHit(sleeve[tris[i]], sleeve[tris[i + 1]], sleeve[tris[i + 2]], bits)) hit = 3;
                        // Removed when at least one corner is under the pad and at least two
                        // corners are on the upper arm.
                        if (pads != null && (pads[tris[i]] == 2 || pads[tris[i + 1]] == 2 || pads[tris[i + 2]] == 2)
                            && (pads[tris[i]] > 0 ? 1 : 0) + (pads[tris[i + 1]] > 0 ? 1 : 0) + (pads[tris[i + 2]] > 0 ? 1 : 0) >= 2)
                            hit = 3;
                        // A triangle with two or three cut corners goes; one cut corner alone
                        // keeps it, unless the bone mask below catches it.
                        if (hit >= 2) continue;
                        if (extra != null && (extra[tris[i]] || extra[tris[i + 1]] || extra[tris[i + 2]])) continue;
                        kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]);
                    }
                    // Only the index lists change; the vertex buffer is kept whole, so dropped
                    // vertices stay in it unused.
                    m.SetTriangles(kept, s);
                }
                // Keeps the cached mesh from being unloaded as an unused asset while the static
                // Cuts still holds it.
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Cuts[key] = m;
                // Recorded so Apply and RestoreCuts can find the source again.
                SourceOf[m] = src;
                return m;
            }
            catch (Exception e)
            {
                // The key is never cached on failure; later calls stop at the Unreadable check
                // instead.
                Unreadable.Add(src);
                Plugin.Log.LogWarning("Armor pieces: can't cut out of " + src.name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A read/write copy of a mesh the CPU can't read, taken from its vertex and index buffers.
        /// </summary>
        static Mesh ReadableCopy(Mesh src)
        {
            // Builds the copy from raw GPU data: the vertex streams byte for byte, then the
            // indices per submesh.
            var m = new Mesh { name = src.name };
            var attributes = src.GetVertexAttributes();
            // The same attribute layout, so each stream's bytes line up when copied.
            m.SetVertexBufferParams(src.vertexCount, attributes);
            for (int s = 0; s < src.vertexBufferCount; s++)
            {
                using (var buf = src.GetVertexBuffer(s))
                {
                    if (buf == null) throw new InvalidOperationException("not readable (no vertex buffer " + s + ")");
                    var data = new byte[buf.count * buf.stride];
                    buf.GetData(data);
                    // Skips validation and bounds work; the bounds are copied from the source
                    // after this.
                    m.SetVertexBufferData(data, 0, 0, data.Length, s,
                        MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                }
            }
            using (var buf = src.GetIndexBuffer())
            {
                if (buf == null) throw new InvalidOperationException("not readable (no index buffer)");
                var data = new byte[buf.count * buf.stride];
                buf.GetData(data);
                var idx = new int[buf.count];
                // 16-bit indices are widened one at a time from two bytes at offset i * 2; 32-bit
                // indices are block-copied.
                if (src.indexFormat == IndexFormat.UInt16)
                    for (int i = 0; i < idx.Length; i++) idx[i] = BitConverter.ToUInt16(data, i * 2);
                else
                    Buffer.BlockCopy(data, 0, idx, 0, idx.Length * 4);
                m.indexFormat = src.indexFormat;
                m.subMeshCount = src.subMeshCount;
                for (int s = 0; s < src.subMeshCount; s++)
                {
                    var d = src.GetSubMesh(s);
                    var tri = new int[d.indexCount];
                    // Each submesh's slice is taken from its indexStart and indexCount and set
                    // again with its baseVertex.
                    Array.Copy(idx, d.indexStart, tri, 0, d.indexCount);
                    m.SetTriangles(tri, s, false, d.baseVertex);
                }
            }
            m.bindposes = src.bindposes;
            m.bounds = src.bounds;
            // Bone weights come back from the copied skin attributes; if there are none, this
            // throws, and CutOf marks the source unreadable.
            if (m.vertexCount == 0 || m.boneWeights.Length != m.vertexCount)
                throw new InvalidOperationException("not readable (read back no skin)");
            return m;
        }

        /// <summary>
        /// Null for an out-of-range index or a destroyed bone.
        /// </summary>
        static string Name(Transform[] bones, int i) =>
            i >= 0 && i < bones.Length && bones[i] != null ? bones[i].name : null;

        /// <summary>The hair and beard hiding a head kind maps to.</summary>
        static KeyValuePair<HelmetHairType, HelmetHairType> Hides(HelmetHairType hair, HelmetHairType beard) =>
            new KeyValuePair<HelmetHairType, HelmetHairType>(hair, beard);

        /// <summary>
        /// Per head kind, the hair and beard hiding to use: a hood and an open helm hide only the
        /// hair, in their own ways, and a full face hides both.
        /// </summary>
        public static readonly Dictionary<ClassSetModels.HeadKind,
            KeyValuePair<HelmetHairType, HelmetHairType>> Heads = new Dictionary<
            ClassSetModels.HeadKind, KeyValuePair<HelmetHairType, HelmetHairType>>
        {
            { ClassSetModels.HeadKind.Hood,      Hides(HelmetHairType.HiddenHood, HelmetHairType.Default) },
            { ClassSetModels.HeadKind.OpenHelm,  Hides(HelmetHairType.HiddenHat,  HelmetHairType.Default) },
            { ClassSetModels.HeadKind.FullFace,  Hides(HelmetHairType.Hidden,     HelmetHairType.Hidden) },
        };

        // item-data hash -> the bits it cuts, rebuilt when ItemCuts' size changes.
        static Dictionary<int, int> _cutsByHash;
        /// <summary>
        /// Item names mapped to the cut bits they ask for; CutsByHash hashes the names the same way
        /// as the worn-item hashes below.
        /// </summary>
        public static readonly Dictionary<string, int> ItemCuts = new Dictionary<string, int>();

        /// <summary>
        /// The worn chest and leg items' hashes; ItemBits treats 0 as nothing worn.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_chestItem");
        static readonly AccessTools.FieldRef<VisEquipment, int> LegHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_legItem");

        static Dictionary<int, int> CutsByHash()
        {
            // The map is reused while the counts match; otherwise it is rebuilt from ItemCuts.
            if (_cutsByHash != null && _cutsByHash.Count == ItemCuts.Count) return _cutsByHash;
            var map = new Dictionary<int, int>();
            foreach (var kv in ItemCuts) map[kv.Key.GetStableHashCode()] = kv.Value;
            return _cutsByHash = map;
        }

        /// <summary>
        /// Any single hit cuts a vertex, so the order of the rows does not change CutMask's result.
        /// </summary>
        public static readonly CutRule[] Rules = new[]
        {
            new CutRule { Bit = 1,  What = "feet (foot and toe bones)",
                On = CutOn.Body, Always = CutOn.Legs, Region = CutRegion.Bones, Bones = IsFootBone },
            new CutRule { Bit = 2,  What = "hands (hand and finger bones)",
                On = CutOn.Body, Always = CutOn.Chest, Region = CutRegion.Bones, Bones = IsHandBone },
            new CutRule { Bit = 4,  What = "the shin inside a boot",
                On = CutOn.Body | CutOn.Legs, Region = CutRegion.ShinBelow,
                To = 0.0038f, Cap = 0.0041f, CapUnless = InCalves },
            new CutRule { Bit = 128, What = "the calf inside a heavy boot",
                On = CutOn.Body | CutOn.Legs, Region = CutRegion.ShinBelow,
                To = 0.0040f, Cap = 0.0044f },
            new CutRule { Bit = 8,  What = "the forearm inside a glove",
                On = CutOn.Body | CutOn.Chest, Region = CutRegion.ForearmSpan,
                To = 0.00055f, ToOnArmor = 0.0009f, Cap = 0.0009f, CapUnless = InWrists },
            new CutRule { Bit = 32, What = "the sleeve inside a bracer",
                On = CutOn.Chest, Region = CutRegion.ForearmSpan, From = 0.0009f, To = 0.0021f },
            new CutRule { Bit = 16, What = "the shoulder armor under a pad",
                On = CutOn.Chest, Region = CutRegion.UnderPad },
            new CutRule { Bit = 256, What = "the leggings under a long robe",
                On = CutOn.Legs, Region = CutRegion.LegSpan, From = 0.0030f, To = 0.0060f },
        };

        // The bits each drawn piece asks for, by slot and by how it is drawn.
        public static readonly SlotCut[] Slots = new[]
        {
            new SlotCut { Slot = ValheimMMO.Loot.PieceSlot.Feet, Skinned = true, Bits = CutFeet | InFeet },
            new SlotCut { Slot = ValheimMMO.Loot.PieceSlot.Feet, Skinned = true, HeavyOnly = true, Bits = InCalves },
            new SlotCut { Slot = ValheimMMO.Loot.PieceSlot.Hands, Skinned = true, Bits = CutHands | InHands },
            new SlotCut { Slot = ValheimMMO.Loot.PieceSlot.Wrists, Skinned = true, Bits = InWrists },
            new SlotCut { Slot = ValheimMMO.Loot.PieceSlot.Shoulders, Rigid = true, Bits = InShoulders },
        };

        /// <summary>
        /// With this table, BoneBits is 1 | 2 = 3 and CapBits is 4 | 128 | 8 = 140.
        /// </summary>
        public static readonly int BoneBits = RuleBits(r => r.Region == CutRegion.Bones);
        public static readonly int CapBits = RuleBits(r => !float.IsNaN(r.Cap));

        /// <summary>The cut bits for one drawn piece, by its slot, how it is drawn and its weight.</summary>
        public static int BitsFor(ValheimMMO.Loot.PieceSlot slot, bool skinned, bool rigid, ArmorWeight weight)
        {
            // Example: skinned plate feet give CutFeet | InFeet | InCalves = 133, and art shoulder
            // pads drawn rigid give 16. Feet drawn as rigid objects give 0, since both feet rows
            // need Skinned.
            bool heavy = weight == ArmorWeight.Mail || weight == ArmorWeight.Plate;
            int bits = 0;
            foreach (var sc in Slots)
                if (sc.Slot == slot && ((sc.Skinned && skinned) || (sc.Rigid && rigid)) && (!sc.HeavyOnly || heavy))
                    bits |= sc.Bits;
            return bits;
        }

        /// <summary>The cut bits the worn chest and leg items ask for.</summary>
        public static int ItemBits(VisEquipment vis)
        {
            // Nothing to look up when no item asks for cuts.
            if (ItemCuts.Count == 0 || vis == null) return 0;
            int bits = 0;
            var map = CutsByHash();
            int chest = ChestHash(vis);
            int legs = LegHash(vis);
            // Chest and leg item bits are ORed together, so either item can ask for a cut on any
            // target.
            if (chest != 0 && map.TryGetValue(chest, out var c)) bits |= c;
            if (legs != 0 && map.TryGetValue(legs, out var l)) bits |= l;
            return bits;
        }

        /// <summary>The bits to cut on one target out of what's worn.</summary>
        public static int BitsOn(CutOn target, int worn)
        {
            // Armor targets start with CutArmor, so the mask builders treat the mesh as armor.
            int bits = target == CutOn.Body ? 0 : CutArmor;
            foreach (var r in Rules)
            {
                // Always bits are added whatever is worn. Example: Legs with worn = 4 | 8 gives 1
                // (always), 4 (On includes Legs) and 64, so 69; bit 8 is dropped because the glove
                // rule is not On Legs.
                if ((r.Always & target) != 0) bits |= r.Bit;
                else if ((r.On & target) != 0) bits |= worn & r.Bit;
            }
            return bits;
        }

        /// <summary>
        /// ORs the Bit of every rule that passes the test.
        /// </summary>
        static int RuleBits(Func<CutRule, bool> test)
        {
            int bits = 0;
            foreach (var r in Rules) if (test(r)) bits |= r.Bit;
            return bits;
        }

        /// <summary>The pieces drawn on one body and the cut-outs applied to its meshes.</summary>
        public class PieceRig : MonoBehaviour
        {
            public VisEquipment Vis;
            public SkinnedMeshRenderer Body;
            /// <summary>
            /// ORed in by each Build and reset in Clear.
            /// </summary>
            public int CutBits;
            /// <summary>
            /// The last problem met while drawing, for display; Rebuild resets it to null.
            /// </summary>
            public string Note;
            /// <summary>
            /// The wanted string last rebuilt from; Sync compares against it.
            /// </summary>
            public string Applied = "";
            /// <summary>
            /// Objects parented straight to bones; Boots holds every skinned piece renderer,
            /// whatever the slot.
            /// </summary>
            public readonly List<GameObject> Rigid = new List<GameObject>();
            public readonly List<SkinnedMeshRenderer> Boots = new List<SkinnedMeshRenderer>();
            // Each renderer's mesh before it was cut.
            public readonly Dictionary<SkinnedMeshRenderer, Mesh> Original = new Dictionary<SkinnedMeshRenderer, Mesh>();
            /// <summary>
            /// The skinned renderers found under each armor instance, cached by SmrsOf.
            /// </summary>
            private readonly Dictionary<GameObject, SkinnedMeshRenderer[]> Smrs = new Dictionary<GameObject, SkinnedMeshRenderer[]>();

            public bool CutsFeet => (CutBits & CutFeet) != 0;
            public bool CutsHands => (CutBits & CutHands) != 0;

            /// <summary>
            /// False once the body model has been replaced or any drawn object destroyed.
            /// </summary>
            public bool Alive(VisEquipment vis)
            {
                if (Body != vis.m_bodyModel) return false;
                foreach (var go in Rigid) if (go == null) return false;
                foreach (var smr in Boots) if (smr == null) return false;
                return true;
            }

            /// <summary>
            /// Drops this body's entries, so a later Sync starts a fresh rig.
            /// </summary>
            void OnDestroy()
            {
                if (Vis != null)
                {
                    Rigs.Remove(Vis);
                    Overrides.Remove(Vis);
                }
            }

            /// <summary>
            /// Destroys the drawn objects and puts the source meshes back on cut renderers.
            /// </summary>
            public void Clear()
            {
                foreach (var go in Rigid) if (go != null) UnityEngine.Object.Destroy(go);
                foreach (var smr in Boots) if (smr != null) UnityEngine.Object.Destroy(smr.gameObject);
                Rigid.Clear();
                Boots.Clear();
                CutBits = 0;
                RestoreCuts();
            }

            public void RestoreCuts()
            {
                // Only renderers still showing a cut mesh are reset; one that took another mesh
                // meanwhile is left as it is.
                foreach (var kv in Original)
                    if (kv.Key != null && kv.Key.sharedMesh != null && SourceOf.ContainsKey(kv.Key.sharedMesh))
                        kv.Key.sharedMesh = kv.Value;
                Original.Clear();
            }

            /// <summary>
            /// Redraws every slot from the string.
            /// </summary>
            public void Rebuild(VisEquipment vis, string want)
            {
                Clear();
                // Set before building, so a failed build is not retried on each Sync until the
                // string changes or Alive fails.
                Applied = want;
                Body = vis.m_bodyModel;
                Note = null;
                // Entry i belongs to slot i; missing trailing entries count as empty.
                var parts = want.Split(';');
                try
                {
                    for (int i = 0; i < ArmorPieces.AllSlots.Length; i++)
                    {
                        var prefab = i < parts.Length ? parts[i] : "";
                        var def = prefab.Length > 0 ? ArmorPieces.Resolve(prefab) : null;
                        if (def != null) Build(vis, def, prefab);
                    }
                }
                catch (Exception e)
                {
                    // Pieces built before the exception stay drawn.
                    Note = e.GetType().Name + ": " + e.Message;
                    Plugin.Log.LogWarning("Armor pieces: could not draw " + want + ": " + e.Message);
                }
            }

            void Build(VisEquipment vis, ArmorPieces.Def d, string prefab)
            {
                // Any missing input leaves a Note and draws nothing for this piece.
                var body = vis.m_bodyModel;
                if (body == null || body.sharedMesh == null) { Note = "no body model"; return; }
                var matL = PieceModels.MaterialFor(d, prefab, PieceModels.KeyL(d.Art), null);
                // The right side falls back to the left material.
                var matR = PieceModels.MaterialFor(d, prefab, PieceModels.KeyR(d.Art), null) ?? matL;
                if (matL == null) { Note = "no material"; return; }
                bool art = PieceModels.HasModel(d);
                // Skinned only when a model exists, the slot is not the shoulders, and skin data
                // exists for the left key.
                bool skinned = art && d.Slot != ValheimMMO.Loot.PieceSlot.Shoulders
                    && ItemModels.SkinOf(d.Set, PieceModels.KeyL(d.Art)) != null;
                // Builds the left piece first, then the right.
                foreach (var left in new[] { true, false })
                {
                    var key = left ? PieceModels.KeyL(d.Art) : PieceModels.KeyR(d.Art);
                    var mat = left ? matL : matR;
                    if (skinned)
                    {
                        var smr = MakeSkinned(body, key, mat, d.Set);
                        if (smr != null) Boots.Add(smr);
                    }
                    else
                    {
                        var mesh = art ? ItemModels.MeshOf(d.Set, key) : PieceModels.Box(BoxSize(d.Slot));
                        var go = AttachRigid(vis, d.Slot, left, mesh, mat, art, key);
                        if (go != null) Rigid.Add(go);
                    }
                }
                // A placeholder box passes false for both flags, and every Slots row needs Skinned
                // or Rigid, so a box claims no cut bits.
                CutBits |= BitsFor(d.Slot, skinned && Boots.Count > 0, art && !skinned && Rigid.Count > 0, d.Weight);
            }

            // A placeholder box's size for a piece with no model.
            static Vector3 BoxSize(ValheimMMO.Loot.PieceSlot s)
            {
                // Sizes for slots without a case below fall through to the default box.
                switch (s)
                {
                    case ValheimMMO.Loot.PieceSlot.Hands: return new Vector3(0.09f, 0.04f, 0.11f);
                    case ValheimMMO.Loot.PieceSlot.Feet: return new Vector3(0.11f, 0.13f, 0.27f);
                    case ValheimMMO.Loot.PieceSlot.Shoulders: return new Vector3(0.16f, 0.07f, 0.2f);
                }
                return new Vector3(0.08f, 0.08f, 0.1f);
            }

            GameObject AttachRigid(VisEquipment vis, ValheimMMO.Loot.PieceSlot slot, bool left, Mesh mesh, Material mat, bool art, string key)
            {
                string side = left ? "Left" : "Right";
                string bone;
                switch (slot)
                {
                    case ValheimMMO.Loot.PieceSlot.Hands: bone = side + "Hand"; break;
                    case ValheimMMO.Loot.PieceSlot.Feet: bone = side + "Foot"; break;
                    case ValheimMMO.Loot.PieceSlot.Shoulders: bone = side + "Shoulder"; break;
                    default: bone = side + "ForeArm"; break;
                }
                // Shoulder pieces are placed at the arm joint while parented to the shoulder bone;
                // every other slot uses one bone for both.
                string joint = slot == ValheimMMO.Loot.PieceSlot.Shoulders ? side + "Arm" : bone;
                var body = vis.m_bodyModel;
                var bones = body.bones;
                var binds = body.sharedMesh.bindposes;
                var root = body.transform.parent != null ? body.transform.parent : vis.transform;
                int bi = Array.FindIndex(bones, b => b != null && b.name == bone);
                int ji = Array.FindIndex(bones, b => b != null && b.name == joint);
                // A missing bone, or one without a bind pose, draws nothing.
                if (bi < 0 || bi >= binds.Length) { Note = "no bone " + bone; return null; }
                // A missing joint falls back to the bone itself.
                if (ji < 0 || ji >= binds.Length) ji = bi;
                // toBody maps root space into the body's local space; a bind pose then maps that
                // into the bone's space, so local maps root space to bone space.
                var toBody = body.transform.worldToLocalMatrix * root.localToWorldMatrix;
                var local = binds[bi] * toBody;
                // The joint's bind position in the bone's space; when ji equals bi this is the
                // bone's own origin.
                var pos = binds[bi].MultiplyPoint3x4(binds[ji].inverse.MultiplyPoint3x4(Vector3.zero));
                // A placeholder bracer sits halfway between the forearm and the hand.
                if (!art && slot == ValheimMMO.Loot.PieceSlot.Wrists)
                {
                    int hi = Array.FindIndex(bones, b => b != null && b.name == side + "Hand");
                    if (hi >= 0 && hi < binds.Length)
                        pos = Vector3.Lerp(pos, binds[bi].MultiplyPoint3x4(binds[hi].inverse.MultiplyPoint3x4(Vector3.zero)), 0.5f);
                }
                if (!art && slot == ValheimMMO.Loot.PieceSlot.Shoulders)
                    pos += local.MultiplyVector(new Vector3(left ? -0.03f : 0.03f, 0.05f, 0f));
                var go = new GameObject("MMO_" + key);
                go.transform.SetParent(bones[bi], false);
                go.transform.localPosition = pos;
                go.transform.localRotation = RotationOf(local);
                // The scale takes the length of each column of local, matching the root's scale as
                // seen in bone space.
                go.transform.localScale = new Vector3(((Vector3)local.GetColumn(0)).magnitude,
                    ((Vector3)local.GetColumn(1)).magnitude, ((Vector3)local.GetColumn(2)).magnitude);
                go.layer = bones[bi].gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = PieceModels.MaterialsOf(mesh, mat);
                // onClavicle is the pad's rotation on the shoulder bone and onArm its matching
                // rotation on the arm bone, so PadFollow can blend the two.
                if (art && slot == ValheimMMO.Loot.PieceSlot.Shoulders && ji != bi)
                    go.AddComponent<PadFollow>().Init(bones[bi], bones[ji], go.transform.localRotation, RotationOf(binds[ji] * toBody), mr);
                return go;
            }

            /// <summary>
            /// Built from the z and y columns, so scale in the matrix does not affect the rotation.
            /// </summary>
            static Quaternion RotationOf(Matrix4x4 m) =>
                Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));

            static SkinnedMeshRenderer MakeSkinned(SkinnedMeshRenderer body, string key, Material mat, string set)
            {
                var src = ItemModels.MeshOf(set, key);
                var skin = ItemModels.SkinOf(set, key);
                if (src == null || skin == null) return null;
                var bodyBones = body.bones;
                var binds = body.sharedMesh.bindposes;
                var bones = new Transform[skin.Bones.Length];
                var poses = new Matrix4x4[skin.Bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    var name = skin.Bones[i];
                    int k = Array.FindIndex(bodyBones, b => b != null && b.name == name);
                    // A missing bone is logged and mapped to the body's root bone, or to index 0
                    // if that is not found.
                    if (k < 0 || k >= binds.Length)
                    {
                        Plugin.Log.LogWarning("Armor pieces: " + key + " wants bone " + name + ", which the body doesn't have");
                        k = Math.Max(0, Array.FindIndex(bodyBones, b => b == body.rootBone));
                    }
                    bones[i] = bodyBones[k];
                    poses[i] = binds[k];
                }
                // The source mesh is cloned, so its weights and bind poses stay untouched.
                var mesh = UnityEngine.Object.Instantiate(src);
                mesh.name = key + "_skinned";
                int n = mesh.vertexCount;
                var weights = new BoneWeight[n];
                for (int v = 0; v < n; v++)
                {
                    // Index and Weight are flat arrays with four entries per vertex.
                    int o = v * 4;
                    weights[v] = new BoneWeight
                    {
                        boneIndex0 = skin.Index[o], boneIndex1 = skin.Index[o + 1],
                        boneIndex2 = skin.Index[o + 2], boneIndex3 = skin.Index[o + 3],
                        weight0 = skin.Weight[o], weight1 = skin.Weight[o + 1],
                        weight2 = skin.Weight[o + 2], weight3 = skin.Weight[o + 3],
                    };
                }
                mesh.boneWeights = weights;
                mesh.bindposes = poses;
                var go = new GameObject("MMO_" + key);
                // The same parent, local transform, bounds and layer as the body, so the piece is
                // laid over it.
                go.transform.SetParent(body.transform.parent, false);
                go.transform.localPosition = body.transform.localPosition;
                go.transform.localRotation = body.transform.localRotation;
                go.transform.localScale = body.transform.localScale;
                go.layer = body.gameObject.layer;
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterials = PieceModels.MaterialsOf(mesh, mat);
                smr.bones = bones;
                smr.rootBone = body.rootBone;
                smr.localBounds = body.localBounds;
                smr.updateWhenOffscreen = body.updateWhenOffscreen;
                smr.quality = SkinQuality.Bone4;
                return smr;
            }

            SkinnedMeshRenderer[] SmrsOf(GameObject g)
            {
                // Cached per instance, including inactive children; a destroyed key compares equal
                // to null and is pruned in KeepCut.
                if (!Smrs.TryGetValue(g, out var list))
                    Smrs[g] = list = g.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                return list;
            }

            /// <summary>Keeps the body and the worn chest and leg armor cut for what's worn.</summary>
            public void KeepCut(VisEquipment vis)
            {
                // Cuts for both the drawn pieces and the worn items.
                int worn = CutBits | ItemBits(vis);
                int bodyBits = BitsOn(CutOn.Body, worn);
                // The allowed bits and the wanted bits are the same, so the AND in Apply leaves
                // them unchanged.
                Apply(vis.m_bodyModel, bodyBits, bodyBits);
                var legs = LegInstances(vis);
                int legBits = BitsOn(CutOn.Legs, worn);
                int chestBits = BitsOn(CutOn.Chest, worn);
                if (legs != null)
                    foreach (var go in legs)
                        if (go != null) foreach (var smr in SmrsOf(go)) Apply(smr, legBits, legBits);
                var chest = ChestInstances(vis);
                if (chest != null)
                    foreach (var go in chest)
                        if (go != null) foreach (var smr in SmrsOf(go)) Apply(smr, chestBits, chestBits);
                // Entries for destroyed objects are pruned once more than 12 are cached.
                if (Smrs.Count > 12)
                    foreach (var gone in Smrs.Keys.Where(k => k == null).ToList()) Smrs.Remove(gone);
                if (Original.Count > 0)
                    foreach (var gone in Original.Keys.Where(k => k == null).ToList()) Original.Remove(gone);
            }

            void Apply(SkinnedMeshRenderer smr, int allowed, int bitsWanted)
            {
                // The rig's own skinned pieces are never cut.
                if (smr == null || smr.sharedMesh == null || Boots.Contains(smr)) return;
                var current = smr.sharedMesh;
                // A mesh already cut is traced back to its source, so the new cut starts from that
                // source.
                var src = SourceOf.TryGetValue(current, out var orig) ? orig : current;
                int bits = bitsWanted & allowed;
                // Falls back to the source when CutOf gives null, either because nothing needs
                // cutting or because the mesh can't be read.
                var mesh = bits != 0 ? CutOf(src, bits, smr.bones) ?? src : src;
                // The renderer already shows the right mesh; with no bits that is the source, so
                // there is nothing to remember.
                if (current == mesh)
                {
                    if (bits == 0) Original.Remove(smr);
                    return;
                }
                // The first swap records the source; later re-cuts keep that first entry.
                if (!Original.ContainsKey(smr)) Original[smr] = src;
                smr.sharedMesh = mesh;
                // With no bits, the source was just put back, so the record is dropped.
                if (bits == 0) Original.Remove(smr);
            }
        }

        /// <summary>Turns a shoulder pad between its clavicle's and its arm's rotation.</summary>
        public class PadFollow : MonoBehaviour
        {
            /// <summary>
            /// The share of the arm's rotation, shared by every pad: 0 follows only the clavicle
            /// and 1 only the arm.
            /// </summary>
            public static float Follow = 0.5f;

            private Transform _clavicle;
            private Transform _arm;
            private Quaternion _onClavicle;
            private Quaternion _onArm;
            private Renderer _renderer;
            /// <summary>
            /// Frames left to run without checking visibility.
            /// </summary>
            private int _forced;

            public void Init(Transform clavicle, Transform arm, Quaternion onClavicle, Quaternion onArm, Renderer r)
            {
                _clavicle = clavicle;
                _arm = arm;
                _onClavicle = onClavicle;
                _onArm = onArm;
                _renderer = r;
                // Init and Wake both grant three such frames.
                _forced = 3;
            }

            public void Wake() => _forced = 3;

            void LateUpdate()
            {
                if (_arm == null || _clavicle == null) return;
                // A few frames after waking run even when not visible; after that only when seen.
                if (_forced > 0) _forced--;
                else if (_renderer == null || !_renderer.isVisible) return;
                // The pad sits at the arm bone's position and turns between the two rotations; at
                // the default 0.5 it turns halfway.
                transform.SetPositionAndRotation(_arm.position,
                    Quaternion.Slerp(_clavicle.rotation * _onClavicle, _arm.rotation * _onArm, Follow));
            }
        }
    }
}
