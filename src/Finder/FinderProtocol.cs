/*
 * Defines the role flags, the matching logic and the JSON message shapes for a group finder.
 * FinderMatcher.TryMatch takes queued FinderEntry objects, searches depth-first for a set of
 * entries that shares the oldest possible anchor's key and exactly fills FinderSetup.Size, and
 * then runs Assign to give every member one role slot. Groups can then split a matched FinderMatch
 * into parties of five, and FinderNet serializes the plain wire classes to and from JSON for the
 * two named RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValheimMMO.Party;

namespace ValheimMMO.Finder
{
    /// <summary>
    /// Roles are single bits, so a member's Roles field can hold any combination, for example 5 for
    /// Tank and Damage.
    /// </summary>
    public static class FinderRoles
    {
        public const int Tank = 1;
        public const int Healer = 2;
        public const int Dps = 4;
        public const int Damage = Dps;
        /// <summary>
        /// All is 7, the union of the three role bits.
        /// </summary>
        public const int All = Tank | Healer | Dps;

        /// <summary>
        /// Roles without a bit map to 0, which the matcher treats as "cannot queue".
        /// </summary>
        public static int Mask(PartyRole r)
        {
            switch (r)
            {
                case PartyRole.Tank: return Tank;
                case PartyRole.Healer: return Healer;
                case PartyRole.Dps: return Dps;
                default: return 0;
            }
        }

        /// <summary>
        /// Only a single bit maps back to a role; a combined mask such as 3 yields PartyRole.None.
        /// </summary>
        public static PartyRole Role(int flag)
        {
            switch (flag)
            {
                case Tank: return PartyRole.Tank;
                case Healer: return PartyRole.Healer;
                case Dps: return PartyRole.Dps;
                default: return PartyRole.None;
            }
        }

        /// <summary>
        /// ORs together one bit for each role that PartyRoles.Can allows for the class.
        /// </summary>
        public static int OfClass(string classId)
        {
            return (PartyRoles.Can(classId, PartyRole.Tank) ? Tank : 0)
                 | (PartyRoles.Can(classId, PartyRole.Healer) ? Healer : 0)
                 | (PartyRoles.Can(classId, PartyRole.Dps) ? Dps : 0);
        }

        /// <summary>
        /// Lists set bits in fixed order, e.g. mask 6 gives "Healer / Damage"; mask 0 gives "no
        /// role".
        /// </summary>
        public static string Names(int mask)
        {
            var bits = new List<string>();
            if ((mask & Tank) != 0) bits.Add("Tank");
            if ((mask & Healer) != 0) bits.Add("Healer");
            if ((mask & Dps) != 0) bits.Add("Damage");
            return bits.Count == 0 ? "no role" : string.Join(" / ", bits.ToArray());
        }
    }

    public class FinderSetup
    {
        public int Size;
        public int Tanks;
        public int Healers;
        /// <summary>
        /// Damage slots are whatever remains after tanks and healers, floored at zero.
        /// </summary>
        public int Dps { get { return Math.Max(0, Size - Tanks - Healers); } }
        /// <summary>
        /// Ceiling of Size / 5 with a minimum of one: Size 5 gives 1, Size 10 gives 2, Size 11
        /// gives 3, Size 0 gives 1.
        /// </summary>
        public int Groups { get { return Math.Max(1, (Size + 4) / 5); } }

        public override string ToString()
        {
            return string.Format("{0} ({1} tank, {2} healer, {3} damage)", Size, Tanks, Healers, Dps);
        }
    }

    public class FinderMember
    {
        public string Name = "";
        public string ClassId = "";
        public int Level;
        public int Roles;
        public long Uid;
        public string Realm = "";
        public bool Fake;
        public string FakeAnswer = "accept";
        public double AcceptedUntil;
    }

    public class FinderEntry
    {
        public string Id = "";
        public string Leader = "";
        public readonly List<FinderMember> Members = new List<FinderMember>();
        public string ContentId = "";
        public int Size;
        public int Tier;
        public string Realm = "";
        public double QueuedAt;

        /// <summary>
        /// Entries are only combined when this composite of content, size and tier matches the
        /// anchor's exactly.
        /// </summary>
        public string Key { get { return ContentId + "|" + Size + "|" + Tier; } }
    }

    public class FinderMatch
    {
        public string ContentId = "";
        public int Size;
        public int Tier;
        public List<FinderEntry> Entries = new List<FinderEntry>();
        /// <summary>
        /// Keyed by member name, case-insensitive; filled from Assign's result.
        /// </summary>
        public readonly Dictionary<string, PartyRole> Roles = new Dictionary<string, PartyRole>(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<FinderMember> Members
        {
            get { return Entries.SelectMany(e => e.Members); }
        }
    }

    public static class FinderMatcher
    {
        /// <summary>
        /// Caps the loop iterations of the search for each anchor, so a large pool cannot stall
        /// matching.
        /// </summary>
        private const int NodeBudget = 20000;

        public static bool TryMatch(IList<FinderEntry> pool, FinderSetup setup, int maxSpread, out FinderMatch match)
        {
            match = null;
            if (pool == null || setup == null || setup.Size <= 0) return false;

            // Drops empty entries, entries too large for the setup and entries with any member
            // holding no role, then orders by QueuedAt so the longest-waiting entry is tried first
            // as anchor.
            var entries = pool.Where(e => e.Members.Count > 0 && e.Members.Count <= setup.Size
                                       && e.Members.All(m => m.Roles != 0))
                              .OrderBy(e => e.QueuedAt).ToList();
            // Cheap early exit when the whole pool cannot fill even one group.
            if (entries.Sum(e => e.Members.Count) < setup.Size) return false;

            // Each anchor gets a fresh budget; the first anchor that yields a full, role-valid
            // group wins.
            foreach (var anchor in entries)
            {
                var budget = NodeBudget;
                var chosen = new List<FinderEntry> { anchor };
                // On success Search leaves chosen holding exactly the matched entries, which
                // become the match's Entries.
                if (Search(entries, 0, chosen, anchor.Members.Count, setup, maxSpread, ref budget, anchor, out var roles))
                {
                    match = new FinderMatch
                    {
                        ContentId = anchor.ContentId, Size = setup.Size, Tier = anchor.Tier,
                        Entries = chosen
                    };
                    foreach (var kv in roles)
                        match.Roles[kv.Key] = kv.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backtracking subset search: count is the member total of chosen, and entries are only
        /// added from index from onward, so each combination is visited once per anchor.
        /// </summary>
        private static bool Search(List<FinderEntry> list, int from, List<FinderEntry> chosen, int count,
                                   FinderSetup setup, int maxSpread, ref int budget, FinderEntry anchor,
                                   out Dictionary<string, PartyRole> roles)
        {
            roles = null;
            // When the group is exactly full, the level spread is checked again and roles are
            // assigned; a failed assignment sends the search back to try other combinations.
            if (count == setup.Size)
            {
                if (!SpreadOk(chosen, maxSpread)) return false;
                var members = chosen.SelectMany(e => e.Members).ToList();
                return Assign(members, setup, out roles);
            }

            for (int i = from; i < list.Count; i++)
            {
                // Every examined candidate costs one unit; once the budget is spent, this level
                // and every caller stop trying.
                if (budget-- <= 0) return false;
                var e = list[i];
                if (e == anchor || chosen.Contains(e)) continue;
                if (e.Key != anchor.Key) continue;
                // Entries that would overshoot the size are skipped rather than ending the loop,
                // because a later, smaller entry may still fit.
                if (count + e.Members.Count > setup.Size) continue;

                chosen.Add(e);
                // Spread is checked before recursing to prune branches early.
                if (SpreadOk(chosen, maxSpread) && Search(list, i + 1, chosen, count + e.Members.Count,
                                                          setup, maxSpread, ref budget, anchor, out roles))
                    return true;
                // Undo the tentative choice so chosen is restored for the next candidate.
                chosen.RemoveAt(chosen.Count - 1);
            }
            return false;
        }

        private static bool SpreadOk(List<FinderEntry> chosen, int maxSpread)
        {
            // A spread of zero or less disables the level check.
            if (maxSpread <= 0) return true;
            var levels = chosen.SelectMany(e => e.Members).Select(m => m.Level).ToList();
            return levels.Count == 0 || levels.Max() - levels.Min() <= maxSpread;
        }

        /// <summary>
        /// Builds one slot per required role and fills them by bipartite matching, so a flexible
        /// member can be moved to free a slot for a less flexible one.
        /// </summary>
        public static bool Assign(List<FinderMember> members, FinderSetup setup, out Dictionary<string, PartyRole> roles)
        {
            roles = null;
            if (members.Count != setup.Size) return false;

            // With 1 tank, 1 healer and Size 3, slots become [1, 2, 4].
            var slots = new List<int>();
            for (int i = 0; i < setup.Tanks; i++) slots.Add(FinderRoles.Tank);
            for (int i = 0; i < setup.Healers; i++) slots.Add(FinderRoles.Healer);
            for (int i = 0; i < setup.Dps; i++) slots.Add(FinderRoles.Dps);

            // slotOf[s] holds the index of the member in slot s, or -1 while it is empty.
            var slotOf = new int[slots.Count];
            for (int i = 0; i < slotOf.Length; i++) slotOf[i] = -1;

            for (int m = 0; m < members.Count; m++)
            {
                // seen is reset for each member so each augmenting search may visit every slot
                // once.
                var seen = new bool[slots.Count];
                if (!Augment(m, members, slots, slotOf, seen))
                    return false;
            }

            roles = new Dictionary<string, PartyRole>(StringComparer.OrdinalIgnoreCase);
            for (int s = 0; s < slots.Count; s++)
                roles[members[slotOf[s]].Name] = FinderRoles.Role(slots[s]);
            return true;
        }

        /// <summary>
        /// Tries to place member m: take a free compatible slot, or evict its occupant if that
        /// occupant can be placed elsewhere. With slots [1,2,4], A (roles 5) first takes slot 0; B
        /// (roles 1) then needs slot 0, so A is moved to slot 2 and B takes slot 0.
        /// </summary>
        private static bool Augment(int m, List<FinderMember> members, List<int> slots, int[] slotOf, bool[] seen)
        {
            for (int s = 0; s < slots.Count; s++)
            {
                if (seen[s] || (members[m].Roles & slots[s]) == 0) continue;
                // Marking before recursing stops the eviction chain from looping through the same
                // slot.
                seen[s] = true;
                if (slotOf[s] < 0 || Augment(slotOf[s], members, slots, slotOf, seen))
                {
                    slotOf[s] = m;
                    return true;
                }
            }
            return false;
        }

        public static Dictionary<string, int> Groups(FinderMatch match)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Same ceiling-of-five rule as FinderSetup.Groups.
            int groups = Math.Max(1, (match.Size + 4) / 5);
            if (groups == 1)
            {
                foreach (var m in match.Members) result[m.Name] = 0;
                return result;
            }

            var load = new int[groups];
            var tankIn = new bool[groups];
            var healerIn = new bool[groups];
            // Tanks are placed first, then healers, then damage, so the scarce roles spread out
            // before the groups fill.
            foreach (var role in new[] { PartyRole.Tank, PartyRole.Healer, PartyRole.Dps })
            {
                foreach (var m in match.Members.Where(x => match.Roles[x.Name] == role))
                {
                    // Picks the least-loaded group with room that lacks this role for tanks and
                    // healers; ties go to the lowest index. If none qualifies, it falls back to
                    // the least-loaded group regardless of room or role. For Size 10 with two
                    // tanks, the tanks land in groups 0 and 1.
                    var g = Enumerable.Range(0, groups)
                        .Where(i => load[i] < 5
                                 && (role != PartyRole.Tank || !tankIn[i])
                                 && (role != PartyRole.Healer || !healerIn[i]))
                        .OrderBy(i => load[i])
                        .DefaultIfEmpty(Enumerable.Range(0, groups).OrderBy(i => load[i]).First())
                        .First();
                    result[m.Name] = g;
                    load[g]++;
                    if (role == PartyRole.Tank) tankIn[g] = true;
                    if (role == PartyRole.Healer) healerIn[g] = true;
                }
            }
            return result;
        }
    }

    // ---------------- wire ----------------

    public class FinderRequest
    {
        public string content = "";
        public int size;
        public int tier;
        public int roles;
        public string name = "";
        public string cls = "";
        public int level;
        public bool party;
        public string leader = "";
        public List<string> roster = new List<string>();
    }

    public class FinderListing
    {
        public string id = "";
        public string name = "";
        public string kind = "";
        public List<int> sizes = new List<int>();
        public List<string> setups = new List<string>();
        public int minLevel;
        public int maxLevel;
        public int maxTier;
        public int unlocked;
        public int queued;
        public bool near;
        public bool canQueue;
        public string why = "";
        public float distance;
    }

    public class FinderInfo
    {
        public int level;
        public string classId = "";
        public int classRoles;
        public float penalty;
        public List<FinderListing> listings = new List<FinderListing>();
    }

    public class FinderQueueView
    {
        public string id = "";
        public string content = "";
        public string name = "";
        public string kind = "";
        public int size;
        public int tier;
        public int roles;
        public int waiting;
        public int waitingTank;
        public int waitingHealer;
        public int waitingDps;
        public float since;
        public float estimate = -1f;
        public List<string> members = new List<string>();
    }

    public class FinderReadyView
    {
        public string id = "";
        public string content = "";
        public string name = "";
        public int size;
        public int tier;
        public string role = "";
        public int accepted;
        public int total;
        public float left;
        public bool answered;
    }

    public class FinderSummonView
    {
        public string id = "";
        public string content = "";
        public string name = "";
        public float left;
        public float cast;
        public bool near;
    }

    public class FinderStatus
    {
        public List<FinderQueueView> queues = new List<FinderQueueView>();
        public FinderReadyView ready;
        public FinderSummonView summon;
        public float penalty;
    }

    public class FinderNotice
    {
        public string text = "";
        public string color = "#ffd75e";
        public bool center;
        public bool sound;
    }

    public class FinderFormMember
    {
        public string name = "";
        public string cls = "";
        public long uid;
        public int role;
        public int group;
        public bool fake;
    }

    public class FinderForm
    {
        public string id = "";
        public string content = "";
        public string leader = "";
        public long leaderUid;
        public bool raid;
        public int tier;
        public List<FinderFormMember> members = new List<FinderFormMember>();
    }

    public static class FinderNet
    {
        public const string ReqRpc = "ValheimMMO_FinderReq";
        public const string MsgRpc = "ValheimMMO_FinderMsg";

        /// <summary>
        /// Serializes with Newtonsoft default settings.
        /// </summary>
        public static string Json(object o) { return JsonConvert.SerializeObject(o); }
        /// <summary>
        /// Never returns null: a null input, a null result or any parse exception all give a fresh
        /// new T().
        /// </summary>
        public static T Read<T>(string json) where T : new()
        {
            try
            {
                var result = JsonConvert.DeserializeObject<T>(json ?? "");
                return result != null ? result : new T();
            }
            catch { return new T(); }
        }
    }
}
