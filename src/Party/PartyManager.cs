using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.Social;
using ValheimMMO.World;

namespace ValheimMMO.Party
{
    public static class PartyManager
    {
        /// <summary>In a raid each group of five works as its own party.</summary>
        public const int PartySize = 5;
        public const int RaidSize  = 30;
        public const int GroupSize = 5;
        /// <summary>
        /// This is 30 / 5 = 6 groups, stored 0..5 and shown to players as 1..6.
        /// </summary>
        public const int RaidGroups = RaidSize / GroupSize;

        public static int MaxSize => IsRaid ? RaidSize : PartySize;

        /// <summary>Whether this party is a raid</summary>
        public static bool IsRaid = false;

        /// <summary>The raid is on, and what it actually means.</summary>
        public static readonly string RaidNotice =
            "The party is now a raid (up to " + RaidSize + ", in groups of " + GroupSize + "). In a raid, only bosses and dungeons give XP and quest progress.";

        /// <summary>Invites expire after this many seconds.</summary>
        public const float InviteTimeout = 60f;

        public static readonly List<PartyMember> Members = new List<PartyMember>();
        public static readonly Dictionary<long, MemberStatus> Status = new Dictionary<long, MemberStatus>();

        /// <summary>Who leads the party. Only the leader changes the party's settings.</summary>
        public static long LeaderPeer = 0L;

        /// <summary>Pending invite: who invited us, and their name</summary>
        public static long PendingInviteFrom { get; private set; } = 0L;
        public static string PendingInviteName { get; private set; }

        public static LootMode Mode = LootMode.NeedGreed;

        private static int _roundRobin = 0;
        private static float _pendingInviteAt;
        private static ZRoutedRpc _registeredOn;

        private static float _nextStatus;
        private static float _nextOnlineCheck;
        private static readonly Dictionary<long, float> OfflineSince = new Dictionary<long, float>();

        private static long _joining;
        private static float _joiningAt;

        /// <summary>Whether we are with at least one other member</summary>
        public static bool InParty => Members.Count > 1;

        public static long MyPeer => ZNet.GetUID();
        /// <summary>
        /// Alone counts as leader, so solo players can set loot rules or add simulated members
        /// without a party.
        /// </summary>
        public static bool IsLeader => !InParty || LeaderPeer == MyPeer;

        /// <summary>Which five of the raid are ours</summary>
        public static int MyGroup =>
            Members.FirstOrDefault(m => m.Self())?.Group ?? 0;

        public static bool InMyGroup(PartyMember m) => !IsRaid || m.Group == MyGroup;

        public static int GroupCount(int group) => Members.Count(m => m.Group == group);

        /// <summary>An assistant can arrange our raid - who sits where - and do nothing else. Only the leader renames, promotes, leaves or disbands.</summary>
        public static bool IsAssistant => IsRaid && (Members.FirstOrDefault(m => m.Self())?.Assistant ?? false);

        public static bool CanArrange => IsRaid && InParty && (IsLeader || IsAssistant);

        public static IEnumerable<PartyMember> MyGroupMembers => Members.Where(InMyGroup);

        /// <summary>The lowest group that still has room, so the five fill before six is opened.</summary>
        private static int FreeGroup()
        {
            for (int g = 0; g < RaidGroups; g++)
                if (GroupCount(g) < GroupSize) return g;
            // With every group full this still returns the last group, so the caller gets a valid
            // index, not an out-of-range one.
            return RaidGroups - 1;
        }

        /// <summary>Invites do not last forever: a forgotten one stops working after a minute</summary>
        public static bool HasInvite => PendingInviteFrom != 0L && Time.time - _pendingInviteAt < InviteTimeout;

        /// <summary>
        /// Called from the client state tick: refreshes our status, shares it with the group,
        /// and keeps the party list honest after logouts.
        /// </summary>
        public static void Tick()
        {
            // A new session brings a new ZRoutedRpc instance, and handlers registered on the old
            // one would never fire. Comparing instances re-registers exactly once per session.
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
                RegisterRpcs();

            if (Player.m_localPlayer == null)
            {
                // Logged out. The statics survive a return to the main menu, so the party
                // would come back with your old character.
                if (Members.Count > 0 && (ZNet.instance == null || Game.instance == null)) Reset();
                return;
            }

            // An invite that timed out still holds a spot at the inviter - decline it.
            if (PendingInviteFrom != 0L && !HasInvite) Decline(silent: true);

            if (!InParty) return;

            if (Time.time >= _nextStatus)
            {
                // A raid has up to 29 recipients per send, so status goes out every 2 seconds
                // instead of every second.
                _nextStatus = Time.time + (IsRaid ? 2f : 1f);
                SendStatus();
            }

            if (Time.time >= _nextOnlineCheck)
            {
                _nextOnlineCheck = Time.time + 2f;
                CheckOnline();
            }
        }

