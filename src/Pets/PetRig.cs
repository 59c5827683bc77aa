using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMMO.Cosmetics;

namespace ValheimMMO.Pets
{
    /// <summary>A real, animating, miniature creature pet following one player.
    ///
    /// The model is a real game creature: the prefab is instantiated, its game
    /// behaviour (AI, physics, scripts) is stripped, and its own animator drives
    /// it. The whole model is then scaled down to a miniature, and the pet walks
    /// beside its owner at the creature's own gait.</summary>
    [DefaultExecutionOrder(30000)]
    public class PetRig : MonoBehaviour
    {
        private Player _player;
        private string _want = "";
        private string _built = "";
        private PetDef _def;
        private GameObject _root;
        private Animator _anim;
        private readonly HashSet<int> _params = new HashSet<int>();
        private readonly List<Material> _mats = new List<Material>();
        private float _scale = 0.35f;
        private float _runSpeed = 6f;
        private float _failedUntil;
        private float _side = 1f;

        private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
        private static readonly int OnGround = Animator.StringToHash("onGround");
        private static readonly int Flying = Animator.StringToHash("flying");

        private void Awake() { _player = GetComponent<Player>(); }

        /// <summary>Layers the ground rays hit.</summary>
        private static int _groundMask;

        /// <summary>
        /// This is the requested species, not the one built. They differ while a build is pending
        /// or failing.
        /// </summary>
        public string Showing => _want;

        /// <summary>
        /// Null is stored as empty, which means no pet.
        /// </summary>
        public void Want(string species) { string s = species ?? ""; if (s != _want) { _failedUntil = 0f; } _want = s; }

        /// <summary>
        /// LateUpdate runs after every Update, so the pet follows the owner's final position for
        /// the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_player == null) { return; }

            if (_want != _built)
            {
                Clear();
                // Clear has already run, so an empty request leaves no pet.
                if (_want.Length == 0 || Time.time < _failedUntil) { return; }
                bool ok;
                // A throwing build counts as a failure and keeps its message for the log and for
                // Describe.
                try { ok = Build(PetCatalog.Get(_want)); } catch (System.Exception e) { Error = e.Message; ok = false; }
                if (!ok)
                {
                    Plugin.Log.LogWarning($"Pets: could not build a mini {_want} for {_player.GetPlayerName()}: {Error}");
                    Clear();
                    // Clear leaves _built empty, so without this back-off a failing species would
                    // be retried every frame. Here it waits 30 s before the next attempt.
                    _failedUntil = Time.time + 30f;
                    return;
                }
                _built = _want;
                Error = null;
                Snap();
            }

            if (_root == null) { return; }

            // A mini-me copy is built once, so re-check the player's gear
            // signature once a second and rebuild on a change — otherwise the
            // pet keeps the outfit it spawned with.
            if (_def != null && _def.Source == PetSource.MiniMe && Time.time >= _nextSig)
            {
                _nextSig = Time.time + 1f;
                // Clear empties _built, so the next frame sees _want differ and rebuilds from the
                // current gear. Returning now avoids moving a destroyed root.
                if (GearSignature() != _sig) { Clear(); return; }
            }

            // hidden beyond the cosmetics draw distance from the camera, and
            // whenever the owner is in a state where a pet makes no sense.
            Camera camera = Utils.GetMainCamera();
            float max = CosmeticsClient.DrawDistance != null ? CosmeticsClient.DrawDistance.Value : 60f;
            // With no camera the distance test passes, and only the owner's state decides.
            bool show = (camera == null || (camera.transform.position - transform.position).sqrMagnitude <= max * max)
                && Visible();
            // Re-placing on reappearance keeps the pet from gliding in from where it was hidden.
            if (_root.activeSelf != show) { _root.SetActive(show); if (show) { Snap(); } }
            if (!show) { return; }

            Follow(Time.deltaTime);
        }

        private bool Visible()
        {
            if (_player.IsDead() || ValheimMMO.World.DeathSystem.IsSpirit(_player)) { return false; }
            if (_player.IsTeleporting() || _player.IsSwimming() || _player.IsAttachedToShip() || _player.IsRiding()) { return false; }
            if (_player == Player.m_localPlayer && ValheimMMO.World.FlightRide.Active != null) { return false; }
            if (ValheimMMO.World.FerryRide.Riding(_player)) { return false; }
            return true;
        }

        // ---- building a creature model ----

