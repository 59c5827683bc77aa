using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Cosmetics
{
    /// A vanilla winged creature's visual cloned onto the player. Only the meshes skinned to the
    /// two shoulders' bone chains are kept, particle systems outside the wings are killed, the
    /// wing is scaled to the configured arm length, the clone is aligned to the rig's Spine2,
    /// and _phase offsets the up/down flap driven in LateTick.
    public class WingPart : CosmeticPart
    {
        private readonly List<Wing> _wings = new List<Wing>();
        private Transform _spine;
        private int _tinted;
        private float _phase;

        public override bool Build(CosmeticRig rig)
        {
            if (rig.Spine == null) { Error = "the player has no Spine2 bone"; return false; }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Def.Prefab) : null;
            if (prefab == null) { Error = "no prefab " + Def.Prefab; return false; }

            // Clone the animated visual while the source is inactive, so the copy starts inactive
            // and nothing runs on it while it is being stripped.
            var animator = prefab.GetComponentInChildren<Animator>(true);
            // With no Animator anywhere in the prefab, the whole prefab is cloned.
            var visual = animator != null ? animator.gameObject : prefab;
            bool wasActive = visual.activeSelf;
            visual.SetActive(false);
            // The finally block restores the shared prefab's active state even if Instantiate
            // throws.
            try { Root = Object.Instantiate(visual, rig.VisualRoot, false); }
            finally { visual.SetActive(wasActive); }
            Root.name = "ValheimMMO_Cosmetic_" + Def.Id;

            // Objects carrying Cloth are noted first; their meshes are dropped below.
            var clothRenderers = new HashSet<GameObject>(Root.GetComponentsInChildren<Component>(true)
                .Where(c => c != null && c.GetType().Name == "Cloth")
                .Select(c => c.gameObject));

            CosmeticAssets.Strip(Root);

            var all = Root.GetComponentsInChildren<Transform>(true);
            Transform ls = all.FirstOrDefault(t => t.name == "l_shoulder");
            Transform rs = all.FirstOrDefault(t => t.name == "r_shoulder");
            if (ls == null || rs == null || ls.parent == null) { Error = Def.Prefab + " has no l_shoulder / r_shoulder bones"; return false; }
            _spine = ls.parent;

            // the wings are the bones under both shoulders
            var wingBones = new HashSet<Transform>(ls.GetComponentsInChildren<Transform>(true).Concat(rs.GetComponentsInChildren<Transform>(true)));
            // Scale zero collapses every vertex weighted to a non-wing bone onto one point. This
            // hides the creature's body without editing the mesh.
            var collapse = new GameObject("ValheimMMO_Collapse").transform;   // takes every bone outside the wings
            collapse.SetParent(_spine, false);
            collapse.localScale = Vector3.zero;
            int kept = 0;
            foreach (var smr in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var bones = smr.bones;
                bool hasWing = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    // One bone in a shoulder chain makes the renderer a wing; its other bones
                    // still collapse.
                    if (bones[i] != null && wingBones.Contains(bones[i])) hasWing = true;
                    else bones[i] = collapse;   // bones outside the wings shrink to nothing
                }
                // Renderers on Cloth objects are dropped even when skinned to wing bones.
                if (!hasWing || clothRenderers.Contains(smr.gameObject))
                {
                    // Removed immediately so the tint and particle passes below no longer find it.
                    Object.DestroyImmediate(smr);
                    continue;
                }
                smr.bones = bones;
                // Bounds are recomputed each frame, since code rather than the animator moves the
                // shoulders.
                smr.updateWhenOffscreen = true;
                kept++;
            }
            if (kept == 0) { Error = Def.Prefab + " has no wing mesh"; return false; }

            if (Def.Tint != Color.white)
            {
                foreach (var smr in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // The materials getter hands back per-renderer copies, so the prefab's shared
                    // materials stay untouched. The array is assigned back to apply the colour.
                    var mats = smr.materials;
                    foreach (var m in mats)
                    {
                        if (m == null || !m.HasProperty("_Color")) continue;
                        m.SetColor("_Color", Def.Tint);
                        _tinted++;
                    }
                    smr.materials = mats;
                }
            }
            foreach (var ps in Root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only an emitter placed directly on a wing bone survives. One on a child object
                // of a bone is killed.
                if (!wingBones.Contains(ps.transform))
                {
                    CosmeticAssets.Kill(ps);
                    continue;
                }
                // emitters on the wings are kept, but thinned out and shrunk
                var main = ps.main;
                // Hierarchy scaling makes the kept emitters follow the clone scale set below.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Example: a 100-particle emitter with start size 1 becomes 15 particles at size
                // 0.35.
                main.maxParticles = Mathf.Min(main.maxParticles, 15);
                main.startSizeMultiplier *= 0.35f;
            }

            int layer = rig.BodyLayer;
            foreach (var t in Root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // Reset to 1 before measuring, so rawSpan is the unscaled arm length.
            Root.transform.localScale = Vector3.one;
            Transform lt = Tip(ls, "l");
            Transform rt = Tip(rs, "r");
            // Positions include the player's scale, hence the division, with the scale floored at
            // 0.01. Example: 2 m shoulder-to-tip at scale 1 with ArmLength 1 gives a clone scale
            // of 0.5.
            float rawSpan = Vector3.Distance(ls.position, lt.position) / Mathf.Max(0.01f, rig.Scale);
            if (rawSpan < 0.001f) { Error = "wing has no length"; return false; }
            Root.transform.localScale = Vector3.one * (Def.ArmLength / rawSpan);

            // Aligned before aiming, so the raw shoulder-to-tip directions are taken in the placed
            // pose.
            Align(rig);

            // Aim each shoulder outward from the spine; LateTick flaps it off this base pose.
            var bodyRot = rig.Spine.rotation;
            foreach (var pair in new[] { new KeyValuePair<Transform, Transform>(ls, lt),
                                         new KeyValuePair<Transform, Transform>(rs, rt) })
            {
                Vector3 raw = pair.Value.position - pair.Key.position;
                float side = Vector3.Dot(raw.normalized, rig.Spine.right);
                // |side| > 0.2 means the arm clearly points left or right of the spine.
                float sign = Mathf.Abs(side) > 0.2f ? Mathf.Sign(side)
                    : pair.Key.name.StartsWith("l") ? -1f : 1f;   // a centered shoulder blade has no side yet
                Vector3 outward = bodyRot * (Quaternion.AngleAxis(Def.Sweep * sign, Vector3.up)
                    * Quaternion.AngleAxis(Def.Elevation * sign, Vector3.forward) * (Vector3.right * sign));
                pair.Key.rotation = Quaternion.AngleAxis(Def.Twist * sign, outward)
                    * Quaternion.FromToRotation(raw, outward) * pair.Key.rotation;
                _wings.Add(new Wing { Shoulder = pair.Key, Tip = pair.Value, Side = sign,
                    Base = Quaternion.Inverse(bodyRot) * pair.Key.rotation });
            }
            // A random phase of 0 to 10 s keeps several winged players from flapping in step.
            _phase = UnityEngine.Random.value * 10f;
            Root.SetActive(true);
            return true;
        }

        /// The shoulder's own first feather, else the outermost arm segment, else its deepest limb -
        /// so a corpse with different names cannot kill the build after the shoulders already moved.
        private static Transform Tip(Transform shoulder, string side)
        {
            var all = shoulder.GetComponentsInChildren<Transform>(true);
            return all.FirstOrDefault(t => t.name == side + "_arm2_feathers")
                ?? all.FirstOrDefault(t => t.name == side + "_arm2")
                ?? all.OrderByDescending(t => (t.position - shoulder.position).sqrMagnitude).First();
        }

        private void Align(CosmeticRig rig)
        {
            var torso = rig.Spine;
            var wings = Root.transform;
            // Turns the clone so its spine matches the torso, rotated by SpineEuler. The
            // Valkyrie-based wings use a 180° yaw.
            wings.rotation = torso.rotation * Quaternion.Euler(Def.SpineEuler) * Quaternion.Inverse(_spine.rotation) * wings.rotation;
            // offset is torso-local
            Vector3 should = torso.position + torso.rotation * (Def.Offset * rig.Scale);
            // Translation only: moves the clone's spine onto the torso-local Offset point.
            wings.position += should - _spine.position;
        }

        public override void LateTick(CosmeticRig rig, bool near)
        {
            if (!Show(near) || rig.Spine == null) return;

            Align(rig);

            // moving faster sweeps the wings back and damps the flap
            Vector3 vel = rig.Player.GetVelocity();
            // Uses horizontal speed only. At 1 m/s or less the factor is 0; at 7 m/s or more it is
            // 1. At 4 m/s it is 0.5: a 11° sweep back and 75% flap amplitude.
            float speed = Mathf.Clamp01((new Vector3(vel.x, 0f, vel.z).magnitude - 1f) / 6f);
            // FlapPeriod is floored at 0.5 s. At full speed the amplitude halves.
            float flap = Mathf.Sin((Time.time + _phase) * (2f * Mathf.PI / Mathf.Max(0.5f, Def.FlapPeriod)))
                * Def.FlapDegrees * (1f - 0.5f * speed);
            var bodyRot = rig.Spine.rotation;
            foreach (var wing in _wings)
            {
                // Rebuilt from Base in each frame, so flap and sweep never accumulate.
                wing.Shoulder.rotation = bodyRot
                    * Quaternion.AngleAxis(speed * 22f * wing.Side, Vector3.up)
                    * Quaternion.AngleAxis(flap * wing.Side, Vector3.forward)
                    * wing.Base;
            }
        }

        public override object Info() => new
        {
            scale = Root != null ? Root.transform.lossyScale.x : 0f,
            tinted = _tinted,
            renderers = Root == null ? null : Root.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m != null)
                .Select(m => new
                {
                    name = m.name,
                    shader = m.shader.name,
                    color = m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : null,
                    emission = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString() : null,
                    emitting = m.IsKeywordEnabled("_EMISSION"),
                    textures = string.Join(",", new[] { "_MainTex", "_EmissionMap", "_EmissionTex", "_Glossiness", "_Metallic", "_BumpMap", "_ValueMultiplier", "_AddRain", "_Cull" }.Where(m.HasProperty).ToArray()),
                }).ToArray(),
            tips = _wings.Select(w => new[] { w.Tip.position.x, w.Tip.position.y, w.Tip.position.z }).ToArray(),
        };

        private class Wing
        {
            public Transform Shoulder;
            public Transform Tip;
            public float Side;
            public Quaternion Base;
        }
    }
}