        private static void RegisterRpcs()
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_PartyInvite", RPC_Invite);
            _registeredOn.Register<string, string>("ValheimMMO_PartyJoin", RPC_Join);
            _registeredOn.Register<string>("ValheimMMO_PartyDecline", RPC_Decline);
            _registeredOn.Register("ValheimMMO_PartyLeave", RPC_Leave);
            _registeredOn.Register<ZPackage>("ValheimMMO_PartyState", RPC_State);
            _registeredOn.Register<ZPackage>("ValheimMMO_PartyStatus", RPC_Status);
            _registeredOn.Register<int>("ValheimMMO_PartyRole", PartyRoles.RPC_Role);
            _registeredOn.Register<string, int>(ArrangeRpc, RPC_Arrange);
            LootRolls.RegisterRpcs(_registeredOn);
            MasterLoot.RegisterRpcs(_registeredOn);
            SoftReserve.RegisterRpcs(_registeredOn);
            KillCredit.RegisterRpcs(_registeredOn);
            PersonalLootPatches.RegisterRpcs(_registeredOn);
            PartyChat.RegisterRpcs(_registeredOn);
            Combat.RegisterRpcs(_registeredOn);
            SpellFx.RegisterRpcs(_registeredOn);
            AbilityKit.RegisterRpcs(_registeredOn);
            Auras.RegisterRpcs(_registeredOn);
            CrowdControl.RegisterRpcs(_registeredOn);
            SpellTrinkets.RegisterRpcs(_registeredOn);
            MobLevels.RegisterRpcs(_registeredOn);
            SharedQuestDrops.RegisterClient(_registeredOn);
        }

        private static void Reset()
        {
            Members.Clear();
            Status.Clear();
            OfflineSince.Clear();
            LeaderPeer = 0L;
            IsRaid = false;
        }

        /// <summary>The class you'd bring to a party</summary>
        private static string MyClass() =>
            Player.m_localPlayer != null ? ProgressionData.Get(Player.m_localPlayer).ClassId : "";

        /// <summary>Our own class in this party</summary>
        public static string MyClassId => MyClass();

        public static PartyRole MyRole =>
            InParty ? Members.FirstOrDefault(m => m.Self())?.Role ?? PartyRole.None : PartyRole.None;

        public static void ApplyRole(PartyMember m, PartyRole r)
        {
            if (m.Role == r) return;
            m.Role = r;
            if (r != PartyRole.None)
                PartyChat.Show(null, m.Name + " is the party's " + PartyRoles.Name(r).ToLowerInvariant() + ".", "#7fd4ff");
            BroadcastState();
        }

        /// <summary>Someone new is looking at the party - send the current picture again</summary>
        public static void Resend() { if (IsLeader && InParty) BroadcastState(); }

        /// <summary>
        /// A party that is just forming starts with ourselves, as its leader and first member.
        /// </summary>
        private static void EnsureOwnParty()
        {
            if (Members.Count > 0) return;
            LeaderPeer = MyPeer;
            Members.Add(new PartyMember { PeerId = MyPeer, Name = Player.m_localPlayer.GetPlayerName(), ClassId = MyClass(),
                                          Role = PartyRoles.Default(MyClass()) });
        }

        /// <summary>The item roles of the party's classes; just our own when alone</summary>
        public static List<ItemRole> MemberRoles()
        {
            var roles = new List<ItemRole>();
            if (Members.Count == 0) roles.Add(ItemRoles.RoleOfClass(MyClass()));
            else roles.AddRange(Members.Select(m => ItemRoles.RoleOfClass(m.Self() ? MyClass() : m.ClassId)));
            // Classes whose role is Any add no constraint and are dropped. The list may be empty.
            roles.RemoveAll(r => r == ItemRole.Any);
            return roles;
        }

        /// <summary>Whether a member is us; a simulated member never is</summary>
        public static bool Self(this PartyMember m) => !m.Simulated && m.PeerId == MyPeer;

        /// <summary>
        /// Next person in a fair round robin - but only one who is around. If nobody in
        /// the party is in range, we take it ourselves.
        /// </summary>
        public static PartyMember NextRoundRobin(Vector3 point)
        {
            if (Members.Count == 0) return null;
            for (int tries = 0; tries < Members.Count; tries++)
            {
                // The counter advances on every try, so a member skipped for being out of range
                // loses that turn. There are at most Members.Count tries before we fall back to
                // ourselves.
                var candidate = Members[_roundRobin % Members.Count];
                _roundRobin++;
                if (InLootRange(candidate, point)) return candidate;
            }
            // This is null when Members is not empty but does not list us.
            return Members.FirstOrDefault(m => m.Self());
        }

        /// <summary>
        /// Whether this member is close enough to the corpse to decide over it.
        /// You cannot roll on drops you were never there to fight for.
        /// </summary>
        public static bool InLootRange(PartyMember m, Vector3 point)
        {
            if (m.Self() || m.Simulated) return true; // ourselves are here by definition

            Status.TryGetValue(m.PeerId, out var st);
            // Fresh shared status wins. A member without it counts only if their character is
            // loaded nearby, which BodyOf finds through the ZDO owner.
            if (st != null && st.Fresh)
                return Vector3.Distance(st.Position, point) <= LootRange;
            return BodyOf(m) is Player p && Vector3.Distance(p.transform.position, point) <= LootRange;
        }

        /// <summary>How close people must be to a death to be owed a cut of its loot</summary>
        public const float LootRange = 100f;

        /// <summary>The party members who fought near a point, excluding ourselves</summary>
        public static List<long> MembersNear(Vector3 point, float range)
        {
            var near = new List<long>();
            foreach (var m in Members)
            {
                if (m.Simulated || m.Self()) continue;

                Status.TryGetValue(m.PeerId, out var st);
                if (st != null && st.Fresh)
                {
                    // A dead member with fresh status is never counted, and is not retried through
                    // the loaded-body check.
                    if (!st.Dead && Vector3.Distance(st.Position, point) <= range) near.Add(m.PeerId);
                    continue;
                }
                if (BodyOf(m) is Player p && !p.IsDead() && Vector3.Distance(p.transform.position, point) <= range)
                    near.Add(m.PeerId);
            }
            return near;
        }

