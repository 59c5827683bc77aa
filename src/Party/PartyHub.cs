/*
 * Keeps parties that span several realms in step, seen from this realm. Players reach it through
 * Request, other realms through the note handlers bound in Register, and Tick drives the timed
 * work: once a second it expires invitations, every 15 seconds it sends seen-reports and runs
 * owner upkeep, and every 3 seconds it refreshes client views and regroups local players. A party
 * is changed only on its owning realm, and each change goes through Changed, which bumps Version
 * and pushes the full state to every involved realm, where ApplyState rewrites the mirror and
 * updates that realm's clients. Records, Invites, Sent, PendingInviters, ViewSent, Asked and
 * VoiceSent are static dictionaries that the handlers and Tick all read and write directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Identity;
using ValheimMMO.Server.Instances;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Party
{
    /// <summary>
    /// Parties across realms, realm side. One realm owns a party (whoever invites first), and keeps the members, the
    /// leader, and who is where. Every other realm that has a member holds a mirror, rewritten in full from the
    /// owner's state, and only with a version at least as high. A member who goes quiet is dropped after OfflineGrace.
    /// </summary>
    public static class PartyHub
    {
        /// <summary>
        /// Note type strings bound in Register and dispatched in TestNote; InviteType, AnswerType
        /// and StateType are also player request ops in Request, and InviteType and LineType are
        /// reused as client message types.
        /// </summary>
        public const string InviteType = "party_invite";
        public const string AnswerType = "party_answer";
        public const string StateType = "party_state";
        public const string LineType = "party_line";
        public const string LeftType = "party_left";
        public const string SeenType = "xp_seen";
        public const string MoveType = "xp_move";
        public const string JoinType = "xp_join";
        public const string OpType = "xp_op";

        /// <summary>How fresh a member's seen-report must be to count that member as online.</summary>
        const long OnlineFresh = 45L;
        /// <summary>How long the owner holds a member who is absent after saying he travelled.</summary>
        const long MoveSeconds = 300L;
        /// <summary>How long a mirror lasts without news from its owner.</summary>
        const long MirrorSeconds = 180L;

        /// <summary>
        /// Time.time deadlines for Tick: _next limits the whole tick to once a second, _nextSeen
        /// gates the 15-second seen and owner pass, and _nextGames gates the 3-second view and
        /// regroup pass; Arrived zeroes _nextSeen so a new mirror reports on the next tick.
        /// </summary>
        static float _next, _nextSeen, _nextGames;

        /// <summary>
        /// The test overrides apply only when positive; otherwise a member is dropped after
        /// MoveSeconds (300) offline, and an offline leader is replaced after 60 seconds.
        /// </summary>
        static long OfflineGrace => TestOfflineGrace <= 0 ? MoveSeconds : TestOfflineGrace;
        static long LeaderGrace => TestLeaderGrace <= 0 ? 60L : TestLeaderGrace;

        /// <summary>
        /// Cross-realm parties work only when visits are on and either the "party" use is enabled
        /// or this realm is an instance; Tick and Request both stop here when it is off.
        /// </summary>
        static bool On => Visits.On && (Visits.UseOn("party") || Instances.IsInstance);
        static string Me => HubClient.RealmId;

        /// <summary>
        /// Records holds every party this realm knows, owned or mirrored, by party id; Invites
        /// holds incoming invitations awaiting a local player's answer, by invite id; Sent maps
        /// outgoing invite ids to their send time, and Tick drops both kinds after 120 seconds.
        /// </summary>
        static readonly Dictionary<string, XParty> Records = new Dictionary<string, XParty>();
        static readonly Dictionary<string, JObject> Invites = new Dictionary<string, JObject>();
        static readonly Dictionary<string, long> Sent = new Dictionary<string, long>();

        /// <summary>
        /// One member as a realm knows him; Seen, MovingUntil and OfflineSince matter only on the
        /// owner, while St is filled only on mirrors from the owner's "st" field.
        /// </summary>
        public class Member
        {
            public string Name = "", Home = "", Realm = "", St = "", Cls = "", Voice = "";
            public long Seen;                // last time a realm reported him (any realm), on the owning realm's clock
            public long MovingUntil;         // how long he is expected to be away
            public long OfflineSince;
            public long Joined;

            /// <summary>
            /// On the owner's clock: with Seen 1000, now 1040 gives "online" (40 is within 45); now
            /// 1050 with MovingUntil 1200 gives "travelling"; with MovingUntil 0 it gives
            /// "offline". Seen 0 keeps a member out of "online".
            /// </summary>
            public string State(long now)
            {
                if (now - Seen <= OnlineFresh) return "online";
                return MovingUntil > now ? "travelling" : "offline";
            }
        }
        /// <summary>
        /// Version grows only on the owner through Changed, and mirrors accept states whose version
        /// is not lower; Touched is the last change on the owner or the last state received on a
        /// mirror, and Tick ends mirrors untouched for MirrorSeconds; LeaderGoneSince starts the
        /// leader grace timer in OwnerTick.
        /// </summary>
        public class XParty
        {
            public string Id = "";
            public string Owner = "";
            public string Leader = "";
            public long Version;
            public long Touched;
            public long LeaderGoneSince;
            public bool Raid;
            public List<Member> Members = new List<Member>();

            public bool Mine => Owner == HubClient.RealmId;

            /// <summary>
            /// The owner computes the state live; a mirror shows what the owner last reported,
            /// treating an empty value as offline.
            /// </summary>
            public string StateOf(Member m)
            {
                if (Mine) return m.State(Visits.Now);
                return string.IsNullOrEmpty(m.St) ? "offline" : m.St;
            }
            /// <summary>
            /// Names match without regard to case, and the first match wins.
            /// </summary>
            public Member Get(string name) =>
                Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            public bool Has(string name) => Get(name) != null;
        }

        /// <summary>
        /// The log keeps only the newest 100 lines, dropping the oldest; each line is also passed
        /// to the visit log with a "party: " prefix.
        /// </summary>
        private static void Note(string line)
        {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 100) Log.RemoveAt(0);
            Visits.Note("party: " + line);
        }

        /// <summary>
        /// LeftType is turned into a "leave" op with the note's "name" as the actor, so it passes
        /// through the same membership and sender-realm checks in OnOp.
        /// </summary>
        public static void Register()
        {
            HubNotes.On(InviteType, OnInvite);
            HubNotes.On(AnswerType, OnAnswer);
            HubNotes.On(StateType, OnState);
            HubNotes.On(LineType, OnLine);
            HubNotes.On(LeftType, (string from, JObject a) =>
                OnOp(from, new JObject { ["id"] = a["id"], ["by"] = a["name"], ["op"] = "leave" }));
            HubNotes.On(SeenType, OnSeen);
            HubNotes.On(MoveType, OnMove);
            HubNotes.On(JoinType, OnJoin);
            HubNotes.On(OpType, OnOp);
        }

        /// <summary>
        /// A TestVoice entry overrides the external lookup: a present but empty value means no
        /// voice (null), a non-empty one is returned, and an absent name falls through.
        /// </summary>
        public static string VoiceOf(string name)
        {
            if (!TestVoice.TryGetValue(name, out string v)) return DiscordLinkServer.PartyVoiceOf(name);
            return v.Length > 0 ? v : null;
        }

        /// <summary>
        /// Collects the name, his local group mates in the same registry party, and every member of
        /// his cross-realm party; with fewer than two names the result stays empty. Players online
        /// here get their live voice, others the voice the owner last reported, which is null when
        /// there is no cross-realm party.
        /// </summary>
        public static JObject PartyVoice(string name)
        {
            JObject voices = new JObject();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name };
            foreach (string r in PartyRegistry.RosterOf(name).Where(n => PartyRegistry.SameParty(name, n)))
                names.Add(r);
            XParty p = Find(name);
            if (p != null)
                foreach (Member m in p.Members) names.Add(m.Name);
            if (names.Count < 2) return voices;
            foreach (string n in names)
            {
                string v = CharacterServer.PeerOfCharacter(n) == 0 && !TestOnline.Contains(n)
                    ? p?.Get(n)?.Voice
                    : VoiceOf(n);
                if (!string.IsNullOrEmpty(v)) voices[n] = v;
            }
            return voices;
        }

        /// <summary>
        /// Sends "party_voice" to each online player only when the serialised map differs from what
        /// he was last sent; entries for players no longer online are dropped, so a returning
        /// player gets a fresh send.
        /// </summary>
        public static void VoiceTick()
        {
            HashSet<string> online = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DungeonServer.Online c in DungeonServer.OnlinePlayers())
            {
                if (string.IsNullOrEmpty(c.Name)) continue;
                online.Add(c.Name);
                JObject voices = PartyVoice(c.Name);
                string text = voices.ToString(Formatting.None);
                if (!VoiceSent.TryGetValue(c.Name, out string was) || was != text)
                {
                    VoiceSent[c.Name] = text;
                    Visits.Send(c.Peer, "party_voice", voices);
                }
            }
            foreach (string k in VoiceSent.Keys.Where(n => !online.Contains(n)).ToList())
                VoiceSent.Remove(k);
        }

        /// <summary>
        /// Searches owned and mirrored records alike; if a name is in more than one record,
        /// whichever the dictionary enumerates first is returned.
        /// </summary>
        public static XParty Find(string name)
        {
            if (name == null) return null;
            return Records.Values.FirstOrDefault(p => p.Has(name));
        }

        private static bool OnlineHere(string name) =>
            CharacterServer.PeerOfCharacter(name) != 0 || TestOnline.Contains(name);

        /// <summary>
        /// Local characters belong to this realm; a visitor's home comes from his visit record,
        /// falling back to this realm if there is none.
        /// </summary>
        private static string HomeOf(string name)
        {
            if (!CharacterServer.IsVisitorName(name)) return Me;
            return VisitHost.Of(name)?.Home ?? Me;
        }

        /// <summary>
        /// True when another connected non-visitor character shares the name's registry party, or
        /// when another member of his cross-realm party has this realm as home and is online here;
        /// TestPartied forces true.
        /// </summary>
        public static bool PartiedWithLocal(string name)
        {
            if (TestPartied.Contains(name)) return true;
            if (PartyRegistry.RosterOf(name).Any(o =>
                    !string.Equals(o, name, StringComparison.OrdinalIgnoreCase)
                    && CharacterServer.ByName(o)?.Visitor == false
                    && CharacterServer.PeerOfCharacter(o) != 0
                    && PartyRegistry.SameParty(name, o)))
                return true;
            XParty p = Find(name);
            return p != null && p.Members.Any(m =>
                !string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.Home == Me && OnlineHere(m.Name));
        }

        /// <summary>
        /// Wider than PartiedWithLocal: any other party member online here counts, visitor or not.
        /// </summary>
        public static bool PartiedHere(string name)
        {
            if (PartiedWithLocal(name)) return true;
            XParty p = Find(name);
            return p != null && p.Members.Any(m =>
                !string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && OnlineHere(m.Name));
        }

        /// <summary>
        /// Positions above y = 1000 are treated as inside a run.
        /// </summary>
        public static bool InRun(Vector3 pos) => pos.y > 1000f;

        /// <summary>
        /// Takes the leader's reference position when he is connected here: outside a run it
        /// returns a point offset by (3, 0.5, 3) from him, inside a run the nearest camp on the XZ
        /// plane. It returns null when there is no leader, no peer, or no camp.
        /// </summary>
        public static Vector3? LeaderSpot(JObject detail)
        {
            string leader = (string)detail?["leader"];
            long peer = leader != null ? CharacterServer.PeerOfCharacter(leader) : 0L;
            ZNetPeer zp = peer != 0 ? ZNet.instance.GetPeer(peer) : null;
            if (zp == null) return null;
            Vector3 at = zp.m_refPos;
            if (!InRun(at)) return at + new Vector3(3f, 0.5f, 3f);
            return Camps.All.OrderBy(c => Utils.DistanceXZ(c.Position, at)).FirstOrDefault()?.Position;
        }

        /// <summary>
        /// Runs when a local player leaves for realm `to`. If he has no cross-realm party yet, one
        /// is built here from him and every registry group mate not already in one, led by the
        /// first group leader among them or else by the traveller, with the raid flag taken from
        /// him and the first mate. The move is then routed to the owner.
        /// </summary>
        public static void Departing(string name, string to, JObject detail)
        {
            if (!On || string.IsNullOrEmpty(name)) return;
            XParty p = Find(name);
            if (p == null)
            {
                List<string> others = PartyRegistry.RosterOf(name).Where(n =>
                    !string.Equals(n, name, StringComparison.OrdinalIgnoreCase)
                    && PartyRegistry.SameParty(name, n) && Find(n) == null).ToList();
                // A player travelling without group mates gets no cross-realm party.
                if (others.Count == 0) return;
                List<string> all = new List<string> { name };
                all.AddRange(others);
                p = new XParty
                {
                    Id = "xp-" + RealmCrypto.RandomHex(10), Owner = Me,
                    Leader = all.FirstOrDefault(PartyRegistry.LeadsGroup) ?? name, Touched = Visits.Now
                };
                p.Raid = PartyRegistry.SameRaid(name, others[0]);
                foreach (string n in all)
                    p.Members.Add(new Member { Name = n, Home = HomeOf(n), Realm = Me,
                        Cls = CharacterServer.ByName(n)?.ClassId ?? "", Seen = Visits.Now, Joined = Visits.Now });
                Records[p.Id] = p;
                Note(p.Id + ": made from " + p.Leader + "'s party (" + string.Join(", ", all.ToArray()) + "): " + name + " travels");
            }
            // The id and owner ride along in the travel detail so that Arrived on the destination
            // realm can open a mirror.
            if (detail != null)
                detail["xparty"] = new JObject { ["id"] = p.Id, ["owner"] = p.Owner };
            string place = (string)detail?["place"] ?? VisitUses.RealmNameOf(to);
            // Each other member connected here is told the traveller stays in the party; the place
            // name falls back to the realm name of `to`.
            foreach (Member m in p.Members.Where(x => !string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                long peer = CharacterServer.PeerOfCharacter(m.Name);
                if (peer != 0) Visits.Tell(peer, name + " is travelling to " + place + ": still in your party.", false);
            }
            // On the owner the move is applied directly; otherwise it goes to the owning realm as
            // a move note.
            JObject move = new JObject { ["id"] = p.Id, ["name"] = name, ["to"] = to };
            if (p.Mine) OnMove(Me, move);
            else HubNotes.Send(MoveType, p.Owner, move);
        }

        /// <summary>
        /// On the destination realm it opens a bare mirror holding only the arriving member and
        /// zeroes _nextSeen, so SendSeen reports him to the owner on the next tick and the owner's
        /// full state then replaces the mirror. A party id already known here is left alone.
        /// </summary>
        public static void Arrived(string name, JObject detail)
        {
            JObject x = detail?["xparty"] as JObject;
            if (x == null) return;
            string id = (string)x["id"];
            string owner = (string)x["owner"];
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(owner) || Records.ContainsKey(id)) return;
            Records[id] = new XParty
            {
                Id = id, Owner = owner, Touched = Visits.Now,
                Members = { new Member { Name = name, Realm = Me, Seen = Visits.Now } }
            };
            _nextSeen = 0f;
        }

        /// <summary>
        /// Owner only: records the destination, marks him travelling for MoveSeconds and zeroes
        /// Seen so he no longer shows online. For example, now 5000 gives travelling until 5300,
        /// after which he counts as offline and the OfflineGrace countdown starts. OfflineSince is
        /// reset so the trip does not count toward removal.
        /// </summary>
        private static void OnMove(string from, JObject a)
        {
            if (!Records.TryGetValue((string)a["id"] ?? "", out XParty p) || !p.Mine) return;
            Member m = p.Get((string)a["name"]);
            if (m == null) return;
            m.Realm = (string)a["to"] ?? m.Realm;
            m.MovingUntil = Visits.Now + MoveSeconds;
            m.Seen = 0;
            m.OfflineSince = 0;
            Changed(p, null);
        }

        /// <summary>
        /// On the owner, it merges a realm's list of members online there. A realm that reports on
        /// a party this realm has no record of is told the party ended, so it drops its stale
        /// mirror.
        /// </summary>
        private static void OnSeen(string from, JObject a)
        {
            string id = (string)a["id"] ?? "";
            if (!Records.TryGetValue(id, out XParty p) || !p.Mine)
            {
                // No reply goes to this realm itself, and none goes out when this realm holds only
                // a mirror of the party.
                if (from != Me && !Records.ContainsKey(id))
                    HubNotes.Send(StateType, from, new JObject { ["id"] = id, ["ended"] = true });
                return;
            }
            HashSet<string> names = new HashSet<string>(
                (a["names"] as JArray ?? new JArray()).Select(t => (string)t), StringComparer.OrdinalIgnoreCase);
            bool changed = false;
            long now = Visits.Now;
            foreach (Member m in p.Members)
            {
                if (names.Contains(m.Name))
                {
                    // While a member is travelling, only his destination realm may claim him; a
                    // report from the realm he just left is ignored until MovingUntil passes, so
                    // leftover presence there cannot pull him back.
                    if (m.MovingUntil <= now || m.Realm == from)
                    {
                        // Flag a change when the realm moves or he was not already online, so that
                        // a report of no news does not trigger a broadcast.
                        if (m.Realm != from || m.State(now) != "online") changed = true;
                        string cls = (string)a["cls"]?[m.Name] ?? m.Cls;
                        string voice = (string)a["voice"]?[m.Name] ?? "";
                        if (cls != m.Cls || voice != m.Voice) changed = true;
                        m.Cls = cls;
                        m.Voice = voice;
                        m.Realm = from;
                        m.Seen = now;
                        m.MovingUntil = 0;
                        m.OfflineSince = 0;
                    }
                }
                else if (m.Realm == from && m.Seen > 0 && m.State(now) == "online")
                {
                    m.Seen = 0;
                    m.Voice = "";
                    changed = true;
                }
            }
            // The raid flag is taken only from a report in which the leader is present.
            if (names.Contains(p.Leader) && a["raid"] != null && (bool)a["raid"] != p.Raid)
            {
                p.Raid = (bool)a["raid"];
                changed = true;
            }
            // Any change is broadcast to all; with no change, only a reporter whose version is
            // behind gets the current state, which lets a lagging mirror catch up without bumping
            // Version.
            if (changed)
            {
                Changed(p, null);
                return;
            }
            if (((long?)a["ver"] ?? 0) < p.Version && from != Me)
                HubNotes.Send(StateType, from, StateOf(p));
        }

        /// <summary>
        /// Party size cap: 30 for a raid, 5 otherwise; OnJoin and Invite both check it.
        /// </summary>
        private static int Cap(XParty p) => p.Raid ? 30 : 5;

        /// <summary>
        /// Owner only. It refuses an empty name, an existing member, anyone found in another known
        /// party (logged only) and a full party (everyone is told). Home and realm default to the
        /// sending realm.
        /// </summary>
        private static void OnJoin(string from, JObject a)
        {
            if (!Records.TryGetValue((string)a["id"] ?? "", out XParty p) || !p.Mine) return;
            string name = (string)a["name"] ?? "";
            if (name.Length == 0 || p.Has(name)) return;
            XParty other = Find(name);
            if (other != null)
            {
                Note(p.Id + ": " + name + " is in another party (" + other.Id + ")");
                return;
            }
            if (p.Members.Count >= Cap(p))
            {
                TellAll(p, name + " couldn't join: the party is full.");
                return;
            }
            p.Members.Add(new Member { Name = name, Home = (string)a["home"] ?? from, Realm = (string)a["realm"] ?? from,
                Seen = Visits.Now, Joined = Visits.Now });
            Note(p.Id + ": " + name + " joined (" + ((string)a["realm"] ?? from) + ")");
            string realm = (string)a["realm"];
            Changed(p, name + " joined the party"
                + (realm != null && realm != Me ? " (on " + VisitUses.RealmNameOf(realm) + ")." : "."));
        }

        /// <summary>
        /// Owner only. The actor must be a member, and the note must come from this realm or from
        /// the actor's current or home realm. Leave is open to anyone; kick, promote and disband
        /// need the leader, and a refusal is told back to the actor.
        /// </summary>
        private static void OnOp(string from, JObject a)
        {
            if (!Records.TryGetValue((string)a["id"] ?? "", out XParty p) || !p.Mine) return;
            string by = (string)a["by"] ?? "";
            string op = (string)a["op"] ?? "";
            string target = (string)a["target"] ?? "";
            Member actor = p.Get(by);
            if (actor == null) return;
            if (from != Me && from != actor.Realm && from != actor.Home) return;
            bool leads = string.Equals(by, p.Leader, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "leave":
                    Remove(p, actor, actor.Name + " left the party.", false);
                    return;
                case "kick":
                {
                    Member t = p.Get(target);
                    if (!leads) { TellOne(p, by, "Only the party leader can remove members."); return; }
                    if (t == null) { TellOne(p, by, target + " is not in your party."); return; }
                    // A leader kicking himself is ignored; leaving is the way out.
                    if (t == actor) return;
                    Remove(p, t, t.Name + " was removed from the party.", true);
                    return;
                }
                case "promote":
                {
                    Member t = p.Get(target);
                    if (!leads) { TellOne(p, by, "Only the party leader can promote."); return; }
                    // Promoting an unknown name or oneself is ignored without a message.
                    if (t == null || t == actor) return;
                    p.Leader = t.Name;
                    p.LeaderGoneSince = 0;
                    Note(p.Id + ": " + t.Name + " leads now (promoted by " + by + ")");
                    Changed(p, t.Name + " is now the party leader.");
                    return;
                }
                case "disband":
                    if (!leads) { TellOne(p, by, "Only the party leader can disband the party."); return; }
                    End(p, "The party was disbanded.", true);
                    return;
            }
        }

        /// <summary>
        /// Drops the member and sends an "only" end notice to his current and home realms, so those
        /// realms drop just him and tell his client; a kick also sends "party_out". If one member
        /// or none remains the whole party ends, and if the leader left, NextLeader picks a
        /// successor starting with the realm he was on.
        /// </summary>
        private static void Remove(XParty p, Member m, string text, bool kicked)
        {
            p.Members.Remove(m);
            Note(p.Id + ": " + m.Name + " out (" + text + ")");
            JObject s = new JObject {
                ["id"] = p.Id, ["ended"] = true, ["only"] = m.Name, ["out"] = kicked,
                ["note"] = kicked ? "You were removed from the party." : null,
            };
            // Distinct avoids a double notice when realm and home are the same; this realm applies
            // the notice directly instead of sending it to itself.
            foreach (string realm in new[] { m.Realm, m.Home }.Where(r => !string.IsNullOrEmpty(r)).Distinct())
            {
                if (realm == Me) ApplyState(Me, s);
                else HubNotes.Send(StateType, realm, s);
            }
            // For example, with two members and one leaving, one remains, so the party ends
            // instead of being broadcast.
            if (p.Members.Count <= 1)
            {
                End(p, text + " The party ended.", false);
                return;
            }
            if (string.Equals(m.Name, p.Leader, StringComparison.OrdinalIgnoreCase))
            {
                p.Leader = NextLeader(p, m.Realm);
                text = text + " " + p.Leader + " is now the party leader.";
            }
            Changed(p, text);
        }

        /// <summary>
        /// Prefers an online member on the given realm, then any online member, then the earliest
        /// joined. Callers reach it only with members left, since First throws on an empty list.
        /// </summary>
        private static string NextLeader(XParty p, string realm)
        {
            long now = Visits.Now;
            return (p.Members.FirstOrDefault(x => x.Realm == realm && x.State(now) == "online")
                    ?? p.Members.FirstOrDefault(x => x.State(now) == "online")
                    ?? p.Members.OrderBy(x => x.Joined).First()).Name;
        }

        /// <summary>
        /// The record is removed before the end notice is sent, so the party is passed to
        /// ApplyState explicitly; that lets the local step still name every member's client to
        /// notify.
        /// </summary>
        private static void End(XParty p, string text, bool disband)
        {
            Records.Remove(p.Id);
            Note(p.Id + ": ended (" + text + ")");
            JObject s = new JObject { ["id"] = p.Id, ["ended"] = true, ["out"] = disband, ["note"] = text };
            foreach (string realm in Involved(p)) HubNotes.Send(StateType, realm, s);
            ApplyState(Me, s, p);
        }

        /// <summary>
        /// The single path for owner changes: bump Version, stamp Touched, send the full state with
        /// the optional note to every other involved realm, then apply it locally so clients here
        /// update and see the note.
        /// </summary>
        private static void Changed(XParty p, string note)
        {
            p.Version++;
            p.Touched = Visits.Now;
            JObject s = StateOf(p);
            if (note != null) s["note"] = note;
            foreach (string realm in Involved(p)) HubNotes.Send(StateType, realm, s);
            ApplyState(Me, s);
        }

        /// <summary>
        /// Every member's current and home realm plus the owner, without this realm and without
        /// repeats.
        /// </summary>
        private static IEnumerable<string> Involved(XParty p) =>
            p.Members.SelectMany(m => new[] { m.Realm, m.Home }).Concat(new[] { p.Owner })
                     .Where(r => !string.IsNullOrEmpty(r) && r != Me).Distinct();

        /// <summary>
        /// Serialises the party; "st" is computed on the owner's clock, so mirrors never compare
        /// clocks themselves.
        /// </summary>
        private static JObject StateOf(XParty p)
        {
            long now = Visits.Now;
            return new JObject {
                ["id"] = p.Id, ["owner"] = p.Owner, ["leader"] = p.Leader, ["ver"] = p.Version, ["raid"] = p.Raid,
                ["members"] = new JArray(p.Members.Select(m => new JObject {
                    ["name"] = m.Name, ["home"] = m.Home, ["realm"] = m.Realm, ["st"] = m.State(now),
                    ["joined"] = m.Joined, ["cls"] = m.Cls, ["voice"] = m.Voice,
                }).ToArray()),
            };
        }

        /// <summary>
        /// Owner upkeep every 15 seconds. The first offline tick stamps OfflineSince and
        /// broadcasts; after OfflineGrace the member is removed. An absent or offline leader starts
        /// LeaderGoneSince and is replaced after LeaderGrace if someone else is online. Last, a
        /// party with no broadcast for 60 seconds gets a heartbeat, which keeps its mirrors inside
        /// their 180-second expiry.
        /// </summary>
        private static void OwnerTick(XParty p)
        {
            long now = Visits.Now;
            // The loop runs over a copy because Remove edits Members, and it stops once a removal
            // has ended the party.
            foreach (Member m in p.Members.ToList())
            {
                // Test-only members placed on this realm stay seen.
                if (TestOnline.Contains(m.Name) && m.Realm == Me) m.Seen = now;
                if (m.State(now) != "offline")
                    m.OfflineSince = 0;
                else if (m.OfflineSince == 0)
                {
                    m.OfflineSince = now;
                    Changed(p, null);
                }
                else if (now - m.OfflineSince >= OfflineGrace)
                {
                    Remove(p, m, m.Name + " went offline and left the party.", false);
                    if (!Records.ContainsKey(p.Id)) return;
                }
            }
            Member lead = p.Get(p.Leader);
            if (lead == null || lead.State(now) == "offline")
            {
                if (p.LeaderGoneSince == 0)
                    p.LeaderGoneSince = now;
                else if (now - p.LeaderGoneSince >= LeaderGrace && p.Members.Any(x => x != lead && x.State(now) == "online"))
                {
                    string gone = p.Leader;
                    p.Leader = NextLeader(p, lead?.Realm ?? Me);
                    p.LeaderGoneSince = 0;
                    Note(p.Id + ": " + gone + " is gone: " + p.Leader + " leads");
                    Changed(p, gone + " is offline: " + p.Leader + " is now the party leader.");
                    return;
                }
            }
            else p.LeaderGoneSince = 0;
            // The heartbeat bumps Version like any change, so every mirror refreshes its Touched.
            if (now - p.Touched >= 60L) Changed(p, null);
        }

        private static void OnState(string from, JObject s)
        {
            ApplyState(from, s, null);
        }

        /// <summary>
        /// Applies both incoming notes and the owner's own changes. `ended` carries a party already
        /// removed from Records by End.
        /// </summary>
        private static void ApplyState(string from, JObject s, XParty ended = null)
        {
            string id = (string)s["id"];
            if (string.IsNullOrEmpty(id)) return;
            Records.TryGetValue(id, out XParty p);
            p = p ?? ended;
            string note = (string)s["note"];
            // An end notice: with "only" it concerns that one name, otherwise every member. Each
            // of those players connected here is told the party ended, gets "party_out" for a
            // kick, and sees the note. ViewSent is cleared so a later party is sent in full.
            if ((bool?)s["ended"] ?? false)
            {
                string only = (string)s["only"];
                bool kicked = (bool?)s["out"] ?? false;
                IEnumerable<string> names = only != null
                    ? new[] { only }
                    : p?.Members.Select(m => m.Name) ?? Enumerable.Empty<string>();
                foreach (string n in names.ToList())
                {
                    long peer = CharacterServer.PeerOfCharacter(n);
                    ViewSent.Remove(n);
                    if (peer == 0) continue;
                    Visits.Send(peer, "xparty", new JObject { ["ended"] = true });
                    if (kicked) Visits.Send(peer, "party_out", new JObject());
                    if (note != null) Visits.Tell(peer, note, false);
                }
                // A single removal leaves the record in place and drops just that name; on the
                // owner he is already gone.
                if (only != null)
                {
                    p?.Members.RemoveAll(m => string.Equals(m.Name, only, StringComparison.OrdinalIgnoreCase));
                    return;
                }
                // Mirrors drop the whole record here; an owned record was already removed by End.
                if (p != null && !p.Mine) Records.Remove(id);
                return;
            }
            // Mirror update. Touched is refreshed even for stale versions, so any word from the
            // owner keeps the mirror alive. For example, a mirror at version 7 ignores version 6
            // and rewrites itself from version 7 or higher. A new mirror starts at version 0, so
            // the first state always applies.
            if (p == null || !p.Mine)
            {
                long ver = (long?)s["ver"] ?? 0;
                if (p == null)
                {
                    p = new XParty { Id = id };
                    Records[id] = p;
                }
                p.Touched = Visits.Now;
                if (ver < p.Version) return;
                // An equal version on a record that already has members and a leader is a repeat;
                // it is rewritten but clients are not updated unless a note came with it.
                bool same = ver == p.Version && p.Members.Count > 0 && p.Leader.Length > 0;
                p.Version = ver;
                p.Owner = (string)s["owner"] ?? from;
                p.Leader = (string)s["leader"] ?? "";
                p.Raid = (bool?)s["raid"] ?? false;
                // Members are replaced wholesale; only the owner's computed state is kept, in St,
                // and the timing fields stay zero.
                p.Members = (s["members"] as JArray ?? new JArray()).OfType<JObject>().Select(m => new Member {
                    Name = (string)m["name"] ?? "", Home = (string)m["home"] ?? "", Realm = (string)m["realm"] ?? "",
                    Joined = (long?)m["joined"] ?? 0, St = (string)m["st"] ?? "", Cls = (string)m["cls"] ?? "",
                    Voice = (string)m["voice"] ?? "",
                }).ToList();
                if (same && note == null) return;
            }
            // Every member connected here gets a fresh view, and the note if there is one.
            foreach (Member m in p.Members)
            {
                long peer = CharacterServer.PeerOfCharacter(m.Name);
                if (peer == 0) continue;
                SendView(p, m.Name, peer);
                if (note != null) Visits.Tell(peer, note, false);
            }
        }

        /// <summary>
        /// Party version last sent to each player's client; Games resends the view when the party's
        /// version moves past it.
        /// </summary>
        static readonly Dictionary<string, long> ViewSent = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the client view. A member online here shows as "here" with his live class, others
        /// show the party's state for them; the leader's realm is sent by id and by name.
        /// </summary>
        private static void SendView(XParty p, string name, long peer)
        {
            JArray members = new JArray();
            foreach (Member m in p.Members)
            {
                string st = p.StateOf(m);
                bool here = OnlineHere(m.Name);
                members.Add(new JObject {
                    ["name"] = m.Name, ["realm"] = m.Realm, ["realmName"] = VisitUses.RealmNameOf(m.Realm),
                    ["state"] = here ? "here" : st,
                    ["cls"] = here ? (CharacterServer.ByName(m.Name)?.ClassId ?? m.Cls) : m.Cls,
                });
            }
            Member leader = p.Get(p.Leader);
            Visits.Send(peer, "xparty", new JObject {
                ["id"] = p.Id, ["leader"] = p.Leader, ["leaderRealm"] = leader != null ? leader.Realm : null,
                ["leaderRealmName"] = VisitUses.RealmNameOf(leader?.Realm ?? Me),
                ["here"] = Me, ["raid"] = p.Raid, ["members"] = members,
            });
            ViewSent[name] = p.Version;
        }
        /// <summary>
        /// Expiries run once a second even when parties are off; the seen, owner and games passes
        /// follow only when on.
        /// </summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            long now = Visits.Now;

            // An outgoing invitation and its inviter are forgotten after 120 seconds, so OnAnswer
            // ignores a late reply.
            foreach (string k in Sent.Where(kv => now - kv.Value > 120L).Select(kv => kv.Key).ToList())
            {
                Sent.Remove(k); PendingInviters.Remove(k);
            }
            // An incoming invitation older than 120 seconds is dropped, and Answer then reports it
            // ended.
            foreach (string k in Invites.Where(kv =>
                (long?)kv.Value["at"] is long a && now - a > 120L).Select(kv => kv.Key).ToList())
            {
                Invites.Remove(k);
            }

            if (!On) return;

            if (Time.time >= _nextSeen)
            {
                _nextSeen = Time.time + 15f;
                foreach (XParty p in Records.Values.ToList())
                {
                    // A mirror without news for MirrorSeconds is ended locally as if the owner had
                    // said so; every other record sends its seen-report.
                    if (!p.Mine && now - p.Touched > MirrorSeconds)
                        ApplyState(p.Owner, new JObject { ["id"] = p.Id, ["ended"] = true });
                    else SendSeen(p);
                }
                // Owner upkeep runs after the reports, so this realm's own members have just been
                // marked seen.
                foreach (XParty p in Records.Values.Where(x => x.Mine).ToList())
                    OwnerTick(p);
            }

            if (Time.time >= _nextGames)
            {
                _nextGames = Time.time + 3f;
                foreach (XParty p in Records.Values.ToList()) Games(p);
            }
        }
        /// <summary>
        /// Reports which members are online here, with their class and voice and this realm's
        /// version of the party. When the leader is here, the raid flag is read from him and the
        /// first other member in his registry party, or an empty name if there is none. A realm
        /// with nobody online still sends an empty list, which lets the owner clear members placed
        /// here.
        /// </summary>
        private static void SendSeen(XParty p)
        {
            JArray names = new JArray(p.Members.Where(m => OnlineHere(m.Name)).Select(m => (object)m.Name).ToArray());
            JObject r = new JObject { ["id"] = p.Id, ["names"] = names, ["ver"] = p.Version };
            JObject cls = new JObject(), voices = new JObject();
            foreach (string n in names.Select(t => (string)t))
            {
                cls[n] = CharacterServer.ByName(n)?.ClassId ?? "";
                string v = VoiceOf(n);
                if (v != null) voices[n] = v;
            }
            r["cls"] = cls; r["voice"] = voices;
            if (OnlineHere(p.Leader))
                r["raid"] = PartyRegistry.SameRaid(p.Leader, p.Members.Select(m => m.Name).FirstOrDefault(n =>
                    !string.Equals(n, p.Leader, StringComparison.OrdinalIgnoreCase) && PartyRegistry.SameParty(n, p.Leader)) ?? "");
            if (p.Mine) OnSeen(Me, r);  // this realm's own members
            else HubNotes.Send(SeenType, p.Owner, r);
        }
        /// <summary>
        /// Every 3 seconds, for every record: refreshes views for members connected here whose
        /// version is stale, and forgets the sent version of the rest. When two or more members are
        /// here it merges them into one local group, and when the leader is here it pulls his local
        /// group mates into the cross-realm party.
        /// </summary>
        private static void Games(XParty p)
        {
            List<string> local =
                p.Members.Where(m => CharacterServer.PeerOfCharacter(m.Name) != 0)
                         .Select(m => m.Name)
                         .ToList();
            foreach (Member gone in p.Members.Where(m => !local.Contains(m.Name)))
                ViewSent.Remove(gone.Name);
            foreach (string n in local)
            {
                if (!ViewSent.TryGetValue(n, out long v) || v != p.Version) SendView(p, n, CharacterServer.PeerOfCharacter(n));
            }
            if (local.Count >= 2)
            {
                // The head the members here gather under: the party's leader if he is here, otherwise the one with
                // the most party members here, a group leader first.
                string head = local.FirstOrDefault(n => string.Equals(n, p.Leader, StringComparison.OrdinalIgnoreCase))
                    ?? local.OrderByDescending(n => local.Count(o => PartyRegistry.SameParty(n, o)))
                            .ThenByDescending(n => PartyRegistry.LeadsGroup(n))
                            .First();
                long hp = CharacterServer.PeerOfCharacter(head);
                // Each member here outside the head's group is asked to join it, with the head's
                // client told to add him; Once limits this to once per 20 seconds for each pair.
                foreach (string joiner in local.Where(n => n != head && !PartyRegistry.SameParty(n, head)))
                {
                    if (Once("add|" + head + "|" + joiner, 20L))
                    {
                        Visits.Send(hp, "party_add", new JObject { ["name"] = joiner });
                        Visits.Send(CharacterServer.PeerOfCharacter(joiner), "party_join",
                            new JObject { ["leader"] = head, ["regroup"] = true });
                        Note(p.Id + ": " + joiner + " into " + head + "'s party here");
                    }
                }
                // When the head is the party leader but does not lead the local group, the group's
                // current leader here is asked to hand the lead to him.
                if (string.Equals(head, p.Leader, StringComparison.OrdinalIgnoreCase) && !PartyRegistry.LeadsGroup(head))
                {
                    string other = local.FirstOrDefault(n => n != head && PartyRegistry.LeadsGroup(n)
                        && PartyRegistry.SameParty(n, head));
                    if (other != null && Once("lead|" + other + "|" + head, 20L))
                        Visits.Send(CharacterServer.PeerOfCharacter(other), "party_lead", new JObject { ["name"] = head });
                }
            }
            // Registry group mates of a leader who is here, and who are in no cross-realm party,
            // are sent as joins to the owner, at most once per 15 seconds each.
            if (local.Contains(p.Leader, StringComparer.OrdinalIgnoreCase))
                foreach (string joiner in PartyRegistry.RosterOf(p.Leader)
                             .Where(x => !p.Has(x) && PartyRegistry.SameParty(p.Leader, x) && Find(x) == null).ToList())
                    if (Once("join|" + p.Id + "|" + joiner, 15L))
                    {
                        JObject j = new JObject { ["id"] = p.Id, ["name"] = joiner, ["home"] = HomeOf(joiner), ["realm"] = Me };
                        if (p.Mine) OnJoin(Me, j); else HubNotes.Send(JoinType, p.Owner, j);
                    }
        }
        /// <summary>
        /// Returns true and stamps the key unless it was stamped within `seconds`. For example,
        /// with 20 seconds: a call at 100 is true, at 110 false, at 121 true. Beyond 500 keys,
        /// stamps older than MoveSeconds are pruned.
        /// </summary>
        private static bool Once(string key, long seconds)
        {
            if (Asked.TryGetValue(key, out long at) && Visits.Now - at < seconds) return false;
            Asked[key] = Visits.Now;
            if (Asked.Count > 500)
                foreach (string k in Asked.Where(kv => Visits.Now - kv.Value > MoveSeconds).Select(kv => kv.Key).ToList())
                    Asked.Remove(k);
            return true;
        }

        /// <summary>
        /// A member online here is told directly; otherwise a system line addressed only to him
        /// goes to the realm he was last placed on.
        /// </summary>
        private static void TellOne(XParty p, string name, string text)
        {
            Member m = p.Get(name);
            if (m == null) return;
            if (OnlineHere(name))
            {
                Visits.Tell(name, text, false);
                return;
            }
            if (!string.IsNullOrEmpty(m.Realm))
                HubNotes.Send(LineType, m.Realm, new JObject {
                    ["id"] = p.Id, ["system"] = true, ["text"] = text, ["to"] = new JArray(name),
                });
        }

        /// <summary>
        /// One system line goes to each distinct realm with a member, where OnLine delivers it to
        /// that realm's connected members.
        /// </summary>
        private static void TellAll(XParty p, string text)
        {
            foreach (string realm in p.Members.Select(m => m.Realm).Where(r => !string.IsNullOrEmpty(r)).Distinct())
            {
                JObject line = new JObject { ["id"] = p.Id, ["system"] = true, ["text"] = text };
                if (realm == Me) OnLine(Me, line);
                else HubNotes.Send(LineType, realm, line);
            }
        }

        /// <summary>
        /// Entry point for player requests: sender is the player's peer, `me` his character name;
        /// kick and promote targets are normalised with Proper.
        /// </summary>
        internal static void Request(long sender, string me, string op, JObject a)
        {
            if (!On)
            {
                Visits.Tell(sender, "Parties with other realms are off on this realm.", false);
                return;
            }
            switch (op)
            {
                case InviteType: Invite(sender, me, (string)a["target"] ?? ""); return;
                case AnswerType: Answer(sender, me, (string)a["id"] ?? "", (bool?)a["accept"] ?? false); return;
                case "party_say": Say(me, (string)a["text"] ?? ""); return;
                case "party_leave": Op(sender, me, "leave", null); return;
                case "party_kick": Op(sender, me, "kick", CharacterServer.Proper((string)a["name"] ?? "")); return;
                case "party_promote": Op(sender, me, "promote", CharacterServer.Proper((string)a["name"] ?? "")); return;
                case "party_disband": Op(sender, me, "disband", null); return;
                case "party_travel": Travel(sender, me); return;
                // A state request just resends the player's current view.
                case StateType:
                {
                    XParty p = Find(me);
                    if (p != null) SendView(p, me, sender);
                    return;
                }
            }
        }

        /// <summary>
        /// The op goes to the owner; if that send fails, the player is told. A leave also takes
        /// effect locally at once: he leaves this realm's record, his client is told the party
        /// ended, and a mirror with nobody online here is dropped.
        /// </summary>
        private static void Op(long sender, string me, string op, string target)
        {
            XParty p = Find(me);
            if (p == null) return;
            JObject c = new JObject { ["id"] = p.Id, ["by"] = me, ["op"] = op, ["target"] = target };
            if (p.Mine) OnOp(Me, c);
            else HubNotes.Send(OpType, p.Owner, c,
                e => Visits.Tell(sender, "Your party's realm can't be reached right now.", false));
            if (op == "leave")
            {
                p.Members.RemoveAll(m => string.Equals(m.Name, me, StringComparison.OrdinalIgnoreCase));
                ViewSent.Remove(me);
                Visits.Send(sender, "xparty", new JObject { ["ended"] = true });
                if (!p.Mine && p.Members.All(m => !OnlineHere(m.Name)))
                    Records.Remove(p.Id);
            }
        }

        /// <summary>
        /// Target must be Name@Realm: IndexOf gives -1 with no '@' and 0 with an empty name, and
        /// both are refused. The realm must be known and not this one, the inviter must lead, and
        /// the party must have room and not already hold the name.
        /// </summary>
        private static void Invite(long sender, string me, string target)
        {
            int at = target.IndexOf('@');
            if (at <= 0)
            {
                Visits.Tell(sender, "Invite a player of another realm as Name@Realm.", false);
                return;
            }
            string name = CharacterServer.Proper(target.Substring(0, at).Trim());
            string realm = VisitMail.RealmIdOf(target.Substring(at + 1).Trim());
            if (realm == null)
            {
                Visits.Tell(sender, "No realm called " + target.Substring(at + 1).Trim() + " is known.", false);
                return;
            }
            if (realm == Me)
            {
                Visits.Tell(sender, name + " is on this realm: invite them as usual.", false);
                return;
            }
            XParty p = Find(me);
            if (p != null && !string.Equals(p.Leader, me, StringComparison.OrdinalIgnoreCase))
            {
                Visits.Tell(sender, "Only your party's leader can invite.", false);
                return;
            }
            // Without a cross-realm party, a player in a local group of more than one must be its
            // group leader to invite.
            if (p == null && PartyRegistry.RosterOf(me).Count() > 1 && !PartyRegistry.LeadsGroup(me))
            {
                Visits.Tell(sender, "Only your party's leader can invite.", false);
                return;
            }
            if (p != null && p.Members.Count >= Cap(p))
            {
                Visits.Tell(sender, "Your party is full.", false);
                return;
            }
            if (p != null && p.Has(name))
            {
                Visits.Tell(sender, name + " is already in your party.", false);
                return;
            }
            // Sent and PendingInviters share the invite id, so OnAnswer can find the inviter and
            // the 120-second expiry in Tick clears both.
            string id = "p-" + RealmCrypto.RandomHex(10);
            Sent[id] = Visits.Now;
            PendingInviters[id] = me;
            HubNotes.Send(InviteType, realm, new JObject {
                ["id"] = id, ["from"] = me, ["fromRealm"] = Me, ["fromRealmName"] = Visits.RealmName, ["to"] = name,
            }, e => Visits.Tell(sender, "That realm can't be reached right now.", false));
            Visits.Tell(sender, "You invited " + name + " on " + VisitUses.RealmNameOf(realm) + ".", false);
            Note(me + " invites " + name + "@" + realm);
        }

        /// <summary>
        /// On the target's realm: refused if he is not connected here or is already in a
        /// cross-realm or registry party; otherwise the invitation is stored with its arrival time
        /// and sending realm, and the player is shown it.
        /// </summary>
        private static void OnInvite(string from, JObject inv)
        {
            string to = (string)inv["to"] ?? "";
            long peer = CharacterServer.PeerOfCharacter(to);
            string id = (string)inv["id"] ?? "";
            string why = peer == 0
                ? to + " isn't playing on " + Visits.RealmName + " right now."
                : Find(to) != null || PartyRegistry.RosterOf(to).Any(n =>
                      !string.Equals(n, to, StringComparison.OrdinalIgnoreCase) && PartyRegistry.SameParty(n, to))
                    ? to + " is in a party already."
                    : null;
            if (why != null)
            {
                HubNotes.Send(AnswerType, from, new JObject { ["id"] = id, ["from"] = to, ["accept"] = false, ["why"] = why });
                return;
            }
            inv["at"] = Visits.Now;
            inv["realm"] = from;
            Invites[id] = inv;
            Visits.Send(peer, InviteType, new JObject {
                ["id"] = id,
                ["text"] = (string)inv["from"] + " of " + (string)inv["fromRealmName"] + " invites you to their party.",
            });
        }

        /// <summary>
        /// The invitation must still exist and be addressed to this player; it is removed before
        /// the reply goes out, so it cannot be answered twice. On accept the player is offered
        /// travel to the inviter's realm.
        /// </summary>
        private static void Answer(long sender, string me, string id, bool accept)
        {
            if (!Invites.TryGetValue(id, out JObject inv) || !string.Equals((string)inv["to"], me, StringComparison.OrdinalIgnoreCase))
            {
                Visits.Tell(sender, "That invitation has ended.", false);
                return;
            }
            Invites.Remove(id);
            HubNotes.Send(AnswerType, (string)inv["realm"], new JObject {
                ["id"] = id, ["from"] = me, ["accept"] = accept, ["realm"] = Me, ["home"] = HomeOf(me),
            });
            if (!accept) return;
            string realmName = (string)inv["fromRealmName"];
            Visits.Tell(sender, "You joined " + (string)inv["from"] + "'s party. They play on " + realmName + ".", false);
            Visits.Send(sender, "party_travel_ask", new JObject {
                ["realmName"] = realmName,
                ["text"] = "Travel to " + realmName + " to play with " + (string)inv["from"] + "? You stay in the party either way.",
            });
        }

        /// <summary>
        /// Replies to unknown or expired invitations are ignored. A decline is told to the inviter
        /// with its reason. On accept, an inviter without a cross-realm party gets one owned here,
        /// led by him and holding his free registry group mates, and the join is routed to the
        /// owner.
        /// </summary>
        private static void OnAnswer(string from, JObject a)
        {
            string id = (string)a["id"] ?? "";
            string name = (string)a["from"] ?? "";
            if (!Sent.ContainsKey(id) || !PendingInviters.TryGetValue(id, out string inviter)) return;
            Sent.Remove(id);
            PendingInviters.Remove(id);
            if (!((bool?)a["accept"] ?? false))
            {
                Note(name + "@" + from + " declined (" + ((string)a["why"] ?? "declined") + ")");
                string why = (string)a["why"];
                Visits.Tell(inviter, name + " of " + VisitUses.RealmNameOf(from) + " declined the party invitation"
                    + (why != null ? ": " + why : "."), false);
                return;
            }
            XParty p = Find(inviter);
            if (p == null)
            {
                List<string> all = new List<string> { inviter };
                all.AddRange(PartyRegistry.RosterOf(inviter).Where(n =>
                    !string.Equals(n, inviter, StringComparison.OrdinalIgnoreCase)
                    && PartyRegistry.SameParty(inviter, n) && Find(n) == null));
                p = new XParty { Id = "xp-" + RealmCrypto.RandomHex(10), Owner = Me, Leader = inviter, Touched = Visits.Now };
                foreach (string n in all)
                    p.Members.Add(new Member { Name = n, Home = HomeOf(n), Realm = Me,
                        Cls = CharacterServer.ByName(n)?.ClassId ?? "", Seen = Visits.Now, Joined = Visits.Now });
                Records[p.Id] = p;
                Note(p.Id + ": made by " + inviter + "'s invitation of " + name + "@" + from);
            }
            JObject j = new JObject {
                ["id"] = p.Id, ["name"] = name, ["realm"] = (string)a["realm"] ?? from, ["home"] = (string)a["home"] ?? from,
            };
            if (p.Mine) OnJoin(Me, j); else HubNotes.Send(JoinType, p.Owner, j);
            Note(name + "@" + from + " joined " + inviter + "'s party");
        }

        /// <summary>
        /// The text is cleaned and capped at 255 characters. Connected members here get it unless
        /// they are the speaker or in his registry party, and each other realm with a member gets
        /// it once.
        /// </summary>
        private static void Say(string me, string text)
        {
            text = ChatChannels.Clean(text, false, 255);
            XParty p = Find(me);
            if (text.Length == 0 || p == null) return;
            JObject line = new JObject { ["id"] = p.Id, ["from"] = me, ["realmName"] = Visits.RealmName, ["text"] = text };
            foreach (Member m in p.Members.Where(x =>
                !string.Equals(x.Name, me, StringComparison.OrdinalIgnoreCase) && !PartyRegistry.SameParty(me, x.Name)))
            {
                long peer = CharacterServer.PeerOfCharacter(m.Name);
                if (peer != 0) Visits.Send(peer, LineType, line);
            }
            foreach (string realm in p.Members.Select(m => m.Realm).Where(r => !string.IsNullOrEmpty(r) && r != Me).Distinct())
                HubNotes.Send(LineType, realm, line);
        }

        /// <summary>
        /// Delivers a line to members connected here other than its sender, limited to the "to"
        /// list when one is given; system lines arrive as plain tells.
        /// </summary>
        private static void OnLine(string from, JObject line)
        {
            if (!Records.TryGetValue((string)line["id"] ?? "", out XParty p)) return;
            JArray toList = line["to"] as JArray;
            HashSet<string> to = toList == null
                ? null
                : new HashSet<string>(toList.Select(t => (string)t), StringComparer.OrdinalIgnoreCase);
            foreach (Member m in p.Members.Where(x =>
                !string.Equals(x.Name, (string)line["from"], StringComparison.OrdinalIgnoreCase) && (to == null || to.Contains(x.Name))))
            {
                long peer = CharacterServer.PeerOfCharacter(m.Name);
                if (peer == 0) continue;
                if ((bool?)line["system"] ?? false)
                    Visits.Tell(peer, (string)line["text"], false);
                else
                    Visits.Send(peer, LineType, new JObject {
                        ["from"] = line["from"], ["realmName"] = line["realmName"], ["text"] = line["text"],
                    });
            }
        }

        /// <summary>
        /// Sends the player to the leader's realm. A visitor may only go home, and only when his
        /// home is that realm; a player with a trip already active for his account gets no message.
        /// A failed trip is reported with its reason.
        /// </summary>
        private static void Travel(long sender, string me)
        {
            XParty p = Find(me);
            Member leader = p?.Get(p.Leader);
            if (leader == null || string.IsNullOrEmpty(leader.Realm))
            {
                Visits.Tell(sender, "You are not in a party with players of other realms.", false);
                return;
            }
            if (leader.Realm == Me)
            {
                Visits.Tell(sender, p.Leader + " plays on this realm.", false);
                return;
            }
            if (CharacterServer.IsVisitorName(me))
            {
                VisitHost.Visitor v = VisitHost.Of(me);
                if (v != null && v.Home == leader.Realm)
                {
                    VisitHost.GoHome(me, "You travel home to " + v.HomeName + ", where " + p.Leader + " plays.", false);
                    return;
                }
                Visits.Tell(sender, "You are visiting this realm: go home first.", false);
                return;
            }
            if (VisitHome.ActiveForAccount(CharacterServer.AccountOf(sender)) != null) return;
            ZNetPeer zp = ZNet.instance.GetPeer(sender);
            VisitHome.Begin(sender, "party", leader.Realm, new JObject { ["leader"] = p.Leader },
                zp != null ? zp.m_refPos : Vector3.zero,
                why =>
                {
                    if (why != null) Visits.TripFailed(sender, "Can't join your party: " + why);
                });
        }

        /// <summary>
        /// PendingInviters maps outgoing invite ids to the inviting character; Asked holds the Once
        /// stamps; Log holds the newest party log lines.
        /// </summary>
        static readonly Dictionary<string, string> PendingInviters = new Dictionary<string, string>();
        static readonly Dictionary<string, long> Asked = new Dictionary<string, long>();
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Test seams: TestOnline counts names as online here, TestPartied forces PartiedWithLocal,
        /// TestVoice overrides VoiceOf; VoiceSent holds the last voice map sent to each player.
        /// </summary>
        public static readonly HashSet<string> TestOnline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static readonly HashSet<string> TestPartied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, string> TestVoice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> VoiceSent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Values of zero or below mean the built-in grace times apply.
        /// </summary>
        public static long TestOfflineGrace = -1L;
        public static long TestLeaderGrace = -1L;

        /// <summary>
        /// Lets another path register an outgoing invite's inviter under its id so OnAnswer can
        /// match the reply.
        /// </summary>
        internal static void RememberInviter(string id, string inviter) => PendingInviters[id] = inviter;

        // ------------------------------------------------------------ test seams

        public static object State() => new
        {
            parties = Records.Values.Select(p => new {
                p.Id, p.Owner, p.Leader, p.Version, p.Raid, Mine = p.Mine,
                members = p.Members.Select(m => new { m.Name, m.Home, m.Realm, state = p.StateOf(m), here = OnlineHere(m.Name), m.Cls, m.Voice }).ToArray(),
            }).ToArray(),
            partyOf = Records.Values.SelectMany(p => p.Members.Select(m => new { m.Name, p.Leader, p.Owner }))
                       .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key,
                       g => g.First().Leader + "@" + g.First().Owner, StringComparer.OrdinalIgnoreCase), voices = TestVoice,
            invites = Invites.Keys.ToArray(), PendingInviters = new Dictionary<string, string>(PendingInviters), online = TestOnline.ToArray(), log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
        };
        /// <summary>
        /// Dispatches a note as if it came from realm `from`; LeftType has no case here.
        /// </summary>
        public static void TestNote(string type, string from, JObject note)
        {
            switch (type)
            {
                case InviteType: OnInvite(from, note); break;
                case AnswerType: OnAnswer(from, note); break;
                case StateType: OnState(from, note); break;
                case LineType: OnLine(from, note); break;
                case SeenType: OnSeen(from, note); break;
                case MoveType: OnMove(from, note); break;
                case JoinType: OnJoin(from, note); break;
                case OpType: OnOp(from, note); break;
            }
        }
        /// <summary>
        /// Ends any record holding the leader or a listed member, then builds a party owned here.
        /// Joined increases with list order, and a leader not in the list is put first with an
        /// earlier Joined. The closing Changed broadcasts it as version 1.
        /// </summary>
        public static string TestMake(string leader, JArray members)
        {
            foreach (XParty p in Records.Values.Where(x => x.Has(leader) || members.Any(m => x.Has((string)m["name"]))).ToList())
                End(p, "The party ended.", false);
            XParty q = new XParty { Id = "xp-test" + RealmCrypto.RandomHex(4), Owner = Me, Leader = leader, Touched = Visits.Now };
            foreach (JObject m in members.OfType<JObject>())
                q.Members.Add(new Member { Name = (string)m["name"], Realm = (string)m["realm"] ?? Me, Home = (string)m["home"] ?? Me,
                    Seen = Visits.Now, Joined = Visits.Now + q.Members.Count });
            if (!q.Has(leader)) q.Members.Insert(0, new Member { Name = leader, Realm = Me, Home = Me, Seen = Visits.Now, Joined = Visits.Now - 1 });
            Records[q.Id] = q;
            Changed(q, null);
            return q.Id;
        }
        /// <summary>
        /// Clears records, caches, test sets and grace overrides; Invites, Sent, PendingInviters,
        /// TestPartied and Log are left as they are.
        /// </summary>
        public static void TestReset()
        {
            Records.Clear(); ViewSent.Clear();
            Asked.Clear(); TestOnline.Clear(); TestVoice.Clear(); VoiceSent.Clear();
            TestOfflineGrace = TestLeaderGrace = -1;
        }
    }
}
