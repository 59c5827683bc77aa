using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimMMO.Npcs.VanillaTraders
{
    // A vanilla trader's own logic, over the body the game already built.
    //
    // It adds no rendering and no AI: it turns the body toward a player
    // nearby, hides it when the world's flag says so, and places it where the
    // world moved its home. The registry entry is undone in OnDestroy.
    public sealed class VanillaTraderBody : MonoBehaviour
    {
        /// <summary>
        /// FaceRange and LookRange are distances; TurnSpeed is in degrees per second; MaxTurn is
        /// the largest angle allowed from home, in degrees.
        /// </summary>
        public const float FaceRange = 7f;
        public const float LookRange = 30f;
        public const float TurnSpeed = 75f;
        public const float MaxTurn = 110f;

        /// <summary>
        /// Bodies add themselves in Awake and remove themselves in OnDestroy.
        /// </summary>
        public static readonly List<VanillaTraderBody> All = new List<VanillaTraderBody>();

        private ZNetView _nv;
        private Trader _trader;
        private Animator _anim;
        private VanillaTraderKind _kind;
        private float _baseYaw;
        private float _yaw;
        private float _lookOffset;
        // Once moved, the ZDO position is the authority and the transform
        // follows it.
        private float _settleUntil, _nextSettle, _nextLogic, _nextLook;
        private float _modelLift;
        private bool _hidden;
        // Set once the world has moved this body's home.
        private bool _moved;
        /// <summary>
        /// A NaN x means no moved position has been seen yet, so the first moved flag always places
        /// the body.
        /// </summary>
        private Vector3 _zdoPos = new Vector3(float.NaN, 0f, 0f);

        // Diagnostic: how often the body was placed.
        public int Placed;

        public VanillaTraderKind Kind => _kind;
        public bool Hidden => _hidden;
        public bool Moved => _moved;
        public float BaseYaw => _baseYaw;
        public Trader Trader => _trader;
        // Whether the vanilla animator has the body standing.
        public bool Standing => _anim != null && _anim.GetBool("Stand");
        public float ModelLift => _modelLift;
        public Vector3 ZdoPosition => _nv != null && _nv.IsValid() ? _nv.GetZDO().GetPosition() : transform.position;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _trader = GetComponent<Trader>();
            _anim = GetComponentInChildren<Animator>();
            // The vanilla Animator sits on the child model: its height over
            // the body's root is measured, never assumed.
            _modelLift = _anim != null && _anim.transform != transform
                ? transform.InverseTransformPoint(_anim.transform.position).y : 0f;
            _kind = _nv != null && _nv.IsValid() ? VanillaTraderKinds.ByPrefab(_nv.GetZDO().GetPrefab()) : null;
            // The placed yaw is home: the body may look elsewhere for a
            // while, and always comes back.
            _yaw = _baseYaw = transform.eulerAngles.y;
            // The first idle glance comes 10 to 30 seconds after spawn.
            _nextLook = Time.time + Random.Range(10f, LookRange);
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        private void Update()
        {
            if (_kind == null || _nv == null || !_nv.IsValid()) return;
            // Flags are read four times a second, while turning runs every frame.
            if (Time.time >= _nextLogic) { _nextLogic = Time.time + 0.25f; Logic(_nv.GetZDO()); }
            // A hidden body does not turn.
            if (_hidden) return;
            Turn(Time.deltaTime);
        }

        // The world's flags on the ZDO: hidden, and moved to a new home.
        private void Logic(ZDO z)
        {
            var hide = z.GetInt("ValheimMMO.VT.hidden") == 1;
            if (hide != _hidden) SetVisible(!hide);

            // A moved home: follow the ZDO's position and rotation.
            if (z.GetInt("ValheimMMO.VT.moved") == 0) return;
            Vector3 pos = z.GetPosition();
            // 0.0004 is the square of 0.02, so only moves of more than 2 cm re-home the body.
            if (float.IsNaN(_zdoPos.x) || (pos - _zdoPos).sqrMagnitude > 0.0004f)
            {
                _zdoPos = pos;
                _moved = true;
                // The moved rotation becomes the new home yaw, and any idle glance is dropped.
                _baseYaw = _yaw = z.GetRotation().eulerAngles.y;
                _lookOffset = 0f;
                Place(z);
                transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
                // For 10 seconds after a move, the body is placed again every 0.5 seconds.
                _settleUntil = Time.time + 10f;
                return;
            }
            // Streaming and terrain may still settle under a body just placed.
            if (Time.time < _settleUntil && Time.time >= _nextSettle)
            {
                _nextSettle = Time.time + 0.5f;
                Place(z);
            }
        }

        // Puts the body at the ZDO position; with the snap flag, the model
        // stands on the ground measured there.
        private void Place(ZDO z)
        {
            Vector3 p = z.GetPosition();

            float ground;
            if (z.GetInt("ValheimMMO.VT.snap") == 1
                && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(p, out ground))
            {
                // The model, not the root, stands on the ground. With ground 10 and lift 0.3, the
                // root goes to 9.7.
                p.y = ground - _modelLift;
            }

            // 0.0001 is the square of 0.01, so differences under 1 cm leave the transform alone.
            if ((transform.position - p).sqrMagnitude > 0.0001f) transform.position = p;
            Placed++;
        }

        private void Turn(float dt)
        {
            // A sitting trader turns only while the animator has her standing.
            if (_kind.Sits && !Standing) return;

            float want = _baseYaw + _lookOffset;
            Player p = Player.GetClosestPlayer(transform.position, FaceRange);
            if (p != null)
            {
                // A player within range: face them, clamped around home.
                Vector3 to = p.transform.position - transform.position; to.y = 0f;
                // With a player within 10 cm, the direction is too unstable to face, so the
                // current aim stays.
                if (to.sqrMagnitude > 0.01f)
                {
                    float away = Quaternion.LookRotation(to).eulerAngles.y;
                    // The angle is clamped around home. With home 0 and the player at 180, the
                    // body turns to 110.
                    want = _baseYaw + Mathf.Clamp(Mathf.DeltaAngle(_baseYaw, away), -MaxTurn, MaxTurn);
                }
            }
            else if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + Random.Range(15f, 40f);
                // Idle glances happen only while a player is within LookRange; otherwise the body
                // returns home.
                _lookOffset = Player.IsPlayerInRange(transform.position, LookRange)
                    ? Random.Range(-35f, 35f) : 0f;
            }

            // Within half a degree of the aim, the rotation is not rewritten.
            if (Mathf.Abs(Mathf.DeltaAngle(_yaw, want)) < 0.5f) return;
            _yaw = Mathf.MoveTowardsAngle(_yaw, want, TurnSpeed * dt);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        // Renderers, colliders, and the vanilla trader component with them: a
        // hidden body is not there for interaction or trade. Hidden, it also
        // sits back down.
        private void SetVisible(bool visible)
        {
            _hidden = !visible;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = visible;
            if (_trader != null) _trader.enabled = visible;
            if (!visible)
            {
                // A sitting trader drops back to sitting while hidden.
                if (_anim != null) _anim.SetBool("Stand", false);
            }
        }
    }
}
