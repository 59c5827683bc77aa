/*
 * Runs player-to-player trades on the host. One routed RPC carries every client command as an op
 * name plus a JSON argument, and a throttled Tick enforces timeouts, distance and custody
 * hand-outs. A session moves from "asking" to "open", where Offer and ProposeService edit the
 * sides and Changed bumps the revision. Once both accept it moves to "committing", where Commit
 * checks each side's escrow against the shown offer through Mismatch. When both sides are ready,
 * Complete re-checks any service, logs the trade and turns the escrows into Custody records; Abort
 * returns escrowed goods the same way. Sessions, custody, notes and the log are static state
 * shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Building;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Pvp;
using ValheimMMO.Server;

namespace ValheimMMO.Social
{
    // Trade sessions. The host decides everything: who is near whom, which items
    // are on offer before anything moves, and the moment "both accepted" turns
    // into the swap. A client sends nothing but what it wants shown or traded.
    //
    // - Every change to an offer bumps the revision, scraps both accepts and
    //   locks accepting for a moment; an accept for another revision is refused.
    //
    // - Once both accept, each side puts its offer in escrow. The escrow must
    //   match what was shown, or the trade is aborted and everything goes back.
    //
    // - Both players are locked through TradeLocks while the trade completes,
    //   so one player cannot complete two trades at once.
    //
    // - What cannot be handed over right away waits in custody until its
    //   owner is back.
    //
    // - The log keeps the most recent KeepLog records.
    public static class TradeServer
    {
        // How far apart the sides may be, and how much slack before the trade
        // is cancelled for being apart: walking one step back should not close it.
        public const float Range = 8f;
        /// <summary>
        /// Every distance check adds this to Range, so 9.5 units is the limit for starting a trade,
        /// answering an ask, beginning the commit and keeping an open or committing session alive.
        /// </summary>
        public const float RangeSlack = 1.5f;

        // An ask nobody answers expires.
        public const float AskTimeout = 30f;
        // How long an offer stays locked after it changes: accepting needs a
        // second of reading, so an item cannot be swapped between click and
        // confirm.
        public const float ChangeLock = 1.5f;

        // The commit window: both sides must have put their offer in escrow
        // within this, or the trade is aborted and everything goes back.
        public const float CommitTimeout = 45f;
        // How far apart the sides may be when a service is applied.
        public const float CommitRange = 10f;
        // Items per side in one trade.
        public const int Slots = 6;
        // The log keeps the most recent trades.
        public const int KeepLog = 2000;

        /// <summary>
        /// Live sessions. A session that ends is only marked done and stays here until the next
        /// Tick removes it; SessionOf skips such sessions, so both players can start a new trade at
        /// once.
        /// </summary>
        static readonly List<Session> Sessions = new List<Session>();
        /// <summary>
        /// Keyed by sender peer id: the Time.time of that peer's last "request". Handle silently
        /// drops another request from the same peer that comes within 1.5 seconds.
        /// </summary>
        static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();
        /// <summary>
        /// Seeded from ServerPlayers.Now times 1000 and incremented for each new session. Custody
        /// records and mail once-keys are keyed by this id, and both are kept across restarts.
        /// </summary>
        static long _nextId = ServerPlayers.Now * 1000L;

        /// <summary>
        /// The ZRoutedRpc instance the request handler is registered on. When Tick sees a different
        /// instance, it registers again on the new one.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// _nextTick limits the session checks to every 0.5 s of game time, and _nextPending limits
        /// custody hand-outs to every 5 s.
        /// </summary>
        static float _nextTick, _nextPending;
        /// <summary>
        /// The world whose custody is loaded. While it is null, Active is false and every request
        /// is ignored.
        /// </summary>
        static string _world;
        /// <summary>
        /// The log file's lines held in memory, loaded lazily. It is set back to null on a world
        /// change so that the next write reads that world's file.
        /// </summary>
        static List<string> _log;
        /// <summary>
        /// Persisted per world. Records with Pending false belong to a session of this run (escrow
        /// kept during a commit, or a hand-over being made). Records with Pending true wait for
        /// their recipient to be online and spawned.
        /// </summary>
        static CustodyStore _custody = new CustodyStore();
        // Recent trade events, oldest first, at most 60 lines.
        public static readonly List<string> Notes = new List<string>();

        /// <summary>
        /// The only RPC registered here: every client command arrives on it. The other four names
        /// are only sent to clients.
        /// </summary>
        public const string RequestRpc = "ValheimMMO_TradeReq";
        public const string StateRpc = "ValheimMMO_TradeState";
        public const string MsgRpc = "ValheimMMO_TradeMsg";
        public const string CommitRpc = "ValheimMMO_TradeCommit";
        public const string ServiceDoneRpc = "ValheimMMO_TradeSvcDone";

        /// <summary>
        /// The reply for a commit whose session is over or has a different id. CommitFailed
        /// compares against this text so that such a late reply does not abort the player's current
        /// trade.
        /// </summary>
        const string LateReply = "That trade is over.";

        /// <summary>
        /// True only on the server once Tick has loaded a world's custody.
        /// </summary>
        public static bool Active =>
            ZNet.instance != null && ZNet.instance.IsServer() && _world != null;

        /// <summary>
        /// Every character outside letters, digits, underscore and hyphen becomes an underscore.
        /// For example, world "My World!" gives trades_My_World_.log in the ValheimMMO config
        /// folder.
        /// </summary>
        static string LogPath => Path.Combine(
            Path.Combine(Paths.ConfigPath, "ValheimMMO"),
            "trades_" + Regex.Replace(_world ?? "", "[^A-Za-z0-9_\\-]", "_") + ".log");

        /// <summary>
        /// Wall-clock milliseconds. Per-side lockouts use this, while the session lock and timeouts
        /// use Time.time.
        /// </summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Once a frame costs nothing; the conditions are seconds.
        public static void Tick()
        {
            // Without a server or routed RPC nothing runs. State is wiped only when ZNet itself is
            // gone, not merely while it is a client.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // A new world starts from nothing: no stale sessions or locks.
                if (ZNet.instance == null)
                {
                    _world = null;
                    _registeredOn = null;
                    Sessions.Clear();
                    TradeLocks.Clear();
                }
                return;
            }

            // Registering again for each new ZRoutedRpc instance keeps requests arriving after the
            // instance is replaced.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(RequestRpc, RPC_Request);
            }

            var world = ZNet.instance.GetWorldName();
            // No world name yet: wait, leaving _world unset.
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world)
            {
                // Wait until mail works, then load the custody of this world and
                // mark what the last run left behind as waiting for its owners.
                if (!MailServer.Active) return;
                _world = world;
                _log = null;
                _custody = JsonStore.Load<CustodyStore>(
                    JsonStore.PathFor("trade_custody", world), "Trade custody");
                // Records not yet pending can only come from sessions of an earlier run, which no
                // longer exist here.
                ReturnLeftovers();
            }

            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 0.5f;

            if (Time.time >= _nextPending)
            {
                _nextPending = Time.time + 5f;
                HandPending();
            }

            // Sessions that end during Watch are marked done and removed in one pass after the
            // loop.
            if (Sessions.Count == 0) return;
            foreach (var s in Sessions.ToList()) Watch(s);
            Sessions.RemoveAll(s => s.Over);
        }

        // The item the partner of `name` shows in the service slot of an open
        // trade, and whose it is.
        public static StoredItem ServiceItemOfPartner(string name, out string owner)
        {
            // Outside an open session the result is null with owner null. In an open session owner
            // is set even when the partner shows no service item and the result is null.
            owner = null;
            var s = SessionOf(name);
            if (s == null || s.Phase != "open") return null;
            var other = s.Other(name);
            owner = other.Name;
            return other.Service;
        }

        /// <summary>
        /// Zero vector when the name has no peer or the peer is not found. The host's own character
        /// is read from the local player, everyone else from the peer's reference position.
        /// </summary>
        static Vector3 PositionOf(string name)
        {
            var peer = ServerPlayers.PeerOf(name);
            if (peer == 0L) return Vector3.zero;
            if (peer == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            var p = ZNet.instance.GetPeer(peer);
            return p == null ? Vector3.zero : p.m_refPos;
        }

        static float Apart(string a, string b)
        {
            return Vector3.Distance(PositionOf(a), PositionOf(b));
        }

        /// <summary>
        /// Why refuses a new session to anyone already in a live one, so a name matches at most one
        /// session that is not done.
        /// </summary>
        static Session SessionOf(string name)
        {
            return Sessions.FirstOrDefault(s => !s.Over && s.Of(name) != null);
        }

        // Whether a character is in a trade that is not over.
        public static bool InTrade(string name)
        {
            return SessionOf(name) != null;
        }

        // How many things hold something of `name`'s: a running trade, plus
        // each custody record they own or are owed.
        public static int HeldFor(string name)
        {
            return (InTrade(name) ? 1 : 0) +
                   _custody.Held.Count(c => ServerPlayers.Same(c.Owner, name) || ServerPlayers.Same(c.To, name));
        }

        static void Tell(string name, string text)
        {
            ServerPlayers.Send(name, MsgRpc, text);
        }

        static void Note(string line)
        {
            // Stamped with UTC time of day. Once the list passes 60 lines, the oldest is dropped.
            Notes.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Notes.Count > 60) Notes.RemoveAt(0);
        }

        /// <summary>
        /// Checks run in a fixed order: feature switch, departed player, ask timeout, commit
        /// timeout, distance. The first that fires ends the session. A committing session is
        /// aborted so its escrow goes back; other phases are just closed, since nothing has moved
        /// yet.
        /// </summary>
        static void Watch(Session s)
        {
            if (s.Over) return;
            // Turning trading off does not interrupt a commit; the commit finishes or times out as
            // usual.
            if (!FeatureSwitches.Trade && s.Phase != "committing")
            {
                Close(s, FeatureSwitches.Off("Trading"), false);
                return;
            }

            // Any change of a name's peer id since the session started counts as leaving,
            // including 0 when offline. Side A is checked first, so A is named if both left.
            var gone = ServerPlayers.PeerOf(s.A.Name) != s.A.Peer ? s.A
                : ServerPlayers.PeerOf(s.B.Name) != s.B.Peer ? s.B : null;
            if (gone != null)
            {
                if (s.Phase == "committing") Abort(s, gone.Name + " left the game.");
                else Close(s, gone.Name + " left the game.", false);
                return;
            }

            var now = Time.time;
            // Only an unanswered ask times out on its creation time; an open trade has no time
            // limit.
            if (s.Phase == "asking" && now - s.Created > AskTimeout)
            {
                Close(s, s.B.Name + " didn't answer.", false);
                return;
            }
            if (s.Phase == "committing" && now - s.CommitStarted > CommitTimeout)
            {
                Abort(s, "The trade took too long and was cancelled. Nothing was lost.");
                return;
            }
            // An asking session is not distance-checked here; the answer runs the same check
            // through Together.
            if ((s.Phase == "open" || s.Phase == "committing") && Apart(s.A.Name, s.B.Name) > Range + RangeSlack)
            {
                const string why = "You moved too far apart.";
                if (s.Phase == "committing") Abort(s, why);
                else Close(s, why, false);
            }
        }

        /// <summary>
        /// The sender's peer id is mapped to a character name, and unknown senders are dropped
        /// silently. An empty argument counts as an empty JSON object, and bad JSON is reported
        /// back to the player.
        /// </summary>
        static void RPC_Request(long sender, string op, string arg)
        {
            if (!Active) return;
            var me = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(me)) return;

            JObject args;
            try
            {
                args = string.IsNullOrEmpty(arg) ? new JObject() : JObject.Parse(arg);
            }
            catch (Exception e)
            {
                Tell(me, "Trade error: " + e.Message);
                return;
            }

            if (op == "commit")
            {
                // A commit goes through EscrowRequests with Commit as the callback that receives
                // the escrowed goods, and CommitFailed is called when escrow fails.
                EscrowRequests.Run(sender, me, "Trade", op, args,
                    (who, o, a, escrow) => Commit(who, a, escrow), CommitFailed);
                return;
            }

            string reply;
            try
            {
                // Exceptions from a command are logged and sent to the player as text. A null or
                // empty reply sends nothing.
                reply = Handle(sender, me, op, args);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
                reply = "Trade error: " + e.Message;
            }
            if (!string.IsNullOrEmpty(reply)) Tell(me, reply);
        }

        /// <summary>
        /// Aborts only when the player's session is committing, that side has not yet put its offer
        /// in, and the failure is not the late-session reply. Otherwise the player is only told the
        /// text.
        /// </summary>
        static void CommitFailed(string who, string text)
        {
            Tell(who, text);
            var s = SessionOf(who);
            if (s != null && s.Phase == "committing" && !s.Of(who).Ready && text != LateReply)
                Abort(s, who + "'s offer could not be put in escrow. Nothing was lost.");
        }

        static string Clip(string s, int max)
        {
            // Passes max through to ChatChannels.Clean; callers use 40 for names and 60 for
            // reasons.
            return ChatChannels.Clean(s, true, max);
        }

        /// <summary>
        /// Returns the first reason the two may not start a trade, or null when they may. The
        /// partner is looked up among online names with ServerPlayers.Same, and messages use that
        /// online spelling. A GM's attempt is reported to GmServer before refusing. TestState also
        /// calls this for probes.
        /// </summary>
        internal static string Why(string me, string other)
        {
            if (CharacterServer.IsGmName(me))
            {
                GmServer.Refused("trade", me, other ?? "");
                return "GM characters can't trade.";
            }
            if (string.IsNullOrEmpty(other)) return "Who do you want to trade with?";
            var online = ServerPlayers.OnlineNames().FirstOrDefault(n => ServerPlayers.Same(n, other));
            if (online == null) return other + " is not online.";
            if (ServerPlayers.Same(online, me)) return "You can't trade with yourself.";
            if (CharacterServer.IsGmName(online)) return online + " can't trade.";
            if (SessionOf(me) != null) return "You are already trading.";
            if (SessionOf(online) != null) return online + " is busy.";
            if (Duels.Busy(me)) return "You can't trade during a duel.";
            if (Duels.Busy(online)) return online + " is in a duel.";
            if (StreamerMode.Blocks(online, me)) return online + " isn't accepting trades from strangers right now.";
            if (Apart(me, online) > Range + RangeSlack) return online + " is too far away.";
            return null;
        }

        static string Handle(long sender, string me, string op, JObject a)
        {
            if (op == "request")
            {
                // The feature switch and the 1.5 s rate limit are checked before the target name
                // is read. A rate-limited request gets no reply at all.
                if (!FeatureSwitches.Trade) return FeatureSwitches.Off("Trading");
                float last;
                if (LastRequest.TryGetValue(sender, out last) && Time.time - last < 1.5f) return null;
                LastRequest[sender] = Time.time;

                var asked = Clip((string)a["To"], 40);
                var why = Why(me, asked);
                if (why != null) return why;
                // Why has just found this name online, so First finds it; the stored spelling is
                // the online one, not the one typed.
                var partner = ServerPlayers.OnlineNames().First(n => ServerPlayers.Same(n, asked));

                // The requester becomes side A and the asked player side B. Phase starts at
                // "asking", and Push makes B's view show "asked".
                var created = new Session
                {
                    Id = _nextId++,
                    Created = Time.time,
                    A = new Side { Name = me, Peer = ServerPlayers.PeerOf(me) },
                    B = new Side { Name = partner, Peer = ServerPlayers.PeerOf(partner) }
                };
                Sessions.Add(created);
                Push(created);
                return null;
            }

            // Every other op needs a live session. A cancel without one is silent, so a cancel
            // that crosses a close produces no error.
            var session = SessionOf(me);
            if (session == null)
                return op == "cancel" ? null : "You are not trading.";
            var mine = session.Of(me);
            var other = session.Other(me);

            switch (op)
            {
                case "answer":
                {
                    // Only side B may answer, and only while asking; anything else is ignored
                    // without a reply.
                    if (session.Phase != "asking" || mine != session.B) return null;
                    // A missing or null Accept counts as a decline.
                    if (!((bool?)a["Accept"]).GetValueOrDefault())
                    {
                        var reason = Clip((string)a["Reason"], 60);
                        Close(session, me + " declined" + (reason.Length > 0 ? " (" + reason + ")" : "") + ".", false);
                        return null;
                    }
                    var apart = Together(session);
                    if (apart != null)
                    {
                        Close(session, apart, false);
                        return null;
                    }
                    // Opening goes through Changed like any other change, so both sides start from
                    // revision 1 with a fresh lock.
                    session.Phase = "open";
                    Changed(session);
                    return null;
                }
                case "offer":
                    if (session.Phase != "open") return null;
                    return Offer(session, mine, a);
                case "accept":
                {
                    if (session.Phase != "open") return null;
                    // The session Id is optional in an accept, but if it is given it must match
                    // this session.
                    if (a["Id"] != null && (long?)a["Id"] != session.Id)
                    {
                        Note(string.Format("trade {0}: {1} accepted session {2}: refused", session.Id, me, a["Id"]));
                        return LateReply;
                    }
                    // Rev is required: a missing Rev reads as null, which never equals the
                    // session's revision, so the accept is refused as stale.
                    if ((int?)a["Rev"] != session.Rev)
                    {
                        Note(string.Format("trade {0}: {1} accepted version {2}, now {3}: stale, refused",
                            session.Id, me, a["Rev"], session.Rev));
                        return "The offer changed: check it again before you accept.";
                    }
                    // Both locks are set by Changed for 1.5 s, one on game time and one per side
                    // on wall-clock time; the accept is refused while either is running.
                    if (NowMs < mine.LockoutUntilMs || Time.time < session.LockUntil)
                    {
                        Note(string.Format("trade {0}: {1} accepted inside the lock: refused", session.Id, me));
                        return "Wait a moment: the offer just changed.";
                    }
                    // An empty trade can be accepted only when a service is pending.
                    if (session.A.Items.Count + session.B.Items.Count == 0 && session.A.Gold <= 0L &&
                        session.B.Gold <= 0L && session.Pending == null)
                        return "Offer something first.";
                    mine.Accepted = true;
                    // The second accept starts the commit at once. The first only pushes the new
                    // state so the partner sees it.
                    if (session.A.Accepted && session.B.Accepted) BeginCommit(session);
                    else Push(session);
                    return null;
                }
                case "unaccept":
                    // Withdrawing an accept does not bump the revision or start a lock.
                    if (session.Phase == "open" && mine.Accepted)
                    {
                        mine.Accepted = false;
                        Push(session);
                    }
                    return null;
                case "service":
                    if (session.Phase != "open") return null;
                    // The proposer is the crafter and the partner is the owner, whose service-slot
                    // item is the one worked on.
                    return ProposeService(session, mine, other, a);
                case "service_clear":
                    // Either side may withdraw the pending service, and doing so counts as a
                    // change to the offer.
                    if (session.Phase != "open" || session.Pending == null) return null;
                    Note(string.Format("trade {0}: {1} withdrew the pending service ({2})", session.Id, me, session.Pending.Preview));
                    session.Pending = null;
                    Changed(session);
                    return null;
                case "cancel":
                {
                    var reason = Clip((string)a["Reason"], 60);
                    var text = me + " cancelled the trade" + (reason.Length > 0 ? " (" + reason + ")" : "") + ".";
                    // A committing session may already hold escrow, so it is aborted to return the
                    // goods; earlier phases are just closed.
                    if (session.Phase == "committing") Abort(session, text);
                    else Close(session, text, false);
                    return null;
                }
                default:
                    return "Unknown trade command '" + op + "'.";
            }
        }

        /// <summary>
        /// Does the same presence and distance checks as Watch, but returns the message instead of
        /// ending the session.
        /// </summary>
        static string Together(Session s)
        {
            if (ServerPlayers.PeerOf(s.A.Name) != s.A.Peer || ServerPlayers.PeerOf(s.B.Name) != s.B.Peer)
                return "Someone left the game.";
            if (Apart(s.A.Name, s.B.Name) > Range + RangeSlack)
                return "You are too far apart.";
            return null;
        }

        /// <summary>
        /// For example, Rev goes from 3 to 4, both accepts are cleared, and any accept still
        /// carrying Rev 3 is refused as stale. Every edit of an offer, service or phase goes
        /// through here, which is what enforces the re-read before accepting.
        /// </summary>
        static void Changed(Session s)
        {
            s.Rev++;
            s.A.Accepted = s.B.Accepted = false;
            s.LockUntil = Time.time + ChangeLock;
            s.A.LockoutUntilMs = s.B.LockoutUntilMs = NowMs + 1500L;
            Push(s);
        }

        /// <summary>
        /// Unlike accept, Rev is optional here and checked only if sent. The owner's shown service
        /// item is rebuilt, and TradeServices.Plan decides whether the crafter can do the work. The
        /// budget passed to Plan is the crafter's gold minus the gold they already offer: 500 on
        /// hand with 200 offered leaves 300 for the fee. A new plan replaces any earlier pending
        /// one.
        /// </summary>
        static string ProposeService(Session s, Side crafter, Side owner, JObject a)
        {
            if (a["Rev"] != null && (int?)a["Rev"] != s.Rev)
                return "The trade changed: look again before you work on the item.";
            if (owner.Service == null)
                return owner.Name + " shows no item in the Will not be traded slot.";

            var request = TradeServices.Request.From(a);
            var item = owner.Service.ToItem();
            if (item == null) return "That item doesn't exist in this game.";

            Dictionary<string, string> skills;
            Func<string, int> count;
            long gold;
            if (!TradeServices.CrafterData(crafter.Name, out skills, out count, out gold))
                return "Your character isn't ready yet. Try again in a moment.";

            PendingService pending;
            var problem = TradeServices.Plan(request, item, owner.Name, crafter.Name, skills, count, gold - crafter.Gold, out pending);
            if (problem != null)
            {
                Note(string.Format("trade {0}: {1}'s {2} refused: {3}", s.Id, crafter.Name, request.Kind, problem));
                return problem;
            }

            // Target keeps the exact packed data of the shown service item. Offer and Mismatch
            // later compare against it by exact string and by item key.
            pending.Target = owner.Service.Data;
            s.Pending = pending;
            Note(string.Format("trade {0}: {1} proposes {2} on {3}'s {4}: {5} (reagents {6}, {7}c)",
                s.Id, crafter.Name, pending.Kind, owner.Name, owner.Service.Name, pending.Preview,
                string.Join(", ", pending.Reagents.Select(x => x.Prefab + " x" + x.Count).ToArray()), pending.Gold));
            Changed(s);
            return null;
        }

        /// <summary>
        /// Each call replaces the side's whole offer; it is not a delta. Missing gold is 0, and at
        /// most Slots items of up to 8192 characters each are accepted. One bad item rejects the
        /// whole call: the offer stays as it was, and the Seq is recorded and pushed so the client
        /// learns which request was handled.
        /// </summary>
        static string Offer(Session s, Side mine, JObject a)
        {
            var gold = ((long?)a["Gold"]).GetValueOrDefault();
            if (gold < 0L) return "Amounts can't be negative.";

            var items = new List<StoredItem>();
            var list = a["Items"] as JArray;
            if (list != null)
            {
                if (list.Count > Slots) return string.Format("A trade holds at most {0} items.", Slots);
                foreach (var token in list)
                {
                    var data = (string)token;
                    if (string.IsNullOrEmpty(data) || data.Length > 8192) return "That item can't be traded.";
                    string why;
                    var item = StoredItem.Describe(data, out why, false);
                    // The blueprint transfer check runs only for items that could be described;
                    // its problem then rejects the item like an undescribable one.
                    var problem = item != null ? BlueprintServer.TransferProblem(mine.Name, data) : null;
                    if (problem != null)
                    {
                        item = null;
                        why = problem;
                    }
                    if (item == null)
                    {
                        mine.Seq = (int?)a["Seq"] ?? mine.Seq;
                        Push(s);
                        return why;
                    }
                    items.Add(item);
                }
            }

            StoredItem service = null;
            var serviceData = (string)a["Service"];
            if (!string.IsNullOrEmpty(serviceData))
            {
                // The service slot exists only while EconomyRules.ServiceSlots is at least 1.
                if (EconomyRules.ServiceSlots < 1) return "This trade has no service slot.";
                if (serviceData.Length > 8192) return "That item can't be shown.";
                string why;
                service = StoredItem.Describe(serviceData, out why, true);
                if (service == null)
                {
                    mine.Seq = (int?)a["Seq"] ?? mine.Seq;
                    Push(s);
                    return why;
                }
                // The same packed string cannot be both traded and shown for service; the
                // comparison is on exact data.
                if (items.Any(i => i.Data == serviceData))
                {
                    mine.Seq = (int?)a["Seq"] ?? mine.Seq;
                    Push(s);
                    return "That item is already in the trade: it can't also be in the service slot.";
                }
            }

            // Only the owner's edits can drop the pending service, and only when the slot is
            // emptied or no longer holds the exact target data. The crafter's edits keep it,
            // though Changed still clears both accepts.
            if (s.Pending != null && ServerPlayers.Same(s.Pending.Owner, mine.Name))
            {
                if (service == null || service.Data != s.Pending.Target)
                {
                    Note(string.Format("trade {0}: {1} changed the service slot: the pending service ({2}) is dropped",
                        s.Id, mine.Name, s.Pending.Preview));
                    s.Pending = null;
                }
            }

            mine.Items = items;
            mine.Service = service;
            mine.Gold = gold;
            // Seq is echoed back in ViewFor as MySeq; when the request carries none, the old value
            // is kept.
            mine.Seq = (int?)a["Seq"] ?? mine.Seq;
            Changed(s);
            return null;
        }

        /// <summary>
        /// Re-checks presence, distance and GM status, then locks both names through TradeLocks.
        /// Each failure closes the session, since nothing is in escrow yet. Then the phase turns to
        /// committing, the commit timer starts, and both clients get the same ask.
        /// </summary>
        static void BeginCommit(Session s)
        {
            var apart = Together(s);
            if (apart != null)
            {
                Close(s, apart, false);
                return;
            }
            if (CharacterServer.IsGmName(s.A.Name) || CharacterServer.IsGmName(s.B.Name))
            {
                Close(s, "GM characters can't trade.", false);
                return;
            }
            if (!TradeLocks.Acquire(s.Id, new[] { s.A.Name, s.B.Name }))
            {
                Close(s, "One of you is still completing another trade.", false);
                return;
            }
            Note(string.Format("trade {0}: locked {1}", s.Id, string.Join(" then ", TradeLocks.LastOrder.ToArray())));

            s.Phase = "committing";
            s.CommitStarted = Time.time;
            Note(string.Format("trade {0}: {1} and {2} accepted version {3}, asking both to put their offer in escrow",
                s.Id, s.A.Name, s.B.Name, s.Rev));
            Push(s);

            // The ask carries Id, Rev and Pending, and Commit checks the returned Id and Rev
            // against the session.
            var ask = JsonConvert.SerializeObject(new { s.Id, s.Rev, s.Pending });
            ServerPlayers.Send(s.A.Name, CommitRpc, ask);
            ServerPlayers.Send(s.B.Name, CommitRpc, ask);
        }

        /// <summary>
        /// Both lists are turned into escrow claims and compared per key of their Items maps, so
        /// the order of entries does not matter. A list that cannot be read makes the comparison
        /// false.
        /// </summary>
        static bool SameItems(IEnumerable<string> shown, IEnumerable<string> packed)
        {
            EscrowClaim a;
            if (!EscrowClaim.FromPacked(0L, shown, out a)) return false;
            EscrowClaim b;
            if (!EscrowClaim.FromPacked(0L, packed, out b)) return false;
            foreach (var key in new HashSet<string>(a.Items.Keys.Concat(b.Items.Keys)))
            {
                int x, y;
                a.Items.TryGetValue(key, out x);
                b.Items.TryGetValue(key, out y);
                if (x != y) return false;
            }
            return true;
        }

        static string PrefabOfPacked(string data, out int stack)
        {
            stack = 0;
            string key;
            if (!EscrowItems.OfPacked(data, out key, out stack)) return null;
            // The prefab is the part of the escrow key before the first '|'. The result is null
            // when the packed data cannot be read.
            return key.Split('|')[0];
        }

        /// <summary>
        /// The first offerCount escrow entries, clamped to the list size, are the offer and the
        /// rest are the service part; 5 entries with offerCount 3 give 3 and 2. Escrowed gold must
        /// equal the shown gold plus the crafter's fee: 100 offered and a fee of 40 must escrow
        /// 140. Returns null on a match, otherwise a short description of the first difference.
        /// </summary>
        static string Mismatch(Session s, Side side, Escrow escrow, int offerCount,
            out List<string> offered, out List<string> servicePart)
        {
            offered = escrow.Items.Take(Mathf.Clamp(offerCount, 0, escrow.Items.Count)).ToList();
            servicePart = escrow.Items.Skip(offered.Count).ToList();

            var ps = s.Pending;
            var isOwner = ps != null && ServerPlayers.Same(ps.Owner, side.Name);
            var isCrafter = ps != null && ServerPlayers.Same(ps.Crafter, side.Name);
            var fee = isCrafter ? ps.Gold : 0L;

            if (escrow.Gold != side.Gold + fee)
                return string.Format("copper {0}, expected {1} + {2}", escrow.Gold, side.Gold, fee);
            if (!SameItems(side.Items.Select(i => i.Data), offered))
                return "the offered items are not the ones shown";

            if (isOwner)
            {
                // The owner must hand in exactly one extra entry, matching the target shown in the
                // service slot.
                if (servicePart.Count != 1 || !SameItems(new[] { ps.Target }, servicePart))
                    return "the service item is not the one shown";
            }
            else if (isCrafter)
            {
                // Reagents are summed per prefab on both sides and must match exactly, with
                // nothing missing and nothing extra. Needing 4 iron and giving stacks of 3 and 1
                // passes.
                var needed = ps.Reagents
                    .GroupBy(r => r.Prefab)
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.Count), StringComparer.Ordinal);
                var given = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var packed in servicePart)
                {
                    int stack;
                    var prefab = PrefabOfPacked(packed, out stack);
                    if (prefab == null) return "a broken reagent";
                    int had;
                    given[prefab] = (given.TryGetValue(prefab, out had) ? had : 0) + stack;
                }
                foreach (var prefab in new HashSet<string>(needed.Keys.Concat(given.Keys), StringComparer.Ordinal))
                {
                    int need, got;
                    if ((needed.TryGetValue(prefab, out need) ? need : 0) != (given.TryGetValue(prefab, out got) ? got : 0))
                        return string.Format("reagent {0}: {1} given, {2} needed", prefab, got, need);
                }
            }
            else if (servicePart.Count > 0)
            {
                return "items beyond the offer";
            }
            return null;
        }

        /// <summary>
        /// Called with the goods a client has already put in escrow, and returns the text to send
        /// back. Each side may commit once. Rev, GM status and the Mismatch check must all pass,
        /// and any failure aborts the whole trade so both escrows go back. OfferCount defaults to
        /// the whole escrow, leaving no service part.
        /// </summary>
        static string Commit(string me, JObject a, Escrow escrow)
        {
            var s = SessionOf(me);
            if (s == null || s.Phase != "committing" || (long?)a["Id"] != s.Id) return LateReply;

            var mine = s.Of(me);
            if (mine.Ready) return "You already put your offer in.";

            var rev = (int?)a["Rev"];
            if (rev.HasValue && rev.Value != s.Rev)
            {
                Abort(s, me + "'s offer was for another version of the trade. Nothing was lost.");
                return "Your offer was for another version of the trade.";
            }

            if (CharacterServer.IsGmName(me))
            {
                GmServer.Refused("trade", me, "commit");
                Abort(s, "GM characters can't trade.");
                return "GM characters can't trade.";
            }

            var offerCount = (int?)a["OfferCount"] ?? escrow.Items.Count;
            List<string> offered, servicePart;
            var problem = Mismatch(s, mine, escrow, offerCount, out offered, out servicePart);
            if (problem != null)
            {
                Note(string.Format("trade {0}: {1}'s escrow ({2}c, {3} items) is not the offer ({4}c, {5} items): {6}",
                    s.Id, me, escrow.Gold, escrow.Items.Count, mine.Gold, mine.Items.Count, problem));
                Abort(s, me + "'s offer changed while the trade was completing. Nothing was lost.");
                return "Your offer didn't match what was shown.";
            }

            // The owner of a gem-removing service must have room for the partner's items plus two
            // more: the worked item and the extracted gem. With 3 items coming, 5 free slots are
            // needed.
            if (s.Pending != null && s.Pending.GemOut && ServerPlayers.Same(s.Pending.Owner, me))
            {
                var free = ((int?)a["FreeSlots"]).GetValueOrDefault();
                var needed = s.Other(me).Items.Count + 1 + 1;
                if (free < needed)
                {
                    Note(string.Format("trade {0}: {1} has {2} free slots after the escrow, {3} needed with the extracted gem",
                        s.Id, me, free, needed));
                    Abort(s, me + " has no free bag slot for the extracted gem: the trade was cancelled. Nothing was lost.");
                    return "No free bag slot for the extracted gem.";
                }
            }

            // The escrow's item list is replaced by the shown offer data followed by the service
            // part, which Mismatch has just matched. Keep records it in custody so that a restart
            // returns it. OfferGold stores the traded gold without the fee. An empty escrow leaves
            // Held null, and that side hands over nothing.
            if (!escrow.Empty)
            {
                escrow.Items = mine.Items.Select(i => i.Data).Concat(servicePart).ToList();
                escrow.Kept = true;
                mine.Held = escrow;
                mine.OfferGold = mine.Gold;
                mine.ServicePart = servicePart;
                Keep(s, mine);
            }

            mine.Ready = true;
            // The last side to commit completes the trade; until then, the state is pushed so each
            // side sees who is ready.
            if (s.A.Ready && s.B.Ready) Complete(s);
            else Push(s);
            return null;
        }

        /// <summary>
        /// A pending service is checked again first, and a failure aborts with everything returned.
        /// After that, the trade is logged and each side's live custody records are replaced by
        /// hand-over records. Each side's offered entries and OfferGold go to the partner. The
        /// service owner also gets the worked item, and the extracted gem if any. The crafter's fee
        /// and reagents, and the owner's original service item, are in no hand-over record.
        /// </summary>
        static void Complete(Session s)
        {
            var ps = s.Pending;
            var owner = ps != null ? s.Of(ps.Owner) : null;
            var crafter = ps != null ? s.Of(ps.Crafter) : null;
            string worked = null;
            string gemOut = null;

            if (ps != null)
            {
                var problem = Recheck(s, ps, owner, crafter, out worked, out gemOut);
                if (problem != null)
                {
                    Note(string.Format("trade {0}: service re-check failed: {1}", s.Id, problem));
                    Abort(s, problem + " The trade was cancelled. Nothing was lost.");
                    return;
                }
            }

            s.Phase = "done";
            var itemsA = Describe(s.A.Held, s.A.Items.Count);
            var itemsB = Describe(s.B.Held, s.B.Items.Count);
            Log(new TradeLogEntry
            {
                T = ServerPlayers.Now,
                Id = s.Id,
                A = s.A.Name,
                B = s.B.Name,
                Result = ps == null ? "done" : "done: " + ps.Kind + " by " + ps.Crafter + " on " + ps.Owner + "'s item (" + ps.Preview + ")",
                GoldA = s.A.OfferGold,
                GoldB = s.B.OfferGold,
                ItemsA = itemsA,
                ItemsB = itemsB
            });
            Note(string.Format("trade {0} done: {1} gave [{2}] {3}c, {4} gave [{5}] {6}c",
                     s.Id, s.A.Name, string.Join(", ", itemsA), s.A.OfferGold, s.B.Name, string.Join(", ", itemsB), s.B.OfferGold) +
                 (ps != null
                     ? string.Format("; {0} used [{1}] and {2}c on {3}'s item: {4}", ps.Crafter,
                         string.Join(", ", ps.Reagents.Select(r => r.Prefab + " x" + r.Count).ToArray()), ps.Gold, ps.Owner, ps.Preview)
                     : ""));

            // These are the escrow records written by Keep; records already waiting for an owner
            // are left alone.
            _custody.Held.RemoveAll(c => c.Session == s.Id && !c.Pending);
            var handOver = new List<Custody>();
            foreach (var side in new[] { s.A, s.B })
            {
                if (side.Held == null) continue;
                // Marks the side's escrow as settled; Abort skips settled sides.
                side.Gone = true;
                var to = side == s.A ? s.B : s.A;
                // Only the first Items.Count escrow entries are the traded goods; the service part
                // after them is not passed on.
                var given = side.Held.Items.Take(side.Items.Count).ToList();
                if (given.Count > 0 || side.OfferGold > 0L)
                    handOver.Add(new Custody
                    {
                        Session = s.Id, Owner = side.Name, To = to.Name, Gold = side.OfferGold, Items = given,
                        Note = "Trade with " + side.Name
                    });
                if (side == owner)
                {
                    var back = new List<string> { worked };
                    if (gemOut != null) back.Add(gemOut);
                    handOver.Add(new Custody
                    {
                        Session = s.Id, Owner = side.Name, Kind = "service", Gold = 0L, Items = back,
                        Note = "Trade with " + crafter.Name + ": " + ps.Preview.Replace("Pending ", "").Replace("Pending: ", "")
                    });
                }
            }
            _custody.Held.AddRange(handOver);
            // The hand-over records are saved before any mail is sent, and ReturnLeftovers reads
            // them on a later load.
            JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);

            if (ps != null)
                Plugin.Log.LogInfo(string.Format(
                    "Trade services: trade {0} committed {1} by {2} on {3}'s item ({4}); reagents consumed: {5}, {6}c",
                    s.Id, ps.Kind, ps.Crafter, ps.Owner, ps.Preview,
                    string.Join(", ", ps.Reagents.Select(r => r.Prefab + " x" + r.Count).ToArray()), ps.Gold));

            // Each record is mailed now if its recipient is online and spawned, otherwise kept
            // pending in custody.
            foreach (var c in handOver) HandOrHold(c);

            // The crafter is told the profession, skill, preview and owner of the finished
            // service.
            if (ps != null)
                ServerPlayers.Send(ps.Crafter, ServiceDoneRpc,
                    JsonConvert.SerializeObject(new { ps.Profession, ps.SkillFor, ps.Preview, ps.Owner }));

            Finish(s, ps != null
                ? "Trade complete. " + ps.Preview.Replace("Pending enchant: ", "Enchanted: ").Replace("Pending: ", "Done: ") + "."
                : "Trade complete.", true);
        }

        /// <summary>
        /// Rebuilds the service from what is actually in escrow, not from the shown offer. The item
        /// comes from the owner's single service entry. Reagent counts come only from the crafter's
        /// escrowed service part, and the fee is the crafter's escrowed gold minus their offer gold
        /// (140 minus 100 gives 40). The new plan must equal the accepted one before
        /// TradeServices.Apply changes the item. The packed result must then pass Reforge's budget
        /// check.
        /// </summary>
        static string Recheck(Session s, PendingService ps, Side owner, Side crafter, out string worked, out string gemOut)
        {
            worked = gemOut = null;
            // Owner and crafter must be the two different sides of this session.
            if (owner == null || crafter == null || owner == crafter)
                return "The service lost its crafter or its owner.";
            if (owner.Held == null || owner.ServicePart.Count != 1)
                return owner.Name + "'s item was not handed in.";
            if (ps.Reagents.Count > 0 && (crafter.Held == null || crafter.ServicePart.Count == 0))
                return crafter.Name + "'s materials were not handed in.";

            var apart = Together(s);
            if (apart != null) return apart;
            if (Apart(s.A.Name, s.B.Name) > CommitRange) return "You are too far apart.";

            Dictionary<string, string> skills;
            Func<string, int> bagCount;
            long bagGold;
            if (!TradeServices.CrafterData(crafter.Name, out skills, out bagCount, out bagGold))
                return crafter.Name + "'s character could not be read.";

            var item = StoredItem.Unpack(owner.ServicePart[0]);
            if (item == null) return "The item doesn't exist in this game.";

            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var packed in crafter.ServicePart)
            {
                int stack;
                var prefab = PrefabOfPacked(packed, out stack);
                if (prefab == null) continue;
                int had;
                held[prefab] = (held.TryGetValue(prefab, out had) ? had : 0) + stack;
            }
            var fee = crafter.Held != null ? crafter.Held.Gold - crafter.OfferGold : 0L;

            PendingService plan;
            var problem = TradeServices.Plan(
                new TradeServices.Request
                {
                    Kind = ps.Kind,
                    Stat = ps.Stat,
                    GemId = ps.Kind == "SET_GEM" ? ps.GemId : null,
                    PunchId = ps.PunchId,
                    Slot = ps.Slot
                },
                item, owner.Name, crafter.Name, skills,
                p =>
                {
                    int n;
                    return held.TryGetValue(p ?? "", out n) ? n : 0;
                },
                fee, out plan);
            if (problem != null) return problem;
            if (!TradeServices.SamePlan(ps, plan)) return "The service is no longer the one you both accepted.";

            // Apply works on the unpacked item and returns the extracted gem, if any. worked is
            // packed only after Apply has run.
            gemOut = TradeServices.Apply(plan, item);
            worked = StoredItem.Pack(item);
            var budget = Reforge.BudgetProblem(item, true);
            if (budget != null) return "The worked item would not pass the save check (" + budget + ").";
            return null;
        }

        /// <summary>
        /// The recipient is To, or the owner when To is null, as in returns and service records. If
        /// they are online and spawned, the goods go out by mail and the record is dropped.
        /// Otherwise the record is added if missing, marked pending and saved, and HandPending
        /// retries it later.
        /// </summary>
        static void HandOrHold(Custody c)
        {
            var who = c.To ?? c.Owner;
            if (ServerPlayers.PeerOf(who) != 0L && CharacterServer.Spawned(who))
            {
                MailServer.Give(who, c.Gold, c.Items, c.Note, OnceKey(c), "trade");
                _custody.Held.Remove(c);
                JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
                return;
            }
            if (!_custody.Held.Contains(c)) _custody.Held.Add(c);
            c.Pending = true;
            JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
            Note(string.Format("trade {0}: {1} is offline, their goods wait in custody", c.Session, who));
        }

        /// <summary>
        /// For example, session 5000, owner X, recipient Y gives "trade:5000:X:to:Y". A service
        /// record gives "trade:5000:X:service", and a return gives "trade:5000:X:back". This key is
        /// passed to MailServer.Give with each hand-out.
        /// </summary>
        static string OnceKey(Custody c)
        {
            return string.Format("trade:{0}:{1}:{2}", c.Session, c.Owner, c.Kind ?? (c.To != null ? "to:" + c.To : "back"));
        }

        static void HandPending()
        {
            if (_custody.Held.Count == 0) return;
            // Walks a copy, since delivered records are removed from the list. Each removal is
            // saved before the next record.
            foreach (var c in _custody.Held.Where(x => x.Pending).ToList())
            {
                var who = c.To ?? c.Owner;
                if (ServerPlayers.PeerOf(who) == 0L || !CharacterServer.Spawned(who)) continue;
                // Records written before Note was set fall back to a note chosen by whether they
                // have a recipient.
                MailServer.Give(who, c.Gold, c.Items,
                    c.Note ?? (c.To != null ? "Trade with " + c.Owner : "Trade cancelled, returned to you"),
                    OnceKey(c), "trade");
                _custody.Held.Remove(c);
                JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
                Plugin.Log.LogInfo(string.Format("Trade: handed {0}c and {1} item(s) of trade {2} to {3} on their return",
                    c.Gold, c.Items.Count, c.Session, who));
            }
        }

        /// <summary>
        /// Does nothing once the session is done. The trade is logged only when some side holds
        /// escrow, with gold including any fee. Each unsettled side gets its Keep record back, or a
        /// new one built from its escrow, redirected to itself. Release then drops any other live
        /// records of this session before the final state is sent.
        /// </summary>
        static void Abort(Session s, string reason)
        {
            if (s.Over) return;
            s.Phase = "done";
            if (s.A.Held != null || s.B.Held != null)
                Log(new TradeLogEntry
                {
                    T = ServerPlayers.Now,
                    Id = s.Id,
                    A = s.A.Name,
                    B = s.B.Name,
                    Result = "aborted: " + reason,
                    GoldA = s.A.Held?.Gold ?? 0L,
                    GoldB = s.B.Held?.Gold ?? 0L,
                    ItemsA = Describe(s.A.Held),
                    ItemsB = Describe(s.B.Held)
                });
            Note(string.Format("trade {0} aborted: {1}", s.Id, reason));
            if (s.Pending != null)
                Plugin.Log.LogInfo(string.Format(
                    "Trade services: trade {0} aborted before the commit point ({1}); {2} not applied, reagents returned",
                    s.Id, reason, s.Pending.Kind));

            foreach (var side in new[] { s.A, s.B })
            {
                if (side.Held == null || side.Gone) continue;
                side.Gone = true;
                var back = _custody.Held.FirstOrDefault(x =>
                    x.Session == s.Id && ServerPlayers.Same(x.Owner, side.Name) && !x.Pending);
                if (back == null)
                    back = new Custody
                    {
                        Session = s.Id,
                        Owner = side.Name,
                        Gold = side.Held.Gold,
                        Items = side.Held.Items.ToList()
                    };
                // Clearing To makes HandOrHold and OnceKey treat the record as a return to its
                // owner.
                back.To = null;
                back.Note = "Trade cancelled, returned to you";
                HandOrHold(back);
            }

            Release(s);
            Finish(s, reason, false);
        }

        /// <summary>
        /// count limits the list to the offered entries, leaving out the service part. Entries that
        /// cannot be read show as "?".
        /// </summary>
        static string[] Describe(Escrow e, int count = int.MaxValue)
        {
            if (e == null) return new string[0];
            return e.Items.Take(count).Select(d =>
            {
                string key;
                int stack;
                return EscrowItems.OfPacked(d, out key, out stack) ? EscrowItems.Describe(key, stack) : "?";
            }).ToArray();
        }

        /// <summary>
        /// Used where nothing is in escrow: it only ends the session and informs both sides, with
        /// no custody work.
        /// </summary>
        static void Close(Session s, string reason, bool done)
        {
            if (s.Over) return;
            s.Phase = "done";
            Finish(s, reason, done);
        }

        /// <summary>
        /// The trade locks are released here, whatever the reason for closing. Both sides get a
        /// final view with phase "closed", the reason and whether the trade completed.
        /// </summary>
        static void Finish(Session s, string reason, bool done)
        {
            TradeLocks.Release(s.Id);
            if (s.Pending != null && !done)
                Note(string.Format("trade {0}: the pending service ({1}) was discarded: {2}", s.Id, s.Pending.Preview, reason));
            foreach (var side in new[] { s.A, s.B })
            {
                var view = ViewFor(s, side);
                view.Phase = "closed";
                view.Reason = reason;
                view.Done = done;
                ServerPlayers.Send(side.Name, StateRpc, JsonConvert.SerializeObject(view));
            }
        }

        /// <summary>
        /// The asker sees "asking" and the asked player sees "asked". Lock is the longer of the
        /// session lock and this side's lockout, in seconds and never below 0: 0.4 s and 1200 ms
        /// give 1.2. Id and SessionId, like Rev and StateVersion, carry the same values.
        /// </summary>
        static TradeView ViewFor(Session s, Side me)
        {
            var other = me == s.A ? s.B : s.A;
            var phase = s.Phase == "asking" ? (me == s.A ? "asking" : "asked") : s.Phase;
            return new TradeView
            {
                Id = s.Id,
                SessionId = s.Id,
                Phase = phase,
                Partner = other.Name,
                Rev = s.Rev,
                StateVersion = s.Rev,
                MySeq = me.Seq,
                Lock = Mathf.Max(0f, Mathf.Max(s.LockUntil - Time.time, (me.LockoutUntilMs - NowMs) / 1000f)),
                Mine = new TradeSideView { Items = me.Items, Service = me.Service, Gold = me.Gold, Accepted = me.Accepted },
                Theirs = new TradeSideView { Items = other.Items, Service = other.Service, Gold = other.Gold, Accepted = other.Accepted },
                Pending = s.Pending
            };
        }

        static void Push(Session s)
        {
            foreach (var side in new[] { s.A, s.B })
                ServerPlayers.Send(side.Name, StateRpc, JsonConvert.SerializeObject(ViewFor(s, side)));
        }

        /// <summary>
        /// A record with no recipient that is not pending. Abort returns it, Complete replaces it,
        /// and ReturnLeftovers turns it into a return after a restart.
        /// </summary>
        static void Keep(Session s, Side side)
        {
            _custody.Held.Add(new Custody
            {
                Session = s.Id,
                Owner = side.Name,
                Gold = side.Held.Gold,
                Items = side.Held.Items.ToList()
            });
            JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
        }

        static void Release(Session s)
        {
            // Only records not yet waiting for an owner are dropped, and the file is written only
            // if something was removed.
            if (_custody.Held.RemoveAll(c => c.Session == s.Id && !c.Pending) > 0)
                JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
        }

        /// <summary>
        /// Runs once per world load. Every record from the last run becomes pending, with a note
        /// chosen by kind: service records keep any note they have, records with a recipient are
        /// marked as completed trades, and the rest are marked as returns. The whole store is saved
        /// once at the end.
        /// </summary>
        static void ReturnLeftovers()
        {
            if (_custody.Held.Count == 0) return;
            foreach (var c in _custody.Held.Where(x => !x.Pending))
            {
                c.Pending = true;
                c.Note = c.Kind == "service"
                    ? c.Note ?? "Your item, worked on in a trade (completed while the server restarted)"
                    : c.To != null
                        ? "Trade with " + c.Owner + " (completed while the server restarted)"
                        : "Trade cancelled by a server restart, returned to you";
                Plugin.Log.LogWarning(string.Format("Trade: {0}c and {1} item(s) of trade {2} wait for {3} after a restart",
                    c.Gold, c.Items.Count, c.Session, c.To ?? c.Owner));
            }
            JsonStore.Save(JsonStore.PathFor("trade_custody", _world), _custody);
        }

        /// <summary>
        /// Appends one JSON line per entry. Once the list passes 2500 lines, it is cut to the
        /// newest KeepLog lines and the file is rewritten: 2501 lines leave 2000. Write failures
        /// are only logged as a warning.
        /// </summary>
        static void Log(TradeLogEntry e)
        {
            try
            {
                if (_log == null) LoadLog();
                var line = JsonConvert.SerializeObject(e);
                _log.Add(line);
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                if (_log.Count > 2500)
                {
                    _log.RemoveRange(0, _log.Count - KeepLog);
                    File.WriteAllLines(LogPath, _log.ToArray());
                }
                else
                {
                    File.AppendAllText(LogPath, line + "\n");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trade log: could not write: " + ex.Message);
            }
        }

        static void LoadLog()
        {
            try
            {
                // Blank lines are dropped, and an unreadable file counts as an empty log.
                _log = File.Exists(LogPath)
                    ? File.ReadAllLines(LogPath).Where(l => l.Length > 0).ToList()
                    : new List<string>();
            }
            catch
            {
                _log = new List<string>();
            }
        }

        /// <summary>
        /// Walks from the newest line back, with the limit clamped to 1 through KeepLog. Lines that
        /// do not parse are skipped. With a name, only trades where it is either side are kept.
        /// Total is the count of all lines, not of matches.
        /// </summary>
        public static object LogTail(int limit, string who = null)
        {
            if (_log == null) LoadLog();
            var found = new List<TradeLogEntry>();
            for (var i = _log.Count - 1; i >= 0 && found.Count < Mathf.Clamp(limit, 1, KeepLog); i--)
            {
                TradeLogEntry entry;
                try
                {
                    entry = JsonConvert.DeserializeObject<TradeLogEntry>(_log[i]);
                }
                catch
                {
                    continue;
                }
                if (entry == null) continue;
                if (string.IsNullOrEmpty(who) || ServerPlayers.Same(entry.A, who) || ServerPlayers.Same(entry.B, who))
                    found.Add(entry);
            }
            return new { Total = _log.Count, Entries = found.ToArray() };
        }

        /// <summary>
        /// A probe runs Why as the given character, or as side A of the first session. expire moves
        /// timestamps back 31 s and 46 s, past AskTimeout and CommitTimeout, so the next Tick ends
        /// those sessions. Resetting _nextTick lets that Tick run at once. The result is a snapshot
        /// of sessions, locks, custody, log and the last 20 notes.
        /// </summary>
        internal static object TestState(JObject args)
        {
            var probe = (string)args["probe"];
            var why = probe != null
                ? Why((string)args["as"] ?? Sessions.FirstOrDefault()?.A.Name ?? "", probe)
                : null;
            if (args["noStation"] != null) TradeServices.TestNoStation = (bool)args["noStation"];
            if (((bool?)args["expire"]).GetValueOrDefault())
            {
                foreach (var s in Sessions)
                {
                    s.Created -= 31f;
                    s.CommitStarted -= 46f;
                }
            }
            _nextTick = 0f;

            return new
            {
                active = Active,
                probe = probe == null ? null : why ?? "ok",
                sessions = Sessions.Select(s => new
                {
                    id = s.Id,
                    phase = s.Phase,
                    rev = s.Rev,
                    a = s.A.Name,
                    b = s.B.Name,
                    itemsA = s.A.Items.Count,
                    itemsB = s.B.Items.Count,
                    goldA = s.A.Gold,
                    goldB = s.B.Gold,
                    acceptedA = s.A.Accepted,
                    acceptedB = s.B.Accepted,
                    readyA = s.A.Ready,
                    readyB = s.B.Ready,
                    apart = Apart(s.A.Name, s.B.Name),
                    stateVersion = s.Rev,
                    lockoutA = Math.Max(0L, s.A.LockoutUntilMs - NowMs),
                    lockoutB = Math.Max(0L, s.B.LockoutUntilMs - NowMs),
                    pending = s.Pending == null ? null : new
                    {
                        kind = s.Pending.Kind,
                        crafter = s.Pending.Crafter,
                        owner = s.Pending.Owner,
                        preview = s.Pending.Preview,
                        gold = s.Pending.Gold,
                        slot = s.Pending.Slot,
                        gemId = s.Pending.GemId,
                        punchId = s.Pending.PunchId,
                        reagents = s.Pending.Reagents
                    }
                }).ToArray(),
                locks = TradeLocks.Count,
                lockOrder = TradeLocks.LastOrder.ToArray(),
                noStation = TradeServices.TestNoStation,
                custody = _custody.Held.Select(c => new
                {
                    session = c.Session,
                    owner = c.Owner,
                    to = c.To,
                    kind = c.Kind,
                    pending = c.Pending,
                    gold = c.Gold,
                    items = c.Items.Count
                }).ToArray(),
                log = LogTail(((int?)args["count"]).GetValueOrDefault(10)),
                notes = Notes.Skip(Math.Max(0, Notes.Count - 20)).ToArray()
            };
        }

        /// <summary>
        /// One player's side of a session. Peer is captured when the session starts, so a different
        /// peer later counts as leaving. Gold and Items are what is shown for trade; Service is
        /// shown but not traded. Held is the escrow, and OfferGold is the traded gold without any
        /// fee. ServicePart holds the escrow entries beyond the offer. Ready means the escrow has
        /// been accepted, and Gone means it has been settled.
        /// </summary>
        class Side
        {
            public string Name;
            public long Peer;
            public StoredItem Service;
            public long Gold;
            public bool Accepted;
            public int Seq;
            public long LockoutUntilMs;
            public Escrow Held;
            public long OfferGold;
            public bool Ready;
            public bool Gone;
            public List<StoredItem> Items = new List<StoredItem>();
            public List<string> ServicePart = new List<string>();
        }

        class Session
        {
            public long Id;
            public Side A;
            public Side B;
            public int Rev;
            public float Created;
            public float LockUntil;
            public float CommitStarted;
            public PendingService Pending;
            /// <summary>
            /// Phases used: asking, open, committing and done; "closed" appears only in views sent
            /// to clients.
            /// </summary>
            public string Phase = "asking";

            public bool Over => Phase == "done";

            /// <summary>
            /// Null for a name that is not part of this session.
            /// </summary>
            public Side Of(string name)
            {
                if (ServerPlayers.Same(A.Name, name)) return A;
                if (ServerPlayers.Same(B.Name, name)) return B;
                return null;
            }

            /// <summary>
            /// Any name that is not side A, including a stranger's, gets side A back.
            /// </summary>
            public Side Other(string name)
            {
                return ServerPlayers.Same(A.Name, name) ? B : A;
            }
        }

        /// <summary>
        /// One parcel of goods owned by a session. A null To sends it back to Owner. Kind "service"
        /// marks the worked item sent back to its owner. Pending means it waits for its recipient
        /// to be online and spawned.
        /// </summary>
        class Custody
        {
            public long Session;
            public string Owner;
            public string To;
            public long Gold;
            public bool Pending;
            public string Note;
            public string Kind;
            public List<string> Items = new List<string>();
        }

        /// <summary>
        /// The root object saved to and loaded from the per-world custody file.
        /// </summary>
        class CustodyStore
        {
            public List<Custody> Held = new List<Custody>();
        }
    }
}
