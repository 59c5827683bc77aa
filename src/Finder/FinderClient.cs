using System.Linq;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Party;
using ValheimMMO.Raids;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Finder {

    /// <summary>Client end of the finder. The server is the only authority over queues,
    /// rolls and summons; this side carries the player's request and shows what comes back.</summary>
    [HarmonyPatch]
    public static class FinderClient
    {
        public static FinderStatus Status = new FinderStatus();
        public static float StatusAt = -100f;
        public static FinderInfo Info;
        public static float InfoAt = -100f;
        public static readonly System.Collections.Generic.List<string> Notices = new System.Collections.Generic.List<string>();
        public static FinderForm LastForm;
        public static int FormsApplied, Summoned;
        public static string LastSummon = "", LastNotice = "";
        public static string CastId = "";
        public static float CastEnds;
        private static float _nextAlert;
        private static float _lastHealth = -1f, _formAt;
        private static FinderForm _pendingForm;
        private static string _lastCastId = "";
        private static ZRoutedRpc _registeredOn;
        // The summon is a channel, not just a door: you stand still for a few seconds and
        // anywhere taking damage breaks it. A raid is hours of commitment, so the walk to
        // it starts with one. Sources that cannot be stopped (a fall, fire) break it too,
        // since losing health is losing health however it happened.
        public static bool Queued { get { return Status.queues.Count > 0; } }
        public static FinderQueueView Queue0
        {
            get { return Status.queues.FirstOrDefault(); }
        }
        public static bool Casting { get { return !string.IsNullOrEmpty(CastId); } }
        public static float CastLeft { get { return Casting ? Mathf.Max(0f, CastEnds - Time.time) : 0f; } }

        public static float ReadyLeft
        {
            get
            {
                // Counts down locally from the server's value. For example, left 30 received 12 s
                // ago gives 18.
                return Status.ready == null ? 0f : Mathf.Max(0f, Status.ready.left - (Time.time - StatusAt));
            }
        }
        public static float PenaltyLeft
        {
            get
            {
                return Mathf.Max(0f, Status.penalty - (Time.time - StatusAt));
            }
        }
        private static System.Nullable<Vector3> _goTo;
        private static Quaternion _goRot;
        private static bool _goDistant;
        private static float _goUntil;

        /// <summary>Called from the local player's update. The summon lands where the client
        /// actually is, so raid content is reached by a teleport, not by a portal coordinate.</summary>
        public static void Tick()
        {
            // A new ZRoutedRpc forgets its handlers, so the reply handler is registered once per
            // instance. Without this, server replies would never arrive after a reconnect.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_FinderMsg", RPC_Msg);
            }
            Player me = Player.m_localPlayer;
            // A new world on the same client gives a new ZNet, and so new queues, summons and states.
            if (me == null || ZNet.instance == null)
            {
                // A missing player alone, during loading or respawn, keeps the finder state. Only
                // losing ZNet resets it.
                if (ZNet.instance == null)
                {
                    Status = new FinderStatus();
                    Info = null;
                    CastId = "";
                    _pendingForm = null;
                    _goTo = null;
                }
                return;
            }
            // The teleport is retried each tick until the player accepts it or 20 s have passed.
            // No attempt is made while a teleport is already under way.
            if (_goTo.HasValue && !me.IsTeleporting())
            {
                if (me.TeleportTo(_goTo.Value, _goRot, _goDistant) || Time.time > _goUntil)
                    _goTo = null;
            }
            if (_pendingForm != null && Time.time >= _formAt)
            {
                ApplyForm(_pendingForm, me);
                _pendingForm = null;
            }
            if (Status.ready != null && !Status.ready.answered && ReadyLeft > 0f && Time.time >= _nextAlert)
            {
                _nextAlert = Time.time + 4f;
                Alert();
            }
            TickCast(me);
        }

        private static void TickCast(Player me)
        {
            float hp = me.GetHealth();
            // The 0.5 threshold ignores tiny float drift, so 100 to 99.6 is not a hit but 100 to
            // 99.4 is. Health is sampled every tick even when no cast is running, so damage taken
            // before a cast starts never counts against it.
            bool hit = _lastHealth >= 0f && hp < _lastHealth - 0.5f;
            _lastHealth = hp;
            FinderSummonView live = Status.summon;
            if (!Casting)
            {
                // Only summons the server has actually sent count: a stale remembered one
                // from a previous trip must not start a walk.
                if (live != null && live.id != _lastCastId && !me.IsDead() && !DeathSystem.IsSpirit(me))
                    StartCast(live);
                return;
            }
            // If the server dropped or replaced the summon, stop quietly. No cancel is sent, since
            // there is nothing left to cancel.
            if (live == null || live.id != CastId) { CastId = ""; return; }
            if (me.IsDead() || DeathSystem.IsSpirit(me)) { CancelCast("The summon was broken."); return; }
            if (hit)
            {
                CancelCast("Taking damage broke the summon. Use the finder window to try again.");
                return;
            }
            if (Time.time >= CastEnds)
            {
                // Cleared before the request, so the next tick cannot send summon_go a second
                // time.
                CastId = "";
                Request("summon_go", null);
            }
        }

        private static void StartCast(FinderSummonView s)
        {
            _lastCastId = s.id;
            CastId = s.id;
            // The server's cast time has a 0.5 s floor. For example, cast 0 waits 0.5 s and cast 8
            // waits 8 s. Being near always waits 0.5 s.
            CastEnds = Time.time + (s.near ? 0.5f : Mathf.Max(0.5f, s.cast));
            Note(s.near ? s.name + ": you are at the entrance already." :
                string.Format("Summoning you to {0}: {1:0} seconds. Taking damage breaks it.", s.name, s.cast),
                "#c8a0ff");
        }

        public static void CancelCast(string why = null)
        {
            if (!Casting) return;
            // Cleared first, so a repeated cancel sends summon_cancel only once.
            CastId = "";
            Request("summon_cancel", null);
            if (!string.IsNullOrEmpty(why)) Note(why, "#ffd75e");
        }

        public static void Summon()
        {
            _lastCastId = "";    // going again later means starting the walk again
            Request("status", null);
        }

        /// <summary>Every request carries who is asking, so you can queue from anywhere in the
        /// world, interior or not - the server never has to ask a client who it is.</summary>
        public static void Request(string op, System.Action<FinderRequest> fill = null)
        {
            Player me = Player.m_localPlayer;
            // Without a player or an RPC instance the request is dropped and not queued.
            if (me == null || ZRoutedRpc.instance == null) return;
            var r = new FinderRequest
            {
                name = me.GetPlayerName(),
                level = ProgressionData.Get(me).Level,
                cls = ProgressionData.Get(me).ClassId ?? "",
                leader = PartyManager.Members.FirstOrDefault(m => m.PeerId == PartyManager.LeaderPeer && !m.Simulated)?.Name
                         ?? me.GetPlayerName(),
                roster = PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).ToList()
            };
            if (fill != null) fill(r);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_FinderReq", op, FinderNet.Json(r));
        }

        public static void Queue(string content, int size, int tier, int roles, bool party)
        {
            Request("queue", r => { r.content = content; r.size = size; r.tier = tier;
                                    r.roles = roles; r.party = party; });
        }
        public static void Accept() { Request("accept", null); }
        public static void Decline() { Request("decline", null); }
        public static void Leave() { Request("leave", null); }

        /// <summary>A quiet look at the queues, for the panel while it is open. Not a poll
        /// for standing around: the server pushes a status whenever anything really changes.</summary>
        public static void AskInfo(bool force = false)
        {
            // At most one info request every 3 s unless forced. _nextInfo holds the time of the
            // last request.
            if (!force && Time.time - _nextInfo < 3f) return;
            _nextInfo = Time.time;
            Request("info", null);
            Request("status", null);
        }
        private static float _nextInfo;

        private static void RPC_Msg(long sender, string kind, string json)
        {
            Player me = Player.m_localPlayer;
            switch (kind)
            {
                case "status":
                    bool wasReady = Status.ready != null;
                    Status = FinderNet.Read<FinderStatus>(json);
                    // StatusAt is the base for the ReadyLeft and PenaltyLeft countdowns.
                    StatusAt = Time.time;
                    // The immediate alert happens only when a ready check first appears. Tick then
                    // repeats it every 4 s while it is unanswered.
                    if (Status.ready != null && !wasReady) { _nextAlert = Time.time + 4f; Alert(); }
                    break;
                case "info":
                    Info = FinderNet.Read<FinderInfo>(json);
                    InfoAt = Time.time;
                    break;
                case "notice":
                    var n = FinderNet.Read<FinderNotice>(json);
                    Note(n.text, n.color);
                    if (me != null && n.center)
                        me.Message(MessageHud.MessageType.Center, n.text);
                    if (n.sound) Alert();
                    break;
                case "form":
                    LastForm = FinderNet.Read<FinderForm>(json);
                    _pendingForm = LastForm;
                    // The leader applies the form 1.5 s late. Everyone else applies it on the next
                    // tick.
                    _formAt = Time.time + (me != null && me.GetPlayerName() == LastForm.leader ? 1.5f : 0f);
                    break;
                case "summon_ok":
                    GoToEntrance(FinderNet.Read<FinderSummonView>(json));
                    break;
            }
        }

        private static void ApplyForm(FinderForm f, Player me)
        {
            FormsApplied++;
            if (me.GetPlayerName() == f.leader)
            {
                var members = f.members.Select(m => new PartyMember
                {
                    PeerId = m.fake ? 0 : (m.name == f.leader ? PartyManager.MyPeer : m.uid),
                    Name = m.name, ClassId = m.cls, Simulated = m.fake,
                    Group = f.raid ? m.group : 0, Role = (PartyRole)m.role
                }).ToList();
                // A form with fewer than two members leaves the party as it is.
                if (members.Count >= 2)
                {
                    PartyManager.FormFromFinder(members, f.raid);
                    // The mythic pick applies to dungeons only.
                    if (!f.raid) Mythic.SetMyPick(f.tier);
                }
                return;
            }
            // Someone else's form: if a party of theirs changed you out from under your own,
            // follow on. The member delta messages have already handled the usual port cases.
            if (PartyManager.InParty && PartyManager.LeaderPeer != f.leaderUid)
                PartyManager.Leave();
        }

        private static void GoToEntrance(FinderSummonView s)
        {
            Player me = Player.m_localPlayer;
            LastSummon = s.content;
            if (me == null) return;
            var lay = LayoutOf(s.content);
            if (lay == null) return;
            Summoned++;
            Vector3 area = RaidDefs.Entrance(lay);
            // Already there: the walk-in teleport is automatic and fires on entry, so there is
            // nothing to do here and moving would only hide the entrance.
            if (me.transform.position.y < 1000f && Utils.DistanceXZ(me.transform.position, area) < 40f)
            {
                Note("You are at the entrance of " + s.name + ". Walk in together.", "#c8a0ff");
                return;
            }
            // A little up the slope from the doorway, so the summon drops you outside and the
            // walk-in that follows is a real walk rather than an instant cut inside. A raid is
            // built in the sky and every approach is water, so no spot outside has any ground:
            // that case is a one-way trip and waits for the zone to build rather than landing
            // the client on whatever happens to be there.
            Vector3 spot = RaidClient.OutsidePoint(lay);
            bool distant = ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(area);
            if (distant && WorldGenerator.instance != null)
                spot.y = Mathf.Max(spot.y, WorldGenerator.instance.GetHeight(spot.x, spot.z) + 1.5f);
            _goRot = Quaternion.Euler(0f, RaidDefs.Yaw(lay), 0f);
            _goTo = spot;
            _goDistant = distant;
            _goUntil = Time.time + 20f;
            Note("Taken to the entrance of " + s.name + ". Walk in together.", "#c8a0ff");
            me.Message(MessageHud.MessageType.Center, s.name + "\n<size=20>You are at the entrance. Walk in to begin.</size>");
        }

        /// <summary>The layout behind a summon id like "r:raid-plague" or "d:mythic-1".</summary>
        public static VaultLayout LayoutOf(string content)
        {
            // An id needs a two-character prefix plus at least one character. For example, "d:"
            // alone gives null.
            if (string.IsNullOrEmpty(content) || content.Length < 3) return null;
            string id = content.Substring(2);
            if (content.StartsWith("d:"))
                return DungeonBuilt.All.FirstOrDefault(d => d.id == id)?.layout;
            if (content.StartsWith("r:"))
                return RaidDefs.Get(id);
            return null;
        }

        private static void Note(string text, string color)
        {
            if (string.IsNullOrEmpty(text)) return;
            LastNotice = text;
            ClientChat.Show(Notices, color ?? "#ffd75e", "[Finder] " + text);
        }

        private static void Alert()
        {
            // Sound failures are swallowed so an alert can never break the tick or the RPC
            // handler.
            try
            {
                var sfx = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_select")
                          ?? PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button");
                if (sfx != null) Object.Instantiate(sfx);
            }
            catch { }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("finder", "[leave|accept|decline|go|cancel] - the group finder and raid finder window; leave your queue from anywhere", (Terminal.ConsoleEvent)(args =>
            {
                // With no subcommand, or an unknown one, the window opens.
                string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                if (sub == "leave")
                {
                    Leave();
                    args.Context.AddString("Leaving the finder queue...");
                    return;
                }
                if (sub == "accept") { Accept(); return; }
                if (sub == "decline") { Decline(); return; }
                if (sub == "cancel") { CancelCast("Summon cancelled."); return; }
                if (sub == "go") { Summon(); return; }
                FinderPanel.Open(null);
            }));
        }
    }
}