        private bool Build(PetDef def)
        {
            _def = def;
            if (def == null) { Error = "unknown species"; return false; }
            if (def.Source == PetSource.MiniMe) { return BuildMiniMe(); }

            // the creature's prefab by name from the scene, else the fallback name.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Creature) : null;
            if (prefab == null && def.Fallback != null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(def.Fallback);
            }
            if (prefab == null) { Error = $"no prefab {def.Creature}"; return false; }

            Character ch = prefab.GetComponent<Character>();
            // The floor of 1 keeps the gait meaningful for creatures with no or tiny run speed.
            if (ch != null) { _runSpeed = Mathf.Max(1f, ch.m_runSpeed); }

            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);      // no Awake/Start on the template
            // The clone copies the template's inactive state, so its scripts never wake before
            // Strip removes them. The finally restores the game's prefab even if Instantiate
            // throws.
            try { _root = Object.Instantiate(prefab, transform.position, Quaternion.identity); }
            finally { prefab.SetActive(wasActive); }
            _root.name = "ValheimMMO_Pet_" + def.Id;

            // a tameable's saddle and the lower LOD meshes travel with the clone;
            // hide them on the copy.
            HideExtras(prefab, _root);

            Strip(_root);

            // bespoke colouring: the game model shader exposes hue/saturation/
            // value. Applied per renderer, never to a shared material.
            if (def.Tinted)
            {
                foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderer.materials hands back per-renderer copies, so tinting them and
                    // assigning them back leaves the shared materials untouched.
                    Material[] mats = r.materials;   // instances
                    _mats.AddRange(mats);
                    foreach (Material m in mats)
                    {
                        if (m == null || !m.HasProperty("_Hue")) { continue; }
                        m.SetFloat("_Hue", def.Hue);
                        m.SetFloat("_Saturation", def.Saturation);
                        m.SetFloat("_Value", def.Value);
                    }
                    r.materials = mats;
                }
            }

            if (_root.GetComponentsInChildren<Renderer>(true).Length == 0) { Error = "no visible model"; return false; }

            // body height: the capsule if it has one, else a default.
            float bodyHeight = 1.5f;
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            // The capsule height times the prefab's y scale gives the world height, with 0.2 m as
            // the minimum.
            if (capsule != null) { bodyHeight = Mathf.Max(0.2f, capsule.height * prefab.transform.localScale.y); }
            // Example: a 2 m capsule at scale 1 gives a target of 0.38 × 2 = 0.76, clamped to
            // 0.75. The scale is then 0.75 / 2 = 0.375, inside the 0.05 to 0.4 range.
            float target = def.Height > 0f ? def.Height : Mathf.Clamp(bodyHeight * 0.38f, 0.28f, 0.75f);
            _scale = Mathf.Clamp(target / bodyHeight, 0.05f, 0.4f);
            // Multiplying the prefab's own scale keeps the creature's proportions when it is not
            // at unit scale.
            _root.transform.localScale = prefab.transform.localScale * _scale;

            return Finish();
        }

        /// <summary>Copies the player's current body model, worn gear included,
        /// as the pet.</summary>
        private bool BuildMiniMe()
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            Transform body = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.transform.parent : null;
            // A body whose parent is the player object itself would clone the whole player, this
            // component included.
            if (body == null || body == transform) { Error = "no player model to copy"; return false; }

            GameObject holder = new GameObject("ValheimMMO_MiniMe_Holder");
            holder.SetActive(false);   // no Awake/Start on the clone
            try
            {
                // Parented under the inactive holder, the copy is inactive in the hierarchy, so
                // none of its scripts run before Strip.
                GameObject copy = Object.Instantiate(body.gameObject, holder.transform);
                copy.name = "ValheimMMO_Pet_mini_me";
                Strip(copy);
                // detach from the holder before it goes.
                copy.transform.SetParent(null, false);
                _root = copy;
            }
            finally { Object.Destroy(holder); }

            // a copy taken from the live body can carry renderers that are
            // switched off; turn on those whose object is active, and every
            // skinned mesh.
            foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true))
            {
                r.forceRenderingOff = false;
                if (r.gameObject.activeSelf || r is SkinnedMeshRenderer) { r.enabled = true; }
                // a shadow-only body copy casts a shadow of an invisible model.
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) { r.shadowCastingMode = ShadowCastingMode.On; }
            }

            if (_root.GetComponentsInChildren<Renderer>(true).Length == 0) { Error = "no visible model"; return false; }

            _runSpeed = Mathf.Max(1f, _player.m_runSpeed);
            // the body is a real-size human of about 1.8 m; scale it to a pet height.
            _scale = Mathf.Clamp((_def.Height > 0f ? _def.Height : 0.7f) / 1.8f, 0.05f, 0.5f);
            _root.transform.localScale = Vector3.one * _scale;
            // This is the baseline the once-a-second check in LateUpdate compares against.
            _sig = GearSignature();
            return Finish();
        }

        /// <summary>Cheap fingerprint of the worn gear: the names of the active
        /// renderers, their meshes and their materials.</summary>
        private int GearSignature()
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            Transform body = vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.transform.parent : null;
            if (body == null) { return 0; }
            // A 17/31 running hash, so the order of renderers matters. Int overflow wraps
            // silently, as C# arithmetic is unchecked by default. The values are only ever
            // compared within the running game.
            int sig = 17;
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.gameObject.activeInHierarchy) { continue; }
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                Mesh mesh = smr != null ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                sig = sig * 31 + r.name.GetHashCode();
                sig = sig * 31 + (mesh != null ? mesh.name.GetHashCode() : 0);
                Material m = r.sharedMaterial;
                sig = sig * 31 + (m != null ? m.name.GetHashCode() : 0);
            }
            return sig;
        }

        /// <summary>Shared tail of a build: layers, animator, effects cleanup.</summary>
        private bool Finish()
        {
            // every transform on the player body layer.
            int layer = BodyLayer();
            foreach (Transform t in _root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            // particle systems scale with the miniature hierarchy and are capped
            // to a few particles.
            foreach (ParticleSystem ps in _root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                // Never raises a smaller existing limit. It only lowers larger ones to 24.
                main.maxParticles = Mathf.Min(main.maxParticles, 24);
            }
            DropBadEffects();

            _root.SetActive(true);
            _anim = _root.GetComponentInChildren<Animator>(true);
            _params.Clear();
            if (_anim != null)
            {
                _anim.fireEvents = false;       // footstep/sound events are game events, not pet events
                _anim.applyRootMotion = false;  // the pet moves itself

                // off-screen, the animator stops updating transforms.
                _anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // The cached hashes let SetFloat and SetBool skip parameters this creature's
                // controller lacks. Unity warns on setting a parameter that does not exist.
                foreach (AnimatorControllerParameter p in _anim.parameters) { _params.Add(p.nameHash); }
            }
            // which side of the owner the pet walks on, stable per player name.
            _side = (StringExtensionMethods.GetStableHashCode(_player.GetPlayerName()) & 1) == 0 ? 1f : -1f;

            return true;
        }

        /// <summary>Turns off particle, trail and line renderers on boss,
        /// endgame and dvergr pets, and on any other pet wherever one of their
        /// materials has a missing or unsupported shader.</summary>
        private void DropBadEffects()
        {
            bool grandEffects = _def != null && (_def.Source == PetSource.Boss || _def.Source == PetSource.Endgame || _def.Source == PetSource.Dvergr);
            foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)) { continue; }
                bool broken = grandEffects;
                if (!broken)
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        // A material that is null or has no shader counts as broken, as does one
                        // whose shader is unsupported or is Unity's error shader.
                        if (m == null || m.shader == null || !m.shader.isSupported || m.shader.name.StartsWith("Hidden/InternalError")) { broken = true; break; }
                    }
                }
                if (!broken) { continue; }
                r.enabled = false;
                ParticleSystem ps = r.GetComponent<ParticleSystem>();
                if (ps != null)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = false;
                }
            }
        }

        /// <summary>Hides a tameable's saddle on the copy, found by its path in
        /// the prefab, and turns off renderers that belong only to lower LODs.
        /// The game's own prefab is never changed.</summary>
        private static void HideExtras(GameObject prefab, GameObject copy)
        {
            Tameable tame = prefab.GetComponent<Tameable>();
            if (tame != null && tame.m_saddle != null)
            {
                string sPath = PathTo(prefab.transform, tame.m_saddle.transform);
                // The path is relative to the prefab root, so it names the same child in the
                // clone. It is null when the saddle is not under the prefab.
                Transform cSaddle = sPath != null ? copy.transform.Find(sPath) : null;
                if (cSaddle != null) { cSaddle.gameObject.SetActive(false); }
            }
            // keep LOD0 only: a stripped copy would otherwise draw every LOD at once.
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lod.GetLODs();
                if (lods.Length >= 2)
                {
                    System.Collections.Generic.HashSet<Renderer> keep = new System.Collections.Generic.HashSet<Renderer>(
                        lods[0].renderers.Where(r => r != null));
                    for (int i = 1; i < lods.Length; i++)
                    {
                        foreach (Renderer r in lods[i].renderers)
                        {
                            // A renderer also listed in LOD0 stays enabled even when a lower LOD
                            // lists it.
                            if (r != null && !keep.Contains(r)) { r.enabled = false; }
                        }
                    }
                }
            }
        }

        /// <summary>Transform path from root to t, or null if t is not a child.</summary>
        private static string PathTo(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent) { parts.Insert(0, cur.name); }
            return t != null && t.IsChildOf(root) ? string.Join("/", parts.ToArray()) : null;
        }

        /// <summary>Removes everything that gives the clone game behaviour,
        /// leaving meshes, materials, particles and the animator. Shared by
        /// both build paths.</summary>
        private static void Strip(GameObject go)
        {
            // scripts in the first two passes, then the remaining plain
            // components such as colliders, then rigidbodies; each pass destroys
            // dependents first.
            for (int pass = 0; pass < 4; pass++)
            {
                List<Component> doomed = new List<Component>();
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is Renderer || c is MeshFilter
                        || c is ParticleSystem || c is Animator) { continue; }
                    bool script = c is MonoBehaviour;
                    bool body = c is Rigidbody;
                    // Passes 0 and 1 take only scripts, pass 2 only plain components that are
                    // neither scripts nor rigidbodies, pass 3 only rigidbodies. Transforms,
                    // renderers, mesh filters, particle systems and the animator survive every
                    // pass.
                    if ((pass <= 1 && !script) || (pass == 2 && (script || body)) || (pass == 3 && !body)) { continue; }
                    doomed.Add(c);
                }
                ValheimMMO.World.LocalPrefab.DestroyDependentsFirst(doomed);
            }
        }

        private int BodyLayer()
        {
            VisEquipment vis = GetComponent<VisEquipment>();
            return vis != null && vis.m_bodyModel != null ? vis.m_bodyModel.gameObject.layer : gameObject.layer;
        }

        private void Clear()
        {
            // Destroy is deferred to the end of the frame, but clearing the fields makes the pet
            // count as gone at once.
            if (_root != null) { Destroy(_root); }
            _root = null;
            _anim = null;
            foreach (Material m in _mats) { if (m != null) { Destroy(m); } }
            _mats.Clear();
            _built = "";
        }

        private void OnDestroy() { Clear(); }

        // ---- placement / motion ----

        /// <summary>Where the pet wants to be: a little behind and beside the
        /// owner.</summary>
        private Vector3 Spot()
        {
            Vector3 forward = _player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // Example: 1.2 m behind the owner and 0.9 m to the chosen side, measured on the
            // flattened facing.
            return _player.transform.position - forward * 1.2f + right * (0.9f * _side);
        }

        private void Snap()
        {
            if (_root == null) { return; }
            _pos = Spot();
            _pos.y = GroundAt(_pos) + (_def != null && _def.Flying ? 1.3f : 0f);
            _yaw = _player.transform.eulerAngles.y;
            _root.transform.SetPositionAndRotation(_pos, Quaternion.Euler(0f, _yaw, 0f));
        }

        private void Follow(float dt)
        {
            Vector3 playerPos = _player.transform.position;

            // a teleport or a zone load puts the player somewhere the pet is not:
            // do not glide the creature across, just put it where it belongs.
            if ((playerPos - _pos).sqrMagnitude > 25f * 25f) { Snap(); }

            Vector3 spot = Spot();
            Vector3 to = spot - _pos;
            to.y = 0f;
            float gap = to.magnitude;

            // run down the remaining gap rather than at a fixed cap: walk near
            // the spot, jog across, run when it has fallen far behind.
            float speed = gap > 0.3f ? Mathf.Clamp(gap * 2.6f, 0.6f, 14f) : 0f;

            if (speed > 0f)
            {
                // Taking the smaller of gap and speed × dt stops a long frame from overshooting
                // the spot.
                Vector3 step = to / gap * Mathf.Min(gap, speed * dt);
                _pos.x += step.x;
                _pos.z += step.z;
                // Turns at 540°/s while moving. At rest it turns toward the owner at only 90°/s.
                _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(to).eulerAngles.y, 540f * dt);
            }
            else
            {
                Vector3 toOwner = playerPos - _pos;
                toOwner.y = 0f;
                // Skipped when almost on top of the owner, since LookRotation of a near-zero
                // vector has no usable direction.
                if (toOwner.sqrMagnitude > 0.01f)
                {
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Quaternion.LookRotation(toOwner).eulerAngles.y, 90f * dt);
                }
            }

            float ground = GroundAt(_pos);
            if (_def != null && _def.Flying)
            {
                _bob += dt;
                // Stays at least 1.1 m above the ground and 1.2 m above the owner, bobbing ±0.12
                // m.
                float aloft = Mathf.Max(ground + 1.1f, playerPos.y + 1.2f) + Mathf.Sin(_bob * 2.2f) * 0.12f;
                _pos.y = Mathf.Lerp(_pos.y, aloft, Mathf.Clamp01(dt * 4f));
            }
            else
            {
                // More than 2 m off the ground snaps straight to it, for example after a drop.
                // Smaller gaps ease in.
                _pos.y = Mathf.Abs(_pos.y - ground) > 2f ? ground
                    : Mathf.Lerp(_pos.y, ground, Mathf.Clamp01(dt * 12f));
            }

            _root.transform.SetPositionAndRotation(_pos, Quaternion.Euler(0f, _yaw, 0f));

            if (_anim == null) { return; }

            // forward_speed is in the pet's own metres per second, capped at the
            // creature's run speed; any speed beyond that plays the animation faster.
            float petSpeed = speed / Mathf.Max(0.05f, _scale);
            float gait = Mathf.Min(petSpeed, _runSpeed);
            SetFloat(ForwardSpeed, gait);
            // Near standstill the playback rate returns to normal.
            _anim.speed = gait > 0.1f ? Mathf.Clamp(petSpeed / gait, 1f, 2.5f) : 1f;
            SetBool(OnGround, _def == null || !_def.Flying);
            SetBool(Flying, _def != null && _def.Flying);
        }

        private void SetFloat(int hash, float v) { if (_params.Contains(hash)) { _anim.SetFloat(hash, v); } }
        private void SetBool(int hash, bool v) { if (_params.Contains(hash)) { _anim.SetBool(hash, v); } }

        /// <summary>Ground height under a spot: a downward ray at pet level, then
        /// one from above for balconies and walkways, then sea level as a floor.</summary>
        private float GroundAt(Vector3 p)
        {
            // A mask of 0 means not yet built. It is computed once and shared by every pet.
            if (_groundMask == 0)
            {
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle");
            }
            float refY = _player.transform.position.y;
            float ground = refY;
            // The first ray covers 1 m above to 4 m below the owner's height, the second 4 m above
            // to 6 m below. If both miss, the owner's height is used.
            if (Physics.Raycast(new Vector3(p.x, refY + 1f, p.z), Vector3.down, out RaycastHit hit, 5f, _groundMask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point.y;
            }
            else if (Physics.Raycast(new Vector3(p.x, refY + 4f, p.z), Vector3.down, out hit, 10f, _groundMask, QueryTriggerInteraction.Ignore))
            {
                ground = hit.point.y;
            }
            // never put a pet deep in the sea.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
            // The floor is 0.2 m under sea level. Without a zone system it falls to -1000, which
            // never wins.
            return Mathf.Max(ground, water - 0.2f);
        }

        // ---- diagnostics ----

        public object Describe()
        {
            return new
            {
                want = _want,
                built = _built,
                error = Error,
                showing = _root != null && _root.activeInHierarchy,
                scale = Mathf.Round(_scale * 1000f) / 1000f,
                renderers = _root == null ? 0 : _root.GetComponentsInChildren<Renderer>(false).Count(r => r.enabled),
                colliders = _root == null ? 0 : _root.GetComponentsInChildren<Collider>(true).Length,
                lights = _root == null ? 0 : _root.GetComponentsInChildren<Light>(true).Length,
                components = _root == null ? 0 : _root.GetComponentsInChildren<MonoBehaviour>(true).Length,
                animated = _anim != null,
                distance = _root == null ? -1f : Mathf.Round(Vector3.Distance(_root.transform.position, transform.position) * 10f) / 10f,
            };
        }

        public string Error;
        private int _sig;
        private float _nextSig;
        private float _yaw, _bob;
        private Vector3 _pos;
    }
}