        /// <summary>Find a party member's character in the currently loaded players</summary>
        private static Player BodyOf(PartyMember m)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                var nview = p != null ? p.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid() && nview.GetZDO().GetOwner() == m.PeerId)
                    return p;
            }
            return null;
        }

        public static PartyMember Find(string name) =>
            Members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>People logged in on this server, by name</summary>
        public static List<KeyValuePair<string, long>> OnlinePlayers()
        {
            var result = new List<KeyValuePair<string, long>>();
            if (ZNet.instance == null) return result;
            foreach (var p in ZNet.instance.GetPlayerList())
            {
                long uid = p.m_characterID.UserID;
                // An id of 0 is skipped along with our own id, so callers never get ourselves or
                // an entry without an id.
                if (uid != 0L && uid != MyPeer) result.Add(new KeyValuePair<string, long>(p.m_name, uid));
            }
            return result;
        }

        // ---------- commands ----------

        /// <summary>Invite by in-game name. Returns a message for the player.</summary>
        public static string Invite(string name) => Invite(name, false);

        /// <summary>
        /// byRealm bypasses the cross-world leader check, while plain player commands stay
        /// gated on being that world's leader.
        /// </summary>
        public static string Invite(string name, bool byRealm)
        {
            var me = Player.m_localPlayer;
            if (me == null) return "Not in game";
            if (!byRealm && VisitClient.CrossPartyActive && !VisitClient.XLeads(me.GetPlayerName()))
                return "Only the party leader can invite";
            // In a party only the leader recruits.
            if (InParty && !IsLeader) return "Only the party leader can invite";
            // "Name@World" reaches a player of another world.
            if (name != null && name.IndexOf('@') > 0)
            {
                VisitClient.Request("party_invite", new Newtonsoft.Json.Linq.JObject { ["target"] = name.Trim() });
                return "Inviting " + name.Trim() + "...";
            }
            if (Members.Count >= MaxSize)
                return IsRaid ? "The raid is full" : "Party is full (convert it to a raid for up to " + RaidSize + ")";
            if (Find(name) != null) return name + " is already in your party";

            foreach (var p in OnlinePlayers())
            {
                if (!string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(p.Value, "ValheimMMO_PartyInvite", me.GetPlayerName());
                // The table is wiped entirely once it passes 64 entries. Any invite still
                // outstanding then loses its right to join or decline.
                if (Invited.Count > 64) Invited.Clear();
                // The time is kept so RPC_Join can refuse joins more than 300 seconds after the
                // invite.
                Invited[p.Value] = Time.time;
                return "Invited " + p.Key;
            }
            return "No player named '" + name + "' online";
        }

        /// <summary>Accept the pending invite</summary>
        public static string Accept()
        {
            if (!HasInvite) return "No pending invite";
            if (InParty) return "Leave your current party first";

            ZRoutedRpc.instance.InvokeRoutedRPC(PendingInviteFrom, "ValheimMMO_PartyJoin",
                                                Player.m_localPlayer.GetPlayerName(), MyClass());
            // This is remembered so RPC_State accepts the inviter's first state even though
            // LeaderPeer is not yet set.
            _joining = PendingInviteFrom;
            _joiningAt = Time.time;
            string who = PendingInviteName;
            // Clearing this stops Tick from treating the used invite as timed out and declining
            // it.
            PendingInviteFrom = 0L;
            return "Joining " + who + "'s party...";
        }

        /// <summary>
        /// Say no, and free the inviter's spot.
        /// </summary>
        public static string Decline(bool silent = false)
        {
            if (PendingInviteFrom == 0L) return "No pending invite";
            if (Player.m_localPlayer != null)
                ZRoutedRpc.instance?.InvokeRoutedRPC(PendingInviteFrom, "ValheimMMO_PartyDecline",
                                                     Player.m_localPlayer.GetPlayerName());
            string who = PendingInviteName;
            PendingInviteFrom = 0L;
            // The empty string is what Say uses to show nothing.
            return silent ? "" : "Declined " + who + "'s invite";
        }

        public static string Leave()
        {
            // Outside a cross-world party an empty list means there is nothing to leave. Inside
            // one, the local party is still left.
            if (VisitClient.CrossPartyActive) VisitClient.Request("party_leave", null);
            else if (Members.Count == 0) return "You are not in a party";
            LeaveQuiet();
            return "You left the party";
        }

        /// <summary>
        /// Drop out without a message. As leader, the party goes to the next player and
        /// everyone else gets the new state; otherwise the leader is told.
        /// </summary>
        public static void LeaveQuiet()
        {
            if (Members.Count == 0) return;
            if (IsLeader)
            {
                // As leader, the first other real member inherits the party. Our own and all
                // simulated entries are removed before the broadcast, so they are never sent on.
                var next = Members.FirstOrDefault(m => !m.Simulated && !m.Self());
                if (next != null)
                {
                    LeaderPeer = next.PeerId;
                    Members.RemoveAll(m => m.Self() || m.Simulated);
                    BroadcastState();
                }
            }
            else ZRoutedRpc.instance.InvokeRoutedRPC(LeaderPeer, "ValheimMMO_PartyLeave");
            Reset();
        }

        public static string Disband()
        {
            if (VisitClient.CrossPartyActive)
            {
                if (!VisitClient.XLeads(Player.m_localPlayer?.GetPlayerName()))
                    return "Only the party leader can disband the party";
                VisitClient.Request("party_disband", null);
                return "You disbanded the party";
            }
            if (!InParty) return "You are not in a party";
            if (!IsLeader) return "Only the party leader can disband the party";

            BroadcastState(disband: true);
            Reset();
            return "You disbanded the party";
        }

        public static string Kick(string name)
        {
            if (VisitClient.CrossPartyActive)
            {
                if (!VisitClient.XLeads(Player.m_localPlayer?.GetPlayerName()))
                    return "Only the party leader can remove members";
                if (!VisitClient.XHas(name)) return name + " is not in your party";
                VisitClient.Request("party_kick", new Newtonsoft.Json.Linq.JObject { ["name"] = name });
                // When we also lead a local party that has this member, the kick continues below
                // so the local list changes too.
                if (Find(name) == null || !IsLeader) return "Removing " + name + "...";   // a local kick falls through
            }
            if (!InParty) return "You are not in a party";
            if (!IsLeader) return "Only the party leader can remove members";
            var m = Find(name);
            if (m == null) return name + " is not in your party";
            if (m.Self()) return "Use leave to leave the party";
            Members.Remove(m);
            Status.Remove(m.PeerId);
            // The kicked member is no longer in Members, so BroadcastState would never reach them.
            // Flag 2 tells them directly.
            if (!m.Simulated) SendDisband(m.PeerId, kicked: true);
            PartyChat.Show(null, m.Name + " was removed from the party.", "#7fd4ff");
            BroadcastState();
            return "Removed " + m.Name;
        }

        public static string Promote(string name)
        {
            if (VisitClient.CrossPartyActive)
            {
                if (!VisitClient.XLeads(Player.m_localPlayer?.GetPlayerName()))
                    return "Only the party leader can promote";
                if (!VisitClient.XHas(name)) return name + " is not a player in your party";
                VisitClient.Request("party_promote", new Newtonsoft.Json.Linq.JObject { ["name"] = name });
                if (Find(name) == null || !IsLeader) return name + " is now the leader";   // a local promote falls through
            }
            if (!InParty) return "You are not in a party";
            if (!IsLeader) return "Only the party leader can promote";
            var m = Find(name);
            if (m == null || m.Simulated) return name + " is not a player in your party";
            if (m.Self()) return "You are already the leader";
            // LeaderPeer changes before the broadcast, so members get the new leader from the peer
            // they still treat as leader. After this we are no longer IsLeader.
            LeaderPeer = m.PeerId;
            m.Assistant = false;  // the leader does not need to arrange the raid
            BroadcastState();
            PartyChat.Show(null, m.Name + " is now the party leader.", "#7fd4ff");
            return m.Name + " is now the leader";
        }

        /// <summary>Remove all simulated members</summary>
        public static string RemoveSimulated()
        {
            if (!IsLeader) return "Only the party leader can remove simulated members";
            // If only we remain, the broadcast below resets us to no party.
            int removed = Members.RemoveAll(m => m.Simulated);
            BroadcastState();
            return "Removed " + removed + " simulated members";
        }

        public static bool Showcase;

        /// <summary>Strip the "(sim)" off a simulated member's name for display</summary>
        public static string DisplayName(PartyMember m) =>
            Showcase && m.Simulated ? m.Name.Replace(" (sim)", "") : m.Name;

        /// <summary>
        /// Level, bars and resource shown for a simulated member. A stable per-name hash,
        /// so a fake holds still instead of jittering each frame.
        /// </summary>
        public static void ShowcaseStats(PartyMember m, out int level, out float health, out float resource)
        {
            // Example for the name "A": h = 17*31 + 65 = 592. Level is 26 + 592 % 5 = 28. Health
            // is 0.45 + (84 % 56)/100 = 0.73. Resource is 0.20 + (45 % 70)/100 = 0.65.
            int h = 17;
            foreach (char c in m.Name) h = unchecked(h * 31 + c);
            // Clearing the sign bit keeps every modulo below non-negative. Level stays in 26..30,
            // health in 0.45..1.00 and resource in 0.20..0.89.
            h &= int.MaxValue;
            level = 26 + h % 5;
            health = 0.45f + (float)(h / 7 % 56) / 100f;
            resource = 0.20f + (float)(h / 13 % 70) / 100f;
        }

        public static string AddSimulated(int count)
        {
            if (Player.m_localPlayer == null) return "Not in game";
            if (!IsLeader) return "Only the party leader can add simulated members";
            EnsureOwnParty();
            string[] classes = ClassRegistry.Classes.Keys.ToArray();
            for (int i = 0; i < count && Members.Count < MaxSize; i++)
                Members.Add(new PartyMember
                {
                    Name = SimNames.First(n => Members.All(m => m.Name != n + " (sim)")) + " (sim)",
                    ClassId = classes[UnityEngine.Random.Range(0, classes.Length)],
                    Simulated = true,
                    Group = IsRaid ? FreeGroup() : 0
                });
            BroadcastState();
            return "Party now has " + Members.Count + " members";
        }

        /// <summary>Move to a raid, as the leader</summary>
        public static string ConvertToRaid()
        {
            if (!InParty) return "You need a party to make a raid";
            if (!IsLeader) return "Only the leader can convert the party to a raid";
            if (IsRaid) return "You are already in a raid";

            IsRaid = true;
            // Fill the groups in order, five to a group
            for (int i = 0; i < Members.Count; i++) Members[i].Group = i / GroupSize;
            BroadcastState();
            PartyChat.Show(null, RaidNotice, "#7fd4ff");
            return "Converted to a raid";
        }

        /// <summary>
        /// The group finder formed a party or raid: everyone in the listing, together,
        /// with us as the leader.
        /// </summary>
        public static void FormFromFinder(IList<PartyMember> members, bool raid)
        {
            if (Player.m_localPlayer == null || members == null || members.Count < 2) return;

            // Already together, and going the same way: add to it rather than taking our
            // party apart first - which put everyone but the finder's own group out.
            bool alreadyIn = InParty && IsLeader
                && Members.Where(m => !m.Simulated).All(m => members.Any(x => !x.Simulated && x.PeerId == m.PeerId));
            if (InParty && !alreadyIn) Leave();
            Reset();

            LeaderPeer = MyPeer;
            IsRaid = raid;
            Mode = LootMode.NeedGreed;
            foreach (var m in members)
            {
                if (!m.Simulated && m.PeerId == MyPeer) m.ClassId = MyClass();
                // The listing's objects are stored as given, so later changes to Members also
                // change them.
                Members.Add(m);
            }

            BroadcastState();
            PartyChat.Show(null, raid ? "The group finder formed a raid." : "The group finder formed a party.", "#7fd4ff");
        }

        /// <summary>Back to a plain party, if everyone fits in one</summary>
        public static string ConvertToParty()
        {
            if (!IsRaid) return "You are not in a raid";
            if (!IsLeader) return "Only the raid leader can do that";
            if (Members.Count > PartySize) return "A party holds " + PartySize + ": remove members first";

            IsRaid = false;
            // Groups and assistant flags mean nothing outside a raid, so they are cleared for a
            // later conversion.
            foreach (var m in Members) { m.Group = 0; m.Assistant = false; }
            BroadcastState();
            PartyChat.Show(null, "The raid is a party again.", "#7fd4ff");
            return "Converted to a party";
        }

        /// <summary>From a client to the raid's leader, who is the only one who can decide it</summary>
        public const string ArrangeRpc = "ValheimMMO_RaidArrange";

        /// <summary>
        /// Put a raid member in another group, as the leader. The leader does not wait:
        /// it changes the picture and sends it out, which is how the move gets to everyone else.
        /// </summary>
        public static string MoveToGroup(string name, int group)
        {
            if (!IsRaid) return "You are not in a raid";
            if (!CanArrange) return "Only the raid leader and assistants can arrange groups";
            if (group < 1 || group > RaidGroups) return "Groups are 1 to " + RaidGroups;
            var m = Find(name);
            if (m == null) return name + " is not in your raid";

            var target = group - 1;

            // The raid leader never waits on itself.
            if (!IsLeader)
            {
                // The group is sent 1-based, because the leader runs it through MoveToGroup again,
                // and that checks the range and whether the leader can arrange.
                ZRoutedRpc.instance?.InvokeRoutedRPC(LeaderPeer, ArrangeRpc, m.Name, group);
                return "Moving " + m.Name + " to group " + group + "...";
            }
            if (m.Group == target) return m.Name + " is already in group " + group;

            // A full group sends its last member to the mover's old group in exchange.
            if (GroupCount(target) >= GroupSize)
            {
                // The swap happens before m.Group is set. Afterwards, Last would find m itself in
                // the target group. Swapping keeps both groups at five or fewer: moving into a
                // full group 2 sends group 2's last member to m's old group.
                var swap = Members.Last(x => x.Group == target);
                swap.Group = m.Group;
                if (PartyRoles.Holder(swap.Role, swap) != null) swap.Role = PartyRole.Dps;
            }
            m.Group = target;
            // Role holders are one each, whatever group they are in - check both.
            if (PartyRoles.Holder(m.Role, m) != null) m.Role = PartyRole.Dps;
            BroadcastState();
            return m.Name + " moved to group " + group;
        }

        /// <summary>An assistant asking the leader to arrange</summary>
        private static void RPC_Arrange(long sender, string name, int group)
        {
            if (!IsLeader || !IsRaid) return;
            var asker = Members.FirstOrDefault(m => !m.Simulated && m.PeerId == sender);
            // An unknown sender or one who is no longer an assistant gets our current state
            // resent, so their view corrects itself.
            if (asker == null || !asker.Assistant) { Resend(); return; } // their view was stale
            var note = MoveToGroup(name, group);
            PartyChat.Show(null, asker.Name + ": " + note, "#7fd4ff");
        }

        /// <summary>Name or take back an assistant, as the leader</summary>
        public static string SetAssistant(string name, bool on)
        {
            if (!IsRaid) return "Assistants are for raids";
            if (!IsLeader) return "Only the raid leader can name assistants";
            var m = Find(name);
            if (m == null) return name + " is not in your raid";
            if (m.Self()) return "You lead the raid";
            if (m.Assistant == on) return on ? m.Name + " already assists" : m.Name + " doesn't assist";
            m.Assistant = on;
            BroadcastState();
            PartyChat.Show(null, on ? m.Name + " is now a raid assistant." : m.Name + " no longer assists.",
                           "#7fd4ff");
            return on ? m.Name + " is a raid assistant" : m.Name + " no longer assists";
        }

        public static string SetMode(LootMode mode)
        {
            if (!IsLeader) return "Only the party leader can change loot rules";
            Mode = mode;
            BroadcastState();
            return "Loot mode: " + mode;
        }

        // ---------- status ----------

        private static void SendStatus()
        {
            var me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            foreach (var m in Members)
            {
                if (m.Simulated || m.Self()) continue;
                var pkg = new ZPackage();
                pkg.Write(me.GetHealth());
                pkg.Write(me.GetMaxHealth());
                pkg.Write(ClassResource.Current);
                pkg.Write((int)ClassResource.Type);
                pkg.Write(ProgressionData.Get(me).Level);
                pkg.Write(me.IsDead());
                pkg.Write(me.transform.position);
                pkg.Write(DeathSystem.IsSpirit(me));
                pkg.Write(DeathSystem.Corpse(me) ?? Vector3.zero);
                ZRoutedRpc.instance.InvokeRoutedRPC(m.PeerId, "ValheimMMO_PartyStatus", pkg);
            }
        }

        private static void RPC_Status(long sender, ZPackage pkg)
        {
            // A stranger's payload must not create an entry.
            if (!Members.Any(m => m.PeerId == sender)) return;
            Status[sender] = new MemberStatus
            {
                Health = pkg.ReadSingle(), MaxHealth = pkg.ReadSingle(),
                Resource = pkg.ReadSingle(), ResourceType = pkg.ReadInt(),
                Level = pkg.ReadInt(), Dead = pkg.ReadBool(), Position = pkg.ReadVector3(),
                ReceivedAt = Time.time
            };

            // Spirit and corpse were added after the other fields. A shorter payload still fills
            // the rest, and these two keep their defaults.
            if (pkg.GetPos() < pkg.Size())
            {
                Status[sender].Spirit = pkg.ReadBool();
                Status[sender].Corpse = pkg.ReadVector3();
            }
        }

        /// <summary>Is this peer still logged in on the same server?</summary>
        public static bool IsOnline(long peer)
        {
            if (peer == MyPeer) return true;
            return OnlinePlayers().Any(p => p.Value == peer);
        }

        /// <summary>Drop members who have gone - what crashes look like in this game</summary>
        private static void CheckOnline()
        {
            // We are always counted as online, even if the player list is missing our own entry.
            var online = new HashSet<long>(OnlinePlayers().Select(p => p.Value)) { MyPeer };
            // The loop works on a copy because members are removed inside it.
            foreach (var m in Members.Where(x => !x.Simulated).ToList())
            {
                if (online.Contains(m.PeerId)) { OfflineSince.Remove(m.PeerId); continue; }

                if (!OfflineSince.TryGetValue(m.PeerId, out float since)) { OfflineSince[m.PeerId] = Time.time; continue; }
                // A member is dropped only after 15 seconds absent across checks made every 2
                // seconds, so a brief reconnect keeps the slot.
                if (Time.time - since < 15f) continue; // give short blips a chance

                OfflineSince.Remove(m.PeerId);
                bool wasLeader = m.PeerId == LeaderPeer;
                Members.Remove(m);
                Status.Remove(m.PeerId);
                // Members of the cross-world party are dropped without the offline notice.
                if (!VisitClient.XHas(m.Name))
                    PartyChat.Show(null, m.Name + " went offline and left the party.", "#7fd4ff");

                if (wasLeader)
                {
                    // Every client holds the same ordered list, so each one picks the same first
                    // real member as the new leader without talking to the others.
                    var next = Members.FirstOrDefault(x => !x.Simulated);
                    if (next == null) { Reset(); return; }
                    LeaderPeer = next.PeerId;
                    if (next.Self()) PartyChat.Show(null, "You are now the party leader.", "#7fd4ff");
                }
                if (IsLeader) BroadcastState();
                // If only we remain, the party is over. The return stops the loop from working on
                // a cleared list.
                if (!InParty) { Reset(); return; }
            }
        }

        // ---------- network ----------

        private static void RPC_Invite(long sender, string fromName)
        {
            if (Player.m_localPlayer == null) return;

            if (InParty || (VisitClient.CrossPartyActive && !VisitClient.XHas(fromName)))
            {
                // Say why - otherwise the inviter just sees nothing, as if it did not arrive
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_PartyDecline",
                                                    Player.m_localPlayer.GetPlayerName() + " (already in a party)");
                return;
            }
            if (!StreamerMode.AcceptsInviteFrom(fromName))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_PartyDecline",
                                                    Player.m_localPlayer.GetPlayerName() + " (not taking invites right now)");
                return;
            }
            PendingInviteFrom = sender;
            PendingInviteName = CleanName(fromName);
            _pendingInviteAt = Time.time;
            PartyChat.Show(null, PendingInviteName + " invited you to a party.", "#7fd4ff");
        }

        private static void RPC_Decline(long sender, string name)
        {
            // A decline counts only from someone in Invited, and it is then removed, so the
            // inviter sees at most one decline per invite.
            if (!Invited.ContainsKey(sender)) return; // someone else's decline is not for us
            Invited.Remove(sender);
            PartyChat.Show(null, CleanName(name) + " declined your invite.", "#7fd4ff");
        }

        /// <summary>
        /// Peers we have asked to join, and when: a decline or a join only counts from somebody
        /// we actually asked, and a join only within five minutes of asking.
        /// </summary>
        private static readonly Dictionary<long, float> Invited = new Dictionary<long, float>();

        /// <summary>Player names come over the network before being drawn, so they are cleaned first</summary>
        internal static string CleanName(string name)
        {
            string s = ChatChannels.Clean(name);
            // A name that cleans to nothing shows as "?", so the chat line never starts blank.
            return s.Length > 0 ? s : "?";
        }

        /// <summary>Whether a peer is a real member of our party</summary>
        public static bool IsMember(long peer) =>
            peer != 0L && Members.Any(m => !m.Simulated && m.PeerId == peer);

        private static void RPC_Join(long sender, string name, string classId)
        {
            // Capacity is checked before anything else, so a join to a full party is silently
            // ignored.
            if (Player.m_localPlayer == null || !IsLeader || Members.Count >= MaxSize) return;

            // Only if they were actually invited: otherwise any player could join by sending the RPC
            if (!Invited.TryGetValue(sender, out float at) || Time.time - at > 300f) return;
            Invited.Remove(sender);

            name = CleanName(name);
            // Class ids are cleaned with the second setting that ChatChannels.Clean takes, not the
            // one used for names.
            classId = ChatChannels.Clean(classId, false);

            // This makes the leader the first member before the newcomer is added. The duplicate
            // check comes after it, so a re-sent join does not add a second copy.
            EnsureOwnParty();
            if (Members.Any(m => m.PeerId == sender)) return; // already here, e.g. after a reconnect

            Members.Add(new PartyMember { PeerId = sender, Name = name, ClassId = classId,
                Group = IsRaid ? FreeGroup() : 0, Role = PartyRoles.Default(classId) });
            PartyChat.Show(null, name + " joined the " + (IsRaid ? "raid" : "party") + ".", "#7fd4ff");
            BroadcastState();
        }

        private static void RPC_Leave(long sender)
        {
            if (!IsLeader) return;
            var m = Members.FirstOrDefault(x => x.PeerId == sender);
            if (m == null) return;
            Members.Remove(m);
            Status.Remove(sender);
            PartyChat.Show(null, m.Name + " left the party.", "#7fd4ff");
            BroadcastState();
        }

        private static void RPC_State(long sender, ZPackage pkg)
        {
            // The party we just asked to join counts as our leader too, for a while.
            bool inviter = sender == _joining && Time.time - _joiningAt < InviteTimeout;
            bool fromLeader = sender == LeaderPeer || inviter || RpcGuard.FromServer(sender);
            if (!fromLeader && !IsMember(sender))
                if (RpcGuard.Refuse("ValheimMMO_PartyState", sender, "not our party's leader or a member")) return;

            // The wire layout is fixed by BroadcastState and SendDisband and must be read in the
            // same order. It is an int flag (0 = state, 1 = disbanded, 2 = kicked), then leader,
            // mode, raid, count, then per member peer, name, class, simulated, group and role,
            // then one trailing assistant bool per member.
            int flag = pkg.ReadInt();
            if (flag != 0)
            {
                if (!fromLeader && RpcGuard.Refuse("ValheimMMO_PartyState", sender, "only the leader ends the party")) return;
                Reset();
                PartyChat.Show(null, flag == 2 ? "You were removed from the party." : "The party was disbanded.", "#7fd4ff");
                return;
            }

            long wasLeader = LeaderPeer;
            bool wasInParty = InParty;
            bool wasRaid = IsRaid;

            long newLeader = pkg.ReadLong();
            // A member other than the leader only speaks for the party once the leader has gone
            // and it took over.
            if (!fromLeader && (newLeader != sender || IsOnline(LeaderPeer)))
                if (RpcGuard.Refuse("ValheimMMO_PartyState", sender, "not our party's leader")) return;
            LeaderPeer = newLeader;
            Mode = (LootMode)pkg.ReadInt();
            IsRaid = pkg.ReadBool();
            // The count is clamped to 0..30 before the loop, so a bad or hostile count cannot make
            // this allocate or read an unbounded number of entries.
            int count = Mathf.Clamp(pkg.ReadInt(), 0, RaidSize);
            Members.Clear();
            for (int i = 0; i < count; i++)
                Members.Add(new PartyMember
                {
                    PeerId = pkg.ReadLong(),
                    Name = CleanName(pkg.ReadString()),
                    ClassId = ChatChannels.Clean(pkg.ReadString(), false),
                    Simulated = pkg.ReadBool(),
                    Group = pkg.ReadInt(),
                    Role = (PartyRole)pkg.ReadInt()
                });
            // Read after every name, not interleaved with them - an older sender has
            // nothing left here, so this is only read when there is something to read.
            if (pkg.GetPos() < pkg.Size())
                foreach (var m in Members) m.Assistant = pkg.ReadBool();

            // A state that does not list us (for example a late broadcast after we were kicked)
            // must not leave us holding a stranger's party.
            if (Members.All(m => !m.Self())) { Reset(); return; } // we were never really in it

            if (!wasInParty) PartyChat.Show(null, IsRaid ? "You joined the raid." : "You joined the party.", "#7fd4ff");
            else if (IsRaid && !wasRaid) PartyChat.Show(null, RaidNotice, "#7fd4ff");
            else if (LeaderPeer == MyPeer && wasLeader != MyPeer)
                PartyChat.Show(null, "You are now the party leader.", "#7fd4ff");
        }

        private static void SendDisband(long peer, bool kicked)
        {
            var pkg = new ZPackage();
            pkg.Write(kicked ? 2 : 1);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_PartyState", pkg);
        }

        private static void BroadcastState(bool disband = false)
        {
            // Our own class can change at any time, so it is refreshed from progression just
            // before each broadcast.
            foreach (var m in Members) if (m.Self()) m.ClassId = MyClass();
            // Peer ids are snapshotted with ToList because SendDisband and the loop body must not
            // depend on Members staying unchanged.
            foreach (var m in Members.Where(x => !x.Simulated && !x.Self()).Select(x => x.PeerId).ToList())
            {
                if (disband) { SendDisband(m, kicked: false); continue; }

                // The flag 0 written first marks this as a full state rather than a disband.
                // RPC_State depends on the field order below.
                var pkg = new ZPackage();
                pkg.Write(0);
                pkg.Write(LeaderPeer);
                pkg.Write((int)Mode);
                pkg.Write(IsRaid);
                pkg.Write(Members.Count);
                foreach (var mem in Members)
                {
                    pkg.Write(mem.PeerId); pkg.Write(mem.Name ?? ""); pkg.Write(mem.ClassId ?? "");
                    pkg.Write(mem.Simulated); pkg.Write(mem.Group); pkg.Write((int)mem.Role);
                }
                // Assistants go after all members, so a reader that stops after the member list
                // still lines up. Outside a raid they are always sent as false.
                foreach (var mem in Members)
                    pkg.Write(IsRaid && mem.Assistant);
                ZRoutedRpc.instance.InvokeRoutedRPC(m, "ValheimMMO_PartyState", pkg);
            }
            // alone again? then it is not a party any more
            if (Members.Count == 1) Reset();
        }

        // ---------- console ----------

        // Distinct names for simulated members, so a roll naming the person makes sense.
        private static readonly string[] SimNames = new[]
        {
            "Ragnar","Freydis","Leif","Sigrid","Ivar","Gunnhild","Bjorn","Astrid","Halfdan",
            "Ragnhild","Ulf","Thyra","Eirik","Solveig","Harald","Ingrid","Sven","Brynja","Gorm",
            "Yrsa","Hakon","Tove","Ketil","Runa","Orm","Dagny","Einar","Hilda","Toke","Asa",
            "Skarde","Gyda","Vidar","Ylva","Arne","Frida","Knut","Sif","Hrolf","Eydis"
        }.Concat(Enumerable.Range(1, 40).Select(k => "Thrall" + k)).ToArray();

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("invite", "<player> - invite a player to your party", args =>
                {
                    Say(args.Length >= 2 ? Invite(args.ArgsAll) : "Usage: invite <player>");
                });
            new Terminal.ConsoleCommand("uninvite", "<player> - remove a player from your party (leader)", args =>
                {
                    Say(args.Length >= 2 ? Kick(args.ArgsAll) : "Usage: uninvite <player>");
                });
            new Terminal.ConsoleCommand("promote", "<player> - make a party member the leader", args =>
                {
                    Say(args.Length >= 2 ? Promote(args.ArgsAll) : "Usage: promote <player>");
                });
            new Terminal.ConsoleCommand("leave", "- leave your party", args => { Say(Leave()); });
            new Terminal.ConsoleCommand("role", "<tank|healer|dps> - your role in the party", args =>
                {
                    string w = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                    PartyRole r = w == "tank" ? PartyRole.Tank
                                : (w == "healer" || w == "heal") ? PartyRole.Healer
                                : (w == "dps" || w == "damage") ? PartyRole.Dps
                                : w == "none" ? PartyRole.None : (PartyRole)(-1);
                    Say((int)r < 0 ? "Usage: role tank, role healer or role dps" : PartyRoles.Pick(r));
                });
            new Terminal.ConsoleCommand("accept", "- accept a party invite", args => { Say(Accept()); });
            new Terminal.ConsoleCommand("decline", "- decline a party invite", args => { Say(Decline()); });
            new Terminal.ConsoleCommand("convertraid", "- turn your party into a raid of up to " + RaidSize + " (leader)", args => { Say(ConvertToRaid()); });
            new Terminal.ConsoleCommand("convertparty", "- turn a raid of " + PartySize + " or fewer back into a party (leader)", args => { Say(ConvertToParty()); });
            new Terminal.ConsoleCommand("raidgroup", "<player> <1-" + RaidGroups + "> - move a raid member to a group (leader or assistant)", args =>
                {
                    if (args.Length < 3 || !int.TryParse(args[args.Length - 1], out int g))
                        { Say("Usage: raidgroup <player> <1-" + RaidGroups + ">"); return; }
                    // The last argument is the group and everything between is the name, so names
                    // with spaces work.
                    Say(MoveToGroup(string.Join(" ", args.Args.Skip(1).Take(args.Length - 2).ToArray()), g));
                });
            new Terminal.ConsoleCommand("raidassist", "<player> - make a raid member an assistant (leader); again to take it back", args =>
                {
                    if (args.Length < 2) { Say("Usage: raidassist <player>"); return; }
                    var m = Find(args.ArgsAll);
                    // The command toggles, so the same input names an assistant or takes it back.
                    Say(m == null ? args.ArgsAll + " is not in your raid" : SetAssistant(m.Name, !m.Assistant));
                });
        }

        private static void Say(string text)
        {
            if (!string.IsNullOrEmpty(text)) PartyChat.Show(null, text, "#7fd4ff");
        }
    }
}
