using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Npcs
{
    /// <summary>Small idle behaviours for camp NPCs: emotes, greeting, looking, and a short walk.</summary>
    public class NpcLife : MonoBehaviour
    {
        /// <summary>Master switch for the camp NPC behaviours (greeting, looking, emotes and walking). Client-side visuals only.</summary>
        internal static ConfigEntry<bool> Alive;

        /// <summary>Wire the camp NPC life config entry.</summary>
        public static void Bind(ConfigFile config)
        {
            Alive = config.Bind("Npcs", "Alive", true,
                "Camp NPCs feel alive: idle emotes, greeting you, looking at you and a short walk near their post (client-side visuals only)");
        }

        public enum Mode { Idle, ToTarget, Pause, Back }

        public NpcModelInfo Info;

        /// <summary>
        /// Every enabled NpcLife, kept by OnEnable/OnDisable and walked by Tick.
        /// </summary>
        private static readonly List<NpcLife> All = new List<NpcLife>();
        private static float _nextScan;
        private static float _nextGreetAny;
        /// <summary>
        /// Starts true so the first tick that is off or has no local player resets everyone once;
        /// later off ticks skip the reset.
        /// </summary>
        private static bool _wasOn = true;
        private static bool _dialogOpen;
        private static NpcLife _talkingTo;
        private static int _blockMask, _groundMask, _wanderMask;
        /// <summary>
        /// Shared by NearDoor; one query reports at most 12 colliders.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[12];

        // Emote poses that fit the role; whatever the model doesn't have is dropped
        // at TryInit, so the pool is model-specific and never plays a pose it lacks.
        private static readonly string[] EmotesTrainer =
            { "flex", "challenge", "cheer", "point" };
        private static readonly string[] EmotesVendor =
            { "point", "wave", "shrug", "thumbsup" };
        private static readonly string[] EmotesTravel =
            { "point", "wave", "cheer" };
        private static readonly string[] EmotesDesk =
            { "shrug", "thumbsup", "nonono", "wave" };
        private static readonly string[] EmotesGames =
            { "cheer", "challenge", "laugh", "thumbsup" };
        private static readonly string[] EmotesQuest =
            { "shrug", "point", "wave", "nonono", "thumbsup" };

        private static readonly string[] GreetQuest =
            { "Well met, traveller.", "Ah, a friend. Come, I have work.", "You look like someone who gets things done." };
        private static readonly string[] GreetVendor =
            { "Need supplies?", "Fine wares, fair prices.", "Come closer, have a look." };
        private static readonly string[] GreetTrainer =
            { "Ready to learn?", "Show me what you can do.", "Sharpen your skills with me." };
        private static readonly string[] GreetFlight =
            { "Going somewhere? The wings are ready.", "Fair winds, traveller." };
        private static readonly string[] GreetFerry =
            { "Need to cross? Step aboard.", "Fair winds, traveller.", "The boat's ready when you are." };
        private static readonly string[] GreetHarbour =
            { "Fair winds, traveller.", "Looking for a ship?", "The tide waits for no one." };
        private static readonly string[] GreetBank =
            { "Your coin is safe with me.", "Welcome back." };
        private static readonly string[] GreetOther =
            { "Hail, traveller.", "Welcome.", "Good day to you." };

        private NpcDef _def;
        private Animator _anim;
        private Transform _visual;
        private Transform _marker;
        private CapsuleCollider _cap;
        private NpcAnimEvents _ik;
        /// <summary>
        /// Parallel to _emoteNames: the same index gives the trigger hash and its name. Both stay
        /// empty until TryInit.
        /// </summary>
        private int[] _emotes = new int[0];
        private string[] _emoteNames = new string[0];
        private string _lastEmote = "";
        private System.Random _rng;
        private bool _ready, _active, _offsetDirty;
        private int _fwdHash;
        private int _stopHash;
        private bool _emoteStopDue;

        private float _radius;                // 0 = stand still
        /// <summary>
        /// Negative means no override. ForceWander sets it and it is never cleared.
        /// </summary>
        private float _radiusOverride = -1f;
        private float _forceActiveUntil;
        /// <summary>
        /// -999 lets the first greeting pass the 90 s per-NPC gap.
        /// </summary>
        private float _nextThink, _nextEmote, _emoteUntil, _lastGreet = -999f;
        private float _nextWander, _pauseUntil, _nextFidget, _nextGlance, _glanceUntil;
        private Mode _mode = Mode.Idle;
        private Vector3 _from, _target;
        private Vector3 _off;                 // wander offset from the post (capsule/marker follow)
        private float _walkT;
        private float _yaw, _homeYaw;
        private float _fidget;
        private float _speed;                 // smoothed walk speed fed to the animator
        private float _lookW;
        private bool _sees, _inGreet, _talking;
        private Vector3 _lookPos;
        public int Greetings, Wanders, EmoteCount;

        /// <summary>Current idle behaviour mode (idle / walking to target / paused / heading back to the post).</summary>
        public Mode State { get { return _mode; } }
        /// <summary>True while the NPC is within the active range of the local player or forced active (set by the 0.5s scan).</summary>
        public bool IsActive { get { return _active; } }
        /// <summary>True once TryInit has grabbed and validated the NPC's model parts.</summary>
        public bool IsReady { get { return _ready; } }
        /// <summary>Wander radius override from <c>forcewander</c>, else the role default from <see cref="DefaultRadius"/>.</summary>
        public float Radius { get { return _radiusOverride >= 0 ? _radiusOverride : _radius; } }
        /// <summary>Offset of the visual/collider from the post position, applied during wander.</summary>
        public Vector3 Offset { get { return _off; } }
        /// <summary>Internal name of the emote pose fired most recently.</summary>
        public string LastEmote { get { return _lastEmote; } }
        /// <summary>Names of the emote poses this NPC's model can actually play (trigger exists on the controller).</summary>
        public string[] EmoteNames { get { return _emoteNames; } }
        /// <summary>Seconds until the next scheduled idle emote roll.</summary>
        public float NextEmoteIn { get { return _nextEmote - Time.time; } }
        /// <summary>True while the head is tracking a look target (player in view or a glance in progress).</summary>
        public bool Looking { get { return _lookW > 0.5f; } }
        /// <summary>True while the local player has this NPC's dialog open.</summary>
        public bool Talking { get { return _talking; } }
        /// <summary>True when the local player is within the look range and in line of sight from the NPC's eye level.</summary>
        public bool CanSeePlayer { get { return _sees; } }

        private void OnEnable()
        {
            // Contains keeps a re-enabled component from being listed twice.
            if (!All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
            // A disabled NPC can no longer be the one being talked to.
            if (_talkingTo == this) _talkingTo = null;
        }

        /// <summary>Called by QuestNpc when the player opens its dialog, so the
        /// NPC turns to face the player while the dialog is open.</summary>
        public static void NoteTalk(QuestNpc npc)
        {
            if (npc != null) _talkingTo = npc.GetComponent<NpcLife>();
        }

        /// <summary>The NpcLife driving this camp NPC's idle animation, or null (used by the debug commands).</summary>
        public static NpcLife Of(QuestNpc npc)
        {
            return npc != null ? npc.GetComponent<NpcLife>() : null;
        }

        /// <summary>Manager tick.</summary>
        public static void Tick()
        {
            // Before Bind has run, Alive is null and the behaviours count as on.
            bool on = Alive == null || Alive.Value;
            Player p = Player.m_localPlayer;
            if (!on || p == null)
            {
                if (_wasOn)
                    for (int i = 0; i < All.Count; i++) All[i].ResetToPost();
                _wasOn = false;
                return;
            }
            _wasOn = true;
            float now = Time.time;
            if (All.Count == 0) return;

            if (now >= _nextScan)
            {
                // The scan runs twice per second. It covers range, activity and dialog state for
                // all NPCs at once.
                _nextScan = now + 0.5f;
                Vector3 pp = p.transform.position;
                for (int i = 0; i < All.Count; i++)
                {
                    NpcLife n = All[i];
                    // Only ready NPCs are active. The debug Force calls keep one active past the
                    // 40 m range until _forceActiveUntil.
                    n._active = n._ready
                        && (Utils.DistanceXZ(pp, n.transform.position) <= ActiveRange || now < n._forceActiveUntil);
                    // An NPC leaving range snaps back to its post, so it is never left mid-walk
                    // off its post.
                    if (!n._active && n._offsetDirty) n.ResetToPost();
                }
                _dialogOpen = AnyDialogOpen();
                // With no dialog open, the talk target is dropped and Talking ends.
                if (!_dialogOpen) _talkingTo = null;
            }

            float dt = Time.deltaTime;
            for (int i = 0; i < All.Count; i++)
            {
                NpcLife n = All[i];
                // TryInit is retried every frame until the model parts exist.
                if (!n._ready) n.TryInit();
                else if (n._active) n.Step(now, dt, p);
            }
        }

        private static bool AnyDialogOpen()
        {
            return QuestDialog.IsOpen || VendorDialog.IsOpen || TrainerDialog.IsOpen
                || ClassTrainerDialog.IsOpen
                || FlightDialog.IsOpen || ValheimMMO.Bank.BankClient.IsOpen
                || ValheimMMO.Guilds.GuildBankClient.IsOpen
                || MailPanel.IsOpen || AuctionPanel.IsOpen || TransmogPanel.IsOpen
                || HonorVendorDialog.IsOpen || BattlegroundPanel.IsOpen
                || RidingTrainerDialog.IsOpen || HarbourMasterDialog.IsOpen
                || MiniGamesPanel.IsOpen || MentorVendorDialog.IsOpen;
        }

        private void TryInit()
        {
            if (Info == null || !Info.PlayerModel || Info.Animator == null || Info.Visual == null || Info.Def == null)
                return;
            _def = Info.Def;
            _anim = Info.Animator;
            _visual = Info.Visual.transform;
            _cap = GetComponent<CapsuleCollider>();
            _marker = transform.Find("QuestMarker");
            _ik = _anim.GetComponent<NpcAnimEvents>();

            // Zero marks the masks as not yet built; they are shared by every NPC.
            if (_blockMask == 0)
            {
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                _groundMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                _wanderMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            }

            // Seeding from the id, or else the name, gives each NPC the same random sequence every
            // time. Masking the top bit keeps the seed non-negative: 0x80000005 becomes 5.
            uint seed = NpcOutfits.Hash(_def.id ?? _def.name);
            _rng = new System.Random((int)(seed & 0x7FFFFFFF));

            // Which of the candidate poses this model actually has, as trigger hashes.
            List<string> have = new List<string>();
            List<int> trig = new List<int>();
            bool hasSpeed = false;
            foreach (AnimatorControllerParameter p in _anim.parameters)
                if (p.name == "forward_speed") hasSpeed = true;
            // Zero means the controller has no forward_speed; every SetFloat call is then skipped.
            _fwdHash = hasSpeed ? Animator.StringToHash("forward_speed") : 0;
            foreach (AnimatorControllerParameter p in _anim.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == "emote_stop")
                    _stopHash = Animator.StringToHash(p.name);
            foreach (string e in EmotesFor(_def.role))
                foreach (AnimatorControllerParameter p in _anim.parameters)
                    if (p.type == AnimatorControllerParameterType.Trigger && p.name == "emote_" + e)
                    {
                        have.Add(e);
                        trig.Add(Animator.StringToHash(p.name));
                        break;
                    }
            _emoteNames = have.ToArray();
            _emotes = trig.ToArray();

            _radius = DefaultRadius(_def);
            _homeYaw = _yaw = transform.eulerAngles.y;
            float now = Time.time;
            _nextEmote = now + Rand(15f, 40f);
            _nextWander = now + Rand(6f, 20f);
            _nextFidget = now + Rand(4f, 10f);
            _nextGlance = now + Rand(6f, 15f);
            // A random phase in the first 0.25 s spreads the NPCs' think ticks over different
            // frames.
            _nextThink = now + (float)_rng.NextDouble() * ThinkInterval; // spread the think across NPCs
            _ready = true;
        }

        /// <summary>Default wander radius for a role: quest-giver types drift ~2.5m, support NPCs ~2m, everyone else stands still.</summary>
        public static float DefaultRadius(NpcDef d)
        {
            // A def wander of 0 or more wins over the role default; 0 means stand still.
            if (d.wander >= 0f) return d.wander;
            switch (d.role)
            {
                case "quest":
                case "dailies":
                    return 2.5f;
                case "trainer":
                case "harbour":
                case "classtrainer":
                case "battlemaster":
                case "flight":
                case "riding":
                    return 2f;
                default:
                    return 0f;
            }
        }

        private static string[] EmotesFor(string role)
        {
            switch (role)
            {
                case "trainer":
                case "classtrainer":
                case "battlemaster":
                case "honor":
                case "dualspec":
                    return EmotesTrainer;
                case "vendor":
                    return EmotesVendor;
                case "harbour":
                case "flight":
                case "riding":
                    return EmotesTravel;
                case "mailbox":
                case "guildsteward":
                case "transmog":
                case "banker":
                case "auctioneer":
                case "noticeboard":
                case "repeatables":
                    return EmotesDesk;
                case "games":
                    return EmotesGames;
                default:
                    return EmotesQuest;
            }
        }

        private static string[] GreetPool(string role)
        {
            switch (role)
            {
                case "quest":
                case "dailies":
                    return GreetQuest;
                case "vendor":
                    return GreetVendor;
                case "trainer":
                case "riding":
                case "classtrainer":
                case "battlemaster":
                case "dualspec":
                    return GreetTrainer;
                case "flight":
                    return GreetFlight;
                case "ferry":
                    return GreetFerry;
                case "harbour":
                    return GreetHarbour;
                case "mailbox":
                case "banker":
                case "guildsteward":
                case "auctioneer":
                case "noticeboard":
                    return GreetBank;
                default:
                    return GreetOther;
            }
        }

        /// <summary>
        /// Uniform in [a, b), drawn from the per-NPC seeded generator.
        /// </summary>
        private float Rand(float a, float b) { return a + (float)_rng.NextDouble() * (b - a); }

        private void Step(float now, float dt, Player p)
        {
            _talking = _dialogOpen && _talkingTo == this;

            if (now >= _nextThink)
            {
                _nextThink = now + ThinkInterval;
                Think(now, p);
            }

            // ---- movement along the chord, terrain-tracked (wander only) -------
            bool walked = false;
            if (!_talking && (_mode == Mode.ToTarget || _mode == Mode.Back))
            {
                // Heading back targets the post, the root position the visual is offset from.
                Vector3 destXZ = _mode == Mode.Back ? transform.position : _target;
                Vector3 vp = _visual.position;
                Vector3 d = destXZ - vp;
                d.y = 0f;
                float dist = d.magnitude;
                // Within 8 cm of the destination counts as arrived.
                if (dist < 0.08f)
                {
                    Arrive(now);
                }
                else
                {
                    float want = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    _yaw = Mathf.MoveTowardsAngle(_yaw, want, 220f * dt);
                    // Walking starts only once the heading is within 50°. At 220°/s, a 180° turn
                    // first takes about 0.6 s on the spot.
                    if (Mathf.Abs(Mathf.DeltaAngle(_yaw, want)) < 50f)
                    {
                        walked = true;
                        float step = Mathf.Min(WalkSpeed * dt, dist);
                        // The horizontal length of the whole leg from _from; the 0.01 floor avoids
                        // dividing by zero. Example: a 2 m leg at 1.1 m/s and 0.02 s per frame
                        // adds 0.011 to _walkT.
                        float startXZ = Mathf.Max(0.01f, Mathf.Sqrt(
                            (_from.x - destXZ.x) * (_from.x - destXZ.x)
                          + (_from.z - destXZ.z) * (_from.z - destXZ.z)));
                        _walkT = Mathf.Clamp01(_walkT + step / startXZ);
                        Vector3 np = vp + d / dist * step;
                        np.y = Mathf.Lerp(_from.y, destXZ.y, _walkT); // chord height = straight walk uphill/down
                        _visual.position = np;
                        _offsetDirty = true;
                        FollowCollider();
                    }
                    // else the body turns on the spot first
                }
            }

            if (!walked) PoseIdle(now, dt, p);

            // ---- locomotion weight the controller blends legs from -------------
            float target = walked ? WalkSpeed : 0f;
            // Speed eases at 3 per second, so 1.1 to 0 takes about 0.37 s. Below 0.001 the
            // animator is no longer written every frame.
            if (walked || _speed > 0.001f)
            {
                _speed = Mathf.MoveTowards(_speed, target, 3f * dt);
                if (_fwdHash != 0) _anim.SetFloat(_fwdHash, _speed);
            }

            // ---- look at the player --------------------------------------------
            bool wantLook = !walked && (_sees || now < _glanceUntil);
            _lookW = Mathf.MoveTowards(_lookW, wantLook ? 1f : 0f, 2f * dt);
            if (_ik != null)
            {
                _ik.LookWeight = _lookW;
                if (wantLook) _ik.LookAt = _lookPos;
            }

            _visual.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        // Idle body yaw: face the player while seen or talking (limited to a twist
        // around the home yaw while resting at the post); otherwise fidget around
        // the home yaw when resting.
        private void PoseIdle(float now, float dt, Player p)
        {
            // Resting means within 0.2 m of the post (0.04 = 0.2²).
            bool resting = _off.sqrMagnitude < 0.04f;
            float goal;
            if (_sees || _talking)
            {
                Vector3 toP = p.transform.position - _visual.position;
                toP.y = 0f;
                // With the player within 0.1 m horizontally, the current yaw is kept rather than
                // an unstable angle.
                float face = toP.sqrMagnitude > 0.01f ? Mathf.Atan2(toP.x, toP.z) * Mathf.Rad2Deg : _yaw;
                // Example: home yaw 0 and player at 120° while resting gives a goal of 70°.
                // Talking or standing away from the post faces the player fully.
                goal = _talking || !resting
                    ? face
                    : _homeYaw + Mathf.Clamp(Mathf.DeltaAngle(_homeYaw, face), -MaxHeadTurn, MaxHeadTurn);
            }
            else
            {
                if (now >= _nextFidget)
                {
                    _nextFidget = now + Rand(5f, 12f);
                    _fidget = Rand(-25f, 25f);
                }
                // Away from the post and not seeing the player, the body keeps its current yaw.
                goal = resting ? _homeYaw + _fidget : _yaw;
            }
            _yaw = Mathf.MoveTowardsAngle(_yaw, goal, 100f * dt);
        }

        private void Think(float now, Player p)
        {
            // The stop trigger goes out on the first think tick after the 4 s pose window.
            if (_emoteStopDue && now >= _emoteUntil) StopEmote();

            Vector3 vp = _visual.position;
            Vector3 eye = vp + Vector3.up * 1.7f;
            float d = Utils.DistanceXZ(p.transform.position, vp);

            _sees = false;
            if (d <= LookRange && !p.IsDead())
            {
                Vector3 ep = p.GetEyePoint();
                // A player more than 4 m above or below the NPC is not seen.
                if (Mathf.Abs(ep.y - vp.y) < 4f)
                {
                    _sees = !Physics.Linecast(eye, ep, _blockMask);
                    if (_sees) _lookPos = ep;
                }
            }

            // Greet once per approach: step away past 8m before it may fire again.
            if (d > 8f) _inGreet = false;
            else if (_sees && d <= GreetRange && !_inGreet)
            {
                _inGreet = true;
                // _inGreet is already set, so a greeting held back here is not retried until the
                // player leaves 8 m. The 2.5 s gap across all NPCs stops a group greeting at once.
                if (!_talking && !_dialogOpen && now - _lastGreet > 90f && now >= _nextGreetAny)
                    Greet(now);
            }

            // Casual glances around when the player is not in sight.
            if (!_sees && now >= _nextGlance && now >= _glanceUntil && _mode == Mode.Idle)
            {
                _nextGlance = now + Rand(8f, 20f);
                _glanceUntil = now + Rand(1.5f, 3f);
                // The glance point is 5 m out, within 70° either side of the body, and 1.2 to 1.8
                // m up.
                _lookPos = vp + Quaternion.Euler(0f, _yaw + Rand(-70f, 70f), 0f) * Vector3.forward * 5f
                    + Vector3.up * Rand(1.2f, 1.8f);
            }

            // No emotes while walking or talking. The next roll is scheduled even when the model
            // has no emotes.
            if (_mode != Mode.ToTarget && _mode != Mode.Back && !_talking
                && now >= _nextEmote && now >= _emoteUntil)
            {
                _nextEmote = now + Rand(15f, 40f);
                if (_emoteNames.Length > 0)
                    PlayEmote(_emoteNames[_rng.Next(_emoteNames.Length)], now);
            }

            // A radius of 0.3 m or less counts as standing still; any walk or pause under way is
            // turned back.
            if (Radius > 0.3f)
            {
                // A seen player within 3.5 m keeps the NPC from setting off.
                bool crowded = _sees && d < 3.5f;
                if (_mode == Mode.Idle && !_talking && !crowded
                    && now >= _nextWander && now >= _emoteUntil)
                {
                    StartWander(now);
                    // Returning skips the pause check on the tick a wander starts.
                    return;
                }
                if (_mode == Mode.Pause && now >= _pauseUntil && !_talking) GoBack();
            }
            else if (_mode != Mode.Idle && !_talking) GoBack();
        }

        private void GoBack()
        {
            _mode = Mode.Back;
            // Each leg back starts from where the visual stands now, so its height is interpolated
            // from there to the post.
            _from = _visual.position;
            _walkT = 0f;
        }

        private void PlayEmote(string name, float now)
        {
            for (int i = 0; i < _emoteNames.Length; i++)
                if (_emoteNames[i] == name)
                {
                    StartEmote(_emotes[i], now);
                    _lastEmote = name;
                    EmoteCount++;
                    return;
                }
        }

        // Clear any pending stop, fire the pose, and schedule a stop once it has played.
        private void StartEmote(int trigger, float now)
        {
            // Clearing a pending stop keeps a stale stop trigger from cutting the new pose short.
            if (_stopHash != 0) _anim.ResetTrigger(_stopHash);
            _anim.SetTrigger(trigger);
            // The 4 s window also holds off new emotes and wanders.
            _emoteUntil = now + 4f;
            _emoteStopDue = _stopHash != 0;
        }

        private void StopEmote()
        {
            _emoteStopDue = false;
            if (_stopHash != 0) _anim.SetTrigger(_stopHash);
        }

        private void Greet(float now)
        {
            _lastGreet = now;
            _nextGreetAny = now + 2.5f;
            Greetings++;
            // "wave" plays only if this model's pool has it; otherwise PlayEmote does nothing.
            if (_mode == Mode.Idle || _mode == Mode.Pause) PlayEmote("wave", now);
            string[] pool = GreetPool(_def.role);
            if (Chat.instance != null)
                Chat.instance.SetNpcText(_visual.gameObject, Vector3.up * 2.3f, 12f, 4f,
                    _def.name, pool[_rng.Next(pool.Length)], false);
        }

        private bool StartWander(float now)
        {
            // Rescheduled even when no point is found, so a failed pick retries after 10 to 25 s.
            _nextWander = now + Rand(10f, 25f);
            float radius = Radius;
            Vector3 target;
            if (radius <= 0.3f || !PickPoint(radius, out target)) return false;
            _from = _visual.position;
            _target = target;
            _walkT = 0f;
            _mode = Mode.ToTarget;
            Wanders++;
            return true;
        }

        private void Arrive(float now)
        {
            if (_mode == Mode.ToTarget)
            {
                _mode = Mode.Pause;
                _pauseUntil = now + Rand(3f, 8f);
            }
            else
            {
                _mode = Mode.Idle;
                // Snaps exactly onto the post to drop the leftover of up to 8 cm.
                _visual.position = transform.position;
                _offsetDirty = false;
                FollowCollider();
                _nextWander = now + Rand(10f, 25f);
            }
            _speed = 0f;
            if (_fwdHash != 0) _anim.SetFloat(_fwdHash, 0f);
        }

        // Short itinerary: ground ray + walkability, building pieces and doors
        // avoided with clearance, and a soft cap on NPCs packing together.
        private bool PickPoint(float radius, out Vector3 pt)
        {
            pt = default(Vector3);
            Vector3 c = transform.position;
            Vector3 start = _visual.position;
            Vector3 up = Vector3.up;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                float a = Rand(0f, Mathf.PI * 2f);
                // The square root of a uniform [0.25, 1] spreads points evenly by area between
                // half and full radius. Radius 2 gives 1 to 2 m.
                float r = Mathf.Sqrt(Rand(0.25f, 1f)) * radius; // stay off the pivot
                Vector3 cand = new Vector3(c.x + Mathf.Cos(a) * r, c.y, c.z + Mathf.Sin(a) * r);
                // The ray runs from 2 m above down 4 m, so ground within 2 m of the post height is
                // found.
                if (!Physics.Raycast(cand + up * 2f, Vector3.down, out RaycastHit hit, 4f, _groundMask)) continue;
                cand.y = hit.point.y;
                // A spot more than 0.5 m above or below the post is rejected.
                if (Mathf.Abs(cand.y - c.y) > 0.5f) continue;
                if (cand.y < 30.5f) continue; // at or below water level
                // Room for the body at the spot, and a clear straight walk to it.
                if (Physics.CheckCapsule(cand + up * 0.5f, cand + up * 1.5f, 0.4f, _wanderMask)) continue;
                if (Physics.Linecast(start + up * 0.6f, cand + up * 0.6f, _wanderMask)) continue;
                // Never near a doorway.
                if (NearDoor(cand)) continue;
                bool packed = false;
                for (int j = 0; j < All.Count; j++)
                {
                    NpcLife o = All[j];
                    if (o == this || !o._ready) continue;
                    // A spot within 1.5 m of another ready NPC's body counts as packed.
                    if ((o._visual.position - cand).sqrMagnitude < 1.5f * 1.5f) { packed = true; break; }
                }
                if (packed) continue;
                pt = cand;
                return true;
            }
            return false;
        }

        private static bool NearDoor(Vector3 c)
        {
            // Any collider within 2.2 m belonging to a Door, on itself or a parent, rules the spot
            // out.
            int n = Physics.OverlapSphereNonAlloc(c, 2.2f, Buffer, _wanderMask);
            for (int i = 0; i < n; i++)
                if (Buffer[i] != null && Buffer[i].GetComponentInParent<Door>() != null) return true;
            return false;
        }

        // Carry the placement collider and the quest marker with the visual and
        // remember the offset from the post.
        private void FollowCollider()
        {
            Vector3 vp = _visual.position;
            _off = vp - transform.position;
            // Local space keeps the offset right under a rotated root. The collider centre sits at
            // 0.95 m and the marker at 2.6 m.
            Vector3 local = transform.InverseTransformPoint(vp);
            if (_cap != null) _cap.center = new Vector3(local.x, 0.95f, local.z);
            if (_marker != null) _marker.localPosition = new Vector3(local.x, 2.6f, local.z);
        }

        /// <summary>Settle the NPC back at its post, facing home (used when switched off or deactivating).</summary>
        private void ResetToPost()
        {
            if (!_ready) return;
            _mode = Mode.Idle;
            _off = Vector3.zero;
            _offsetDirty = false;
            _visual.position = transform.position;
            _yaw = _homeYaw;
            _visual.rotation = Quaternion.Euler(0f, _yaw, 0f);
            _speed = 0f;
            _lookW = 0f;
            if (_ik != null) _ik.LookWeight = 0f;
            if (_fwdHash != 0) _anim.SetFloat(_fwdHash, 0f);
            if (_cap != null) _cap.center = new Vector3(0f, 0.95f, 0f);
            if (_marker != null) _marker.localPosition = new Vector3(0f, 2.6f, 0f);
        }

        /// <summary>Debug: fire an emote trigger NOW (name without emote_) and keep
        /// this NPC active for a while so there is something to see.</summary>
        public bool ForceEmote(string name)
        {
            if (!_ready) return false;
            // Keeps this NPC active for 8 s, even out of range.
            _forceActiveUntil = Time.time + 8f;
            _active = true;
            int before = EmoteCount;
            PlayEmote(name, Time.time);
            if (EmoteCount > before) return true;
            // Not on this model's curated list: fire it directly if the controller has it.
            foreach (AnimatorControllerParameter p in _anim.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == "emote_" + name)
                {
                    StartEmote(Animator.StringToHash(p.name), Time.time);
                    _lastEmote = name;
                    EmoteCount++;
                    return true;
                }
            return false;
        }

        /// <summary>Debug: force a wander now. A negative radius keeps the current one.</summary>
        public bool ForceWander(float radius)
        {
            if (!_ready) return false;
            if (radius >= 0f) _radiusOverride = radius;
            _forceActiveUntil = Time.time + ActiveRange;
            _active = true;
            // The radius override stays set even when a walk already under way makes this return
            // false.
            if (_mode != Mode.Idle) return false;
            return StartWander(Time.time);
        }

        /// <summary>Distance (m) from the local player within which the NPC's behaviours run.</summary>
        public const float ActiveRange = 40f;
        /// <summary>Distance (m) within which a seen player is greeted.</summary>
        public const float GreetRange = 5f;
        /// <summary>Distance (m) within which the local player can be seen and looked at.</summary>
        public const float LookRange = 6f;
        private const float WalkSpeed = 1.1f;
        private const float ThinkInterval = 0.25f;
        /// <summary>Widest twist off the home yaw the body makes to face the player while resting at its post (deg).</summary>
        private const float MaxHeadTurn = 70f;
    }
}
