using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Mounts
{
    // Marks a summoned mount: applies its speed and colour, keeps its animation in step with its ground speed,
    // and removes it once its rider is gone.
    public class MountTag : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;
        private Tameable _t;
        // The creature's animator. Its playback is scaled so the gait keeps pace with the mount's actual speed.
        private Animator _anim;
        public MountDef Def;
        private float _born;
        private float _nextCheck;
        /// <summary>
        /// Fallback when the prefab cannot be found. Apply floors the real value at 1, so the ratio
        /// in Update never divides by zero.
        /// </summary>
        private float _nativeRun = 6f;
        private float _speedNow;
        private Vector3 _lastPos;
        /// <summary>
        /// -1 means not counted as orphaned; otherwise it holds the time the orphaned state was
        /// first seen.
        /// </summary>
        private float _orphanSince = -1f;
        /// <summary>
        /// The last speed written to the animator, so small changes are not written every frame.
        /// </summary>
        private float _shownAnim = 1f;
        /// <summary>
        /// Stays None when Awake finds no ZDO, and OnDestroy then does nothing.
        /// </summary>
        private ZDOID _id = ZDOID.None;
        private bool _quiet;

        // One shared tinted material per mount type, kept for the run.
        private static readonly System.Collections.Generic.Dictionary<string, Material> Tints =
            new System.Collections.Generic.Dictionary<string, Material>();

        /// <summary>
        /// Null while the net view is missing or invalid; the properties below then read as 0 or an
        /// empty string.
        /// </summary>
        private ZDO Zdo
        {
            get
            {
                if (_nv == null || !_nv.IsValid()) return null;
                return _nv.GetZDO();
            }
        }

        public long Rider
        {
            get { var z = Zdo; return z == null ? 0L : z.GetLong(MountServer.RiderKey, 0L); }
        }

        public string RiderName
        {
            get { var z = Zdo; return z == null ? "" : z.GetString(MountServer.RiderNameKey, ""); }
        }

        public float Speed
        {
            get { var z = Zdo; return z == null ? 0f : z.GetFloat(MountServer.SpeedKey, 0f); }
        }

        public long User
        {
            get { var z = Zdo; return z == null ? 0L : z.GetLong(ZDOVars.s_user, 0L); }
        }

        public Character Character { get { return _c; } }

        public static bool IsMount(Character c) { return c != null && c.GetComponent<MountTag>() != null; }

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _t = GetComponent<Tameable>();
            // The animator sits on the creature's visual child, not on the mount root.
            _anim = GetComponentInChildren<Animator>();
            _born = Time.time;
            _lastPos = transform.position;
            // Kept so OnDestroy can still tell whether the object was removed from the world.
            if (_nv != null && _nv.GetZDO() != null) _id = _nv.GetZDO().m_uid;
        }

        private void Start()
        {
            // Apply must come first, because it sets Def, which Tint reads.
            Apply();
            Tint();
        }

        public void Apply()
        {
            ZDO z = Zdo;
            if (z == null || _c == null) return;

            // The creature's own prefab, for its native run speed.
            GameObject prefabObj = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject))
                : null;
            Character prefab = prefabObj != null ? prefabObj.GetComponent<Character>() : null;

            Def = MountCatalog.Get(z.GetString(MountServer.MountKey, ""));
            if (prefab != null) _nativeRun = Mathf.Max(1f, prefab.m_runSpeed);
            // A stored speed of 0 counts as unset and falls back to MountCatalog.Speed(1).
            float speed = Speed > 0f ? Speed : MountCatalog.Speed(1);
            _c.m_speed = speed;
            _c.m_runSpeed = speed;
            // Raises a low acceleration to 0.5 but never lowers a higher one.
            _c.m_acceleration = Mathf.Max(_c.m_acceleration, 0.5f);

            // Riding a mount costs no stamina, running or swimming.
            Sadle saddle = _t != null ? _t.m_saddle : null;
            if (saddle != null)
            {
                saddle.m_runStaminaDrain = 0f;
                saddle.m_swimStaminaDrain = 0f;
            }
        }

        // Gives the mount its type's colour; skipped on a headless server.
        private void Tint()
        {
            if (Def == null || !Def.Tinted || Headless.Is) return;

            // The main renderer from LevelEffects, or the first skinned mesh when the prefab has none.
            LevelEffects fx = GetComponentInChildren<LevelEffects>();
            Renderer body = fx != null && fx.m_mainRender != null
                ? fx.m_mainRender
                : GetComponentInChildren<SkinnedMeshRenderer>();
            // With no first material to copy there is nothing to tint, and the mount keeps its
            // look.
            if (body == null || body.sharedMaterials.Length == 0 || body.sharedMaterials[0] == null) return;

            // Shared across everything of this type, never per instance.
            Material mat;
            // The null check also catches a cached material that Unity has since destroyed,
            // because a destroyed object compares equal to null.
            if (!Tints.TryGetValue(Def.Id, out mat) || mat == null)
            {
                mat = new Material(body.sharedMaterials[0]);
                mat.SetFloat("_Hue", Def.Hue);
                mat.SetFloat("_Saturation", Def.Saturation);
                mat.SetFloat("_Value", Def.Value);
                Tints[Def.Id] = mat;
            }

            // sharedMaterials hands back a copy, so the changed array must be assigned back. Only
            // slot 0 is replaced.
            Material[] all = body.sharedMaterials;
            all[0] = mat;
            body.sharedMaterials = all;
        }

        // Whether the mount currently shows its type's tinted material.
        public bool TintedNow
        {
            get
            {
                if (Def == null || !Def.Tinted) return false;
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    Material want;
                    // Compares by reference with the cached material, so a renderer holding an
                    // equal-looking copy does not count.
                    if (r.sharedMaterials.Length > 0 && Tints.TryGetValue(Def.Id, out want) && ReferenceEquals(r.sharedMaterials[0], want))
                        return true;
                }
                return false;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Measured horizontal ground speed, smoothed.
            if (dt > 0f)
            {
                // Height change is dropped, so climbing or falling does not speed up the gait.
                Vector3 step = transform.position - _lastPos; step.y = 0f;
                _lastPos = transform.position;
                // The 60 cap keeps a teleport from spiking the reading. At 60 fps dt is about
                // 0.017, so each frame closes about a tenth of the gap.
                _speedNow = Mathf.Lerp(_speedNow, Mathf.Min(60f, step.magnitude / dt), Mathf.Clamp01(dt * 6f));
            }
            // Above the native run speed the animation plays faster in proportion, capped so it does not strobe.
            float factor = _speedNow > _nativeRun ? Mathf.Clamp(_speedNow / _nativeRun, 1f, 1.7f) : 1f;
            if (_anim != null && Mathf.Abs(factor - _shownAnim) > 0.03f) { _anim.speed = factor; _shownAnim = factor; }

            // The animation updates every frame; the checks below run at most every half second.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;

            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;

            if (Orphaned())
            {
                // The mount must stay orphaned across checks for over 2 s. With half-second checks
                // it goes about 2 to 2.5 s after first being seen.
                if (_orphanSince < 0f) _orphanSince = Time.time;
                else if (Time.time - _orphanSince > 2f) Vanish();
            }
            else _orphanSince = -1f;
        }

        public float CurrentSpeed { get { return _speedNow; } }

        // A mount is orphaned when it has no rider, nobody has sat on it since shortly after it came, or its
        // rider is not in the world or is more than 15 m away.
        private bool Orphaned()
        {
            long rider = Rider;
            if (rider == 0L) return true;
            // User is the saddle's current user. The 8 s give the rider time to sit after the
            // mount appears.
            if (User == 0L && Time.time - _born > 8f) return true;
            foreach (ZDO z in ZNet.instance.GetAllCharacterZDOS())
            {
                // The first character ZDO with the rider's user ID decides.
                if (z.m_uid.UserID == rider)
                    return Vector3.Distance(z.GetPosition(), transform.position) > 15f;
            }
            return true;
        }

        // Removes the mount with a puff of smoke. A client that does not own it leaves it alone.
        public void Vanish()
        {
            // Without a valid net view it is only destroyed locally, with no puff.
            if (_nv == null || !_nv.IsValid())
            {
                Destroy(gameObject);
                return;
            }
            if (!_nv.IsOwner())
            {
                // Only the server takes ownership to remove it.
                if (!ZNet.instance.IsServer()) return;
                _nv.ClaimOwnership();
            }
            Puff();
            // Set before ZNetScene.Destroy, which triggers OnDestroy on this client.
            _quiet = true;
            ZNetScene.instance.Destroy(gameObject);
        }

        // A mount removed from the world by any other way than Vanish still leaves the smoke. _quiet stops a
        // second puff after Vanish.
        private void OnDestroy()
        {
            if (_quiet || ZNetScene.instance == null || ZDOMan.instance == null || _id.IsNone()) return;
            // The ZDO still exists, so the object only left this client's view, not the world.
            if (ZDOMan.instance.GetZDO(_id) != null) return;
            Puff();
        }

        private void Puff()
        {
            // A client with no local player, such as a dedicated server, shows no effect.
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null || (cam.transform.position - transform.position).sqrMagnitude > 60f * 60f) return;
            GameObject prefab = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_spawn");
            // Only a prefab without a ZNetView is spawned, so the effect stays local; it is
            // removed after 8 s.
            if (prefab != null && prefab.GetComponent<ZNetView>() == null)
                Destroy(Instantiate(prefab, transform.position, Quaternion.identity), 8f);
        }
    }

    [HarmonyPatch]
    public static class MountPatches
    {
        [HarmonyPatch(typeof(Character), "Awake"), HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            if (__instance is Player) return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // A mount is any non-player creature whose ZDO carries a non-empty MountKey.
            if (nv == null || nv.GetZDO() == null || nv.GetZDO().GetString(MountServer.MountKey, "").Length == 0) return;
            if (__instance.GetComponent<MountTag>() == null) __instance.gameObject.AddComponent<MountTag>();
        }

        // A mount runs no AI of its own: the saddle steers it while ridden, otherwise it stands still.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool MonsterAI_UpdateAI(MonsterAI __instance, float dt, ref bool __result)
        {
            if (__instance.GetComponent<MountTag>() == null) return true;

            Tameable tameable = __instance.GetComponent<Tameable>();
            Sadle sadle = tameable != null ? tameable.m_saddle : null;
            // Priority.First makes this run ahead of other prefixes. When UpdateRiding returns
            // false nobody is steering, and the mount stops.
            if (sadle == null || !sadle.isActiveAndEnabled || !sadle.UpdateRiding(dt)) __instance.StopMoving();
            // Reports the update as handled and skips the creature's own AI.
            __result = true;
            return false;
        }

        // A mount is never passed around: only its rider may take the saddle, anyone else is refused.
        [HarmonyPatch(typeof(Sadle), "RPC_RequestControl"), HarmonyPrefix]
        private static bool Sadle_RPC_RequestControl(Sadle __instance, long sender, long playerID)
        {
            Character c = __instance.GetCharacter();
            MountTag tag = c != null ? c.GetComponent<MountTag>() : null;
            // Non-mounts and the mount's own rider go on to the original method.
            if (tag == null || tag.Rider == playerID) return true;
            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the owner replies, and always with a refusal; non-owners stay silent.
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.InvokeRPC(sender, "RequestRespons", false);
            return false;
        }

        // Striking a mount dismounts its rider and removes the mount; the hit itself does nothing else.
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Character_RPC_Damage(Character __instance)
        {
            MountTag tag = __instance is Player ? null : __instance.GetComponent<MountTag>();
            if (tag == null) return true;
            // The rider is dismounted before the mount is removed from under them.
            if (MountClient.RidingThis(__instance)) MountClient.Dismount("Dismounted: your mount was struck.");
            tag.Vanish();
            return false;
        }

        // Mounts keep their set speed; no run speed factor applies to them.
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor"), HarmonyPostfix]
        private static void Character_GetRunSpeedFactor(Character __instance, ref float __result)
        {
            if (__instance is Player) return;
            if (__instance.GetComponent<MountTag>() != null) __result = 1f;
        }

        // Mounts cannot be interacted with as tamed creatures.
        [HarmonyPatch(typeof(Tameable), "Interact"), HarmonyPrefix]
        private static bool Tameable_Interact(Tameable __instance, ref bool __result)
        {
            if (__instance.GetComponent<MountTag>() == null) return true;
            __result = false;
            return false;
        }

        // Runs last, so the mount's name is the hover text that stays.
        [HarmonyPatch(typeof(Tameable), "GetHoverText"), HarmonyPostfix, HarmonyPriority(0)]
        private static void Tameable_GetHoverText(Tameable __instance, ref string __result)
        {
            MountTag tag = __instance.GetComponent<MountTag>();
            if (tag != null) __result = HoverName(tag);
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverName"), HarmonyPostfix]
        private static void Tameable_GetHoverName(Tameable __instance, ref string __result)
        {
            MountTag tag = __instance.GetComponent<MountTag>();
            if (tag != null) __result = HoverName(tag);
        }

        // The saddle shows the mount's name as well.
        [HarmonyPatch(typeof(Sadle), "GetHoverText"), HarmonyPostfix]
        private static void Sadle_GetHoverText(Sadle __instance, ref string __result)
        {
            Character c = __instance.GetCharacter();
            MountTag tag = c != null ? c.GetComponent<MountTag>() : null;
            if (tag != null) __result = HoverName(tag);
        }

        // The mount type, prefixed with its rider's name when there is one.
        private static string HoverName(MountTag tag)
        {
            string type = tag.Def != null ? tag.Def.Name : "Mount";
            // An empty rider name gives the type alone.
            if (tag.RiderName.Length <= 0) return type;
            return tag.RiderName + "'s " + type;
        }
    }
}
