/*
 * Drives, on the local client, the quest objectives of kinds escort, defend, rescue, deliver, use,
 * track and scout. Player actions and a periodic scan turn into claims sent to the server over
 * routed RPCs, and only the server's answers change progress: credits, run snapshots, notes and
 * NPC lines, each accepted only from the server peer. ClientTick must be called repeatedly. It
 * registers the four handlers on each new ZRoutedRpc instance and walks the unfinished objectives
 * every 0.25 s, placing local marker objects every 0.5 s and rebuilding the capture list every
 * second. The run snapshots, the claim resend times, the markers and the single camp watch are
 * shared static state, which Status and Pins also read to build HUD text and map pins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Humans;
using ValheimMMO.Party;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Quests
{
    /// <summary>
    /// Everything the running quests ask of one player, on his client: the runs' own
    /// NPCs (escorts, defenders, captives), work points (deliveries, used objects,
    /// trails, camp watches) and the named capture. Claims are only claims: the server
    /// checks them and answers with credits.
    /// </summary>
    public static class QuestRunClient
    {
        /// <summary>
        /// The routed-RPC instance the handlers were last registered on; ClientTick compares by
        /// reference, so a new instance gets its own registration.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time before which ClientTick does nothing; it is moved 0.25 s ahead on each pass.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Time.time of the next marker pass, which runs every 0.5 s.
        /// </summary>
        private static float _nextMarks;
        /// <summary>
        /// Time.time of the next capture-list rebuild, which runs every 1 s.
        /// </summary>
        private static float _nextCaptures;
        /// <summary>
        /// The latest run snapshot from the server, keyed "questId#index"; entries are replaced
        /// whole and StateOf hides the stale ones.
        /// </summary>
        private static readonly Dictionary<string, RunState> States = new Dictionary<string, RunState>();
        /// <summary>
        /// Time.time of the last claim sent for each key "kind:questId#index/step", used by Claim
        /// to drop repeats within 3 s.
        /// </summary>
        private static readonly Dictionary<string, float> Sent = new Dictionary<string, float>();

        // ----- markers at the work points -----

        private static readonly Dictionary<string, GameObject> Marks = new Dictionary<string, GameObject>();
        /// <summary>
        /// New marks spawn only within 90 m, but an existing one survives up to 130 m, so a player
        /// hovering near 90 m does not make it appear and vanish each pass.
        /// </summary>
        public const float MarkRange = 90f;
        public const float MarkHide = 130f;   // an existing mark stays until this far

        // ----- what the named-capture item does for you -----

        /// <summary>Refreshed once a second: the capture objectives of the active quests.</summary>
        private static readonly List<KeyValuePair<QuestDef, int>> Captures = new List<KeyValuePair<QuestDef, int>>();
        /// <summary>
        /// Horizontal metres within which a trail point is claimed; the final point of a trail
        /// allows 8 m more, so 14 m.
        /// </summary>
        public const float TrackReach = 6f;
        /// <summary>
        /// A watch starts within 4 m of a point but only breaks beyond 5.5 m, giving 1.5 m of slack
        /// while standing there.
        /// </summary>
        public const float WatchReach = 4f;
        /// <summary>
        /// Horizontal metres from a place delivery's spot within which the delivery is claimed.
        /// </summary>
        public const float PlaceReach = 5f;
        /// <summary>
        /// Key "questId#index" of the one camp watch in progress, or null; only one watch can run
        /// at a time.
        /// </summary>
        private static string _watchKey;
        /// <summary>
        /// Index of the vantage point being watched in the objective's point list.
        /// </summary>
        private static int _watchStep;
        /// <summary>
        /// Time.time when the current watch started; the dwell is measured from here.
        /// </summary>
        private static float _watchSince;
        /// <summary>
        /// Counts positive credits that QuestManager.Credit accepted.
        /// </summary>
        public static int CreditsTaken;
        /// <summary>
        /// Counts claims that passed the resend throttle and were sent.
        /// </summary>
        public static int Claims;

        /// <summary>
        /// All stored snapshots, including stale ones that StateOf would hide.
        /// </summary>
        public static IEnumerable<RunState> Runs { get { return States.Values; } }
        /// <summary>
        /// Counts only live marker objects, skipping destroyed entries.
        /// </summary>
        public static int MarkCount { get { return Marks.Values.Count(m => m != null); } }

        /// <summary>
        /// ClientTick and Pins skip any objective outside these seven types; the tick has cases for
        /// deliver, track, scout and use only.
        /// </summary>
        public static bool Handles(ObjectiveDef obj)
        {
            return obj != null && (obj.type == "escort" || obj.type == "defend" || obj.type == "rescue"
                || obj.type == "deliver" || obj.type == "use" || obj.type == "track" || obj.type == "scout");
        }

        /// <summary>
        /// Returns null for a null quest, an unknown key or a snapshot older than 4 s (8 s once
        /// ended), so a silent server reads as no run.
        /// </summary>
        public static RunState StateOf(QuestDef q, int index)
        {
            RunState s;
            return q != null && States.TryGetValue(q.id + "#" + index, out s) && s.Fresh ? s : null;
        }

        /// <summary>The other real members of my party, sent along with each start and claim.</summary>
        private static void WritePeers(ZPackage pkg)
        {
            // The list excludes simulated members and this player's own peer id.
            var mine = PartyManager.MyPeer;
            var peers = PartyManager.Members.Where(m => !m.Simulated && m.PeerId != mine)
                                            .Select(m => m.PeerId).ToList();
            // Layout is the count followed by each id; Start and Claim both append it last in
            // their packages.
            pkg.Write(peers.Count);
            foreach (var id in peers) pkg.Write(id);
        }

        /// <summary>
        /// Sends only the quest id, the objective index and the party peers; nothing local changes
        /// here.
        /// </summary>
        public static void Start(Player p, QuestDef q, int index)
        {
            if (p == null || q == null || ZRoutedRpc.instance == null) return;
            // A spirit cannot start a run.
            if (DeathSystem.IsSpirit(p)) return;
            var pkg = new ZPackage();
            pkg.Write(q.id);
            pkg.Write(index);
            WritePeers(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_QuestRunStart", pkg);
        }

        /// <summary>
        /// Sends one claim unless the same key went out less than 3 s ago. For example, a "watch"
        /// claim on quest "q1", objective 2, point 0 uses the key "watch:q1#2/0". A repeat 1 s
        /// later is dropped, while one 3 s later goes out. "pickup" claims are never throttled, so
        /// each item given also sends its pickup claim.
        /// </summary>
        private static void Claim(string kind, QuestDef q, int index, int step, ZDOID target)
        {
            if (q == null || ZRoutedRpc.instance == null) return;
            var key = kind + ":" + q.id + "#" + index + "/" + step;
            float at;
            if (kind != "pickup" && Sent.TryGetValue(key, out at) && Time.time - at < 3f) return;
            // Once more than 200 keys are held the whole table is emptied, which also resets the
            // throttle for every key.
            if (Sent.Count > 200) Sent.Clear();
            Sent[key] = Time.time;
            Claims++;
            // Field order is kind, quest id, objective index, step, target ZDOID, then the peer
            // list.
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(q.id);
            pkg.Write(index);
            pkg.Write(step);
            pkg.Write(target);
            WritePeers(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_QuestConfirm", pkg);
        }

        /// <summary>One claim, like the scan would make it, without waiting for the resend delay.</summary>
        public static void TestClaim(string kind, QuestDef q, int index, int step, ZDOID target)
        {
            // Forgetting the key makes Claim send even if the same claim went out less than 3 s
            // ago.
            Sent.Remove(kind + ":" + q.id + "#" + index + "/" + step);
            Claim(kind, q, index, step, target);
        }

        /// <summary>The camp watch in progress: its objective, its point and how long it has run.</summary>
        public static object TestWatch()
        {
            // The elapsed seconds are 0 when no watch is going.
            return new { key = _watchKey, step = _watchStep, at = _watchKey != null ? Time.time - _watchSince : 0f };
        }

        private static bool FromServer(long sender)
        {
            // On a dedicated client GetServerPeer gives the peer whose uid is compared below; the
            // null-conditional guards a missing ZNet.
            var srv = ZNet.instance?.GetServerPeer();
            // On the hosting machine only its own server side passes this check. On a client only
            // the server peer's uid passes.
            return ZNet.instance != null && (ZNet.instance.IsServer() ? sender == ZNet.GetUID() : srv != null && sender == srv.m_uid);
        }

        /// <summary>
        /// Applies the server's credit for one objective step; a negative amount withdraws
        /// progress, a positive one adds it.
        /// </summary>
        private static void RPC_Credit(long sender, string questId, int index, int step, int amount)
        {
            if (!FromServer(sender)) return;
            var p = Player.m_localPlayer;
            var q = QuestManager.Get(questId);
            // Drops credits for an unknown quest, an out-of-range objective index or while no
            // local player exists.
            if (p == null || q == null || index < 0 || index >= q.objectives.Count) return;
            var obj = q.objectives[index];
            if (amount < 0)
            {
                // Progress is withdrawn through the same call used for granting; its return value
                // is ignored here.
                QuestManager.Credit(p, q, index, step, amount);
                // A credit taken back: a carried delivery goes with it, and so does the watch.
                if (obj.type == "deliver") QuestItems.Take(p, q.id);
                // Only the watch on this exact objective is cancelled; a watch on another
                // objective continues.
                if (_watchKey == q.id + "#" + index) _watchKey = null;
            }
            else if (QuestManager.Credit(p, q, index, step, amount))
            {
                CreditsTaken++;
                // For objectives with area objects, the credited step's object is removed through
                // QuestObjects.
                if (QuestAreas.HasObjects(obj)) QuestObjects.Remove(q.id, index, step);
                if (obj.type == "use" && !string.IsNullOrEmpty(obj.action))
                    p.Message(MessageHud.MessageType.TopLeft, obj.action + ": done", 0, null);
            }
            // Runs for every credit that passed the checks, granted or not, so the dialog always
            // reflects the new progress.
            UI.QuestDialog.Refresh();
        }

        /// <summary>
        /// Stores a run snapshot from the server; the read order must match the order the sender
        /// wrote the fields in.
        /// </summary>
        private static void RPC_State(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // ReceivedAt stamps local time, which Fresh compares against to age the snapshot.
            var s = new RunState
            {
                Key = pkg.ReadString(), Kind = pkg.ReadString(), Phase = (QuestRuns.Phase)pkg.ReadInt(),
                Npc = pkg.ReadZDOID(), At = pkg.ReadVector3(), Health = pkg.ReadSingle(), Next = pkg.ReadInt(),
                Count = pkg.ReadInt(), Left = pkg.ReadSingle(), Goal = pkg.ReadVector3(), End = pkg.ReadVector3(),
                Won = pkg.ReadBool(), Result = pkg.ReadString(), Away = pkg.ReadSingle(),
                ReceivedAt = Time.time,
            };
            // A newer snapshot for the same run replaces the older one.
            States[s.Key] = s;
        }

        private static void RPC_Note(long sender, string text, bool center)
        {
            if (!FromServer(sender)) return;
            // The flag chooses the centre of the screen over the top-left message area.
            Player.m_localPlayer?.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// The speech bubble needs the NPC's instance loaded on this client; the top-left line is
        /// shown either way.
        /// </summary>
        private static void RPC_Say(long sender, ZDOID npc, string name, string line)
        {
            if (!FromServer(sender)) return;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(npc) : null;
            if (go != null && Chat.instance != null)
                Chat.instance.SetNpcText(go, Vector3.up * 2.4f, 30f, 6f, name, line, false);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, name + ": " + line);
        }

        /// <summary>A quest with items: they are given on accepting, and a delivery's item is claimed as picked up.</summary>
        public static void OnAccepted(Player p, QuestDef q)
        {
            // Gives the quest item for each deliver or use objective whose item is a known
            // quest-item kind. Deliveries also send a pickup claim at step 0, which the throttle
            // never drops.
            for (int i = 0; i < q.objectives.Count; i++)
            {
                var obj = q.objectives[i];
                if (obj.type != "deliver" && obj.type != "use") continue;
                if (QuestItems.IsKind(obj.item) && QuestItems.Give(p, q, obj) && obj.type == "deliver")
                    Claim("pickup", q, i, 0, ZDOID.None);
            }
        }

        /// <summary>Our quest is off: its item goes with it, and so do its runs and its watch.</summary>
        public static void OnRemoved(Player p, QuestDef q)
        {
            QuestItems.Take(p, q.id);
            // The "#" in the prefix keeps quest "a" from matching keys of quest "ab"; ToList
            // copies the keys so removing entries does not disturb the enumeration.
            foreach (var k in States.Keys.Where(k => k.StartsWith(q.id + "#", StringComparison.Ordinal)).ToList())
                States.Remove(k);
            if (_watchKey != null && _watchKey.StartsWith(q.id + "#", StringComparison.Ordinal)) _watchKey = null;
        }

        /// <summary>A lost quest item, given again.</summary>
        public static bool TakeAnother(Player p, QuestDef q, int index)
        {
            // Expects a valid objective index; a failed give returns false and sends nothing.
            var obj = q.objectives[index];
            if (!QuestItems.Give(p, q, obj)) return false;
            if (obj.type == "deliver") Claim("pickup", q, index, 0, ZDOID.None);
            return true;
        }

        /// <summary>The first unfinished deliver/use objective of an active quest whose
        /// item is not carried any more, -1 when there is nothing to give again.</summary>
        public static int MissingItem(Player p, QuestDef q)
        {
            // QuestItems.Has is checked per quest, not per objective, so one carried item counts
            // for every deliver or use objective of that quest.
            if (p == null || q == null || !QuestState.Get(p).Active.ContainsKey(q.id)) return -1;
            for (int i = 0; i < q.objectives.Count; i++)
            {
                var o = q.objectives[i];
                if ((o.type == "deliver" || o.type == "use") && QuestItems.IsKind(o.item)
                    && QuestManager.Progress(p, q, i) < o.count && !QuestItems.Has(p, q.id))
                    return i;
            }
            return -1;
        }

        /// <summary>First startable escort/defend run of an active quest, -1 if none or
        /// if one is already going.</summary>
        public static int Startable(Player p, QuestDef q)
        {
            // Only the first unfinished escort or defend objective is looked at; if its run is
            // live the answer is -1 without checking later ones.
            if (p == null || q == null || !QuestState.Get(p).Active.ContainsKey(q.id)) return -1;
            for (int i = 0; i < q.objectives.Count; i++)
            {
                var o = q.objectives[i];
                if ((o.type == "escort" || o.type == "defend") && QuestManager.Progress(p, q, i) < o.count)
                {
                    var s = StateOf(q, i);
                    // An ended or stale run counts as startable again.
                    if (s == null || s.Phase == QuestRuns.Phase.Ended) return i;
                    return -1;   // one already going
                }
            }
            return -1;
        }

        /// <summary>
        /// Hands in every carried delivery whose unfinished objective names this NPC as target,
        /// across all active quests.
        /// </summary>
        public static void OnTalk(Player p, NpcDef npc)
        {
            foreach (var qid in QuestState.Get(p).Active.Keys.ToList())
            {
                var q = QuestManager.Get(qid);
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    var obj = q.objectives[i];
                    if (obj.type != "deliver" || obj.target != npc.id || QuestManager.Progress(p, q, i) >= obj.count) continue;
                    if (!QuestItems.Has(p, q.id)) continue;
                    // The hand-over line is shown on each talk, but the claim itself is dropped
                    // within 3 s of the previous one.
                    p.Message(MessageHud.MessageType.TopLeft, "You hand over the " + QuestItems.NameOf(obj.item) + ".");
                    Claim("deliver", q, i, 0, ZDOID.None);
                }
            }
        }

        /// <summary>The Use key on a quest object, with the item carried.
        /// The server checks the claim, this only decides what the key means.</summary>
        public static bool UseObject(Player p, QuestDef q, int index, int spot)
        {
            // Without the quest's item the Use key is not claimed here, so other handlers can take
            // it; the spot is sent as the claim's step.
            if (!QuestItems.Has(p, q.id)) return false;
            Claim("use", q, index, spot, ZDOID.None);
            return true;
        }


        public static bool CanFree(Player p, QuestCompanion qc)
        {
            // Only rescue companions of an active quest whose objective is still short of its
            // count can be freed.
            if (p == null || qc?.Quest == null || qc.Def.type != "rescue") return false;
            return QuestState.Get(p).Active.ContainsKey(qc.Quest.id) && QuestManager.Progress(p, qc.Quest, qc.Index) < qc.Def.count;
        }

        /// <summary>Freeing a bound captive. True if this is one, whether or not we were allowed to,
        /// so that nothing else handles the press.</summary>
        public static bool TryFree(Player p, QuestCompanion qc)
        {
            // Unbound or missing companions are not ours to handle; a spirit's press is swallowed
            // with no message.
            if (qc == null || !qc.Bound) return false;
            if (DeathSystem.IsSpirit(p)) return true;
            if (!CanFree(p, qc))
            {
                p.Message(MessageHud.MessageType.Center, "They don't know you. Someone must have sent you to free them.");
                return true;
            }
            var quest = qc.Quest;
            var index = qc.Index;
            // The hold lasts at least 2 s (a hold of 0.5 becomes 2). The lambda captures the quest
            // and index read at press time, so the claim sent after the hold refers to this
            // captive's objective.
            QuestObjects.BeginHold(qc.Def.action ?? "Cut the ropes", Mathf.Max(2f, qc.Def.hold), () => Claim("free", quest, index, 0, ZDOID.None));
            return true;
        }

        /// <summary>The active capture objective that wants this creature taken, -1 if none.</summary>
        private static int CaptureFor(Player p, Character c, out QuestDef quest)
        {
            // Returns the first matching entry in Captures, which ClientTick rebuilds once a
            // second, so a newly accepted capture may take up to a second to be seen.
            quest = null;
            if (p == null || c == null || Captures.Count == 0) return -1;
            var pf = Utils.GetPrefabName(c.gameObject);
            foreach (var kv in Captures)
                if (QuestManager.KillMatches(kv.Key.objectives[kv.Value].target ?? "", pf, c.m_name)) { quest = kv.Key; return kv.Value; }
            return -1;
        }

        /// <summary>The take action itself: Use on a weakened named creature. True if an active quest wants
        /// this one at all, so that nothing else handles the key.</summary>
        public static bool TryCapture(Player p, Character c)
        {
            // Checks run in order: not wanted or already dead lets the key fall through; a spirit,
            // a missing item or too much health keeps the key with a message; otherwise the
            // capture is claimed.
            var i = CaptureFor(p, c, out var q);
            if (i < 0 || c.IsDead()) return false;
            var obj = q.objectives[i];
            if (DeathSystem.IsSpirit(p)) return true;
            if (!QuestItems.Has(p, q.id)) { p.Message(MessageHud.MessageType.Center, "You need the " + QuestItems.NameOf(obj.item) + " (" + QuestManager.NpcName(q.npc) + " gives it out)"); return true; }
            // The 0.01 margin absorbs rounding. With capture 0.25, a creature at 25.5% health can
            // be taken, while one at 27% is refused with "below 25%".
            if (c.GetHealthPercentage() > obj.capture + 0.01f)
            {
                p.Message(MessageHud.MessageType.Center, string.Format("Weaken it first: below {0}% health", Mathf.RoundToInt(obj.capture * 100f)));
                return true;
            }
            p.Message(MessageHud.MessageType.TopLeft, "You throw the " + QuestItems.NameOf(obj.item) + " over it...");
            // The creature's ZDOID goes with the claim as its target.
            Claim("capture", q, i, 0, c.GetZDOID());
            return true;
        }

        /// <summary>The hover text for a named creature an active quest wants taken.</summary>
        public static string CaptureHint(Character c)
        {
            // Returns null when no active quest wants this creature; it uses the same 0.01 health
            // margin as TryCapture.
            var i = CaptureFor(Player.m_localPlayer, c, out var q);
            if (i < 0) return null;
            var obj = q.objectives[i];
            return c.GetHealthPercentage() <= obj.capture + 0.01f ? "[<color=yellow><b>$KEY_Use</b></color>] " + (obj.action ?? "Bind it") : string.Format("<color=#9d9d9d>{0}: weaken it below {1}%</color>", obj.label, Mathf.RoundToInt(obj.capture * 100f));
        }

        /// <summary>
        /// The server's view of one run. As Status reads it, At is the NPC's position and Health a
        /// fraction of full. Left is metres to go or seconds to hold depending on the kind, and
        /// Away is a countdown in seconds, negative when not away. Goal is the hold point, End the
        /// destination, and Won and Result the outcome.
        /// </summary>
        public sealed class RunState
        {
            public string Key, Kind, Result;
            public QuestRuns.Phase Phase;
            public ZDOID Npc;
            public Vector3 At, Goal, End;
            public float Health, Left, Away, ReceivedAt;
            public int Next, Count;
            public bool Won;
            /// <summary>
            /// A live snapshot expires 4 s after it arrives and an ended one after 8 s; an ended
            /// snapshot received at t=100 stays visible until t=108.
            /// </summary>
            public bool Fresh { get { return Time.time - ReceivedAt < (Phase == QuestRuns.Phase.Ended ? 8f : 4f); } }
        }

        /// <summary>
        /// One map pin from Pins. Kind 0 marks an NPC, 1 a destination, hold point, place or camp,
        /// and 2 a trail or watch point.
        /// </summary>
        public sealed class Pin
        {
            public string Key;
            public string Label;
            public Vector3 Pos;
            public int Kind;
        }

        /// <summary>
        /// Called repeatedly; registers handlers, then on a 0.25 s cadence scans the unfinished
        /// objectives of all active quests.
        /// </summary>
        public static void ClientTick()
        {
            if (ZRoutedRpc.instance != null && !ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, int, int, int>("ValheimMMO_QuestCredit", RPC_Credit);
                _registeredOn.Register<ZPackage>("ValheimMMO_QuestRunState", RPC_State);
                _registeredOn.Register<string, bool>("ValheimMMO_QuestNote", RPC_Note);
                _registeredOn.Register<ZDOID, string, string>("ValheimMMO_QuestSay", RPC_Say);
            }
            var p = Player.m_localPlayer;
            // With no player, no network or quest state still loading, markers are removed; runs,
            // throttles and the watch are forgotten only when the network itself is gone.
            if (p == null || ZNet.instance == null || QuestState.Loading)
            {
                if (ZNet.instance == null) { States.Clear(); Sent.Clear(); _watchKey = null; }
                ClearMarks();
                return;
            }
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            var doMarks = Time.time >= _nextMarks;
            if (doMarks) _nextMarks = Time.time + 0.5f;
            var scanCaptures = Time.time >= _nextCaptures;
            // The capture list is cleared and refilled only on these 1 s passes and stays as it
            // was in between.
            if (scanCaptures) { _nextCaptures = Time.time + 1f; Captures.Clear(); }
            // A null set tells the tick helpers not to mark, and SweepMarks does not run, so
            // existing marks stay between marker passes.
            var want = doMarks ? new HashSet<string>() : null;
            var me = p.transform.position;
            var ghost = DeathSystem.IsSpirit(p);
            // Set by the scout branch while a watch is going; compared after the loop to end a
            // watch nobody reported.
            string trackKeep = null;
            foreach (var qid in QuestState.Get(p).Active.Keys.ToList())
            {
                var q = QuestManager.Get(qid);
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    var obj = q.objectives[i];
                    if (!Handles(obj)) continue;
                    int prog = QuestManager.Progress(p, q, i);
                    // Finished objectives are skipped entirely, so a watch on one ends after the
                    // loop.
                    if (prog >= obj.count) continue;
                    switch (obj.type)
                    {
                        case "deliver":
                            TickDeliver(p, q, i, obj, me, ghost, want);
                            break;
                        case "track":
                            TickTrack(q, i, obj, prog, me, ghost, want);
                            break;
                        case "scout":
                            if (TickScout(p, q, i, obj, me, ghost, want)) trackKeep = q.id + "#" + i;
                            break;
                        case "use":
                            // Only use objectives with a capture threshold become capture targets.
                            if (scanCaptures && obj.capture > 0f) Captures.Add(new KeyValuePair<QuestDef, int>(q, i));
                            break;
                    }
                }
            }
            // A watch whose objective did not report it this pass (done, dropped or left) is ended.
            if (_watchKey != null && trackKeep != _watchKey) _watchKey = null;
            // Marks not requested on this marker pass are destroyed.
            if (want != null) SweepMarks(want);
        }

        /// <summary>The carried item spoils after the objective's time. A delivery to a place rather
        /// than an NPC is marked there and claimed once we stand on it.</summary>
        private static void TickDeliver(Player p, QuestDef q, int i, ObjectiveDef obj, Vector3 me, bool spirit, HashSet<string> want)
        {
            // Nothing happens without the quest's item, including the spoil check.
            if (!QuestItems.Has(p, q.id)) return;
            if (obj.time > 0f && ZNet.instance != null)
            {
                var taken = QuestItems.TakenAt(p, q.id);
                // Uses network time. With time 600 and the item taken at 1000, it spoils once
                // network time passes 1600; a TakenAt of 0 or less skips the check.
                if (taken > 0 && ZNet.instance.GetTimeSeconds() - taken > obj.time)
                {
                    QuestItems.Take(p, q.id);
                    p.Message(MessageHud.MessageType.Center, "Too late: the " + QuestItems.NameOf(obj.item) + " is no good now. " + QuestManager.NpcName(q.npc) + " can give you another.");
                    return;
                }
            }
            // Deliveries to an NPC are claimed in OnTalk, not here.
            if (!string.IsNullOrEmpty(obj.target)) return;
            var at = QuestRoutes.Spot(q, i);
            if (at == null) return;
            if (want != null) Mark(want, "place:" + q.id + "#" + i, at.Value, obj.prefab ?? "piece_brazierfloor01", me, true);
            if (!spirit && Utils.DistanceXZ(me, at.Value) < PlaceReach)
            {
                // The line is shown only when the claim below will actually be sent, so it does
                // not repeat every 0.25 s while standing on the spot.
                if (!Sent.ContainsKey("deliver:" + q.id + "#" + i + "/0") || Time.time - Sent["deliver:" + q.id + "#" + i + "/0"] >= 3f)
                    p.Message(MessageHud.MessageType.TopLeft, "You leave the " + QuestItems.NameOf(obj.item) + " here.");
                Claim("deliver", q, i, 0, ZDOID.None);
            }
        }

        /// <summary>The next marks of a trail, and a claim for the next one once we reach it.</summary>
        private static void TickTrack(QuestDef q, int i, ObjectiveDef obj, int progress, Vector3 me, bool spirit, HashSet<string> want)
        {
            // Marks and claims the trail point whose index equals the current progress.
            var spots = QuestRoutes.Trail(q, i);
            if (spots == null || progress >= spots.Count) return;
            // The loop stops before the last point, so the final point never gets a mark. With 5
            // points and progress 3 only point 3 is marked; with progress 4 none is.
            if (want != null)
                for (int j = progress; j < Mathf.Min(spots.Count - 1, progress + 2); j++)
                    Mark(want, "trail:" + q.id + "#" + i + "/" + j, spots[j], obj.prefab ?? "Pickable_Branch|Pickable_Stone", me, false);
            if (spirit) return;
            // The claim carries the point index as its step, so the server can tell which point
            // was reached.
            if (Utils.DistanceXZ(me, spots[progress]) < (progress == spots.Count - 1 ? TrackReach + 8f : TrackReach))
                Claim("track", q, i, progress, ZDOID.None);
        }

        /// <summary>Watch a camp from one of its points for the objective's dwell time, staying
        /// near the point. True while a watch on this objective is going.</summary>
        private static bool TickScout(Player p, QuestDef q, int i, ObjectiveDef obj, Vector3 me, bool spirit, HashSet<string> want)
        {
            // Returns true only while a watch on this objective continues, which keeps it alive in
            // ClientTick.
            var points = QuestRoutes.Vantage(q, i);
            if (points == null) return false;
            var state = QuestState.Get(p);
            var key = q.id + "#" + i;
            // Every unused vantage point gets a glowing mark, whether or not a watch is going.
            if (want != null)
                for (int j = 0; j < points.Count; j++)
                    if (!state.IsUsed(q.id, i, j)) Mark(want, "watch:" + key + "/" + j, points[j], obj.prefab ?? "marker01", me, true);
            if (_watchKey == key)
            {
                // The watch breaks for a spirit, at more than 5.5 m from the point, or once the
                // server reports the point used.
                if (spirit || Utils.DistanceXZ(me, points[_watchStep]) > WatchReach + 1.5f || state.IsUsed(q.id, i, _watchStep))
                {
                    // The message is skipped when the point is already used, since then the watch
                    // ended by completion, not by leaving.
                    if (!state.IsUsed(q.id, i, _watchStep))
                        p.Message(MessageHud.MessageType.TopLeft, "You left the watch point.");
                    _watchKey = null;
                    return false;
                }
                else if (Time.time - _watchSince >= Mathf.Max(1f, obj.dwell))
                    // The dwell is over: claim the watch as done.
                    Claim("watched", q, i, _watchStep, ZDOID.None);
                else
                    // Sent again while we stand there, in case an earlier claim was lost.
                    Claim("watch", q, i, _watchStep, ZDOID.None);
                return true;
            }
            // Only one watch at a time; a spirit never starts one.
            if (spirit || _watchKey != null) return false;   // another watch is going
            // The first unused point within 4 m starts the watch.
            for (int j = 0; j < points.Count; j++)
            {
                if (state.IsUsed(q.id, i, j)) continue;
                if (Utils.DistanceXZ(me, points[j]) > WatchReach) continue;
                _watchKey = key; _watchStep = j; _watchSince = Time.time;
                // Clears the throttle on this point's completion claim, so an earlier "watched"
                // claim cannot delay the next one.
                Sent.Remove("watched:" + key + "/" + j);
                Claim("watch", q, i, j, ZDOID.None);
                p.Message(MessageHud.MessageType.TopLeft, string.Format("Watching the camp... keep still for {0} seconds.", Mathf.RoundToInt(obj.dwell)));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps or spawns one local marker; adding the key to the set is what saves an existing
        /// marker from SweepMarks.
        /// </summary>
        private static void Mark(HashSet<string> want, string key, Vector3 at, string prefabs, Vector3 me, bool glow)
        {
            float dist = Utils.DistanceXZ(me, at);
            GameObject go;
            bool have = Marks.TryGetValue(key, out go) && go != null;
            // An existing mark is dropped only beyond 130 m. A new one needs to be within 90 m and
            // in a loaded zone, since the ground height is sampled below.
            if (have ? dist > MarkHide : (dist > MarkRange || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(at))) return;
            want.Add(key);
            if (have) return;
            var pos = at;
            if (ZoneSystem.instance.GetGroundHeight(at, out float h)) pos.y = h;
            // The yaw comes from a hash of the key, so a mark respawns with the same rotation.
            float yaw = QuestAreas.Hash(key) % 360;
            // The prefab string is a "|"-separated list of alternatives; the first that spawns is
            // used.
            foreach (var name in prefabs.Split('|'))
            {
                go = LocalPrefab.Spawn(name.Trim(), pos, Quaternion.Euler(0f, yaw, 0f), g =>
                {
                    // Joints, rigidbodies and colliders are removed in the spawn callback, so the
                    // mark has no physics and nothing collides with it.
                    foreach (var j in g.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
                    foreach (var r in g.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
                    foreach (var c in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                });
                if (go != null) break;
            }
            if (go == null) return;
            go.name = "ValheimMMO_QuestMark_" + key;
            var glowGo = new GameObject("QuestGlow");
            glowGo.transform.SetParent(go.transform, false);
            // The light sits higher and reaches farther on glowing marks (1.6 m up, 5 m range)
            // than on trail marks (0.6 m, 3 m).
            glowGo.transform.localPosition = Vector3.up * (glow ? 1.6f : 0.6f);
            var light = glowGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.82f, 0.35f);   // a warm, candle-like glow
            light.range = glow ? 5f : 3f;
            light.intensity = glow ? 1.2f : 0.8f;
            light.shadows = LightShadows.None;
            Marks[key] = go;
        }

        private static void SweepMarks(HashSet<string> want)
        {
            // ToList copies the keys first, because entries are removed while iterating.
            foreach (var k in Marks.Keys.Where(k => !want.Contains(k)).ToList())
            {
                if (Marks[k] != null) UnityEngine.Object.Destroy(Marks[k]);
                Marks.Remove(k);
            }
        }

        private static void ClearMarks()
        {
            // Returns early when empty, so the idle path costs nothing each tick.
            if (Marks.Count == 0) return;
            foreach (var go in Marks.Values) if (go != null) UnityEngine.Object.Destroy(go);
            Marks.Clear();
        }

        /// <summary>
        /// Builds the HUD line for one objective, sets where to a point to steer toward and tip to
        /// an extra hint. The line can be null while where or tip still carry information.
        /// </summary>
        public static string Status(Player p, QuestDef q, int i, out Vector3? where, out string tip)
        {
            where = null; tip = null;
            var obj = q.objectives[i];
            var who = obj.npcName ?? "them";
            var giver = QuestManager.NpcName(q.npc);
            var run = StateOf(q, i);
            switch (obj.type)
            {
                case "escort":
                case "rescue":
                    if (run != null && run.Phase != QuestRuns.Phase.Ended)
                    {
                        where = run.At;
                        // Health is shown as a rounded percentage, so 0.734 reads "73%".
                        var hp = string.Format("{0} {1}%", who, Mathf.RoundToInt(run.Health * 100f));
                        // A negative Away means the player is close enough, so no countdown is
                        // added.
                        var away = run.Away >= 0f ? string.Format(" · come back within {0} s!", Mathf.CeilToInt(run.Away)) : "";
                        if (run.Phase == QuestRuns.Phase.Ambush) return "Ambush! Protect " + who + " (" + hp + ")" + away;
                        if (run.Phase == QuestRuns.Phase.Waiting) return who + " waits for you · " + hp + away;
                        return string.Format("{0} · {1} m to go{2}", hp, Mathf.RoundToInt(run.Left), away);
                    }
                    // A failure reason is offered only while a stale or ended run reports not won.
                    if (run != null && !run.Won && !string.IsNullOrEmpty(run.Result)) tip = "Failed: " + run.Result;
                    if (obj.type == "escort")
                    {
                        where = QuestRoutes.GiverAt(q);
                        return "Talk to " + giver + " to set out";
                    }
                    // A rescue with no live run points at the first spot of its area, if it has
                    // one.
                    var area = QuestAreas.Get(q, i);
                    where = area != null && area.Spots.Count > 0 ? area.Spots[0] : (Vector3?)null;
                    tip = tip ?? "Clear the guards, then hold Use on the captive";
                    return "Find " + who;
                case "defend":
                    if (run != null && run.Phase != QuestRuns.Phase.Ended)
                    {
                        where = run.Goal;
                        if (run.Phase == QuestRuns.Phase.Arming) return "Go to " + who + ": the hold begins when you arrive";
                        // Seconds left are clamped at 0 and rounded up, so 3.2 shows "Hold 4 s".
                        return string.Format("Hold {0} s · {1} {2}%", Mathf.CeilToInt(Mathf.Max(0f, run.Left)), who, Mathf.RoundToInt(run.Health * 100f))
                            + (run.Away >= 0f ? string.Format(" · come back within {0} s!", Mathf.CeilToInt(run.Away)) : "");
                    }
                    if (run != null && !run.Won && !string.IsNullOrEmpty(run.Result)) tip = "Failed: " + run.Result;
                    where = QuestRoutes.GiverAt(q);
                    return "Talk to " + giver + " to begin";
                case "deliver":
                    if (!QuestItems.Has(p, q.id))
                    {
                        where = QuestRoutes.GiverAt(q);
                        return "Get another " + QuestItems.NameOf(obj.item) + " from " + giver;
                    }
                    string left = "";
                    if (obj.time > 0f && ZNet.instance != null)
                    {
                        var taken = QuestItems.TakenAt(p, q.id);
                        // With time 600, taken at 1000 and network time 1450, this reads "150 s
                        // left"; an overdue item shows 0.
                        if (taken > 0) left = string.Format(" · {0} s left", Mathf.Max(0, Mathf.CeilToInt((float)(obj.time - (ZNet.instance.GetTimeSeconds() - taken)))));
                    }
                    if (!string.IsNullOrEmpty(obj.target))
                    {
                        where = QuestManager.NpcPosition(QuestManager.Npc(obj.target));
                        return "Bring it to " + QuestManager.NpcName(obj.target) + left;
                    }
                    where = QuestRoutes.Spot(q, i);
                    return "Bring it to the marked place" + left;
                case "use":
                    if (!QuestItems.Has(p, q.id))
                    {
                        where = QuestRoutes.GiverAt(q);
                        return "Get another " + QuestItems.NameOf(obj.item) + " from " + giver;
                    }
                    // A capture returns no line, only the tip, and leaves where null.
                    if (obj.capture > 0f)
                    {
                        // No direction for a capture: the creature has to be found first.
                        tip = string.Format("Weaken one below {0}% health, then Use on it", Mathf.RoundToInt(obj.capture * 100f));
                        return null;
                    }
                    where = QuestAreas.Target(p, q, i);
                    tip = "Hold Use on the glowing ones with the " + QuestItems.NameOf(obj.item);
                    return null;
                case "track":
                    // Point at the next mark only, not at the end of the trail.
                    var path = QuestRoutes.Trail(q, i);
                    var done = QuestManager.Progress(p, q, i);
                    // Nothing is pointed at once progress reaches the end of the trail.
                    if (path != null && done < path.Count) where = path[done];
                    tip = "Follow the marks; each one shows the next";
                    return null;
                case "scout":
                    // While watching, the line counts down from the raw dwell, clamped at 0,
                    // though the completion claim waits at least 1 s.
                    if (_watchKey == q.id + "#" + i)
                        return string.Format("Watching... {0} s, keep still", Mathf.Max(0, Mathf.CeilToInt(obj.dwell - (Time.time - _watchSince))));
                    var spots = QuestRoutes.Vantage(q, i);
                    if (spots != null)
                    {
                        // The nearest point not yet put to use.
                        var best = float.MaxValue;
                        var state = QuestState.Get(p);
                        // where ends as the nearest unused point, or stays null when every point
                        // is used.
                        for (int j = 0; j < spots.Count; j++)
                        {
                            if (state.IsUsed(q.id, i, j)) continue;
                            float d = Utils.DistanceXZ(p.transform.position, spots[j]);
                            if (d < best) { best = d; where = spots[j]; }
                        }
                    }
                    tip = "Crouch, keep out of their sight, and stand still at each stone";
                    return null;
            }
            return null;
        }

        /// <summary>What an NPC-running quest needs drawn on the world map for this player: each live objective's own point, kept apart by kind.</summary>
        public static List<Pin> Pins(Player p)
        {
            // Builds fresh pins on each call. Keys are prefixed by role ("run:", "runend:",
            // "hold:", "deliver:", "trail:", "scoutcamp:", "watch:") plus "questId#index". Null
            // positions are dropped by add.
            var list = new List<Pin>();
            if (p == null) return list;
            var st = QuestState.Get(p);
            void add(string key, Vector3? at, int kind, string label)
            {
                if (at != null) list.Add(new Pin { Key = key, Pos = at.Value, Kind = kind, Label = label });
            }
            foreach (var qid in st.Active.Keys)
            {
                var q = QuestManager.Get(qid);
                if (q == null) continue;
                for (int i = 0; i < q.objectives.Count; i++)
                {
                    var obj = q.objectives[i];
                    if (!Handles(obj) || QuestManager.Progress(p, q, i) >= obj.count) continue;
                    var key = q.id + "#" + i;
                    var run = StateOf(q, i);
                    var going = run != null && run.Phase != QuestRuns.Phase.Ended;
                    switch (obj.type)
                    {
                        case "escort":
                            // Without a live run an escort shows only its planned destination from
                            // QuestRoutes.
                            if (!going) { add("runend:" + key, QuestRoutes.Destination(q, i), 1, q.title + ": destination"); continue; }
                            add("runend:" + key, run.End, 1, q.title + ": destination");
                            add("run:" + key, run.At, 0, q.title + ": " + obj.npcName);
                            break;
                        case "rescue":
                            // A rescue shows nothing on the map until its run is live.
                            if (!going) continue;
                            add("run:" + key, run.At, 0, q.title + ": " + obj.npcName);
                            add("runend:" + key, run.End, 1, q.title + ": destination");
                            break;
                        case "defend":
                            if (!going) add("hold:" + key, QuestRoutes.Spot(q, i), 1, q.title + ": " + obj.label);
                            else add("hold:" + key, run.Goal, 1, q.title + ": " + obj.label);
                            break;
                        case "deliver":
                            // Deliveries get a pin only while the quest's item is carried.
                            if (!QuestItems.Has(p, q.id)) continue;
                            if (string.IsNullOrEmpty(obj.target)) add("deliver:" + key, QuestRoutes.Spot(q, i), 1, q.title + ": " + obj.label);
                            else add("deliver:" + key, QuestManager.NpcPosition(QuestManager.Npc(obj.target)), 0, q.title + ": " + QuestManager.NpcName(obj.target));
                            break;
                        case "track":
                            var path = QuestRoutes.Trail(q, i);
                            var done = QuestManager.Progress(p, q, i);
                            // Only the next trail point gets a pin, the same point Status steers
                            // toward.
                            if (path != null && done < path.Count) add("trail:" + key, path[done], 2, q.title + ": the trail");
                            break;
                        case "scout":
                            // The camp itself, and one mark per point still to be stood on.
                            var spots = QuestRoutes.Vantage(q, i);
                            if (spots != null)
                            {
                                var camp = ValheimMMO.Humans.BanditCamps.Resolve(obj.bandits);
                                // The camp pin is added only when the camp resolves; the point
                                // pins below come either way.
                                if (camp != null) add("scoutcamp:" + key, camp.Center, 1, q.title + ": " + camp.Band.Name);
                                for (int j = 0; j < spots.Count; j++)
                                    if (!st.IsUsed(q.id, i, j)) add("watch:" + key + "/" + j, spots[j], 2, "");
                            }
                            break;
                    }
                }
            }
            return list;
        }
    }
}
